// Stand-in for WMI's Win32_Service and Win32_SystemDriver classes (System.Management), compiled in
// place of the framework's assembly off Windows, where Mono's ManagementObject is not implemented. It
// holds only the members that src/App.cs calls: Get() reads the service's (or driver's) Start value
// from its registry key under HKLM\SYSTEM\CurrentControlSet\Services, and ["StartMode"] gives it as
// WMI names it. As in WMI, Win32_Service holds only services and Win32_SystemDriver only drivers.
using System.Text.RegularExpressions;
using System.ServiceProcess;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementObject
    {
        private static readonly string[] StartModes = { "Boot", "System", "Auto", "Manual", "Disabled" };

        private readonly string name;
        private readonly ServiceType kinds;
        private string startMode;

        /// <param name="path">Win32_Service.Name='name' or Win32_SystemDriver.Name='name', with \ and ' escaped by a backslash.</param>
        public ManagementObject(string path)
        {
            kinds = path.StartsWith("Win32_SystemDriver.") ? ServiceController.DriverTypes : ServiceController.ServiceTypes;
            string quoted = path.Substring(path.IndexOf('\'') + 1);
            name = Regex.Replace(quoted.Substring(0, quoted.Length - 1), @"\\(.)", "$1");
        }

        public void Get()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceController.ServicesKey + "\\" + name))
            {
                if (key == null || ((ServiceType)(key.GetValue("Type") as int? ?? 0) & kinds) == 0)
                {
                    throw new ManagementException("Not found");
                }

                int start = key.GetValue("Start") as int? ?? -1;
                startMode = start >= 0 && start < StartModes.Length ? StartModes[start] : "Unknown";
            }
        }

        public object this[string propertyName]
        {
            get
            {
                if (propertyName != "StartMode")
                {
                    throw new ArgumentException("Not found: " + propertyName);
                }
                return startMode;
            }
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
