using System;

namespace CommonUtils.OsSystem
{
    [Flags]
    internal enum WinTrustDataProvFlags : uint
    {
        UseIe4TrustFlag = 0x1,
        NoIe4ChainFlag = 0x2,
        NoPolicyUsageFlag = 0x4,
        RevocationCheckNone = 0x10,
        RevocationCheckEndCert = 0x20,
        RevocationCheckChain = 0x40,
        RevocationCheckChainExcludeRoot = 0x80,
        SaferFlag = 0x100, // Used by software restriction policies. Should not be used.
        HashOnlyFlag = 0x200,
        UseDefaultOsverCheck = 0x400,
        LifetimeSigningFlag = 0x800,
        CacheOnlyUrlRetrieval = 0x1000, // affects CRL retrieval and AIA retrieval
        DisableMD2andMD4 = 0x2000      // Win7 SP1+: Disallows use of MD2 or MD4 in the chain except for the root
    }
}
