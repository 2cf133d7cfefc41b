/*
 * Adds Reset, which clears a set event so that WaitOne blocks again.
 */
namespace CommonUtils.OsSystem.ResetEventWrapper
{
    public interface IManualResetEventWrapper : IResetEventWrapper
    {
        void Reset();
    }
}
