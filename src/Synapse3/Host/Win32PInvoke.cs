using Security.WinTrust;

using System;
using System.Runtime.InteropServices;

namespace Synapse3.Host
{
    /// <summary>
    /// Win32 constants, structures and P/Invoke signatures for power, session and device
    /// notifications and service control. The values must match the Windows headers exactly.
    /// </summary>
    public class Win32PInvoke
    {
        #region Windows Message Constants

        /// <summary>
        /// lParam carries a POWERBROADCAST_SETTING only when wParam is PBT_POWERSETTINGCHANGE.
        /// </summary>
        public const int WM_POWERBROADCAST = 0x218;

        public const int PBT_APMQUERYSUSPEND = 0x0000; //WPARAM = 0
        public const int PBT_APMQUERYSTANDBY = 0x0001; //WPARAM = 0
        public const int PBT_APMQUERYSUSPENDFAILED = 0x0002; //WPARAM = 0
        public const int PBT_APMQUERYSTANDBYFAILED = 0x0003; //WPARAM = 0
        public const int PBT_APMSUSPEND = 0x0004; //WPARAM = 0
        public const int PBT_APMSTANDBY = 0x0005; //WPARAM = 0
        public const int PBT_APMRESUMECRITICAL = 0x0006; //WPARAM = 0
        public const int PBT_APMRESUMESUSPEND = 0x0007; //WPARAM = 0
        public const int PBT_APMRESUMESTANDBY = 0x0008; //WPARAM = 0
        public const int PBT_APMBATTERYLOW = 0x0009; //WPARAM = 0
        public const int PBT_APMPOWERSTATUSCHANGE = 0x000A; //WPARAM = 0
        public const int PBT_APMOEMEVENT = 0x000B; //WPARAM = 0
        /// <summary>
        /// The value jumps from 0x000B to 0x0012 because Windows defines no codes in between.
        /// </summary>
        public const int PBT_APMRESUMEAUTOMATIC = 0x0012; //WPARAM = 0
        public const int PBT_POWERSETTINGCHANGE = 0x8013; // wParam = PBT_POWERSETTINGCHANGE lParam = POWERBROADCAST_SETTING

        //Registering device notification, RegisterServiceCtrlHandlerEx
        public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        /// <summary>
        /// Pass this flag when the recipient handle comes from RegisterServiceCtrlHandlerEx rather
        /// than from a window.
        /// </summary>
        public const int DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001;

        /// <summary>
        /// Combine this with DEVICE_NOTIFY_SERVICE_HANDLE or the window flag to receive every
        /// interface class, which ignores the filter's class GUID.
        /// </summary>
        public const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;

        //Session Registration
        public const int NOTIFY_FOR_THIS_SESSION = 0x00000000;
        /// <summary>
        /// Used with WTSRegisterSessionNotification. It receives changes from all sessions, not
        /// only the caller's.
        /// </summary>
        public const int NOTIFY_FOR_ALL_SESSIONS = 0x00000001;

        /// <summary>
        /// For a service, session changes arrive as SERVICE_CONTROL_SESSIONCHANGE, with these WTS
        /// codes in eventType.
        /// </summary>
        public const int WM_WTSSESSION_CHANGE = 0x02B1;
        public const int WTS_CONSOLE_CONNECT = 0x1;			//wParam
        public const int WTS_CONSOLE_DISCONNECT = 0x2;		//wParam
        public const int WTS_REMOTE_CONNECT = 0x3;			//wParam
        public const int WTS_REMOTE_DISCONNECT = 0x4;		//wParam
        public const int WTS_SESSION_LOGON = 0x5;			//wParam
        public const int WTS_SESSION_LOGOFF = 0x6;			//wParam
        public const int WTS_SESSION_LOCK = 0x7;			//wParam
        public const int WTS_SESSION_UNLOCK = 0x8;			//wParam
        public const int WTS_SESSION_REMOTE_CONTROL = 0x9;	//wParam

        #endregion Windows Message Constants

        #region DeviceNotification Constants

        /// <summary>
        /// The DIGCF flags are bit values and can be combined with OR for SetupDiGetClassDevs.
        /// </summary>
        public const int DIGCF_DEFAULT = 0x00000001;

