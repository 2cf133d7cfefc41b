/*
 * Program path, arguments and working folder for a task that runs a program.
 */
namespace CommonUtils.OsSystem.TaskScheduler.Actions
{
    public class ExecuteAction : TaskAction
    {
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }
}
