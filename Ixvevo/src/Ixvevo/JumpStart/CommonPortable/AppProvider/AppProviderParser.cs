/*
 * Parses JSON messages from a background agent, builds outgoing request ValueSets, and decides
 * which incoming messages are passed on to the UWP app. The outgoing side starts with
 * CreateBaseMessage, and a Create*Message method then sets funcName and adds its own keys.
 * Incoming messages are classified by the Is* predicates, which ForwardMessageToUWP combines
 * through MatchesFilter. Download-progress notifications are throttled by
 * ForwardProgressNotification, using the static forwardingStatus queue shared by all calls. Parse
 * failures are swallowed, and most of them are reported through OnError.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Windows.Foundation.Collections;

namespace Ixvevo.JumpStart.CommonPortable.AppProvider
{
    /// <summary>
    /// All members are static, so every caller shares the one OnError event and the one
    /// forwardingStatus queue.
    /// </summary>
    public sealed class AppProviderParser
    {
        public static event LogInfo OnError;
        /// <summary>
        /// This holds the last forwarded state per item id, and ForwardProgressNotification
        /// compares new notifications against it.
        /// </summary>
        private static AppStateQueue forwardingStatus = AppStateQueue.Instance;

        /* return ErrorWhileParsing when an error occurred while parsing the message
         * return WorkDone  when finished the queue
         * return WorkPending when the queue is still running */
        public static AppsQueue IsWholeQueueComplete(string message)
        {
            // The initial value is returned if anything below throws, for example when "apps" is
            // missing: the null JArray then makes Select throw.
            var returnValue = AppsQueue.ErrorWhileParsing;
            try
            {
                string[] jsonApps = ((JArray)JObject.Parse(message)["apps"]).Select(app => (string)app["status"]).ToArray();
                int counter = 0;
                foreach (string app in jsonApps)
                {
                    if (app == "install_complete" || app == "install_failed" || app == "install_stopped_intentionally")
                    {
                        counter++;
                    }
                }
                // An empty "apps" array gives 0 == 0, so it reports WorkDone.
                returnValue = jsonApps.Length == counter ? AppsQueue.WorkDone : AppsQueue.WorkPending;
            }
            catch (Exception e)
            {
                OnError?.Invoke("Error while parsing queue. " + e.Message);
            }
            return returnValue;
        }


        public static bool IsNotificationOfItemCompleted(string message)
        {
            return IsStatusNotification(message, AppStatus.AllComplete);
        }

        public static bool IsDownloadingStatusNotification(string message)
        {
            return IsStatusNotification(message, AppStatus.Downloading);
        }

        /// <summary>
        /// AppStatus is combined bitwise, so a single call can test several statuses at once. An
        /// unknown status string makes the lookup in AppProviderConsts.appStatus fail, and that is
        /// caught and yields false.
        /// </summary>
        public static bool IsStatusNotification(string message, AppStatus status)
        {
            bool returnValue = false;
            try
            {
                dynamic serializedObject = JsonConvert.DeserializeObject(message);
                if (serializedObject.funcName != null && serializedObject.funcName == "notification" &&
                           serializedObject.type != null && serializedObject.type == "req" &&
                           serializedObject.app != null && serializedObject.app.status != null &&
                           (status & AppProviderConsts.appStatus[serializedObject.app.status.ToString()]) != 0)
                {
                    returnValue = true;
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke("Problem while checking the notification message from the agent. " + ex.Message);
            }
            return returnValue;
        }

        /// <summary>
        /// This adds keys with Add, so calling it twice on the same ValueSet raises a duplicate-key
        /// exception from ValueSet.
        /// </summary>
        public static void CreateInitMessage(ref ValueSet message, string enableDiscovery, string environment)
        {
            message.Add("environment", environment);
            message.Add("enableDiscovery", enableDiscovery);
            if (message != null && message.ContainsKey("funcName"))
            {
                message["funcName"] = "init";
            }
        }

        public static bool ForwardProgressNotification(string message, int filterIncrement)
        {
            try
            {
                // Messages that are not status notifications skip the block below and return true,
                // meaning they are forwarded.
                if (IsStatusNotification(message, AppStatus.Any))
                {
                    var notification = JObject.Parse(message)["app"];
                    AppState currentStatus = AppState.GetState(notification);
                    string itemId = notification["id"]?.ToString();

                    if (currentStatus != null)
                    {
                        // A Pending status stores null for the item before the lookup below runs.
                        if (IsStatusNotification(message, AppStatus.Pending))
                        {
                            forwardingStatus.Add(itemId, null);
                        }

                        AppState filteredStatus = forwardingStatus.Get(itemId);
                        // A change of status string is always forwarded, and it becomes the new
                        // baseline for that item.
                        if (filteredStatus != null && filteredStatus.lastReceivedStatus != currentStatus.lastReceivedStatus)
                        {
                            forwardingStatus.Add(itemId, currentStatus);
                        }
                        else
                        {
                            // With the same status, only "downloading" can pass, and only when
                            // progress has crossed the next filterIncrement step. Error
                            // notifications, or items with no stored state, are stored and
                            // forwarded as well.
                            bool isProgressNotification = filteredStatus != null && currentStatus.lastReceivedStatus == "downloading" && 
                                ForwardDownloadingMessage(filteredStatus.progress, currentStatus.progress, filterIncrement);
                            if (filteredStatus == null || isProgressNotification || IsStatusNotification(message, AppStatus.Error))
                            {
                                forwardingStatus.Add(itemId, currentStatus);
                            }
                            else if (!isProgressNotification)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // After an exception, control falls through to return true, so the message is
                // forwarded.
                OnError?.Invoke(e.Message);
            }
            return true;
        }

        /// <summary>
        /// This rounds previousProgress to its step boundary and forwards once currentProgress is a
        /// full increment beyond it. Example: previous 23 and increment 10 give a boundary of 20,
        /// so 30 passes and 29 does not.
        /// </summary>
        internal static bool ForwardDownloadingMessage(int previousProgress, int currentProgress, int filterIncrement)
        {
            if (filterIncrement == 0)
            {
                // With no increment, only a progress equal to AppProgress.NotSet is forwarded.
                return currentProgress == (int)AppProgress.NotSet;
            }
            if (previousProgress >= 0)
            {
                return currentProgress - (previousProgress - previousProgress % filterIncrement) >= filterIncrement;
            }
            else
            {
                // C# % keeps the sign of the dividend. With previous -1 and increment 10, -1 % 10
                // is -1, so the boundary is -1 - 9 = -10, and any current of 0 or more passes.
                return currentProgress - (previousProgress - (filterIncrement + previousProgress % filterIncrement)) >= filterIncrement;
            }
        }

        public static bool IsResponseToQueryForStatusOfEachItemInQueue(string message)
        {
            bool returnValue = false;
            try
            {
                dynamic serializedObject = JsonConvert.DeserializeObject(message);
                // Only type "data" carrying an "apps" member counts; its contents are not checked
                // here.
                if (serializedObject.type != null && serializedObject.type == "data" && serializedObject.apps != null)
                {
                    returnValue = true;
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke("Problem while checking the status of each item in the queue. " + ex.Message);
            }
            return returnValue;
        }

        public static ValueSet CreateBaseMessage()
        {
            ValueSet message = new ValueSet();
            message.Add("type", "req");
            // Each base message gets a fresh Guid as its id.
            message.Add("id", Guid.NewGuid());
            // The value stays empty until a Create*Message method overwrites it, and those methods
            // only overwrite it when this key exists.
            message.Add("funcName", string.Empty);
            message.Add("backgroundTaskName", "HPWelcome.AgentAppService");
            message.Add("parentProcessHandle", "$PARENT_PROCESS_HANDLE");
            message.Add("packageFamilyName", "<PACKAGE_FAMILY_NAME>");

            return message;
        }

        /// <summary>
        /// Call this on a message from CreateBaseMessage; a second call on the same ValueSet fails
        /// on duplicate keys.
        /// </summary>
        public static void CreateHandshakeMessage(ref ValueSet message, string cycle, string environment)
        {
            message.Add("appVendorToken", "<APP_VENDOR_TOKEN>");
            message.Add("uwpAppVersion", string.Empty);
            message.Add("cycle", cycle);
            message.Add("environment", environment);

            if (message != null && message.ContainsKey("funcName"))
            {
                message["funcName"] = "handshake";
            }
        }

        public static void CreateSimpleMessage(ref ValueSet message, string messageType)
        {
            if (message != null && message.ContainsKey("funcName"))
            {
                message["funcName"] = messageType;
            }
        }

        /// <summary>
        /// Unlike the other predicates, this swallows parse errors without raising OnError.
        /// </summary>
        public static bool IsEorMessage(string message)
        {
            bool returnValue = false;
            try
            {
                var type = JObject.Parse(message)["type"];
                if (type?.ToString() == "eor")
                {
                    returnValue = true;
                }
            }
            catch
            {
            }
            return returnValue;
        }

        /// <summary>
        /// The message is forwarded unless some filter matches it, and the first match stops the
        /// scan. An empty filter array, or filterSettings that is not valid JSON, both lead to
        /// forwarding.
        /// </summary>
        public static bool ForwardMessageToUWP(string message, string filterSettings, bool isUwpRunning)
        {
            bool forward = true;
            try
            {
                var filters = JArray.Parse(filterSettings);

                foreach (var filter in filters)
                {
                    if (MatchesFilter(message, filter, isUwpRunning))
                    {
                        forward = false;
                        break;
                    }
                }
            }
            catch 
            {
                forward = true;
            }
            return forward;
        }


        internal static bool MatchesFilter(string message, JToken filter, bool isUwpRunning)
        {
            var filterSettings = new FilterSettings(filter);
            // A filter applies only when the UWP app is not running, or when that filter also
            // applies while it runs. The switch then adds the message-type test on top.
            bool doMatch = !isUwpRunning || filterSettings.filterWhenUwpRunning;

            switch (filterSettings.type)
            {
                case "eor":
                    doMatch &= IsEorMessage(message);
                    break;
                case "notification":
                    doMatch &= IsStatusNotification(message, filterSettings.status);
                    break;
                case "status_of_items_in_queue":
                    doMatch &= IsResponseToQueryForStatusOfEachItemInQueue(message);
                    break;
                // An unrecognised filter type never matches, so it never blocks a message.
                default:
                    doMatch = false;
                    break;
            }

            return doMatch;
        }

        public delegate void LogInfo(string message);
    }
}
