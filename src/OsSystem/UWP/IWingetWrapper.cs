/*
 * Installs, uninstalls and checks packages by winget id; one Install overload also returns the
 * winget process id.
 */
namespace CommonUtils.OsSystem.UWP
{
    public interface IWingetWrapper
    {
        bool Install(string packageId);
        bool Install(string packageId, out int wingetProcessId);
        bool Uninstall(string packageId);
        bool IsInstalled(string packageId);
        bool RunMicrosoftStore(string packageId = null);
    }
}
