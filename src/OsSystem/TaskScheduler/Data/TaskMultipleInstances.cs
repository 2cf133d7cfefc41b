namespace CommonUtils.OsSystem.TaskScheduler.Data
{
    /// <summary>
    /// The values New-ScheduledTaskSettingsSet takes for -MultipleInstances.
    /// </summary>
    public enum TaskMultipleInstances
    {
        Parallel,
        Queue,
        IgnoreNew
    }
}
