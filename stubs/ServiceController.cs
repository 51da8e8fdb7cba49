// Stand-in for Windows' service control manager (System.ServiceProcess), compiled in place of the
// framework's assembly off Windows, where Mono's ServiceController is not implemented. It holds only
// the members that src/App.cs calls and reads the services where Windows keeps them: one registry
// key a service under HKLM\SYSTEM\CurrentControlSet\Services, with the values Type, Start and
// DisplayName. Nothing here starts a service, so one that starts with the system counts as running.
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    [Flags]
    public enum ServiceType
    {
        KernelDriver = 1,
        FileSystemDriver = 2,
        Adapter = 4,
        RecognizerDriver = 8,
        Win32OwnProcess = 16,
        Win32ShareProcess = 32,
        InteractiveProcess = 256,
    }

    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }

    public class ServiceController
    {
        internal const string ServicesKey = "SYSTEM\\CurrentControlSet\\Services";
        internal const ServiceType ServiceTypes = ServiceType.Win32OwnProcess | ServiceType.Win32ShareProcess;
        internal const ServiceType DriverTypes = ServiceType.KernelDriver | ServiceType.FileSystemDriver | ServiceType.RecognizerDriver;

        public string ServiceName { get; private set; }
        public string DisplayName { get; private set; }
        public ServiceType ServiceType { get; private set; }
        public ServiceControllerStatus Status { get; private set; }

        public static ServiceController[] GetServices()
        {
            return Read(ServiceTypes);
        }

        public static ServiceController[] GetDevices()
        {
            return Read(DriverTypes);
        }

        /// <summary>The services whose Type has one of the given bits.</summary>
        private static ServiceController[] Read(ServiceType bits)
        {
            List<ServiceController> found = new List<ServiceController>();

            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                foreach (string name in services == null ? new string[0] : services.GetSubKeyNames())
                {
                    using (RegistryKey key = services.OpenSubKey(name))
                    {
                        ServiceType type = (ServiceType)(key.GetValue("Type") as int? ?? 0);
                        int start = key.GetValue("Start") as int? ?? -1;

                        if ((type & bits) != 0)
                        {
                            found.Add(new ServiceController
                            {
                                ServiceName = name,
                                DisplayName = key.GetValue("DisplayName") as string ?? name,
                                ServiceType = type,
                                // 0 boot, 1 system and 2 automatic start with the system.
                                Status = start >= 0 && start <= 2 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped,
                            });
                        }
                    }
                }
            }

            return found.ToArray();
        }
    }
}
