/*
 * Feeds GetBridgeMessageToAgent the JSON an agent would send and checks either the funcName of the
 * answer or a null for no answer. Because a reply is recognised by its id, the tests first cache
 * ids through StartHandshake or a cache's setter, or they reuse the id of a message the bridge
 * built. Tests that depend on the registry write values through a TestRegistry and check how each
 * value changes the init, the handshake and the auto-launch decisions.
 */
using CleanStartController.LorvoDor;
using Ixvevo.JumpStart.Bridge;
using Ixvevo.JumpStart.CommonPortable.AppProvider;
using NativeInterop;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Bridge.Tests
{
    public class AgentMessageTests
    {
        const string JumpStartKey = @"SOFTWARE\HP\HP JumpStart";

        /// <summary>
        /// Builds a handshake the way the service does and caches its id, so that a later
        /// HandshakeReply carrying that id counts as the agent's answer.
        /// </summary>
        static string StartHandshake()
        {
            string handshake = AppProviderHelper.BuildMessage(AppProviderConsts.ISMessage.SlimHandshakeComplete);
            string id = JObject.Parse(handshake)["id"].ToString();
            ISHandshakeCache.CacheHandShakeId(id);
            return id;
        }

        /// <summary>
        /// The agent's reply to a handshake is a data message with the handshake's id and the
        /// agent's version, which the tests vary around the minimum.
        /// </summary>
        static string HandshakeReply(string id, string agentVersion)
        {
            return new JObject { ["id"] = id, ["type"] = "data", ["agentVersion"] = agentVersion }.ToString();
        }

        static string FuncName(string message)
        {
            return (string)JObject.Parse(message)["funcName"];
        }

        /// <summary>
        /// The default minimum admits 7.0.14 but refuses 7.0.13. With bridge.app.minagentversion
        /// set to 8.1, version 8.0.9 is refused because its second part, 0, is below 1 even though
        /// its third part is 9. Version 8.1 itself passes. Setting bridge.app.discovery to 0 makes
        /// enableDiscovery false.
        /// </summary>
        [Fact]
        public void HandshakeReplyIsAnsweredWithInitUnlessTheAgentIsOlderThanTheMinimum()
        {
            using (var registry = new TestRegistry(JumpStartKey))
            {
                string init = AppProviderHelper.GetBridgeMessageToAgent(HandshakeReply(StartHandshake(), "7.0.14"), null);
                Assert.Equal("init", FuncName(init));
                Assert.Equal("true", (string)JObject.Parse(init)["enableDiscovery"]);
                // The bridge cached the id of the init it sent, so a data message with that id is
                // taken as the reply to the init.
                Assert.True(ISInitCache.IsResponseToInit(new JObject { ["id"] = JObject.Parse(init)["id"], ["type"] = "data" }.ToString()));

                Assert.Null(AppProviderHelper.GetBridgeMessageToAgent(HandshakeReply(StartHandshake(), "7.0.13"), null));

                registry.Set(JumpStartKey, "bridge.app.minagentversion", "8.1");
                registry.Set(JumpStartKey, "bridge.app.discovery", 0);
                Assert.Null(AppProviderHelper.GetBridgeMessageToAgent(HandshakeReply(StartHandshake(), "8.0.9"), null));
                init = AppProviderHelper.GetBridgeMessageToAgent(HandshakeReply(StartHandshake(), "8.1"), null);
                Assert.Equal("false", (string)JObject.Parse(init)["enableDiscovery"]);
            }
        }

        /// <summary>
        /// Before any value is written, the environment is production and the cycle is empty. The
        /// environment comes back lowercased. The release under the IXVEVO key wins over the
        /// MellaDor one.
        /// </summary>
        [Fact]
        public void HandshakeCarriesTheEnvironmentAndTheCycleFromTheRegistry()
        {
            using (var registry = new TestRegistry(JumpStartKey, @"SOFTWARE\IXVEVO\System Properties", @"SOFTWARE\MellaDor\System Properties"))
            {
                JObject handshake = JObject.Parse(AppProviderHelper.BuildMessage(AppProviderConsts.ISMessage.SlimHandshakeComplete));
                Assert.Equal("production", (string)handshake["environment"]);
                Assert.Equal("", (string)handshake["cycle"]);

                registry.Set(JumpStartKey, "bridge.app.environment", "Staging");
                registry.Set(@"SOFTWARE\MellaDor\System Properties", "release", "older");
                handshake = JObject.Parse(AppProviderHelper.BuildMessage(AppProviderConsts.ISMessage.SlimHandshakeComplete));
                Assert.Equal("staging", (string)handshake["environment"]);
                Assert.Equal("older", (string)handshake["cycle"]);

                registry.Set(@"SOFTWARE\IXVEVO\System Properties", "release", "2501");
                handshake = JObject.Parse(AppProviderHelper.BuildMessage(AppProviderConsts.ISMessage.SlimHandshakeComplete));
                Assert.Equal("2501", (string)handshake["cycle"]);
            }
        }

        /// <summary>
        /// Only a finished item state (complete, failed or stopped intentionally) makes the bridge
        /// ask for the queue's status. A downloading item gets no answer.
        /// </summary>
        [Fact]
        public void ItemCompletedNotificationIsAnsweredWithTheStatusQuery()
        {
            foreach (string status in new[] { "install_complete", "install_failed", "install_stopped_intentionally" })
            {
                string answer = AppProviderHelper.GetBridgeMessageToAgent("{\"funcName\":\"notification\",\"type\":\"req\",\"app\":{\"id\":\"a\",\"status\":\"" + status + "\"}}", null);
                Assert.Equal("statusOfItemsInTheQueue", FuncName(answer));
            }
            Assert.Null(AppProviderHelper.GetBridgeMessageToAgent("{\"funcName\":\"notification\",\"type\":\"req\",\"app\":{\"id\":\"a\",\"status\":\"downloading\"}}", null));
        }

        /// <summary>
        /// While any app is still downloading there is no answer. Once every app has finished, the
        /// bridge answers shutdown and empties the cached responses and ids, so replies to them are
        /// no longer recognised.
        /// </summary>
        [Fact]
        public async System.Threading.Tasks.Task FinishedQueueIsAnsweredWithShutdownAndEmptiesTheCaches()
        {
            string handshakeId = StartHandshake();
            ISHandshakeCache.CacheHandshakeResponse("handshake");
            ISServiceLiveCache.CacheServiceLiveResponse("live");
            ISStatusOfItemInQueCache.CacheStatusOfItemInQueId("q1");

            Assert.Null(AppProviderHelper.GetBridgeMessageToAgent("{\"type\":\"data\",\"id\":\"q1\",\"apps\":[{\"status\":\"install_complete\"},{\"status\":\"downloading\"}]}", null));

            string answer = AppProviderHelper.GetBridgeMessageToAgent("{\"type\":\"data\",\"id\":\"q1\",\"apps\":[{\"status\":\"install_complete\"},{\"status\":\"install_failed\"}]}", null);
            Assert.Equal("shutdown", FuncName(answer));
            Assert.Equal("", await ISHandshakeCache.GetCachedHandshakeResponse());
            Assert.Equal("", ISServiceLiveCache.GetCachedServiceLiveResponse());
            Assert.False(ISHandshakeCache.IsResponseToHandshake(HandshakeReply(handshakeId, "7.1")));
            Assert.False(ISStatusOfItemInQueCache.IsResponseToStatusOfItemInQue("{\"type\":\"data\",\"id\":\"q1\"}"));
        }

        [Fact]
        public void NoShutdownWhileTheStoreAppRunsInTheAgentsSession()
        {
            // A copy of the sleep program named HPJumpStart gives the test a process with the
            // store app's name in its own session. The argument 30 keeps it alive while the
            // messages are sent.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string storeApp = Path.Combine(folder, "HPJumpStart");
            File.Copy("/bin/sleep", storeApp);
            // The test process plays the agent, so the agent's session is the one the copy runs
            // in.
            var agent = new ChildProcess(Process.GetCurrentProcess());
            const string finishedQueue = "{\"type\":\"data\",\"apps\":[{\"status\":\"install_complete\"}]}";
            // An error reply to the status query that the bridge sent also ends the agent.
            string query = AppProviderHelper.GetBridgeMessageToAgent("{\"type\":\"req\",\"funcName\":\"notification\",\"app\":{\"status\":\"install_failed\"}}", agent);
            // The error reply carries the id of the status query the bridge just built, so the
            // bridge matches it to that query.
            string errorReply = new JObject { ["type"] = "data", ["id"] = JObject.Parse(query)["id"], ["error"] = new JObject { ["code"] = 5 } }.ToString();
            using (Process running = Process.Start(storeApp, "30"))
            {
                try
                {
                    Assert.Null(AppProviderHelper.GetBridgeMessageToAgent(finishedQueue, agent));
                    Assert.Null(AppProviderHelper.GetBridgeMessageToAgent(errorReply, agent));
                }
                finally
                {
                    // The copy is killed and waited for before the last asserts, so that
                    // afterwards both messages are answered with shutdown.
                    running.Kill();
                    running.WaitForExit();
                    Directory.Delete(folder, true);
                }
            }
            Assert.Equal("shutdown", FuncName(AppProviderHelper.GetBridgeMessageToAgent(errorReply, agent)));
            Assert.Equal("shutdown", FuncName(AppProviderHelper.GetBridgeMessageToAgent(finishedQueue, agent)));
        }

        /// <summary>
        /// Before any value is written, both flags read true. With autolaunched set to 0 and
        /// autolaunchenabled set to the text true, both read false. After UpdateAutoLaunched and
        /// autolaunchenabled set to 1, both read true again.
        /// </summary>
        [Fact]
        public void AutoLaunchFlagsFollowTheRegistry()
        {
            using (var registry = new TestRegistry(JumpStartKey))
            {
                Assert.True(AppProviderHelper.HasAutoLaunchedAlready());
                Assert.True(AppProviderHelper.ShouldAutoLaunch());
                AppProviderHelper.UpdateAutoLaunched();
                Assert.True(AppProviderHelper.HasAutoLaunchedAlready());

                registry.Set(JumpStartKey, "bridge.app.autolaunched", "0");
                registry.Set(JumpStartKey, "bridge.app.autolaunchenabled", "true");
                Assert.False(AppProviderHelper.HasAutoLaunchedAlready());
                Assert.False(AppProviderHelper.ShouldAutoLaunch());

                AppProviderHelper.UpdateAutoLaunched();
                Assert.True(AppProviderHelper.HasAutoLaunchedAlready());
                registry.Set(JumpStartKey, "bridge.app.autolaunchenabled", "1");
                Assert.True(AppProviderHelper.ShouldAutoLaunch());
            }
        }
    }
}
