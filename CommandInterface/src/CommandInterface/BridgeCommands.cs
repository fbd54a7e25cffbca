/*
 * Numeric codes for requests handled by the bridge. Apart from the zero member, each value is a
 * distinct power of two.
 */
namespace CommandInterface
{
    public enum BridgeCommands
    {
        GET_WINDOWS_REGISTRY_KEY = 0,
        CHECK_FILE_EXISTANCE = 2,
        IS_MCAFEE_INSTALLED = 4,
        GET_USER_INFO = 8,
        GET_DEVICE_INFO = 16,
        GET_ROSETTA_STONE_DATA = 32,
        SEND_REGISTRATION_TO_MCAFEE = 64,
        SEND_HP_REGISTRATION = 128,
        DOWNLOAD_AND_INSTALL_DROPBOX = 256,
        GET_BRIDGE_VERSION = 512,
        TEST_TOAST = 1024,
        CHECK_HKLMSUBKEY_EXISTANCE = 2048,
        IS_ORBIT_INSTALLED = 4096,
        IS_DROPBOX_INSTALLED = 8192,
        GET_APP_VERSION = 16384,
        /// <summary>
        /// The largest code, 2 to the 15th, so every value fits in 16 bits.
        /// </summary>
        GET_IS_VERSION = 32768,
    }
}
