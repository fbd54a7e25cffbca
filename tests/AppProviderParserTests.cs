/*
 * Exercises the parser that classifies JSON messages passing between the app provider and the
 * store app. It covers whole-queue completion, notification kinds, progress throttling,
 * filter-driven forwarding, and the per-item state history kept by a shared queue. Notification
 * builds the request shape that most cases use. ForwardProgressNotification and AppStateQueue keep
 * state between calls, so their assertions depend on running in the order written and on item ids
 * not being reused elsewhere.
 */
using Ixvevo.JumpStart.CommonPortable.AppProvider;
using Xunit;

namespace Bridge.Tests
{
    public class AppProviderParserTests
    {
        /// <summary>
        /// Values are pasted into the JSON text without escaping, so callers pass plain words;
        /// progress is written as a bare number, so negative values such as -1 still give valid
        /// JSON.
        /// </summary>
        static string Notification(string id, string status, int progress)
        {
            return "{\"funcName\":\"notification\",\"type\":\"req\",\"app\":{\"id\":\"" + id + "\",\"status\":\"" + status + "\",\"progress\":" + progress + "}}";
        }

        [Fact]
        public void WholeQueueIsDoneOnlyWhenEveryItemIsFinal()
        {
            // Completed, failed and intentionally stopped all count as final, so a mix of them is
            // still reported as done.
            Assert.Equal(AppsQueue.WorkDone, AppProviderParser.IsWholeQueueComplete("{\"apps\":[{\"status\":\"install_complete\"},{\"status\":\"install_failed\"},{\"status\":\"install_stopped_intentionally\"}]}"));
            // An empty apps array has no unfinished item and so counts as done.
            Assert.Equal(AppsQueue.WorkDone, AppProviderParser.IsWholeQueueComplete("{\"apps\":[]}"));
            Assert.Equal(AppsQueue.WorkPending, AppProviderParser.IsWholeQueueComplete("{\"apps\":[{\"status\":\"install_complete\"},{\"status\":\"pending\"}]}"));
            // A message without an apps array, or text that is not JSON, is reported as a parse
            // error rather than as done or pending.
            Assert.Equal(AppsQueue.ErrorWhileParsing, AppProviderParser.IsWholeQueueComplete("{\"type\":\"data\"}"));
            Assert.Equal(AppsQueue.ErrorWhileParsing, AppProviderParser.IsWholeQueueComplete("not json"));
        }

        [Fact]
        public void StatusNotificationsAreMatchedByStatusFlags()
        {
            Assert.True(AppProviderParser.IsNotificationOfItemCompleted(Notification("n", "install_stopped_intentionally", 0)));
            Assert.False(AppProviderParser.IsNotificationOfItemCompleted(Notification("n", "installing", 0)));
            Assert.True(AppProviderParser.IsDownloadingStatusNotification(Notification("n", "downloading", 5)));
            // A status word that maps to no flag fails even against AppStatus.Any.
            Assert.False(AppProviderParser.IsStatusNotification(Notification("n", "unknown_word", 0), AppStatus.Any));
            // Only a req message counts: the same status under type data is rejected.
            Assert.False(AppProviderParser.IsStatusNotification("{\"funcName\":\"notification\",\"type\":\"data\",\"app\":{\"status\":\"downloading\"}}", AppStatus.Any));
            Assert.True(AppProviderParser.IsResponseToQueryForStatusOfEachItemInQueue("{\"type\":\"data\",\"apps\":[]}"));
            Assert.True(AppProviderParser.IsEorMessage("{\"type\":\"eor\"}"));
            // A bare word is not JSON, so it is not taken for an end-of-response message.
            Assert.False(AppProviderParser.IsEorMessage("eor"));
        }

