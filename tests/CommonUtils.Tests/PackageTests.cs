/*
 * Runs AppInstallerWrapper, WingetWrapper and OsExecute end to end through real process launches.
 * It checks their return values and the files the launched tools leave under the SystemRoot
 * folder. Package builds a minimal appx: a zip with an AppxManifest.xml whose Identity holds name,
 * publisher, version and x64, or only a readme when the name is null. AppInstaller wires the
 * wrapper to the global Logger and real file, zip and XML helpers. Each instance owns a
 * TempFolder, disposed through IDisposable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using CommonUtils.OsDebugLog;
using CommonUtils.OsFiles;
using CommonUtils.OsFiles.XmlDocumentWrapper;
using CommonUtils.OsSystem.UWP;
using CommonUtils.OsSystem.UWP.Data;
using Xunit;

namespace CommonUtils.Tests
{
    /// <summary>
    /// Appx packages, winget and OsExecute through the real OsExecute and the stand-ins.
    /// </summary>
    [Collection("Serial")]
    public class PackageTests : IDisposable
    {
        private static readonly string ROOT = Environment.GetEnvironmentVariable("SystemRoot");
        private readonly TempFolder _temp = new();
        private readonly OsExecute.OsExecute _osExecute = new();

        public void Dispose() => _temp.Dispose();

        private string Package(string path, string name, string version = "1.2.3.4")
        {
            var manifest = $"<Package xmlns='http://schemas.microsoft.com/appx/manifest/foundation/windows10'><Identity Name='{name}' " +
                $"Publisher='CN=Example' Version='{version}' ProcessorArchitecture='x64'/></Package>";
            // The temp helper returns the full path. The file is deleted so ZipFile.Open in Create
            // mode, which will not overwrite an existing file, can create it.
            path = _temp.File(path, "");
            File.Delete(path);
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            // With a null name the archive has no manifest. That yields the broken package used by
            // the error-path test.
            using var writer = new StreamWriter(archive.CreateEntry(name == null ? "readme.txt" : "AppxManifest.xml").Open());
            writer.Write(manifest);
            return path;
        }

        private AppInstallerWrapper AppInstaller() => new(new AppInstallerWrapperContext
        {
            Logger = Logger.Instance,
            OsExecute = _osExecute,
            ZipFileWrapper = new ZipFileWrapper(),
            XmlDocumentWrapperProvider = new XmlDocumentWrapperProvider(),
            FileSystem = new FileSystem(new DirectoryInfoWrapper())
        });

        /// <summary>
        /// Returns empty text for a missing file, so the EndsWith checks fail as assertions instead
        /// of throwing.
        /// </summary>
        private static string Read(string name) => File.Exists(Path.Combine(ROOT, name)) ? File.ReadAllText(Path.Combine(ROOT, name)) : "";

        [Fact]
        public void AppInstaller_InstallsQueriesAndUninstallsPerUserAndPerMachine()
        {
            var appInstaller = AppInstaller();
            var app = Package("app/Example.App.appx", "Example.App");
            // This package sits under the app's folder as a dependency. Installing the app also
            // installs it, as the IsAppInstalled check for Example.Runtime shows.
            Package(@"app/Dependencies\x64/Example.Runtime.appx", "Example.Runtime", "9.0.0.0");
            var identity = appInstaller.GetAppInstallerIdentity(app);
            Assert.Equal(("Example.App", "CN=Example", "1.2.3.4", "x64"), (identity.Name, identity.Publisher, identity.Version, identity.ProcessorArchitecture));

            // The same cycle runs per user and then per machine. A second Uninstall of the same
            // full name returns false.
            foreach (var perMachine in new[] { false, true })
            {
                Assert.True(appInstaller.Install(app, perMachine, true));
                Assert.True(appInstaller.IsAppInstalled("Example.App", perMachine));
                Assert.True(appInstaller.IsAppInstalled("Example.Runtime", perMachine));
                var fullName = appInstaller.GetPackageFullName("Example.App", perMachine);
                // The full name is Name_Version_Architecture followed by two underscores and a
                // 13-character lowercase alphanumeric publisher id.
                Assert.Matches(@"^Example\.App_1\.2\.3\.4_x64__[0-9a-z]{13}$", fullName);
                Assert.Equal(new Version(1, 2, 3, 4), appInstaller.GetAppVersion("Example.App", perMachine));
                Assert.True(appInstaller.Uninstall(fullName, perMachine));
                Assert.False(appInstaller.IsAppInstalled("Example.App", perMachine));
                Assert.False(appInstaller.Uninstall(fullName, perMachine));
            }
            // The dependency is still installed per user after the app's removal, so its version
            // can be read before it is cleaned up here.
            Assert.Equal(new Version(9, 0, 0, 0), appInstaller.GetAppVersion("Example.Runtime", false));
            Assert.True(appInstaller.Uninstall(appInstaller.GetPackageFullName("Example.Runtime", false), false));
        }

        [Fact]
        public void AppInstaller_TakesItsErrorPaths()
        {
            var appInstaller = AppInstaller();
            var broken = Package("broken.appx", null);
            // Empty or null paths and names throw InvalidOperationException. In contrast,
            // IsAppInstalled with an empty name and Install of the manifest-less package return
            // false, even though reading that package's identity throws.
            Assert.Throws<InvalidOperationException>(() => appInstaller.Install("", false, false));
            Assert.Throws<InvalidOperationException>(() => appInstaller.Uninstall(null, true));
            Assert.Throws<InvalidOperationException>(() => appInstaller.GetPackageFullName("", false));
            Assert.Throws<InvalidOperationException>(() => appInstaller.GetAppInstallerIdentity(""));
            Assert.Throws<InvalidOperationException>(() => appInstaller.GetAppInstallerIdentity(broken));
            Assert.False(appInstaller.IsAppInstalled("", false));
            Assert.False(appInstaller.Install(broken, false, true));
            // An unknown name gives null from GetPackageFullName, while GetAppVersion throws.
            Assert.Null(appInstaller.GetPackageFullName("Not.Installed", true));
            Assert.Throws<InvalidOperationException>(() => appInstaller.GetAppVersion("Not.Installed", false));
        }

        [Fact]
        public void Winget_InstallsListsUninstallsAndOpensTheStore()
        {
            var winget = new WingetWrapper(_osExecute);
            // These calls complete before returning, so IsInstalled right after reflects the
            // change. Uninstalling twice returns false the second time.
            Assert.True(winget.Install("9NBLGGH4NNS1"));
            Assert.True(winget.IsInstalled("9NBLGGH4NNS1"));
            Assert.True(winget.Uninstall("9NBLGGH4NNS1"));
            Assert.False(winget.IsInstalled("9NBLGGH4NNS1"));
            Assert.False(winget.Uninstall("9NBLGGH4NNS1"));

            // This overload returns the launched process id. The test then polls up to 10 seconds
            // until the product shows as installed.
            Assert.True(winget.Install("9WZDNCRFJ3TJ", out var processId));
            Assert.True(processId > 0);
            Assert.True(SpinWait.SpinUntil(() => winget.IsInstalled("9WZDNCRFJ3TJ"), 10000));
            winget.Uninstall("9WZDNCRFJ3TJ");

            var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // XDG_DATA_HOME points at the empty temp folder only while the wrapper is constructed.
            // Install still returns false with processId -1 afterwards, so the test relies on
            // winget being located at construction.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _temp.Path);
            var absent = new WingetWrapper(_osExecute);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            Assert.False(absent.Install("9WZDNCRFJ3TJ", out processId));
            Assert.Equal(-1, processId);

            Assert.True(winget.RunMicrosoftStore());
            // Without an id the store opens at its root URI. With an id it opens the product page,
            // and the & is percent-encoded as %26.
            Assert.True(winget.RunMicrosoftStore("9WZDNCRFJ3TJ&x"));
            Assert.EndsWith("ms-windows-store:\nms-windows-store://pdp/?productid=9WZDNCRFJ3TJ%26x\n", Read("PowerShell/started.txt"));
        }

        [Fact]
        public void OsExecute_RunsWaitsAndTimesOut()
        {
            // The script writes its arguments next to itself and exits with code 3, so both the
            // argument passing and the exit code can be observed.
            var script = _temp.File("script.sh", "#!/bin/sh\necho \"$@\" > \"$0.args\"\nexit 3\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // When waiting, Run returns the exit code. With false it returns 0 immediately, and
            // the real exit code comes from the Process. A program that cannot start gives -1.
            Assert.Equal(3, _osExecute.Run(script, "a b", out Process _));
            Assert.Equal("a b\n", File.ReadAllText(script + ".args"));
            Assert.Equal(0, _osExecute.Run(script, "", out Process process, false));
            process.WaitForExit();
            Assert.Equal(3, process.ExitCode);
            Assert.Equal(-1, _osExecute.Run(_temp.File("missing"), "", out Process _));

            // The capturing overload must read all 2000 lines of output within the 60-second
            // limit. The check for 2000 between newlines confirms the final line arrived.
            Assert.Equal(0, _osExecute.Run("seq", "2000", false, out string output, 60000));
            Assert.Equal(2000, output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.Contains("\n2000\n", output);
            var watch = Stopwatch.StartNew();
            // A 500 ms timeout on a 30-second sleep returns nonzero well before the command would
            // finish.
            Assert.NotEqual(0, _osExecute.Run("sleep", "30", false, out _, 500));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void OsExecute_RunsPowerShellAndOpensWebsites()
        {
            // Both overloads return the script's exit code. Each start appends its argument to
            // started.txt, which is why the file ends with first then second.
            Assert.Equal(0, _osExecute.RunPowershell("start 'first'"));
            Assert.Equal(0, _osExecute.RunPowershell("start 'second'", out var output));
            Assert.EndsWith("first\nsecond\n", Read("PowerShell/started.txt"));
            // An unknown command gives exit code 1, with the error text in the captured output.
            Assert.Equal(1, _osExecute.RunPowershell("Get-Nothing", out output));
            Assert.Contains("'Get-Nothing' is not recognized", output);

            // OpenWebsite does not wait for the opener, hence the 10-second poll for the URL line.
            _osExecute.OpenWebsite("https://example.com/?a=1");
            Assert.True(SpinWait.SpinUntil(() => Read("opened.txt").EndsWith("https://example.com/?a=1\n"), 10000));
        }
    }
}
