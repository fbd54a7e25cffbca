/*
 * Copies every value under a system-properties registry key into a ValueSet and returns it
 * serialized as a JSON object string. A second key path is tried only when the first cannot be
 * opened. Errors are logged and swallowed, so an empty string can mean no key, a key with no
 * values, or a failed read.
 */
using Ixvevo.Bridge.Log;
using CleanStart.RegistrationUtilities;
using Newtonsoft.Json;
using System;
using Windows.Foundation.Collections;


namespace CleanStart.DeviceInfo
{
    class HPSystemProperties
    {
        public static string GetHPSystemProperties()
        {
            ValueSet valueSet = new ValueSet();

            try
            {
                var regKey = RegistryHelpers.GetRegistryKey(@"SOFTWARE\IXVEVO\System Properties");
                if (regKey == null)
                {
                    regKey = RegistryHelpers.GetRegistryKey(@"SOFTWARE\MellaDor\System Properties");
                }
                if (regKey != null)
                {
                    foreach (string valuename in regKey.GetValueNames())
                    {
                        valueSet.Add(valuename, regKey.GetValue(valuename));
                    }
                    regKey.Dispose();
                }
            }
            catch (Exception e)
            {
                CleanStartEventSource.Log.CommandError("HPSystemProperties.GetHPSystemProperties()", e.Message);
            }
            // Yields an empty string rather than "{}" when nothing was read.
            if (valueSet.Count > 0)
            {
                return JsonConvert.SerializeObject(valueSet);
            }

            return string.Empty;

        }
    }
}
