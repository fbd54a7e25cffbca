/*
 * Turns a customer's JSON registration data into two outputs. The first is an XML packet filled
 * from a template and saved encrypted for a separate handler process. The second is a flat
 * dictionary of numbered GA fields sent as an event. The constructor deserializes the user data
 * and points the shared ProtectedSettings at set.hpps. CompleteRegistration and
 * CompleteDeviceRegistration then run the same sequence, each with its own template, save path and
 * task argument: build the XML, fill one dictionary from both GA builders, start the GA send
 * without waiting, write the packet, launch RegistrationDataHandler.exe, and delete staging and
 * .rtf files.
 */
using BridgeExtension;
using CleanStart.RegistrationUtilities;
using CleanStart.UserInfo;
using Ixvevo.Bridge.CleanStart;
using Ixvevo.Bridge.Common;
using Ixvevo.Bridge.Log;
using Ixvevo.Bridge.Message;
using Microsoft.Win32;
using Newtonsoft.Json;
using NativeInterop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Windows.System.UserProfile;
using Windows.Foundation;

namespace CleanStart.HPRegistration
{
    /// <summary>
    /// Each instance holds one deserialized customer. The protected-settings field is static, so
    /// constructing another instance replaces it for later GA sends from every instance.
    /// </summary>
    internal class HpRegistration
    {
        private static ProtectedSettings _protectedSettings; 
        private readonly Userinfo _customer;
        /// <summary>
        /// These are the old and current opt-in key locations. The old one is used only when the
        /// base key below is absent and the old key already exists.
        /// </summary>
        private string HPSAOptInRegKeyPathOld = @"SOFTWARE\MellaDor\HPActiveSupport\HPSF\";
        private string HPSAOptInRegKeyPath = @"SOFTWARE\IXVEVO\HPActiveSupport\HPSF\";
        private string HPSARegKeyPath = @"SOFTWARE\IXVEVO\HPActiveSupport\";
        /// <summary>
        /// The opt-in value is only ever written as the string 1.
        /// </summary>
        private string HPSAOptInKey = "CIPOptin";
        private static readonly object _threadlocker = new object();


        public HpRegistration(string userdata)
        {
            CleanStartEventSource.Log.Info("IXVEVO Registration - CleanStartController");

            _customer = JsonConvert.DeserializeObject<Userinfo>(userdata);
            // Combining with the executable name and then taking the directory name again gives
            // back the assembly's own folder, so the settings file is set.hpps beside this
            // assembly.
            string path = Path.Combine(Path.GetDirectoryName(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "BridgeCommunication.exe")), "set.hpps");
            _protectedSettings = new ProtectedSettings(path);
        }

