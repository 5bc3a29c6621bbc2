/*
 * Keeps a Windows scheduled task named "Charm Upgrade Check" that runs cim.exe with the argument
 * upgrade each night. CheckState calls TaskPresentAndOk on a thread-pool thread to compare the
 * registered task with the expected definition. Any difference is reported as Changed, and unless
 * testOnly is set, CreateTask deletes and re-registers the task. The check and the creation share
 * the same constants and the same hour rule (3 for server installs, 4 otherwise), so a freshly
 * created task passes the check.
 */
using CharmInstallationManagerLib.SystemConfiguration;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using Microsoft.Win32.TaskScheduler;
using NLog;
using Galtefen.Charm.Configuration;
using Galtefen.Charm.Configuration.Config;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.StateCheckers.Shared
{
	public class CimCharmUpdgradeTaskStateCheck : StateChecker
	{
		private static Logger _logger = LogManager.GetCurrentClassLogger();

		public const string TaskName = "Charm Upgrade Check";
		public const string TaskCommand = @"c:\charm\cim\cim.exe";
		public const string TaskArgs = "upgrade";

		public override string Name => "Charm Upgrade Scheduled Task";

		public override int Number => 5;

		public override CharmInstallationType ApplyTo
		{
			get { return CharmInstallationType.Server | CharmInstallationType.Client; }
		}

		public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
		{
			StateCheckResults results = new StateCheckResults();
			// The Task Scheduler calls used here are not awaited, so they run inside Task.Run;
			// results is captured by the lambda and filled in before it is returned.
			await System.Threading.Tasks.Task.Run(() =>
			{
				if (TaskPresentAndOk() == false)
				{
					results.Changed = true;
					if (testOnly)
					{
						return;
					}
					CreateTask();
				}
				else
				{
					results.Changed = false;
				}
			});
            return results;
        }

        /// <summary>
        /// Returns false at the first mismatch and true only when every condition holds, including
        /// a single trigger whose start hour matches the install type.
        /// </summary>
        public bool TaskPresentAndOk()
		{
			using (TaskService ts = new TaskService())
			{
				Microsoft.Win32.TaskScheduler.Task task = ts.RootFolder.Tasks.FirstOrDefault(t => t.Name == TaskName);
				if (task == null)
				{
					return false;
				}
				if (task.Enabled == false)
				{
					return false;
				}
				if (task.Definition.Triggers.Any() == false)
				{
					return false;
				}
				if (task.Definition.Actions.Any() == false)
				{
					return false;
				}
				if (task.Definition.Actions[0].ActionType != TaskActionType.Execute)
				{
					return false;
				}
				ExecAction action = task.Definition.Actions[0] as ExecAction;
				if (action == null)
				{
					return false;
				}
				// Exact, case-sensitive comparison, so a path stored as C:\charm\cim\cim.exe fails
				// and the task is recreated.
				if (action.Path != TaskCommand)
				{
					return false;
				}
				if (action.Arguments != TaskArgs)
				{
					return false;
				}
				if (task.Definition.Settings.RunOnlyIfIdle != false) // Dont wait for idle, always try
				{
					return false;
				}
				if (task.Definition.Settings.WakeToRun == false)
				{
					return false;
				}
				if (task.Definition.Principal.RunLevel != TaskRunLevel.Highest)
				{
					return false;
				}
				string sid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Translate(typeof(NTAccount)).Value;
				if (task.Definition.Principal.LogonType != TaskLogonType.ServiceAccount)
				{
					return false;
				}
				if (task.Definition.Settings.StartWhenAvailable == false)
				{
					return false;
				}
				if (task.Definition.Triggers.Count() != 1)
				{
					return false;
				}
				Trigger trigger = task.Definition.Triggers.First();

				// Server installs expect 3 and all other install types 4; only the hour of
				// StartBoundary is compared, so minutes, the date and the random delay do not
				// matter.
				int expectedHour = CharmConfigurationService.Shared.Config.InstallType == CharmConfig.CharmInstallTypes.Server ? 3 : 4;

				if (trigger.StartBoundary.Hour != expectedHour)
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Replaces any task of the same name with one that runs as the local system account at the
		/// highest run level, can wake the machine, and starts late if a run was missed; returns
		/// true once registration finishes.
		/// </summary>
		public bool CreateTask()
		{ 
			using (TaskService ts = new TaskService())
			{
				// Check to see if there is a previous one installed
				Microsoft.Win32.TaskScheduler.Task task = ts.RootFolder.Tasks.FirstOrDefault(t => t.Name == TaskName);
				if (task != null)
				{
					ts.RootFolder.DeleteTask(TaskName);
				}

				TaskDefinition td = ts.NewTask();
				td.RegistrationInfo.Description = "Checks for an updated version of cim and installs it. ";
				td.Settings.RunOnlyIfIdle = false; // Run even if someone is working
				td.Principal.UserId = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Translate(typeof(NTAccount)).Value;
				td.Principal.LogonType = TaskLogonType.ServiceAccount;
				td.Settings.WakeToRun = true; // wake daily so we can check for updates
				td.Principal.RunLevel = TaskRunLevel.Highest;
				td.Settings.StartWhenAvailable = true;

				int hour = CharmConfigurationService.Shared.Config.InstallType == CharmConfig.CharmInstallTypes.Server ? 3 : 4;


				// StartBoundary is today at the chosen hour, for example 03:00 on a server;
				// DaysInterval 1 repeats it daily, and the 10-minute RandomDelay spreads the
				// actual start over 03:00 to 03:10.
				DailyTrigger nightly = new DailyTrigger(1)
				{
					Enabled = true,
					StartBoundary = DateTime.Today + TimeSpan.FromHours(hour),
					DaysInterval = 1,
					RandomDelay = TimeSpan.FromMinutes(10),
				};

				td.Triggers.Add(nightly);
				td.Actions.Add(new ExecAction(TaskCommand, TaskArgs, null));


				// Because the old task was deleted above, registering under the same name yields
				// the new definition only.
				ts.RootFolder.RegisterTaskDefinition(TaskName, td);
				return true;
			}
		}

    }
}
