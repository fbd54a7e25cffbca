/*
 * Gathers device, operating system, application and user details for registration through one
 * lazily created shared instance. Most properties look up a value on first access and cache it in
 * a backing field. Device values come from GetSystemProperties, which tries four registry keys in
 * turn. Serial and product numbers try WMI first and fall back to the registry. The Windows
 * edition and version come from the file version of Kernel32.dll and the native GetProductInfo
 * call, and the display name comes from GetUserNameEx. A cached value that is still null or empty
 * is looked up again, so a missing value costs a fresh lookup and a log entry on every read.
 */
using Ixvevo.Bridge.Log;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using CleanStart.RegistrationUtilities;

namespace CleanStart.HPRegistration
{
    public class SystemInfo
    {
        /// <summary>
        /// Volatile so that the unlocked null check in Instance never sees a partly constructed
        /// object, which double-checked locking depends on.
        /// </summary>
        private static volatile SystemInfo _instance;
        /// <summary>
        /// Lock object used only by Instance, so at most one thread constructs the singleton.
        /// </summary>
        private static object syncRoot = new Object();
        /// <summary>
        /// Backing caches for the lazy properties below; each stays null until its property is
        /// first read, and an empty result is not treated as cached.
        /// </summary>
        string _languagecode;
        string _countrycode;
        string _gbu;
        string _retailer;
        string _model;
        string _brand;
        string _release;
        string _prodnumber;
        string _platformcode;
        string _segment;
        string _uuid;
        string _firstname;
        string _lastname;
        string _serialnumber;
        string _userliveprofilefullname;
        string _born_ondate;
        string _applicationfileversion;
        string _applicationVersion;
        string _windowsVersion;
        string _osType;
        string _devseller;
        string _appid;
        string _regioncode;
        string _buildid;
        string _productname;



        /// <summary>
        /// Registry value names passed to GetSystemProperties; each is looked up under every
        /// system-properties key in turn until one yields a non-empty string.
        /// </summary>
        private const String REG_VALUENAME_PRODUCTNAME = "productname";
        private const String REG_VALUENAME_BUILDID = "BuildID";
        private const String REG_VALUENAME_REGION = "RegionCode";
        private const String REG_VALUENAME_GBU = "platform";
        private const String REG_VALUENAME_PLATFORMCODE = "platformcode";
        private const String REG_VALUENAME_RETAILER = "pcseller";
        private const String REG_VALUENAME_MODEL = "modelnumber";
        private const String REG_VALUENAME_SEGMENT = "segment";
        private const String REG_VALUENAME_DEVSELLER = "devseller";
        private const String REG_VALUENAME_BRAND = "pcbrand";
        private const String REG_VALUENAME_RELEASE = "release";
        private const String REG_VALUENAME_PRODNUMBER = "productnumber";
        private const String REG_VALUENAME_SERIALNUMBER = "serialnumber";
        private const String REG_VALUENAME_UUID = "uuid";
        /// <summary>
        /// Value name read by BornOnDate under its own set of four keys, separate from the
        /// system-properties keys.
        /// </summary>
        private const String REG_KEY_HPSF_VALUE = "WSD";
        private const String REG_KEY_HPSAPATH_VALUE = "Path";


        /// <summary>
        /// Edition numbers as returned by GetProductInfo, matched in GetWindowsProductType; several
        /// editions share one output code.
        /// </summary>
        const int WINDOWS_HOME = 101;
        const int WINDOWS_HOME_N = 98;
        const int WINDOWS_CHINA = 99;
        const int WINDOWS_SINGLELANGAUGE = 100;
        const int WINDOWS_ENTERPRISE = 4;
        const int WINDOWS_ENTERPRISE_N = 27;
        const int WINDOWS_PROFESSIONAL = 48;
        const int WINDOWS_PROFESSIONAL_N = 49;
        const int WINDOWS_PROFESSIONAL_WMC = 103;
        /// <summary>
        /// Name format passed to GetUserNameEx to request the user's display name rather than a
        /// logon name.
        /// </summary>
        const int NAME_DISPLAY = 3;
        /// <summary>
        /// Native call that writes the Windows edition number to edition and returns false when it
        /// cannot be determined, in which case the caller keeps its default code.
        /// </summary>
        [DllImport("Kernel32.dll")]
        internal static extern bool GetProductInfo(
            int osMajorVersion,
            int osMinorVersion,
            int spMajorVersion,
            int spMinorVersion,
            out int edition);

