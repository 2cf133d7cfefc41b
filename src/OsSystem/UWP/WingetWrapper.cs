/*
 * Drives the winget command-line client to install, uninstall and query Store packages, and opens
 * the Microsoft Store through PowerShell. Results come from exit codes, zero meaning success, and
 * failures are logged through the static Logger.Instance.
 */
using CommonUtils.OsDebugLog;
using CommonUtils.OsExecute;
using System;
using System.Diagnostics;
using System.IO;

namespace CommonUtils.OsSystem.UWP
{
    public class WingetWrapper : IWingetWrapper
    {
        private IOsExecute _osExecute;
        private const string WINGET_EXE = "winget.exe";
        /// <summary>
        /// Built per instance from the current user's local application data folder, so it follows
        /// the account the process runs as.
        /// </summary>
        private readonly string WINGET_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps\" + WINGET_EXE);


        public WingetWrapper(IOsExecute osExecute)
        {
            _osExecute = osExecute;
        }

        public virtual bool Install(string packageId)
        {
            int exitCode;
            Process installProcess;
            // The msstore source and both accept flags keep winget from stopping to ask for
            // agreement.
            exitCode = _osExecute.Run(WINGET_PATH, $"install {packageId} --source msstore --accept-package-agreements --accept-source-agreements", out installProcess);
            if (exitCode != 0)
            {
                Logger.Instance.Log(LogLevel.Error, $"{WINGET_EXE} install failed, error code: {exitCode}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Calls Run with false and reports only the process id, or -1 when no process object comes
        /// back. Run's return value is not read, so true means the process started, not that the
        /// installation finished.
        /// </summary>
        public virtual bool Install(string packageId, out int wingetProcessId)
        {
            Process installProcess;
            _osExecute.Run(WINGET_PATH, $"install {packageId} --source msstore --accept-package-agreements --accept-source-agreements", out installProcess, false);
            wingetProcessId = installProcess?.Id ?? -1;
            if (wingetProcessId == -1)
            {
                return false;
            }
            return true;
        }

        public virtual bool Uninstall(string packageId)
        {
            int exitCode;
            Process unInstallProcess;
            exitCode = _osExecute.Run(WINGET_PATH, $"uninstall {packageId}", out unInstallProcess);
            if (exitCode != 0)
            {
                Logger.Instance.Log(LogLevel.Error, $"{WINGET_EXE} uninstall failed, error code: {exitCode}");
                return false;
            }
            return true;
        }

        public virtual bool IsInstalled(string packageId)
        {
            int exitCode;
            Process listProcess;
            // A zero exit code is taken as installed; any other code means not installed.
            exitCode = _osExecute.Run(WINGET_PATH, $"list --id {packageId}", out listProcess);
            if (exitCode != 0)
            {
                Logger.Instance.Log(LogLevel.Error, $"{WINGET_EXE} install failed, error code: {exitCode}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the Store through the ms-windows-store: URI. With an id it opens the product page,
        /// percent-encoding the id, so a space becomes %20.
        /// </summary>
        public virtual bool RunMicrosoftStore(string packageId = null)
        {
            string runMsStoreCommand = @"start ms-windows-store:";
            if (!string.IsNullOrEmpty(packageId))
            {
                runMsStoreCommand += $@"//pdp/?productid={Uri.EscapeDataString(packageId)}";
            }
            int exitCode = _osExecute.RunPowershell(runMsStoreCommand);
            if (exitCode != 0)
            {
                Logger.Instance.Log(LogLevel.Error, $"Run Microsoft store failed, error code: {exitCode}");
                return false;
            }
            return true;
        }
    }
}
