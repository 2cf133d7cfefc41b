/*
 * Installs, removes and inspects packaged Windows apps by running Appx PowerShell cmdlets through
 * IOsExecute. When perMachine is true it uses the provisioned cmdlets against the running system
 * (-Online); otherwise it uses the per-user ones. Every value put into a command is single-quote
 * escaped first. Package identity comes straight from the package file, opened as a zip, by
 * parsing AppxManifest.xml through the injected XML wrapper. Empty inputs are logged and thrown as
 * InvalidOperationException, except in IsAppInstalled; command failures are logged and reported as
 * false or null.
 */
using CommonUtils.OsDebugLog;
using CommonUtils.OsExecute;
using CommonUtils.OsFiles;
using CommonUtils.OsFiles.XmlDocumentWrapper;
using CommonUtils.OsSystem.UWP;
using CommonUtils.OsSystem.UWP.Data;
using CommonUtils.Utils;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;

namespace CommonUtils.OsSystem.UWP
{
    public class AppInstallerWrapper : IAppInstallerWrapper
    {
        private readonly ILogger<LogLevel> _logger;
        private readonly IOsExecute _osExecute;
        private readonly IZipFileWrapper _zipFileWrapper;
        private readonly IXmlDocumentWrapperProvider _xmlDocumentWrapperProvider;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Taken relative to the package file's folder; only .appx files directly inside it count
        /// as dependencies.
        /// </summary>
        private const string DEPENDENCIES_RELATIVE_PATH = @"Dependencies\x64";

        public AppInstallerWrapper(AppInstallerWrapperContext appInstallerWrapperContext)
        {
            _logger = appInstallerWrapperContext.Logger;
            _osExecute = appInstallerWrapperContext.OsExecute;
            _zipFileWrapper = appInstallerWrapperContext.ZipFileWrapper;
            _xmlDocumentWrapperProvider = appInstallerWrapperContext.XmlDocumentWrapperProvider;
            _fileSystem = appInstallerWrapperContext.FileSystem;
        }

