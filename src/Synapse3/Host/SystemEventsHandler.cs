/*
 * Turns operating-system power, session, display, battery and shutdown notifications into its own
 * events, logging each one before raising it. Power, session and shutdown changes arrive either
 * from the SystemEvents subscriptions made in the constructor or through direct calls to the
 * public ISystemStatus methods. Display and battery changes arrive only through those direct
 * calls. Each public method raises its event synchronously on the caller's thread, and an event
 * with no subscribers is skipped.
 */
using Common.Host;

using Microsoft.Win32;

using System;
using System.Diagnostics;

namespace Synapse3.Host
{
    public class SystemEventsHandler : ISystemEvents, ISystemStatus
    {
        public event OnDisplayStateChanged OnDisplayStateChangedEvent;
        public event OnPowerStatusChanged OnPowerStatusChangedEvent;
        public event OnPowerStatusChangedSR OnPowerStatusChangedEventSR;
        public event OnPowerStatusChanged OnPostPowerStatusChangedEvent;
        public event OnBatteryPercentageChanged OnBatteryPercentageChangedEvent;
        public event OnSessionChanged OnSessionChangedEvent;
        public event OnSystemShutdown OnSystemShutdownEvent;

        public SystemEventsHandler()
        {
            // Subscribes to SystemEvents only in an interactive process; in a non-interactive
            // process the public methods must be called by whatever receives the system
            // notifications.
            if (Environment.UserInteractive)
            {
                SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
                SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
                SystemEvents.SessionEnded += SystemEvents_SessionEnded;
            }
        }

        ~SystemEventsHandler()
        {
            // Uses the same condition as the constructor, so it removes only the subscriptions the
            // constructor could have made.
            if (Environment.UserInteractive)
            {
                SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
                SystemEvents.SessionEnded -= SystemEvents_SessionEnded;
            }
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            OnPowerEvent(e.Mode);
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            OnSessionChange(e.Reason);
        }

        private void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
        {
            // Other end reasons, such as a logoff, are ignored here.
            if (e.Reason == SessionEndReasons.SystemShutdown)
            {
                OnSystemShutdown();
            }
        }

        public void OnDisplayState(bool bOn)
        {
            Trace.TraceInformation("Received OnDisplayState from system: {0}", bOn ? "WakeUp" : "Sleep");
            // true maps to WakeUp and false to Sleep.
            if (bOn)
            {
                OnDisplayStateChangedEvent?.Invoke(DisplayStatus.WakeUp);
            }
            else
            {
                OnDisplayStateChangedEvent?.Invoke(DisplayStatus.Sleep);
            }
        }

        public void OnPowerEvent(PowerModes powerStatus)
        {
            Trace.TraceInformation("Received OnPowerEvent from system: {0}", powerStatus);
            // Raises the three events in this fixed order; an exception from a subscriber stops
            // the later ones from being raised.
            OnPowerStatusChangedEvent?.Invoke(powerStatus);
            OnPostPowerStatusChangedEvent?.Invoke(powerStatus);
            OnPowerStatusChangedEventSR?.Invoke(powerStatus);
        }

        public void OnBatteryEvent(uint percentage)
        {
            Trace.TraceInformation("Received OnBatteryEvent from system, Battery percentage: {0}", percentage);
            OnBatteryPercentageChangedEvent?.Invoke(percentage);
        }

        public void OnSessionChange(SessionSwitchReason reason)
        {
            Trace.TraceInformation("Received OnSessionChange from system: {0}", reason);
            OnSessionChangedEvent?.Invoke(reason);
        }

        public void OnSystemShutdown()
        {
            Trace.TraceInformation("Received OnSystemShutdown from system");
            OnSystemShutdownEvent?.Invoke();
        }
    }
}
