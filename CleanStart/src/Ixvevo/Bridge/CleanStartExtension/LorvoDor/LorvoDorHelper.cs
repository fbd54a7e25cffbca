namespace Ixvevo.Bridge.CleanStartExtension.LorvoDor
{
    using Ixvevo.Bridge.Log;
    using Ixvevo.JumpStart.CommonPortable.AppProvider;
    using Microsoft.Win32;
    using NativeInterop;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Windows.Foundation.Collections;

    /// <summary>
    /// Helper class for the lorvodor.
    /// </summary>
    public sealed partial class LorvoDorHelper
    {
        #region cosntants
        /// <summary>
        /// Path to the application executable.
        /// </summary>
        public const string Path = "%programfiles(x86)%\\HP\\HP JumpStart Apps\\Hpjumpstartapps.exe";

        /// <summary>
        /// Arguments that need to be passed to the application executable.
        /// </summary>
        public const string Args = "\"{WORKSPACE}\" otthandle:{PIPE_HANDLE} otthandle2:{PIPE_HANDLE2} bhandle:{BRIDGE_HANDLE}";

        /// <summary>
        /// Json message field name funcName.
        /// </summary>
        internal const string MessageFieldFuncName = "funcName";

        /// <summary>
        /// Json message field name id.
        /// </summary>
        internal const string MessageFieldId = "id";

        /// <summary>
        /// Json message field name type.
        /// </summary>
        internal const string MessageFieldType = "type";

        /// <summary>
        /// Json message field name apps.
        /// </summary>
        internal const string MessageFieldApps = "apps";

        /// <summary>
        /// Json message field name parentProcessHandle.
        /// </summary>
        internal const string MessageFieldParentProcessHandle = "parentProcessHandle";

        /// <summary>
        /// The app vendor token field, it need to be removed from the cached message.
        /// </summary>
        internal const string MessageAppVendorToken = "appVendorToken";

        /// <summary>
        /// The uwp app version field, it need to be removed from the cached message.
        /// </summary>
        internal const string MessageUwpVersion = "uwpAppVersion";

        /// <summary>
        /// The cycle field, it need to be removed from the cached message.
        /// </summary>
        internal const string MessageCycle = "cycle";

        /// <summary>
        /// HandShake command.
        /// </summary>
        internal const string CommandHandshake = "handshake";

        /// <summary>
        /// Shutdown command.
        /// </summary>
        internal const string CommandShutdown = "shutdown";

        /// <summary>
        /// Status of items in the queue command.
        /// </summary>
        internal const string CommandStatusOfQueue = "statusOfItemsInTheQueue";

        /// <summary>
        /// Static marker of successful installation.
        /// </summary>
        internal const string StatusInstallComplete = "install_complete";

        /// <summary>
        /// Static marker of failed installed.
        /// </summary>
        internal const string StatusInstallFailed = "install_failed";
        #endregion

        #region vars
        /// <summary>
        /// Cached template with message to use it with agent.
        /// </summary>
        internal static ValueSet TemplateCache;
        #endregion

        /// <summary>
        /// Get Bridge message to agent.
        /// When a certain messages are intercepted from agent, bridge sends new message to agent.
        /// </summary>
        /// <param name="responseMessageFromAgentToUwp">Original message that was sent to uwp.</param>
        /// <param name="agentSender">Agent sender object.</param>
        /// <returns>New message, of null, if no message should be send.</returns>
        public static string GetBridgeMessageToAgent(string responseMessageFromAgentToUwp, ChildProcess agentSender)
        {
            // Returns null in every case not matched below, including a finished whole queue while
            // the store app is still running, so the caller sends nothing to the agent.
            string result = null;

            // A completed or failed install notification triggers a status query for the whole
            // queue rather than a shutdown, because other queued items may still be pending.
            if (IsNotificationOfItemCompleted(responseMessageFromAgentToUwp))
            {
                //check for each item in the queue asking for the status.
                result = BuildMessage(ISMessage.ItemsStatus);
            }
            else if (IsResponseToQueryForStatusOfEachItemInQueue(responseMessageFromAgentToUwp) && AppProviderParser.IsWholeQueueComplete(responseMessageFromAgentToUwp) == AppsQueue.WorkDone)
            {
                // Shutdown is sent only when the queue response reports every item done and no
                // store app process exists in the agent's session; otherwise the agent is left
                // running.
                if (!isUwpApplicationRunning(agentSender))
                {
                    //leave agent, the installation is complete, and our app is not running.,
                    result = BuildMessage(ISMessage.ShutDown);
                }
            }

            return result;
        }

        /// <summary>
        /// It the message from agent is handshake message, from it,
        /// create a template message that will be used \in subsequent messages
        /// between bridge and agent.
        /// </summary>
        /// <param name="realResponseFromAgent">String with response from agent.</param>
        public static void SetMessageTemplateIfItsHandshakeMessage(string realResponseFromAgent)
        {
            // A null response is ignored, so the template stays unset until a real handshake
            // arrives.
            if (realResponseFromAgent != null)
            {
                // Only the first handshake is cached; later handshakes never replace the template
                // once it is set.
                if (TemplateCache == null)
                {
                    try
                    {
                        // Malformed JSON throws here and is logged as a warning; the template then
                        // stays null and BuildMessage keeps returning null.
                        ValueSet responseLooksLikeAmessageToUwp = JsonConvert.DeserializeObject<ValueSet>(realResponseFromAgent);
                        // The template is cached only when funcName equals the handshake command,
                        // so any other agent message leaves the cache untouched.
                        if (responseLooksLikeAmessageToUwp.ContainsKey(MessageFieldFuncName) &&
                            responseLooksLikeAmessageToUwp[MessageFieldFuncName].Equals(CommandHandshake))
                        {
                            // cache it, we need this response as a template for our own bridge to agent messages.
                            TemplateCache = responseLooksLikeAmessageToUwp;
                            CleanStartEventSource.Log.Info("Template message, to be used between bridge and UWP, cached.");
                            // The vendor token, app version and cycle fields are stripped so they
                            // are not echoed back in messages built from this template.
                            if (TemplateCache.ContainsKey(MessageAppVendorToken))
                            {
                                TemplateCache.Remove(MessageAppVendorToken);
                            }
                            if (TemplateCache.ContainsKey(MessageUwpVersion))
                            {
                                TemplateCache.Remove(MessageUwpVersion);
                            }
                            if (TemplateCache.ContainsKey(MessageCycle))
                            {
                                TemplateCache.Remove(MessageCycle);
                            }
                            // The parent process handle is replaced by a placeholder and only when
                            // the handshake already carries that field; a missing field is not
                            // added.
                            if (TemplateCache.ContainsKey(MessageFieldParentProcessHandle))
                            {
                                TemplateCache[MessageFieldParentProcessHandle] = "$PARENT_PROCESS_HANDLE";
                            }
                        }

                    }
                    catch (Exception excep)
                    {
                        CleanStartEventSource.Log.Warn("Deserializing realResponseFromAgent caused a problem. " + excep.Message);
                    }

                }
            }
        }

        /// <summary>
        /// Build Message from a template.
        /// </summary>
        /// <param name="message">Which kind of message to build.</param>
        /// <returns>Complete message.</returns>
        public static string BuildMessage(ISMessage message)
        {
            // Stays null when no handshake template has been cached, so callers get null rather
            // than a message.
            string result = null;

            // if we don't have template to work with, then no message should be built.
            if (TemplateCache != null)
            {
                // we are destroying the the template in use, but that is ok, since we don't need it anymore.
                TemplateCache[MessageFieldId] = Guid.NewGuid();

                // Only funcName and id change per message; every other field comes unchanged from
                // the cached handshake.
                switch (message)
                {
                    case ISMessage.ShutDown:
                        TemplateCache[MessageFieldFuncName] = CommandShutdown;
                        break;
                    case ISMessage.ItemsStatus:
                        TemplateCache[MessageFieldFuncName] = CommandStatusOfQueue;
                        break;
                }

                // The shared static template is mutated in place before serializing, so each call
                // overwrites the id and funcName left by the previous call.
                result = JsonConvert.SerializeObject(TemplateCache);
            }


            return result;
        }

        /// <summary>
        /// Check if our UWP app is still running
        /// </summary>
        /// <param name="agentSender">Agent object sender.</param>
        /// <returns>True, if the uWP app is still running, false otherwise.</returns>
        private static bool isUwpApplicationRunning(ChildProcess agentSender)
        {
            bool result = false;

            // With no agent sender the app is treated as not running, which lets a shutdown be
            // sent.
            if (agentSender != null)
            {
                // The check is limited to the agent's session, so a store app running in another
                // user's session does not block shutdown.
                int sessionId = agentSender.Process.SessionId;
                // A zero handle means no matching process was found in that session.
                if (NativeInterop.NativeMethods2.GetProcessHandle("HPJumpStart", sessionId) != IntPtr.Zero)
                {
                    result = true;
                }
            }

            return result;
        }


        /// <summary>
        /// Is message a agent function message for a message that sent that the last operation is complete.
        /// </summary>
        /// <param name="message">Message to check.</param>
        /// <returns></returns>
        private static bool IsNotificationOfItemCompleted(string message)
        {
            bool result = false;

            try
            {
                // Parsed dynamically so missing members read as null instead of throwing; invalid
                // JSON or a null message throws and is logged, giving false.
                dynamic memberContent = JsonConvert.DeserializeObject(message);
                // All of funcName "notification", type "req" and an app status of either install
                // complete or install failed must hold; any other status is not treated as a
                // finished item.
                if ((memberContent.funcName != null) &&
                    (memberContent.funcName == "notification") &&
                    (memberContent.type != null) &&
                    (memberContent.type == "req") &&
                    (memberContent.app != null) &&
                    ((memberContent.app.status == StatusInstallComplete) ||
                    (memberContent.app.status == StatusInstallFailed)))
                {
                    result = true;
                }

            }
            catch (Exception excep)
            {
                CleanStartEventSource.Log.Warn("Problem while checking the notification message from the agent. " + excep.Message);
            }

            return result;
        }

        /// <summary>
        /// Is message a response from agent checking for the status of item in the queue.
        /// </summary>
        /// <param name="message">Message to check.</param>
        /// <returns>True if the message is the response from the query of status, false if it is not.</returns>
        private static bool IsResponseToQueryForStatusOfEachItemInQueue(string message)
        {
            bool result = false;

            try
            {
                // Any non-JSON message throws here and is logged, so the result stays false.
                dynamic memberContent = JsonConvert.DeserializeObject(message);
                // A message counts as a queue status response when type is "data" and an apps
                // member is present; funcName is not checked.
                if ((memberContent.type != null) &&
                    (memberContent.type == "data") &&
                    (memberContent.apps != null))
                {
                    result = true;
                }

            }
            catch (Exception excep)
            {
                CleanStartEventSource.Log.Warn("Problem while checking the status of each item in the queue. " + excep.Message);
            }

            return result;
        }

        /// <summary>
        /// Message types.
        /// </summary>
        public enum ISMessage
        {
            /// <summary>
            /// A message used to shutdown the lorvodor agent.
            /// </summary>
            ShutDown,

            /// <summary>
            /// A message used to get the updated status of all the apps in the queue.
            /// </summary>
            ItemsStatus
        }

    }
}
