/*
 * Name and destination folder of a registered task. Author and Location start at the constants,
 * and Location's default is also what GetTaskState uses.
 */
namespace CommonUtils.OsSystem.TaskScheduler.Data
{
    public class TaskRegistrationInfo
    {
        public const string DEFAULT_AUTHOR = "Intel Corporation";
        public const string DEFAULT_LOCATION = @"\Intel\";

        public string Name { get; set; }
        public string Author { get; set; } = DEFAULT_AUTHOR;
        public string Location { get; set; } = DEFAULT_LOCATION;
    }
}
