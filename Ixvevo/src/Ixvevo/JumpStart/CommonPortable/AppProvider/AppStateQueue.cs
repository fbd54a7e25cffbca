/*
 * Keeps the latest install status reported for each app id and parses JSON filters that select
 * statuses. AppState.GetState turns a JSON status token into an AppState, and
 * AppStateQueue.Instance is one shared dictionary of the newest AppState per app id. On Add, the
 * state being replaced becomes the new state's lastForwardedState, so callers can compare the new
 * state with the previous one. FilterSettings folds a JSON filter into a type string, an AppStatus
 * bit mask and a flag.
 */
using System.Collections.Generic;

namespace Ixvevo.JumpStart.CommonPortable.AppProvider
{    
    public class AppState
    {
        public string lastReceivedStatus;
        public int progress;
        public AppState lastForwardedState;

        public AppState(string _lastReceivedStatus, int _progress, AppState _lastForwardedState)
        {
            lastReceivedStatus = _lastReceivedStatus;
            progress = _progress;
            lastForwardedState = _lastForwardedState;
        }

        /// <summary>
        /// A null token gives null. A missing "status" gives a null status string. A missing or
        /// non-integer "progress" leaves progress at NotSet (-1), because the conversion error is
        /// swallowed. The back link starts as null and is set only by AppStateQueue.Add.
        /// </summary>
        public static AppState GetState(Newtonsoft.Json.Linq.JToken appStatus)
        {
            if (null == appStatus)
            {
                return null;
            }

            string status = appStatus["status"]?.ToString();
            int progress = (int)AppProgress.NotSet;
            try
            {
                if (null != appStatus["progress"])
                {
                    progress = appStatus["progress"].ToObject<int>();
                }
            }
            catch { }

            return (new AppState(status, progress, null));
        }
    };
    
    /// <summary>
    /// These are bit flags so several statuses can be combined: Any is 1|2|4|8|16|32 = 63,
    /// AllComplete is 1|2|32 = 35, and Error has the same value as InstallFailed (2).
    /// </summary>
    public enum AppStatus
    {
        Invalid = 0,
        InstallComplete = 1,
        InstallFailed = 2,
        Downloading = 4,
        Installing = 8,
        Pending = 16,
        InstallStoppedIntentionally = 32,
        Any = Downloading | Installing | InstallComplete | InstallFailed | Pending | InstallStoppedIntentionally,
        AllComplete = InstallComplete | InstallFailed | InstallStoppedIntentionally,
        Error = InstallFailed
    };
        
    public enum AppProgress
    {
        NotSet = -1
    };

    public enum AppsQueue
    {
        WorkDone,
        WorkPending,
        ErrorWhileParsing,
        MessageNotValid
    }

    public class AppStateQueue
    {
        /// <summary>
        /// While this is false, ManageStateChain cuts the replaced state's own back link, so a
        /// stored state points back at most one step.
        /// </summary>
        static bool MaintainStateChain = false;
        static AppStateQueue _instance = null;
        static object lockObject = new object();
        Dictionary<string, AppState> queue;

        private AppStateQueue()
        {
            queue = new Dictionary<string, AppState>();
        }

        /// <summary>
        /// Add new state for the given appId to the queue. If there's already a status in the queue, it will be saved as the lastforwardedstatus of the new status.
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="state"></param>
        public void Add(string appId, AppState state)
        {
            // A null appId is ignored. For example, adding A, B and C in turn leaves C pointing to
            // B, while B's link to A is cleared. A null state still overwrites the entry rather
            // than removing the key, so Get then returns null for that id.
            if (appId != null)
            {
                if (queue.ContainsKey(appId))
                {
                    ManageStateChain(queue[appId]);
                    if (state != null)
                    {
                        state.lastForwardedState = queue[appId];
                    }
                }
                queue[appId] = state;
            }
        }

        /// <summary>
        /// Get the status for the given appId. Returns null in case the status isn't found.
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public AppState Get(string appId)
        {
            if (null != appId)
            {
                if (queue.ContainsKey(appId))
                {
                    return queue[appId];
                }
            }
            return (null);
        }

        /// <summary>
        /// Remove the last state corresponding to the given AppId. If the appId is not found, does nothing.
        /// </summary>
        /// <paramref name="appId"/>
        /// <returns></returns>
        public bool Remove(string appId)
        {
            try
            {
                // Dictionary.Remove throws on a null key, and the catch turns that into false.
                return (queue.Remove(appId));
            }
            catch { }
            return false;
        }

        public static AppStateQueue Instance
        {
            get
            {
                // The lock makes concurrent first calls create only one instance. The queue
                // methods themselves take no lock.
                lock (lockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new AppStateQueue();
                    }
                    return _instance;
                }
            }
        }
        
        public void Clear()
        {
            queue.Clear();
        }

        private void ManageStateChain(AppState state)
        {
            if(!MaintainStateChain)
            {
                if (state != null)
                {
                    state.lastForwardedState = null;
                }
            }
        }
    }

    public class FilterSettings
    {
        public string type;
        public AppStatus status = AppStatus.Invalid;
        public bool filterWhenUwpRunning;

        /// <summary>
        /// Reading "filterWhenUwpRunning" from a null filter, a missing key or a non-boolean value
        /// throws, and each of these ends up as false.
        /// </summary>
        public FilterSettings(Newtonsoft.Json.Linq.JToken filter)
        {
            type = filter?["type"]?.ToString();
            status = ParseStatus(filter?["status"]);
            try
            {
                filterWhenUwpRunning = filter["filterWhenUwpRunning"].ToObject<bool>();
            }
            catch
            {
                filterWhenUwpRunning = false;
            }
        }

        /// <summary>
        /// The string "*" selects Any. An array ORs the flag of each name found in
        /// AppProviderConsts.appStatus; for example, names mapping to 1 and 2 give 3. Any
        /// non-string or unknown item makes the whole result Invalid. An empty array, or any other
        /// token type, also stays Invalid.
        /// </summary>
        private AppStatus ParseStatus(Newtonsoft.Json.Linq.JToken jStatus)
        {
            AppStatus FilterStatus = AppStatus.Invalid;
            if (jStatus != null)
            {
                if ((Newtonsoft.Json.Linq.JTokenType.String == jStatus.Type) && ("*" == jStatus.ToString()))
                {
                    FilterStatus = AppStatus.Any;
                }
                else if (Newtonsoft.Json.Linq.JTokenType.Array == jStatus.Type)
                {
                    foreach (var item in jStatus)
                    {
                        AppStatus itemStatus = AppStatus.Invalid;
                        if ((null != item) && (Newtonsoft.Json.Linq.JTokenType.String == item.Type) && (AppProviderConsts.appStatus.TryGetValue(item.ToString(), out itemStatus)))
                        {
                            FilterStatus |= itemStatus;
                        }
                        else
                        {
                            FilterStatus = AppStatus.Invalid;
                            break;
                        }
                    }
                }
            }
            return FilterStatus;
        }
    }
}
