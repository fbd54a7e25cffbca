/*
 * Runs one action chosen by the first command-line argument. Two values post a registration
 * payload, customer or device, each with its own data file, confirmation file and server URL. A
 * third builds a scheduled reminder from the remaining arguments. Any other value is only logged.
 */
using System;

namespace RegistrationDataHandler
{
    class Program
    {
        static void Main(string[] args)
        {
            Ixvevo.Bridge.Log.BridgeEventSource.Log.Info("***RegistrationDataHandler***");

            // With no arguments only the banner is logged, and args[0] is never read.
            if (args.Length == 0)
            {
                return;
            }

            // Only args[0] picks the branch, by exact, case-sensitive string equality; later
            // arguments matter only to SetReminder.
            if (args[0] == CleanStart.RegistrationUtilities.RegistrationConstants.CustomerRegistration)
            {
                Ixvevo.Bridge.Log.BridgeEventSource.Log.Info("RegistrationDataHandler-CustomerRegistration");
                // Both paths go through ExpandEnvironmentVariables, so the constants may hold
                // %NAME% tokens. The constant that matched args[0] is passed on as the
                // registration method, which later selects how a retry is started.
                RegistrationDataHandler.PostRegistrationDataToServer(
                    System.Environment.ExpandEnvironmentVariables(CleanStart.RegistrationUtilities.RegistrationConstants.PathToRegData),
                    System.Environment.ExpandEnvironmentVariables(CleanStart.RegistrationUtilities.RegistrationConstants.PathToRegConfirmationFile),
                    CleanStart.RegistrationUtilities.RegistrationConstants.CustomerRegistration,
                    CleanStart.RegistrationUtilities.RegistrationConstants.RegistrationServerUrl
                    );
            }
            else if (args[0] == CleanStart.RegistrationUtilities.RegistrationConstants.DeviceRegistration)
            {
                Ixvevo.Bridge.Log.BridgeEventSource.Log.Info("RegistrationDataHandler-DeviceRegistration");
                RegistrationDataHandler.PostRegistrationDataToServer(
                   System.Environment.ExpandEnvironmentVariables(CleanStart.RegistrationUtilities.RegistrationConstants.PathToDevRegData),
                   System.Environment.ExpandEnvironmentVariables(CleanStart.RegistrationUtilities.RegistrationConstants.PathToDeviceRegConfirmationFile),
                   CleanStart.RegistrationUtilities.RegistrationConstants.DeviceRegistration,
                   CleanStart.RegistrationUtilities.RegistrationConstants.DeviceRegServerUrl
                   );
            }
            else if (args[0] == CleanStart.RegistrationUtilities.RegistrationConstants.SetReminder)
            {
                Ixvevo.Bridge.Log.BridgeEventSource.Log.Info("RegistrationDataHandler-SetReminder");
                // The whole array is passed, including args[0], so SetReminder reads its fields
                // from index 1 onward.
                ReminderWorkAroundHelper.SetReminder(args);
            }
            else
            {
                Ixvevo.Bridge.Log.BridgeEventSource.Log.Info("RegistrationDataHandler-Not recognized " + args[0] );
            }
        }
    }
}
