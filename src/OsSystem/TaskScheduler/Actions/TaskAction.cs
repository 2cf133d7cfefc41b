/*
 * Base type for task actions; TaskService accepts only ExecuteAction.
 */
namespace CommonUtils.OsSystem.TaskScheduler.Actions
{
    public abstract class TaskAction
    {
    }
}
