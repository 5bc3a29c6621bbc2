/*
 * Checks that the charm database accepts a query, for server installations once prerequisites are
 * installed, and declares the SQL Server running check as its dependency.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;

namespace CharmInstallationManagerLib.Database
{
    public class SqlServerCharmDatabaseAccessibleStateChecker : StateChecker
    {
        public override string Name => "MSSQL Charm Database Accessible";
        public override int Number => 26;
        public override Type[] Dependencies => new []{typeof(SqlServerRunningStateChecker)};

        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;
        public override StateCheckRunTime RunAt => StateCheckRunTime.PrerequisitesInstalled;


        /// <summary>
        /// Any outcome of the count, including zero rows, counts as success. Only an exception,
        /// such as a failed login or a missing SystemSetting table, marks the result Errored and
        /// logs the message. Changed is never set.
        /// </summary>
        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            var result = new StateCheckResults();

            try
            {
                await CharmDatabaseHelper.ExecuteScalarCharm("SELECT COUNT(*) FROM SystemSetting");
            }
            catch (Exception ex)
            {
                result.Errored = true;
                result.LogMessage("Unable to connect: "+ex.Message);
            }

            return result;


        }
    }
}
