// Stand-in for System.ServiceProcess (the service control manager, which Mono lacks): lists the
// services of the host file.
using System.Collections.Generic;
using System.Xml.Linq;
using HostStubs;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7
    }

    public class ServiceController
    {
        public string ServiceName { get; private set; }
        public string DisplayName { get; private set; }
        /// <summary>
        /// Fixed when listed; unlike .NET, this stub has no Refresh to reread it.
        /// </summary>
        public ServiceControllerStatus Status { get; private set; }

        public static ServiceController[] GetServices()
        {
            var list = new List<ServiceController>();
            XElement services = HostFile.Section("services");
            if (services != null)
            {
                foreach (XElement s in services.Elements("service"))
                {
                    list.Add(new ServiceController
                    {
                        ServiceName = (string)s.Attribute("name"),
                        DisplayName = (string)s.Attribute("displayName"),
                        Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), (string)s.Attribute("status") ?? "Stopped")
                    });
                }
            }
            return list.ToArray();
        }
    }
}
