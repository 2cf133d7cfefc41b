namespace CommonUtils.OsSystem.TaskScheduler.Data
{
    /// <summary>
    /// The values New-ScheduledTaskPrincipal takes for -LogonType.
    /// </summary>
    public enum TaskLogonType
    {
        None,
        Password,
        S4U,
        Interactive,
        Group,
        ServiceAccount,
        InteractiveOrPassword
    }
}
