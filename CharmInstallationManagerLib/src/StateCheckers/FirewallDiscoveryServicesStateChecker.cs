/*
 * Checks whether the UDP firewall rule for server discovery matches the expected ports and, unless
 * only testing, creates or updates it. The rule name, port list and protocol fields go unchanged
 * to both FirewallHelper calls, so the rule that is tested and the rule that is written are the
 * same.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using NetFwTypeLib;

namespace CharmInstallationManagerLib.StateCheckers
{
    public class FirewallDiscoveryServicesStateChecker : StateChecker
    {
        public override string Name => "Firewall Discovery Services";
        public override int Number => 24;
        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;
        public override StateCheckRunTime RunAt => StateCheckRunTime.BeforePrerequisiesInstalled;

        /// <summary>
        /// These settings are protected, non-readonly fields rather than constants, so a subclass
        /// can point CheckState at another rule; ports are one comma-separated string.
        /// </summary>
        protected string RuleName = "Charm Server Discovery";
        protected string Ports = "10173,1434";
        protected NET_FW_IP_PROTOCOL_ Protocol = NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;

        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            var results = new StateCheckResults();

            // Only the test is pushed to a thread-pool thread; the rule creation below runs
            // synchronously after the await.
            var passed = await Task.Run(() => FirewallHelper.TestFirewall(RuleName, Ports, Protocol));

            if (!passed)
            {
                results.LogMessage("Firewall config doesn't match.");
                // Changed is set even in test-only mode, so it means the state differs, not that
                // anything was altered.
                results.Changed = true;

                if (!testOnly)
                {
                    results.LogMessage("Creating/Updating Rule");
                    FirewallHelper.CreateFirewallRule(RuleName, Ports, Protocol);
                }

            }

            // A passing test returns results with no messages and Changed left unset.
            return results;
        }
    }
}
