/*
 * Writes timestamped, level-filtered debug lines to a log file in the TEMP folder and, optionally,
 * to the console. A process-wide instance is created lazily through Instance, and Init can swap in
 * any other ILogger, which later Instance reads return. Messages below Level (default Warning) are
 * dropped, and each kept one is prefixed with the time, process id, managed thread id and level.
 * The file path is built once on first use, and one object lock guards both the path and each file
 * append so concurrent writers don't interleave.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;



namespace CommonUtils.OsDebugLog
{
    /// <summary>
    /// Normal program debugging should utilize this module.
    /// Developers will be able to set log level so that messages will be logged or not depending on thier needs.
    /// </summary>
    public class Logger : ILogger<LogLevel>
    {
        private string _logFilePath;

        public LogLevel Level { get; set; }

        internal const LogLevel DEFAULT_LOG_LEVEL = LogLevel.Warning;

        /// <summary>
        /// Minimum widths for the right-aligned prefix columns; longer values are not cut, so
        /// process id 1234 prints as [  1234].
        /// </summary>
        private const int MAX_PROCESS_ID_LENGTH = 6;
        private const int MAX_MANAGED_THREAD_ID_LENGTH = 4;
        private const int MAX_LOG_LEVEL_SIZE = 8;

        /// <summary>
        /// Init replaces this holder wholesale; a logger fetched from Instance before that call
        /// keeps being used by whoever holds it.
        /// </summary>
        private static Lazy<ILogger<LogLevel>> _lazyInstance = new Lazy<ILogger<LogLevel>>(() => new Logger());
        public static ILogger<LogLevel> Instance
        {
            get
            {
                return _lazyInstance.Value;
            }
        }

        public String LogFilePath
        {
            get
            {
                lock (this)
                {
                    // Built once and cached, so every message of a run goes to the same file
                    // unless the setter changes it.
                    if (_logFilePath == null)
                    {
                        // get windows temp folder
                        string tempFolder = Environment.GetEnvironmentVariable("TEMP");
                        if (tempFolder == null)
                        {
                            // The default constructor reads this path, so a missing TEMP variable
                            // surfaces when the default Instance is first created.
                            throw new ArgumentNullException("tempFolder");
                        }

                        // The name is the app domain's friendly name, an underscore, the 18-digit
                        // timestamp from GetTimestamp, then .log.
                        _logFilePath = Path.Combine(tempFolder, AppDomain.CurrentDomain.FriendlyName + "_" + GetTimestamp(DateTime.Now) + ".log");
                    }
                    return _logFilePath;
                }
            }
            set
            {
                lock (this)
                {
                    _logFilePath = value;
                }
            }
        }

        // determine if messages will go to the console and to a log file or not
        public bool WriteToConsole { get; set; } = false;

        public bool WriteToFile { get; set; } = true;

        /// <summary>
        /// Singleton constructor
        /// </summary>
        private Logger()
        {
            // default debug level
            Level = DEFAULT_LOG_LEVEL;

            // get rid of any older log files left over.
            if (File.Exists(LogFilePath)) File.Delete(LogFilePath);
        }

        /// <summary>
        /// If this runs before any Instance read, the default Logger is never constructed and
        /// Instance yields the given logger instead.
        /// </summary>
        public static void Init(ILogger<LogLevel> logger)
        {
            _lazyInstance = new Lazy<ILogger<LogLevel>>(() => logger);
        }

        /// <summary>
        /// Never throws to the caller: any failure, including an unavailable log path or a write
        /// error, is printed to the console instead. LogLevel.None is never written, and null
        /// messages are dropped.
        /// </summary>
        public void Log(LogLevel level, string msg)
        {
            try
            {
                if (level != LogLevel.None)
                {
                    if (level >= Level)
                    {
                        if (msg != null)
                        {
                            Process process = Process.GetCurrentProcess();
                            Thread thread = Thread.CurrentThread;
                            string sPrefix = 
                                String.Format("{0} : [{1," + MAX_PROCESS_ID_LENGTH + "}][{2," + MAX_MANAGED_THREAD_ID_LENGTH + "}]", DateTime.Now, process.Id, thread.ManagedThreadId) 
                                + String.Format("[{0," + (MAX_LOG_LEVEL_SIZE) + "}] {1}", level, msg);

                            if (WriteToFile && !String.IsNullOrEmpty(LogFilePath))
                            {
                                // lock to prevent async thread from hosing up log file
                                lock (this)
                                {
                                    // Reading LogFilePath here takes the same lock again on this
                                    // thread, which Monitor allows without blocking.
                                    File.AppendAllText(LogFilePath, sPrefix + "\r\n");
                                }
                            }

                            if (WriteToConsole)
                            {
                                Console.WriteLine(sPrefix);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// A null exception throws inside and is printed to the console like any other failure.
        /// </summary>
        public void Log(LogLevel level, Exception ex)
        {
            try
            {
                Log(level, ex.ToString());
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }
        }

        /// <summary>
        /// Digits only, from the four-digit year down to ten-thousandths of a second, 18
        /// characters, so file names sort by time.
        /// </summary>
        private static string GetTimestamp(DateTime value)
        {
            return value.ToString("yyyyMMddHHmmssffff");
        }
    }
}
