using Ixvevo.Bridge.Log;
using Ixvevo.Bridge.Message;
using Newtonsoft.Json;
using System;

namespace Ixvevo.Bridge
{
    #region Classes
    /// <summary>
    /// Provides methods to serialize and deserialize a message
    /// </summary>
    internal sealed class MessageUtility
    {
        /// <summary>
        /// Deserializes a message comming over a named pipe from the BridgeConnector.
        /// </summary>
        /// <param name="messageAsString">The message received from a child exe.</param>
        /// <returns>Returns a Communication Message instance</returns>
        public static HPBridgeResponseMessage DeserializeMessage(string messageAsString)
        {
            HPBridgeResponseMessage responseBridgeMessage = null;

            try
            {
                // From the string message build the in memory message structure
                responseBridgeMessage = JsonConvert.DeserializeObject<HPBridgeResponseMessage>(messageAsString);

                // Null-conditional checks let a null result through, so a missing field or "null"
                // input is not rejected here. Only an explicitly empty string in one of these
                // fields rejects the message.
                if (responseBridgeMessage?.ParentProcess == string.Empty || responseBridgeMessage?.PackageFamilyName == string.Empty || responseBridgeMessage?.AppServiceName == string.Empty)
                {
                    // Cleared before throwing so the catch below returns null. Callers get null
                    // both for a rejected message and for JSON that fails to parse.
                    responseBridgeMessage = null;
                    throw new System.ArgumentException("ParentProcess, TransactionId, PackageFamilyNameand AppServiceName must be specified");
                }
            }
            catch (System.Exception ex)
            {
                BridgeEventSource.Log.Error("Error while deserealizing the message received from the Bridge Windows Service. " + ex.Message);
            }

            return responseBridgeMessage;
        }
    }
    #endregion
}
