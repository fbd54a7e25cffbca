/*
 * Sends one stored registration payload to a server and keeps the server's reply as a confirmation
 * file, or queues a retry when the post fails. PostRegistrationDataToServer first removes any
 * pending retry job and reminder. It stops if the confirmation file already exists or the data
 * file is missing. Otherwise it unprotects the file text, writes secrets fetched by id into the
 * XML, and posts it URL-encoded as a "message=" form field. An empty or rejected reply goes to
 * SendRegistrationDataLater, which queues another run, a scheduled task when online and a BITS job
 * otherwise, and lowers a retry count kept in user settings.
 */
using System;
using System.IO;
using System.Xml;
using System.Security;
using System.Runtime.InteropServices;

namespace RegistrationDataHandler
{
    class RegistrationDataHandler
    {
        protected internal static void PostRegistrationDataToServer(string DataToPost, string ConfirmationFile, string RegistrationMethod, string RegistrationServerUrl)
        {
            Ixvevo.Bridge.Log.BridgeEventSource.Log.Info("PostRegistrationDataToServer");
            Ixvevo.Bridge.Log.BridgeEventSource.Log.Info(" - Registration Data file " + DataToPost);
            Ixvevo.Bridge.Log.BridgeEventSource.Log.Info(" - Confirmation file name " + ConfirmationFile);
            Ixvevo.Bridge.Log.BridgeEventSource.Log.Info(" - Registration type " + RegistrationMethod);
            Ixvevo.Bridge.Log.BridgeEventSource.Log.Info(" - Registration Url " + RegistrationServerUrl);

            // Cleanup runs before the early returns, so a run started by a reminder or BITS job
            // removes that job even when it then posts nothing. SendRegistrationDataLater creates
            // a new one if another retry is needed.
            CleanupQueTasksAndBitsJob();

            // Once a confirmation file exists, every later call returns here without posting.
            if (File.Exists(ConfirmationFile))
            {
                Ixvevo.Bridge.Log.BridgeEventSource.Log.Info(" -- returning, ConfirmationFile " + ConfirmationFile + " already exists ");
                return;
            }

            if (!File.Exists(DataToPost))
            {
                Ixvevo.Bridge.Log.BridgeEventSource.Log.Info(" -- returning, DataToPost " + DataToPost + " does not exist");
                return;
            }

            // The file text and the byte buffer go to UnProtect. Its result must be well-formed
            // XML, or LoadXml in InjectR throws, and this method does not catch that exception.
            string EncryptedData = File.ReadAllText(DataToPost);
            byte[] buffer = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
            string data = CleanStart.RegistrationUtilities.BridgeDataProtection.UnProtect(EncryptedData, buffer);
            data = InjectR(data);

            // Encoding comes after injection so the inserted secrets are encoded as well.
            data = CleanStart.RegistrationUtilities.NetworkHelper.GetUrlEncodedData(data);
            data = "message=" + data;
            string result = string.Empty;
            result = CleanStart.RegistrationUtilities.NetworkHelper.PostDataToServer(data, RegistrationServerUrl);

            // An empty reply and a reply that fails IsConfirmationOkay for this registration
            // method both lead to a retry.
            if (result == string.Empty || !CleanStart.RegistrationUtilities.RegistrationHelper.IsConfirmationOkay(result, RegistrationMethod))
            {
                SendRegistrationDataLater(ConfirmationFile, RegistrationMethod, result);
            }
            else
            {
                Ixvevo.Bridge.Log.BridgeEventSource.Log.Info(" -- Create confirmation file");
                // The reply is stored only when CreateDirectory returns true. If it returns false,
                // no file is written and no retry is queued, so the next invocation posts again.
                if (CleanStart.RegistrationUtilities.ModuleHelper.CreateDirectory(ConfirmationFile))
                {
                    // The confirmation file holds the raw reply text from the server.
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(ConfirmationFile))
                    {
                        writer.Write(result);
                        writer.Close();
                    }
                }
            }

