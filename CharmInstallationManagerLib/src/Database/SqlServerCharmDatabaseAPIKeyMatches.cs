/*
 * Makes the database setting system.apikey match the API key from SettingsManager. It runs on
 * server installs, after the checker that confirms the database is accessible.
 */
using CharmInstallationManagerLib.Database;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.StateCheckers;
using CharmInstallationManagerLib.SystemConfiguration;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.Database
{
    public class SqlServerCharmDatabaseAPIKeyMatches : StateChecker
    {
        public override string Name => "MSSQL Charm Database API KEY Matches";
        public override int Number => 27;
        public override Type[] Dependencies => new Type[] { typeof(SqlServerCharmDatabaseAccessibleStateChecker) };
        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;
        public override StateCheckRunTime RunAt => StateCheckRunTime.PrerequisitesInstalled;
        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            var results = new StateCheckResults();

            try
            {
                var value = await CharmDatabaseHelper.GetSetting("system.apikey");

                var mgr = new SettingsManager();

                // A missing database value counts as a mismatch. Either case sets Changed, and a
                // dry run returns before anything is written.
                if (value == null || value != mgr.ApiKey)
                {
                    results.LogMessage("API Key does not match, registry = " + mgr.ApiKey + " , db = " + value);
                    results.Changed = true;

                    if (testOnly)
                    {
                        return results;
                    }

                    // The SettingsManager value is copied into the database; the database value is
                    // never written back.
                    await CharmDatabaseHelper.SetSetting("system.apikey", mgr.ApiKey);

                    results.LogMessage("Api Key updated in DB");
                    return results;
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the read or the write, marks the check Errored and keeps any
                // Changed flag already set.
                results.Errored = true;
                results.LogMessage("Unable to connect: " + ex.Message);
            }

            return results;
        }

    }
}
