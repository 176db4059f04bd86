// Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), used when
// the programs are not built on Windows: Mono's ServiceController throws NotImplementedException.
// A service exists when the key HKLM\SYSTEM\CurrentControlSet\Services\<name> exists. Its state
// is the DWORD value "Status" in that key, holding a ServiceControllerStatus number (4 = Running,
// 1 = Stopped); a key without that value is a stopped service. Start writes Running, Stop writes
// Stopped. Mono lower-cases key names, so ServiceName comes back lower-case.
using System;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        private const string StatusValue = "Status";

        private readonly string serviceName;

        private ServiceController(string name)
        {
            serviceName = name;
        }

        public string ServiceName
        {
            get { return serviceName; }
        }

        /// <summary>
        /// The state read from the service's key; InvalidOperationException when the service no
        /// longer exists, as on Windows.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenService(false))
                {
                    return (ServiceControllerStatus)Convert.ToInt32(key.GetValue(StatusValue, (int)ServiceControllerStatus.Stopped));
                }
            }
        }

        /// <summary>
        /// One controller per subkey of the Services key.
        /// </summary>
        public static ServiceController[] GetServices()
        {
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                if (services == null)
                {
                    return new ServiceController[0];
                }

                string[] names = services.GetSubKeyNames();
                ServiceController[] result = new ServiceController[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    result[i] = new ServiceController(names[i]);
                }
                return result;
            }
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        /// <summary>
        /// Blocks until the service reports the given state; there is no timeout.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Blocks until the service reports the given state, or throws TimeoutException once the
        /// time is up.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            using (RegistryKey key = OpenService(true))
            {
                key.SetValue(StatusValue, (int)status, RegistryValueKind.DWord);
            }
        }

        private RegistryKey OpenService(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + serviceName, writable);
            if (key == null)
            {
                throw new InvalidOperationException("Service " + serviceName + " was not found on computer '.'.");
            }
            return key;
        }
    }
}