        /// <summary>
        /// Installs dependencies first, in the order GetFilesFromDirectory returns them, and stops
        /// at the first failure without touching the main package. A missing dependency folder is
        /// not an error. A path with no folder part gives an empty directory name, so the lookup
        /// becomes relative to the current directory. Returns true only when every command exits
        /// zero.
        /// </summary>
        public virtual bool Install(string appInstallerFilePath, bool perMachine, bool installDependencies)
        {
            if (string.IsNullOrEmpty(appInstallerFilePath))
            {
                _logger.Log(LogLevel.Error, "AppInstaller file path is null or empty.");
                throw new InvalidOperationException("AppInstaller file path is null or empty.");
            }

            int errorCode;
            string output;
            string appInstallerFilePathEscaped = StringUtils.EscapeSingleQuotedString(appInstallerFilePath);

            if (installDependencies)
            {
                // Expected dependencies path: same folder as the appinstaller file → Dependencies folder → x64 folder → .appx file(s)
                string dependenciesPath = Path.Combine(Path.GetDirectoryName(appInstallerFilePath), DEPENDENCIES_RELATIVE_PATH);
                if (_fileSystem.DirectoryExists(dependenciesPath))
                {
                    string[] dependencyFiles = _fileSystem.GetFilesFromDirectory(dependenciesPath, "*.appx", SearchOption.TopDirectoryOnly);
                    foreach (string dependencyFile in dependencyFiles)
                    {
                        _logger.Log(LogLevel.Standard, $"Installing dependency: {dependencyFile}");
                        string dependencyFileEscaped = StringUtils.EscapeSingleQuotedString(dependencyFile);
                        errorCode = _osExecute.RunPowershell(perMachine ? $"Add-AppxProvisionedPackage -Online -SkipLicense -PackagePath '{dependencyFileEscaped}'" : $"Add-AppxPackage -Path '{dependencyFileEscaped}'", out output);
                        if (errorCode != 0)
                        {
                            _logger.Log(LogLevel.Error, $"Dependency install failed for {dependencyFile}, error code: {errorCode}, output: {output}");
                            return false;
                        }
                    }
                }
            }

            if (perMachine)
            {
                errorCode = _osExecute.RunPowershell($"Add-AppxProvisionedPackage -Online -SkipLicense -PackagePath '{appInstallerFilePathEscaped}'", out output);
            } else
            {
                errorCode = _osExecute.RunPowershell($"Add-AppxPackage -Path '{appInstallerFilePathEscaped}'", out output);
            }

            if (errorCode != 0)
            {
                _logger.Log(LogLevel.Error, $"AppInstaller install failed, error code: {errorCode}, output: {output}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Expects the full name, as GetPackageFullName returns it for the same perMachine value.
        /// The provisioned cmdlet removes by PackageName for all users, and the per-user cmdlet
        /// removes by full package name.
        /// </summary>
        public virtual bool Uninstall(string packageFullName, bool perMachine)
        {
            if (string.IsNullOrEmpty(packageFullName))
            {
                _logger.Log(LogLevel.Error, "Package full name is null or empty.");
                throw new InvalidOperationException("Package full name is null or empty.");
            }

            int errorCode;
            string output;
            string packageFullNameEscaped = StringUtils.EscapeSingleQuotedString(packageFullName);

            if (perMachine)
            {
                errorCode = _osExecute.RunPowershell($"Remove-AppxProvisionedPackage -Online -AllUsers -PackageName '{packageFullNameEscaped}'", out output);
            } else
            {
                errorCode = _osExecute.RunPowershell($"Remove-AppxPackage -Package '{packageFullNameEscaped}'", out output);
            }

            if (errorCode != 0)
            {
                _logger.Log(LogLevel.Error, $"AppInstaller uninstall failed, error code: {errorCode}, output: {output}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null when the query fails or prints nothing, so callers cannot tell a failed
        /// query from a missing package. The provisioned query matches DisplayName with -eq, which
        /// ignores case in PowerShell; the per-user query passes the name to -Name. Trimming drops
        /// the output's surrounding whitespace and newlines.
        /// </summary>
        public virtual string GetPackageFullName(string packageName, bool perMachine)
        {
            if (string.IsNullOrEmpty(packageName))
            {
                _logger.Log(LogLevel.Error, "Package name is null or empty.");
                throw new InvalidOperationException("Package name is null or empty.");
            }

            int errorCode;
            string output;
            string packageNameEscaped = StringUtils.EscapeSingleQuotedString(packageName);

            if (perMachine)
            {
                errorCode = _osExecute.RunPowershell($"Get-AppxProvisionedPackage -Online | Where-Object DisplayName -eq '{packageNameEscaped}' | Select-Object -ExpandProperty PackageName", out output);
            } else
            {
                errorCode = _osExecute.RunPowershell($"Get-AppxPackage -Name '{packageNameEscaped}' | Select-Object -ExpandProperty PackageFullName", out output);
            }

            if (errorCode != 0)
            {
                _logger.Log(LogLevel.Error, $"{nameof(GetPackageFullName)} failed, error code: {errorCode}, output: {output}");
                return null;
            }

            string packageFullName = output.Trim();
            if (string.IsNullOrEmpty(packageFullName))
            {
                packageFullName = null;
            }
            return packageFullName;
        }

        /// <summary>
        /// Unlike the other methods, an empty name returns false here instead of throwing, and
        /// GetPackageFullName's throw is never reached. A failed query also reads as not installed.
        /// </summary>
        public virtual bool IsAppInstalled(string packageName, bool perMachine)
        {
            if (string.IsNullOrEmpty(packageName))
            {
                _logger.Log(LogLevel.Error, "Package name is null or empty.");
                return false;
            }

            return !string.IsNullOrEmpty(GetPackageFullName(packageName, perMachine));
        }

        /// <summary>
        /// FullName includes any folder, so only a root-level AppxManifest.xml matches, in any
        /// letter case. Parsing happens inside the using block because the entry's stream can be
        /// read only while the archive is open.
        /// </summary>
        public virtual AppInstallerIdentity GetAppInstallerIdentity(string appInstallerFilePath)
        {
            if (string.IsNullOrEmpty(appInstallerFilePath))
            {
                _logger.Log(LogLevel.Error, "AppInstaller file path is null or empty.");
                throw new InvalidOperationException("AppInstaller file path is null or empty.");
            }

            using (ZipArchive archive = _zipFileWrapper.Open(appInstallerFilePath, ZipArchiveMode.Read))
            {
                ZipArchiveEntry appxManifestEntry = archive.Entries.FirstOrDefault(e =>
                    e.FullName.Equals("AppxManifest.xml", StringComparison.OrdinalIgnoreCase));
                if (appxManifestEntry == null)
                {
                    _logger.Log(LogLevel.Error, $"AppxManifest.xml not found in AppInstaller file: {appInstallerFilePath}");
                    throw new InvalidOperationException("AppxManifest.xml not found.");
                }

                return ParseAppxManifestXml(appxManifestEntry);
            }
        }

        public virtual Version GetAppVersion(string packageName, bool perMachine)
        {
            if (string.IsNullOrEmpty(packageName))
            {
                _logger.Log(LogLevel.Error, "Package name is null or empty.");
                throw new InvalidOperationException("Package name is null or empty.");
            }

            int errorCode;
            string output;
            string packageNameEscaped = StringUtils.EscapeSingleQuotedString(packageName);

            if (perMachine)
            {
                errorCode = _osExecute.RunPowershell($"Get-AppxProvisionedPackage -Online | Where-Object DisplayName -eq '{packageNameEscaped}' | Select-Object -ExpandProperty Version", out output);
            } else
            {
                errorCode = _osExecute.RunPowershell($"Get-AppxPackage -Name '{packageNameEscaped}' | Select-Object -ExpandProperty Version", out output);
            }

            if (errorCode != 0)
            {
                _logger.Log(LogLevel.Error, $"{nameof(GetAppVersion)} failed, error code: {errorCode}, output: {output}");
                return null;
            }

            string versionText = output.Trim();
            if (string.IsNullOrEmpty(versionText))
            {
                throw new InvalidOperationException("Package version not found.");
            }

            return new Version(versionText);
        }

        /// <summary>
        /// Takes the first element named Identity at any depth, ignoring its XML namespace, and
        /// copies four unqualified attributes from it. All four must be non-empty or the method
        /// throws, so a returned identity always has every field set.
        /// </summary>
        private AppInstallerIdentity ParseAppxManifestXml(ZipArchiveEntry manifestEntry)
        {
            AppInstallerIdentity appInstallerIdentity = new AppInstallerIdentity();
            using (Stream manifestStream = manifestEntry.Open())
            {
                // 1024 * 1024 = 1,048,576 bytes, passed to the loader together with a ban on DTD
                // processing.
                int maxFileSize = 1024 * 1024; // 1MB
                var xmlDoc = _xmlDocumentWrapperProvider.GetXmlDocumentWrapper();
                var xDoc = xmlDoc.Load(manifestStream, maxFileSize, DtdProcessing.Prohibit);

                var identityElement = xDoc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Identity");
                if (identityElement != null)
                {
                    appInstallerIdentity.Name = identityElement.Attribute("Name")?.Value;
                    appInstallerIdentity.Publisher = identityElement.Attribute("Publisher")?.Value;
                    appInstallerIdentity.Version = identityElement.Attribute("Version")?.Value;
                    appInstallerIdentity.ProcessorArchitecture = identityElement.Attribute("ProcessorArchitecture")?.Value;
                } else
                {
                    throw new InvalidOperationException("Identity element not found.");
                }

                if (string.IsNullOrEmpty(appInstallerIdentity.Name) || string.IsNullOrEmpty(appInstallerIdentity.Publisher) ||
                    string.IsNullOrEmpty(appInstallerIdentity.Version) || string.IsNullOrEmpty(appInstallerIdentity.ProcessorArchitecture))
                {
                    throw new InvalidOperationException("Invalid Identity element.");
                }

                return appInstallerIdentity;
            }
        }
    }
}
