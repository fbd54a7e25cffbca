/*
 * Turns each message the agent sends to the UWP side into the bridge's reply, or null when no
 * reply is due, and builds those replies as serialized ValueSets. GetBridgeMessageToAgent works
 * out what kind of agent message it has, stores request ids and responses in the static caches so
 * later replies can be matched, and calls BuildMessage for the outgoing text. A handshake reply
 * leads to an Init request only when the agent's version meets a minimum read from the registry. A
 * finished queue or an error leads to a shutdown request and cleared caches, but only when the UWP
 * app process is not running. The other methods read and write values under the JumpStart registry
 * key: auto-launch flags, environment, discovery and the agent's minimum version.
 */
using System;
using Newtonsoft.Json;
using Microsoft.Win32;
using NativeInterop;
using CleanStartController.LorvoDor;
using Windows.Foundation.Collections;
using Ixvevo.Bridge.Log;
using Ixvevo.JumpStart.CommonPortable.AppProvider;
using Ixvevo.JumpStart.Portable;

namespace Ixvevo.JumpStart.Bridge
{
    /// <summary>
    /// The class declares no fields, so the only state these methods share is held in the IS*Cache
    /// classes they call.
    /// </summary>
    public sealed class AppProviderHelper
    {

        /// <summary>
        /// The branches are tested in order and only the first match runs. The result is null when
        /// nothing matches or when a branch only caches. A null agentSender means the UWP app is
        /// treated as not running.
        /// </summary>
        public static string GetBridgeMessageToAgent(string responseMessageFromAgentToUwp, ChildProcess agentSender)
        {
            string messageToAgent = null;

            if (AppProviderParser.IsNotificationOfItemCompleted(responseMessageFromAgentToUwp))
            {
                // An item-completed notification is answered with a query for the status of every
                // item in the queue; its id is cached so the agent's reply, or error, can be matched.
                messageToAgent = BuildMessage(AppProviderConsts.ISMessage.QueryStatusOfItemWasPlacedInQueue);

                // BuildMessage returns only text, so the new message's id is recovered by parsing
                // that JSON again.
                dynamic statusQuery = JsonConvert.DeserializeObject(messageToAgent);
                ISStatusOfItemInQueCache.CacheStatusOfItemInQueId(statusQuery["id"].ToString());
            }
            else if (AppProviderParser.IsResponseToQueryForStatusOfEachItemInQueue(responseMessageFromAgentToUwp)
                  || ISStatusOfItemInQueCache.IsResponseToStatusOfItemInQue(responseMessageFromAgentToUwp))
            {
                // If the queue is not WorkDone, the reply is not an error, or the app process is
                // found, nothing is sent and the agent keeps running.
                if ((AppProviderParser.IsWholeQueueComplete(responseMessageFromAgentToUwp) == AppsQueue.WorkDone || ISStatusOfItemInQueCache.IsErrorMessage(responseMessageFromAgentToUwp))
                    && !isUwpApplicationRunning(agentSender))
                {
                    messageToAgent = BuildMessage(AppProviderConsts.ISMessage.ShutdownAgent);

                    // Setting the cached handshake, service-live, init and queue-status values to
                    // empty strings keeps a later agent session from reusing them.
                    ISHandshakeCache.CacheHandshakeResponse("");
                    ISHandshakeCache.CacheHandShakeId("");
                    ISServiceLiveCache.CacheServiceLiveResponse("");
                    ISInitCache.CacheInitId("");
                    ISInitCache.CacheInitResponse("");
                    ISStatusOfItemInQueCache.CacheStatusOfItemInQueId("");

                }
            }
            else if (ISHandshakeCache.IsResponseToHandshake(responseMessageFromAgentToUwp))
            {
                // The raw response is cached before it is parsed, so it is kept even when it has
                // no agentVersion.
                ISHandshakeCache.CacheHandshakeResponse(responseMessageFromAgentToUwp);

                dynamic agentResponse = JsonConvert.DeserializeObject(responseMessageFromAgentToUwp);

                // A handshake without agentVersion gets no Init, but it is still signalled
                // complete below.
                if (agentResponse["agentVersion"] != null)
                {
                    // System.Version needs at least major.minor, so a one-part string such as "5"
                    // throws here.
                    Version currentAgentVersion = new Version(agentResponse["agentVersion"].ToString());
                    string agentMinVersionFromReg = GetAgentVersion();
                    // When the registry has no minimum version, the built-in default for the slim
                    // handshake is used instead.
                    Version minRequiredAgentVersion = new Version(agentMinVersionFromReg == null ? Shared.AgentConstants.AgentDefaultMinVersionForSlimHS : agentMinVersionFromReg);
                    BridgeEventSource.Log.Info(String.Format("Current agent version: {0}, Supported Agent Min Version: {1}.", currentAgentVersion, minRequiredAgentVersion));

                    // An equal version qualifies. For example, agent 2.3.1 against minimum 2.3
                    // compares greater, because the minimum's missing build part counts as lower,
                    // so Init is sent.
                    if (currentAgentVersion.CompareTo(minRequiredAgentVersion) >= 0)
                    {
                        BridgeEventSource.Log.Info("Invoking slimhandshake-Init");
                        messageToAgent = BuildMessage(AppProviderConsts.ISMessage.InitAgent);

                        dynamic agentMessage = JsonConvert.DeserializeObject(messageToAgent);
                        ISInitCache.CacheInitId(agentMessage["id"].ToString());
                    }
                    else
                    {
                        BridgeEventSource.Log.Info("Agent too old to support slimhandshake");
                    }
                }

                // This runs for every handshake response, including one from an agent too old for
                // Init.
                ISHandshakeCache.SignalHandshakeComplete();
            }
            else if (ISServiceLiveCache.IsResponseToServiceLive(responseMessageFromAgentToUwp))
            {
                ISServiceLiveCache.CacheServiceLiveResponse(responseMessageFromAgentToUwp);
            }
            else if (ISInitCache.IsResponseToInit(responseMessageFromAgentToUwp))
            {
                ISInitCache.CacheInitResponse(responseMessageFromAgentToUwp);
            }

            return messageToAgent;
        }

