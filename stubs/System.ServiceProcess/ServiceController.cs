/*
 * Stand-in for System.ServiceProcess.ServiceController, which throws NotImplementedException under
 * Mono. Compiled into ManagementConsole.Business off Windows. It stands in for the host's Windows
 * services: it keeps each service's state in this process (a service it has not seen is Running),
 * Stop makes it Stopped and Start makes it Running again. SERVICE_STANDIN_INSTALLED, when set, lists
 * the installed services (comma-separated); asking the status of another one throws, as Windows does.
 */
using System.Collections.Generic;

namespace System.ServiceProcess
{
    internal enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
    }

    internal class ServiceController
    {
        private static readonly Dictionary<string, ServiceControllerStatus> states =
            new Dictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);

        public string MachineName { get; set; }
        public string ServiceName { get; set; }

        private string Id { get { return MachineName + "\\" + ServiceName; } }

        public ServiceControllerStatus Status
        {
            get
            {
                string installed = Environment.GetEnvironmentVariable("SERVICE_STANDIN_INSTALLED");
                if (installed != null && Array.IndexOf(installed.Split(','), ServiceName) < 0)
                    throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '" + MachineName + "'.");
                lock (states)
                {
                    ServiceControllerStatus status;
                    return states.TryGetValue(Id, out status) ? status : ServiceControllerStatus.Running;
                }
            }
        }

        public void Stop()
        {
            lock (states) states[Id] = ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            lock (states) states[Id] = ServiceControllerStatus.Running;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            if (Status != desiredStatus)
                throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus + ".");
        }
    }
}
