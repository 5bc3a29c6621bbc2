/*
 * Verifies and repairs the shared Charm configuration for a client install, so that its database
 * connection points at the configured server IP through the API server type, with empty name, user
 * and password. CheckState first stops with an error if any supplied dependency result errored,
 * then runs CheckConfig. A mismatch sets Changed and, unless testOnly, FixConfig rewrites all five
 * connection fields and saves. Both methods work on CharmConfigurationService.Shared, so the
 * values FixConfig writes must equal the ones CheckConfig compares, or every run would report
 * Changed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galtefen.Charm.Configuration.Config;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using Galtefen.Charm.Configuration;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.StateCheckers.Shared;

namespace CharmInstallationManagerLib.StateCheckers
{
    public class CharmClientDatabaseConfigurationStateChecker : StateChecker
    {
        public override string Name
        {
            get { return "Charm Client - Configration Check (Config)"; }
        }

        public override int Number => 1;
        public override CharmInstallationType ApplyTo => CharmInstallationType.Client;
        /// <summary>
        /// Lists the server IP setting checker as a dependency; CheckState returns Errored without
        /// comparing anything when any result in dependentResults has Errored.
        /// </summary>
        public override Type[] Dependencies => new Type[] { typeof(CharmSettingServerIpAddressStateChecker) };
        public override StateCheckRunTime RunAt => StateCheckRunTime.PrerequisitesInstalled;

        public override async Task<StateCheckResults> CheckState(bool testOnly, System.Collections.Generic.IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            StateCheckResults results = new StateCheckResults();

            // A null map means no dependency results were given and the check goes ahead; an empty
            // map also goes ahead, since Any returns false on it.
            if (dependentResults != null)
            {
                if (dependentResults.Values.Any(d => d.Errored))
                {
                    results.Errored = true;
                    results.LogMessage("Dependent check failed, skipped.");
                    return results;
                }
            }

            // Changed is true when the config differs, so a test run reports that a fix would be
            // needed and a normal run reports that one was applied.
            results.Changed = !CheckConfig();

            //Test only says if this checker can check something, it shouldn't change anything if if can, at this point
            if (testOnly)
            {
                return results;
            }

            //Fix it if its broken
            if (results.Changed)
            {
                // FixConfig returns true after saving, so a Save that throws surfaces as an
                // exception from CheckState rather than through this branch.
                if (!await FixConfig())
                {
                    results.Errored = true;
                    results.LogMessage("Unable to fix");
                    return results;
                }
            }

            return results;
        }

        public async Task<bool> FixConfig()
        {
            var cfg = CharmConfigurationService.Shared;

            var serverName = cfg.Config.ServerIpAddress;
            var connection = cfg.Config.Connection;
            // A null ServerIpAddress becomes an empty location, the same coalescing CheckConfig
            // uses, so the two methods agree after a fix.
            connection.DatabaseLocation = serverName ?? "";
            connection.DatabaseName = "";
            connection.DatabasePassword = "";
            connection.DatabaseUser = "";
            connection.DatabaseServerType = CharmConnectionConfig.DatabaseServerTypes.ApiServer;

            // The fields above are already set on the shared in-memory config; Save then runs on a
            // thread-pool task that the caller awaits.
            await Task.Run(() => { cfg.Save(); });

            return true;
        }

        public bool CheckConfig()
        {
            //DB Connection Settings
            var cfg = CharmConfigurationService.Shared;
            var serverName = cfg.Config.ServerIpAddress;

            // Each test returns false at the first mismatch; for example, a location still holding
            // an earlier server IP fails here before the other four fields are read.
            if (cfg.Config.Connection.DatabaseLocation != (serverName ?? "")) { return false; }
            if (cfg.Config.Connection.DatabaseName != "") { return false; };
            if (cfg.Config.Connection.DatabaseUser != "") { return false; }
            if (cfg.Config.Connection.DatabasePassword != "") { return false; }
            if (cfg.Config.Connection.DatabaseServerType != CharmConnectionConfig.DatabaseServerTypes.ApiServer) { return false; }
            return true;
        }
    }
}
