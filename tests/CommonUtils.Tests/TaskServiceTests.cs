/*
 * Exercises TaskService in two ways: against the machine's scheduler through a real OsExecute, and
 * against RecordingOsExecute, which keeps the generated PowerShell text instead of running it. The
 * Task helper gives every definition the same executable action and a one-day window starting at
 * START, so the definitions differ only in trigger, principal and settings. The registration tests
 * add tasks with overwrite, read back their state and then delete them. The Serial collection
 * keeps these tests from running in parallel with other tests in that collection.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using CommonUtils.OsSystem.TaskScheduler;
using CommonUtils.OsSystem.TaskScheduler.Actions;
using CommonUtils.OsSystem.TaskScheduler.Data;
using CommonUtils.OsSystem.TaskScheduler.Triggers;
using CommonUtils.OsSystem.TaskScheduler.Triggers.Data;
using Xunit;

namespace CommonUtils.Tests
{
    /// <summary>
    /// Scheduled tasks through the real OsExecute and the PowerShell stand-in.
    /// </summary>
    [Collection("Serial")]
    public class TaskServiceTests
    {
        /// <summary>
        /// The real OsExecute means these tests register and remove actual scheduled tasks on the
        /// machine that runs them.
        /// </summary>
        private readonly TaskService _taskService = new(new OsExecute.OsExecute());
        /// <summary>
        /// A fixed start makes the At and EndBoundary values in the expected text predictable.
        /// </summary>
        private static readonly DateTime START = new(2026, 12, 18, 10, 0, 0);

        /// <summary>
        /// Sets Start and End on the trigger object passed in, so that trigger is changed in place.
        /// </summary>
        private static TaskDefinition Task(string name, TaskTrigger trigger, TaskPrincipal principal = null, TaskSettings settings = null)
        {
            trigger.Start = START;
            trigger.End = START.AddDays(1);
            // The path contains a space and the arguments an apostrophe, so every built command
            // has to quote them; settings fall back to a new TaskSettings when none is given.
            return new TaskDefinition
            {
                TaskAction = new ExecuteAction { Path = @"C:\Program Files\Tool\tool.exe", Arguments = "-run it's", WorkingDirectory = @"C:\Temp" },
                TaskTrigger = trigger,
                TaskPrincipal = principal,
                TaskSettings = settings ?? new TaskSettings(),
                TaskRegistrationInfo = new TaskRegistrationInfo { Name = name }
            };
        }

        /// <summary>
        /// Captures the PowerShell text instead of running it.
        /// </summary>
        private class RecordingOsExecute : OsExecute.IOsExecute
        {
            /// <summary>
            /// Holds only the text of the most recent RunPowershell call, because each call
            /// overwrites it.
            /// </summary>
            public string Command;
            /// <summary>
            /// Returns exit code 0 and empty output, so the caller sees the command as succeeded.
            /// </summary>
            public int RunPowershell(string args, out string output)
            {
                Command = args;
                output = "";
                return 0;
            }
            /// <summary>
            /// The other members throw, so a test fails if TaskService uses any entry point other
            /// than RunPowershell(string, out string).
            /// </summary>
            public int Run(string sourceFile, string args, out Process process, bool wait = true) => throw new NotSupportedException();
            public int Run(string sourceFile, string args, bool elevate, out string output, int timeout = -1) => throw new NotSupportedException();
            public int Run(string sourceFile, string args, bool elevate, out string output, Encoding o, Encoding e, int timeout = -1) => throw new NotSupportedException();
            public int RunPowershell(string args) => throw new NotSupportedException();
            public void OpenWebsite(string url) => throw new NotSupportedException();
        }

        [Fact]
        public void AddTask_RegistersTasksWithEachTrigger()
        {
            // Covers each trigger type, a SYSTEM principal at the highest run level, a disabled
            // startup task, and an apostrophe in both a task name and a logon user.
            var definitions = new[]
            {
                Task("Time task", new TimeTrigger()),
                Task("Daily task", new DailyTrigger { Interval = 2 }, new TaskPrincipal { UserId = "SYSTEM", LogonType = TaskLogonType.ServiceAccount, RunLevel = RunLevelType.Highest }),
                Task("Weekly task", new WeeklyTrigger { Interval = 1, DaysOfWeek = new[] { DaysOfTheWeek.Monday | DaysOfTheWeek.Friday, DaysOfTheWeek.Sunday } }),
                Task("Startup task", new StartupTrigger(), settings: new TaskSettings { Disable = true, MultipleInstances = TaskMultipleInstances.IgnoreNew }),
                Task("O'Brien's logon task", new LogonTrigger { User = @"DOMAIN\O'Brien" }, settings: new TaskSettings { DeleteExpiredTaskAfter = TimeSpan.FromDays(1) }),
            };
            foreach (var definition in definitions)
            {
                // Passing true lets a task of the same name be replaced; without it, a repeat
                // AddTask throws, as the refused-commands test shows.
                _taskService.AddTask(definition, true);
            }

            foreach (var definition in definitions)
            {
                var name = definition.TaskRegistrationInfo.Name;
                // A disabled task reports Disabled and every other task reports Ready.
                Assert.Equal(definition.TaskSettings.Disable ? TaskState.Disabled : TaskState.Ready, _taskService.GetTaskState(name));
                Assert.Equal(0, _taskService.DeleteTask(name, TaskRegistrationInfo.DEFAULT_LOCATION));
                // Once the task is deleted, GetTaskState returns null rather than throwing.
                Assert.Null(_taskService.GetTaskState(name));
            }
        }

        [Fact]
        public void RefusedCommands_SurfaceAsExceptionNullOrExitCode()
        {
            var task = Task("Refused task", new StartupTrigger());
            _taskService.AddTask(task);
            // A second add without overwrite is refused, and the refusal surfaces as a
            // SystemException whose message says the task already exists.
            var again = Assert.Throws<SystemException>(() => _taskService.AddTask(task));
            Assert.Contains("already exists", again.Message);
            _taskService.AddTask(task, true);

            // Invalid principal and trigger values make the command fail, and AddTask throws
            // SystemException even when overwrite is allowed.
            task.TaskPrincipal = new TaskPrincipal { LogonType = (TaskLogonType)99 };
            Assert.Throws<SystemException>(() => _taskService.AddTask(task, true));
            // Clearing the principal leaves the day value as the only cause of the next failure.
            task.TaskPrincipal = null;
            task.TaskTrigger = new WeeklyTrigger { Interval = 1, DaysOfWeek = new[] { DaysOfTheWeek.Monday | DaysOfTheWeek.Friday, (DaysOfTheWeek)0x80 } };
            Assert.Throws<SystemException>(() => _taskService.AddTask(task, true));

            // A null location is accepted; the first delete returns 0, and the second returns a
            // non-zero exit code because the task is already gone.
            Assert.Equal(0, _taskService.DeleteTask("Refused task", null));
            Assert.NotEqual(0, _taskService.DeleteTask("Refused task", null));
            Assert.Null(_taskService.GetTaskState("Refused task"));
        }

        [Fact]
        public void AddTask_BuildsThePowerShellText()
        {
            var osExecute = new RecordingOsExecute();
            var taskService = new TaskService(osExecute);
            // The current culture is saved and replaced, so the expected text shows that dates and
            // time spans come out the same regardless of culture.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
            // RestartInterval 5 appears as 00:05:00, ExecutionTimeLimit as 02:00:00, and the zero
            // DeleteExpiredTaskAfter as 00:00:00, so a zero span is still written.
            var settings = new TaskSettings { AllowStartIfOnBatteries = true, Hidden = true, Priority = 4, ExecutionTimeLimit = TimeSpan.FromHours(2), DeleteExpiredTaskAfter = TimeSpan.Zero, RestartInterval = 5 };

            taskService.AddTask(Task("A 'quoted' name", new WeeklyTrigger { Interval = 3, DaysOfWeek = new[] { DaysOfTheWeek.Sunday, DaysOfTheWeek.Saturday } },
                new TaskPrincipal { UserId = "it's me", RunLevel = RunLevelType.Limited }, settings), true);

            // Apostrophes inside single-quoted values are doubled, days keep their given order
            // joined by commas, and settings switches appear in alphabetical order. End is applied
            // afterwards, as the first trigger's EndBoundary, one day after At.
            Assert.Equal("$action = New-ScheduledTaskAction -Execute 'C:\\Program Files\\Tool\\tool.exe' -Argument '-run it''s' -WorkingDirectory 'C:\\Temp';" +
                "$trigger = New-ScheduledTaskTrigger -Weekly -At '2026-12-18T10:00:00' -WeeksInterval 3 -DaysOfWeek Sunday,Saturday;" +
                "$settings = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DeleteExpiredTaskAfter 00:00:00 -ExecutionTimeLimit 02:00:00 -Hidden -Priority 4 -RestartInterval 00:05:00;" +
                "$principal = New-ScheduledTaskPrincipal -UserId 'it''s me' -RunLevel Limited;" +
                "$task = New-ScheduledTask -Action $action -Trigger $trigger -Settings $settings -Principal $principal;" +
                "$task.Author = 'Intel Corporation';$task.Triggers[0].EndBoundary = '2026-12-19T10:00:00';" +
                "Register-ScheduledTask -TaskName 'A ''quoted'' name' -TaskPath '\\Intel\\' -InputObject $task -Force", osExecute.Command);
            // Restores the culture saved before the assertion.
            CultureInfo.CurrentCulture = culture;

            taskService.AddTask(Task("t", new TimeTrigger()));
            // A TimeTrigger becomes -Once, and default settings add no switches; this definition
            // also produces no principal line.
            Assert.Contains("$trigger = New-ScheduledTaskTrigger -Once -At '2026-12-18T10:00:00';$trigger;$settings = New-ScheduledTaskSettingsSet;$task =", osExecute.Command);
            taskService.AddTask(Task("t", new LogonTrigger { User = "\u2019x" }));
            // The typographic right quote is doubled just like an ASCII apostrophe, since
            // PowerShell also ends a single-quoted string at it.
            Assert.Contains("-AtLogOn -User '\u2019\u2019x';", osExecute.Command);
            taskService.DeleteTask("it's", "\\a'b\\");
            // Both the name and the path are quoted, and -Confirm:$false keeps the unregister
            // command from prompting.
            Assert.Equal("Unregister-ScheduledTask -TaskName 'it''s' -TaskPath '\\a''b\\' -Confirm:$false", osExecute.Command);
        }
    }
}
