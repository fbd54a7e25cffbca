/*
 * Detects an installed product by whether a registry key exists, and hands registration details
 * over by storing them in a shared singleton, pointing a per-user registry value at a data folder,
 * and writing the singleton there as encrypted XML. SendRegistrationData drives the handoff: the
 * registry step runs before the file step, and any exception from either is logged line by line
 * and turned into a false result.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using Ixvevo.Bridge.Log;
using Microsoft.Win32;
using CleanStart.RegistrationUtilities;
using NativeInterop;

namespace CleanStart.Mcafee
{
    public class McafeeHelper
    {
        const string InformMcafeeRegPath = @"SOFTWARE\IXVEVO\TCS\";
        const string InformMcafeeRegKey = @"PathToSubsetInfo";

        /// <summary>
        /// Stored in the registry with %AppData% unexpanded, since SetValue writes the string as
        /// given; the file write expands it for the user separately.
        /// </summary>
        const string McafeeRegDataPath = @"%AppData%\IXVEVO\IXVEVO Setup\REGDATA\";
        const string McafeeRegDataFilename = "RegistrationSubset.xml";

        const string McAfeeAppInfo = @"SOFTWARE\Mcafee\MSC\AppInfo\";
        /// <summary>
        /// String flag rather than bool; the detection method below only ever sets it to "True", so
        /// this code never returns it to "False" within the process.
        /// </summary>
        public static string McAfeeInstalled = "False";

        public static bool IsMcAfeeInstalled()
        {
            try
            {
                var Mcafee = RegistryHelpers.GetRegistryKey(McAfeeAppInfo);
                if (Mcafee != null)
                {
                    McAfeeInstalled = "True";
                    return true;
                }
            }
            catch (Exception e)
            {
                CleanStartEventSource.Log.CommandError("IsMcAfeeInstalled", e.Message);
            }
            return false;
        }

        public static bool SendRegistrationData(string email, string emailConsent, string country)
        {
            try
            {
                // These three values land on the shared singleton, so they persist into later
                // calls and into the serialized file; the name properties are not touched here and
                // keep whatever they already hold, empty by default.
                RegistrationInfo.Instance.Email = email;
                RegistrationInfo.Instance.EmailConsent = emailConsent;
                RegistrationInfo.Instance.Country = country;

                // Order matters on failure: if the registry step throws, no file is written.
                CreateRegistryKey();
                CreateRegistrationSubsetFile();

                return true;
            }
            catch (Exception e)
            {
                LogToFile(new[] { e.Message, e.StackTrace });

                return false;
            }
        }

        private static void CreateRegistryKey()
        {
            // The root key is obtained through NativeMethods from a duplicated user token, and the
            // subkey is opened writable so SetValue can succeed.
            RegistryKey Hcu_hklm = NativeMethods.GetCurrentUserRegistryKey(NativeMethods.DuplicateTokenEx(NativeMethods.OpenUserToken()));
            RegistryKey registryKey = Hcu_hklm.OpenSubKey(InformMcafeeRegPath, true);
         
          // A missing subkey is created with read/write subtree permission instead of being
          // treated as an error.
          if (registryKey == null)
            {
                registryKey = Hcu_hklm.CreateSubKey(InformMcafeeRegPath, RegistryKeyPermissionCheck.ReadWriteSubTree);

            }

            using (registryKey)
            {
                registryKey.SetValue(InformMcafeeRegKey, McafeeRegDataPath);
            }
            Hcu_hklm.Dispose();
        }

        private static void CreateRegistrationSubsetFile()
        {
            try
            {
                // XmlSerializer relies on the implicit public parameterless constructor of
                // RegistrationInfo; its fields default to empty strings, so unset values serialize
                // as empty elements instead of being omitted.
                var serializer = new XmlSerializer(typeof(RegistrationInfo));

                var memoryStream = new MemoryStream();
                serializer.Serialize(memoryStream, RegistrationInfo.Instance);
                byte[] buffer = memoryStream.ToArray();
                string xml = Encoding.GetEncoding("utf-8").GetString(buffer);

                if (!string.IsNullOrEmpty(xml))
                {
                    byte[] byteKey = Encoding.ASCII.GetBytes("TRIPLE_DES_KEY_24_BYTES!");
                    byte[] byteIV = new byte[] { 0x00, 0x07, 0x0c, 0x64, 0x58, 0x17, 0x15, 0x01 };

                    // Encrypt takes and returns a string, so the file receives the cipher's text
                    // output rather than raw bytes.
                    var tripleDes = new CTripleDES(byteKey, byteIV);
                    string result = tripleDes.Encrypt(xml);
                    // Plain concatenation gives ...\REGDATA\RegistrationSubset.xml because the
                    // folder constant already ends with a backslash; the %AppData% part is
                    // expanded for the user by NativeMethods.
                    var filePath = NativeMethods.ExpandEnvironmentPathForUser(string.Format("{0}{1}", McafeeRegDataPath, McafeeRegDataFilename));

                    // The file is written only when ModuleHelper.CreateDirectory returns true;
                    // otherwise this method returns normally and SendRegistrationData still
                    // reports success.
                    if (ModuleHelper.CreateDirectory(filePath))
                    {
                        using (StreamWriter outputFile = new StreamWriter(filePath))
                        {
                            outputFile.Write(result);
                            outputFile.Close();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogToFile(new[] { e.Message, e.StackTrace });
                // Rethrows after logging, so SendRegistrationData catches it, logs the same
                // message and stack trace again, and returns false.
                throw;
            }
        }

        private static void LogToFile(string line)
        {
            CleanStartEventSource.Log.Info(line);
        }

        private static void LogToFile(System.Collections.Generic.IEnumerable<string> lines)
        {
            foreach (var s in lines)
            {
                LogToFile(s);
            }
        }
    }

    /// <summary>
    /// Root element and data-contract names are fixed here, so renaming the class does not change
    /// the serialized form.
    /// </summary>
    [XmlRoot("IXVEVO.Registration"), DataContract(Name = "IXVEVO.Registration")]
    public class RegistrationInfo
    {
        private static RegistrationInfo _instance;

        private string _firstName = string.Empty;
        private string _lastName = string.Empty;
        private string _fullName = string.Empty;
        private string _email = string.Empty;
        private string _emailConsent = string.Empty;
        private string _country = string.Empty;

        /// <summary>
        /// Created on first access; every caller reads and writes this one shared instance.
        /// </summary>
        public static RegistrationInfo Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new RegistrationInfo();
                }
                return _instance;
            }
        }

        [XmlElement("FirstName"), DataMember(Name = "FirstName")]
        public string FirstName
        {
            get { return _firstName; }
            set { _firstName = value; }
        }

        [XmlElement("LastName"), DataMember(Name = "LastName")]
        public string LastName
        {
            get { return _lastName; }
            set { _lastName = value; }
        }

        [XmlElement("FullName"), DataMember(Name = "FullName")]
        public string FullName
        {
            get { return _fullName; }
            set { _fullName = value; }
        }

        [XmlElement("Email"), DataMember(Name = "Email")]
        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }

        [XmlElement("EmailConsent"), DataMember(Name = "EmailConsent")]
        public string EmailConsent
        {
            get { return _emailConsent; }
            set { _emailConsent = value; }
        }

        [XmlElement("Country"), DataMember(Name = "Country")]
        public string Country
        {
            get { return _country; }
            set { _country = value; }
        }
    }
}
