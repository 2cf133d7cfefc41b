/*
 * Abstract base that adds an integer Interval to TaskTrigger, shared by DailyTrigger and
 * WeeklyTrigger.
 */
namespace CommonUtils.OsSystem.TaskScheduler.Triggers
{
    public abstract class IntervalTrigger : TaskTrigger
    {
        public int Interval { get; set; }
    }
}
