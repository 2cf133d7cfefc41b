/*
 * Tests the global Logger: its level filter and line format in the log file, and replacing
 * Logger.Instance through Init. RecordingLogger.During installs a recorder for the duration of an
 * action and restores the previous instance in a finally block, so a throwing action cannot leave
 * the recorder in place. Because Logger.Instance is process-wide, LoggerTests joins the Serial
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommonUtils.OsDebugLog;
using Xunit;

namespace CommonUtils.Tests
{
    /// <summary>
    /// Tests that change the Logger or the stand-ins' shared state run alone.
    /// </summary>
    [CollectionDefinition("Serial", DisableParallelization = true)]
    public class SerialCollection
    {
    }

    public class RecordingLogger : ILogger<LogLevel>
    {
        /// <summary>
        /// Log locks this list so concurrent calls from library code do not corrupt it. Tests read
        /// it only after During returns.
        /// </summary>
        public List<string> Messages = new();
        public LogLevel Level { get; set; }
        /// <summary>
        /// The level argument and the Level property are both ignored, so every message is
        /// recorded.
        /// </summary>
        public void Log(LogLevel level, string msg) { lock (Messages) Messages.Add(msg); }
        /// <summary>
        /// Exceptions are stored as their Message text, which lets tests match plain strings.
        /// </summary>
        public void Log(LogLevel level, Exception ex) => Log(level, ex.Message);

        /// <summary>
        /// Records what the library logs while the action runs.
        /// </summary>
        public static RecordingLogger During(Action action)
        {
            var original = Logger.Instance;
            var recording = new RecordingLogger();
            Logger.Init(recording);
            try
            {
                action();
            }
            finally
            {
                Logger.Init(original);
            }
            return recording;
        }
    }

    [Collection("Serial")]
    public class LoggerTests
    {

        [Fact]
        public void Log_WritesLevelsAtOrAboveTheFilterToTheFile()
        {
            var logger = (Logger)Logger.Instance;
            // The default log file lives under the TEMP folder. The test checks this before
            // redirecting output to its own file, and the finally block below puts the old path
            // back for other tests.
            Assert.StartsWith(Environment.GetEnvironmentVariable("TEMP"), logger.LogFilePath);
            using var temp = new TempFolder();
            var oldPath = logger.LogFilePath;
            logger.LogFilePath = temp.File("log.txt");
            try
            {
                logger.Log(LogLevel.Verbose, "quiet line");
                logger.Log(LogLevel.Error, "loud line");
                // Verbose falls below the filter and None is not written. Only the Error line and
                // the Warning exception line reach the file.
                logger.Log(LogLevel.None, "no line");
                logger.Log(LogLevel.Warning, new InvalidOperationException("exception line"));
            }
            finally
            {
                logger.LogFilePath = oldPath;
            }
            var text = File.ReadAllText(temp.File("log.txt"));
            Assert.DoesNotContain("quiet line", text);
            Assert.DoesNotContain("no line", text);
            // The level is padded to eight characters inside the brackets: Error has five letters
            // plus three leading spaces.
            Assert.Contains("[   Error] loud line", text);
            Assert.Contains("exception line", text);
        }

        [Fact]
        public void Init_ReplacesTheInstance()
        {
            ILogger<LogLevel> during = null;
            var recording = RecordingLogger.During(() =>
            {
                during = Logger.Instance;
                // An empty switch id makes the parser log through Logger.Instance. This proves
                // library code sees the replacement rather than a cached logger.
                new OsCommandLine.CommandLineParser().AddSwitch("", "x", "");
            });
            Assert.Same(recording, during);
            Assert.Contains("id cannot be empty", recording.Messages);
            // After During returns, the original Logger is back in place.
            Assert.IsType<Logger>(Logger.Instance);
        }
    }
}
