/*
 * Checker 7 runs on server installs at the PrerequisitesInstalled time, after
 * CharmServiceUserExists. It checks, through ScheduledTaskHelper, for a scheduled task that runs
 * cim.exe with the "backup run" arguments under the Charm user, and creates the task unless
 * running in test mode.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using NLog;

namespace CharmInstallationManagerLib.StateCheckers
{
    public class CharmBackupScheduledTaskChecker : StateChecker
    {
        public override string Name => "Charm Backup Scheduled Task";
        public override int Number => 7;
        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;
        public override Type[] Dependencies => new[] {typeof(CharmServiceUserExists)};
        public override StateCheckRunTime RunAt => StateCheckRunTime.PrerequisitesInstalled;

        /// <summary>
        /// Changed true means the task was missing or not as expected. In test mode it is only
        /// reported, not created. Errored is never set here, so helper exceptions reach the
        /// runner's catch.
        /// </summary>
        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            var results = new StateCheckResults();

            await Task.Run(() => {
                if (!TaskPresentAndOk())
                {
                    results.Changed = true;

                    if (!testOnly)
                    {
                        CreateTask();
                    }
                }
                else
                {
                    results.Changed = false;
                }
            });

            return results;
        }
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        public const string TaskName = "Charm Backup Run";
        public const string TaskCommand = "c:\\charm\\cim\\cim.exe";
        public const string TaskArgs = "backup run";

        /// <summary>
        /// The check and CreateTask pass the same name, command, arguments and numeric settings.
        /// Change them together, or the check will keep reporting a change after the task is
        /// created.
        /// </summary>
        public bool TaskPresentAndOk()
        {
			return ScheduledTaskHelper.TaskPresentAndOkWithCharmUserDailyRepetition(
                _logger, TaskName, TaskCommand, TaskArgs, 5, 4d);
        }

        public bool CreateTask()
        {

			ScheduledTaskHelper.CreateTaskWithCharmUserDailyRepetition(
				_logger, TaskName, TaskCommand, TaskArgs,
				5, "Runs a Charm Server Backup", 4d);
            // Always returns true, and CheckState ignores the value.
            return true;
        }


    }
}
