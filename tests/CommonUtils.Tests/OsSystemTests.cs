/*
 * Runs OsSystem against the real clock, process table and current user's certificate store. It
 * covers cancellable sleeps, the fixed-width timestamp format, finding, counting and killing
 * processes by name, and installing a certificate file. The process test writes a shell script
 * named with a random token, so only processes it started match that name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CommonUtils.Tests
{
    public class OsSystemTests
    {
        private readonly OsSystem.OsSystem _osSystem = new();

        [Fact]
        public async Task Sleep_EndsEarlyOnCancelAndThrowsOnlyWhenAsked()
        {
            // The token cancels after 100 ms. Without throwOnCancel the 30-second sleep just
            // returns early, and the 10-second bound leaves room for slow machines.
            using var cancel = new CancellationTokenSource(100);
            var watch = Stopwatch.StartNew();
            await _osSystem.Sleep(TimeSpan.FromSeconds(30), cancel.Token);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));

            // With throwOnCancel the same cancellation surfaces as an exception. ThrowsAnyAsync
            // also accepts derived types such as TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                _osSystem.Sleep(TimeSpan.FromSeconds(30), new CancellationTokenSource(100).Token, throwOnCancel: true, realTime: true));

            watch.Restart();
            // Without cancellation, a realTime sleep lasts at least its full length.
            await _osSystem.Sleep(TimeSpan.FromMilliseconds(1500), CancellationToken.None, realTime: true);
            Assert.True(watch.Elapsed >= TimeSpan.FromMilliseconds(1500));
        }

        [Fact]
        public void Timestamps_RoundTripInTheLoggersFormat()
        {
            // The timestamp is the year, month, day, hour, minute and second as fixed-width
            // digits, followed by four fraction digits. So 123 ms becomes 1230, and parsing it
            // gives back the same DateTime.
            var time = new DateTime(2026, 12, 18, 9, 5, 7, 123);
            Assert.Equal("202612180905071230", _osSystem.GetTimestampFromDateTime(time));
            Assert.Equal(time, _osSystem.GetDateTimeFromTimestamp("202612180905071230"));
            // A string not in that layout throws FormatException.
            Assert.Throws<FormatException>(() => _osSystem.GetDateTimeFromTimestamp("2026-12-18"));
        }

        [Fact]
        public void Processes_AreCountedFoundAndKilledByName()
        {
            using var temp = new TempFolder();
            var name = "cu" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The script starts sleep in the background and spins until /proc shows the child's
            // command name is sleep. Only then does it write its arguments to the .args file and
            // wait. The file's appearance therefore signals that everything has started.
            var program = temp.File(name, "#!/bin/sh\nsleep 60 &\nuntil read c < /proc/$!/comm && [ \"$c\" = sleep ]; do :; done\necho \"$@\" > \"$0.args\"\nwait\n");
            File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            // Before anything runs, no process matches and count is 0. KillProcess throws
            // InvalidOperationException by default, but with false as its second argument it
            // returns quietly.
            Assert.False(_osSystem.IsProcessRunning(name, out var count));
            Assert.Equal(0, count);
            Assert.Throws<InvalidOperationException>(() => _osSystem.KillProcess(name));
            _osSystem.KillProcess(name, false);

            _osSystem.StartDebugViewLogs(program, "/tmp/dbg.log");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(program + ".args"), 5000));
            // Exactly one process carries the script's name; the background child is named sleep.
            Assert.True(_osSystem.IsProcessRunning(name, out count));
            Assert.Equal(1, count);
            // The launched program received the log path after /l.
            Assert.Contains("/l /tmp/dbg.log", File.ReadAllText(program + ".args"));
            // StopDebugViewLogs kills the process by the program's name, and afterwards no match
            // remains.
            _osSystem.StopDebugViewLogs(program);
            Assert.False(_osSystem.IsProcessRunning(name, out _));

            Assert.Equal(Environment.ProcessId, _osSystem.GetProcess(Environment.ProcessId).Id);
            Assert.NotNull(_osSystem.GetOSVersion());
        }

        [Fact]
        public void InstallCertificate_AddsTheFilesCertificateToTheStore()
        {
            using var temp = new TempFolder();
            using var key = RSA.Create(2048);
            using var certificate = new CertificateRequest("CN=CommonUtils Install Test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            var path = temp.File("install.cer");
            File.WriteAllBytes(path, certificate.Export(X509ContentType.Cert));

            // The certificate goes into the current user's My store. The test looks it up by
            // thumbprint and then removes it, which is why the store is opened ReadWrite.
            _osSystem.InstallCertificate(path, StoreName.My, StoreLocation.CurrentUser);

            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false);
            Assert.Single(found);
            store.Remove(found[0]);
        }
    }
}