        /// <summary>
        /// Native call that fills userName in the requested format and returns nonzero on success;
        /// userNameSize holds the buffer capacity in characters on input.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Auto)]
        private static extern int GetUserNameEx(int nameFormat, StringBuilder userName, ref uint userNameSize);

        /// <summary>
        /// Double-checked lock: the first test skips locking once the instance exists, and the
        /// second test, made under the lock, stops two racing threads from both constructing it.
        /// </summary>
        public static SystemInfo Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new SystemInfo();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Generic registry read that passes defaultValue through to Registry.GetValue and logs
        /// only when the result is null, so a present but empty value is returned without a log
        /// entry.
        /// </summary>
        T GetValue<T>(string registryKeyPath, string value, T defaultValue = default(T))
        {
            T result = default(T);
            result = (T)Registry.GetValue(registryKeyPath, value, defaultValue);
            if (result == null)
            {
                CleanStartEventSource.Log.Info("Fail to load " + registryKeyPath + "\\" + value + " from registry.");
            }
            return result;
        }

        /// <summary>
        /// Registry.GetValue returns null when the key is missing and defaultValue when only the
        /// value name is missing; both cases, and an empty stored string, end up as defaultValue
        /// with a log entry.
        /// </summary>
        string GetValue(string registryKeyPath, string value, string defaultValue = "")
        {
            string resultvalue = defaultValue;
            resultvalue = (string)Registry.GetValue(registryKeyPath, value, defaultValue);

            if (string.IsNullOrEmpty(resultvalue))
            {
                resultvalue = defaultValue;
                CleanStartEventSource.Log.Info("Fail to load " + registryKeyPath + "\\" + value + " from registry.");
            }
            return resultvalue;
        }

