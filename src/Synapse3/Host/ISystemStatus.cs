using Microsoft.Win32;

namespace Synapse3.Host
{
    /// <summary>
    /// Entry points for pushing system notifications in from a control handler, for use where
    /// SystemEvents is not available, as in a non-interactive service.
    /// </summary>
    public interface ISystemStatus
    {
        //Call when a system display state changes
        //System.Power.LidSwitchStateChange
        void OnDisplayState(bool bOn);

        //Call when a system's power settings change
        void OnPowerEvent(PowerModes powerStatus);

        //call when a system battery level change
        void OnBatteryEvent(uint percentage);

        //Call when a system sessions change
        void OnSessionChange(SessionSwitchReason reason);

        //call when the system shuts down
        void OnSystemShutdown();
    }
}
