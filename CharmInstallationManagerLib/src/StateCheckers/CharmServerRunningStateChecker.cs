/*
 * Ensures the Charm server Windows service is running on server installs once Charm is installed,
 * after its installation, database configuration, SQL Server and CouchDB checks. CheckState stops
 * with an error if any supplied dependency result errored or if no service whose name starts with
 * CharmServer exists. If any dependency reports Changed, the service is stopped and killed so it
 * comes back with the new state. Then a running service returns unchanged; anything else sets
 * Changed and, unless testOnly, the service is stopped again, paused, started and awaited for up
 * to 30 seconds.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using NLog;
using Galtefen.Charm.Configuration;
using CharmInstallationManagerLib.Database;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;

namespace CharmInstallationManagerLib.StateCheckers
{

    public class CharmServerRunningStateChecker : StateChecker
    {
        private static Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private const string ServiceName = "CharmServer";

        public override string Name
        {
            get { return $"Charm Server Running"; }
        }

        public override int Number => 14;

        public override CharmInstallationType ApplyTo
        {
            get { return CharmInstallationType.Server; }
        }

        public override StateCheckRunTime RunAt => StateCheckRunTime.CharmInstalled;

        /// <summary>
        /// Every listed checker feeds both the early skip on Errored and the forced stop on Changed
        /// below.
        /// </summary>
        public override System.Type[] Dependencies =>
        new Type[] {
            typeof(CharmServerInstalledStateChecker),
            typeof(CharmServerDatabaseConfigurationStateChecker),

            typeof(SqlServerCharmDatabaseAccessibleStateChecker),
            typeof(SqlServerConfigurationStateChecker),
            typeof(SqlServerRunningStateChecker),
            typeof(SqlServerCharmDatabaseAPIKeyMatches),

            typeof(CouchDbCharmDbCreated),
            typeof(CouchDbCharmUserCreated),
            typeof(CouchDbIsInstalled)
        };

        public override async Task<StateCheckResults> CheckState(bool testOnly, System.Collections.Generic.IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            StateCheckResults results = new StateCheckResults();

            if (dependentResults != null)
            {
                if (dependentResults.Values.Any(d => d.Errored))
                {
                    results.Errored = true;
                    results.LogMessage("Dependent check failed, skipped.");
                    return results;
                }
            }

            // A prefix match on the service name, as in the installed checker; the first matching
            // service is used.
            ServiceController service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.StartsWith(ServiceName));

            if (service == null)
            {
                results.Errored = true;
                results.LogMessage($"Charm Server {ServiceName} Not Found/Installed");
                return results;
            }

            //If any of my dependents failed, bounce my service because something might have changed
            if (dependentResults != null)
            {
                // The stop here happens even when testOnly is set. The stop then makes the running
                // test below fail, so a normal run restarts the service with the new settings.
                if (dependentResults.Any(dr => dr.Value.Changed))
                {
                    _logger.Info("Dependency Changed, Stopping Charm Server to force a restart.");
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        await CharmController.StopAndKillService();
                        // Refresh reloads Status, so the running test below sees the stop instead
                        // of the cached value.
                        service.Refresh();
                    }
                }
            }

            if (service.Status == ServiceControllerStatus.Running)
            {
                results.LogMessage("Service is running.");
                return results;
            }

            results.LogMessage("Service is not running, status = " + service.Status);
            results.Changed = true;

            //Test Only cant do anything
            if (testOnly)
            {
                return results;
            }

            //Make Sure Its stopped first
            await CharmController.StopAndKillService();

            // Pauses 3 seconds on the current thread between the stop and Start.
            System.Threading.Thread.Sleep(3000);

            results.LogMessage("Starting Service");

            service.Start();

            await service.WaitForStatusAsync(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

            return results;
        }
    }
}
