/*
 * Turns a TaskDefinition into one PowerShell script that builds and registers a scheduled task,
 * and runs single cmdlets to read a task's state or unregister it. AddTask asks each Create method
 * for one fragment, and each fragment assigns a PowerShell variable ($action, $trigger, $settings,
 * an optional $principal, then $task). CreateTask then joins the fragments with semicolons and
 * runs them in one IOsExecute call, so the variables stay in scope. Strings are escaped and
 * single-quoted; enums, numbers and TimeSpans go in as their .NET text.
 */
using CommonUtils.OsExecute;
using CommonUtils.OsSystem.TaskScheduler.Actions;
using CommonUtils.OsSystem.TaskScheduler.Data;
using CommonUtils.OsSystem.TaskScheduler.Triggers;
using CommonUtils.OsSystem.TaskScheduler.Triggers.Data;
using CommonUtils.Utils;
using System;

namespace CommonUtils.OsSystem.TaskScheduler
{
    // Reference:
    // https://learn.microsoft.com/en-us/powershell/module/scheduledtasks/register-scheduledtask
    // https://learn.microsoft.com/en-us/powershell/module/scheduledtasks/new-scheduledtask

    public class TaskService : ITaskService
    {
        private readonly IOsExecute _osExecute;

        private const string CMD_PARAM_ACTION = "action";
        private const string CMD_PARAM_TRIGGER = "trigger";
        private const string CMD_PARAM_PRINCIPAL = "principal";
        private const string CMD_PARAM_SETTINGS = "settings";
        private const string CMD_PARAM_TASK = "task";

        public TaskService(IOsExecute osExecute)
        {
            _osExecute = osExecute;
        }

        /// <summary>
        /// A null action or trigger ends in NotImplementedException, and a null TaskSettings or
        /// TaskRegistrationInfo throws NullReferenceException. TaskPrincipal may be null. The
        /// principal fragment is built before CreateTaskCommand because -Principal is added only
        /// when that fragment is non-empty. force appends -Force, so registration overwrites an
        /// existing task with the same name and path.
        /// </summary>
        public virtual void AddTask(TaskDefinition taskDefinition, bool force = false)
        {
            string actionCmd = CreatActionCommand(taskDefinition.TaskAction);
            string triggerCmd = CreateTriggerCommand(taskDefinition.TaskTrigger);
            string principalCmd = CreatePrincipalCommand(taskDefinition.TaskPrincipal);
            string settingsCmd = CreateSettingsCommand(taskDefinition.TaskSettings);
            string taskCmd = CreateTaskCommand(principalCmd);
            string registrationInfoCmd = CreateRegistrationInfoCommand(taskDefinition, force);

            CreateTask(actionCmd, triggerCmd, principalCmd, settingsCmd, taskCmd, registrationInfoCmd);
        }

        /// <summary>
        /// Returns null both when the cmdlet exits nonzero and when its output does not parse
        /// case-sensitively as a TaskState. taskPath defaults to the folder that new tasks are
        /// registered under.
        /// </summary>
        public TaskState? GetTaskState(string taskName, string taskPath = TaskRegistrationInfo.DEFAULT_LOCATION)
        {
            var cmd = $"(Get-ScheduledTask -TaskName '{StringUtils.EscapeSingleQuotedString(taskName)}' -TaskPath '{StringUtils.EscapeSingleQuotedString(taskPath)}').State";
            if (_osExecute.RunPowershell(cmd, out string result) != 0)
            {
                return null;
            }

            if (Enum.TryParse(result, false, out TaskState taskState))
            {
                return taskState;
            }

            return null;
        }

        /// <summary>
        /// Adds -TaskPath only for a non-empty path, and -Confirm:$false so the cmdlet does not
        /// stop for a prompt. Returns the raw exit code, zero meaning success, and discards the
        /// output.
        /// </summary>
        public virtual int DeleteTask(string taskName, string taskPath)
        {
            var cmd = $"Unregister-ScheduledTask -TaskName '{StringUtils.EscapeSingleQuotedString(taskName)}'";
            if (!string.IsNullOrEmpty(taskPath))
            {
                cmd += $" -TaskPath '{StringUtils.EscapeSingleQuotedString(taskPath)}'";
            }
            cmd += " -Confirm:$false";
            return _osExecute.RunPowershell(cmd, out _);
        }

