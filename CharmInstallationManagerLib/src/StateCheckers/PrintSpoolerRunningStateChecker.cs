/*
 * Keeps the Windows print spooler service running on servers and clients. CheckState looks up the
 * first service whose name starts with "Spooler" and errors if there is none. If the service is
 * running it reports no change. Otherwise it starts the service and waits up to 30 seconds for
 * Running, unless testOnly is set. RestartService is a static stop-then-start cycle that uses the
 * same lookup and the same timeout.
 */
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.SystemConfiguration;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.StateCheckers
{
	public class PrintSpoolerRunningStateChecker : StateChecker
	{
		private static Logger _logger = LogManager.GetCurrentClassLogger();

		private const string ServiceName = "Spooler";

		public override string Name
		{
			get
			{
				return "Print Spooler Running";
			}
		}

		public override int Number
		{
			get
			{
				return 25;
			}
		}

		public override CharmInstallationType ApplyTo
		{
			get
			{
				return CharmInstallationType.Server | CharmInstallationType.Client;
			}
		}

		public override StateCheckRunTime RunAt
		{
			get
			{
				return StateCheckRunTime.CharmInstalled;
			}
		}

		public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
		{
			StateCheckResults results = new StateCheckResults();
			ServiceController[] services = ServiceController.GetServices();
			// StartsWith is a case-sensitive prefix match, so any service whose name begins with
			// "Spooler" qualifies and the first one in GetServices order is used.
			ServiceController service = services.FirstOrDefault(s => s.ServiceName.StartsWith(ServiceName));
			if (service == null)
			{
				results.Errored = true;
				results.LogMessage("Spooler Server Spooler Not Found/Installed");
				return results;
			}
			if (service.Status == ServiceControllerStatus.Running)
			{
				results.LogMessage("Service is running.");
				return results;
			}
			results.LogMessage("Service is not running, status = " + service.Status.ToString());
			// Changed is set before the testOnly exit so a dry run reports that the service would
			// be started.
			results.Changed = true;
			if (testOnly)
			{
				return results;
			}
			results.LogMessage("Starting Service");
			service.Start();
			// The start request is followed by a wait of up to 30 seconds for the Running state
			// before the result is returned.
			await service.WaitForStatusAsync(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30.0));

			return results;
		}

		/// <summary>
		/// Stops (unless already stopped) and then starts the spooler, waiting up to 30 seconds for
		/// each state. Does nothing when no matching service exists.
		/// </summary>
		public static async Task RestartService()
		{
			ServiceController[] services = ServiceController.GetServices();
			ServiceController service = services.FirstOrDefault(s => s.ServiceName.StartsWith(ServiceName));
			if (service == null)
			{
				return;
			}
			if (service.Status != ServiceControllerStatus.Stopped)
			{
				_logger.Debug("Stopping Spooler");
				service.Stop();
				await service.WaitForStatusAsync(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30.0));
			}
			_logger.Debug("Starting Spooler");
			service.Start();
			await service.WaitForStatusAsync(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30.0));
		}
	}
}
