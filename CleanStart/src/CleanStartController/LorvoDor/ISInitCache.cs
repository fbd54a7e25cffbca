using Ixvevo.Bridge.Log;
using Newtonsoft.Json;
using System;

namespace CleanStartController.LorvoDor
{
    /// <summary>
    /// Static-only cache of the init request's id and the agent's response to it.
    /// </summary>
    public class ISInitCache
    {
        private static object _initIdLock = new object();
        private static object _responseLock = new object();
        private static string _initIdUnsafe;
        private static string _initResponseUnsafe;

        private static string _initId
        {
            get { lock (_initIdLock) return _initIdUnsafe; }
            set { lock (_initIdLock) _initIdUnsafe = value; }
        }

        private ISInitCache()
        {
        }

        /// <summary>
        /// True for a "data" message carrying the cached init id; a message that can't be read gives false.
        /// </summary>
        public static bool IsResponseToInit(string message)
        {
            bool isResponseToInit = false;
            try
            {
                dynamic response = JsonConvert.DeserializeObject(message);
                if ((!string.IsNullOrEmpty(response.type.ToString()))
                      && (response.type.ToString() == "data")
                      && !string.IsNullOrEmpty(response.id.ToString())
                      && (response.id.ToString() == _initId))
                {
                    isResponseToInit = true;
                }
            }
            catch (Exception e)
            {
                CleanStartEventSource.Log.Warn(string.Format("Problem Checking whether response is init. {0}", e.Message));
            }
            return isResponseToInit;
        }

        public static void CacheInitId(string initId)
        {
            _initId = initId;
        }

        public static void CacheInitResponse(string initResponse)
        {
            lock (_responseLock) _initResponseUnsafe = initResponse;
        }
    }
}
