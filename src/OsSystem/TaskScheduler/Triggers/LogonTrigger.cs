/*
 * Logon trigger that carries a User string alongside the inherited Start and End.
 */
namespace CommonUtils.OsSystem.TaskScheduler.Triggers
{
    public class LogonTrigger : TaskTrigger
    {
        public string User { get; set; }
    }
}
