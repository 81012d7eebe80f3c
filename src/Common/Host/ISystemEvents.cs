/*
 * Declares the display, power, battery, session and shutdown notifications that modules subscribe
 * to through ISystemEvents. In the host, one SystemEventsHandler object is both the ISystemEvents
 * that modules see and the ISystemStatus that Service's control handler feeds, so each Win32
 * control code Service receives comes out here as one of these events.
 */
using Microsoft.Win32;

namespace Common.Host
{
    public enum DisplayStatus
    {
        Sleep,
        WakeUp
    }

    public delegate void OnDisplayStateChanged(DisplayStatus status);

    /// <summary>
    /// Service passes only Suspend, Resume and StatusChange from its power broadcasts.
    /// </summary>
    public delegate void OnPowerStatusChanged(PowerModes powerStatus);

    public delegate void OnPowerStatusChangedSR(PowerModes powerStatus);

    /// <summary>
    /// Service reads the whole native DWORD of the battery-remaining power setting into this value.
    /// </summary>
    public delegate void OnBatteryPercentageChanged(uint percentage);

    /// <summary>
    /// Service casts the session-change event type straight to SessionSwitchReason.
    /// </summary>
    public delegate void OnSessionChanged(SessionSwitchReason reason);

    public delegate void OnSystemShutdown();

    /// <summary>
    /// System power, display, battery, session and shutdown notifications that modules subscribe to.
    /// </summary>
    public interface ISystemEvents
    {
        event OnDisplayStateChanged OnDisplayStateChangedEvent;
        event OnPowerStatusChanged OnPowerStatusChangedEvent;
        event OnPowerStatusChangedSR OnPowerStatusChangedEventSR;
        event OnPowerStatusChanged OnPostPowerStatusChangedEvent;
        event OnBatteryPercentageChanged OnBatteryPercentageChangedEvent;
        event OnSessionChanged OnSessionChangedEvent;
        event OnSystemShutdown OnSystemShutdownEvent;
    }
}
