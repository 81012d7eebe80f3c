/*
 * Relays status and stop notifications to subscribers through two events, tracing each call first;
 * with no subscribers attached, a call only writes the trace line.
 */
using Common.Host;

using System.Diagnostics;

namespace Synapse3.Host
{
    public class ServiceStatusHandler : IServiceStatus
    {
        public ServiceStatusHandler()
        {
        }

        public event OnServiceStatusChanged OnServiceStatusChangedEvent;
        public event OnStopService OnStopServiceEvent;

        public void ServiceStatusChanged(ServiceStatus status)
        {
            Trace.TraceInformation("Received ServiceStatusChanged from service: {0}", status);
            // Subscribers run synchronously on the caller's thread before this method returns.
            OnServiceStatusChangedEvent?.Invoke(status);
        }

        public void StopService()
        {
            Trace.TraceInformation("Received StopService from service");
            OnStopServiceEvent?.Invoke();
        }
    }
}
