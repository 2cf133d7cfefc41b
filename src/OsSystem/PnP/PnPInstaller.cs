/*
 * Installs and removes driver packages by building pnputil command lines and running them through
 * IPnPDevice.RunPnPUtil, then mapping each exit code to a PnPInstallerReturnCodes value. The list
 * methods handle each INF in turn. A RebootRequired result is kept as the overall result, and any
 * other non-success result stops the loop and is returned at once. Uninstalling on OS version
 * 10.0.19041 or later looks up the device instance before the driver is deleted and removes that
 * device afterwards. UninstallRelatedInfs also removes published oem*.inf copies whose CatalogFile
 * and class GUID match one of the given INFs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using CommonUtils.OsDebugLog;
using CommonUtils.OsExecute;
using CommonUtils.OsFiles;
using CommonUtils.OsSystem.PnP.Context;
using CommonUtils.OsSystem.PnP.ReturnCodes;

namespace CommonUtils.OsSystem.PnP
{
    public class PnPInstaller : IPnPInstaller
    {
        private readonly IFileSystem? _fileSystem;
        private readonly IPnPDevice _pnpDevice;
        private readonly IOsSystem? _osSystem;
        /// <summary>
        /// Version threshold that gates both the device instance lookup and /remove-device in
        /// UninstallInfs.
        /// </summary>
        private readonly Version? Win10_20H1 = new(10, 0, 19041, 0);

        /// <summary>
        /// FileSystem and OsSystem may be null in the context: UninstallRelatedInfs needs
        /// FileSystem and UninstallInfs needs OsSystem, and both dereference them without a check.
        /// </summary>
        public PnPInstaller(PnPInstallerContext pnpInstallerContext)
        {
            _fileSystem = pnpInstallerContext.FileSystem;
            _pnpDevice = pnpInstallerContext.PnPDevice;
            _osSystem = pnpInstallerContext.OsSystem;
        }

        /// <summary>
        /// Example: results Success, RebootRequired, Success give RebootRequired. Results Success,
        /// RebootRequired, Error stop at the third INF and return Error.
        /// </summary>
        public virtual PnPInstallerReturnCodes InstallInfs(List<string> infFiles)
        {
            var pnpInstallerReturnCodes = PnPInstallerReturnCodes.Success;

            Logger.Instance.Log(LogLevel.Verbose, "Installing INFs...");
            foreach (var infFile in infFiles)
            {
                Logger.Instance.Log(LogLevel.Standard, "Installing the INF: " + infFile);
                // Relative names are resolved against the current working directory. Path.Combine
                // returns an absolute infFile unchanged.
                string fullPath = Path.Combine(Directory.GetCurrentDirectory(), infFile);
                PnPInstallerReturnCodes returnCode = InstallInf(fullPath);

                // The first RebootRequired is recorded here, and later ones fall into the switch
                // and continue. Any other code, including NotFound, ends the loop.
                if (pnpInstallerReturnCodes != PnPInstallerReturnCodes.RebootRequired && 
                    returnCode == PnPInstallerReturnCodes.RebootRequired)
                {
                    pnpInstallerReturnCodes = PnPInstallerReturnCodes.RebootRequired;
                } 
                else
                {
                    switch (returnCode)
                    {
                        case PnPInstallerReturnCodes.Success:
                        case PnPInstallerReturnCodes.RebootRequired:
                            break;
                        default:
                            Logger.Instance.Log(LogLevel.Error, "Failed to install INF: " + fullPath);
                            return returnCode;
                    }
                }
            }

            Logger.Instance.Log(LogLevel.Verbose, "Finished installing INFs");

            return pnpInstallerReturnCodes;
        }

        public virtual PnPInstallerReturnCodes InstallInf(string infPath)
        {
            var pnpInstallerReturnCodes = PnPInstallerReturnCodes.Success;
            int exitCode;
            string pnpUtilResult;

            // /add-driver with /install adds the package to the driver store and installs it on
            // matching devices. The full pnputil output is logged.
            exitCode = _pnpDevice!.RunPnPUtil("/add-driver \"" + infPath + "\" /install", out pnpUtilResult);
            Logger.Instance.Log(LogLevel.Standard, "\n" + pnpUtilResult);

            // Try to return pnputil 21H1 and headers codes.
            if (exitCode == 0x103)
            {
                // Exit code 0x103 is mapped to 0, so it is handled as plain success by the switch
                // below.
                exitCode = 0x0;
            }
            else if (exitCode == 0xBC2)
            {
                // Exit code 0xBC2 becomes RebootRequired. The switch keeps that value, while every
                // other non-zero code becomes Error.
                pnpInstallerReturnCodes = PnPInstallerReturnCodes.RebootRequired;
            }


            switch (exitCode)
            {
                case 0x0:
                    break;
                case 0xBC2:
                    // Success, but reboot is required
                    break;
                default:
                    Logger.Instance.Log(LogLevel.Error, string.Format("Failed to install INF {0}, error code: {1}", infPath, exitCode));
                    pnpInstallerReturnCodes = PnPInstallerReturnCodes.Error;
                    break;
            }

            return pnpInstallerReturnCodes;
        }

        /// <summary>
        /// For each INF the order is: find the published name, look up the device instance (20H1 or
        /// later), delete the driver, then remove the device. An INF with no published name is
        /// logged and skipped without changing the result.
        /// </summary>
        public virtual PnPInstallerReturnCodes UninstallInfs(List<string> infFiles)
        {
            var pnpInstallerReturnCodes = PnPInstallerReturnCodes.Success;

            Logger.Instance.Log(LogLevel.Verbose, "Uninstalling INFs...");
            foreach (var infFile in infFiles)
            {
                Logger.Instance.Log(LogLevel.Standard, "Uninstalling the INF: " + infFile);

                string fullPath = Path.Combine(Directory.GetCurrentDirectory(), infFile);
                // The published name is found from the file's class GUID and SHA-384 hash, so the
                // INF on disk must match the installed copy byte for byte.
                string publishedInfName = _pnpDevice.GetPublishedInfName(fullPath);
                if (string.IsNullOrEmpty(publishedInfName))
                {
                    Logger.Instance.Log(LogLevel.Standard, "Could not find published INF name for INF: " + infFile);
                }
                else
                {
                    Logger.Instance.Log(LogLevel.Standard, "Uninstalling INF: " + infFile);
                    string deviceInstanceName = string.Empty;
                    // The OS version is read again for every INF in the list.
                    Version? osVersion = _osSystem!.GetOSVersion();
                    Logger.Instance.Log(LogLevel.Standard, $"OS version: {osVersion}");
                    // The lookup must run before UninstallInf: it searches by published INF name,
                    // which no longer matches the device once the driver is deleted.
                    if (osVersion >= Win10_20H1)
                    {
                        // Looked up while the driver is installed: /delete-driver /uninstall unbinds it from the device
                        deviceInstanceName = GetDeviceInstanceName(fullPath, publishedInfName);
                    }

                    // A NotFound result from UninstallInf reaches the default branch and stops the
                    // loop like any other failure.
                    PnPInstallerReturnCodes returnCode = UninstallInf(publishedInfName);
                    if (pnpInstallerReturnCodes != PnPInstallerReturnCodes.RebootRequired && 
                        returnCode == PnPInstallerReturnCodes.RebootRequired)
                    {
                        pnpInstallerReturnCodes = PnPInstallerReturnCodes.RebootRequired;
                    }
                    else
                    {
                        switch (returnCode)
                        {
                            case PnPInstallerReturnCodes.Success:
                            case PnPInstallerReturnCodes.RebootRequired:
                                break;
                            default:
                                Logger.Instance.Log(LogLevel.Error, "Failed to uninstall INF: " + fullPath);
                                return returnCode;
                        }
                    }

                    // pnputil /remove-device is only supported on Windows 10 20H1 and newer
                    // For Windows 10 versions prior to that, the driver will get installed again after the reboot
                    if (osVersion >= Win10_20H1)
                    {
                        // When the lookup found no device instance, only the driver package is
                        // deleted and no device is removed.
                        if (!string.IsNullOrEmpty(deviceInstanceName))
                        {
                            Logger.Instance.Log(LogLevel.Standard, "Removing device: " + deviceInstanceName);
                            // Its result is merged into the overall result with the same rule as
                            // the uninstall step.
                            returnCode = RemoveDevice(deviceInstanceName);
                            if (pnpInstallerReturnCodes != PnPInstallerReturnCodes.RebootRequired && 
                                returnCode == PnPInstallerReturnCodes.RebootRequired)
                            {
                                pnpInstallerReturnCodes = PnPInstallerReturnCodes.RebootRequired;
                            }
                            else
                            {
                                switch (returnCode)
                                {
                                    case PnPInstallerReturnCodes.Success:
                                    case PnPInstallerReturnCodes.RebootRequired:
                                        break;
                                    default:
                                        Logger.Instance.Log(LogLevel.Error, "Failed to remove device");
                                        return returnCode;
                                }
                            }
                        }
                    }
                }
            }

            Logger.Instance.Log(LogLevel.Verbose, "Finished uninstalling INFs");

            return pnpInstallerReturnCodes;
        }

        /// <summary>
        /// Takes the published name (such as an oem*.inf file name), not a source INF path.
        /// /uninstall also removes the driver from devices that use it.
        /// </summary>
        public virtual PnPInstallerReturnCodes UninstallInf(string publishedInfName)
        {
            var pnpInstallerReturnCodes = PnPInstallerReturnCodes.Success;
            int exitCode;
            string pnpUtilResult;

            exitCode = _pnpDevice.RunPnPUtil("/delete-driver \"" + publishedInfName + "\" /uninstall", out pnpUtilResult);
            Logger.Instance.Log(LogLevel.Standard, "\n" + pnpUtilResult);

            if (exitCode == 0x103)
            {
                exitCode = 0x0;
            }
            else if(exitCode == 0xBC2)
            {
                pnpInstallerReturnCodes = PnPInstallerReturnCodes.RebootRequired;
            } 
            else if (exitCode == 0x490)
            {
                // Exit code 0x490 returns NotFound at once, without logging an error here.
                return PnPInstallerReturnCodes.NotFound;
            }

            switch (exitCode)
            {
                case 0x0:
                    break;
                case 0xBC2:
                    // Success, but reboot is required
                    break;
                default:
                    Logger.Instance.Log(LogLevel.Error, string.Format("Failed to uninstall INF {0}, error code: {1}", publishedInfName, exitCode));
                    pnpInstallerReturnCodes = PnPInstallerReturnCodes.Error;
                    break;
            }

            return pnpInstallerReturnCodes;
        }

        public virtual PnPInstallerReturnCodes RemoveDevice(string deviceInstanceName)
        {
            var pnpInstallerReturnCodes = PnPInstallerReturnCodes.Success;
            int exitCode;
            string pnpUtilResult;

            // Unlike install and uninstall, the pnputil output from /remove-device is not logged.
            exitCode = _pnpDevice.RunPnPUtil("/remove-device \"" + deviceInstanceName + "\"", out pnpUtilResult);

            if (exitCode == 0x103)
            {
                exitCode = 0x0;
            }
            else if (exitCode == 0xBC2)
            {
                pnpInstallerReturnCodes = PnPInstallerReturnCodes.RebootRequired;
            }

            switch (exitCode)
            {
                case 0x0:
                    break;
                case 0xBC2:
                    // Success, but reboot is required
                    break;
                default:
                    Logger.Instance.Log(LogLevel.Error, string.Format("Failed to remove device {0}, error code: {1}", deviceInstanceName, exitCode));
                    pnpInstallerReturnCodes = PnPInstallerReturnCodes.Error;
                    break;
            }

            return pnpInstallerReturnCodes;
        }

        public virtual PnPInstallerReturnCodes RefreshDevices()
        {
            var pnpInstallerReturnCodes = PnPInstallerReturnCodes.Success;
            int exitCode;
            string pnpUtilResult;

            // /scan-devices asks pnputil to rescan for hardware changes; its exit code is mapped
            // the same way as in the other commands.
            exitCode = _pnpDevice.RunPnPUtil("/scan-devices", out pnpUtilResult);

            if (exitCode == 0x103)
            {
                exitCode = 0x0;
            }
            else if (exitCode == 0xBC2)
            {
                pnpInstallerReturnCodes = PnPInstallerReturnCodes.RebootRequired;
            }

            switch (exitCode)
            {
                case 0x0:
                    break;
                case 0xBC2:
                    // Success, but reboot is required
                    break;
                default:
                    Logger.Instance.Log(LogLevel.Error, string.Format("Failed to refresh devices, error code: {0}", exitCode));
                    pnpInstallerReturnCodes = PnPInstallerReturnCodes.Error;
                    break;
            }

            return pnpInstallerReturnCodes;
        }

        /// <summary>
        /// Removes published copies of earlier installs of the given INFs, matched by CatalogFile
        /// and class GUID rather than by hash, so copies built from other versions of the same INF
        /// are also found.
        /// </summary>
        public virtual PnPInstallerReturnCodes UninstallRelatedInfs(List<string> infFiles)
        {
            var pnpInstallerReturnCodes = PnPInstallerReturnCodes.Success;
            List<string> relatedInfFiles = new();

            // PublishedINFsPath must be set; a null path throws ArgumentNullException before any
            // INF is read.
            string publishedInfsPath = _fileSystem!.PublishedINFsPath;
            if (publishedInfsPath == null)
            {
                throw new ArgumentNullException(nameof(publishedInfsPath));
            }

            Logger.Instance.Log(LogLevel.Standard, "Uninstalling related INFs...");

            List<string> installedInfsCatalogFiles = new();
            List<string> installedInfsClassGuids = new();
            // The two lists are filled in step, so index i in both refers to the same INF. The
            // match below relies on this pairing.
            foreach (var infFile in infFiles)
            {
                string fullPath = Path.Combine(Directory.GetCurrentDirectory(), infFile);
                var catalogFile = _pnpDevice!.GetCatalogFileFromINF(fullPath);
                var classGuid = _pnpDevice!.GetClassGuidFromINF(fullPath);
                installedInfsCatalogFiles.Add(catalogFile);
                installedInfsClassGuids.Add(classGuid);
            }

            // Only oem*.inf files at the top level of the published INF directory are checked. A
            // file with an empty CatalogFile or class GUID is never selected.
            foreach (var oemInfFile in _fileSystem!.GetFilesFromDirectory(publishedInfsPath, "oem*.inf", SearchOption.TopDirectoryOnly))
            {
                var oemInfCatalogFile = _pnpDevice!.GetCatalogFileFromINF(oemInfFile);
                var oemInfClassGuid = _pnpDevice!.GetClassGuidFromINF(oemInfFile);

                // Having the same CatalogFile name and ClassGuid means that it is most likely a PnP driver we tried to install earlier.
                // If it is then we plan to remove it as part of uninstallation process.
                if (!string.IsNullOrEmpty(oemInfCatalogFile) &&
                    !string.IsNullOrEmpty(oemInfClassGuid) &&
                    installedInfsCatalogFiles.Where((catalogFile, i) => catalogFile == oemInfCatalogFile && installedInfsClassGuids[i] == oemInfClassGuid).Any())
                {
                    // Only the file name is kept, because UninstallInf passes it to pnputil as the
                    // published name.
                    relatedInfFiles.Add(Path.GetFileName(oemInfFile));
                }
            }

            // Uses the same result merging as UninstallInfs, but no device instances are looked up
            // or removed here.
            foreach (var infFile in relatedInfFiles)
            {
                PnPInstallerReturnCodes returnCode = UninstallInf(infFile);
                if (pnpInstallerReturnCodes != PnPInstallerReturnCodes.RebootRequired && returnCode == PnPInstallerReturnCodes.RebootRequired)
                {
                    pnpInstallerReturnCodes = PnPInstallerReturnCodes.RebootRequired;
                }
                else
                {
                    switch (returnCode)
                    {
                        case PnPInstallerReturnCodes.Success:
                        case PnPInstallerReturnCodes.RebootRequired:
                            break;
                        default:
                            Logger.Instance.Log(LogLevel.Error, "Failed to uninstall INF: " + infFile);
                            return returnCode;
                    }
                }
            }

            return pnpInstallerReturnCodes;
        }

        // getPublishedInfName should be called before install
        // this method (getDeviceInstanceName) should be called after install
        private string GetDeviceInstanceName(string infPath, string publishedInfName)
        {
            // The class GUID is re-read from the source INF, so that file must still be readable
            // at this point.
            var classGuid = _pnpDevice!.GetClassGuidFromINF(infPath);

            var deviceInstanceName = _pnpDevice!.GetPnPDeviceInstance(classGuid, publishedInfName);

            return deviceInstanceName;
        }
    }
}
