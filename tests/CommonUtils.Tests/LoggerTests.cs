using System;
using System.Collections.Generic;
using System.IO;
using CommonUtils.OsDebugLog;
using Xunit;

namespace CommonUtils.Tests
{
    [CollectionDefinition(nameof(LoggerTests), DisableParallelization = true)]
    public class LoggerCollection
    {
    }

    [Collection(nameof(LoggerTests))]
    public class LoggerTests
    {
        private class RecordingLogger : ILogger<LogLevel>
        {
            public List<string> Messages = new();
            public LogLevel Level { get; set; }
            public void Log(LogLevel level, string msg) => Messages.Add(msg);
            public void Log(LogLevel level, Exception ex) => Messages.Add(ex.Message);
        }

        [Fact]
        public void Log_WritesLevelsAtOrAboveTheFilterToTheFile()
        {
            var logger = (Logger)Logger.Instance;
            Assert.StartsWith(Environment.GetEnvironmentVariable("TEMP"), logger.LogFilePath);
            using var temp = new TempFolder();
            var oldPath = logger.LogFilePath;
            logger.LogFilePath = temp.File("log.txt");
            try
            {
                logger.Log(LogLevel.Verbose, "quiet line");
                logger.Log(LogLevel.Error, "loud line");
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
            Assert.Contains("[   Error] loud line", text);
            Assert.Contains("exception line", text);
        }

        [Fact]
        public void Init_ReplacesTheInstance()
        {
            var original = Logger.Instance;
            var recording = new RecordingLogger();
            Logger.Init(recording);
            try
            {
                new OsCommandLine.CommandLineParser().AddSwitch("", "x", "");
                Assert.Same(recording, Logger.Instance);
                Assert.Contains("id cannot be empty", recording.Messages);
            }
            finally
            {
                Logger.Init(original);
            }
        }
    }
}