        public static string BuildMessage(AppProviderConsts.ISMessage message)
        {
            // The base message is filled in place through ref by whichever helper the switch
            // picks.
            ValueSet agentQueueMessage = AppProviderParser.CreateBaseMessage();

            // An ISMessage value with no case here leaves the base message as it is, and that is
            // still serialized and returned.
            switch (message)
            {
                case AppProviderConsts.ISMessage.ShutdownAgent:
                    AppProviderParser.CreateSimpleMessage(ref agentQueueMessage, AppProviderConsts.CommandShutdown);
                    break;
                case AppProviderConsts.ISMessage.QueryStatusOfItemWasPlacedInQueue:
                    AppProviderParser.CreateSimpleMessage(ref agentQueueMessage, AppProviderConsts.CommandStatusOfQueue);
                    break;
                case AppProviderConsts.ISMessage.SlimHandshakeComplete:
                    // The handshake message carries the release field from the system properties
                    // and the lower-cased environment.
                    AppProviderParser.CreateHandshakeMessage(ref agentQueueMessage, GetCycleCodeFromRegistry(), GetEnvironment());
                    break;
                case AppProviderConsts.ISMessage.InitAgent:
                    // Discovery is passed as the string "true" or "false", not as a bool.
                    AppProviderParser.CreateInitMessage(ref agentQueueMessage, GetDiscovery() ? "true" : "false", GetEnvironment());
                    break;

            }

            return JsonConvert.SerializeObject(agentQueueMessage);
        }

        public static bool HasAutoLaunchedAlready()
        {
            bool retVal = true; // default to true so that we don't trigger an incorrect app launch

            RegistryKey jsRegkey = Registry.LocalMachine.OpenSubKey(GeneralConstants.JumpStartRegistryKeyPath, false);

            if (jsRegkey != null)
            {
                object jsRegValue = jsRegkey.GetValue(GeneralConstants.WinRegistryBridgeAppAutoLaunched);

                if (jsRegValue != null)
                {
                    // Any stored value other than "0", such as 1 or 2, counts as already launched.
                    // A missing key or value keeps the default of true.
                    retVal = !jsRegValue.ToString().Equals("0");
                }
            }
            jsRegkey?.Dispose();
            return retVal;
        }

        public static bool ShouldAutoLaunch()
        {
            bool retVal = true; // default to true because this is the default behaviour of the app

            RegistryKey jsRegkey = Registry.LocalMachine.OpenSubKey(GeneralConstants.JumpStartRegistryKeyPath, false);

            if (jsRegkey != null)
            {
                object jsRegValue = jsRegkey.GetValue(GeneralConstants.WinRegistryBridgeAutoLaunchEnabled);

                if (jsRegValue != null)
                {
                    // Only "1" enables auto-launch, so "0" or any other text disables it. A
                    // missing key or value keeps the default of true.
                    retVal = jsRegValue.ToString().Equals("1");
                }
            }
            jsRegkey?.Dispose();
            return retVal;
        }

