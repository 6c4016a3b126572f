/*
 * Turns the node list and the user's switches into one sing-box configuration, built as nested
 * dictionaries and lists. AssignTags has to run on the nodes first, because Build copies each
 * node's Tag into the "proxy" selector, the "auto" urltest, every probe selector and the node's
 * own outbound. Build fills the inbounds, outbounds, route rules and DNS rules in a fixed order
 * and returns the whole tree. Between calls it keeps only the two settings read from appSettings.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace FeiTi.Core
{
    /// <summary>MainForm.Connect 填的参数。</summary>
    public class BuildOptions
    {
        public List<Node> Nodes = new List<Node>();
        /// <summary>
        /// An empty key means nothing is selected, so the "proxy" selector defaults to "auto".
        /// </summary>
        public string SelectedKey = "";
        public bool Global;
        public bool Tun;
        public int MixedPort;
        public int ApiPort;
        /// <summary>
        /// Index i gives a loopback mixed inbound "probe-i", a selector outbound "probe-i" over all
        /// nodes, and a route rule joining the two.
        /// </summary>
        public List<int> ProbePorts = new List<int>();
        public string ApiSecret = "";
        public string GeositePath = "";
        public string GeoipPath = "";
        public string LocalDns = "";
        /// <summary>
        /// Copied into interrupt_exist_connections on the "auto" urltest.
        /// </summary>
        public bool AutoSwitch = true;
        /// <summary>
        /// Passed as it stands to Bypass.AddRules while the route rules are being built.
        /// </summary>
        public List<string> Bypass = new List<string>();
    }

    /// <summary>节点 + 选项 → 整份 sing-box 配置（字典，交给 Json.Stringify）。</summary>
    public static class ConfigBuilder
    {
        /// <summary>延迟测试用的网址；FeiTi.exe.config 的同名 appSettings 可以改。</summary>
        public static string TestUrl = ConfigurationManager.AppSettings["TestUrl"] ?? "https://www.gstatic.com/generate_204";
        /// <summary>走代理的远端 DNS。</summary>
        public static string RemoteDns = ConfigurationManager.AppSettings["RemoteDns"] ?? "tls://8.8.8.8";

        /// <summary>
        /// Tags that Build uses for its own outbounds, plus the first four probe tags, so a node
        /// named like one of them gets a numbered suffix.
        /// </summary>
        static readonly string[] Reserved = { "proxy", "auto", "direct", "probe-0", "probe-1", "probe-2", "probe-3" };

        /// <summary>
        /// Each node gets a unique tag from its name; a repeat or a group name gets " (2)", " (3)"...
        /// </summary>
        public static void AssignTags(List<Node> nodes)
        {
            // The set is seeded with the reserved names, so names already taken and group names
            // are treated the same way.
            var used = new HashSet<string>(Reserved);
            foreach (var n in nodes)
            {
                // A blank or whitespace-only name falls back to the protocol type, and other names
                // lose their outer spaces.
                string b = string.IsNullOrWhiteSpace(n.Name) ? n.Type : n.Name.Trim();
                string tag = b;
                // HashSet.Add returns false for a name already in the set, so the suffix number
                // climbs until a free tag is found. Example: nodes named "HK", "HK" and "auto" get
                // "HK", "HK (2)" and "auto (2)".
                for (int i = 2; !used.Add(tag); i++) tag = b + " (" + i + ")";
                n.Tag = tag;
            }
        }

        static Dictionary<string, object> Mixed(string tag, int port)
        {
            return new Dictionary<string, object> { ["type"] = "mixed", ["tag"] = tag, ["listen"] = "127.0.0.1", ["listen_port"] = port };
        }

        public static Dictionary<string, object> Build(BuildOptions o)
        {
            // The tags are boxed as objects so they can be joined onto the List<object> of
            // selector members.
            var tags = o.Nodes.Select(n => (object)n.Tag).ToList();
            // A match counts only when SelectedKey is non-empty. An unknown key leaves sel null,
            // and the selector then defaults to "auto".
            var sel = o.Nodes.FirstOrDefault(n => n.Key == o.SelectedKey && o.SelectedKey != "");

            var inbounds = new List<object> { Mixed("mixed-in", o.MixedPort) };
            if (o.Tun)
                inbounds.Add(new Dictionary<string, object>
                {
                    ["type"] = "tun", ["tag"] = "tun-in", ["address"] = new List<object> { "172.19.0.1/30" },
                    ["auto_route"] = true, ["strict_route"] = true, ["stack"] = "mixed"
                });
            // Probe inbounds are numbered from 0 in the same order as ProbePorts, so "probe-0"
            // listens on ProbePorts[0].
            for (int i = 0; i < o.ProbePorts.Count; i++) inbounds.Add(Mixed("probe-" + i, o.ProbePorts[i]));

            var outbounds = new List<object>
            {
                new Dictionary<string, object>
                {
                    // Members are "auto" followed by every node tag, so the default is always one
                    // of the members.
                    ["type"] = "selector", ["tag"] = "proxy",
                    ["outbounds"] = new List<object> { "auto" }.Concat(tags).ToList(),
                    ["default"] = sel != null ? sel.Tag : "auto"
                },
                new Dictionary<string, object>
                {
                    ["type"] = "urltest", ["tag"] = "auto", ["outbounds"] = tags.ToList(),
                    ["url"] = TestUrl, ["interval"] = "3m",
                    // 自动切换开着时，换节点也断开旧连接，让它们走新的最快节点
                    ["interrupt_exist_connections"] = o.AutoSwitch
                }
            };
            // Each probe selector lists only the node tags, with no "auto" or "direct".
            for (int i = 0; i < o.ProbePorts.Count; i++)
                outbounds.Add(new Dictionary<string, object> { ["type"] = "selector", ["tag"] = "probe-" + i, ["outbounds"] = tags.ToList() });
            // The "tag" entry is set after the copy is made, so it replaces any "tag" key the
            // node's outbound already carried.
            foreach (var n in o.Nodes)
            {
                // A copy, so the node's own dictionary never gets the tag.
                var ob = new Dictionary<string, object>(n.Outbound) { ["tag"] = n.Tag };
                outbounds.Add(ob);
            }
            outbounds.Add(new Dictionary<string, object> { ["type"] = "direct", ["tag"] = "direct" });

            // Sniffing comes first so that later rules can match on domains, and DNS queries are
            // hijacked before any rule can route them.
            var rules = new List<object>
            {
                new Dictionary<string, object> { ["action"] = "sniff" },
                new Dictionary<string, object> { ["protocol"] = "dns", ["action"] = "hijack-dns" }
            };
            // Probe traffic is pinned to its own selector before the private-IP and bypass rules,
            // so a probe always goes out through the node chosen for it.
            for (int i = 0; i < o.ProbePorts.Count; i++)
                rules.Add(new Dictionary<string, object> { ["inbound"] = new List<object> { "probe-" + i }, ["outbound"] = "probe-" + i });
            rules.Add(new Dictionary<string, object> { ["ip_is_private"] = true, ["outbound"] = "direct" });

            // 节点自己的域名用本地 DNS 解析，不然要先连上代理才解析得出代理
            var dnsRules = new List<object> { new Dictionary<string, object> { ["outbound"] = "any", ["server"] = "local" } };
            // Gets the current count and both rule lists. It runs after the private-IP rule and
            // before the China rule-set rule is appended below.
            Bypass.AddRules(o.Bypass, rules, rules.Count, dnsRules);

            // Traffic that matches no rule goes to the "proxy" selector.
            var route = new Dictionary<string, object> { ["rules"] = rules, ["final"] = "proxy", ["auto_detect_interface"] = true };
            // In smart mode, China sites and IPs from the local binary rule files go direct. In
            // global mode no rule sets are declared, so only private IPs and the bypass list stay
            // direct.
            if (!o.Global)
            {
                route["rule_set"] = new List<object>
                {
                    new Dictionary<string, object> { ["type"] = "local", ["tag"] = "geosite-cn", ["format"] = "binary", ["path"] = o.GeositePath },
                    new Dictionary<string, object> { ["type"] = "local", ["tag"] = "geoip-cn", ["format"] = "binary", ["path"] = o.GeoipPath }
                };
                rules.Add(new Dictionary<string, object> { ["rule_set"] = new List<object> { "geosite-cn", "geoip-cn" }, ["outbound"] = "direct" });
                // In smart mode, China domains resolve through the "local" server. Everything else
                // falls through to "remote", which is reached through "proxy".
                dnsRules.Add(new Dictionary<string, object> { ["rule_set"] = new List<object> { "geosite-cn" }, ["server"] = "local" });
            }

            // The Clash API below listens on loopback at ApiPort and is guarded by ApiSecret.
            return new Dictionary<string, object>
            {
                ["log"] = new Dictionary<string, object> { ["level"] = "info", ["timestamp"] = true },
                ["dns"] = new Dictionary<string, object>
                {
                    ["servers"] = new List<object>
                    {
                        new Dictionary<string, object> { ["tag"] = "remote", ["address"] = RemoteDns, ["detour"] = "proxy" },
                        new Dictionary<string, object> { ["tag"] = "local", ["address"] = o.LocalDns, ["detour"] = "direct" }
                    },
                    ["rules"] = dnsRules,
                    ["final"] = "remote"
                },
                ["inbounds"] = inbounds,
                ["outbounds"] = outbounds,
                ["route"] = route,
                ["experimental"] = new Dictionary<string, object>
                {
                    ["clash_api"] = new Dictionary<string, object> { ["external_controller"] = "127.0.0.1:" + o.ApiPort, ["secret"] = o.ApiSecret }
                }
            };
        }
    }
}
