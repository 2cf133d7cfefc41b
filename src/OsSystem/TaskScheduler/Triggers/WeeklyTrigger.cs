/*
 * Weekly trigger that pairs the inherited Interval with an array of DaysOfTheWeek values, exposed
 * as a public field.
 */
using CommonUtils.OsSystem.TaskScheduler.Triggers.Data;

namespace CommonUtils.OsSystem.TaskScheduler.Triggers
{
    public class WeeklyTrigger : IntervalTrigger
    {
        public DaysOfTheWeek[] DaysOfWeek;
    }
}
