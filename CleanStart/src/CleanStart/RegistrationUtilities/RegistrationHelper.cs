/*
 * Checks a registration server's XML reply for success and, depending on module state, schedules a
 * reminder task. IsConfirmationOkay parses the reply and applies one of two rules chosen by the
 * registration method. Any exception while parsing or looking up nodes is logged and counts as
 * failure. SetRegistrationReminder reads the module state and two configured numbers before
 * handing the reminder to TaskScheduleHelper.CreateReminder.
 */
using Ixvevo.Bridge.Log;
using System;
using System.Xml;


namespace CleanStart.RegistrationUtilities
{
    public class RegistrationHelper
    {
        #region Registration Response methods

        /// <summary>
        /// Verifies correct User/Device registration confirmation. 
        /// If the response contains a success status code and no registration declaration errors, the report was sent correctly
        /// </summary>
        /// <param name="Result"></param>
        /// <returns></returns>
        public static bool IsConfirmationOkay(string Result,string RegistrationMethod)
        {
            // Starting false means a registration method matching neither constant, or any
            // exception, returns false.
            bool statusResult = false;

            try
            {

                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                // With no resolver, Load does not fetch external entities or DTDs that the reply
                // references.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(new System.IO.StringReader(Result));

                if (RegistrationMethod == RegistrationConstants.CustomerRegistration)
                {
                    // "OK" or "ok" passes because of the lower-casing. A payload child must also
                    // exist and have no child nodes. If payload is missing, SelectSingleNode
                    // returns null and the ChildNodes access throws, so the result stays false.
                    System.Xml.XmlAttribute attStatusCode = xmlDoc.DocumentElement.Attributes["status_code"];

                    if (attStatusCode != null && attStatusCode.Value.ToLowerInvariant().Equals("ok") && xmlDoc.DocumentElement.SelectSingleNode("payload").ChildNodes.Count == 0)
                    {
                        statusResult = true;
                    }
                }
                else if (RegistrationMethod == RegistrationConstants.DeviceRegistration)
                {
                    var nsPrefix = "http://registration.example/Schemas/ProductRegistraions/CDORS.xsd";

                    if (xmlDoc.DocumentElement != null && !string.IsNullOrEmpty(xmlDoc.DocumentElement.NamespaceURI))
                    {
                        nsPrefix = xmlDoc.DocumentElement.NamespaceURI;
                    }

                    //namespace definition
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                    nsmgr.AddNamespace("ns0", nsPrefix);
                    // Because of the leading //, the response element may sit anywhere. A missing
                    // Message or one with empty text counts as success, while any text counts as
                    // failure.
                    var messageNode = xmlDoc.SelectSingleNode("//ns0:ProductRegistrationsResponse/ns0:Response/ns0:Message", nsmgr);

                    //no message node means is sorted
                    if (messageNode == null)
                    {
                        statusResult = true;
                    }
                    //if message body is empty means it's sorted
                    else if (messageNode != null && string.IsNullOrEmpty(messageNode.InnerText))
                    {
                        statusResult = true; //we are accepting if no error is returned
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged, and the method returns false.
                BridgeEventSource.Log.CommandError("Error while validating RegConfirmation server response", e.Message);
            }
            return statusResult;

        }


        #endregion

        #region Reminder routines
        /// <summary>
        /// Check and generate registration reminder every x hours until the user tells us not to
        /// </summary>
        public static void SetRegistrationReminder()
        {
            // No reminder is scheduled when the state map is null, lacks RegistrationModule, or
            // the user already set a reminder or completed the task.
            if (ModuleHelper.ModuleCurrentState != null && ModuleHelper.ModuleCurrentState.ContainsKey("RegistrationModule")
                && ModuleHelper.ModuleCurrentState["RegistrationModule"] != ModuleHelper.ModuleState.UserSetReminder
                && ModuleHelper.ModuleCurrentState["RegistrationModule"] != ModuleHelper.ModuleState.TaskCompleted)
            {
                int RegistrationModuleReminderTimer = 0;
                // A failed TryParse leaves 0, and a timer of 0 skips scheduling. An unparsable
                // count also becomes 0 and passes the check below: "1" passes, "2" does not.
                int.TryParse(RegistrationConstants.RegistrationModuleReminderTimer, out RegistrationModuleReminderTimer);
                int RegistrationModuleReminderCount = 0;
                int.TryParse(RegistrationConstants.RegistrationModuleReminderCount, out RegistrationModuleReminderCount);
                if (RegistrationModuleReminderTimer > 0 && RegistrationModuleReminderCount < 2)
                {
                    // The final false means the task does not wait for a network connection.
                    TaskScheduleHelper.CreateReminder(RegistrationConstants.RegistrationModuleReminderName, RegistrationModuleReminderTimer, ModuleHelper.ApplicationPath, "/reminder Module=RegistrationModule", false);
                }
        
            }
        }
        #endregion
    }
}