            Ixvevo.Bridge.Log.BridgeEventSource.Log.Info("PostRegistrationDataToServer -- return");
        }

        /// <summary>
        /// Overwrites up to four values in the payload: the text of the first UserID and first
        /// Password elements, and the principal and credentials attributes of the first
        /// security-info element. Each value comes from its own secret id. "//" searches the whole
        /// document but SelectSingleNode returns only the first match, and an element that is
        /// absent leaves the document unchanged.
        /// </summary>
        private static string InjectR(string xmlMessageAsString)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(xmlMessageAsString);

            XmlNode userNameNode = xDoc.SelectSingleNode("//UserID");
            InjectR("bridge.r.2", ref userNameNode);

            XmlNode passwordNode = xDoc.SelectSingleNode("//Password");
            InjectR("bridge.r.3", ref passwordNode);

            XmlNode securityNode = xDoc.SelectSingleNode("//security-info");
            InjectRInAttribute("bridge.r.4", "principal", ref securityNode);
            InjectRInAttribute("bridge.r.5", "credentials", ref securityNode);

            return xDoc.OuterXml;
        }

        /// <summary>
        /// Replaces the node's whole inner text with the secret. A null node or null secret leaves
        /// the node as it was. The SecureString is copied into an unmanaged BSTR to obtain a
        /// string, and the finally block zeroes and frees that BSTR even after an exception, which
        /// is logged as a warning.
        /// </summary>
        private static void InjectR(string rId, ref XmlNode node)
        {
            if (node != null)
            {
                SecureString ss = Ixvevo.Bridge.Common.BridgeSecurity.GetDecryptedSecret(rId);
                if (ss != null)
                {
                    IntPtr _unicodeString = IntPtr.Zero;
                    try
                    {
                        ss.MakeReadOnly();
                        _unicodeString = Marshal.SecureStringToBSTR(ss);
                        node.InnerText = Marshal.PtrToStringBSTR(_unicodeString);
                    }
                    catch (Exception e)
                    {
                        Ixvevo.Bridge.Log.BridgeEventSource.Log.Warn(String.Format("Problem while setting r. {0}", e.Message));
                    }
                    finally
                    {
                        if (_unicodeString != IntPtr.Zero)
                        {
                            Marshal.ZeroFreeBSTR(_unicodeString);
                        }

                        // IsReadOnly is true only if MakeReadOnly ran, so the secret is disposed
                        // only after the try block got that far.
                        if (ss != null && ss.IsReadOnly())
                        {
                            ss.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like the text version but only overwrites an attribute that already exists. A
        /// missing attribute is not created and no warning is logged.
        /// </summary>
        private static void InjectRInAttribute(string rId, string attName, ref XmlNode node)
        {
            if (node != null)
            {
                SecureString ss = Ixvevo.Bridge.Common.BridgeSecurity.GetDecryptedSecret(rId);
                XmlElement element = (XmlElement)node;
                if (ss != null)
                {
                    IntPtr _unicodeString = IntPtr.Zero;
                    try
                    {
                        ss.MakeReadOnly();
                        _unicodeString = Marshal.SecureStringToBSTR(ss);
                        if (element.Attributes[attName] != null)
                        {
                            element.Attributes[attName].Value = Marshal.PtrToStringBSTR(_unicodeString);
                        }
                    }
                    catch (Exception e)
                    {
                        Ixvevo.Bridge.Log.BridgeEventSource.Log.Warn(String.Format("Problem while setting r. {0}", e.Message));
                    }
                    finally
                    {
                        if (_unicodeString != IntPtr.Zero)
                        {
                            Marshal.ZeroFreeBSTR(_unicodeString);
                        }

                        if (ss != null && ss.IsReadOnly())
                        {
                            ss.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the retry BITS job and the reminder task by their constant names. An exception
        /// is logged and swallowed, so if the BITS cleanup throws, the task is not deleted in that
        /// call.
        /// </summary>
        public static void CleanupQueTasksAndBitsJob()
        {
            Ixvevo.Bridge.Log.BridgeEventSource.Log.Info("CleanupQueTasksAndBitsJob");
            try
            {
                CleanStart.RegistrationUtilities.BitsJobHelper.CleanBitsJob(CleanStart.RegistrationUtilities.RegistrationConstants.RegistrationBitsJobName);
                CleanStart.RegistrationUtilities.TaskScheduleHelper.DeleteTask(CleanStart.RegistrationUtilities.RegistrationConstants.RegistrationTaskReminderName);
            }
            catch (Exception ex)
            {
                Ixvevo.Bridge.Log.BridgeEventSource.Log.CommandError("Failed to clean BITS job and/or Scheduled task reminder", ex.Message);
            }
        }

        private static void SendRegistrationDataLater(string ConfirmationFile, string RegistrationMethod,string Result)
        {
            Ixvevo.Bridge.Log.BridgeEventSource.Log.Info("SendRegistrationDataLater");
            try
            {
                string ModulePath = CleanStart.RegistrationUtilities.ModuleHelper.ApplicationPath;
                // Clearing again keeps a job or reminder from an earlier run from staying
                // alongside the one created below.
                CleanupQueTasksAndBitsJob();
                Ixvevo.Bridge.Log.BridgeEventSource.Log.Info(" - MaxNoOfRetryToPostData " + global::RegistrationDataHandler.Properties.Settings.Default.MaxNoOfRetryToPostData);

                // The count is checked before it is decremented. With the default of 10, retries
                // are queued while it is 10 down to 0, which makes 11 retries, and after that it
                // is -1 and nothing more is queued.
                if (global::RegistrationDataHandler.Properties.Settings.Default.MaxNoOfRetryToPostData >= 0)
                {                   
                    if(CleanStart.RegistrationUtilities.NetworkHelper.IsConnectedToNetwork())
                    {
                        // Create Task to send Registration data after time
                        Ixvevo.Bridge.Log.BridgeEventSource.Log.Info(" - Registration Packet Queued using TaskSchedule");

                        string SchedulerName = CleanStart.RegistrationUtilities.RegistrationConstants.RegistrationTaskReminderName;
                        // Each task-based retry doubles the delay: 2, then 4, 8, 16 with the
                        // default. The BITS path leaves the delay unchanged.
                        int Interval = global::RegistrationDataHandler.Properties.Settings.Default.RegistrationDelayTimer;
                       
                        CleanStart.RegistrationUtilities.TaskScheduleHelper.CreateReminder(SchedulerName, Interval, ModulePath, RegistrationMethod, true);
                        global::RegistrationDataHandler.Properties.Settings.Default.RegistrationDelayTimer = (global::RegistrationDataHandler.Properties.Settings.Default.RegistrationDelayTimer * 2);
                    }
                    else
                    {
                        Ixvevo.Bridge.Log.BridgeEventSource.Log.Info(" - Registration Packet Queued using bits job");
                        string BitsJobname = CleanStart.RegistrationUtilities.RegistrationConstants.RegistrationBitsJobName;
                        // The argument string ends with the registration method, so the next run
                        // can take the same branch in Main.
                        string ArgsToMdoule = "RegistrationDataHandler " + RegistrationMethod;
                        CleanStart.RegistrationUtilities.BitsJobHelper.StartBitsJob(ModulePath, BitsJobname, ArgsToMdoule);
                    }

                    global::RegistrationDataHandler.Properties.Settings.Default.MaxNoOfRetryToPostData--;
                    // Save writes the lowered count, and the doubled delay on the task path, to
                    // user-scoped settings, so both values carry over to later process runs.
                    global::RegistrationDataHandler.Properties.Settings.Default.Save();
                }
            }
            catch(Exception e)
            {
                // Removes whatever was half created. When the exception comes before the
                // decrement, the retry count is left unchanged.
                CleanupQueTasksAndBitsJob();
                Ixvevo.Bridge.Log.BridgeEventSource.Log.CommandError(" - Failed to set bits or task reminder", e.Message);
            }
        }
    }
}
