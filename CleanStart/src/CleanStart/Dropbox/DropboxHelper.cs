/*
 * Reports whether the Dropbox client is installed, first by looking for the desktop executable at
 * the path for the OS bitness after expanding environment variables, then by searching for a
 * package whose family name matches DROPBOX_OEM_APP. Errors are logged and give false.
 */
namespace CleanStart.Dropbox
{
    using System;
    using System.IO;
    using Ixvevo.Bridge.Log;
    using Windows.ApplicationModel;
    using Windows.Management.Deployment;

    class DropBoxHelper
    {
        public const string DROPBOX_OEM_APP = "C27EB4BA.DropboxOEM_xbfy0k16fey96";

        public static bool IsDropboxInstalled()
        {
            try
            {
                if (File.Exists(Environment.ExpandEnvironmentVariables(Environment.Is64BitOperatingSystem ? CleanStart.RegistrationUtilities.RegistrationConstants.PathToDropboxExe64 : CleanStart.RegistrationUtilities.RegistrationConstants.PathToDropboxExe32)))
                {
                    return true;
                }
                PackageManager pm = new PackageManager();
                foreach (Package pkg in pm.FindPackages(DROPBOX_OEM_APP))
                {
                    try
                    {
                        // The family name is checked again for each returned package, and a
                        // package that throws while being read is skipped rather than ending the
                        // search.
                        if (pkg.Id != null && !string.IsNullOrEmpty(pkg.Id.FamilyName) && pkg.Id.FamilyName == DROPBOX_OEM_APP)
                        {
                            return true;
                        }
                    }
                    catch { }
                }
                return false;
            }
            catch (Exception ex)
            {
                CleanStartEventSource.Log.CommandError("IsDropboxInstalled", ex.Message);
            }

            return false;
        }
    }
}
