/*
 * Reads the current culture's two-letter language code and the current region's two-letter country
 * code, such as en and US.
 */
using System.Globalization;

namespace CleanStart.RegistrationUtilities
{
    public static class LocalizationHelper
    {
        public static string GetTwoLetterISOLanguageName()
        {
            return CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
        }

        public static string GetTwoLetterCountryCode()
        {
            return RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }
    }
}
