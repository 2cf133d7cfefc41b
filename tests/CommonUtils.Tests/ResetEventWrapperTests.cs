/*
 * Checks the two reset-event wrappers: the auto-reset one lets one waiter through per Set, and the
 * manual-reset one stays signalled for every waiter until Reset.
 */
using System.Threading.Tasks;
using CommonUtils.OsSystem.ResetEventWrapper;
using Xunit;

namespace CommonUtils.Tests
{
    public class ResetEventWrapperTests
    {
        [Fact]
        public void AutoResetEvent_ReleasesOneWaitPerSet()
        {
            using var resetEvent = new AutoResetEventWrapper();
            var waiter = Task.Run(resetEvent.WaitOne);
            // The 100 ms waits show that a waiter is still blocked, and the 5000 ms waits give a
            // released waiter time to finish.
            Assert.False(waiter.Wait(100));
            resetEvent.Set();
            Assert.True(waiter.Wait(5000));
            // The first Set was used up by the earlier waiter, so a new waiter blocks again.
            Assert.False(Task.Run(resetEvent.WaitOne).Wait(100));
            // Releases that blocked waiter so its task can end.
            resetEvent.Set();
        }

        [Fact]
        public void ManualResetEvent_StaysSetUntilReset()
        {
            var resetEvent = new ManualResetEventWrapper(true);
            resetEvent.WaitOne();
            resetEvent.WaitOne();
            resetEvent.Reset();
            var waiter = Task.Run(resetEvent.WaitOne);
            Assert.False(waiter.Wait(100));
            resetEvent.Set();
            Assert.True(waiter.Wait(5000));
            resetEvent.Dispose();
            // Calling Dispose a second time must not throw.
            resetEvent.Dispose();
        }
    }
}
