/*
 * Selects what kind of object a trust check describes; numbering starts at 1.
 */
namespace CommonUtils.OsSystem
{
    internal enum WinTrustDataChoice : uint
    {
        File = 1,
        Catalog,
        Blob,
        Signer,
        Certificate
    }
}
