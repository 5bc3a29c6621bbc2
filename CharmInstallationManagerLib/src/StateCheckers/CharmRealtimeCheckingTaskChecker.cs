/*
 * Keeps a scheduled task in place that runs the installation tool's realtime check on server
 * installs. CheckState runs on a thread-pool task and asks ScheduledTaskHelper whether a task with
 * the given name, command, arguments and repetition settings exists as expected. When it does not,
 * CheckState sets Changed and, unless testOnly, creates the task. The same constants feed both the
 * presence test and the creation, so a task created here passes the next check.
 */
using System;
using System.Threading.Tasks;
using CharmInstallationManagerLib.Database;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using NLog;

namespace CharmInstallationManagerLib.StateCheckers
{
    public class CharmRealtimeCheckingTaskChecker : StateChecker
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Name, command and arguments are shared by TaskPresentAndOk and CreateTask, so changing
        /// one changes both the expected task and the created task.
        /// </summary>
        public const string TaskName = "Charm Realtime Check";
        public const string TaskCommand = @"c:\charm\cim\cim.exe";
        public const string TaskArgs = "check realtime";

        public override string Name
        {
            get { return "Charm Realtime Check Scheduled Task"; }
        }

        public override int Number => 32;

        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;

        public override Type[] Dependencies
        {
            // Lists the service user checker as a dependency, but CheckState does not read
            // dependentResults.
            get { return new Type[] { typeof(CharmServiceUserExists) }; }
        }

        public override StateCheckRunTime RunAt => StateCheckRunTime.PrerequisitesInstalled;

        public override System.Threading.Tasks.Task<StateCheckResults> CheckState(bool testOnly, System.Collections.Generic.IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            var results = new StateCheckResults();

            return Task.Run(() =>
            {
                if (!TaskPresentAndOk())
                {
                    results.Changed = true;

                    if (!testOnly)
                    {
                        // The bool from CreateTask is not used, so Changed stays true and Errored
                        // stays false; an exception from the helper faults the returned task
                        // instead.
                        CreateTask();
                    }
                }
                else
                {
                    results.Changed = false;
                }

                return results;
            });
        }

        public bool TaskPresentAndOk()
        {
            // The 60 and 0.5 here must equal the values passed in CreateTask, or a freshly created
            // task would fail this check on the next run.
            return ScheduledTaskHelper.
                TaskPresentAndOkWithCharmUserDailyRepetition(_logger,
                TaskName, TaskCommand, TaskArgs, 60, 0.5);
        }

        public bool CreateTask()
        {
            ScheduledTaskHelper.CreateTaskWithCharmUserDailyRepetition(_logger, TaskName, TaskCommand, TaskArgs,
                60, "Runs a Charm Realtime Check", 0.5);
            return true;
        }
    }
}
