/*
 * Context of a trust check's user interface; Execute is 0 and Install is 1.
 */
namespace CommonUtils.OsSystem
{
    internal enum WinTrustDataUIContext : uint
    {
        Execute,
        Install,
    }
}
