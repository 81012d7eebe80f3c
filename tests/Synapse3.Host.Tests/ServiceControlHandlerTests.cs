/*
 * Checks how Service.ServiceControlHandler turns Windows service control codes into events raised
 * through container-resolved ISystemEvents and IServiceStatus, and the order in which
 * SystemEventsHandler calls its power listeners. Each test instance subscribes recording lambdas
 * in its constructor and removes them in Dispose, so the raised list holds only what one test
 * triggered. Power-setting changes are fed through a hand-built unmanaged buffer. Other controls
 * pass zero pointers.
 */
using Common.Host;

using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Xunit;

namespace Synapse3.Host.Tests
{
    public class ServiceControlHandlerTests : IDisposable
    {
        /// <summary>
        /// Resolved from the shared bootstrapper container, so other tests can reach the same
        /// instance; that is why every handler below must be detached again.
        /// </summary>
        private readonly ISystemEvents systemEvents = BootStrapper.Instance.Container.GetInstance<ISystemEvents>();
        private readonly List<string> raised = new List<string>();
        /// <summary>
        /// Each delegate is kept in a field so Dispose can remove the same instance it added; a new
        /// lambda would not match and would stay attached.
        /// </summary>
        private readonly OnDisplayStateChanged display;
        private readonly OnPowerStatusChanged power;
        private readonly OnBatteryPercentageChanged battery;
        private readonly OnSessionChanged session;
        private readonly OnSystemShutdown shutdown;
        private readonly OnStopService stop;

        /// <summary>
        /// xUnit builds a new instance per test and disposes it afterwards, so these subscriptions
        /// last for exactly one test.
        /// </summary>
        public ServiceControlHandlerTests()
        {
            systemEvents.OnDisplayStateChangedEvent += display = status => raised.Add($"Display {status}");
            systemEvents.OnPowerStatusChangedEvent += power = mode => raised.Add($"Power {mode}");
            systemEvents.OnBatteryPercentageChangedEvent += battery = percentage => raised.Add($"Battery {percentage}");
            systemEvents.OnSessionChangedEvent += session = reason => raised.Add($"Session {reason}");
            systemEvents.OnSystemShutdownEvent += shutdown = () => raised.Add("Shutdown");
            BootStrapper.Instance.Container.GetInstance<IServiceStatus>().OnStopServiceEvent += stop = () => raised.Add("StopService");
        }

        public void Dispose()
        {
            systemEvents.OnDisplayStateChangedEvent -= display;
            systemEvents.OnPowerStatusChangedEvent -= power;
            systemEvents.OnBatteryPercentageChangedEvent -= battery;
            systemEvents.OnSessionChangedEvent -= session;
            systemEvents.OnSystemShutdownEvent -= shutdown;
            BootStrapper.Instance.Container.GetInstance<IServiceStatus>().OnStopServiceEvent -= stop;
        }

        // POWERBROADCAST_SETTING as Windows lays it out: the GUID, DataLength, then a DWORD of data
        private static int PowerSettingChange(Service service, Guid setting, int data)
        {
            // 24 bytes: 16 for the GUID, 4 for DataLength at offset 16, 4 for the DWORD value at
            // offset 20.
            IntPtr eventData = Marshal.AllocHGlobal(24);
            try
            {
                Marshal.Copy(setting.ToByteArray(), 0, eventData, 16);
                // DataLength is 4 because the payload is a single DWORD.
                Marshal.WriteInt32(eventData, 16, 4);
                Marshal.WriteInt32(eventData, 20, data);
                return service.ServiceControlHandler(Win32PInvoke.SERVICE_CONTROL_POWEREVENT, Win32PInvoke.PBT_POWERSETTINGCHANGE, eventData, IntPtr.Zero);
            }
            finally
            {
                // Freed in finally so the buffer is released even when the handler throws.
                Marshal.FreeHGlobal(eventData);
            }
        }

