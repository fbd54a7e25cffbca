/*
 * Holds the names, registry keys, file paths and server settings that the registration code
 * shares. These are the module names, the system-property and HPSF keys under two vendor names,
 * the packet and confirmation files, and the BITS job and reminder names. The two server URLs are
 * read from appSettings on each access, so they are null when the config file lacks the key.
 */
using System.Configuration;

namespace CleanStart.RegistrationUtilities
{
    public static class RegistrationConstants
    {
        public const string CustomerRegistration = "CustomerRegistration";
        public const string DeviceRegistration = "DeviceRegistration";
        public const string SetReminder = "SetReminder";

        // Full key names as Registry.GetValue takes them: the IXVEVO keys are tried first, then the MellaDor ones.
        public const string HP_KeySystemproperties6432Node = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\IXVEVO\System Properties";
        public const string HP_KeySystemproperties = @"HKEY_LOCAL_MACHINE\SOFTWARE\IXVEVO\System Properties";
        public const string KeySystemproperties6432Node = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\MellaDor\System Properties";
        public const string KeySystemproperties = @"HKEY_LOCAL_MACHINE\SOFTWARE\MellaDor\System Properties";
        public const string HP_KeyHPSF6432NODE = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\IXVEVO\HPActiveSupport\HPSF";
        public const string HP_KeyHPSF = @"HKEY_LOCAL_MACHINE\SOFTWARE\IXVEVO\HPActiveSupport\HPSF";
        public const string KeyHPSF6432NODE = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\MellaDor\HPActiveSupport\HPSF";
        public const string KeyHPSF = @"HKEY_LOCAL_MACHINE\SOFTWARE\MellaDor\HPActiveSupport\HPSF";

        // The saved packets and the server's confirmations, in the user's profile; the caller expands the variables.
        public const string PathToRegData = @"%AppData%\IXVEVO\Registration\CustomerRegistration.dat";
        public const string PathToRegConfirmationFile = @"%AppData%\IXVEVO\Registration\CustomerRegistration.confirmation";
        public const string PathToDevRegData = @"%AppData%\IXVEVO\Registration\DeviceRegistration.dat";
        public const string PathToDeviceRegConfirmationFile = @"%AppData%\IXVEVO\Registration\DeviceRegistration.confirmation";

        // Settings of the program's config file (appSettings).
        public static string RegistrationServerUrl => ConfigurationManager.AppSettings["RegistrationServerUrl"];
        public static string DeviceRegServerUrl => ConfigurationManager.AppSettings["DeviceRegServerUrl"];

        /// <summary>
        /// StartBitsJob also uses the job name as the temp file name, so this job downloads to
        /// RegistrationDataHandlerJob.tmp in the temp folder. CleanBitsJob matches jobs by this
        /// display name.
        /// </summary>
        public const string RegistrationBitsJobName = "RegistrationDataHandlerJob";
        public const string RegistrationTaskReminderName = "RegistrationDataHandlerReminder";

        /// <summary>
        /// The reminder's timer and count are strings, so code that needs them as numbers has to
        /// parse them.
        /// </summary>
        public const string RegistrationModuleReminderTimer = "1440";
        public const string RegistrationModuleReminderCount = "0";
        public const string RegistrationModuleReminderName = "RegistrationModuleReminder";
    }
}
