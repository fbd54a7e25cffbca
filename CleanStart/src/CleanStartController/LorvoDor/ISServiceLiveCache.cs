/*
 * Keeps one process-wide cached copy of a serviceLive response and decides whether an incoming
 * JSON message is a serviceLive request. The check parses the message on its own and shares no
 * state with the cache. The cache is a single string, read and written under one lock, and each
 * new value replaces the last.
 */
using System;
using static Ixvevo.Bridge.Log.CleanStartEventSource;
using Newtonsoft.Json;

namespace CleanStartController.LorvoDor
{
    public class ISServiceLiveCache
    {
        /// <summary>
        /// Verifies if the received message is a response to serviceLive
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool IsResponseToServiceLive(string message)
        {
            bool ret = false;
            try
            {
                // Any failure here or below lands in the catch and yields false: null input,
                // invalid JSON, or a missing funcName.
                dynamic jObject = JsonConvert.DeserializeObject(message);
                // The type value must equal "req" exactly, with case kept, while funcName is
                // lowercased first, so "ServiceLive" also matches.
                if (jObject.type != null &&
                    !string.IsNullOrEmpty(jObject.type.ToString()) &&
                    jObject.type.ToString() == "req" &&
                    !string.IsNullOrEmpty(jObject.funcName.ToString()) &&
                    jObject.funcName.ToString().ToLower() == "servicelive")
                {
                    ret = true;
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Problem Checking whether response is IsServiceLive. {e.Message}");

            }
            return ret;
        }

        /// <summary>
        ///  serviceLiveResponse getter
        /// </summary>
        /// <returns></returns>
        public static string GetCachedServiceLiveResponse()
        {
            string result = string.Empty;

            // When nothing has been cached, or null was stored, this returns an empty string, so
            // callers never receive null.
            if (!string.IsNullOrEmpty(_serviceLiveResponse))
            {
                result = _serviceLiveResponse;
            }
            return result;
        }

        /// <summary>
        ///  serviceLiveResponse setter
        /// </summary>
        /// <returns></returns>
        public static void CacheServiceLiveResponse(string serviceLiveResponse)
        {
            // Save the Service Live Response
            _serviceLiveResponse = serviceLiveResponse;
        }

        /// <summary>
        /// Container for the ServiceLiveResponse
        /// </summary>
        private static string _serviceLiveResponse
        {
            get
            {
                // Both the getter and the setter take the same lock.
                lock (_responseLock) return _serviceLiveResponseUnsafe;
            }
            set
            {
                lock (_responseLock) _serviceLiveResponseUnsafe = value;
            }
        }

        static string _serviceLiveResponseUnsafe;
        static object _responseLock = new object();

        /// <summary>
        /// The constructor is private and every member is static, so the class is used without
        /// instances.
        /// </summary>
        private ISServiceLiveCache()
        {

        }
    }
}
