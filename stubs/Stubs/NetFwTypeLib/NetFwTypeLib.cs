// Stand-in for the Windows firewall's COM interop (NetFwTypeLib, not served here): the rules are kept
// in firewall.json in the current folder.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 17,
        NET_FW_IP_PROTOCOL_ANY = 256
    }

    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2
    }

    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        int Protocol { get; set; }
        string LocalPorts { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        bool Enabled { get; set; }
    }

    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);
        void Remove(string name);
    }

    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }

    /// <summary>
    /// A new rule here starts at protocol 0, direction 0, block and disabled, whereas a Windows
    /// firewall rule object starts at any protocol, inbound and allow.
    /// </summary>
    public class NetFwRule : INetFwRule
    {
        public string Name { get; set; }
        public int Protocol { get; set; }
        public string LocalPorts { get; set; }
        public NET_FW_RULE_DIRECTION_ Direction { get; set; }
        public NET_FW_ACTION_ Action { get; set; }
        public bool Enabled { get; set; }
    }

    public class NetFwPolicy2 : INetFwPolicy2
    {
        public INetFwRules Rules { get; } = new FileRules();

        class FileRules : INetFwRules
        {
            const string RulesPath = "firewall.json";

            static List<NetFwRule> Load()
            {
                return File.Exists(RulesPath)
                    ? JsonConvert.DeserializeObject<List<NetFwRule>>(File.ReadAllText(RulesPath))
                    : new List<NetFwRule>();
            }

            static void Save(List<NetFwRule> rules)
            {
                File.WriteAllText(RulesPath, JsonConvert.SerializeObject(rules, Formatting.Indented));
            }

            public void Add(INetFwRule rule)
            {
                var rules = Load();
                rules.Add(new NetFwRule
                {
                    Name = rule.Name, Protocol = rule.Protocol, LocalPorts = rule.LocalPorts,
                    Direction = rule.Direction, Action = rule.Action, Enabled = rule.Enabled
                });
                Save(rules);
            }

            public void Remove(string name)
            {
                var rules = Load();
                rules.RemoveAll(r => r.Name == name);
                Save(rules);
            }

            public IEnumerator GetEnumerator()
            {
                return Load().Cast<INetFwRule>().GetEnumerator();
            }
        }
    }
}
