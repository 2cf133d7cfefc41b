/*
 * The four Identity attributes read from a package manifest, kept as raw strings.
 */
namespace CommonUtils.OsSystem.UWP.Data
{
    public class AppInstallerIdentity
    {
        public string Name { get; set; }
        public string Publisher { get; set; }
        public string Version { get; set; }
        public string ProcessorArchitecture { get; set; }
    }
}
