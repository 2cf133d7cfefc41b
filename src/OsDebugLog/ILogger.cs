/*
 * Defines logging severity levels and a logger contract. Inside the interface, its type parameter
 * named LogLevel shadows the enum.
 */
using System;

namespace CommonUtils.OsDebugLog
{
    public enum LogLevel
    {
        None = 0,
        Standard,
        Verbose,
        Debug,
        Warning,
        Error,
    }

    public interface ILogger<LogLevel>
        where LogLevel : struct, Enum
    {
        LogLevel Level { get; set; }

        void Log(LogLevel level, string msg);
        void Log(LogLevel level, Exception ex);
    }
}
