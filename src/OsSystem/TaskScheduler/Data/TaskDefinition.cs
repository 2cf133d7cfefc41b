using CommonUtils.OsSystem.TaskScheduler.Actions;
using CommonUtils.OsSystem.TaskScheduler.Triggers;

namespace CommonUtils.OsSystem.TaskScheduler.Data
{
    public class TaskDefinition
    {
        public TaskAction TaskAction { get; set; }
        public TaskTrigger TaskTrigger { get; set; }
        /// <summary>
        /// null of the property wil be considered as using the default value
        /// </summary>
        public TaskPrincipal TaskPrincipal { get; set; }
        public TaskSettings TaskSettings { get; set; }
        public TaskRegistrationInfo TaskRegistrationInfo { get; set; }
    }
}
