/*
 * Runs the host as a Windows service. OnStart registers for control and power-setting
 * notifications first, then loads the module DLLs, starts the OWIN web app at host_url, and only
 * then announces Started through the container's IServiceStatus. OnStop undoes this in reverse: it
 * unregisters the power notifications, signals StopService while the endpoints still answer,
 * disposes the web app, then announces Stopped. Between the two, ServiceControlHandler turns
 * Service Control Manager codes into calls on the container's ISystemStatus. Both the service and
 * the modules reach the same singletons through BootStrapper.Instance.
 */
using Common.Host;

using Microsoft.Owin.Hosting;
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Synapse3.Host
{
    /// <summary>
    /// Loads the modules, serves their Web API and SignalR endpoints at the "host_url" app setting,
    /// and relays service control and system notifications to them.
    /// </summary>
    public class Service : ServiceBase
    {
        /// <summary>
        /// Null before OnStart reaches WebApp.Start and again after OnStop, which is why OnStop
        /// disposes it with ?. and does not throw when stopped before a successful start.
        /// </summary>
        private IDisposable webApp;

        // Kept for the service's life: the Service Control Manager calls it through native code
        private Win32PInvoke.ServiceControlHandlerEx controlHandler;

        /// <summary>
        /// Only handles that registered successfully are kept; OnStop unregisters each one and
        /// empties the list.
        /// </summary>
        private readonly List<IntPtr> powerNotifications = new List<IntPtr>();

        /// <summary>
        /// ServiceBase builds the set of controls it reports as accepted from these flags, so the
        /// Service Control Manager sends power, session-change and shutdown codes.
        /// </summary>
        public Service()
        {
            ServiceName = "Synapse3.Host";
            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
            CanShutdown = true;
        }

        /// <summary>
        /// Modules are loaded before the web app is built, and Started is raised only once the
        /// endpoints are listening.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            RegisterNotifications();
            Program.LoadDlls();
            webApp = WebApp.Start(ConfigurationManager.AppSettings["host_url"], new Startup().Configuration);
            BootStrapper.Instance.Container.GetInstance<IServiceStatus>().ServiceStatusChanged(ServiceStatus.Started);
        }

        /// <summary>
        /// Power notifications are dropped first so no more arrive while stopping; modules get
        /// StopService before the web app is disposed, and Stopped last, which the host tests check
        /// as the order "Started", "StopService", "Stopped".
        /// </summary>
        protected override void OnStop()
        {
            foreach (var handle in powerNotifications)
            {
                Win32PInvoke.UnregisterPowerSettingNotification(handle);
            }
            powerNotifications.Clear();

            var serviceStatus = BootStrapper.Instance.Container.GetInstance<IServiceStatus>();
            serviceStatus.StopService();
            webApp?.Dispose();
            webApp = null;
            serviceStatus.ServiceStatusChanged(ServiceStatus.Stopped);
        }

        /// <summary>
        /// Where the Win32 service API is absent, as under Mono on Linux, this is logged and the start
        /// goes on without system notifications.
        /// </summary>
        private void RegisterNotifications()
        {
            try
            {
                controlHandler = ServiceControlHandler;
                IntPtr serviceHandle = Win32PInvoke.RegisterServiceCtrlHandlerEx(ServiceName, controlHandler, IntPtr.Zero);
                // A zero handle is only logged; the power settings below are still tried with it,
                // and each failure is logged on its own.
                if (serviceHandle == IntPtr.Zero)
                {
                    Trace.TraceError($"RegisterServiceCtrlHandlerEx failed: {Marshal.GetLastWin32Error()}");
                }

                // Monitor on/off and battery-remaining changes then reach ServiceControlHandler as
                // PBT_POWERSETTINGCHANGE.
                foreach (Guid setting in new[] { Win32PInvoke.GUID_MONITOR_POWER_ON, Win32PInvoke.GUID_BATTERY_PERCENTAGE_REMAINING })
                {
                    // C# does not allow passing a foreach iteration variable by ref, so it is
                    // copied first.
                    Guid powerSetting = setting;
                    IntPtr handle = Win32PInvoke.RegisterPowerSettingNotification(serviceHandle, ref powerSetting, Win32PInvoke.DEVICE_NOTIFY_SERVICE_HANDLE);
                    if (handle == IntPtr.Zero)
                    {
                        Trace.TraceError($"RegisterPowerSettingNotification {setting} failed: {Marshal.GetLastWin32Error()}");
                    }
                    else
                    {
                        powerNotifications.Add(handle);
                    }
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                Trace.TraceError($"Service control notifications are not available: {e.Message}");
            }
        }

        /// <summary>
        /// Called by the Service Control Manager with each control code; pushes system notifications
        /// into the container's ISystemStatus.
        /// </summary>
        internal int ServiceControlHandler(int control, int eventType, IntPtr eventData, IntPtr context)
        {
            // Looked up on each call; the container holds it as a singleton, so every call reaches
            // the same handler that modules subscribe to.
            ISystemStatus systemStatus = BootStrapper.Instance.Container.GetInstance<ISystemStatus>();
            switch (control)
            {
                case Win32PInvoke.SERVICE_CONTROL_POWEREVENT:
                    switch (eventType)
                    {
                        case Win32PInvoke.PBT_APMSUSPEND:
                            systemStatus.OnPowerEvent(PowerModes.Suspend);
                            break;
                        case Win32PInvoke.PBT_APMRESUMESUSPEND:
                        // Both resume kinds are reported to modules as the same Resume.
                        case Win32PInvoke.PBT_APMRESUMEAUTOMATIC:
                            systemStatus.OnPowerEvent(PowerModes.Resume);
                            break;
                        case Win32PInvoke.PBT_APMPOWERSTATUSCHANGE:
                            systemStatus.OnPowerEvent(PowerModes.StatusChange);
                            break;
                        case Win32PInvoke.PBT_POWERSETTINGCHANGE:
                            var setting = Marshal.PtrToStructure<Win32PInvoke.POWERBROADCAST_SETTING>(eventData);
                            // A non-zero Data reports the display as on, zero as off.
                            if (setting.PowerSetting == Win32PInvoke.GUID_MONITOR_POWER_ON)
                            {
                                systemStatus.OnDisplayState(setting.Data != 0);
                            }
                            else if (setting.PowerSetting == Win32PInvoke.GUID_BATTERY_PERCENTAGE_REMAINING)
                            {
                                // The whole DWORD, read from the native data at the offset of Data
                                int dataOffset = Marshal.OffsetOf<Win32PInvoke.POWERBROADCAST_SETTING>(nameof(setting.Data)).ToInt32();
                                systemStatus.OnBatteryEvent((uint)Marshal.ReadInt32(eventData, dataOffset));
                            }
                            break;
                    }
                    // Every power event answers NO_ERROR, including event types not handled above.
                    return Win32PInvoke.NO_ERROR;
                case Win32PInvoke.SERVICE_CONTROL_SESSIONCHANGE:
                    // The WTS_ codes and SessionSwitchReason share their values
                    systemStatus.OnSessionChange((SessionSwitchReason)eventType);
                    return Win32PInvoke.NO_ERROR;
                case Win32PInvoke.SERVICE_CONTROL_SHUTDOWN:
                    // Modules hear of the shutdown before Stop runs OnStop and the stop sequence.
                    systemStatus.OnSystemShutdown();
                    Stop();
                    return Win32PInvoke.NO_ERROR;
                case Win32PInvoke.SERVICE_CONTROL_STOP:
                    // ServiceBase.Stop runs OnStop.
                    Stop();
                    return Win32PInvoke.NO_ERROR;
                case Win32PInvoke.SERVICE_CONTROL_INTERROGATE:
                    // Interrogate needs no action beyond answering.
                    return Win32PInvoke.NO_ERROR;
                default:
                    // Any other control code is reported as not implemented.
                    return Win32PInvoke.ERROR_CALL_NOT_IMPLEMENTED;
            }
        }
    }
}
