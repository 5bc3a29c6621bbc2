/*
 * Verifies and repairs the shared Charm configuration for a server install, so that its database
 * connection targets a named SQL Server instance on this machine's main IP, with fixed database
 * name, user and password and the MsSql2008R2 server type. CheckState stops with an error if any
 * supplied dependency result errored, then CheckConfig decides Changed. Unless testOnly, FixConfig
 * writes all five fields to CharmConfigurationService.Shared and saves. The expected values appear
 * as literals in both methods, so an edit to one must be mirrored in the other.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galtefen.Charm.Configuration;
using Galtefen.Charm.Configuration.Config;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using CharmInstallationManagerLib.Helpers;

namespace CharmInstallationManagerLib.StateCheckers
{
    public class CharmServerDatabaseConfigurationStateChecker : StateChecker
    {
        public override string Name
        {
            get { return "Charm Server - Configration Check (Config)"; }
        }

        public override int Number => 2;
        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;
        public override StateCheckRunTime RunAt => StateCheckRunTime.PrerequisitesInstalled;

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

            // Changed is set before the testOnly exit, so a test run still reports whether the
            // config differs.
            results.Changed =  !CheckConfig();

            //Test only says if this checker can check something, it shouldn't change anything if if can, at this point
            if (testOnly)
            {
                return results;
            }

            //Fix it if its broken
            if (results.Changed)
            {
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

            // Trimmed so whitespace from the IP lookup does not reach the location, and
            // CheckConfig trims the same way; for an IP value X, the location becomes X\charm.
            var ip = NetworkHelper.GetMainIpAddress().Trim();
            var connection = cfg.Config.Connection;
            connection.DatabaseLocation = ip + @"\charm";
            connection.DatabaseName = "charm";
            connection.DatabasePassword = "<DB_PASSWORD>";
            connection.DatabaseUser = "sa";
            connection.DatabaseServerType = CharmConnectionConfig.DatabaseServerTypes.MsSql2008R2;

            // Saved on a thread-pool task; an exception from Save propagates out through
            // CheckState.
            await Task.Run(() => { cfg.Save(); });

            return true;
        }

        public bool CheckConfig()
        {
            //DB Connection Settings
            var cfg = CharmConfigurationService.Shared;
            var ip = NetworkHelper.GetMainIpAddress().Trim();
            // The expected location follows the current main IP, so when that address changes this
            // test fails and the next non-test run rewrites the connection.
            if (cfg.Config.Connection.DatabaseLocation != (ip + @"\charm")) { return false; }
            // All comparisons are exact, case-sensitive string matches against the same literals
            // FixConfig writes.
            if (cfg.Config.Connection.DatabaseName != "charm") { return false; };
            if (cfg.Config.Connection.DatabaseUser != "sa") { return false; }
            if (cfg.Config.Connection.DatabasePassword != "<DB_PASSWORD>") { return false; }
            if (cfg.Config.Connection.DatabaseServerType != CharmConnectionConfig.DatabaseServerTypes.MsSql2008R2) { return false; }
            return true;
        }
    }
}
