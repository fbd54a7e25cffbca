#region using directives

using Ixvevo.Bridge.Log;
using Newtonsoft.Json;
using System;
using System.Threading;

#endregion

namespace CleanStartController.LorvoDor
{
    /// <summary>
    /// Static-only cache with a private constructor. The id and the response each have their own
    /// lock, so a caller can read a new id alongside an older response; the pair is never updated
    /// as one unit.
    /// </summary>
    public class ISStatusOfItemInQueCache
    {
        #region Response
        /// <summary>
        /// Lock for synchronizing access to the reponse.
        /// </summary>
        private static object _responseLock = new object();
        /// <summary>
        /// Status of item in que response.
        /// </summary>
        private static string _statusOfItemInQueResponseUnsafe;
        private static Timer _isAgentForceShutdown = null;
        /// <summary>
        /// Property for Caching the status of item in que response
        /// </summary>
        private static string _statusOfItemInQueResponse
        {
            get
            {
                // Locking here ensures a reader on another thread sees the latest reference
                // written by the setter.
                lock (_responseLock)
                {
                    return _statusOfItemInQueResponseUnsafe;
                }
            }

            set
            {
                lock (_responseLock)
                {
                    _statusOfItemInQueResponseUnsafe = value;
                }
            }
        }

        #endregion


        #region _statusOfItemInQueId
        /// <summary>
        /// Lock for synchronizing access to the status of item in que id.
        /// </summary>
        private static object _statusOfItemInQueIdLock = new object();

        /// <summary>
        /// Id of the status of item in que request.
        /// </summary>
        private static string _statusOfItemInQueIdUnsafe;
        /// <summary>
        ///  Property for Caching the status of item in que id.
        /// </summary>
        private static string _statusOfItemInQueId
        {
            get
            {
                // Read and written under a lock separate from the response lock, so the id can
                // change while the response is being read.
                lock (_statusOfItemInQueIdLock)
                {
                    return _statusOfItemInQueIdUnsafe;
                }
            }

            set
            {
                lock (_statusOfItemInQueIdLock)
                {
                    _statusOfItemInQueIdUnsafe = value;
                }
            }
        }

        #endregion


        #region ctor

        /// <summary>
        /// Private constructor for the <see cref="ISStatusOfItemInQueCache"/> class.
        /// </summary>
        private ISStatusOfItemInQueCache()
        {


        }


        #endregion

        #region Public Methods

        /// <summary>
        /// Determine if this message is an error type response from LorvoDor.
        /// </summary>
        /// <param name="message">
        /// Message to check.
        /// </param>
        /// <returns>
        /// True if this is an error, false otherwise.
        /// </returns>
        public static bool IsErrorMessage(string message)
        {
            // Default to NOT an Error
            bool isErrorMessage = false;

            // Any message that is not valid JSON, or that lacks an "id" member (ToString() on the
            // missing value throws), ends in the catch. It is logged and returns false, so callers
            // never see an exception from this check.
            try
            {
                // Get the message into a class
                dynamic response = JsonConvert.DeserializeObject(message);
                {
                    // Check for a data response that carries an error for our id
                    if ((response.type != null)
                        && (response.type == "data")
                        && (response.error != null)
                        && !string.IsNullOrEmpty(response.id.ToString())
                        && (response.id.ToString() == _statusOfItemInQueId))
                    {
                        // Set the response flag to indicate that response is an error
                        isErrorMessage = true;
                    }  
                }
            }
            catch (Exception e)
            {
                // Logged only. The method still returns false, so a message that fails to parse is
                // never reported as an error.
                BridgeEventSource.Log.CommandErrorFunctionName(e.Message, "IsErrorMessage");
            }

            // Send back error  determination
            return isErrorMessage;
        }

        /// <summary>
        /// Cache the status of item in que id.
        /// </summary>
        /// <param name="statusOfItemInQueId"></param>
        public static void CacheStatusOfItemInQueId(string statusOfItemInQueId)
        {
            // Replacing the id means replies and errors carrying the previous id stop matching.
            // Until an id is cached, the cached value is null and no non-empty message id can
            // match.
            _statusOfItemInQueId = statusOfItemInQueId;
        }

        /// <summary>
        /// Is this the response to a status of items in que request?
        /// </summary>
        /// <param name="message">
        /// Message to check.
        /// </param>
        /// <returns>
        /// True if this is the response, false etherwise.
        /// </returns>
        public static bool IsResponseToStatusOfItemInQue(string message)
        {
            // Default to NOT a response to an Items in Que request
            bool isResponseToStatusOfItemInQue = false;

            try
            {

                // Check whether this is a data response for our Id
                dynamic response = JsonConvert.DeserializeObject(message);
                {
                    // Here the type is read through ToString(), so a message with no "type" member
                    // throws, lands in the catch below and gives false. IsErrorMessage instead
                    // tests for null first.
                    if ((!String.IsNullOrEmpty(response.type.ToString()))
                          && (response.type.ToString() == "data")
                          && !string.IsNullOrEmpty(response.id.ToString())
                          && (response.id.ToString() == _statusOfItemInQueId))
                    {
                        // We got an id and a response and it's for us
                        isResponseToStatusOfItemInQue = true;
                    }

                }
            }
            catch (Exception e)
            {
                // Failures are logged as a warning and the method falls back to false, so the
                // message is treated as not being the reply.
                CleanStartEventSource.Log.Warn(string.Format("Problem Checking whether response is status of item in Queue. {0}", e.Message));
   
            }

            // Send back result
            return isResponseToStatusOfItemInQue;
        }

        /// <summary>
        /// Get the cached response for the status of item in queue request.
        /// </summary>
        /// <returns>
        /// The cached responsae, string.Empty of no cached response.
        /// </returns>
        public static string GetCachedStatusOfItemInQueResponse()
        {
            // Default to an empty return response
            string response = string.Empty;

            // Do we have a cached response?
            if (!string.IsNullOrEmpty(_statusOfItemInQueResponse))
            {
                // We have a good response, send it back
                response = _statusOfItemInQueResponse;
            }

            // Send back response or empty string
            return response;
        }

        /// <summary>
        /// Cache the given statusOfItemInQueResponse.
        /// </summary>
        /// <param name="statusOfItemInQueResponse">
        /// Response to the status of item in que request.
        /// </param>
        public static void CachestatusOfItemInQueResponse(string statusOfItemInQueResponse)
        {
            // Stored as given. A null or empty value reads back as string.Empty from
            // GetCachedStatusOfItemInQueResponse.
            _statusOfItemInQueResponse = statusOfItemInQueResponse;
        }

        #endregion


    }
}
