/*
 * Drives MediaSwitchQueue with a handler that blocks on the first request, so later requests pile
 * up while it runs. The test checks that a waiting request is replaced by a newer one and released
 * through its Dropped callback. It also checks that a request enqueued after Dispose is dropped
 * instead of run.
 */
using System.Collections.Generic;
using System.Threading;
using QuameTec.Infrastructure.Media;
using Xunit;

namespace QuameTec.Tests
{
    public class MediaSwitchQueueTests
    {
        [Fact]
        public void RunsRequestsInOrderAndDropsASupersededOne()
        {
            var ran = new List<string>();
            var dropped = new List<string>();
            var firstRunning = new ManualResetEventSlim();
            var releaseFirst = new ManualResetEventSlim();
            var lastDone = new ManualResetEventSlim();

            var queue = new MediaSwitchQueue(req =>
            {
                lock (ran) ran.Add((string)req.Tag);
                if ((string)req.Tag == "a") { firstRunning.Set(); releaseFirst.Wait(5000); }
                if ((string)req.Tag == "c") lastDone.Set();
            });
            try
            {
                queue.Enqueue(new SwitchRequest { Tag = "a", Dropped = () => dropped.Add("a") });
                // Waiting for "a" to start ensures that "b" and "c" arrive while the queue is
                // busy, not before it picks up "a".
                Assert.True(firstRunning.Wait(5000));
                // "a" is running, so "b" waits and is superseded by "c".
                queue.Enqueue(new SwitchRequest { Tag = "b", Dropped = () => dropped.Add("b") });
                queue.Enqueue(new SwitchRequest { Tag = "c", Dropped = () => dropped.Add("c") });
                releaseFirst.Set();
                // Returns false after five seconds, failing the test instead of letting it hang.
                Assert.True(lastDone.Wait(5000));

                lock (ran) Assert.Equal(new[] { "a", "c" }, ran);
                Assert.Equal(new[] { "b" }, dropped);
            }
            finally
            {
                queue.Dispose();
            }

            // After Dispose nothing runs; the request is released instead.
            queue.Enqueue(new SwitchRequest { Tag = "d", Dropped = () => dropped.Add("d") });
            // This is checked right after Enqueue, so the Dropped callback of "d" has to run
            // before Enqueue returns.
            Assert.Equal(new[] { "b", "d" }, dropped);
        }
    }
}
