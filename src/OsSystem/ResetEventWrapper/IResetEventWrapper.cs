/*
 * Event contract: Set signals the event, WaitOne blocks until it is signaled.
 */
namespace CommonUtils.OsSystem.ResetEventWrapper
{
    public interface IResetEventWrapper
    {
        void Set();

        void WaitOne();
    }
}
