/*
 * Says who a task runs as; fields left null are not passed.
 */
namespace CommonUtils.OsSystem.TaskScheduler.Data
{
    public class TaskPrincipal
    {
        public string UserId { get; set; }
        public TaskLogonType? LogonType { get; set; }
        public RunLevelType? RunLevel { get; set; }
    }
}
