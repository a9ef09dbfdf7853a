// A stand-in for the Windows Phone SDK's device connectivity (Microsoft.SmartDevice.Connectivity).
// No phone or emulator is reached: each device keeps what is installed on it in a folder of its own,
// Microsoft.SmartDevice.Connectivity/<device name>/ under the temp folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SmartDevice.Connectivity
{
    public class DatastoreManager
    {
        /// <summary>
        /// The locale id is ignored here, whereas the SDK's manager uses it to choose the language
        /// of the datastore it reads.
        /// </summary>
        public DatastoreManager(int _localeId)
        {
        }

        /// <summary>
        /// Returns one fixed platform, where the SDK lists the platforms registered in the
        /// installed datastore.
        /// </summary>
        public List<Platform> GetPlatforms()
        {
            return new List<Platform> { new Platform("Windows Phone 8") };
        }
    }

    public class Platform
    {
        private static readonly string[] m_deviceNames = { "Device", "Emulator WVGA 512MB", "Emulator WVGA", "Emulator WXGA", "Emulator 720P" };

        internal Platform(string _name)
        {
            Name = _name;
        }

        public string Name { get; private set; }

        public List<Device> GetDevices()
        {
            return m_deviceNames.Select(n => new Device(n)).ToList();
        }
    }

    public class Device
    {
        private string m_folder;

        internal Device(string _name)
        {
            Name = _name;
            m_folder = Path.Combine(Path.GetTempPath(), "Microsoft.SmartDevice.Connectivity", _name);
        }

        public string Name { get; private set; }

        public bool IsConnected()
        {
            return Directory.Exists(m_folder);
        }

        public void Connect()
        {
            Directory.CreateDirectory(m_folder);
        }

        public bool IsApplicationInstalled(Guid _productId)
        {
            return File.Exists(GetApplication(_productId).XapPath);
        }

        public RemoteApplication GetApplication(Guid _productId)
        {
            return new RemoteApplication(Path.Combine(m_folder, _productId.ToString()));
        }

        /// <summary>
        /// The instance id and genre are ignored here; the SDK sends them to the device along with
        /// the package.
        /// </summary>
        public RemoteApplication InstallApplication(Guid _productId, Guid _instanceId, string _genre, string _iconPath, string _xapPath)
        {
            RemoteApplication app = GetApplication(_productId);
            File.Copy(_xapPath, app.XapPath, true);
            if (_iconPath != null)
                File.Copy(_iconPath, app.IconPath, true);
            return app;
        }
    }

    public class RemoteApplication
    {
        private string m_path;

        internal RemoteApplication(string _path)
        {
            m_path = _path;
        }

        internal string XapPath { get { return m_path + ".xap"; } }

        internal string IconPath { get { return m_path + ".png"; } }

        public void Launch()
        {
            File.WriteAllText(m_path + ".running", "");
        }

        public void TerminateRunningInstances()
        {
            File.Delete(m_path + ".running");
        }

        public void Uninstall()
        {
            File.Delete(XapPath);
            File.Delete(IconPath);
        }
    }
}
