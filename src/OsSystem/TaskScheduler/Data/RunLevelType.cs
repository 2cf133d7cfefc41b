namespace CommonUtils.OsSystem.TaskScheduler.Data
{
    /// <summary>
    /// The values New-ScheduledTaskPrincipal takes for -RunLevel.
    /// </summary>
    public enum RunLevelType
    {
        Limited,
        Highest
    }
}
