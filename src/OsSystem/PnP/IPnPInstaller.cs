/*
 * Installs and uninstalls INF driver packages, removes devices and refreshes them, each call
 * reporting a PnPInstallerReturnCodes; installs take INF paths, single uninstalls a published
 * name.
 */
using System.Collections.Generic;
using CommonUtils.OsSystem.PnP.ReturnCodes;

namespace CommonUtils.OsSystem.PnP
{
    public interface IPnPInstaller
    {
        PnPInstallerReturnCodes InstallInfs(List<string> infFiles);
        PnPInstallerReturnCodes InstallInf(string infPath);
        PnPInstallerReturnCodes UninstallInfs(List<string> infFiles);
        PnPInstallerReturnCodes UninstallInf(string publishedInfName);
        PnPInstallerReturnCodes RemoveDevice(string deviceInstanceName);
        PnPInstallerReturnCodes RefreshDevices();
        PnPInstallerReturnCodes UninstallRelatedInfs(List<string> infFiles);
    }
}
