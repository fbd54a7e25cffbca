/*
 * Follows how the helper builds messages to the agent from a stored handshake template. Until a
 * handshake request is seen, no message can be built; the first handshake becomes the template and
 * later ones are ignored. GetBridgeMessageToAgent then turns a completed item into a queue status
 * query and a fully finished queue into a shutdown request.
 */
using Ixvevo.Bridge.CleanStartExtension.LorvoDor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bridge.Tests
{
    public class LorvoDorHelperTests
    {
        [Fact]
        public void MessagesAreBuiltFromTheFirstHandshakeTemplate()
        {
            const string completed = "{\"funcName\":\"notification\",\"type\":\"req\",\"app\":{\"status\":\"install_failed\"}}";
            Assert.Null(LorvoDorHelper.BuildMessage(LorvoDorHelper.ISMessage.ShutDown));
            Assert.Null(LorvoDorHelper.GetBridgeMessageToAgent(completed, null));

            LorvoDorHelper.SetMessageTemplateIfItsHandshakeMessage("{\"funcName\":\"init\",\"type\":\"req\"}");
            // An init request is not a handshake, so no template is stored.
            Assert.Null(LorvoDorHelper.BuildMessage(LorvoDorHelper.ISMessage.ShutDown));

            LorvoDorHelper.SetMessageTemplateIfItsHandshakeMessage("{\"funcName\":\"handshake\",\"type\":\"req\",\"id\":\"h\",\"appVendorToken\":\"t\",\"uwpAppVersion\":\"1\",\"cycle\":\"c\",\"parentProcessHandle\":\"42\",\"environment\":\"production\"}");
            // A second handshake does not replace the first, as the production environment
            // asserted below shows.
            LorvoDorHelper.SetMessageTemplateIfItsHandshakeMessage("{\"funcName\":\"handshake\",\"environment\":\"other\"}");
            JObject status = JObject.Parse(LorvoDorHelper.GetBridgeMessageToAgent(completed, null));
            Assert.Equal("statusOfItemsInTheQueue", (string)status["funcName"]);
            Assert.Equal("production", (string)status["environment"]);
            // The built message keeps the environment, replaces the parent process handle with a
            // placeholder, takes a fresh id and drops the vendor token, version and cycle.
            Assert.Equal("$PARENT_PROCESS_HANDLE", (string)status["parentProcessHandle"]);
            Assert.NotEqual("h", (string)status["id"]);
            Assert.Null(status["appVendorToken"]);
            Assert.Null(status["uwpAppVersion"]);
            Assert.Null(status["cycle"]);

            // An ongoing download, or a queue with an unfinished item, produces no message.
            Assert.Null(LorvoDorHelper.GetBridgeMessageToAgent("{\"funcName\":\"notification\",\"type\":\"req\",\"app\":{\"status\":\"downloading\"}}", null));
            Assert.Null(LorvoDorHelper.GetBridgeMessageToAgent("{\"type\":\"data\",\"apps\":[{\"status\":\"install_complete\"},{\"status\":\"installing\"}]}", null));
            JObject shutdown = JObject.Parse(LorvoDorHelper.GetBridgeMessageToAgent("{\"type\":\"data\",\"apps\":[{\"status\":\"install_complete\"}]}", null));
            Assert.Equal("shutdown", (string)shutdown["funcName"]);
        }
    }
}
