using Common.Host;
using Common.IxtelinCentral.Accounts;

using IxtelinCentral;

using SimpleInjector;

using System;

namespace Synapse3.Host
{
    /// <summary>
    /// Holds the one container that builds module controllers and hubs. The host's services are
    /// registered once, when the instance is made; controllers and hubs are concrete types that the
    /// container builds on request.
    /// </summary>
    public sealed class BootStrapper
    {
        private static readonly Lazy<BootStrapper> instance = new Lazy<BootStrapper>(() => new BootStrapper());

        public static BootStrapper Instance => instance.Value;

        public Container Container { get; } = new Container();

        private BootStrapper()
        {
            Container.RegisterSingleton<IAccounts, IxtelinCentralAccounts>();

            // One handler serves modules as ISystemEvents and the service's control handler as ISystemStatus
            var systemEventsHandler = new SystemEventsHandler();
            Container.RegisterSingleton<ISystemEvents>(systemEventsHandler);
            Container.RegisterSingleton<ISystemStatus>(systemEventsHandler);

            Container.RegisterSingleton<IServiceStatus, ServiceStatusHandler>();
        }
    }
}
