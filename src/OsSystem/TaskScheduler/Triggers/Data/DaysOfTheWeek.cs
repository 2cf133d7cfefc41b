using System;

namespace CommonUtils.OsSystem.TaskScheduler.Triggers.Data
{
    /// <summary>
    /// The values New-ScheduledTaskTrigger takes for -DaysOfWeek.
    /// </summary>
    [Flags]
    public enum DaysOfTheWeek
    {
        Sunday = 0x01,
        Monday = 0x02,
        Tuesday = 0x04,
        Wednesday = 0x08,
        Thursday = 0x10,
        Friday = 0x20,
        Saturday = 0x40
    }
}
