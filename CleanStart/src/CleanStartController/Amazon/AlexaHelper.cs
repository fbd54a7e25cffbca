/*
 * Checks whether Alexa.exe exists under the system drive's Program Files folder, logging any
 * exception as a warning and returning false instead of throwing.
 */
using System;
using System.IO;
using Ixvevo.Bridge.Log;

namespace CleanStartController.Amazon
{
    public class AlexaHelper
    {
        #region Public Methods

        public static bool IsAlexaInstalled()
        {
            bool ret = false;
            try
            {
                // On a 64-bit OS only the Program Files (x86) folder is checked; File.Exists
                // returns false rather than throwing when the path is missing or inaccessible.
                ret = File.Exists(Environment.ExpandEnvironmentVariables(Environment.Is64BitOperatingSystem ? @"%SYSTEMDRIVE%\Program Files (x86)\Amazon.com\Alexa\Alexa.exe" : @"%SYSTEMDRIVE%\Program Files\Amazon.com\Alexa\Alexa.exe"));
            }
            catch (Exception e)
            {
                CleanStartEventSource.Log.CommandWarn("AlexaHelper.IsAlexaInstalled", e.Message);
            }
            return ret;
        }

        #endregion Public Methods
    }
}
