namespace CommonUtils.OsSystem.TaskScheduler.Triggers
{
    /// <summary>
    /// Start a task once, at the trigger's start time.
    /// </summary>
    public class TimeTrigger : TaskTrigger
    {
    }
}
