/*
 * Creates and verifies scheduled tasks in the root task folder that run a command under the Charm
 * user, repeating every given number of minutes each day. CreateTaskWithCharmUserDailyRepetition
 * replaces any task of the same name with a fresh definition.
 * TaskPresentAndOkWithCharmUserDailyRepetition checks an existing task against those same
 * settings, returning false at the first difference and logging it at debug level. The two methods
 * must change together: a setting altered in one but not the other makes tasks built by the
 * creator fail the check.
 */
namespace CharmInstallationManagerLib.Helpers
{
    using Microsoft.Win32.TaskScheduler;
    using NLog;
    using System;
    using System.Linq;

    public class ScheduledTaskHelper
    {

        /// <summary>
        /// Creates a scheduled task to run the specified command with arguments every repeatEveryNMinutes as the Charm user
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="TaskName"></param>
        /// <param name="TaskCommand"></param>
        /// <param name="TaskArgs"></param>
        /// <param name="repeatEveryNMinutes"></param>
        public static void CreateTaskWithCharmUserDailyRepetition(ILogger logger, string TaskName, string TaskCommand, string TaskArgs, int repeatEveryNMinutes, string taskDescription, double executionTimeLimitHours = 4.0)
        {
            using (TaskService taskService = new TaskService())
            { 
                // Deleting first means the new definition starts from scratch and keeps no
                // settings from the old task.
                var existingTask = taskService.RootFolder.Tasks.FirstOrDefault(t => t.Name == TaskName);
                if (existingTask != null)
                {
                    taskService.RootFolder.DeleteTask(TaskName, true);
                }

                TaskDefinition td = taskService.NewTask();
                td.RegistrationInfo.Description = taskDescription;
                td.Settings.RunOnlyIfIdle = false;
                var charmUser = CharmUserHelper.GetCharmUser();
                var targetUser = charmUser.Sid.Translate(typeof(System.Security.Principal.NTAccount)).Value;

                td.Settings.Compatibility = TaskCompatibility.V2_1;
                
                //
                // Settings for using User Id 'targetUser'
                //
                td.Principal.UserId = targetUser;
                td.Principal.LogonType = TaskLogonType.Password; // Must use password because our user is a Local User
                td.Settings.WakeToRun = true;
                td.Principal.RunLevel = TaskRunLevel.Highest;

                td.Settings.StartWhenAvailable = true;
                
                // The first run comes 15 seconds from now plus up to 30 seconds of random delay.
                // The repetition interval is N minutes, e.g. N = 60 gives hourly runs, and a zero
                // duration makes the repetition run without end.
                DailyTrigger trigger = new DailyTrigger() //Repeats every day
                {
                    DaysInterval = 1,
                    Enabled = true,
                    StartBoundary = DateTime.Now+TimeSpan.FromSeconds(15),
                    RandomDelay = TimeSpan.FromSeconds(30),
                    Repetition = new RepetitionPattern(TimeSpan.FromMinutes(repeatEveryNMinutes), TimeSpan.Zero)
                };

                // How long until the task is forcibly stopped
                td.Settings.ExecutionTimeLimit = TimeSpan.FromHours(executionTimeLimitHours);
                td.Triggers.Add(trigger);

                td.Actions.Add(new ExecAction(TaskCommand, TaskArgs, null));
                // Registering with the Charm user's name and password stores the credentials with
                // the task, which Password logon needs to run it whether or not the user is signed
                // in.
                taskService.RootFolder.RegisterTaskDefinition(TaskName, td, TaskCreation.CreateOrUpdate, CharmUserHelper.CharmUserName, CharmUserHelper.CharmUserPassword, TaskLogonType.Password);            
            }
        }

