/*
 * Daily trigger that adds nothing to the inherited Interval, Start and End.
 */
namespace CommonUtils.OsSystem.TaskScheduler.Triggers
{
    public class DailyTrigger : IntervalTrigger
    {
    }
}
