/*
 * Optional settings for a scheduled task. TaskService emits each true flag as a switch and each
 * non-null value as a parameter, and leaves false and null values out.
 */
using System;
using System.Xml.Serialization;

namespace CommonUtils.OsSystem.TaskScheduler.Data
{
    public class TaskSettings
    {
        public bool AllowStartIfOnBatteries { get; set; }
        public TimeSpan? DeleteExpiredTaskAfter { get; set; }
        public bool Disable { get; set; }
        public bool DontStopIfGoingOnBatteries { get; set; }
        public bool DontStopOnIdleEnd { get; set; }
        public TimeSpan? ExecutionTimeLimit { get; set; }
        public bool Hidden { get; set; }
        public TimeSpan? IdleDuration { get; set; }
        public TimeSpan? IdleWaitTimeout { get; set; }
        public TaskMultipleInstances? MultipleInstances { get; set; }
        public int? Priority { get; set; }
        public int? RestartCount { get; set; }
        /// <summary>
        /// Counts whole minutes rather than holding a TimeSpan, so 90 is sent as 01:30:00.
        /// </summary>
        public int? RestartInterval { get; set; }
        public bool RestartOnIdle { get; set; }
        public bool RunOnlyIfIdle { get; set; }
        public bool StartWhenAvailable { get; set; }
        public bool WakeToRun { get; set; }
    }
}
