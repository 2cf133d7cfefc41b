/*
 * Revocation setting for a trust check: no checking, or the whole chain.
 */
namespace CommonUtils.OsSystem
{
    internal enum WinTrustDataRevocationChecks : uint
    {
        None = 0x00000000,
        WholeChain = 0x00000001
    }
}
