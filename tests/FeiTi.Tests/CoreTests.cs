/*
 * Unit tests for the core's plain logic: subscription parsing, the JSON reader and writer,
 * settings and node-stat persistence, bypass entry parsing, config building and translation
 * lookup. Tests that touch disk point Settings.Dir at a fresh directory from TempDir. NodeStats'
 * private static cache is cleared by reflection so that Get and Has must read the saved file. The
 * assembly attribute turns off parallel runs, which matters because tests here and in the other
 * classes set shared static state such as Settings.Dir, ConfigBuilder.TestUrl and the current
 * language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using FeiTi.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FeiTi.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// A reality VLESS link over ws whose percent-encoded path carries ed=2048; the parser is
        /// expected to split it into path /ws and max_early_data 2048.
        /// </summary>
        const string Vless = "vless://11111111-2222-3333-4444-555555555555@a.example.com:443?security=reality&sni=s.com&pbk=KEY&sid=ab&type=ws&path=%2Fws%3Fed%3D2048#HK%201";
        const string Trojan = "trojan://pass@b.example.com:8443?sni=t.com#JP";

        /// <summary>
        /// Takes the first 8 hex characters of a new GUID, so each call gets its own directory
        /// under the temp path.
        /// </summary>
        public static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "feiti-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public async Task ParseContent_reads_links_base64_clash_and_singbox_counting_bad_lines()
        {
            var vm = "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"add\":\"c.com\",\"port\":\"443\",\"id\":\"u\",\"ps\":\"US\",\"net\":\"grpc\",\"path\":\"svc\",\"tls\":\"tls\"}"));
            // Five lines: three good links, a comment and a VLESS link with an empty host and port
            // 0; with 3 nodes and Skipped 2, both the comment and the bad link are counted as
            // skipped.
            var r = LinkParser.ParseContent(Vless + "\n" + Trojan + "\n" + vm + "\n# comment\nvless://bad@:0");
            Assert.Equal(new[] { "HK 1", "JP", "US" }, r.Nodes.Select(n => n.Name));
            Assert.Equal(2, r.Skipped);
            var ws = (Dictionary<string, object>)r.Nodes[0].Outbound["transport"];
            Assert.Equal("/ws", ws["path"]);
            Assert.Equal(2048, ws["max_early_data"]);
            Assert.Equal(443, r.Nodes[2].Port);
            Assert.Equal("grpc", ((Dictionary<string, object>)r.Nodes[2].Outbound["transport"])["type"]);

            // The whole list base64-encoded with its padding stripped must still decode to both
            // links.
            var b64 = LinkParser.ParseContent(Convert.ToBase64String(Encoding.UTF8.GetBytes(Trojan + "\n" + Vless)).TrimEnd('='));
            Assert.Equal(2, b64.Nodes.Count);

            // The ssr proxy is unsupported and counted as the one skipped entry; hysteria2 is
            // marked UdpOnly and its 20000-30000 ports become server_ports written with a colon.
            var yaml = "port: 7890\nproxies:\n  - name: ss1\n    type: ss\n    server: d.com\n    port: 8388\n    cipher: aes-128-gcm\n    password: pw\n"
                + "  - {name: hy, type: hysteria2, server: e.com, port: 443, password: p, ports: 20000-30000}\n  - name: r\n    type: ssr\n    server: f.com\n    port: 1\nproxy-groups:\n  - name: x\n";
            var c = LinkParser.ParseContent(yaml);
            Assert.Equal(new[] { "ss1", "hy" }, c.Nodes.Select(n => n.Name));
            Assert.Equal(1, c.Skipped);
            Assert.True(c.Nodes[1].UdpOnly);
            Assert.Equal(new List<object> { "20000:30000" }, c.Nodes[1].Outbound["server_ports"]);

            // an apostrophe in a plain name, a block scalar, a list closed by a brace and a map by a bracket: later proxies still read
            var odd = Task.Run(() => LinkParser.ParseContent("proxies:\n  - {name: Bob's, type: trojan, server: h.com, port: 1, password: p}\n"
                + "  - name: pem\n    type: trojan\n    server: i.com\n    port: 1\n    ca-str: |\n      -----BEGIN-----\n      MIIB\n    sni: s.com\n"
                + "  - {name: m1, type: trojan, server: m.com, port: 1, password: p, alpn: [h2}}\n  - {name: m2, type: trojan, server: m.com, port: 1, password: p]\n"
                + "  - {name: last, type: trojan, server: n.com, port: 1, password: p}\n"));
            // Parsing runs on a task raced against a 10-second delay, so a parser stuck on the
            // malformed entries fails the test instead of hanging it.
            Assert.Same(odd, await Task.WhenAny(odd, Task.Delay(10000)));
            var read = await odd;
            Assert.Equal(new[] { "Bob's", "pem", "m1", "m2", "last" }, read.Nodes.Select(n => n.Name));
            Assert.Equal("s.com", ((Dictionary<string, object>)read.Nodes[1].Outbound["tls"])["server_name"]);

            // ss links, SIP002 and legacy, whose base64 padding is percent-encoded
            Func<string, string> pad = x => Convert.ToBase64String(Encoding.UTF8.GetBytes(x)).Replace("=", "%3D");
            // Covers both ss forms: base64 method:password before @host:port, and the whole
            // method:password@host:port in base64; each must give password pw once the
            // percent-encoded padding is decoded.
            var ss = LinkParser.ParseContent("ss://" + pad("aes-128-gcm:pw") + "@h.com:8388\nss://" + pad("aes-128-gcm:pw@h.com:8388"));
            Assert.Equal(new object[] { "pw", "pw" }, ss.Nodes.Select(n => n.Outbound["password"]));

            // Starts with a byte-order mark and holds a selector, which is not a node, plus a port
            // given as a string: the result is one node SG on port 9000 with the tag removed from
            // its outbound.
            var sb = LinkParser.ParseContent("\uFEFF{\"outbounds\":[{\"type\":\"selector\",\"tag\":\"s\"},{\"type\":\"shadowsocks\",\"tag\":\"SG\",\"server\":\"g.com\",\"server_port\":\"9000\",\"method\":\"m\"}]}");
            Assert.Single(sb.Nodes);
            Assert.Equal("SG", sb.Nodes[0].Name);
            Assert.Equal(9000, sb.Nodes[0].Port);
            Assert.False(sb.Nodes[0].Outbound.ContainsKey("tag"));
        }

        [Fact]
        public void Json_round_trips_and_rejects_bad_input()
        {
            var d = Json.ParseObject("{\"a\":\"x\\\"\\u4e2d\",\"n\":-12,\"f\":1.5,\"b\":true,\"s\":\"false\",\"l\":[1,{\"k\":null}],\"p\":\"443\"}");
            Assert.Equal("x\"中", Json.Str(d, "a"));
            Assert.Equal(-12L, Json.Num(d, "n"));
            // Str renders non-string values as text, Bool reads the string false as false despite
            // the default true, and Num parses the string 443.
            Assert.Equal("1.5", Json.Str(d, "f"));
            Assert.Equal("true", Json.Str(d, "b"));
            Assert.False(Json.Bool(d, "s", true));
            Assert.Equal(443L, Json.Num(d, "p"));
            Assert.Equal(7L, Json.Num(d, "missing", 7));
            Assert.Null(Json.Arr(d, "missing"));
            // A round trip through indented output keeps the key count.
            Assert.Equal(d.Count, Json.ParseObject(Json.Stringify(d, true)).Count);
            Assert.Equal("{\"l\":[1,{\"k\":null}]}", Json.Stringify(new Dictionary<string, object> { ["l"] = d["l"] }, false));
            // Empty input, a top-level array, a missing value, an unclosed object and trailing
            // text each raise FormatException.
            foreach (var bad in new[] { "", "[1]", "{\"a\":}", "{\"a\":1", "{\"a\":1} x" })
                Assert.Throws<FormatException>(() => Json.ParseObject(bad));
        }

        [Fact]
        public void Settings_round_trip_and_LoadNodes_tags_the_active_sub()
        {
            Settings.Dir = TempDir();
            var s = new Settings { Global = true, Lang = "en", MixedPort = 20000, AutoSwitch = false };
            s.Bypass.Add("domain:a.com");
            // 5L << 40 is beyond the int range, so the check below shows Total survives as a
            // 64-bit value.
            var a = new Subscription { Url = "http://x", Name = "A", Total = 5L << 40, IntervalHours = 24 };
            var b = new Subscription { Name = "B" };
            s.Subs.Add(a); s.Subs.Add(b);
            // b is the active sub; its file holds JP twice (on different hosts) and a VLESS link
            // renamed auto, which drive the tag rules checked below.
            s.ActiveSubId = b.Id;
            Directory.CreateDirectory(Path.GetDirectoryName(Settings.SubFile(b.Id)));
            File.WriteAllText(Settings.SubFile(a.Id), Trojan);
            File.WriteAllText(Settings.SubFile(b.Id), Trojan + "\n" + Trojan.Replace("b.example", "c.example") + "\n" + Vless.Replace("#HK%201", "#auto"));
            // Saved twice in a row; the load below must still read back the same settings.
            s.Save();
            s.Save();

            var t = Settings.Load();
            Assert.True(t.Global);
            Assert.False(t.AutoSwitch);
            Assert.Equal(("en", 20000), (t.Lang, t.MixedPort));
            Assert.Equal(new[] { "domain:a.com" }, t.Bypass);
            Assert.Equal(5L << 40, t.Subs[0].Total);
            Assert.Equal(24, t.Subs[0].IntervalHours);
            var nodes = t.LoadNodes();
            // duplicate name in one sub: first wins; a node named like a group gets another tag
            Assert.Equal(2, nodes.Count);
            // A node's Key is the sub id, a slash and the node name.
            Assert.Equal(b.Id + "/JP", nodes[0].Key);
            Assert.Equal("JP", nodes[0].Tag);
            // The link named auto clashes with the auto group, so its tag becomes auto (2).
            Assert.Equal("auto (2)", nodes[1].Tag);
        }

        [Fact]
        public void NodeStats_saves_tested_entries_and_reloads_them()
        {
            Settings.Dir = TempDir();
            // The private static all holds the loaded stats; setting it to null forces the next
            // Get or Has to load from disk.
            var field = typeof(NodeStats).GetField("all", BindingFlags.NonPublic | BindingFlags.Static);
            field.SetValue(null, null);
            var st = NodeStats.Get("s/a");
            st.DelayMs = 120; st.DelayAt = 1000; st.SpeedMbps = 12.5; st.SpeedAt = 1000; st.UnlockOk = 2; st.UnlockTotal = 3; st.UnlockDetail = "Netflix|1|x";
            // Gets an entry without test values; after save and reload Has reports it absent, so
            // untested entries are not kept.
            NodeStats.Get("s/untested");
            NodeStats.Save();
            field.SetValue(null, null);
            Assert.False(NodeStats.Has("s/untested"));
            var back = NodeStats.Get("s/a");
            Assert.Equal((120, 12.5, 2, 3, "Netflix|1|x"), (back.DelayMs, back.SpeedMbps, back.UnlockOk, back.UnlockTotal, back.UnlockDetail));
        }

        [Fact]
        public void Bypass_parses_entries_and_adds_direct_rules()
        {
            // Parse lowercases, drops the scheme, path and a leading www, punycodes an
            // international host behind *., turns bare IPs into /32 or /128 after stripping ports,
            // and keeps only the file name of an exe path.
            Assert.Equal("domain:example.com", Bypass.Parse("https://www.Example.com/path"));
            Assert.Equal("domain:xn--fiqs8s.cn", Bypass.Parse("*.中国.cn"));
            Assert.Equal("ip:10.0.0.0/8", Bypass.Parse("10.0.0.0/8"));
            Assert.Equal("ip:1.2.3.4/32", Bypass.Parse("1.2.3.4:80"));
            Assert.Equal("ip:::1/128", Bypass.Parse("[::1]:443"));
            Assert.Equal("app:qq.exe", Bypass.Parse("C:\\Program Files\\qq.exe"));
            // Empty text, a single-label host, a prefix over 32, a nameless .exe and a broken URL
            // all give null.
            foreach (var bad in new[] { "", "localhost", "10.0.0.0/40", ".exe", "http://[bad" })
                Assert.Null(Bypass.Parse(bad));

            var rules = new List<object> { "first", "last" };
            var dns = new List<object> { "d" };
            // Rules go in at index 1, between first and last; the duplicate domain is dropped, so
            // three rules are added and the list grows from 2 to 5.
            Bypass.AddRules(new List<string> { "domain:a.com", "ip:1.1.1.1/32", "app:a.exe", "domain:a.com" }, rules, 1, dns);
            Assert.Equal(5, rules.Count);
            Assert.Equal("last", rules[4]);
            Assert.Equal(new List<object> { "a.com" }, ((Dictionary<string, object>)rules[1])["domain_suffix"]);
            // An app entry matches the process path case-insensitively at its start or after a
            // slash or backslash.
            Assert.Equal(new List<object> { "(?i)(^|[\\\\/])a\\.exe$" }, ((Dictionary<string, object>)rules[3])["process_path_regex"]);
            // A domain entry also puts a DNS rule to the local server at the front of dns, ahead
            // of the existing entry.
            Assert.Equal("local", ((Dictionary<string, object>)dns[0])["server"]);
        }

        /// <summary>
        /// Both nodes get sub id s, so their keys become s/HK 1 and s/JP, the form SelectedKey
        /// uses.
        /// </summary>
        static List<Node> TwoNodes()
        {
            var r = LinkParser.ParseContent(Vless + "\n" + Trojan);
            foreach (var n in r.Nodes) n.SubId = "s";
            ConfigBuilder.AssignTags(r.Nodes);
            return r.Nodes;
        }

        /// <summary>
        /// Returns the first entry in the named list whose tag matches, or null.
        /// </summary>
        static Dictionary<string, object> Find(Dictionary<string, object> cfg, string list, string tag)
            => ((List<object>)cfg[list]).Cast<Dictionary<string, object>>().FirstOrDefault(x => Json.Str(x, "tag") == tag);

        [Fact]
        public void ConfigBuilder_builds_smart_and_global_configs()
        {
            var nodes = TwoNodes();
            // With four probe ports, probe-3 listens on the fourth, 1005.
            var o = new BuildOptions { Nodes = nodes, SelectedKey = "s/JP", MixedPort = 1000, ApiPort = 1001, ProbePorts = new List<int> { 1002, 1003, 1004, 1005 }, ApiSecret = "sec", GeositePath = "gs.srs", GeoipPath = "gi.srs", LocalDns = "223.5.5.5", Bypass = new List<string> { "domain:a.com" } };
            // Round-tripped through JSON so values come back as the parser's types, such as long
            // numbers and object lists.
            var cfg = Json.ParseObject(Json.Stringify(ConfigBuilder.Build(o), true));
            var proxy = Find(cfg, "outbounds", "proxy");
            // proxy lists auto and then every node by tag, and defaults to the tag of the selected
            // key s/JP.
            Assert.Equal(new List<object> { "auto", "HK 1", "JP" }, proxy["outbounds"]);
            Assert.Equal("JP", proxy["default"]);
            Assert.Equal(ConfigBuilder.TestUrl, Find(cfg, "outbounds", "auto")["url"]);
            Assert.Equal(new List<object> { "HK 1", "JP" }, Find(cfg, "outbounds", "probe-3")["outbounds"]);
            Assert.Equal(1005L, Json.Num(Find(cfg, "inbounds", "probe-3"), "listen_port"));
            Assert.Null(Find(cfg, "inbounds", "tun-in"));
            Assert.Equal("b.example.com", Find(cfg, "outbounds", "JP")["server"]);
            // Build must not write the tag into the node's own Outbound dictionary.
            Assert.False(nodes[1].Outbound.ContainsKey("tag"));
            var route = (Dictionary<string, object>)cfg["route"];
            var rules = ((List<object>)route["rules"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal("probe-2", rules.First(r => r.ContainsKey("inbound") && ((List<object>)r["inbound"])[0].Equals("probe-2"))["outbound"]);
            int bypass = rules.FindIndex(r => r.ContainsKey("domain_suffix"));
            int cn = rules.FindIndex(r => r.ContainsKey("rule_set"));
            // Private IPs are routed first, then the bypass entries, then the rule-set rule.
            Assert.True(rules.FindIndex(r => r.ContainsKey("ip_is_private")) < bypass && bypass < cn);
            Assert.Equal("proxy", route["final"]);
            Assert.Equal("gs.srs", ((Dictionary<string, object>)((List<object>)route["rule_set"])[0])["path"]);
            var ctl = (Dictionary<string, object>)((Dictionary<string, object>)cfg["experimental"])["clash_api"];
            Assert.Equal(("127.0.0.1:1001", "sec"), ((string)ctl["external_controller"], (string)ctl["secret"]));
            var servers = (List<object>)((Dictionary<string, object>)cfg["dns"])["servers"];
            Assert.Equal("223.5.5.5", ((Dictionary<string, object>)servers[1])["address"]);

            // Global mode with TUN and an unknown selection: the default falls back to auto, a
            // tun-in inbound appears, and rule sets and bypass rules are left out.
            o.Global = true; o.Tun = true; o.SelectedKey = "gone"; o.Bypass = new List<string>();
            cfg = ConfigBuilder.Build(o);
            Assert.Equal("auto", Find(cfg, "outbounds", "proxy")["default"]);
            Assert.NotNull(Find(cfg, "inbounds", "tun-in"));
            route = (Dictionary<string, object>)cfg["route"];
            Assert.False(route.ContainsKey("rule_set"));
            Assert.DoesNotContain((List<object>)route["rules"], r => ((Dictionary<string, object>)r).ContainsKey("domain_suffix"));
        }

        [Fact]
        public void L_falls_back_to_the_key_and_switches_language()
        {
            try
            {
                L.Set("en");
                // T fills in arguments and returns the key itself when no text exists for it.
                Assert.Equal("Expires 2030-01-01", L.T("sub_expire", "2030-01-01"));
                Assert.Equal("no_such_key", L.T("no_such_key"));
                Assert.Equal("nodes", L.T("sub_count", "").Trim());
                L.Set("zh");
                Assert.Equal("zh", L.Current);
                Assert.Equal("到期 2030-01-01", L.T("sub_expire", "2030-01-01"));
                // An unknown language code leaves Current set to auto.
                L.Set("bogus");
                Assert.Equal("auto", L.Current);
                Assert.Equal(L.Langs.Length, L.LangNames.Length);
            }
            finally { L.Set("en"); }
        }
    }
}
