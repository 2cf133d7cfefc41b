namespace CommonUtils.OsSystem.TaskScheduler.Triggers
{
    /// <summary>
    /// System startup trigger
    /// </summary>
    public class StartupTrigger : TaskTrigger
    {
    }
}
