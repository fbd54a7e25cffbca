/*
 * Keeps process-wide handshake state in static fields: the id of the handshake in flight, its
 * response, and a TaskCompletionSource that lets readers wait for a response not yet stored.
 * CacheHandShakeId is expected to run first and creates that source; CacheHandshakeResponse stores
 * the response and completes the source; GetCachedHandshakeResponse returns the stored response or
 * awaits the source. IsResponseToHandshake matches incoming JSON messages against the stored id.
 * SignalHandshakeComplete sets a named system-wide event so a waiting process can continue. Each
 * field is reached through a private property that holds that field's own lock for one read or one
 * write.
 */
using Ixvevo.Bridge.Log;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CleanStartController.LorvoDor
{
    public class ISHandshakeCache
    {
        /// <summary>
        /// The Global\ prefix puts the event in the global kernel namespace, visible across
        /// sessions; this class only opens it and never creates it.
        /// </summary>
        private const string HandshakeCompleteEventName = @"Global\HPJS_OTT_HANDSHAKE_COMPLETE";
        private static Object _handshakeOperationLock = new object();
        private static Object _handshakeResponseLock = new object();
        private static Object _handshakeIdLock = new object();
        private static Object syncRoot = new object();
        private static volatile ISHandshakeCache instance;
        private static TaskCompletionSource<string> _handshakeOperationCompletionSourceUnsafe;
        private static string _handshakeResponseUnsafe;
        private static string _handshakeIdUnsafe;

        private static TaskCompletionSource<string> _handshakeOperationCompletionSource
        {
            get
            {
                lock (_handshakeOperationLock)
                {
                    return _handshakeOperationCompletionSourceUnsafe;
                }
            }
            set
            {
                lock (_handshakeOperationLock)
                {
                    _handshakeOperationCompletionSourceUnsafe = value;
                }
            }
        }

        private static string _handshakeResponse
        {
            get
            {
                lock (_handshakeResponseLock)
                {
                    return _handshakeResponseUnsafe;
                }
            }
            set
            {
                lock (_handshakeResponseLock)
                {
                    _handshakeResponseUnsafe = value;
                }
            }
        }

        private static string _handshakeId
        {
            get
            {
                lock (_handshakeIdLock)
                {
                    return _handshakeIdUnsafe;
                }
            }
            set
            {
                lock (_handshakeIdLock)
                {
                    _handshakeIdUnsafe = value;
                }
            }
        }

        ISHandshakeCache()
        {

        }
        /// <summary>
        /// Double-checked lazy creation; volatile on instance lets the unlocked null check see a
        /// fully constructed object. The instance carries no state, since every member holding data
        /// is static.
        /// </summary>
        public static ISHandshakeCache Instance
        {
            get
            {
                if (null == instance)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new ISHandshakeCache();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// True only when the message parses to JSON whose id equals the stored handshake id and
        /// whose type is "data". With stored id "42", {"id":"42","type":"data"} gives true, while
        /// type "error" gives false. Unparsable JSON or a missing id or type throws; this is logged
        /// as a warning and yields false.
        /// </summary>
        public static bool IsResponseToHandshake(string message)
        {
            bool isHandshake = false;
            try
            {
                dynamic jsonResponse = JsonConvert.DeserializeObject(message);
                if (!string.IsNullOrEmpty(jsonResponse.id.ToString()) && (jsonResponse.id.ToString() == _handshakeId) && !string.IsNullOrEmpty(jsonResponse.type.ToString()) && (jsonResponse.type.ToString() == "data"))
                {
                    isHandshake = true;
                }
            }
            catch (Exception ex)
            {
                CleanStartEventSource.Log.Warn(string.Format("Problem Checking whether response is handshake. {0}", ex.Message));
            }

            return isHandshake;
        }
        /// <summary>
        /// Prefers the stored response and returns it without waiting. If there is none, it awaits
        /// the pending source until CacheHandshakeResponse completes it. With neither present, it
        /// returns an empty string at once.
        /// </summary>
        public static async Task<string> GetCachedHandshakeResponse()
        {
            string cachedHandshakeResult = string.Empty;
            if (!string.IsNullOrEmpty(_handshakeResponse))
            {
                cachedHandshakeResult = _handshakeResponse;
            }
            else if (_handshakeOperationCompletionSource != null)
            {
                cachedHandshakeResult = await _handshakeOperationCompletionSource.Task;
                // CacheHandshakeResponse stores the response before completing the source, so
                // later callers find a non-empty result in the first branch.
                _handshakeOperationCompletionSource = null;
            }
            return cachedHandshakeResult;
        }

        /// <summary>
        /// Storing before signalling means code resumed by TrySetResult already sees the stored
        /// value. Once the source is complete, TrySetResult does nothing, but the stored response
        /// is still overwritten.
        /// </summary>
        public static void CacheHandshakeResponse(string handshakeResponse)
        {
            _handshakeResponse = handshakeResponse;
            _handshakeOperationCompletionSource?.TrySetResult(handshakeResponse);
        }

        public static void CacheHandShakeId(string handshakeId)
        {
            _handshakeId = handshakeId;
            // A cached id means a handshake is in flight: callers arriving before its response
            // wait for it, and a source they still wait on is kept. An emptied id leaves nothing
            // to wait for.
            if (string.IsNullOrEmpty(handshakeId))
            {
                _handshakeOperationCompletionSource = null;
            }
            else if (_handshakeOperationCompletionSource == null || _handshakeOperationCompletionSource.Task.IsCompleted)
            {
                // A completed source is replaced so that waiters on the new handshake do not get
                // the previous response at once.
                _handshakeOperationCompletionSource = new TaskCompletionSource<string>();
            }
        }

        /// <summary>
        /// Sets the event only if another component has already created it. Dispose closes only
        /// this handle, and the event lives on while others hold it. Errors such as denied access
        /// are logged and not rethrown.
        /// </summary>
        public static void SignalHandshakeComplete()
        {
            try
            {
                EventWaitHandle handshakeCompleteEvent = null;
                if (EventWaitHandle.TryOpenExisting(HandshakeCompleteEventName, out handshakeCompleteEvent))
                {
                    handshakeCompleteEvent.Set();
                    handshakeCompleteEvent.Dispose();
                    Ixvevo.Bridge.Log.BridgeEventSource.Log.Info(string.Format("{0} signaled", HandshakeCompleteEventName));
                }
                else
                {
                    Ixvevo.Bridge.Log.BridgeEventSource.Log.Info(string.Format("{0} does not exist.", HandshakeCompleteEventName));
                }
            }
            catch (Exception ex)
            {
                Ixvevo.Bridge.Log.BridgeEventSource.Log.Warn(string.Format("Error Opening handShakeCompleteEvent. {0}", ex.Message));
            }
        }
    }
}
