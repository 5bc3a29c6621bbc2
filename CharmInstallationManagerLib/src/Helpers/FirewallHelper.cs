/*
 * Checks and creates inbound allow rules in the Windows firewall through the NetFwTypeLib policy,
 * looking rules up by exact name. TestFirewall is true only when the named rule exists, is
 * enabled, and matches the ports, the protocol, inbound direction and allow. CreateFirewallRule
 * removes a rule of that name before adding a new one, so calling it twice replaces the rule
 * rather than duplicating it.
 */
using System.Linq;
using NetFwTypeLib;
using NLog;

namespace CharmInstallationManagerLib.Helpers
{
    /// <summary>
    /// Inbound allow rules of the Windows firewall, found by name.
    /// </summary>
    public static class FirewallHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private static INetFwRule FindRule(INetFwPolicy2 policy, string name)
        {
            // Only the first rule with this name is returned, and the name compare is
            // case-sensitive.
            return policy.Rules.Cast<INetFwRule>().FirstOrDefault(r => r.Name == name);
        }

        public static bool TestFirewall(string name, string ports, NET_FW_IP_PROTOCOL_ protocol)
        {
            var rule = FindRule(new NetFwPolicy2(), name);
            if (rule == null)
            {
                _logger.Debug($"Firewall rule {name} not found");
                return false;
            }

            // Ports are compared as exact strings, so a list written differently counts as a
            // mismatch.
            return rule.Enabled &&
                   rule.LocalPorts == ports &&
                   rule.Protocol == (int)protocol &&
                   rule.Direction == NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN &&
                   rule.Action == NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
        }

        public static void CreateFirewallRule(string name, string ports, NET_FW_IP_PROTOCOL_ protocol)
        {
            var policy = new NetFwPolicy2();
            if (FindRule(policy, name) != null)
            {
                policy.Rules.Remove(name);
            }

            policy.Rules.Add(new NetFwRule
            {
                Name = name,
                Protocol = (int)protocol,
                LocalPorts = ports,
                Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN,
                Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW,
                Enabled = true
            });
            _logger.Info($"Firewall rule {name} set to {protocol} {ports}");
        }
    }
}