        public static void UpdateAutoLaunched()
        {
            // The key is opened writable, which needs write access to HKLM.
            RegistryKey jsClientRegKey = Registry.LocalMachine.OpenSubKey(GeneralConstants.JumpStartRegistryKeyPath, true);
            object currentAutoLaunchedData;

            if (jsClientRegKey != null)
            {
                currentAutoLaunchedData = jsClientRegKey.GetValue(GeneralConstants.WinRegistryBridgeAppAutoLaunched);

                // The flag is set to 1 only when the value already exists; a missing value is
                // logged and never created.
                if (currentAutoLaunchedData != null)
                {
                    // App launched
                    int newValue = 1;
                    // The value is written as a DWORD 1, which HasAutoLaunchedAlready then reads
                    // as launched.
                    jsClientRegKey.SetValue(GeneralConstants.WinRegistryBridgeAppAutoLaunched, newValue);
                    BridgeEventSource.Log.Info(string.Format("{0} updated from {1} to {2}", GeneralConstants.WinRegistryBridgeAppAutoLaunched, currentAutoLaunchedData.ToString(), newValue));
                }
                else
                {
                    BridgeEventSource.Log.Info(string.Format("Win Reg Key {0} was not found.", GeneralConstants.WinRegistryBridgeAppAutoLaunched));
                }
            }
            jsClientRegKey?.Dispose();
        }

        private static bool isUwpApplicationRunning(ChildProcess agentSender)
        {
            bool retVal = false;

            // With no sender there is no session to search, so the result stays false.
            if (agentSender != null)
            {
                int sessionId = agentSender.Process.SessionId;
                // The process is looked up by name only in the agent's session, and any non-zero
                // handle counts as running.
                IntPtr processHandle = NativeMethods2.GetProcessHandle("HPJumpStart", sessionId);

                if (processHandle != IntPtr.Zero)
                    retVal = true;
            }
            return retVal;
        }

        private static string GetCycleCodeFromRegistry()
        {
            string cycleCode = string.Empty;
            // Null or empty system properties leave the cycle code as an empty string.
            string sysprops = global::CleanStart.DeviceInfo.HPSystemProperties.GetHPSystemProperties();
            if (!String.IsNullOrEmpty(sysprops))
            {
                var propJson = JsonConvert.DeserializeObject<ValueSet>(sysprops);
                cycleCode = propJson["release"].ToString();
            }
            return cycleCode;
        }
        private static string GetEnvironment()
        {
            string environment = string.Empty;
            // The cast expects a string registry value. A missing or empty value falls back to
            // "production", and a stored "Staging" becomes "staging".
            string registryValue = (string)GetValueFromRegistry(GeneralConstants.WinRegistryBridgeAppEnvironment);

            if (!String.IsNullOrEmpty(registryValue))
            {
                environment = registryValue.ToLowerInvariant();
            }
            else
            {
                environment = "production";
            }

            BridgeEventSource.Log.Info($"Environment used for App is {environment}");

            return environment;
        }
        private static bool GetDiscovery()
        {
            bool discovery = true;
            Object registryValue = GetValueFromRegistry(GeneralConstants.WinRegistryBridgeAppDiscovery);

            if (registryValue != null)
            {
                // Unboxing expects a DWORD. Zero turns discovery off, and any other number leaves
                // it on.
                int myValue = (int)registryValue;
                discovery = (myValue == 0) ? false : discovery;
            }

            BridgeEventSource.Log.Info(String.Format("Discovery used for App is {0}", discovery));
            return discovery;
        }

        private static string GetAgentVersion()
        {
            // Note: value returned from registry can be null.
            string agentMinSupportedVersion = null;
            Object registryValue = GetValueFromRegistry(GeneralConstants.WinRegistryBridgeAppAgentMinVersion);

            if (registryValue != null)
            {
                // ToString accepts any stored type, so the version may be stored as a string or as
                // another registry type.
                agentMinSupportedVersion = registryValue.ToString();
            }

            BridgeEventSource.Log.Info(String.Format("OTT Agent Min  supported version is {0}", agentMinSupportedVersion));
            return agentMinSupportedVersion;
        }

        private static Object GetValueFromRegistry(string nameOfValue)
        {
            Object value = null;
            // The 32-bit view is opened explicitly, so on 64-bit Windows these reads come from the
            // WOW6432Node branch. The auto-launch methods above use Registry.LocalMachine in the
            // process's own view instead.
            RegistryKey rk32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            RegistryKey rk = rk32.OpenSubKey(GeneralConstants.JumpStartRegistryKeyPath);

            if (rk != null)
            {
                Object registryValue = rk.GetValue(nameOfValue);

                if (registryValue != null)
                {
                    value = registryValue;
                }
                else
                {
                    // A missing value is logged and returned as null, so each caller applies its
                    // own default.
                    BridgeEventSource.Log.Warn(String.Format("Not able to find \"{0}\" in {1}", nameOfValue, GeneralConstants.JumpStartRegistryKeyPath));
                }
            }
            else
            {
                BridgeEventSource.Log.Warn(String.Format("Not able to find key {0}", GeneralConstants.JumpStartRegistryKeyPath));
            }
            // Only the subkey can be null here, and the base key is always disposed.
            rk?.Dispose();
            rk32.Dispose();

            return value;
        }
    }
}
