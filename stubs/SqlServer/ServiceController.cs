// Stand-in for Windows service control (System.ServiceProcess), whose Mono version throws on Linux.
// A service exists when its key under HKLM\SYSTEM\CurrentControlSet\Services exists; it is stopped
// until started, and its state is kept in memory for the process.
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : ComponentModel.Component
    {
        private static readonly Dictionary<String, ServiceControllerStatus> States =
            new Dictionary<String, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);

        private readonly String serviceName;

        public ServiceController(String name, String machineName)
        {
            serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName))
                {
                    if (key == null)
                    {
                        throw new InvalidOperationException(String.Format("Service {0} was not found on this computer.", serviceName));
                    }
                }
                ServiceControllerStatus status;
                return States.TryGetValue(serviceName, out status) ? status : ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException(String.Format("Cannot start service {0}: it is {1}.", serviceName, Status));
            }
            States[serviceName] = ServiceControllerStatus.Running;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            // Nothing changes a service's state while this waits, so there is nothing to wait for.
            if (Status != desiredStatus)
            {
                throw new TimeoutException(String.Format("Service {0} did not reach {1} within {2}.", serviceName, desiredStatus, timeout));
            }
        }
    }
}