        string QueryWMI(string WmiNamespace, string WqlRequest)
        {
            // The "\\." prefix targets the local machine, giving for example \\.\ROOT\WMI.
            ManagementScope objWmiName = new ManagementScope(@"\\." + @"\" + WmiNamespace);
            ObjectQuery objWmiQuery = new ObjectQuery(WqlRequest);
            string retvalue = string.Empty;

            try
            {
                using (ManagementObjectSearcher objSearch = new ManagementObjectSearcher(objWmiName, objWmiQuery))
                using (ManagementObjectCollection objCol = objSearch.Get())
                {
                    // An empty result set skips the loop, so retvalue stays string.Empty.
                    if (objCol != null && objCol.Count > 0)
                    {
                        foreach (ManagementObject objManagementObject in objCol)
                        using (objManagementObject)
                        {
                            // Each property of each returned object overwrites retvalue, so the
                            // last one seen wins; with a one-column SELECT that is the requested
                            // column.
                            foreach (PropertyData objPropertyData in objManagementObject.Properties)
                            {
                                retvalue = objPropertyData.Value.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any WMI failure, including a null property value, is logged and the method
                // returns whatever retvalue held before the failure, string.Empty if nothing was
                // read.
                CleanStartEventSource.Log.CommandError("Unable to get value from WMI," + WqlRequest, ex.Message);
            }
            return retvalue;
        }

        /// <summary>
        /// Asks the operating system for the current user's display name into a 1024-character
        /// buffer and returns it trimmed, or string.Empty when the call fails.
        /// </summary>
        string GetUserLiveProfileFullName()
        {
            StringBuilder strBuilder = new StringBuilder(1024);
            uint returnval = (uint)strBuilder.Capacity;
            if (GetUserNameEx(NAME_DISPLAY, strBuilder, ref returnval) != 0)
            {
                // A successful call can still yield only whitespace; this is logged but the
                // trimmed empty string is still returned.
                if (String.IsNullOrEmpty(strBuilder.ToString().Trim()))
                {
                    CleanStartEventSource.Log.Info("Unable to get details from Live account");
                }
                return (strBuilder.ToString().Trim());
            }

            CleanStartEventSource.Log.Info("Unable to get details from Live account");
            return string.Empty;
        }

        /// <summary>
        /// Maps the Windows edition to a three-digit code. For example, edition 48 (Professional)
        /// gives "071", 27 (Enterprise N) gives "069", and 101 (Home) gives "068".
        /// </summary>
        string GetWindowsProductType(string path)
        {
            int productType;
            // Returned unchanged when GetProductInfo fails, and also used for any edition not
            // listed in the switch.
            String productCode = "098";

            // The version parts of the given system DLL stand in for the OS and service pack
            // versions that GetProductInfo expects.
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, path));
            if (GetProductInfo(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart, out productType))
            {
                switch (productType)
                {
                    case (WINDOWS_ENTERPRISE):
                    case (WINDOWS_ENTERPRISE_N):
                        productCode = "069";
                        break;
                    case (WINDOWS_HOME_N):
                    case (WINDOWS_HOME):
                        productCode = "068";
                        break;
                    case (WINDOWS_CHINA):
                        productCode = "068";
                        break;
                    case (WINDOWS_SINGLELANGAUGE):
                        productCode = "068";
                        break;
                    case (WINDOWS_PROFESSIONAL_WMC):
                        productCode = "068";
                        break;
                    case (WINDOWS_PROFESSIONAL):
                    case (WINDOWS_PROFESSIONAL_N):
                        productCode = "071";
                        break;
                    default:
                        productCode = "098";
                        break;
                }
            }

            return productCode;
        }


        string GetApplicationFileVersion()
        {
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(ModuleHelper.ApplicationPath);
            return String.Format("{0}.{1}.{2}.{3}", fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
        }

        string GetApplicationVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Returns "major.minor" from the version of the given file in the system directory, for
        /// example 10.0.19041.1 gives "10.0".
        /// </summary>
        string GetWindowsOSVersion(string path)
        {
            try
            {
                System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, path));
                return fvi.FileMajorPart + "." + fvi.FileMinorPart;
            }
            catch (Exception e)
            {
                CleanStartEventSource.Log.CommandError("Unable to get Windows File Info," + path,
                                                                     e.Message);
            }
            // Reached only after an exception; falls back to the runtime's reported OS version in
            // the same "major.minor" form.
            return (Environment.OSVersion.Version.Major) + "." + (Environment.OSVersion.Version.Minor);
        }

        /// <summary>
        /// True when the segment is consumer or premium, matched case-insensitively. The platform
        /// code is checked only when no segment is set, so a non-empty segment such as "commercial"
        /// returns false without looking at the platform code.
        /// </summary>
        public bool IsConsumerMachine
        {
            get
            {
                if (!String.IsNullOrEmpty(Segment))
                {
                    string seg = Segment;
                    seg = seg.ToLowerInvariant();
                    if (seg == "consumer" || seg == "premium")
                    {
                        return true;
                    }
                }
                else if (!String.IsNullOrEmpty(PlatformCode))
                {
                    string code = PlatformCode;
                    code = code.ToUpperInvariant();
                    // Compared after upper-casing, so "6j" also matches.
                    if (code == "6J" || code == "6V" || code == "KV" || code == "7S")
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public string UserLiveProfileFullName
        {
            get
            {
                if (String.IsNullOrEmpty(_userliveprofilefullname))
                {
                    // GetUserLiveProfileFullName returns string.Empty on failure, so a failed
                    // lookup is retried on the next read.
                    _userliveprofilefullname = GetUserLiveProfileFullName();
                    // Replacing ',' char in display name as commas create issue while reporting in csv.
                    if (!String.IsNullOrEmpty(_userliveprofilefullname))
                    {
                        // For example, "Doe, Jane" becomes "Doe  Jane".
                        _userliveprofilefullname = _userliveprofilefullname.Replace(',', ' ');
                    }
                }
                return _userliveprofilefullname;
            }
        }
        public string ApplicationFileVersion
        {
            get
            {
                // Filled once from the application file version string; an empty result would be
                // looked up again.
                if (String.IsNullOrEmpty(_applicationfileversion))
                {
                    _applicationfileversion = GetApplicationFileVersion();
                }
                return _applicationfileversion;
            }
        }
        
        /// <summary>
        /// Tries four registry keys in a fixed order and keeps the first non-empty value; if all
        /// are empty the property returns "" and the search repeats on the next read.
        /// </summary>
        public string BornOnDate
        {
            get
            {
                if (String.IsNullOrEmpty(_born_ondate))
                {
                    _born_ondate = GetValue(CleanStart.RegistrationUtilities.RegistrationConstants.HP_KeyHPSF6432NODE, REG_KEY_HPSF_VALUE);
                }
                if (String.IsNullOrEmpty(_born_ondate))
                {
                    _born_ondate = GetValue(CleanStart.RegistrationUtilities.RegistrationConstants.HP_KeyHPSF, REG_KEY_HPSF_VALUE);
                }
                if (String.IsNullOrEmpty(_born_ondate))
                {
                    _born_ondate = GetValue(CleanStart.RegistrationUtilities.RegistrationConstants.KeyHPSF6432NODE, REG_KEY_HPSF_VALUE);
                }
                if (String.IsNullOrEmpty(_born_ondate))
                {
                    _born_ondate = GetValue(CleanStart.RegistrationUtilities.RegistrationConstants.KeyHPSF, REG_KEY_HPSF_VALUE);
                }
                return _born_ondate;
            }
        }

        /// <summary>
        /// Nothing in this class assigns _firstname except this getter, so this returns an empty
        /// string.
        /// </summary>
        public string FirstName
        {
            get
            {
                if (String.IsNullOrEmpty(_firstname))
                {
                    _firstname = string.Empty;
                }
                return _firstname;
            }
        }

        /// <summary>
        /// Falls back to the user's display name, with commas already replaced, so the whole name
        /// ends up here.
        /// </summary>
        public string LastName
        {
            get
            {
                if (String.IsNullOrEmpty(_lastname))
                {
                    _lastname = UserLiveProfileFullName;
                }
                return _lastname;
            }
        }

        /// <summary>
        /// Both locale values come from LocalizationHelper rather than the registry.
        /// </summary>
        public string LanguageCode
        {
            get
            {
                if (String.IsNullOrEmpty(_languagecode))
                {
                    _languagecode = LocalizationHelper.GetTwoLetterISOLanguageName();
                }
                return _languagecode;
            }
        }

        public string CountryCode
        {
            get
            {
                if (String.IsNullOrEmpty(_countrycode))
                {
                    _countrycode = LocalizationHelper.GetTwoLetterCountryCode();
                }
                return _countrycode;
            }
        }

        /// <summary>
        /// This and the following device properties each read one value name through
        /// GetSystemProperties; an empty result leaves the cache empty, so each read searches the
        /// registry again.
        /// </summary>
        public string RegionCode
        {
            get
            {
                if (String.IsNullOrEmpty(_regioncode))
                {
                    _regioncode = GetSystemProperties(REG_VALUENAME_REGION);
                }
                return _regioncode;
            }
        }

        public string ProductName
        {
            get
            {
                if (String.IsNullOrEmpty(_productname))
                {
                    _productname = GetSystemProperties(REG_VALUENAME_PRODUCTNAME);
                }
                return _productname;
            }
        }

        public string BuildID
        {
            get
            {
                if (String.IsNullOrEmpty(_buildid))
                {
                    _buildid = GetSystemProperties(REG_VALUENAME_BUILDID);
                }
                return _buildid;
            }
        }

        public string GBU
        {
            get
            {
                if (String.IsNullOrEmpty(_gbu))
                {
                    _gbu = GetSystemProperties(REG_VALUENAME_GBU);
                }
                return _gbu;
            }
        }

        public string Retailer
        {
            get
            {
                if (String.IsNullOrEmpty(_retailer))
                {
                    _retailer = GetSystemProperties(REG_VALUENAME_RETAILER);
                }
                return _retailer;
            }
        }

        public string Model
        {
            get
            {

                if (String.IsNullOrEmpty(_model))
                {
                    _model = GetSystemProperties(REG_VALUENAME_MODEL);
                }
                return _model;
            }
        }

        public string Brand
        {
            get
            {
                if (String.IsNullOrEmpty(_brand))
                {
                    _brand = GetSystemProperties(REG_VALUENAME_BRAND);
                }
                return _brand;
            }
        }

        public string Release
        {
            get
            {
                if (String.IsNullOrEmpty(_release))
                {
                    _release = GetSystemProperties(REG_VALUENAME_RELEASE);
                }
                return _release;
            }
        }

        /// <summary>
        /// Cuts ProdNumberFull at the first '#' if it sits past position 0, otherwise at the first
        /// '-'. For example, "ABC12#XYZ" gives "ABC12" and "AB-12#C" gives "AB-12". The value is
        /// returned whole when neither separator qualifies.
        /// </summary>
        public string ProdNumber
        {
            get
            {
                string prodNumber;
                if (!String.IsNullOrEmpty(ProdNumberFull) && ProdNumberFull.IndexOf('#') > 0)
                {
                    prodNumber = ProdNumberFull.Substring(0, ProdNumberFull.IndexOf('#'));
                    if (!String.IsNullOrEmpty(prodNumber))
                    {
                        return prodNumber;
                    }
                }
                else if (!String.IsNullOrEmpty(ProdNumberFull) && ProdNumberFull.IndexOf('-') > 0)
                {
                    prodNumber = ProdNumberFull.Substring(0, ProdNumberFull.IndexOf('-'));
                    if (!String.IsNullOrEmpty(prodNumber))
                    {
                        return prodNumber;
                    }
                }
                return ProdNumberFull;
            }
        }

        // get localization code by product number with give '#'
        internal string GetProdLocalizationCode(string prodNumberFull)
        {
            string prodLocalizationCode;
            if (!String.IsNullOrEmpty(prodNumberFull) && prodNumberFull.IndexOf('#') > 0)
            {
                prodLocalizationCode = prodNumberFull.Substring(prodNumberFull.IndexOf('#') + 1);
                if (!String.IsNullOrEmpty(prodLocalizationCode))
                {
                    return prodLocalizationCode;
                }
            }
            else if (!String.IsNullOrEmpty(prodNumberFull) && prodNumberFull.IndexOf('-') > 0)
            {
                prodLocalizationCode = prodNumberFull.Substring(prodNumberFull.IndexOf('-') + 1);
                if (!String.IsNullOrEmpty(prodLocalizationCode))
                {
                    return prodLocalizationCode;
                }
            }
            return "no"; //Default Code
        }

        /// <summary>
        /// Not cached; each read reparses ProdNumberFull.
        /// </summary>
        public string ProdLocalizationCode
        {
            get
            {
                return GetProdLocalizationCode(ProdNumberFull);
            }
        }

        public string ProdNumberFull
        {
            get
            {
                if (String.IsNullOrEmpty(_prodnumber))
                {
                    // The system SKU from WMI is preferred; QueryWMI returns string.Empty on
                    // failure, so the Trim below never sees null.
                    _prodnumber = QueryWMI("ROOT\\WMI", "Select SystemSKU FROM MS_SystemInformation");
                    // A blank or whitespace-only SKU falls back to the registry product number.
                    if (String.IsNullOrEmpty(_prodnumber.Trim()))
                    {
                        _prodnumber = GetSystemProperties(REG_VALUENAME_PRODNUMBER);
                    }
                }
                return _prodnumber;
            }
        }

        public string SerialNumber
        {
            get
            {
                if (String.IsNullOrEmpty(_serialnumber))
                {
                    // The BIOS serial number is preferred, with the registry as the fallback when
                    // WMI yields nothing but whitespace.
                    _serialnumber = QueryWMI("ROOT\\CIMV2", "SELECT SerialNumber FROM Win32_BIOS");
                    if (String.IsNullOrEmpty(_serialnumber.Trim()))
                    {
                        _serialnumber = GetSystemProperties(REG_VALUENAME_SERIALNUMBER);
                    }
                }
                return _serialnumber;
            }
        }

        public string UUID
        {
            get
            {
                if (String.IsNullOrEmpty(_uuid))
                {
                    _uuid = GetSystemProperties(REG_VALUENAME_UUID);
                }
                return _uuid;
            }
        }

        /// <summary>
        /// Filled from the same file-version string as ApplicationFileVersion but cached in its own
        /// field.
        /// </summary>
        public string ApplicationVersion
        {
            get
            {
                if (String.IsNullOrEmpty(_applicationVersion))
                {
                    _applicationVersion = GetApplicationFileVersion();
                }
                return _applicationVersion;
            }
        }

        public string WindowsVersion
        {
            get
            {
                if (String.IsNullOrEmpty(_windowsVersion))
                {
                    // Version taken from Kernel32.dll in the system directory, in "major.minor"
                    // form.
                    _windowsVersion = GetWindowsOSVersion(@"Kernel32.dll");
                }
                return _windowsVersion;
            }
        }

        public string OSType
        {
            get
            {
                if (String.IsNullOrEmpty(_osType))
                {
                    // Three-digit edition code from GetWindowsProductType, "098" when the edition
                    // is unknown.
                    _osType = GetWindowsProductType(@"Kernel32.dll");
                }
                return _osType;
            }
        }

        public string PlatformCode
        {
            get
            {
                if (String.IsNullOrEmpty(_platformcode))
                {
                    _platformcode = GetSystemProperties(REG_VALUENAME_PLATFORMCODE);
                }
                return _platformcode;
            }
        }

        public string Segment
        {
            get
            {
                if (String.IsNullOrEmpty(_segment))
                {
                    _segment = GetSystemProperties(REG_VALUENAME_SEGMENT);
                }
                return _segment;
            }
        }
        public string Devseller
        {
            get
            {
                if (String.IsNullOrEmpty(_devseller))
                {
                    _devseller = GetSystemProperties(REG_VALUENAME_DEVSELLER);
                }
                return _devseller;
            }
        }

        /// <summary>
        /// Returns the first non-empty value among the four system-properties keys, in the order
        /// written. Each failed key logs an entry, and the result is "" if none holds the value.
        /// </summary>
        public string GetSystemProperties(string valueName)
        {
            string registryvalue = null;
            registryvalue = GetValue(CleanStart.RegistrationUtilities.RegistrationConstants.HP_KeySystemproperties6432Node, valueName);
            if (string.IsNullOrEmpty(registryvalue))
            {
                registryvalue = GetValue(CleanStart.RegistrationUtilities.RegistrationConstants.HP_KeySystemproperties, valueName);
            }
            if (string.IsNullOrEmpty(registryvalue))
            {
                registryvalue = GetValue(CleanStart.RegistrationUtilities.RegistrationConstants.KeySystemproperties6432Node, valueName);
            }
            if (string.IsNullOrEmpty(registryvalue))
            {
                registryvalue = GetValue(CleanStart.RegistrationUtilities.RegistrationConstants.KeySystemproperties, valueName);
            }
            return registryvalue;
        }

        /// <summary>
        /// Maps the device seller, case-insensitively, to a three-digit code. For example, "BBUY"
        /// gives "002", any other non-empty seller gives "995", and an empty seller gives "999".
        /// </summary>
        public string PurLocation
        {
            get
            {
                string devseller = Devseller;
                // Devseller comes from GetSystemProperties, which yields "" rather than null when
                // nothing is found, so Length is read directly.
                if (devseller.Length > 0)
                {
                    devseller = devseller.ToLowerInvariant();
                    if (devseller == "nonx")
                        return "098";
                    else if (devseller == "bbuy")
                        return "002";
                    else if (devseller == "cost")
                        return "026";
                    else if (devseller == "wlmt")
                        return "034";
                    else if (devseller == "sams")
                        return "062";
                    else
                        return "995";
                }
                else
                {
                    return "999";
                }
            }
        }
    }
}
