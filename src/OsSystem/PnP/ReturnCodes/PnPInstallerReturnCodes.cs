/*
 * Outcomes every IPnPInstaller method returns; Success is the default, zero.
 */
namespace CommonUtils.OsSystem.PnP.ReturnCodes
{
    public enum PnPInstallerReturnCodes
    {
        Success,
        RebootRequired,
        Error,
        NotFound
    }
}
