/*
 * Wraps operating-system services behind virtual methods: OS version, plain and wall-clock sleeps,
 * Windows Error Reporting crash-dump registry keys, DebugView logging, process lookup and killing,
 * a timestamp format and certificate installation. No state is kept between calls apart from the
 * constants, so each method works alone. Start and stop pairs meet only through the registry key
 * or process name they share. StopDebugViewLogs goes through KillProcess with the tool's file
 * name.
 */
using CommonUtils.OsFiles;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace CommonUtils.OsSystem
{
    public class OsSystem : IOsSystem
    {
        // Windows Error Reporting writes a dump of each crashing process that has a key here.
        private const string LOCAL_DUMPS_KEY = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps";
        private const int LOCAL_DUMPS_FULL_DUMP = 2;
        private const int LOCAL_DUMPS_COUNT = 10;

        // The timestamp format the Logger names its files with.
        private const string TIMESTAMP_FORMAT = "yyyyMMddHHmmssffff";

        // How often a real-time sleep compares the wall clock with its deadline.
        private static readonly TimeSpan REAL_TIME_POLL = TimeSpan.FromSeconds(1);

        public virtual Version GetOSVersion()
        {
            return Environment.OSVersion.Version;
        }

        public virtual void Sleep(int millisecondsTimeout)
        {
            Thread.Sleep(millisecondsTimeout);
        }

        /// <summary>
        /// Waits for the timeout or until cancelled; a cancellation throws only with throwOnCancel.
        /// With realTime the wait ends by the wall clock, so time the machine spent asleep counts.
        /// </summary>
        public virtual async Task Sleep(TimeSpan timeout, CancellationToken cancellationToken, bool throwOnCancel = false, bool realTime = false)
        {
            // Both paths share this try, so a cancellation from either Task.Delay is swallowed
            // unless throwOnCancel is set.
            try
            {
                if (!realTime)
                {
                    await Task.Delay(timeout, cancellationToken);
                    return;
                }

                // The deadline is fixed once against UTC, which daylight-saving changes don't
                // shift.
                DateTime end = DateTime.UtcNow + timeout;
                // Each pass recomputes what is left from the clock instead of subtracting the
                // waits, so time spent suspended counts. Example: a 2.5 s timeout waits 1 s, 1 s,
                // then about 0.5 s; a zero timeout never enters the loop.
                for (TimeSpan left = timeout; left > TimeSpan.Zero; left = end - DateTime.UtcNow)
                {
                    // Waiting at most one poll interval means the wait ends at most about a second
                    // after the deadline passes, even across a resume.
                    await Task.Delay(left < REAL_TIME_POLL ? left : REAL_TIME_POLL, cancellationToken);
                }
            }
            catch (OperationCanceledException) when (!throwOnCancel)
            {
            }
        }

        public virtual void StartCaptureCrashDumps(string processName, string dumpsPath)
        {
            using RegistryKey key = Registry.LocalMachine.CreateSubKey(LOCAL_DUMPS_KEY + @"\" + processName);
            // ExpandString lets the folder hold environment variables, which are expanded when the
            // value is read.
            key.SetValue("DumpFolder", dumpsPath, RegistryValueKind.ExpandString);
            key.SetValue("DumpType", LOCAL_DUMPS_FULL_DUMP, RegistryValueKind.DWord);
            key.SetValue("DumpCount", LOCAL_DUMPS_COUNT, RegistryValueKind.DWord);
        }

        public virtual void StopCaptureCrashDumps(string processName)
        {
            // false makes a missing key no error, so stopping without a start, or stopping twice,
            // does nothing.
            Registry.LocalMachine.DeleteSubKeyTree(LOCAL_DUMPS_KEY + @"\" + processName, false);
        }

        /// <summary>
        /// Starts DebugView in the tray, capturing global Win32 and kernel output into the log file.
        /// </summary>
        public virtual void StartDebugViewLogs(string debugViewPath, string logFilePath)
        {
            // Only the Process handle is released, and DebugView keeps running until
            // StopDebugViewLogs; Start can return null, hence the ?. call.
            Process.Start(debugViewPath, $"/accepteula /t /g /k /l \"{logFilePath}\"")?.Dispose();
        }

        public virtual void StopDebugViewLogs(string debugViewPath)
        {
            // The process name is the file name without its extension, e.g. Dbgview.exe gives
            // Dbgview; false makes "not running" no error.
            KillProcess(Path.GetFileNameWithoutExtension(debugViewPath), false);
        }

        public virtual bool IsProcessRunning(string processName, out int numberOfProcesses)
        {
            // Only the count is needed, so each Process is disposed at once to release its handle.
            Process[] processes = Process.GetProcessesByName(processName);
            numberOfProcesses = processes.Length;
            foreach (Process process in processes)
            {
                process.Dispose();
            }
            return numberOfProcesses > 0;
        }

        public virtual void KillProcess(string processName, bool throwIfNotExist = true)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            // With throwIfNotExist false, an empty list just leaves the loop with nothing to do.
            if (processes.Length == 0 && throwIfNotExist)
            {
                throw new InvalidOperationException($"No process named {processName} is running");
            }

            foreach (Process process in processes)
            {
                using (process)
                {
                    // Kill(true) ends the whole process tree, and WaitForExit blocks until it is
                    // gone, so nothing of it still runs when the method returns.
                    process.Kill(true);
                    process.WaitForExit();
                }
            }
        }

        public virtual Process GetProcess(int processId)
        {
            // GetProcessById throws ArgumentException when no process has that id; the caller owns
            // the returned Process and disposes it.
            return Process.GetProcessById(processId);
        }

        public virtual string GetTimestampFromDateTime(DateTime dateTime)
        {
            // Eighteen digits: year, month, day, hour, minute, second and four fractional digits
            // in ten-thousandths; the invariant culture keeps the output the same under any
            // locale.
            return dateTime.ToString(TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
        }

        public virtual DateTime GetDateTimeFromTimestamp(string timeStamp)
        {
            // ParseExact throws FormatException unless the string has exactly that shape; the
            // result has Kind Unspecified and keeps no precision below a ten-thousandth of a
            // second.
            return DateTime.ParseExact(timeStamp, TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
        }

        public virtual void InstallCertificate(string certificatePath, StoreName storeName, StoreLocation storeLocation)
        {
            using X509Certificate2 certificate = new FileSystem(new DirectoryInfoWrapper()).GetCertificate(certificatePath);
            using X509Store store = new X509Store(storeName, storeLocation);
            // ReadWrite is needed for Add; a LocalMachine store also needs administrative rights.
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
        }
    }
}
