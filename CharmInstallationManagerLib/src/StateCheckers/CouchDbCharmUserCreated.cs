/*
 * Makes sure the CouchDB _users database holds a user document for the name charm, depending only
 * on CouchDbIsInstalled. A missing document counts as a change and, unless testOnly, is created
 * with no roles.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;

namespace CharmInstallationManagerLib.StateCheckers
{
    public class CouchDbCharmUserCreated : StateChecker
    {
        public override string Name => "CouchDB Charm User Created";
        public override int Number => 20;
        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;
        public override StateCheckRunTime RunAt => StateCheckRunTime.PrerequisitesInstalled;
        public override Type[] Dependencies => new[] { typeof(CouchDbIsInstalled) };

        public override Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            // CouchDB requires _users ids of the form org.couchdb.user:<name>, so the id suffix
            // must match the name in the body.
            return CouchDbIsInstalled.CheckOrCreate(CouchDbIsInstalled.CouchUrl + "/_users/org.couchdb.user:charm",
                "{\"name\":\"charm\",\"type\":\"user\",\"roles\":[]}", testOnly, dependentResults);
        }
    }
}
