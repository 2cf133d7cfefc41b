/*
 * Declares system-level operations: the OS version, plain and cancellable asynchronous sleep, and
 * starting and stopping crash-dump capture for a named process. It also covers DebugView logging
 * to a file, process lookup, counting and killing by name, converting between DateTime and a
 * timestamp string, and installing a certificate into a chosen store and location.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace CommonUtils.OsSystem
{
    public interface IOsSystem
    {
        Version GetOSVersion();

        void Sleep(int millisecondsTimeout);

        Task Sleep(TimeSpan timeout,
            CancellationToken cancellationToken,
            bool throwOnCancel = false,
            bool realTime = false);

        void StartCaptureCrashDumps(string processName, string dumpsPath);

        void StopCaptureCrashDumps(string processName);

        void StartDebugViewLogs(string debugViewPath, string logFilePath);

        void StopDebugViewLogs(string debugViewPath);

        bool IsProcessRunning(string processName, out int numberOfProcesses);

        void KillProcess(string processName, bool throwIfNotExist = true);

        Process GetProcess(int processId);

        string GetTimestampFromDateTime(DateTime dateTime);

        DateTime GetDateTimeFromTimestamp(string timeStamp);

        void InstallCertificate(string certificatePath, StoreName storeName, StoreLocation storeLocation);
    }
}