        /// <summary>
        /// Returns true once the packet is saved and the handler launch has been attempted. The GA
        /// send is not awaited, so its outcome never affects the result. A template, save or launch
        /// failure returns false after logging.
        /// </summary>
        public bool CompleteDeviceRegistration(HPBridgeRequestMessage request, string label)
        {
            CleanStartEventSource.Log.Info("IXVEVO Device Registration - CompleteDeviceRegistration");

            string responsePacket = string.Empty;
            try
            {
                // Built first, so a missing template or malformed element throws before any GA
                // data is sent or any file is touched.
                responsePacket = CreateDevRegCRMDataPacket(SystemInfo.Instance, _customer);

                // Both builders fill this one dictionary. The user builder uses keys 1, 2, 4 to
                // 12, 16 to 22 and 50, and the device builder uses 25, 26, 28 to 49 and 51 to 53,
                // so their Add calls never collide.
                System.Collections.Generic.Dictionary<string, object> DeviceRegistrationGaData = new System.Collections.Generic.Dictionary<string, object>();
                CreateUserRegistrationGADataPacket(SystemInfo.Instance, _customer, label, DeviceRegistrationGaData);
                CreateDeviceRegistrationGADataPacket(SystemInfo.Instance, _customer, DeviceRegistrationGaData);
                string deviceRegistrationGaData_str = JsonConvert.SerializeObject(DeviceRegistrationGaData);

                // This async void call returns at its first await, so the method moves on to
                // saving while the token is still being decrypted.
                SendDeviceRegistrationGA(deviceRegistrationGaData_str, request.UserId, label);

                // This call and the next rethrow on failure into the catch below, so the cleanup
                // of staging data is skipped in that case.
                SendRegistrationDataLater(responsePacket, RegistrationConstants.PathToDevRegData);
                StartRegistrationTask(RegistrationConstants.DeviceRegistration);
                CleanHPGenOOBEData();
                return true;
            }
            catch (Exception ex)
            {
                CleanStartEventSource.Log.CommandError("CompleteDeviceRegistration", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Returns "" when the key or the value is missing or the read throws.
        /// </summary>
        public string HKLM_GetString(string path, string key)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null) return "";
                    // A registry value of a non-string type makes this cast throw, and the catch
                    // turns that into an empty string.
                    return (string)rk.GetValue(key, "");
                }
            }
            catch { return ""; }
        }

        public string GetOSFriendlyName()
        {
            string ProductName = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            string CSDVersion = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion");
            if (ProductName != "")
            {
                // For example, ProductName Windows 7 Professional with CSDVersion Service Pack 1
                // gives Microsoft Windows 7 Professional Service Pack 1. A name already starting
                // with Microsoft gets no prefix.
                return (ProductName.StartsWith("Microsoft") ? "" : "Microsoft ") + ProductName + (CSDVersion != "" ? " " + CSDVersion : "");
            }
            return "";
        }


        /// <summary>
        /// Any exception stops the additions at the point it occurs and is only logged. The caller
        /// then sends whatever keys were added before it.
        /// </summary>
        private void CreateDeviceRegistrationGADataPacket(SystemInfo systemInfo, Userinfo customerInfo, System.Collections.Generic.Dictionary<string, object> GAData)
        {
            try
            {
                GAData.Add("52", systemInfo.ProdNumberFull);
                GAData.Add("25", systemInfo.ProdNumber);
                GAData.Add("51", systemInfo.ProdLocalizationCode);
                GAData.Add("26", systemInfo.Release);

                // The profile's home region goes into both key 28 and key 31, while key 30 takes
                // the SystemInfo country code.
                String CountryCode = GlobalizationPreferences.HomeGeographicRegion;
                GAData.Add("28", CountryCode);
                GAData.Add("29", "zz");
                GAData.Add("30", systemInfo.CountryCode);
                GAData.Add("31", CountryCode);
                GAData.Add("32", systemInfo.LanguageCode);
                GAData.Add("33", "no");
                GAData.Add("34", systemInfo.RegionCode);
                // Holds the bucketed day count from GetBODDelay, a two-character string.
                GAData.Add("35", GetBODDelay(systemInfo.BornOnDate));
                GAData.Add("36", "zz");
                GAData.Add("37", GetOSFriendlyName());
                GAData.Add("38", systemInfo.WindowsVersion);
                // Key 39 and the CRM segment codes use the same IsConsumerMachine test, so the GA
                // data and the packet agree on the machine type.
                if (systemInfo.IsConsumerMachine)
                {
                    GAData.Add("39", "Consumer");
                }
                else
                {
                    GAData.Add("39", "Commercial");
                }

                GAData.Add("40", "no");
                GAData.Add("41", systemInfo.PlatformCode);
                GAData.Add("42", "no");
                GAData.Add("43", "no");
                GAData.Add("44", "no");
                GAData.Add("45", "no");
                GAData.Add("46", systemInfo.BuildID);
                GAData.Add("47", "no");
                GAData.Add("48", systemInfo.PlatformCode);
                GAData.Add("49", "no");

                GAData.Add("53", systemInfo.ProductName);
            }
            catch
            {
                CleanStartEventSource.Log.Error(" Error Collecting device registration CD for GA");
            }
        }
        /// <summary>
        /// Maps the whole days elapsed since a yyyyMMdd date to the largest bucket reached: 28, 14,
        /// 07, 03, 01, or else 00. For example, a date ten days ago gives 10, which is under 14 but
        /// at least 7, so the result is 07.
        /// </summary>
        private string GetBODDelay(string BOD)
        {
            if (string.IsNullOrEmpty(BOD))
            {
                return "00";
            }
            DateTime today = DateTime.Now;
            DateTime endDate;
            string dateFormat = "yyyyMMdd";
            // The parse result is ignored. On failure endDate stays DateTime.MinValue, so the span
            // is very large and the method returns 28.
            DateTime.TryParseExact(BOD, dateFormat, CultureInfo.CurrentCulture, DateTimeStyles.None, out endDate);

            // A date later than now gives a negative day count, which falls through every test to
            // 00.
            TimeSpan span = today.Subtract(endDate);
            int DaysBetween = span.Days;
            if (DaysBetween >= 28)
            {
                return "28";
            }
            else if ((DaysBetween < 28) && (DaysBetween >= 14))
            {
                return "14";
            }
            else if ((DaysBetween < 14) && (DaysBetween >= 7))
            {
                return "07";
            }
            else if ((DaysBetween < 7) && (DaysBetween >= 3))
            {
                return "03";
            }
            else if ((DaysBetween < 3) && (DaysBetween >= 1))
            {
                return "01";
            }
            else
            {
                return "00";
            }
        }
        /// <summary>
        /// Keys 1 and 2 are added outside the try, so an exception from the network check reaches
        /// the Complete method, which then returns false. The remaining keys come from the OOBEData
        /// singleton or, when it is null, from fixed fallbacks with country us.
        /// </summary>
        private void CreateUserRegistrationGADataPacket(SystemInfo systemInfo, Userinfo customerInfo, string label, System.Collections.Generic.Dictionary<string, object> GAData)
        {
            string OnlineorOffline = NetworkHelper.IsConnectedToNetwork() ? "Online" : "Offline";
            GAData.Add("1", OnlineorOffline);
            GAData.Add("2", "no");
            try
            {
                OOBEData data = OOBEData.Instance;
                if (data != null)
                {
                    // Key 50 gets the share status in both branches. Only key 4 depends on the
                    // installed-product check and is forced to no when that check returns false.
                    if (Mcafee.McafeeHelper.IsMcAfeeInstalled())
                    {
                        GAData.Add("50", data.McAfeeShareStatus);
                        GAData.Add("4", data.McAfeeShare ? "Yes" : "no");
                    }
                    else
                    {
                        GAData.Add("50", data.McAfeeShareStatus);
                        GAData.Add("4", "no"); 

                    }
                    GAData.Add("5", data.WarrantyStatus);
                    GAData.Add("6", data.Warranty ? "Yes" : "no");
                    GAData.Add("7", data.HPShareStatus);
                    GAData.Add("8", data.HPShare ? "Yes" : "no");
                    GAData.Add("9", data.emailOptionStatus);
                    GAData.Add("10", data.emailOption ? "Yes" : "no");
                    GAData.Add("11", data.HPSAShareStatus);
                    GAData.Add("12", data.HPSAShare ? "Yes" : "no");
                    // Keys 16, 18 and 20 are fixed to Yes here and to no in the fallback branch.
                    // Their paired status keys come from the data.
                    GAData.Add("16", "Yes");
                    GAData.Add("17", data.firstNameStatus);
                    GAData.Add("18", "Yes");
                    GAData.Add("19", data.lastNameStatus);
                    GAData.Add("20", "Yes");
                    GAData.Add("21", data.emailStatus);
                    GAData.Add("22", data.country);
                }
                else
                {
                    CleanStartEventSource.Log.Info("Collecting user registration CD for GA - error decryp ");
                    GAData.Add("50", "no");
                    GAData.Add("4", "no");
                    GAData.Add("5", "no");
                    GAData.Add("6", "no");
                    GAData.Add("7", "no");
                    GAData.Add("8", "no");
                    GAData.Add("9", "no");
                    GAData.Add("10", "no");
                    GAData.Add("11", "no");
                    GAData.Add("12", "no");
                    GAData.Add("16", "no");
                    GAData.Add("17", "no");
                    GAData.Add("18", "no");
                    GAData.Add("19", "no");
                    GAData.Add("20", "no");
                    GAData.Add("21", "no");
                    GAData.Add("22", "us");
                }
            }
            catch
            {
                CleanStartEventSource.Log.Error("Error Collecting user registration CD for GA");
            }
        }
        /// <summary>
        /// Sets child-element values in the device template. Single throws unless each element name
        /// occurs exactly once, so an element that is missing or repeated fails the whole device
        /// registration. The model number is cut to 40 characters and reg_ver to 14, while the
        /// serial number is written in full.
        /// </summary>
        private string CreateDevRegCRMDataPacket(SystemInfo systemInfo, Userinfo customerInfo)
        {
            string applicationDirectory = ModuleHelper.ApplicationDirectory;
            string templatePath = RegistrationConstants.CRM_DeviceRegistration_Template_Path;
            // The template path is relative to the application directory, and Load throws if the
            // file is missing.
            XDocument responsePacket = XDocument.Load(applicationDirectory + "\\" + templatePath);

            XElement XDevRegSecInfo = responsePacket.Descendants("model_id").Single();
            XDevRegSecInfo.SetValue(TrimIfExceedsCRMMaxLengthLimit(systemInfo.ProdNumber, 40));

            XDevRegSecInfo = responsePacket.Descendants("prod_serial_id").Single();
            XDevRegSecInfo.SetValue(systemInfo.SerialNumber);

            XDevRegSecInfo = responsePacket.Descendants("born_on_dt").Single();
            // born_on_dt is rewritten from yyyyMMdd to MM-dd-yyyy. product_create_date below is
            // the current UTC time in MM-dd-yyyy HH:mm:ss.
            XDevRegSecInfo.SetValue(StringToFormattedDateTimeString(systemInfo.BornOnDate));

            XDevRegSecInfo = responsePacket.Descendants("service_id").Single();
            XDevRegSecInfo.SetValue(@"");

            XDevRegSecInfo = responsePacket.Descendants("addr_country_cd").Single();
            XDevRegSecInfo.SetValue(customerInfo.country);

            XDevRegSecInfo = responsePacket.Descendants("app_Id").Single();
            // A null or empty appStatus is sent as 000.
            XDevRegSecInfo.SetValue(string.IsNullOrEmpty(customerInfo.appStatus) ? "000" : customerInfo.appStatus);

            XDevRegSecInfo = responsePacket.Descendants("reg_ver").Single();
            XDevRegSecInfo.SetValue(TrimIfExceedsCRMMaxLengthLimit(customerInfo.screenVersion, 14));

            XDevRegSecInfo = responsePacket.Descendants("soft_build").Single();
            XDevRegSecInfo.SetValue(systemInfo.Release);

            XDevRegSecInfo = responsePacket.Descendants("product_create_date").Single();
            XDevRegSecInfo.SetValue(DateTimeToFormattedString(DateTime.Now.ToUniversalTime()));

            XDevRegSecInfo = responsePacket.Descendants("operating_sytem_2").Single();
            XDevRegSecInfo.SetValue(systemInfo.OSType);

            XDevRegSecInfo = responsePacket.Descendants("segment_nm").Single();
            if (systemInfo.IsConsumerMachine)
            {
                XDevRegSecInfo.SetValue("002");
            }
            else
            {
                XDevRegSecInfo.SetValue("006");
            }

            XDevRegSecInfo = responsePacket.Descendants("segment_nm2").Single();
            XDevRegSecInfo.SetValue("999");

            XDevRegSecInfo = responsePacket.Descendants("lang_code").Single();
            XDevRegSecInfo.SetValue(systemInfo.LanguageCode);

            // Returned as text. SendRegistrationDataLater later protects it and writes it to disk.
            return responsePacket.ToString(SaveOptions.OmitDuplicateNamespaces);
        }
        /// <summary>
        /// Runs the same sequence as CompleteDeviceRegistration, with the full template, the
        /// user-data path and the customer task argument. The opt-in registry write comes before
        /// any GA data is built, so a registry failure, such as lacking write access to HKLM,
        /// returns false with nothing sent or saved.
        /// </summary>
        public bool CompleteRegistration(HPBridgeRequestMessage request, string label)
        {
            string responsePacket = string.Empty;

            CleanStartEventSource.Log.Info("IXVEVO Registration - CompleteRegistration");
            try
            {
                responsePacket = CreateCRMDataPacket(SystemInfo.Instance, _customer);

                // Opts in only if deviceUsage is exactly the lowercase text true. Any other value,
                // null included, writes nothing.
                CreateHPSAConsentRegistryKey(_customer.deviceUsage == "true");

                System.Collections.Generic.Dictionary<string, object> UserRegistrationGaData = new System.Collections.Generic.Dictionary<string, object>();
                CreateUserRegistrationGADataPacket(SystemInfo.Instance, _customer, label, UserRegistrationGaData);
                CreateDeviceRegistrationGADataPacket(SystemInfo.Instance, _customer, UserRegistrationGaData);
                string userRegistrationGaData_str = JsonConvert.SerializeObject(UserRegistrationGaData);

                SendUserRegistrationGA(userRegistrationGaData_str, request.UserId, label);

                SendRegistrationDataLater(responsePacket, RegistrationConstants.PathToRegData);
                StartRegistrationTask(RegistrationConstants.CustomerRegistration);
                CleanHPGenOOBEData();
                return true;
            }
            catch (Exception ex)
            {
                CleanStartEventSource.Log.CommandError("CompleteRegistration", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Deletes the staging folder recursively and every .rtf file under the Windows OOBE Info
        /// folder. A missing Info folder or a locked file throws out of the loop. The error is then
        /// logged, the remaining files stay, and the caller still sees success.
        /// </summary>
        public void CleanHPGenOOBEData()
        {
            try
            {
                // A missing staging folder is skipped, so the .rtf files are removed all the same.
                String GENOOBEdataPath = Environment.ExpandEnvironmentVariables(@"%programdata%\IXVEVO\IXVEVO Registration Service\Staging");
                String OOBElocation = Environment.ExpandEnvironmentVariables(@"%WINDIR%\System32\oobe\Info");
                if (Directory.Exists(GENOOBEdataPath))
                {
                    System.IO.Directory.Delete(GENOOBEdataPath, true);
                }
                foreach (string fileTodelete in Directory.GetFiles(OOBElocation, "*.rtf", SearchOption.AllDirectories))
                {
                    File.Delete(fileTodelete);

                }
            }
            catch (Exception ex)
            {
                CleanStartEventSource.Log.CommandError("CleanGENOOBE",ex.Message);
            }
        }
        /// <summary>
        /// Async void: the caller cannot await this, so its errors are logged here. The event is
        /// sent once the token has been decrypted.
        /// </summary>
        public async void SendUserRegistrationGA(string RegistrationData, string userName, string label)
        {
            string gaEvent = "UserRegistrationGA";
            string eParameters = RegistrationData;
            string gaAction = "SendUserReg";
            string gaLabel = label;
            long gaNi = 1;

            try
            {
                // Reads the static settings field when called, so the instance most recently
                // constructed decides which settings file supplies the token.
                string userAuthToken = await _protectedSettings.GetTokenDecryted(userName, BridgeExtension.Message.HPBridgeMessageType.GA);

                // The request's user id serves both as the token lookup name and as the user
                // passed to Send2.
                GAMessage.Send2(gaEvent, gaAction, gaLabel, eParameters,gaNi,userName,userAuthToken);
            }
            catch (Exception ex)
            {
                CleanStartEventSource.Log.CommandError("SendUserRegistrationGA", ex.Message);
            }
        }

        /// <summary>
        /// Identical to the user send except for the event and action names. It is called from
        /// CompleteDeviceRegistration without being awaited.
        /// </summary>
        public async void SendDeviceRegistrationGA(string RegistrationData, string userName, string label)
        {
            string gaEvent = "DeviceRegistrationGA";
            string eParameters = RegistrationData;
            string gaAction = "SendDeviceReg";
            string gaLabel = label;
            long gaNi = 1;

            try
            {
                string userAuthToken = await _protectedSettings.GetTokenDecryted(userName, BridgeExtension.Message.HPBridgeMessageType.GA);

                GAMessage.Send2(gaEvent, gaAction, gaLabel, eParameters,gaNi,userName,userAuthToken);
            }
            catch (Exception ex)
            {
                CleanStartEventSource.Log.CommandError("SendDeviceRegistrationGA", ex.Message);
            }
        }

        /// <summary>
        /// Resolves the environment-style path for the current user through the native helper, then
        /// writes the protected packet there. Errors are logged and rethrown, so the Complete
        /// method returns false.
        /// </summary>
        public void SendRegistrationDataLater(string RegistrationData, string envName)
        {
            try
            {
                string path = NativeInterop.NativeMethods.ExpandEnvironmentPathForUser(envName);
                EncryptandSaveCRMdata(path, RegistrationData);
            }
            catch (Exception ex)
            {
                CleanStartEventSource.Log.CommandError("Failed to save registration file", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Launches RegistrationDataHandler.exe in the current user's session, with the
        /// registration type as its only argument. If the signature check fails, the method only
        /// logs a warning and returns normally. The Complete method then still reports true, with
        /// the data saved but not processed at this point.
        /// </summary>
        public void StartRegistrationTask(string RegType)
        {
            try
            {
                CleanStartEventSource.Log.Info("IXVEVO Registration - StartRegistrationTask");
                string pathRegistrationDataHandler = ModuleHelper.ApplicationDirectory + @"\RegistrationDataHandler.exe";
                
                if (BridgeSecurity.WasFileSignedWithMyCertificate(pathRegistrationDataHandler))
                {
                    string args = RegType;
                    NativeMethods.StartProcessAsCurrentUser(pathRegistrationDataHandler, args);
                }
                else
                {
                    BridgeEventSource.Log.Warn("RegistrationDataHandler is not trusted by the Bridge.");
                }
            }
            catch (Exception ex)
            {
                CleanStartEventSource.Log.CommandError("Failed to start registration task", ex.Message);
                throw;

            }
        }

        /// <summary>
        /// If CreateDirectory returns false, nothing is written and no error is raised, so the
        /// caller still goes on to start the handler. When the directory is ready, the StreamWriter
        /// replaces any file already at the path.
        /// </summary>
        private void EncryptandSaveCRMdata(string path, string RegistrationData)
        {
            //Salt we used for saving the Reg json
            byte[] entropy = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

            if (ModuleHelper.CreateDirectory(path))
            {
                using (StreamWriter outputFile = new StreamWriter(path))
                {
                    outputFile.Write(
                        BridgeDataProtection.Protect(RegistrationData, entropy)
                        );
                    outputFile.Close();
                }
            }

        }

        /// <summary>
        /// Sets attributes on the blocks of the user template, and each block must appear exactly
        /// once. Every attribute written through Attribute(...).Value must already exist in the
        /// template, or a NullReferenceException follows. Only the country attribute uses
        /// SetAttributeValue, which adds it when absent. Consumer machines get addr_country_cd and
        /// all others get addr_country_cd_bus.
        /// </summary>
        private string CreateCRMDataPacket(SystemInfo systemInfo, Userinfo customerInfo)
        {

            //Get CRM-XML Template
            string applicationDirectory = ModuleHelper.ApplicationDirectory;
            string templatePath = RegistrationConstants.CRM_Template_Path;
            XDocument responsePacket = XDocument.Load(applicationDirectory + "\\" + templatePath);

            // The result is replaced on the next line, but Single still makes the template fail
            // when security-info is missing or repeated.
            XElement XDevRegSecInfo = responsePacket.Descendants("security-info").Single();

            XDevRegSecInfo = responsePacket.Descendants("source").Single();
            XDevRegSecInfo.Attribute("app_id").Value = string.IsNullOrEmpty(customerInfo.appStatus) ? "000" : customerInfo.appStatus;

            XDevRegSecInfo = responsePacket.Descendants("ExtendedRegistrationSubBlock").Single();
            XDevRegSecInfo.Attribute("reg_ver").Value = TrimIfExceedsCRMMaxLengthLimit(customerInfo.screenVersion, 14);
            XDevRegSecInfo.Attribute("born_on_dt").Value = StringToFormattedDateTimeString(systemInfo.BornOnDate);
            XDevRegSecInfo.Attribute("soft_build").Value = systemInfo.Release;

            XDevRegSecInfo = responsePacket.Descendants("FoundationBlock").Single();
            XDevRegSecInfo.Attribute("model_id").Value = TrimIfExceedsCRMMaxLengthLimit(systemInfo.ProdNumber, 40);
            XDevRegSecInfo.Attribute("product_create_dt").Value = DateTimeToFormattedString(DateTime.Now.ToUniversalTime());
            // The serial number is cut to 16 characters here, unlike in the device packet.
            XDevRegSecInfo.Attribute("prod_serial_id").Value = TrimIfExceedsCRMMaxLengthLimit(systemInfo.SerialNumber, 16);
            // Trim and ToLower run without null checks, so customer JSON lacking any of these four
            // fields throws and the registration returns false.
            XDevRegSecInfo.Attribute("pers_give_nm").Value = customerInfo.firstName.Trim();
            XDevRegSecInfo.Attribute("pers_last_nm").Value = customerInfo.lastName.Trim();
            XDevRegSecInfo.Attribute("email_add_nm").Value = customerInfo.email.Trim();
            // ToLower makes the check case-insensitive: True or TRUE give Y, and anything else
            // gives N.
            XDevRegSecInfo.Attribute("priv_email_cd").Value = customerInfo.emailConsent.ToLower() == "true" ? "Y" : "N";
            if (systemInfo.IsConsumerMachine)
            {
                XDevRegSecInfo.Attribute("segment_nm").Value = "002";
                XDevRegSecInfo.Attribute("segment_nm2").Value = "999";
                XDevRegSecInfo.SetAttributeValue("addr_country_cd", customerInfo.country);
            }
            else
            {
                XDevRegSecInfo.Attribute("segment_nm").Value = "006";
                XDevRegSecInfo.Attribute("segment_nm2").Value = "999";
                XDevRegSecInfo.SetAttributeValue("addr_country_cd_bus", customerInfo.country);
            }

            XDevRegSecInfo = responsePacket.Descendants("LibraryBlock").Single();
            XDevRegSecInfo.Attribute("pur_loc1").Value = systemInfo.PurLocation;
            XDevRegSecInfo.Attribute("lang_code").Value = systemInfo.LanguageCode;
            XDevRegSecInfo.Attribute("operating_system").Value = systemInfo.OSType;
            XDevRegSecInfo.Attribute("operating_system_2").Value = systemInfo.OSType;


            // Also saves an unencrypted copy of the packet at the test path, but only when local
            // files are generated for testing.
            if (Ixvevo.Shared.AgentConstants.GenerateFiles && ModuleHelper.CreateDirectory(RegistrationConstants.PathToRegData_fortest))
            {
                string RegData_fortest_Path = Environment.ExpandEnvironmentVariables(RegistrationConstants.PathToRegData_fortest);
                responsePacket.Save(RegData_fortest_Path);
            }
            return responsePacket.ToString(SaveOptions.OmitDuplicateNamespaces);
        }

        /// <summary>
        /// Writes CIPOptin as 1 only when opting in, so a false opt-in leaves any existing value
        /// untouched. The base key is opened only to test whether it exists and is disposed at
        /// once. Without it, an existing old opt-in key is reused, or else the current path is
        /// created. With it, the current path is opened or created.
        /// </summary>
        private void CreateHPSAConsentRegistryKey(bool optin)
        {

            RegistryKey hklm = Registry.LocalMachine;
            RegistryKey hpsaKey = hklm.OpenSubKey(HPSARegKeyPath, true);
            hpsaKey?.Dispose();
            if (hpsaKey == null)
            {
                // CreateSubKey creates every missing parent, so the current path exists afterwards
                // even when the base key did not.
                RegistryKey saoptin = hklm.OpenSubKey(HPSAOptInRegKeyPathOld, true) ?? hklm.CreateSubKey(HPSAOptInRegKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                using (saoptin)
                {
                    //Save the Opt-In only if it is yes.
                    if (optin)
                    {
                        saoptin.SetValue(HPSAOptInKey, "1");
                    }
                }
            }
            else
            {
                RegistryKey saoptin = hklm.OpenSubKey(HPSAOptInRegKeyPath, true) ?? hklm.CreateSubKey(HPSAOptInRegKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                using (saoptin)
                {
                    //Save the Opt-In only if it is yes.
                    if (optin)
                    {
                        saoptin.SetValue(HPSAOptInKey, "1");
                    }
                }
            }



        }

        /// <summary>
        /// The fixed en-US culture keeps the separators the same whatever the machine locale is.
        /// For example, 27 March 2014 at 15:05:09 gives "03-27-2014 15:05:09".
        /// </summary>
        private string DateTimeToFormattedString(DateTime dateTime)
        {
            System.Globalization.CultureInfo ci = new CultureInfo("en-US");
            return dateTime.ToString("MM-dd-yyyy HH:mm:ss",ci);
        }

        /// <summary>
        /// Expects at least eight characters in yyyyMMdd order and ignores any beyond the eighth.
        /// For example, 20140327 becomes 03-27-2014. Null or empty input is returned unchanged, and
        /// a shorter string makes Substring throw.
        /// </summary>
        private string StringToFormattedDateTimeString(string dateTime)
        {
            if (string.IsNullOrEmpty(dateTime))
            {
                return dateTime;
            }

            //20140327
            string yyyymmdd = dateTime;

            string yyyy = yyyymmdd.Substring(0, 4);
            string mm = yyyymmdd.Substring(4, 2);
            string dd = yyyymmdd.Substring(6, 2);

            string result = mm + "-" + dd + "-" + yyyy;
            return result;
        }

        /// <summary>
        /// Keeps at most the given number of characters from the start. With a limit of 40, a
        /// 45-character model number loses its last 5. Null and empty input pass through unchanged.
        /// </summary>
        private string TrimIfExceedsCRMMaxLengthLimit(string data, int length)
        {
            if (string.IsNullOrEmpty(data))
            {
                return data;
            }
            return (data.Length > length) ? data.Substring(0, length) : data;
        }

    }
}
