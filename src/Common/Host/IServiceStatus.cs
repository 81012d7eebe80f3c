namespace Common.Host
{
    public enum ServiceStatus
    {
        Started,
        Stopped
    }

    public delegate void OnServiceStatusChanged(ServiceStatus status);

    public delegate void OnStopService();

    /// <summary>
    /// Service start and stop signals, relayed by the host to the modules that subscribe.
    /// </summary>
    public interface IServiceStatus
    {
        event OnServiceStatusChanged OnServiceStatusChangedEvent;
        event OnStopService OnStopServiceEvent;

        void ServiceStatusChanged(ServiceStatus status);

        void StopService();
    }
}
