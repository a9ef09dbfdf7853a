/*
 * Command-line tool that either lists the devices of the "Windows Phone 8" platform or installs
 * and launches a xap on one of them, then relays the app's debug output. Main puts defaults in the
 * static properties and lets the option parser overwrite them through callbacks. It then picks the
 * verb. InstallAndLaunch reads those properties to choose the device, replaces any installed copy
 * with the same guid and starts the app. RunDebugOutputServer then blocks while it serves one TCP
 * client, and any exception from the verbs ends in Main's catch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SmartDevice.Connectivity;
using NDesk.Options;
using Mono.Options;
using System.Net.Sockets;
using System.Net;
using System.Globalization;

namespace DeploymentTool
{
    class Program
    {
        /// <summary>
        /// Held statically so ShowHelp, which runs from inside Parse, can print the option
        /// descriptions.
        /// </summary>
        public static OptionSet m_options;

        public static string AppGuid { get; set; }
        public static string IconLocation { get; set; }
        public static string Device { get; set; }
        public static string DebugPort { get; set; }

        #region Utilities
    
        /// <summary>
        /// Runs as the help option's callback during Parse and ends the process with exit code 0,
        /// so no verb runs after it.
        /// </summary>
        private static void ShowHelp()
        {
            Console.WriteLine("Usage is:");
            Console.WriteLine("\tDeploymentTools <options> [<xapname>]+");

            m_options.WriteOptionDescriptions(Console.Out);
            Environment.Exit(0);
        }

        static void Main(string[] _args)
        {
            // Install-and-launch is the default, and only the list switch changes it.
            string doVerb = "installAndLaunch";

            // Defaults are assigned before parsing so that matching options override them.
            Device = "Emulator";
            DebugPort = "51268";

            m_options = new OptionSet() {
                { "?|help",  "display help usage",                v => ShowHelp() },
                { "g=|guid=", "set the guid to be used",           g => AppGuid = g },
                { "i=|icon=", "set the icon PNG to use",           p => IconLocation = p },
                { "d=|device=", "set the device to use",           d => Device = d },
                { "p=|port=", "set the port to use for debugging", dp => DebugPort = dp },
                { "l|list", "list the devices", v => doVerb = "list" },
            };

            // Parse returns the arguments that no option consumed; the first of these is taken as
            // the xap path.
            List<string> extra = m_options.Parse(_args);

            try
            {
                switch (doVerb)
                {
                    case "list":
                        List();
                        break;

                    case "installAndLaunch":
                        // With no xap argument, extra[0] throws an ArgumentOutOfRangeException,
                        // which the catch below prints.
                        InstallAndLaunch(extra[0]);
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        #endregion

        /// <summary>
        /// Single throws when no platform, or more than one, has that name; the exception reaches
        /// Main's catch.
        /// </summary>
        static void List()
        {
            // Create an instance of the DatastoreMangager class.
            DatastoreManager dm = new DatastoreManager(CultureInfo.CurrentUICulture.LCID);

            // Get the platform that represent Windows Phone OS.
            Platform phone8Platform = dm.GetPlatforms().Single(p => p.Name == "Windows Phone 8");

            // Loop through the collection of devices.
            foreach (var device in phone8Platform.GetDevices())
            {
                System.Console.WriteLine(device.Name);
            }
        }

        static void InstallAndLaunch(string _xapname)
        {
            // Create an instance of the DatastoreMangager class.
            DatastoreManager dm = new DatastoreManager(CultureInfo.CurrentUICulture.LCID);

            // Get the platform that represent Windows Phone OS.
            Platform phone8Platform = dm.GetPlatforms().Single(p => p.Name == "Windows Phone 8");

            // Loop through the collection of devices.
            Device targetDevice = null;
            // First pass: exact name, ignoring case. The null check keeps the first match when
            // names repeat.
            foreach (var device in phone8Platform.GetDevices())
            {
                if (targetDevice == null && String.Compare(device.Name, Device, true) == 0)
                {
                    targetDevice = device;
                }
            }

            if (targetDevice == null)
            {
                // Fallback: the first device whose name begins with the Device value,
                // case-sensitive. For example, "Emulator" matches "Emulator 2" when no device is
                // named exactly "Emulator".
                foreach (var device in phone8Platform.GetDevices())
                {
                    if (targetDevice == null && device.Name.StartsWith(Device))
                    {
                        targetDevice = device;
                    }
                }

                if (targetDevice == null)
                {
                    Console.WriteLine("Unable to find device \"{0}\"", Device);
                    return;
                }
            }

            bool isConnected = false;
            try
            {
                // A failing connection check is printed and treated as not connected, so Connect
                // is still tried.
                isConnected = targetDevice.IsConnected();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }


            Console.WriteLine("Chosen device {0}", targetDevice.Name);

            if (!isConnected)
                targetDevice.Connect();

            Console.WriteLine("Connected to {0}", targetDevice.Name);

            // Without a guid option AppGuid is null and this constructor throws; a malformed guid
            // also throws, and both end in Main's catch.
            Guid appId = new Guid(AppGuid);

            // An existing install with this id is stopped and uninstalled before the new package
            // is installed under the same id.
            if (targetDevice.IsApplicationInstalled(appId))
            {
                Console.WriteLine("Uninstalling xap");
                RemoteApplication app = targetDevice.GetApplication(appId);
                app.TerminateRunningInstances();
                app.Uninstall();
                Console.WriteLine("Uninstalled xap");
            }

            Console.WriteLine("Installing new xap");
            RemoteApplication newApp = targetDevice.InstallApplication(appId, appId, "NormalApp", IconLocation, _xapname);
            Console.WriteLine("Installed new xap");

            newApp.Launch();

            // Blocks here until the debug session ends, unless the port is "-1".
            RunDebugOutputServer();
        }

        public static void RunDebugOutputServer()
        {
            // The literal "-1" turns debug output off. Any other non-numeric value makes
            // Convert.ToInt32 throw a FormatException, which the SocketException handler below
            // does not catch, so it reaches Main.
            if (DebugPort == "-1") // disable debug output
                return;

            TcpListener server = null;
            try
            {
                Int32 port = Convert.ToInt32(DebugPort);
                IPAddress localAddr = IPAddress.Any;

                // Listens on every local interface.
                server = new TcpListener(localAddr, port);

                server.Start();

                // Each read takes at most 256 bytes, so longer text arrives, is printed and is
                // acknowledged in several pieces.
                Byte[] buffer = new Byte[256];
                String data = null;

                // The break at the end means only the first client is served; the loop body runs
                // once.
                while (true)
                {
                    Console.Write("Waiting for a debug client connection... ");

                    TcpClient client = server.AcceptTcpClient();
                    Console.WriteLine("Connected!");

                    data = null;

                    NetworkStream stream = client.GetStream();

                    Byte[] ack = Encoding.ASCII.GetBytes("ack");

                    int i = 0;

                    bool retry = true;

                    try
                    {
                        // If the first read fails, the relay loop is skipped and the client is
                        // closed.
                        i = stream.Read(buffer, 0, buffer.Length);
                    }
                    catch (Exception)
                    {
                        retry = false;
                    }

                    // Each chunk is printed and answered with "ack" before the next read; the loop
                    // ends only when a write or read throws.
                    while (retry)
                    {
                        data = Encoding.ASCII.GetString(buffer, 0, i);

                        Console.Write(data);

                        try
                        {
                            stream.Write(ack, 0, ack.Length);
                            i = stream.Read(buffer, 0, buffer.Length);
                        }
                        catch (Exception)
                        {
                            retry = false;
                        }
                    }

                    client.Close();

                    break;
                }
            }
            catch (SocketException e)
            {
                Console.WriteLine("SocketException: {0}", e);
            }
            finally
            {
                // Stops the listener whether the session ended or an exception was thrown; server
                // stays null if the port could not be parsed.
                if (server != null)
                    server.Stop();
            }
        }
    }
}