        public const int DIGCF_PRESENT = 0x00000002;

        public const int DIGCF_ALLCLASSES = 0x00000004;

        public const int DIGCF_PROFILE = 0x00000008;

        public const int DIGCF_DEVICEINTERFACE = 0x00000010;

        /// <summary>
        /// 256 matches the SizeConst of DevicePath in SP_DEVICE_INTERFACE_DETAIL_DATA.
        /// </summary>
        public const int BUFFER_SIZE = 256;
        public const int MAX_PATH = 260;
        public const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// In a service, device events arrive with this control code and a DBT_ value in eventType.
        /// A window receives them as WM_DEVICECHANGE instead.
        /// </summary>
        public const int SERVICE_CONTROL_DEVICEEVENT = 0x0000000B;

        /// <summary>
        /// Compare dbch_DeviceType against this value before casting the event data to
        /// DEV_BROADCAST_DEVICEINTERFACE.
        /// </summary>
        public const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
        public const int DBT_DEVTYP_HANDLE = 0x00000006;
        /// <summary>
        /// These are uint because they are compared against the unsigned event type. The high bit
        /// is set in all three.
        /// </summary>
        public const uint DBT_DEVICEARRIVAL = 0x8000;
        public const uint DBT_DEVICEQUERYREMOVE = 0x8001;
        public const uint DBT_DEVICEREMOVECOMPLETE = 0x8004;

        #endregion DeviceNotification Constants

        #region Windows Message Power-sub Constants

        //Each time a POWERBROADCAST macro is received, the LPARAM refers to application specific
        //custom strucure that contains the PowerBroadcast Constant.
        //Note that lParam is a POWERBROADCAST structure, not a pointer to one.

        //GUID_BATTERY_PERCENTAGE_REMAINING:
        //    Description: Current capacity percentage of the system battery.
        //    Data Type: DWORD
        //    Values:
        //        Between 0 and 100, inclusive: The current capacity percentage of the system battery.
        //GUID_ACDC_POWER_SOURCE:
        //    Description: The current power source of the system.
        //    Data Type: DWORD
        //    Values:
        //        0 (AC) : The system is powered by an external power supply.
        //        1 (DC) : The system isn't powered by an external power source.
        //GUID_MONITOR_POWER_ON:
        //    Description: Turns the monitor display on/off. This is sent with a zero state when the power-saving
        //    settings want the monitor to go off. It is sent as a '1' when the monitor power state changes.
        //    Data Type: DWORD
        //    Values:
        //        0: The display power state is off.
        //        1: The display power state is on.


        public static Guid GUID_BATTERY_PERCENTAGE_REMAINING = new Guid("A7AD8041-B45A-4CAE-87A3-EECBB468A9E1");
        /// <summary>
        /// The DWORD data is 0 for off and 1 for on, and it is forwarded as a display state.
        /// </summary>
        public static Guid GUID_MONITOR_POWER_ON = new Guid("02731015-4510-4526-99e6-e5a17ebd1aea");
        /// <summary>
        /// The data is 0 for AC and 1 for DC.
        /// </summary>
        public static Guid GUID_ACDC_POWER_SOURCE = new Guid("5d3e9a59-e9D5-4b00-a6bd-ff34ff516548");


        /*
        Constant                               Static  Dynamic Description
        GUID_POWERSCHEME_PERSONALITY                        X   Current power scheme.
        GUID_MAX_POWER_SAVINGS                              X   Maximum power savings power scheme (Turns off display and spins down hard disk after specified amount of time).
        GUID_MIN_POWER_SAVINGS                              X   Don't power off hard disk or turn off display.
        GUID_TYPICAL_POWER_SAVINGS                          X   Typical power savings.
        GUID_SYSTEM_AWAYMODE                                X   System requirement state (away mode) notifications
                                                                // * PBT_APMRESUMEAUTOMATIC - System is waking up to do something.
                                                                // * PBT_APMRESUMESUSPEND - System is waking up because the user is interacting with it.
                                                                // * 0/FALSE              - A wake source has been removed and the total set of wake sources has gone to zero.
                                                                // * non-zero/TRUE        - A wake source has been added and the total set of wake sources has gone from zero to non-zero */

