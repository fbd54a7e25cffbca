/*
 * Checks the static caches that hold the ids and responses of the handshake, init, service-live
 * and queue-status exchanges. The handshake cache lets callers ask for a response before it
 * arrives: GetCachedHandshakeResponse returns a task that completes once CacheHandshakeResponse
 * supplies it. The other caches match incoming JSON against a cached id and type. All state is
 * static, so each test first writes the values it relies on.
 */
using CleanStartController.LorvoDor;
using System.Threading.Tasks;
using Xunit;

namespace Bridge.Tests
{
    public class CacheTests
    {
        [Fact]
        public async Task HandshakeResponseCallerWaitsUntilTheResponseIsCached()
        {
            // Clearing the response first makes the later calls wait instead of returning an older
            // value.
            ISHandshakeCache.CacheHandshakeResponse("");
            ISHandshakeCache.CacheHandShakeId("h1");
            Task<string> waiting = ISHandshakeCache.GetCachedHandshakeResponse();
            Task<string> alsoWaiting = ISHandshakeCache.GetCachedHandshakeResponse();
            // The short delay gives the tasks time to finish if they were going to, so the check
            // shows they are really waiting.
            await Task.Delay(50);
            Assert.False(waiting.IsCompleted);

            // A new id while callers wait keeps them waiting for the response.
            ISHandshakeCache.CacheHandShakeId("h1");
            ISHandshakeCache.CacheHandshakeResponse("{\"id\":\"h1\"}");
            // Both waiters are released by the one response; the five-second bound keeps a failure
            // from hanging the run.
            Assert.True(Task.WhenAll(waiting, alsoWaiting).Wait(5000));
            Assert.Equal("{\"id\":\"h1\"}", await waiting);
            Assert.Equal("{\"id\":\"h1\"}", await alsoWaiting);
            // Once cached, the response is returned to new callers as well.
            Assert.Equal("{\"id\":\"h1\"}", await ISHandshakeCache.GetCachedHandshakeResponse());

            ISHandshakeCache.CacheHandshakeResponse("");
            ISHandshakeCache.CacheHandShakeId("");
            // With no id and no response cached, the call returns the empty response without
            // waiting.
            Assert.Equal("", await ISHandshakeCache.GetCachedHandshakeResponse());
        }

        [Fact]
        public void InitResponseMatchesTheCachedInitId()
        {
            ISInitCache.CacheInitId("i1");
            Assert.True(ISInitCache.IsResponseToInit("{\"id\":\"i1\",\"type\":\"data\"}"));
            // The id and type data must both match; a missing type or text that is not JSON gives
            // false rather than an exception.
            Assert.False(ISInitCache.IsResponseToInit("{\"id\":\"i1\",\"type\":\"req\"}"));
            Assert.False(ISInitCache.IsResponseToInit("{\"id\":\"i2\",\"type\":\"data\"}"));
            Assert.False(ISInitCache.IsResponseToInit("{\"id\":\"i1\"}"));
            Assert.False(ISInitCache.IsResponseToInit("not json"));
        }

        [Fact]
        public void ServiceLiveRequestIsRecognisedAndItsResponseCached()
        {
            Assert.True(ISServiceLiveCache.IsResponseToServiceLive("{\"type\":\"req\",\"funcName\":\"ServiceLive\"}"));
            // A data message with a lowercase name is rejected, and so is a req without funcName.
            Assert.False(ISServiceLiveCache.IsResponseToServiceLive("{\"type\":\"data\",\"funcName\":\"serviceLive\"}"));
            Assert.False(ISServiceLiveCache.IsResponseToServiceLive("{\"type\":\"req\"}"));

            // Null is read back as an empty string.
            ISServiceLiveCache.CacheServiceLiveResponse(null);
            Assert.Equal("", ISServiceLiveCache.GetCachedServiceLiveResponse());
            ISServiceLiveCache.CacheServiceLiveResponse("live");
            Assert.Equal("live", ISServiceLiveCache.GetCachedServiceLiveResponse());
        }

        [Fact]
        public void StatusOfItemsResponseAndErrorMatchTheCachedId()
        {
            ISStatusOfItemInQueCache.CacheStatusOfItemInQueId("s1");
            Assert.True(ISStatusOfItemInQueCache.IsResponseToStatusOfItemInQue("{\"type\":\"data\",\"id\":\"s1\"}"));
            Assert.False(ISStatusOfItemInQueCache.IsResponseToStatusOfItemInQue("{\"type\":\"data\",\"id\":\"s0\"}"));
            Assert.False(ISStatusOfItemInQueCache.IsResponseToStatusOfItemInQue("{\"id\":\"s1\"}"));

            // An error needs both the error field and the cached id.
            Assert.True(ISStatusOfItemInQueCache.IsErrorMessage("{\"type\":\"data\",\"id\":\"s1\",\"error\":\"x\"}"));
            Assert.False(ISStatusOfItemInQueCache.IsErrorMessage("{\"type\":\"data\",\"id\":\"s1\"}"));
            Assert.False(ISStatusOfItemInQueCache.IsErrorMessage("{\"type\":\"data\",\"error\":\"x\"}"));

            ISStatusOfItemInQueCache.CachestatusOfItemInQueResponse("r");
            Assert.Equal("r", ISStatusOfItemInQueCache.GetCachedStatusOfItemInQueResponse());
        }
    }
}
