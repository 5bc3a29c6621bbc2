/*
 * Keeps the Windows service of the CHARM SQL Server instance running and provides static helpers
 * to detect and restart it. The service used is the first one whose name starts with MSSQL$CHARM.
 * SqlServerConfigurationStateChecker is a dependency: when its Changed result is passed in
 * dependentResults, a running service is stopped, and the normal start path then brings it back
 * with the new configuration.
 */
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.StateCheckers;
using CharmInstallationManagerLib.SystemConfiguration;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.Database
{
    public class SqlServerRunningStateChecker : StateChecker
    {
        public override string Name => "MSSQL Server Running";
        public override int Number => 29;
        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;
        public override Type[] Dependencies => new Type[] { typeof(SqlServerConfigurationStateChecker) };
        public override StateCheckRunTime RunAt => StateCheckRunTime.PrerequisitesInstalled;

        private const string ServiceName = @"MSSQL$CHARM";

        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            var results = new StateCheckResults();

            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.StartsWith(ServiceName));

            // A missing service is reported as Errored rather than Changed, and nothing else is
            // attempted.
            if (service == null)
            {
                results.Errored = true;
                results.LogMessage("SQL Server MSSQL$CHARM Not Found/Installed");
                return results;
            }

            // dependentResults is null when the checker runs on its own, and then the
            // forced-restart step is skipped.
            if (dependentResults != null)
            {
                // The service is stopped here, and the code below then reports it as stopped, so a
                // changed dependency always leads to a restart; a dry run only reports that.
                if (dependentResults.Any(dr => dr.Value.Changed))
                {
                    _logger.Info("Dependency Changed, Stopping SQL Server to force a restart.");
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        results.Changed = true;
                        if (testOnly)
                            return results;
                        service.Stop();
                        // Waits up to one minute. If it times out, WaitForStatus throws and the
                        // exception leaves CheckState.
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1.0));
                    }
                }
            }


            if (service.Status == ServiceControllerStatus.Running)
            {
                results.LogMessage("Service is running.");
                return results;
            }

            // Any status other than Running, including paused and pending states, leads to a Start
            // call followed by a wait of up to 30 seconds.
            results.LogMessage("Service is not running, status = " + service.Status.ToString());
            results.Changed = true;
            if (testOnly)
                return results;

            results.LogMessage("Starting Service");
            service.Start();
            await service.WaitForStatusAsync(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            return results;
        }


        /// <summary>
        /// Shared by the instance check and the static helpers.
        /// </summary>
        static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Uses the same prefix match as CheckState, so any service whose name begins with
        /// MSSQL$CHARM counts as installed.
        /// </summary>
        public static bool IsInstalled()
        {
            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.StartsWith(ServiceName));

            return service != null;
        }

        /// <summary>
        /// Does nothing when the service is absent. A stopped service is only started.
        /// </summary>
        public static void RestartService()
        {
            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.StartsWith(ServiceName));

            if (service == null)
                return;

            // Any state other than Stopped, including pending states, gets a Stop call first. Each
            // wait allows up to 30 seconds.
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                _logger.Debug("Stopping MSSQL$CHARM");
                service.Stop();            
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            _logger.Debug("Starting MSSQL$CHARM");
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        }
    }
}
