using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;

namespace CharmInstallationManagerLib.StateCheckers
{
    /// <summary>
    /// Checks the registry for charm server settings
    /// </summary>
    public class CharmServerRegistryDatabaseConfigurationStateChecker : StateChecker
    {
        /// <summary>
        /// The friendly name
        /// </summary>
        public override string Name => "Charm Server - Configration Check (Registry)";

        /// <summary>
        /// Which installation types is it applicable for
        /// </summary>
        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;

        /// <summary>
        /// When to run this check
        /// </summary>
        public override StateCheckRunTime RunAt => StateCheckRunTime.AllUpToPrerequisitesInstalled;

        /// <summary>
        /// Checks the registry settings to see if they are correct
        /// </summary>
        /// <param name="testOnly">Only check, do not fix</param>
        /// <param name="dependentResults">The results from checks on services this depends on</param>
        /// <returns>
        /// The results of checking the state and fixing the errors (if not in test mode)
        /// </returns>
        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            var results = new StateCheckResults();

            if (dependentResults != null)
            {
                // If any check this one depends on errored, this check is marked errored and
                // skipped without reading or writing settings.
                if (dependentResults.Values.Any(d => d.Errored))
                {
                    results.Errored = true;
                    results.LogMessage("Dependent check failed, skipped.");
                    return results;
                }
            }

            
            // Changed is true when any stored setting differs from the expected values. In test
            // mode this is reported without being fixed.
            results.Changed = !CheckRegistry();
            if (testOnly) return results;

            if (results.Changed)
            {
                if (!await FixRegistry())
                {
                    results.Errored = true;
                    results.LogMessage("Unable to fix");
                    return results;
                }
            }

            return results;
        }


        public async Task<bool> FixRegistry()
        { 
            var rep = new LocalSettingsRegistryRepository();
            var ip = NetworkHelper.GetMainIpAddress().Trim();

            // The existing settings are loaded first, so fields other than the database ones keep
            // their stored values when saved.
            var settings = rep.Load();
            settings.DatabaseLocation = $"{ip}\\charm";
            settings.DatabaseName = "charm";
            settings.DatabasePassword = "<database-password>";
            settings.DatabaseUser = "sa";
            settings.DatabaseType = DatabaseType.MSSQL;

            await rep.SaveAsync(settings);

            return true;
        }

        /// <summary>
        /// Returns false at the first mismatching setting, and true only when every setting
        /// matches.
        /// </summary>
        public bool CheckRegistry()
        {
            var rep = new LocalSettingsRegistryRepository();
            // The IP is trimmed so that stray whitespace does not make an otherwise matching
            // location fail.
            var ip =  NetworkHelper.GetMainIpAddress().Trim();

            var settings = rep.Load();

            // Settings that are not system-wide fail the check, whatever their database values.
            if (!settings.SystemWide) return false;

            if (settings.DatabaseLocation != $"{ip}\\charm") return false;

            if(settings.DatabaseName != "charm") return false;

            if(settings.DatabaseUser != "sa") return false;

            if(settings.DatabasePassword != "<database-password>") return false;

            if (settings.DatabaseType != DatabaseType.MSSQL) return false;

            return true;
        }


    }
}
