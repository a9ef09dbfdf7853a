/*
 * Runs the built DeploymentTool through dotnet as a child process and checks its standard output
 * together with the files that the stub connectivity layer leaves under this test's temp folder.
 * Start points TMPDIR at that folder, which Path.GetTempPath in the child reads on Unix-like
 * systems, so every device folder lands there. Run waits for the exit and requires exit code 0.
 * The tests cover the help text, the device list, installing and reinstalling on a chosen device,
 * and relaying debug output that arrives over TCP.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace DeploymentTool.Tests
{
    // Runs the built program as its users do, each test with a temp folder of its own for the devices.
    public class ProgramTests
    {
        private const string AppGuid = "0a6b6a2c-6a4e-4c8f-9d2b-1f1a2b3c4d5e";

        private readonly string m_temp = Directory.CreateTempSubdirectory().FullName;

        private Process Start(params string[] _args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DeploymentTool.dll"));
            foreach (string arg in _args)
                info.ArgumentList.Add(arg);
            // Without this the child would share the machine's temp folder, and the tests could
            // see devices and installs left behind by other runs.
            info.Environment["TMPDIR"] = m_temp;
            return Process.Start(info);
        }

        private string Run(params string[] _args)
        {
            Process process = Start(_args);
            // Output is read to the end before waiting, so a child that fills the pipe cannot
            // block while the test waits on it.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        private string InstalledXap(string _device)
        {
            return Path.Combine(m_temp, "Microsoft.SmartDevice.Connectivity", _device, AppGuid + ".xap");
        }

        private string MakeXap()
        {
            string xap = Path.Combine(m_temp, "app.xap");
            File.WriteAllText(xap, "xap");
            return xap;
        }

        [Fact]
        public void HelpPrintsUsageAndEveryOption()
        {
            string output = Run("--help");

            Assert.StartsWith("Usage is:", output);
            foreach (string option in new[] { "-?, --help", "--guid=", "--icon=", "--device=", "--port=", "-l, --list" })
                Assert.Contains(option, output);
        }

        [Fact]
        public void ListPrintsTheWindowsPhone8Devices()
        {
            string[] lines = Run("-l").Split('\n', StringSplitOptions.RemoveEmptyEntries);

            Assert.Equal(new[] { "Device", "Emulator WVGA 512MB", "Emulator WVGA", "Emulator WXGA", "Emulator 720P" }, lines);
        }

        [Fact]
        public void InstallAndLaunchChoosesTheDeviceAndReinstalls()
        {
            string xap = MakeXap();

            // No device name matches, yet the tool still exits with 0, and no device folder may
            // appear, so no device was connected.
            Assert.Contains("Unable to find device \"Nokia\"", Run("-g", AppGuid, "-d", "Nokia", "-p", "-1", xap));
            Assert.False(Directory.Exists(Path.Combine(m_temp, "Microsoft.SmartDevice.Connectivity")));

            string output = Run("-g", AppGuid, "-d", "Emulator WVGA", "-p", "-1", xap);
            // The trailing newline makes the match exact, so this line cannot pass for "Emulator
            // WVGA 512MB".
            Assert.Contains("Chosen device Emulator WVGA\n", output);
            Assert.DoesNotContain("Uninstalling xap", output);
            Assert.True(File.Exists(InstalledXap("Emulator WVGA")));

            // The app is already on this device from the run above, so this run is expected to
            // uninstall it first and then install it again.
            Assert.Contains("Uninstalling xap", Run("-g", AppGuid, "-d", "Emulator WVGA", "-p", "-1", xap));
            Assert.True(File.Exists(InstalledXap("Emulator WVGA")));

            // "Emulator" is not a full device name, and the test expects the first emulator in
            // listed order, "Emulator WVGA 512MB".
            Assert.Contains("Chosen device Emulator WVGA 512MB\n", Run("-g", AppGuid, "-d", "Emulator", "-p", "-1", xap));
            Assert.True(File.Exists(InstalledXap("Emulator WVGA 512MB")));
        }

        [Fact]
        public void DebugOutputIsPrintedAndAcknowledged()
        {
            // Binding to port 0 makes the OS pick a free port, which is released again so that the
            // tool can listen on it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            Process process = Start("-g", AppGuid, "-d", "Device", "-p", port.ToString(), MakeXap());

            var client = new TcpClient();
            // Retries every 100 ms while the tool starts up; once attempt reaches 100 the filter
            // fails and the SocketException ends the test.
            for (int attempt = 0; !client.Connected; attempt++)
            {
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }

            NetworkStream stream = client.GetStream();
            byte[] ack = new byte[3];
            // Each message must be answered with the three bytes "ack" before the next one is
            // sent.
            foreach (string message in new[] { "first message\n", "second message\n" })
            {
                stream.Write(Encoding.ASCII.GetBytes(message));
                stream.ReadExactly(ack);
                Assert.Equal("ack", Encoding.ASCII.GetString(ack));
            }
            // After the client closes, the tool is expected to exit within 30 seconds, having
            // printed "Connected!" and then each message on its own line.
            client.Close();

            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(30000));
            Assert.Contains("Connected!\nfirst message\nsecond message\n", output);
        }
    }
}
