/*
 * Drives PnPInstaller, PnPDevice and both PnPUtil executors against the pnputil and device list
 * the tests run, whose state lives under SystemRoot. Published INFs are files in the INF folder,
 * and devices are lines in devices.txt next to it. The constructor empties that folder and
 * rewrites devices.txt, so publishing always starts again at oem1.inf. ScriptedPnPDevice logs
 * every pnputil argument string and can replace exit code and output, falling back to the real
 * call when its script returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommonUtils.OsFiles;
using CommonUtils.OsSystem.PnP;
using CommonUtils.OsSystem.PnP.Context;
using Xunit;
using RC = CommonUtils.OsSystem.PnP.ReturnCodes.PnPInstallerReturnCodes;

namespace CommonUtils.Tests
{
    /// <summary>
    /// PnP jobs through the pnputil and cfgmgr32 stand-ins, whose store and device list are reset
    /// for each test.
    /// </summary>
    [Collection("Serial")]
    public class PnPTests : IDisposable
    {
        private const string NET = "{4d36e972-e325-11ce-bfc1-08002be10318}";
        private const string HARDWARE_ID = @"PCI\VEN_8086&DEV_1234&SUBSYS_00008086";
        private const string DEVICE = HARDWARE_ID + @"\3&11583659&0&10";
        private static readonly string STORE = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "INF");
        private readonly TempFolder _temp = new();

        /// <summary>
        /// A PnPDevice whose pnputil answers come from the test's script where it has one.
        /// </summary>
        private class ScriptedPnPDevice : PnPDevice
        {
            public readonly List<string> Commands = new();
            /// <summary>
            /// Returning null defers to the base RunPnPUtil. A (code, text) pair is returned as the
            /// exit code and output.
            /// </summary>
            public Func<string, (int, string)?> Script = _ => null;

            public override int RunPnPUtil(string args, out string result)
            {
                Commands.Add(args);
                var answer = Script(args);
                if (answer == null)
                {
                    return base.RunPnPUtil(args, out result);
                }
                result = answer.Value.Item2;
                return answer.Value.Item1;
            }
        }

        private class Win10_20H1System : OsSystem.OsSystem
        {
            /// <summary>
            /// Reports build 19041, which makes UninstallInfs also remove the bound device. The
            /// default OsSystem does not produce that step, as the second half of that test shows.
            /// </summary>
            public override Version GetOSVersion() => new(10, 0, 19041, 0);
        }

        public PnPTests()
        {
            Directory.CreateDirectory(STORE);
            foreach (var file in Directory.GetFiles(STORE))
            {
                File.Delete(file);
            }
            // Each line is tab-separated: instance id, class GUID, an empty field, and present or
            // absent. Only the first device's hardware id matches HARDWARE_ID.
            File.WriteAllText(Path.Combine(STORE, "..", "devices.txt"),
                $"{DEVICE}\t{NET}\t\tpresent\nPCI\\VEN_8086&DEV_9999\\4&1\t{NET}\t\tabsent\nPCI\\VEN_10EC&DEV_8168\\4&2\t{NET}\t\tpresent\n");
        }

        public void Dispose() => _temp.Dispose();

        /// <summary>
        /// Writes a minimal INF whose catalog, hardware id and version can vary. Two INFs that
        /// differ only in version are different files to the store.
        /// </summary>
        private string Inf(string name, string catalog = "a.cat", string hardwareId = HARDWARE_ID, string version = "1.0.0.0") =>
            _temp.File(name, $"[Version]\r\nClassGuid={NET}\r\nCatalogFile={catalog}\r\nDriverVer=01/01/2026,{version}\r\n[Models]\r\n%Dev%=Install, {hardwareId}\r\n");

        private static PnPInstaller Installer(IPnPDevice pnpDevice = null, OsSystem.IOsSystem osSystem = null) => new(new PnPInstallerContext
        {
            FileSystem = new FileSystem(new DirectoryInfoWrapper()),
            PnPDevice = pnpDevice ?? new PnPDevice(),
            OsSystem = osSystem ?? new OsSystem.OsSystem()
        });

        private static string[] Published() => Array.ConvertAll(Directory.GetFiles(STORE), Path.GetFileName);

        [Fact]
        public void InstallInfs_PublishesAndBindsThem()
        {
            var a = Inf("a.inf");
            var b = Inf("b.inf", "b.cat", @"USB\VID_0001", "2.0.0.0");
            var pnpDevice = new PnPDevice();

            // Two INFs are published in order as oem1.inf and oem2.inf. Only a.inf's hardware id
            // matches DEVICE, so only oem1.inf is bound to it.
            Assert.Equal(RC.Success, Installer(pnpDevice).InstallInfs(new List<string> { a, b }));

            Assert.Equal("oem1.inf", pnpDevice.GetPublishedInfName(a));
            Assert.Equal("oem2.inf", pnpDevice.GetPublishedInfName(b));
            // c.inf differs from a.inf only in version and was never installed, so it has no
            // published name.
            Assert.Equal("", pnpDevice.GetPublishedInfName(Inf("c.inf", version: "3.0.0.0")));
            Assert.Equal(DEVICE, pnpDevice.GetPnPDeviceInstance(NET, "oem1.inf"));
            Assert.Equal("", pnpDevice.GetPnPDeviceInstance(NET, "oem2.inf"));
        }

        [Fact]
        public void InstallInfs_StopsWithErrorAtAFailingInf()
        {
            var installer = Installer();
            // The first INF does not exist, so InstallInfs returns Error without going on to a.inf
            // and the store stays empty.
            Assert.Equal(RC.Error, installer.InstallInfs(new List<string> { _temp.File("missing.inf"), Inf("a.inf") }));
            Assert.Empty(Published());
            Assert.Equal(RC.Success, installer.InstallInf(Inf("a.inf")));
            Assert.Equal(new[] { "oem1.inf" }, Published());
        }

        [Fact]
        public void ReturnCodes_CarryRebootRequiredOverAndStopAtErrors()
        {
            // One code is dequeued per pnputil call. The first InstallInfs gets 0xBC2, 0x103 and 0
            // and reports RebootRequired. The second gets 0xBC2 then 5 and stops with Error before
            // c.inf. UninstallInf receives 0x490, reported as NotFound, and RefreshDevices
            // receives the last 0xBC2.
            var codes = new Queue<int>(new[] { 0xBC2, 0x103, 0, 0xBC2, 5, 0x490, 0xBC2 });
            var installer = Installer(new ScriptedPnPDevice { Script = _ => (codes.Dequeue(), "") });
            var infs = new List<string> { "a.inf", "b.inf", "c.inf" };

            Assert.Equal(RC.RebootRequired, installer.InstallInfs(infs));
            Assert.Equal(RC.Error, installer.InstallInfs(infs));
            Assert.Equal(RC.NotFound, installer.UninstallInf("oem1.inf"));
            Assert.Equal(RC.RebootRequired, installer.RefreshDevices());
        }

        [Fact]
        public void UninstallInfs_UninstallsPublishedInfsAndLogsUnknownOnes()
        {
            var a = Inf("a.inf");
            var installer = Installer();
            installer.InstallInf(a);
            var never = Inf("never.inf", version: "9.9.9.9");

            // never.inf was never installed. Its lookup fails, the message is logged, and the call
            // still reports Success after uninstalling a.inf.
            var log = RecordingLogger.During(() => Assert.Equal(RC.Success, installer.UninstallInfs(new List<string> { a, never })));

            Assert.Contains("Could not find published INF name for INF: " + never, log.Messages);
            Assert.Empty(Published());
            Assert.Equal("", new PnPDevice().GetPnPDeviceInstance(NET, "oem1.inf"));
        }

        [Fact]
        public void UninstallInfs_RemovesTheDeviceFromWindows10_20H1On()
        {
            var a = Inf("a.inf");
            Installer().InstallInf(a);
            var pnpDevice = new ScriptedPnPDevice();

            // With the build-19041 OsSystem, uninstalling a.inf also runs /remove-device with the
            // bound instance id in quotes, and the device disappears from the full list.
            Assert.Equal(RC.Success, Installer(pnpDevice, new Win10_20H1System()).UninstallInfs(new List<string> { a }));

            Assert.Contains($"/remove-device \"{DEVICE}\"", pnpDevice.Commands);
            Assert.False(new PnPDevice().IsPnPDeviceExists("DEV_1234", false));

            // RefreshDevices brings the device back before reinstalling. The default OsSystem then
            // uninstalls without any /remove-device command.
            Installer().RefreshDevices();
            Installer().InstallInf(a);
            pnpDevice.Commands.Clear();
            Assert.Equal(RC.Success, Installer(pnpDevice).UninstallInfs(new List<string> { a }));
            Assert.DoesNotContain(pnpDevice.Commands, command => command.StartsWith("/remove-device"));
        }

        [Fact]
        public void RemoveDeviceAndRefreshDevices_ChangeWhichDevicesExist()
        {
            var installer = Installer();
            Assert.Equal(RC.Success, installer.RemoveDevice(DEVICE));
            Assert.False(new PnPDevice().IsPnPDeviceExists("DEV_1234", false));
            // Removing an already removed device returns Error. RefreshDevices restores it as
            // present.
            Assert.Equal(RC.Error, installer.RemoveDevice(DEVICE));
            Assert.Equal(RC.Success, installer.RefreshDevices());
            Assert.True(new PnPDevice().IsPnPDeviceExists("DEV_1234", true));
        }

        [Fact]
        public void UninstallRelatedInfs_UninstallsPublishedInfsOfTheSameCatalogAndClass()
        {
            var installer = Installer();
            installer.InstallInf(Inf("a.inf"));
            installer.InstallInf(Inf("other.inf", "other.cat"));
            installer.InstallInf(Inf("a2.inf", version: "2.0.0.0"));

            // a3.inf was never installed but shares a.cat and the class with a.inf and a2.inf.
            // Their published copies, oem1.inf and oem3.inf, are removed, while other.cat's
            // oem2.inf stays.
            Assert.Equal(RC.Success, installer.UninstallRelatedInfs(new List<string> { Inf("a3.inf", version: "3.0.0.0") }));

            Assert.Equal(new[] { "oem2.inf" }, Published());
        }

        [Fact]
        public void IsPnPDeviceExists_CountsIntelDevicesPresentOrAll()
        {
            var pnpDevice = new PnPDevice();
            // DEV_9999 is listed only as absent, so it counts only when absent devices are
            // included. VEN_10EC is present, but only vendor 8086 devices count, so it gives
            // false.
            Assert.True(pnpDevice.IsPnPDeviceExists("DEV_1234", true));
            Assert.False(pnpDevice.IsPnPDeviceExists("DEV_9999", true));
            Assert.True(pnpDevice.IsPnPDeviceExists("DEV_9999", false));
            Assert.False(new PnPDevice().IsPnPDeviceExists("VEN_10EC", true));
        }

        [Fact]
        public void DetectPnPUtilLanguage_ReadsTheBanner()
        {
            var pnpDevice = new PnPDevice();
            // A null banner defaults to EN_US. The German banner is recognized despite surrounding
            // spaces and a carriage return, and an unknown banner gives null.
            Assert.Equal(PnPUtilLanguage.EN_US, pnpDevice.DetectPnPUtilLanguage(null));
            Assert.Equal(PnPUtilLanguage.DE_DE, pnpDevice.DetectPnPUtilLanguage(" Microsoft-PnP-Hilfsprogramm \r"));
            Assert.Null(pnpDevice.DetectPnPUtilLanguage("Some Utility"));
        }

        [Fact]
        public void Win11_24H2Executor_ReadsXmlOutput()
        {
            var a = Inf("a.inf");
            Installer().InstallInf(a);
            var executor = new PnPUtilExecutorForWin11_24H2OrLater(new PnPDevice());

            // The 24H2 executor finds the published name by the INF's SHA384 and matches the
            // published name without regard to case, so OEM1.INF finds the device.
            Assert.Equal("oem1.inf", executor.GetPublishedInfName(NET, new FileSystem(null).CalculateSHA384(a)));
            Assert.Equal("", executor.GetPublishedInfName(NET, "other"));
            Assert.Equal(DEVICE, executor.GetPnPDeviceInstance(NET, "OEM1.INF"));
            Assert.Equal("", executor.GetPnPDeviceInstance(NET, "oem2.inf"));

            // Driver queries get the truncated XML <PnpUtil> and device queries a blank string.
            // Neither can be parsed, so both lookups throw InvalidOperationException.
            var broken = new ScriptedPnPDevice { Script = args => (0, args.Contains("drivers") ? "<PnpUtil>" : " ") };
            executor = new PnPUtilExecutorForWin11_24H2OrLater(broken);
            Assert.Throws<InvalidOperationException>(() => executor.GetPublishedInfName(NET, ""));
            Assert.Throws<InvalidOperationException>(() => executor.GetPnPDeviceInstance(NET, ""));
        }

        [Fact]
        public void Win11_23H2Executor_ReadsTheKeysOfTheBannersLanguage()
        {
            var a = Inf("a.inf");
            Installer().InstallInf(a);
            // The German output uses that language's keys. The device listing mixes an instance
            // bound to oem7.inf and one with no driver name before DEVICE, so the executor must
            // pick the instance whose driver is oem1.inf.
            var german = new ScriptedPnPDevice
            {
                Script = args => (0, args.StartsWith("/enum-drivers")
                    ? "Microsoft-PnP-Hilfsprogramm\n\nVeröffentlichter Name:  oem1.inf\n"
                    : $"Microsoft-PnP-Hilfsprogramm\n\nInstanz-ID:  OTHER\\1\nTreibername:  oem7.inf\n\nInstanz-ID:  OTHER\\2\n\nInstanz-ID:  {DEVICE}\nTreibername:  oem1.inf\n")
            };
            var executor = new PnPUtilExecutorForWin11_23H2OrEarlier(german);

            Assert.Equal("oem1.inf", executor.GetPublishedInfName(NET, new FileSystem(null).CalculateSHA384(a)));
            Assert.Equal(DEVICE, executor.GetPnPDeviceInstance(NET, "oem1.inf"));

            // A banner matching no known language throws even though an English key follows. A
            // nonzero pnputil exit code also throws.
            var unknown = new ScriptedPnPDevice { Script = _ => (0, "PnP\nPublished Name: oem1.inf") };
            Assert.Throws<InvalidOperationException>(() => new PnPUtilExecutorForWin11_23H2OrEarlier(unknown).GetPublishedInfName(NET, ""));
            var failing = new ScriptedPnPDevice { Script = _ => (1, "") };
            Assert.Throws<InvalidOperationException>(() => new PnPUtilExecutorForWin11_23H2OrEarlier(failing).GetPublishedInfName(NET, ""));
        }
    }
}