        public static Guid GUID_POWERSCHEME_PERSONALITY = new Guid(0x245d8541, 0x3943, 0x4422, 0xb0, 0x25, 0x13, 0xa7, 0x84, 0xf6, 0x79, 0xb7);
        /// <summary>
        /// These scheme GUIDs are compared against the data of GUID_POWERSCHEME_PERSONALITY
        /// notifications.
        /// </summary>
        public static Guid GUID_MAX_POWER_SAVINGS = new Guid(0xa1841308, 0x3541, 0x4fab, 0xbc, 0x81, 0xf7, 0x15, 0x56, 0xf2, 0x0b, 0x4a);
        public static Guid GUID_MIN_POWER_SAVINGS = new Guid(0x8c5e7fda, 0xe8bf, 0x4a96, 0x9a, 0x85, 0xa6, 0xe2, 0x3a, 0x8c, 0x63, 0x5c);
        public static Guid GUID_TYPICAL_POWER_SAVINGS = new Guid(0x381b4222, 0xf694, 0x41f0, 0x96, 0x85, 0xff, 0x5b, 0xb2, 0x60, 0xdf, 0x2e);
        /// <summary>
        /// Parsing a GUID string ignores case, so mixed-case hex parses to the same value.
        /// </summary>
        public static Guid GUID_SYSTEM_AWAYMODE = new Guid("98a7f580-01f7-48aa-9c0f-44352c29e5C0");

        #endregion Windows Message Power-sub Constants

        #region Windows Service Constants

        /// <summary>
        /// Return values for ServiceControlHandlerEx are NO_ERROR or ERROR_CALL_NOT_IMPLEMENTED.
        /// </summary>
        public const int SERVICE_CONTROL_STOP = 0x00000001;

        public const int SERVICE_CONTROL_SHUTDOWN = 0x00000005;

        public const int SERVICE_CONTROL_POWEREVENT = 0x0000000D;

        public const int SERVICE_CONTROL_SESSIONCHANGE = 0x0000000E;

        /// <summary>
        /// The return value is not checked for INTERROGATE, but the handler must still return.
        /// </summary>
        public const int SERVICE_CONTROL_INTERROGATE = 0x00000004;

        public const int NO_ERROR = 0x00000000;

        public const int ERROR_CALL_NOT_IMPLEMENTED = 0x00000078;

        #endregion Windows Service Constants

        #region Windows Structs

        /// <summary>
        /// Data is declared as one byte, but DataLength may be larger. Read the full value from the
        /// native pointer with an offset rather than from this field. Example: a DWORD setting has
        /// DataLength 4, so 4 bytes are read starting at Data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)] //Pack=4 is important! So it works also for x64!
        public struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting; // GUID that identifies what the wParam corresponds to
            public UInt32 DataLength; //Length of the data corresponding to the GUID
            /// <summary>
            /// Only the first byte is marshalled. That is enough for 0/1 settings, but not for the
            /// battery percentage read as a whole DWORD.
            /// </summary>
            public byte Data; //Data associated with GUID. Could be more than 1 byte
        }

        #endregion Windows Structs

        #region DeviceNotification Structs

        /// <summary>
        /// This is what SetupDiGetClassDevs returns on failure. Compare against it before using the
        /// handle.
        /// </summary>
        public readonly static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        // Device interface class GUIDs
        public static Guid GUID_DEVINTERFACE_HID = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");
        public static Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        public static Guid GUID_DEVINTERFACE_BTLE_AUDIO = new Guid(0xe6327cad, 0xdcec, 0x4949, 0xae, 0x8a, 0x99, 0x1e, 0x97, 0x6a, 0x79, 0xd2);

        /// <summary>
        /// CharSet.Auto means Unicode on NT. dbcc_size must then count 2 bytes per character of
        /// dbcc_name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            /// <summary>
            /// Set this to the marshalled size of the struct before passing it to
            /// RegisterDeviceNotification.
            /// </summary>
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;

