/*
 * Makes sure the database at the RelCouchURL setting exists on server installs, declaring
 * CouchDbIsInstalled and CouchDbCharmUserCreated as dependencies. A missing database counts as a
 * change and, unless testOnly, is created. An errored result in dependentResults makes it report
 * an error without contacting CouchDB.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CharmInstallationManagerLib.SystemConfiguration;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;

namespace CharmInstallationManagerLib.StateCheckers
{
    public class CouchDbCharmDbCreated : StateChecker
    {
        public override string Name => "CouchDB Charm Database Created";
        public override int Number => 21;
        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;
        public override StateCheckRunTime RunAt => StateCheckRunTime.PrerequisitesInstalled;
        public override Type[] Dependencies => new[] { typeof(CouchDbIsInstalled), typeof(CouchDbCharmUserCreated) };

        public override Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            // The body is empty because a CouchDB database is created by a bare PUT.
            return CouchDbIsInstalled.CheckOrCreate(new SettingsManager().RelCouchURL, "", testOnly, dependentResults);
        }
    }
}
