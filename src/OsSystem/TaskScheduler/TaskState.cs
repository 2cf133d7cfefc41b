namespace CommonUtils.OsSystem.TaskScheduler
{
    /// <summary>
    /// The State values Get-ScheduledTask reports.
    /// </summary>
    public enum TaskState
    {
        Unknown,
        Disabled,
        Queued,
        Ready,
        Running
    }
}