        [Fact]
        public void ProgressForwardingDropsSmallStepsAndRepeats()
        {
            // The first downloading value seen for p1 is forwarded.
            Assert.True(AppProviderParser.ForwardProgressNotification(Notification("p1", "downloading", 37), 10));
            Assert.False(AppProviderParser.ForwardProgressNotification(Notification("p1", "downloading", 39), 10));
            // 40 passes although it is only 3 above 37, while 39 was dropped, so the step is not
            // measured as a plain difference from the last forwarded value.
            Assert.True(AppProviderParser.ForwardProgressNotification(Notification("p1", "downloading", 40), 10));
            // A change of status at the same progress is forwarded.
            Assert.True(AppProviderParser.ForwardProgressNotification(Notification("p1", "installing", 40), 10));
            // While installing, a jump from 40 to 90 is dropped.
            Assert.False(AppProviderParser.ForwardProgressNotification(Notification("p1", "installing", 90), 10));
            // A failed status is forwarded, and forwarded again when repeated unchanged.
            Assert.True(AppProviderParser.ForwardProgressNotification(Notification("p1", "install_failed", 90), 10));
            Assert.True(AppProviderParser.ForwardProgressNotification(Notification("p1", "install_failed", 90), 10));

            // Pending starts the item anew; a previous -1 counts from -10.
            Assert.True(AppProviderParser.ForwardProgressNotification(Notification("p1", "pending", -1), 10));
            // A repeated pending -1 is forwarded too.
            Assert.True(AppProviderParser.ForwardProgressNotification(Notification("p1", "pending", -1), 10));
            Assert.True(AppProviderParser.ForwardProgressNotification(Notification("p2", "downloading", -1), 10));
            // After p2's -1, which counts from -10, progress 0 is a full step of 10 and passes,
            // while 9 does not.
            Assert.True(AppProviderParser.ForwardProgressNotification(Notification("p2", "downloading", 0), 10));
            Assert.False(AppProviderParser.ForwardProgressNotification(Notification("p2", "downloading", 9), 10));

            // With no increment only -1 passes.
            Assert.True(AppProviderParser.ForwardProgressNotification(Notification("p3", "downloading", 5), 0));
            // 50 is dropped even though it is far above the forwarded 5.
            Assert.False(AppProviderParser.ForwardProgressNotification(Notification("p3", "downloading", 50), 0));
            Assert.True(AppProviderParser.ForwardProgressNotification(Notification("p3", "downloading", -1), 0));

            // A message that is not a progress notification is passed through.
            Assert.True(AppProviderParser.ForwardProgressNotification("{\"type\":\"eor\"}", 10));
        }

        [Fact]
        public void FiltersSuppressMatchingMessagesForTheStoreApp()
        {
            // Three filters: a notification filter listing two statuses, an eor filter flagged
            // filterWhenUwpRunning, and a wildcard filter for queue status responses.
            const string filters = "[{\"type\":\"notification\",\"status\":[\"downloading\",\"installing\"]},{\"type\":\"eor\",\"filterWhenUwpRunning\":true},{\"type\":\"status_of_items_in_queue\",\"status\":\"*\"}]";
            Assert.False(AppProviderParser.ForwardMessageToUWP(Notification("f", "installing", 1), filters, false));
            // With the third argument true the same notification passes, while the eor message
            // below is suppressed under true. So the filter without filterWhenUwpRunning
            // suppresses only when the argument is false, and the flagged eor filter suppresses
            // when it is true.
            Assert.True(AppProviderParser.ForwardMessageToUWP(Notification("f", "installing", 1), filters, true));
            // install_complete is not in the filter's list, so it passes.
            Assert.True(AppProviderParser.ForwardMessageToUWP(Notification("f", "install_complete", 1), filters, false));
            Assert.False(AppProviderParser.ForwardMessageToUWP("{\"type\":\"eor\"}", filters, true));
            // A data message with an apps array counts as a queue status response, and the
            // wildcard status matches it.
            Assert.False(AppProviderParser.ForwardMessageToUWP("{\"type\":\"data\",\"apps\":[]}", filters, false));

            // One unknown status name makes that filter match nothing; unknown types and bad settings never suppress.
            Assert.True(AppProviderParser.ForwardMessageToUWP(Notification("f", "installing", 1), "[{\"type\":\"notification\",\"status\":[\"installing\",\"bogus\"]}]", false));
            Assert.True(AppProviderParser.ForwardMessageToUWP("{\"type\":\"eor\"}", "[{\"type\":\"other\"}]", false));
            Assert.True(AppProviderParser.ForwardMessageToUWP("{\"type\":\"eor\"}", "not json", false));
        }

        [Fact]
        public void StateQueueKeepsOneLinkToTheLastState()
        {
            // Instance is shared by the whole test run, so the key q must not be used by other
            // tests.
            AppStateQueue queue = AppStateQueue.Instance;
            var first = new AppState("downloading", 10, null);
            var second = new AppState("downloading", 20, null);
            var third = new AppState("installing", 0, null);
            queue.Add("q", first);
            queue.Add("q", second);
            queue.Add("q", third);
            // After three adds, only the latest state points back one step: third links to second
            // and second holds no link.
            Assert.Same(third, queue.Get("q"));
            Assert.Same(second, third.lastForwardedState);
            Assert.Null(second.lastForwardedState);

            // Adding null replaces the state but keeps the key, which is why the first Remove
            // still returns true.
            queue.Add("q", null);
            Assert.Null(queue.Get("q"));
            Assert.True(queue.Remove("q"));
            Assert.False(queue.Remove("q"));
            // Null keys are ignored: Remove returns false and Add stores nothing that Get can
            // return.
            Assert.False(queue.Remove(null));
            queue.Add(null, first);
            Assert.Null(queue.Get(null));
        }
    }
}
