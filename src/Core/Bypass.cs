/*
 * Turns one user-typed bypass line into a normalized "kind:value" entry (domain, ip or app), or
 * null if it is not recognized. It then builds direct-route rules from a list of such entries and
 * inserts them into existing sing-box route and DNS rule lists. Parse produces entries, Kind and
 * Value split them at the first colon, and AddRules groups them by kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace FeiTi.Core
{
    /// <summary>直连名单:把用户填的一条规范成 domain: / ip: / app: 条目,再生成 sing-box 的直连规则。</summary>
    public static class Bypass
    {
        /// <summary>
        /// Each label is 1–63 characters that start and end with a letter or digit, the whole name
        /// is at most 253 characters, and at least one dot is required; only lowercase matches, so
        /// Parse lowercases before testing.
        /// </summary>
        static readonly Regex DomainRe = new Regex(@"^(?=.{1,253}$)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z0-9-]{2,63}$", RegexOptions.Compiled);

        /// <summary>认得出返回规范条目,认不出返回 null。</summary>
        public static string Parse(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            // Outer whitespace goes first, then any surrounding quote marks, so a pasted
            // "C:\Tools\app.exe" with quotes becomes a bare path.
            string s = input.Trim().Trim('"', '\'', ' ');

            // 程序:只留文件名
            if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // With no separator LastIndexOfAny gives -1, so +1 keeps the whole string;
                // C:\Tools\app.exe becomes app.exe.
                string file = s.Substring(s.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                // A length of 4 or less rejects a bare ".exe" with no name before it.
                if (string.IsNullOrWhiteSpace(file) || file.Length <= 4 || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
                return "app:" + file;
            }

            // 整条网址:取主机
            if (s.Contains("://"))
            {
                try { s = new Uri(s).Host; }
                catch { return null; }
            }
            if (s.StartsWith("["))
            {
                // Uri.Host keeps brackets around IPv6 hosts, and "[::1]:8080" is typed with them,
                // so the text inside is taken and any port after "]" is dropped.
                int close = s.IndexOf(']');
                if (close < 0) return null;
                s = s.Substring(1, close - 1);
            }

            // 网段
            int slash = s.IndexOf('/');
            if (slash > 0 && IPAddress.TryParse(s.Substring(0, slash), out IPAddress net))
            {
                if (!int.TryParse(s.Substring(slash + 1), out int bits)) return null;
                int max = net.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
                if (bits < 0 || bits > max) return null;
                return "ip:" + net + "/" + bits;
            }
            // A slash after a non-IP host cuts off the path, so "example.com/a" becomes
            // "example.com".
            if (slash >= 0) s = s.Substring(0, slash);

            if (IPAddress.TryParse(s, out IPAddress ip))
                return "ip:" + ip + (ip.AddressFamily == AddressFamily.InterNetwork ? "/32" : "/128");

            // 只有一个冒号 = 带端口
            int colon = s.LastIndexOf(':');
            if (colon > 0 && s.IndexOf(':') == colon)
            {
                string hostPart = s.Substring(0, colon);
                if (IPAddress.TryParse(hostPart, out IPAddress v4)) return "ip:" + v4 + "/32";
                s = hostPart;
            }

            // 域名:去通配、首尾点和 www.,转成 punycode
            s = s.TrimStart('*').TrimStart('.').TrimEnd('.').ToLowerInvariant();
            if (s.StartsWith("www.")) s = s.Substring(4);
            // GetAscii turns Unicode labels into xn-- form and throws on invalid input such as an
            // empty string, which gives null.
            try { s = new IdnMapping().GetAscii(s); }
            catch { return null; }
            if (!DomainRe.IsMatch(s)) return null;
            return "domain:" + s;
        }

        /// <summary>
        /// Kind expects an entry with a colon, as Parse always makes; without one Substring gets -1
        /// and throws.
        /// </summary>
        public static string Kind(string entry) => entry.Substring(0, entry.IndexOf(':'));

        /// <summary>
        /// Only the first colon splits, so "ip:::1/128" gives "::1/128".
        /// </summary>
        public static string Value(string entry) => entry.Substring(entry.IndexOf(':') + 1);

        /// <summary>
        /// Puts a backslash before each listed regex metacharacter, so "a(1).exe" becomes
        /// "a\(1\)\.exe".
        /// </summary>
        static string RegexEscape(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if ("\\.+*?()|[]{}^$".IndexOf(c) >= 0) sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>在路由规则 insertAt 处插入直连规则;域名同时走本地 DNS。</summary>
        public static void AddRules(List<string> entries, List<object> routeRules, int insertAt, List<object> dnsRules)
        {
            // Null or empty input leaves both rule lists untouched.
            if (entries == null || entries.Count == 0) return;
            entries = entries.Distinct().ToList();

            List<object> domains = entries.Where(e => Kind(e) == "domain").Select(e => (object)Value(e)).ToList();
            List<object> ips = entries.Where(e => Kind(e) == "ip").Select(e => (object)Value(e)).ToList();
            // The pattern is (?i)(^|[\\/])name$, so the name must be the whole last path segment,
            // case-insensitively: app.exe matches C:\x\App.exe but not C:\x\myapp.exe.
            List<object> apps = entries.Where(e => Kind(e) == "app")
                .Select(e => (object)("(?i)(^|[\\\\/])" + RegexEscape(Value(e)) + "$")).ToList();

            var rules = new List<object>();
            if (domains.Count > 0)
            {
                rules.Add(new Dictionary<string, object> { ["domain_suffix"] = domains, ["outbound"] = "direct" });
                // The DNS rule goes to index 0, ahead of existing DNS rules, and shares the same
                // domain list object as the route rule.
                dnsRules.Insert(0, new Dictionary<string, object> { ["domain_suffix"] = domains, ["server"] = "local" });
            }
            if (ips.Count > 0)
                rules.Add(new Dictionary<string, object> { ["ip_cidr"] = ips, ["outbound"] = "direct" });
            if (apps.Count > 0)
                rules.Add(new Dictionary<string, object> { ["process_path_regex"] = apps, ["outbound"] = "direct" });
            // Rules keep the order domain, ip, app; insertAt must lie between 0 and
            // routeRules.Count.
            routeRules.InsertRange(insertAt, rules);
        }
    }
}