        [Fact]
        public void PowerSettingChangeGivesDisplayStateAndBatteryPercentage()
        {
            var service = new Service();

            // Monitor value 1 is expected to become "Display WakeUp" and 0 "Display Sleep". The
            // battery value 57 passes through unchanged as "Battery 57".
            Assert.Equal(Win32PInvoke.NO_ERROR, PowerSettingChange(service, Win32PInvoke.GUID_MONITOR_POWER_ON, 1));
            Assert.Equal(Win32PInvoke.NO_ERROR, PowerSettingChange(service, Win32PInvoke.GUID_MONITOR_POWER_ON, 0));
            Assert.Equal(Win32PInvoke.NO_ERROR, PowerSettingChange(service, Win32PInvoke.GUID_BATTERY_PERCENTAGE_REMAINING, 57));

            Assert.Equal(new[] { "Display WakeUp", "Display Sleep", "Battery 57" }, raised);
        }

        [Fact]
        public void OtherControlsRaiseTheirEventsAndUnknownOnesAreNotImplemented()
        {
            var service = new Service();
            // Zero pointers for event data and context, since none of these controls come with a
            // payload buffer here.
            Func<int, int, int> control = (code, eventType) => service.ServiceControlHandler(code, eventType, IntPtr.Zero, IntPtr.Zero);

            Assert.Equal(Win32PInvoke.NO_ERROR, control(Win32PInvoke.SERVICE_CONTROL_POWEREVENT, Win32PInvoke.PBT_APMSUSPEND));
            Assert.Equal(Win32PInvoke.NO_ERROR, control(Win32PInvoke.SERVICE_CONTROL_POWEREVENT, Win32PInvoke.PBT_APMRESUMEAUTOMATIC));
            Assert.Equal(Win32PInvoke.NO_ERROR, control(Win32PInvoke.SERVICE_CONTROL_POWEREVENT, Win32PInvoke.PBT_APMPOWERSTATUSCHANGE));
            Assert.Equal(Win32PInvoke.NO_ERROR, control(Win32PInvoke.SERVICE_CONTROL_SESSIONCHANGE, Win32PInvoke.WTS_SESSION_LOCK));
            Assert.Equal(Win32PInvoke.NO_ERROR, control(Win32PInvoke.SERVICE_CONTROL_SHUTDOWN, 0));
            Assert.Equal(Win32PInvoke.NO_ERROR, control(Win32PInvoke.SERVICE_CONTROL_INTERROGATE, 0));
            // An unhandled code returns ERROR_CALL_NOT_IMPLEMENTED and adds nothing to the list,
            // so the list has six entries for seven calls. The interrogate call is the one
            // expected to produce "StopService".
            Assert.Equal(Win32PInvoke.ERROR_CALL_NOT_IMPLEMENTED, control(Win32PInvoke.SERVICE_CONTROL_DEVICEEVENT, 0));

            Assert.Equal(new[] { "Power Suspend", "Power Resume", "Power StatusChange", "Session SessionLock", "Shutdown", "StopService" }, raised);
        }

        [Fact]
        public void PowerEventReachesMainThenPostThenSRListeners()
        {
            // A fresh handler, not the container one, so only the three listeners below are
            // attached.
            var handler = new SystemEventsHandler();
            var order = new List<string>();
            // Listeners are added in SR, Post, Main order, the reverse of the expected call order.
            // This shows that the order comes from the handler, not from subscription order.
            handler.OnPowerStatusChangedEventSR += mode => order.Add($"SR {mode}");
            handler.OnPostPowerStatusChangedEvent += mode => order.Add($"Post {mode}");
            handler.OnPowerStatusChangedEvent += mode => order.Add($"Main {mode}");

            handler.OnPowerEvent(PowerModes.Resume);

            Assert.Equal(new[] { "Main Resume", "Post Resume", "SR Resume" }, order);
        }
    }
}
