/*
 * Installs, uninstalls and queries app packages per machine or per user, as perMachine selects;
 * Uninstall takes the full package name, which GetPackageFullName derives from a package name.
 */
using CommonUtils.OsSystem.UWP.Data;
using System;

namespace CommonUtils.OsSystem.UWP
{
    public interface IAppInstallerWrapper
    {
        bool Install(string appInstallerFilePath, bool perMachine, bool installDependencies);
        bool Uninstall(string packageFullName, bool perMachine);
        string GetPackageFullName(string packageName, bool perMachine);
        bool IsAppInstalled(string packageName, bool perMachine);
        AppInstallerIdentity GetAppInstallerIdentity(string appInstallerFilePath);
        Version GetAppVersion(string packageName, bool perMachine);
    }
}
