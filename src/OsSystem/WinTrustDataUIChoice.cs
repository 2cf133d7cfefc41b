/*
 * Selects how much user interface a trust check may show, numbered from 1.
 */
namespace CommonUtils.OsSystem
{
    internal enum WinTrustDataUIChoice : uint
    {
        All = 1,
        None,
        NoBad,
        NoGood
    }
}
