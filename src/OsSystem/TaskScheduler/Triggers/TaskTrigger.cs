/*
 * Abstract base for the trigger types, holding the Start and End DateTime values they all inherit.
 */
using System;

namespace CommonUtils.OsSystem.TaskScheduler.Triggers
{
    public abstract class TaskTrigger
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }
}
