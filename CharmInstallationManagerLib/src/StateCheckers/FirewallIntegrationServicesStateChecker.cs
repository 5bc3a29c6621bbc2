/*
 * Checks whether the TCP firewall rule for the server's integration services matches the expected
 * ports and repairs it when not only testing. The same three fields feed both the test and the
 * create call, and CheckState follows the same test, log, then fix sequence as the discovery
 * checker, differing only in rule name, ports and protocol.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using NetFwTypeLib;

namespace CharmInstallationManagerLib.StateCheckers
{
    public class FirewallIntegrationServicesStateChecker : StateChecker
    {
        public override string Name => "Firewall Integration Services";
        public override int Number => 6;
        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;
        public override StateCheckRunTime RunAt => StateCheckRunTime.BeforePrerequisiesInstalled;

        /// <summary>
        /// Rule name, six-port list and TCP protocol are protected, writable fields, so a subclass
        /// can retarget the check.
        /// </summary>
        protected string RuleName = "Charm Server Integration Services";
        protected string Ports = "10173,10174,10175,10176,8080,5984";
        protected NET_FW_IP_PROTOCOL_ Protocol = NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;

        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            var results = new StateCheckResults();

            // The firewall test runs through Task.Run so the awaiting caller is not blocked while
            // it runs.
            var passed = await Task.Run(() => FirewallHelper.TestFirewall(RuleName, Ports, Protocol));

            if (!passed)
            {
                results.LogMessage("Firewall config doesn't match.");
                // Set before the test-only branch, so a dry run still reports that a change is
                // needed.
                results.Changed = true;

                if (!testOnly)
                {
                    results.LogMessage("Creating/Updating Rule");
                    FirewallHelper.CreateFirewallRule(RuleName, Ports, Protocol);
                }

            }

            // If the rule already matches, the results are returned untouched, with nothing logged
            // and no change flagged.
            return results;
        }
    }
}