        /// <summary>
        /// Any type other than ExecuteAction, including null, throws NotImplementedException. Path
        /// is always quoted, while Arguments and WorkingDirectory are added only when non-empty.
        /// Example: Path tool.exe and Arguments /q give $action = New-ScheduledTaskAction -Execute
        /// 'tool.exe' -Argument '/q'.
        /// </summary>
        protected virtual string CreatActionCommand(TaskAction taskAction)
        {
            var cmd = @"$action = New-ScheduledTaskAction";
            if (taskAction is ExecuteAction executeAction)
            {
                cmd += $" -Execute '{StringUtils.EscapeSingleQuotedString(executeAction.Path)}'";
                if (!string.IsNullOrEmpty(executeAction.Arguments))
                {
                    cmd += $" -Argument '{StringUtils.EscapeSingleQuotedString(executeAction.Arguments)}'";
                }
                if (!string.IsNullOrEmpty(executeAction.WorkingDirectory))
                {
                    cmd += $" -WorkingDirectory '{StringUtils.EscapeSingleQuotedString(executeAction.WorkingDirectory)}'";
                }
            } else
            {
                throw new NotImplementedException($"Task action wasn't implemented: {taskAction}");
            }
            return cmd;
        }

        /// <summary>
        /// Start is written with the :s sortable pattern yyyy-MM-ddTHH:mm:ss. Interval becomes
        /// -DaysInterval or -WeeksInterval, and weekly days are each value's ToString joined by
        /// commas. Startup and logon triggers ignore Start, and a logon trigger without User omits
        /// -User. Any other type, or null, throws NotImplementedException.
        /// </summary>
        protected virtual string CreateTriggerCommand(TaskTrigger taskTrigger)
        {
            var cmd = @"$trigger = New-ScheduledTaskTrigger";
            if (taskTrigger is TimeTrigger)
            {
                cmd += $" -Once -At '{taskTrigger.Start:s}';${CMD_PARAM_TRIGGER}";
            } else if (taskTrigger is DailyTrigger dailyTrigger)
            {
                cmd += $" -Daily -At '{dailyTrigger.Start:s}' -DaysInterval {dailyTrigger.Interval}";
            } else if (taskTrigger is WeeklyTrigger weeklyTrigger)
            {
                cmd += $" -Weekly -At '{weeklyTrigger.Start:s}' -WeeksInterval {weeklyTrigger.Interval}"
                    + $" -DaysOfWeek {string.Join(",", weeklyTrigger.DaysOfWeek)}";
            } else if (taskTrigger is StartupTrigger)
            {
                cmd += " -AtStartup";
            } else if (taskTrigger is LogonTrigger logonTrigger)
            {
                cmd += " -AtLogOn";
                if (!string.IsNullOrEmpty(logonTrigger.User))
                {
                    cmd += $" -User '{StringUtils.EscapeSingleQuotedString(logonTrigger.User)}'";
                }
            } else
            {
                throw new NotImplementedException($"Task trigger wasn't implemented: {taskTrigger}");
            }
            return cmd;
        }

        /// <summary>
        /// Returns null when there is no principal or none of its three fields is set, which makes
        /// CreateTaskCommand and CreateTask leave the principal out entirely. Example: with only
        /// RunLevel set, the result is $principal = New-ScheduledTaskPrincipal -RunLevel followed
        /// by the RunLevel text.
        /// </summary>
        protected virtual string CreatePrincipalCommand(TaskPrincipal taskPrincipal)
        {
            string principalCmd = null;
            if (taskPrincipal != null)
            {
                if (taskPrincipal.UserId != null || taskPrincipal.LogonType != null || taskPrincipal.RunLevel != null)
                {
                    principalCmd = $@"$principal = New-ScheduledTaskPrincipal";
                    // Reference:
                    // https://learn.microsoft.com/en-us/windows/win32/taskschd/userid-element
                    if (taskPrincipal.UserId != null)
                    {
                        principalCmd += $" -UserId '{StringUtils.EscapeSingleQuotedString(taskPrincipal.UserId)}'";
                    }
                    if (taskPrincipal.LogonType != null)
                    {
                        principalCmd += $" -LogonType {taskPrincipal.LogonType}";
                    }
                    if (taskPrincipal.RunLevel != null)
                    {
                        principalCmd += $" -RunLevel {taskPrincipal.RunLevel}";
                    }
                }
            }
            return principalCmd;
        }

