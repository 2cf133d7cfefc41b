/*
 * Registers, queries and deletes scheduled tasks; GetTaskState searches
 * TaskRegistrationInfo.DEFAULT_LOCATION unless it is given a path, and its result is nullable.
 */
using CommonUtils.OsSystem.TaskScheduler.Data;

namespace CommonUtils.OsSystem.TaskScheduler
{
    public interface ITaskService
    {
        void AddTask(TaskDefinition taskDefinition, bool force = false);
        TaskState? GetTaskState(string taskName, string taskPath = TaskRegistrationInfo.DEFAULT_LOCATION);
        int DeleteTask(string taskName, string taskPath);
    }
}