            /// <summary>
            /// 255 characters cover most device paths. A longer name is truncated when marshalled.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }

        /// <summary>
        /// Common header of every device broadcast. Read this header first to learn which full
        /// structure follows.
        /// </summary>
        public struct DEV_BROADCAST_HDR
        {
            public uint dbch_Size;
            public uint dbch_DeviceType;
            public uint dbch_Reserved;
        }

        // https://msdn.microsoft.com/en-us/library/windows/desktop/ff552343(v=vs.85).aspx
        public struct SP_DEVICE_INTERFACE_DATA
        {
            /// <summary>
            /// Set cbSize to Marshal.SizeOf of this struct before each enumeration call, otherwise
            /// the call fails.
            /// </summary>
            public int cbSize;
            public Guid interfaceClassGuid;
            public int flags;
            /// <summary>
            /// The reserved field is pointer-sized, so the struct size differs between 32-bit and
            /// 64-bit processes.
            /// </summary>
            private UIntPtr reserved;
        }

        // used by SetupDiGetDeviceInterfaceDetail
        // https://msdn.microsoft.com/en-us/library/windows/desktop/ms648417(v=vs.85).aspx
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            /// <summary>
            /// cbSize is the native fixed header size, not the marshalled size: 6 in a 32-bit
            /// process and 8 in a 64-bit one.
            /// </summary>
            public int cbSize; // = 6;  for 32-bit OS, = 8 for 64-bit OS
            /// <summary>
            /// With this fixed-size buffer, pass its byte size as deviceInterfaceDetailDataSize: 4
            /// + 256*2 for Unicode.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BUFFER_SIZE)]
            public string DevicePath;
        }

        /// <summary>
        /// cbSize must be set to Marshal.SizeOf of this struct before use.
        /// </summary>
        public struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid classGuid;
            public int devInst;
            public IntPtr reserved;
        }

        #endregion DeviceNotification Structs

        #region User32
        /// <summary>
        /// Flags takes DEVICE_NOTIFY_WINDOW_HANDLE or DEVICE_NOTIFY_SERVICE_HANDLE. A zero return
        /// means failure, and Marshal.GetLastWin32Error gives the reason.
        /// </summary>
        [DllImport("User32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, Int32 Flags);

        /// <summary>
        /// The delegate passed here must be kept referenced for the whole life of the service. If
        /// the GC collects it, later callbacks jump to freed memory.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr RegisterServiceCtrlHandlerEx(string lpServiceName, ServiceControlHandlerEx cbex, IntPtr context);

        /// <summary>
        /// Every handle from RegisterPowerSettingNotification must be released with this call.
        /// </summary>
        [DllImport("User32", CallingConvention = CallingConvention.StdCall)]
        public static extern bool UnregisterPowerSettingNotification(IntPtr handle);
        #endregion User32

        #region DeviceNotification DllImports

        // Initializes the ability to recieve notifications when a session status change occures
        [DllImport("wtsapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WTSRegisterSessionNotification(
             IntPtr hWnd,
             [MarshalAs(UnmanagedType.U4)] Int32 dwFlags);

        // Unregister the session status change notification
        [DllImport("wtsapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        //The RegisterDeviceNotification function enables a window or a service to receive notifications when a device is plugged
        //into or unplugged from the system.The notifications are provided to an application as WM_DEVICECHANGE messages,
        //or to a service via HandlerEx
        [DllImport(@"user32.dll", SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(
            IntPtr hRecipient,
            IntPtr NotificationFilter,
            int Flags);

        // Closes the device notification handle returned by RegisterDeviceNotification.
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern uint UnregisterDeviceNotification(IntPtr hHandle);

        // Returns a list of all devices of a specfic class
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SetupDiGetClassDevs(
            ref Guid ClassGuid,
            IntPtr Enumerator,
            IntPtr hwndParent,
            Int32 Flags);

        // Retrieves the device interface guid for HID Class the  devices.
        //https://msdn.microsoft.com/en-us/library/windows/hardware/ff538924(v=vs.85).aspx
        [DllImport("hid.dll", SetLastError = true)]
        public static extern void HidD_GetHidGuid(out Guid hidGuid);

        // https://msdn.microsoft.com/en-us/library/windows/desktop/ff551069(v=vs.85).aspx
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetupDiEnumDeviceInterfaces(
           IntPtr hDevInfo, // Handle to the device information set
           IntPtr devInfo, // Pointer to a discard device information element.
           ref Guid interfaceClassGuid, // Device class GUID
           uint memberIndex, // Discard.
           ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData); // Pointer to a variable that receives a context structure for the enumerated interface

        // https://msdn.microsoft.com/en-us/library/windows/desktop/ff551010(v=vs.85).aspx
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiEnumDeviceInfo(
           IntPtr DeviceInfoSet, // input : Handle to the device information set.
           uint MemberIndex, // input : A zero-based index of the device.
           ref SP_DEVINFO_DATA DeviceInfoData); // out : Pointer to an SP_DEVINFO_DATA structure to recieve info about device


        /*
         * Returns an SP_DEVICE_INTERFACE_DETAIL_DATA structure containing information about a
         * device interface. To retrieve the information, call this function twice. The first time,
         * you get the required buffer size for retrieving information about a device interface. You
         * then allocate the size of the buffer via Marshal.AllocHGlobal and call the function again to
         * retrieve the device interface information. For more information, see Remarks.
         *
         * https://msdn.microsoft.com/en-us/library/windows/desktop/ff551120(v=vs.85).aspx
         */
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetupDiGetDeviceInterfaceDetail(
           IntPtr hDevInfo, // input: Handle to the device information set
           ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData, // input: Pointer to SP_DEVICE_INTERFACE_DATA structure that defines the device interface

           // pointer to buffer that receives a SP_DEVICE_INTERFACE_DETAIL_DATA structure
           ref SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetailData,

           uint deviceInterfaceDetailDataSize, // input: Size of deviceInterfaceDetailData buffer in bytes.
           ref uint requiredSize, // Required Buffer Size if deviceInterfaceDetailData == NULL
           ref SP_DEVINFO_DATA deviceInfoData); // // pointer to a buffer for SP_DEVINFO_DATA for the device information

        #endregion DeviceNotification DllImports

        /// <summary>
        /// An application-defined callback (or HandlerEx) function used with the RegisterServiceCtrlHandlerEx function.
        /// Called by SCM whenever control code is sent to the service using the ControlService function.
        ///
        /// Windows nt/2000/xp: When an application calls the SetServiceStatus function to report a state change, SCM invokes
        ///  the control handler of that service to report an accepted control. This notification does not indicate
        ///  that the requested control code has been processed by the service. It is simply a notification that the
        ///  service's state has changed and that it will check its new state when it returns from the control handler.
        /// </summary>
        /// <param name="control">
        /// The control code. This parameter can be one of the following standard control codes, or any custom control
        /// code value in the range 128 to 255, or any of the device event codes SERVICE_CONTROL_DEVICEEVENT = 11 = 0x0B:
        /// Notifies a service of plug-and-play events for a device or type of device for which the service has registered
        /// by using the RegisterDeviceNotification function.
        /// </param>
        /// <param name="eventType">
        /// The type of device event ref: https://msdn.microsoft.com/en-us/library/windows/desktop/ff538912(v=vs.85).aspx
        /// </param>
        /// <param name="eventData">A device event structure ref:https://msdn.microsoft.com/en-us/library/windows/desktop/aa363246(v=vs.85).aspx for the device.</param>
        /// <param name="context">A user-defined context value passed to the function when the handler is registered.</param>
        /// <returns>
        /// If the dwControl parameter is SERVICE_CONTROL_INTERROGATE, the return value is not checked.
        /// In all other cases, possible return values are:
        /// NO_ERROR = 0x0: The control was not handled, so SCM sends a SERVICE_CONTROL_INTERROGATE control code
        /// to obtain the service status.
        /// ERROR_CALL_NOT_IMPLEMENTED = 0x78: The control is not implemented.
        /// </returns>
        public delegate int ServiceControlHandlerEx(
            int control,
            int eventType,
            IntPtr eventData,
            IntPtr context);
    }
}