        /// <summary>
        /// An all-default TaskSettings yields just the cmdlet name. TimeSpans use their default
        /// text, so one day and two hours becomes 1.02:00:00. taskSettings must not be null.
        /// </summary>
        protected virtual string CreateSettingsCommand(TaskSettings taskSettings)
        {
            var cmd = $@"$settings = New-ScheduledTaskSettingsSet";
            if (taskSettings.AllowStartIfOnBatteries)
            {
                cmd += $" -AllowStartIfOnBatteries";
            }
            if (taskSettings.DeleteExpiredTaskAfter != null)
            {
                cmd += $" -DeleteExpiredTaskAfter {taskSettings.DeleteExpiredTaskAfter}";
            }
            if (taskSettings.Disable)
            {
                cmd += $" -Disable";
            }
            if (taskSettings.DontStopIfGoingOnBatteries)
            {
                cmd += $" -DontStopIfGoingOnBatteries";
            }
            if (taskSettings.DontStopOnIdleEnd)
            {
                cmd += $" -DontStopOnIdleEnd";
            }
            if (taskSettings.ExecutionTimeLimit != null)
            {
                cmd += $" -ExecutionTimeLimit {taskSettings.ExecutionTimeLimit}";
            }
            if (taskSettings.Hidden)
            {
                cmd += $" -Hidden";
            }
            if (taskSettings.IdleDuration != null)
            {
                cmd += $" -IdleDuration {taskSettings.IdleDuration}";
            }
            if (taskSettings.IdleWaitTimeout != null)
            {
                cmd += $" -IdleWaitTimeout {taskSettings.IdleWaitTimeout}";
            }
            if (taskSettings.MultipleInstances != null)
            {
                cmd += $" -MultipleInstances {taskSettings.MultipleInstances}";
            }
            if (taskSettings.Priority != null)
            {
                cmd += $" -Priority {taskSettings.Priority}";
            }
            if (taskSettings.RestartCount != null)
            {
                cmd += $" -RestartCount {taskSettings.RestartCount}";
            }
            if (taskSettings.RestartInterval != null)
            {
                cmd += $" -RestartInterval {TimeSpan.FromMinutes(taskSettings.RestartInterval.Value)}";
            }
            if (taskSettings.RestartOnIdle)
            {
                cmd += $" -RestartOnIdle";
            }
            if (taskSettings.RunOnlyIfIdle)
            {
                cmd += $" -RunOnlyIfIdle";
            }
            if (taskSettings.StartWhenAvailable)
            {
                cmd += $" -StartWhenAvailable";
            }
            if (taskSettings.WakeToRun)
            {
                cmd += $" -WakeToRun";
            }
            return cmd;
        }

        /// <summary>
        /// Reads $action, $trigger and $settings, so those fragments must come earlier in the
        /// script.
        /// </summary>
        protected virtual string CreateTaskCommand(string principalCmd)
        {
            var taskCmd = $"$task = New-ScheduledTask -Action $action -Trigger $trigger -Settings $settings";
            if (!string.IsNullOrEmpty(principalCmd))
            {
                taskCmd += $" -Principal $principal";
            }
            return taskCmd;
        }

        /// <summary>
        /// Sets the author first. Only when DeleteExpiredTaskAfter is set does it write the
        /// trigger's End as the first trigger's EndBoundary, which gives expiry an end time to
        /// count from. It then registers the task under Name and Location.
        /// </summary>
        protected virtual string CreateRegistrationInfoCommand(TaskDefinition taskDefinition, bool force = false)
        {
            string registrationInfoCmd = $"$task.Author = '{StringUtils.EscapeSingleQuotedString(taskDefinition.TaskRegistrationInfo.Author)}'";
            if (taskDefinition.TaskSettings.DeleteExpiredTaskAfter != null)
            {
                // In PowerShell, a DateTime object is implicitly converted to a string using the ToString method.
                registrationInfoCmd += $";${CMD_PARAM_TASK}.Triggers[0].EndBoundary = '{taskDefinition.TaskTrigger.End:s}'";
            }
            registrationInfoCmd += $";Register-ScheduledTask -TaskName '{StringUtils.EscapeSingleQuotedString(taskDefinition.TaskRegistrationInfo.Name)}' -TaskPath '{StringUtils.EscapeSingleQuotedString(taskDefinition.TaskRegistrationInfo.Location)}' -InputObject $task";
            if (force)
            {
                registrationInfoCmd += $" -Force";
            }
            return registrationInfoCmd;
        }

        /// <summary>
        /// The fixed order (action, trigger, settings, optional principal, task, registration)
        /// makes sure every variable is assigned before New-ScheduledTask and
        /// Register-ScheduledTask read it. A nonzero exit throws SystemException carrying the exit
        /// code and the captured output.
        /// </summary>
        protected virtual void CreateTask(string actionCmd, string triggerCmd, string principalCmd, string settingsCmd, string taskCmd, string registrationInfoCmd)
        {
            var cmd = actionCmd + ";"
                    + triggerCmd + ";"
                    + settingsCmd + ";";
            if (principalCmd != null)
            {
                cmd += principalCmd + ";";
            }

            cmd += taskCmd + ";"
                + registrationInfoCmd
                ;

            var exitCode = _osExecute.RunPowershell(cmd, out var error);
            if (exitCode != 0)
            {
                throw new SystemException($"Failed to create task, error code: {exitCode}, output:\n{error}");
            }
        }
    }
}
