using Ixvevo.Bridge.Log;
using Microsoft.Win32;
using System;


namespace CleanStart.RegistrationUtilities
{
    /// <summary>
    /// Reads values under HKEY_LOCAL_MACHINE.
    /// </summary>
    public class RegistryHelpers
    {

        public static RegistryKey GetRegistryKey()
        {
            return GetRegistryKey(null);
        }
        /// <summary>
        /// This method returns the RegistryKey object corresponding to keyPath argument
        /// </summary>
        /// <param name="keyPath">The registry path we want to get the key for</param>
        /// <returns>RegistryKey object</returns>
        public static RegistryKey GetRegistryKey(string keyPath)
        {
            // The view matches the OS bitness, so a 32-bit process still reads the 64-bit hive on
            // 64-bit Windows instead of the redirected WOW6432Node keys.
            var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                       Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            // A null or empty path returns the hive root itself.
            if (!string.IsNullOrEmpty(keyPath))
            {
                // Returns null when the subkey does not exist.
                return localMachine.OpenSubKey(keyPath);
            }
            else
            {
                return localMachine;
            }
        }

        public static object GetRegistryValue(string keyPath, string keyName)
        {
            // A missing key or value name returns null.
            using (RegistryKey key = GetRegistryKey(keyPath))
            {
                return key?.GetValue(keyName);
            }
        }
    }
}
