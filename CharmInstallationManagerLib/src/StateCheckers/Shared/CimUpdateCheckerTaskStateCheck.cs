/*
 * Keeps a Windows scheduled task named "Charm Installation Manager Update Check" that runs cim.exe
 * with the argument selfupdate each night. On a thread-pool thread, CheckState calls
 * TaskPresentAndOk to compare the registered task with the expected settings. A mismatch is
 * reported as Changed, and outside testOnly it leads to CreateTask, which deletes and re-registers
 * the task.
 */
using CharmInstallationManagerLib.SystemConfiguration;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using Microsoft.Win32.TaskScheduler;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.StateCheckers.Shared
{
	public class CimUpdateCheckerTaskStateCheck: StateChecker
	{
		private static Logger _logger = LogManager.GetCurrentClassLogger();

		public const string TaskName = "Charm Installation Manager Update Check";
		public const string TaskCommand = @"c:\charm\cim\cim.exe";
		public const string TaskArgs = "selfupdate";

		public override string Name => "Cim Update Scheduled Task";

		public override int Number => 18;

		public override CharmInstallationType ApplyTo
		{
			get { return CharmInstallationType.Server | CharmInstallationType.Client; }
		}

		public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
		{
			StateCheckResults results = new StateCheckResults();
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
        /// Returns false at the first mismatch; at least one trigger must exist, but the number of
        /// triggers and their start times are not examined, so any schedule passes.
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
				// Path and arguments must match exactly and case-sensitively; a path that differs
				// only in case causes the task to be recreated.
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
				return true;
			}
		}

		/// <summary>
		/// Removes any existing task with this name, then registers a definition that runs as the
		/// local system account at the highest run level, wakes the machine and starts late if a
		/// run was missed; returns true once registration finishes.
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

				// Starts daily at 02:00 from today's date; with the one-hour RandomDelay the
				// actual start falls anywhere between 02:00 and 03:00.
				DailyTrigger nightly = new DailyTrigger(1)
				{
					Enabled = true,
					StartBoundary = DateTime.Today + TimeSpan.FromHours(2), // 2 am
					DaysInterval = 1,
					RandomDelay = TimeSpan.FromHours(1)
				};

				td.Triggers.Add(nightly);
				td.Actions.Add(new ExecAction(TaskCommand, TaskArgs, null));


				// Registration stores the definition under TaskName; the delete above means it
				// replaces, rather than sits beside, any earlier task.
				ts.RootFolder.RegisterTaskDefinition(TaskName, td);
				return true;
			}
		}

    }
}
