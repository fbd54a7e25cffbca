/*
 * Checks whether a fixed registry key exists and records a hit in the public string flag
 * OrbitInstalled, which this code sets to "True" but never back to "False"; lookup errors are
 * logged and reported as false.
 */
using System;
using Ixvevo.Bridge.Log;
using CleanStart.RegistrationUtilities;

namespace CleanStart.Orbit
{
    class OrbitHelper
    {
        const string OrbitRegPath = @"SOFTWARE\IXVEVO\IXVEVO Orbit\";
        public static string OrbitInstalled = "False";

        public static bool IsOrbitInstalled()
        {
            try
            {
                var orbit = RegistryHelpers.GetRegistryKey(OrbitRegPath);
                if (orbit != null)
                {
                    OrbitInstalled = "True";
                    return true;
                }
            }
            catch (Exception e)
            {
                CleanStartEventSource.Log.CommandError("IsOrbitInstalled", e.Message);
            }
            return false;
        }
    }
}
