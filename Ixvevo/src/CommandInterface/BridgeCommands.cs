namespace CommandInterface
{
    /// <summary>
    /// List of commands that can be passed to the bridge program.
    /// </summary>
    public enum BridgeCommands
    {
        /// <summary>
        /// Request version of UWP package.
        /// Returns the pkg version as: string.
        /// </summary>
        GET_APP_VERSION = 1 << 14,

        /// <summary>
        /// Zero is also default(BridgeCommands), so an uninitialised command value reads as this
        /// command.
        /// </summary>
        GET_WINDOWS_REGISTRY_KEY = 0,

        /// <summary>
        /// Check whether a file or directory exists.
        /// Receieves full path (including file/directory name) and returns true/false according to the existance of file/directory.
        /// </summary>
        CHECK_FILE_EXISTANCE = 1 << 1,

        /// <summary>
        /// Returns whether McAfee is installed on the device.
        /// Returns true if so, false otherwise.
        /// </summary>
        IS_MCAFEE_INSTALLED = 1 << 2,

        /// <summary>
        /// Return the current user's identity.
        /// </summary>
        GET_USER_INFO = 1 << 3,

        /// <summary>
        /// Returns information about the device:
        /// current locale, country, device specific regsitration URL,
        /// device UUID, OS name and version, device manufacturer, device model.
        /// 
        /// </summary>
        GET_DEVICE_INFO = 1 << 4,

        /// <summary>
        /// Returns the Edison ROSETTA_STONE_DATA information.
        /// Returns ROSETTA_STONE_DATA raw binary file content.
        /// </summary>
        GET_ROSETTA_STONE_DATA = 1 << 5,

        SEND_REGISTRATION_TO_MCAFEE = 1 << 6,
        SEND_HP_REGISTRATION = 1 << 7,
        DOWNLOAD_AND_INSTALL_DROPBOX = 1 << 8,
        GET_BRIDGE_VERSION = 1 << 9,
        TEST_TOAST = 1 << 10,

        /// <summary>
        /// Just like BridgeCommands.CHECK_FILE_EXISTANCE except it accepts registry key instead of file path.
        /// </summary>
        CHECK_HKLMSUBKEY_EXISTANCE = 1 << 11,
        IS_ORBIT_INSTALLED = 1 << 12,
        IS_DROPBOX_INSTALLED = 1 << 13,

        /// <summary>
        /// Request version of executable file, that was designated for UWP to launch.
        /// Returns the executable file version as: string.
        /// </summary>
        GET_IS_VERSION = 1 << 15,

        /// <summary>
        /// Sends device registration information (DeviceGuid, OfferingId, HPAccountID, PtnrUserID, UnDetectedModel) to HP over HTTP POST procedure.
        ///
        /// Returns "OK" if success, "Error" if not and Error details in following line, which is always not empty.
        /// </summary>
        SEND_HP_DEVICE_REGISTRATION = 1 << 16,

        /// <summary>
        /// Write public registry data under HPJS_WR.
        ///
        /// Returns flag, that determines if the public registry data were written.
        /// </summary>
        SET_HPJS_WR = 1 << 17,

        /// <summary>
        /// Check whether application is elevated capable.
        /// Receieves full path (including file name) and returns BridgeCommands_ElevatedResult
        /// </summary>
        CHECK_ELEVATED_CAPABLE = 1 << 18,

        /// <summary>
        /// Return the current user's complete name.
        /// </summary>
        GET_USER_FULLNAME = 1 << 19,

        /// <summary>
        /// Returns the Rosetta stone whitelisted components and their version numbers
        /// </summary>
        GET_ACTIVE_HEALTH_PROPERTIES = 1 << 20,

        GET_BORN_ON_DATE = 1 << 21,
    }

    /// <summary>
    /// Numeric result of CHECK_ELEVATED_CAPABLE as sent by the bridge; the values must stay in step
    /// with the bridge's side.
    /// </summary>
    public enum BridgeCommands_ElevatedResult
    {
        NotRunning = 0,
        RunningElevated = 1,
        RunningNonElevated = 2,
        UnknownError = 3,
    }

    /// <summary>
    /// List of commands that can be passed to the UWP exernal screenset.
    /// </summary>
    public enum UWPCommands
    {
        /// <summary>
        /// Sends a toast to the screenset, parameterized by StartActivity.
        /// Should be sent only from Bridge to Facade or Service to Facade.
        /// </summary>
        SEND_TOAST = 0,

        /// <summary>
        /// Indication of UWP App's exit after uncatched exception.
        /// </summary>
        UWP_EXITED = 1 << 1
    }

    /// <summary>
    /// Codes 0 to 2 that select which part of a registry value GET_WINDOWS_REGISTRY_KEY works with:
    /// its name, its value or its type.
    /// </summary>
    public enum BridgeCommands_WinKeyParameters
    {
        PropertyName = 0x00,
        PropertyValue = 0x01,
        PropertyType = 0x02,
    }
}