        /// <summary>
        /// Returns true only when the task exists, is enabled and matches what the creator builds
        /// for these arguments. Description, start time and random delay are not compared, and only
        /// the first action and the first trigger are inspected.
        /// </summary>
        public static bool TaskPresentAndOkWithCharmUserDailyRepetition(ILogger logger, string taskName, string taskCommand, string taskArgs, int repeatEveryNMinutes, double executionTimeLimitHours)
        {
            using (TaskService taskService = new TaskService())
            {

                var existingTask = taskService.RootFolder.Tasks.FirstOrDefault(t => t.Name == taskName);
                if (existingTask == null)
                {
                    logger.Debug($"Task not found with name {taskName}");
                    return false;
                }

                if (!existingTask.Enabled)
                {
                    logger.Debug("Task not Enabled");
                    return false;
                }

                if (!existingTask.Definition.Triggers.Any())
                {
                    logger.Debug("Triggers not found");
                    return false;
                }

                if (!existingTask.Definition.Actions.Any())
                {
                    logger.Debug("ACtions not found");
                    return false;
                }

                // Both the action type and the cast are checked before Path and Arguments are
                // compared exactly, including case.
                if (existingTask.Definition.Actions[0].ActionType != TaskActionType.Execute)
                {
                    logger.Debug("ActionType is not Execute");
                    return false;
                }

                if (!(existingTask.Definition.Actions[0] is ExecAction existingExecAction))
                {
                    logger.Debug("Actio is Null");
                    return false;
                }

                if (existingExecAction.Path != taskCommand)
                {
                    logger.Debug($"taskCommand doesnt match {existingExecAction.Path} != {taskCommand}");
                    return false;
                }

                if (existingExecAction.Arguments != taskArgs)
                {
                    logger.Debug($"taskArgs doesnt match {existingExecAction.Arguments} != {taskArgs}");
                    return false;
                }

                if (existingTask.Definition.Settings.RunOnlyIfIdle)
                {
                    logger.Debug($"Run only If Idle Is Set");
                    return false;
                }

                if (existingTask.Definition.Settings.WakeToRun != true)
                {
                    logger.Debug($"Wake to run is not set");
                    return false;
                }

                if (existingTask.Definition.Principal.RunLevel != TaskRunLevel.Highest)
                {
                    logger.Debug($"Run level is not highest");
                    return false;
                }

                var charmUser = CharmUserHelper.GetCharmUser();
                var targetUser = charmUser.Sid.Translate(typeof(System.Security.Principal.NTAccount)).Value;
                var existingTargetUser = existingTask.Definition.Principal.UserId;

                // When the stored id has no backslash, the expected name is cut to the part after
                // it. For example, an expected PC1\charmuser and a stored charmuser then compare
                // equal.
                if (targetUser.Contains("\\"))
                {
                    if (!existingTargetUser.Contains("\\"))
                    {
                        targetUser = targetUser.Split('\\')[1];
                    }
                }

                // The comparison is exact and case-sensitive.
                if (existingTask.Definition.Principal.UserId != targetUser)
                {
                    logger.Debug($"UserId does not equal targetUser {existingTargetUser} != {targetUser}");
                    return false;
                }

                if (existingTask.Definition.Principal.LogonType != TaskLogonType.Password)
                {
                    logger.Debug($"LogonType is not Password");
                    return false;
                }

                if (!existingTask.Definition.Settings.StartWhenAvailable)
                {
                    logger.Debug($"StartWhenAvailable is not set");
                    return false;
                }

                if (existingTask.Definition.Settings.Compatibility != TaskCompatibility.V2_1)
                {
                    logger.Debug($"Task Compatibility is not V2_1");
                    return false;
                }

                // Compared against the caller's executionTimeLimitHours. Unlike the creator, this
                // method has no default of 4 hours, so callers must pass the same value they
                // created the task with.
                if (existingTask.Definition.Settings.ExecutionTimeLimit != TimeSpan.FromHours(executionTimeLimitHours))
                {
                    logger.Debug($"Task time limit is not 4 hours");
                    return false;
                }

                if (!(existingTask.Definition.Triggers[0] is DailyTrigger existingDailyTrigger))
                {
                    logger.Debug("Invalid trigger");
                    return false;
                }
                else
                {
                    if (!existingDailyTrigger.Enabled)
                    {
                        logger.Debug("Trigger not enabled");
                        return false;
                    }

                    if (existingDailyTrigger.DaysInterval != 1)
                    {
                        logger.Debug("DaysInterval != 1");
                        return false;
                    }
                    if (existingDailyTrigger.Repetition.Interval != TimeSpan.FromMinutes(repeatEveryNMinutes))
                    {
                        logger.Debug($"Repetition Interval doesnt match (task has {existingDailyTrigger.Repetition.Interval} but should be {repeatEveryNMinutes}");
                        return false;
                    }

                    // A zero duration, as set by the creator, means repetition without end; any
                    // fixed duration fails the check.
                    if (existingDailyTrigger.Repetition.Duration != TimeSpan.Zero)
                    {
                        logger.Debug("Repetition Duration does not match");
                        return false;
                    }

                }

                return true;
            }
        }
    }
}
