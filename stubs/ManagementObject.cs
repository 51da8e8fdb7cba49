// Stand-in for WMI's Win32_Service class (System.Management), compiled in place of the framework's
// assembly off Windows, where Mono's ManagementObject is not implemented. It holds only the members
// that src/App.cs calls: Get() reads the service's (or driver's) Start value from its registry key
// under HKLM\SYSTEM\CurrentControlSet\Services, and ["StartMode"] gives it as WMI names it.
using System.Text.RegularExpressions;
using System.ServiceProcess;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementObject
    {
        private static readonly string[] StartModes = { "Boot", "System", "Auto", "Manual", "Disabled" };

        private readonly string name;
        private string startMode;

        /// <param name="path">Win32_Service.Name='name', with \ and ' escaped by a backslash.</param>
        public ManagementObject(string path)
        {
            string quoted = path.Substring(path.IndexOf('\'') + 1);
            name = Regex.Replace(quoted.Substring(0, quoted.Length - 1), @"\\(.)", "$1");
        }

        public void Get()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceController.ServicesKey + "\\" + name))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("Not found: Win32_Service " + name);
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
}
