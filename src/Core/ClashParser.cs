/*
 * Reads the top-level proxies block of a Clash or Mihomo subscription and adds one sing-box Node
 * per recognized proxy to a ParseResult, counting the rest as skipped. ExtractProxies cuts the
 * block into indentation-tagged lines and hands them to a small YAML reader. That reader returns
 * lists, string-keyed dictionaries and plain strings; no numbers or booleans are converted. ToNode
 * then reads fields through the S, B, M and L accessors and fills the outbound dictionary, using
 * LinkParser for the shared node, transport and TLS parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FeiTi.Core
{
    /// <summary>读 Clash / Mihomo 订阅里 `proxies:` 那一段。手写,zero-dep。
    ///
    /// 范围:只取 `proxies:` 这一块的节点列表,其余段落(proxy-groups、rules 等)不读。</summary>
    public static class ClashParser
    {
        /// <summary>内容里有没有这一段 —— 拿来判定一条链接是不是该走 Clash 解析。
        /// 排在行首、顶格,不是任意位置:配置里任何地方出现 "proxies:" 都太容易。</summary>
        public static bool LooksLikeClash(string content)
            => Regex.IsMatch(content, @"^proxies:\s*(#.*)?$", RegexOptions.Multiline);

        /// <summary>
        /// Each non-mapping item, each null from ToNode and each exception adds one to Skipped;
        /// existing Nodes and Skipped values are added to, not reset.
        /// </summary>
        public static void Parse(string content, ParseResult r)
        {
            foreach (object item in ExtractProxies(content))
            {
                var d = item as Dictionary<string, object>;
                if (d == null) { r.Skipped++; continue; }
                try
                {
                    Node n = ToNode(d);
                    if (n != null) r.Nodes.Add(n);
                    else r.Skipped++;
                }
                catch { r.Skipped++; }
            }
        }

        // ---------- 字段 ----------
        static string S(Dictionary<string, object> d, string key, string def = "")
        {
            // Only non-empty strings count, so a missing key, a nested map or list, or a null d
            // all give def; the null case lets calls chain on M results.
            if (d != null && d.TryGetValue(key, out object v) && v is string s && s != "") return s;
            return def;
        }
        /// <summary>
        /// Only the text "true" in any case is true; "yes" or "1" read as false.
        /// </summary>
        static bool B(Dictionary<string, object> d, string key) => S(d, key, "").Equals("true", StringComparison.OrdinalIgnoreCase);
        static Dictionary<string, object> M(Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out object v) ? v as Dictionary<string, object> : null;
        static string L(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.TryGetValue(key, out object v) || v == null) return "";
            // A list such as [h2, http/1.1] becomes "h2,http/1.1" with empty or non-string items
            // dropped; a plain string is returned unchanged.
            if (v is List<object> l) return string.Join(",", l.Select(x => x as string ?? "").Where(x => x != ""));
            return v as string ?? "";
        }

        // ---------- 一条节点 ----------
        static Node ToNode(Dictionary<string, object> d)
        {
            string type = S(d, "type", "").ToLowerInvariant();
            string name = S(d, "name", "");
            string server = S(d, "server", "");
            // The reader yields strings, so port arrives as text and stays 0 when missing or not
            // an integer.
            int.TryParse(S(d, "port", ""), out int port);
            string sni = S(d, "sni", S(d, "servername", ""));   // Clash 新旧字段都认
            bool insecure = B(d, "skip-cert-verify");
            string fp = S(d, "client-fingerprint", "");
            string alpn = L(d, "alpn");

            switch (type)
            {
                case "ss":
                {
                    Node n = LinkParser.MakeNode("shadowsocks", server, port, name);
                    if (n == null) return null;
                    n.Outbound["method"] = S(d, "cipher", "");
                    n.Outbound["password"] = S(d, "password", "");
                    string plugin = S(d, "plugin", "");
                    Dictionary<string, object> po = M(d, "plugin-opts");
                    // 认 obfs / v2ray-plugin 两种
                    if (plugin == "obfs")
                    {
                        n.Outbound["plugin"] = "obfs-local";
                        // mode tls with host a.com gives "obfs=tls;obfs-host=a.com"; mode defaults
                        // to http.
                        string opts = "obfs=" + S(po, "mode", "http");
                        if (S(po, "host", "") != "") opts += ";obfs-host=" + S(po, "host", "");
                        n.Outbound["plugin_opts"] = opts;
                    }
                    else if (plugin == "v2ray-plugin")
                    {
                        n.Outbound["plugin"] = "v2ray-plugin";
                        // This gives, for example, "mode=websocket;host=h;path=/p;tls", with mode
                        // defaulting to websocket.
                        string opts = "mode=" + S(po, "mode", "websocket");
                        if (S(po, "host", "") != "") opts += ";host=" + S(po, "host", "");
                        if (S(po, "path", "") != "") opts += ";path=" + S(po, "path", "");
                        if (B(po, "tls")) opts += ";tls";
                        n.Outbound["plugin_opts"] = opts;
                    }
                    else if (plugin != "") return null;             // 认不出的外挂别静默当无插件
                    return n;
                }
                case "vmess":
                case "vless":
                case "trojan":
                {
                    Node n = LinkParser.MakeNode(type, server, port, name);
                    if (n == null) return null;
                    Dictionary<string, object> o = n.Outbound;
                    if (type == "vmess")
                    {
                        o["uuid"] = S(d, "uuid", "");
                        o["security"] = S(d, "cipher", "auto");
                        // alterId stays 0 when missing or not an integer.
                        int.TryParse(S(d, "alterId", "0"), out int aid);
                        o["alter_id"] = aid;
                    }
                    else if (type == "vless")
                    {
                        o["uuid"] = S(d, "uuid", "");
                        if (S(d, "flow", "") != "") o["flow"] = S(d, "flow", "");
                        o["packet_encoding"] = "xudp";
                    }
                    else
                    {
                        o["password"] = S(d, "password", "");
                    }

                    string net = S(d, "network", "tcp");
                    string host = "", path = "", svc = "";
                    if (net == "ws")
                    {
                        Dictionary<string, object> ws = M(d, "ws-opts");
                        path = S(ws, "path", "/");
                        host = S(M(ws, "headers"), "Host", "");
                        // A path of /ws with max-early-data 2048 becomes "/ws?ed=2048".
                        if (int.TryParse(S(ws, "max-early-data", ""), out int ed) && ed > 0) path += "?ed=" + ed;
                    }
                    else if (net == "grpc")
                    {
                        svc = S(M(d, "grpc-opts"), "grpc-service-name", "");
                    }
                    else if (net == "h2")
                    {
                        Dictionary<string, object> h2 = M(d, "h2-opts");
                        host = L(h2, "host");
                        path = S(h2, "path", "");
                    }
                    else if (net == "http")
                    {
                        Dictionary<string, object> ho = M(d, "http-opts");
                        // Only the first path of the list is kept, while every Host value stays,
                        // joined with commas.
                        path = L(ho, "path").Split(',')[0];
                        host = L(M(ho, "headers"), "Host");
                        net = "tcp";
                    }
                    // The last argument is "http" only for tcp with a host found, which is what
                    // the http network becomes above; a false result from AddTransport rejects the
                    // node.
                    if (!LinkParser.AddTransport(o, net, host, path, svc,
                            net == "tcp" && host != "" ? "http" : "" /* headerType=http 那一套 */))
                        return null;

                    Dictionary<string, object> ro = M(d, "reality-opts");
                    // Any reality-opts map selects reality; otherwise trojan always uses tls and
                    // the others use tls only when tls is true.
                    string security = ro != null ? "reality" : type == "trojan" || B(d, "tls") ? "tls" : "";
                    // With no sni or servername, the first Host value serves as the server name.
                    if (sni == "" && host != "") sni = host.Split(',')[0];
                    LinkParser.AddTls(o, security, sni, alpn, fp, insecure,
                        S(ro, "public-key", ""), S(ro, "short-id", ""));
                    return n;
                }
                case "hysteria2":
                case "hy2":
                {
                    Node n = LinkParser.MakeNode("hysteria2", server, port, name);
                    if (n == null) return null;
                    n.Outbound["password"] = S(d, "password", S(d, "auth", ""));
                    // `ports: 20000-30000,40000-50000` 跳端口段
                    string ports = S(d, "ports", "");
                    if (ports != "")
                        n.Outbound["server_ports"] = ports.Split(',').Select(x => (object)x.Trim().Replace('-', ':')).ToList();
                    if (S(d, "obfs", "") != "")
                        n.Outbound["obfs"] = new Dictionary<string, object> { ["type"] = S(d, "obfs", ""), ["password"] = S(d, "obfs-password", "") };
                    // The server name falls back to the server address when no sni is given.
                    var tls = new Dictionary<string, object> { ["enabled"] = true, ["server_name"] = sni != "" ? sni : server };
                    if (insecure) tls["insecure"] = true;
                    // ALPN defaults to h3; a comma list is split and trimmed into separate
                    // entries.
                    tls["alpn"] = ((alpn != "" ? alpn : "h3").Split(',')).Select(x => (object)x.Trim()).ToList();
                    n.Outbound["tls"] = tls;
                    return n;
                }
                case "tuic":
                {
                    Node n = LinkParser.MakeNode("tuic", server, port, name);
                    if (n == null) return null;
                    n.Outbound["uuid"] = S(d, "uuid", "");
                    n.Outbound["password"] = S(d, "password", "");
                    n.Outbound["congestion_control"] = S(d, "congestion-controller", "bbr");
                    if (S(d, "udp-relay-mode", "") != "") n.Outbound["udp_relay_mode"] = S(d, "udp-relay-mode", "");
                    var tls = new Dictionary<string, object> { ["enabled"] = true, ["server_name"] = sni != "" ? sni : server };
                    if (insecure) tls["insecure"] = true;
                    tls["alpn"] = ((alpn != "" ? alpn : "h3").Split(',')).Select(x => (object)x.Trim()).ToList();
                    n.Outbound["tls"] = tls;
                    return n;
                }
                case "anytls":
                {
                    Node n = LinkParser.MakeNode("anytls", server, port, name);
                    if (n == null) return null;
                    n.Outbound["password"] = S(d, "password", "");
                    var tls = new Dictionary<string, object> { ["enabled"] = true, ["server_name"] = sni != "" ? sni : server };
                    if (insecure) tls["insecure"] = true;
                    // A utls block is added only when client-fingerprint is set.
                    if (fp != "") tls["utls"] = new Dictionary<string, object> { ["enabled"] = true, ["fingerprint"] = fp };
                    n.Outbound["tls"] = tls;
                    return n;
                }
                // 其余类型(如 ShadowsocksR)不认,算作跳过
                default: return null;
            }
        }

        // ---------- 手写解析 ----------

        // 切出顶格 `proxies:` 之后、下一个顶格 key 之前的行
        static List<object> ExtractProxies(string content)
        {
            // CRLF and lone CR become LF, and each tab counts as two spaces of indentation.
            string[] lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "  ").Split('\n');
            // Only the first top-level proxies: line is used; without one the result is an empty
            // list.
            int start = Array.FindIndex(lines, l => Regex.IsMatch(l, @"^proxies:\s*(#.*)?$"));
            if (start < 0) return new List<object>();
            var body = new List<Line>();
            for (int i = start + 1; i < lines.Length; i++)
            {
                string t = StripComment(lines[i]).TrimEnd();
                // Blank and comment-only lines are skipped and do not end the block.
                if (t.Trim() == "") continue;
                int ind = t.Length - t.TrimStart(' ').Length;
                // A column-0 line starting with a dash is kept, because list items under proxies:
                // are often not indented.
                if (ind == 0 && !t.StartsWith("-")) break;   // 下一个顶格 key
                // Ind keeps the count of leading spaces and Text the rest, so later code compares
                // indents as numbers.
                body.Add(new Line { Ind = ind, Text = t.Substring(ind) });
            }
            var yaml = new Yaml(body);
            // A block that does not parse as a sequence gives an empty list.
            return yaml.ParseNode(0) as List<object> ?? new List<object>();
        }

        // 引号外、行首或前面是空格的 # 才算注释
        static string StripComment(string l)
        {
            // A quote toggles its state only outside the other quote type, so "a # b" loses " #
            // b"-style comments while "a#b" and "'x # y'" are kept whole.
            bool sq = false, dq = false;
            for (int i = 0; i < l.Length; i++)
            {
                char c = l[i];
                if (c == '\'' && !dq) sq = !sq;
                else if (c == '"' && !sq) dq = !dq;
                else if (c == '#' && !sq && !dq)
                {
                    if (i == 0 || l[i - 1] == ' ') return l.Substring(0, i);
                }
            }
            return l;
        }

        // key 的冒号位置:引号外、括号外,后接空格或行尾;没有返回 -1
        static int KeySep(string t)
        {
            // "type: ss" gives 4, "a:b" gives -1 (no space after the colon), and "{a: 1}" gives -1
            // because the colon is inside a bracket; callers also treat 0 as not a key.
            bool sq = false, dq = false;
            int depth = 0;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '\'' && !dq) sq = !sq;
                else if (c == '"' && !sq) dq = !dq;
                else if (!(sq || dq))
                {
                    if (c == '{' || c == '[') depth++;
                    else if (c == '}' || c == ']') depth--;
                    else if (c == ':' && depth == 0)
                    {
                        if (i == t.Length - 1 || t[i + 1] == ' ') return i;
                    }
                }
            }
            return -1;
        }

        static string Unquote(string s)
        {
            s = s.Trim();
            // In double quotes only \", \\ and \n are unescaped and other backslashes stay; in
            // single quotes a doubled '' becomes one quote, so 'it''s' gives it's.
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
                return Regex.Replace(s.Substring(1, s.Length - 2), @"\\([""\\n])", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);   // 一遍读完转义,\\n 不会变成换行
            if (s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'')
                return s.Substring(1, s.Length - 2).Replace("''", "'");
            return s;
        }

        /// <summary>
        /// One non-blank line of the proxies block: Ind is its count of leading spaces and Text the
        /// line without them.
        /// </summary>
        class Line
        {
            public int Ind;
            public string Text;
        }

        /// <summary>
        /// A recursive-descent reader over the lines; pos is a cursor shared by all methods, and
        /// each call consumes exactly the lines of the node it returns. Callers must therefore use
        /// the methods in sequence. ParseSeq may also rewrite the current line in place.
        /// </summary>
        class Yaml
        {
            private readonly List<Line> L;
            private int pos;

            public Yaml(List<Line> lines) { L = lines; }

            /// <summary>
            /// Returns null when lines run out or the next line is indented less than minInd; a
            /// dash line starts a list, a key line a map, and any other line is one scalar.
            /// </summary>
            public object ParseNode(int minInd)
            {
                if (pos >= L.Count || L[pos].Ind < minInd) return null;
                string t = L[pos].Text;
                if (t == "-" || t.StartsWith("- ")) return ParseSeq(L[pos].Ind);
                if (KeySep(t) > 0) return ParseMap(L[pos].Ind);
                pos++;
                return Value(t);
            }

            private List<object> ParseSeq(int ind)
            {
                var list = new List<object>();
                while (pos < L.Count && L[pos].Ind == ind && (L[pos].Text == "-" || L[pos].Text.StartsWith("- ")))
                {
                    // For "- name: a" rest is "name: a"; childInd adds the dash, its space and any
                    // extra spaces, so with ind 2 "-   x: 1" gives 6.
                    string rest = L[pos].Text.Length > 1 ? L[pos].Text.Substring(2) : "";
                    int childInd = ind + 2 + (rest.Length - rest.TrimStart(' ').Length);
                    rest = rest.Trim();
                    // A dash on its own line means the item is on the following lines, which must
                    // be indented past the dash.
                    if (rest == "") { pos++; list.Add(ParseNode(ind + 1)); }
                    else if (!rest.StartsWith("{") && !rest.StartsWith("[") &&
                             !rest.StartsWith("\"") && !rest.StartsWith("'") && KeySep(rest) > 0)
                    {
                        // item 里同层的 key 不带 dash,改写成一条再把 map 吃进来
                        L[pos] = new Line { Ind = childInd, Text = rest };
                        // With the dash at 0 and "  type: ss" on the next line, childInd is 2, so
                        // the rewritten "name: a" and "type: ss" both land in one map.
                        list.Add(ParseMap(childInd));
                    }
                    else
                    {
                        pos++;
                        // Flow text that spans several lines is joined first, and its extra lines
                        // are consumed.
                        list.Add(Value(JoinFlow(rest)));
                    }
                }
                return list;
            }

            private Dictionary<string, object> ParseMap(int ind)
            {
                var map = new Dictionary<string, object>();
                // The map ends at the first line with a different indent or a dash at this indent.
                while (pos < L.Count && L[pos].Ind == ind && !L[pos].Text.StartsWith("- ") && L[pos].Text != "-")
                {
                    string t = L[pos].Text;
                    int k = KeySep(t);
                    // A line at this indent without a key separator is skipped.
                    if (k <= 0) { pos++; continue; }
                    string key = Unquote(t.Substring(0, k));
                    string val = t.Substring(k + 1).Trim();
                    pos++;
                    // A block scalar (| or >, with an optional - or +) takes every deeper line as
                    // its text: | keeps the line breaks, > folds them into spaces.
                    bool block = Regex.IsMatch(val, @"^[|>][-+]?$");
                    if (val == "" || block)
                    {
                        if (block && pos < L.Count && L[pos].Ind > ind)
                        {
                            int first = L[pos].Ind;
                            var text = new List<string>();
                            // Indentation relative to the first text line is kept: lines at
                            // indents 6 and 8 give "a" and "  b".
                            for (; pos < L.Count && L[pos].Ind > ind; pos++) text.Add(new string(' ', Math.Max(0, L[pos].Ind - first)) + L[pos].Text);
                            // | joins lines with newlines and > with spaces; a final newline is
                            // added unless the indicator ends in -, and + is handled like no
                            // indicator.
                            map[key] = string.Join(val[0] == '|' ? "\n" : " ", text) + (val.EndsWith("-") ? "" : "\n");
                        }
                        else if (pos < L.Count && L[pos].Ind > ind) map[key] = ParseNode(L[pos].Ind);
                        // 值为空且下一行缩进和 key 平齐、以 dash 开头 = 值是序列
                        else if (pos < L.Count && L[pos].Ind == ind && L[pos].Text.StartsWith("- ")) map[key] = ParseSeq(ind);
                        else map[key] = null;
                    }
                    else
                    {
                        map[key] = Value(JoinFlow(val));
                    }
                }
                return map;
            }

            // 流式值(JSON-ish)可以写成多行,统一拼回一行再用一个解析器去读
            private string JoinFlow(string v)
            {
                // "{a: 1," followed by a line "b: 2}" becomes "{a: 1, b: 2}"; if the brackets
                // never close, every remaining line is appended.
                if (!v.StartsWith("{") && !v.StartsWith("[")) return v;
                var sb = new System.Text.StringBuilder(v);
                while (Depth(sb.ToString()) > 0 && pos < L.Count) { sb.Append(' ').Append(L[pos].Text); pos++; }
                return sb.ToString();
            }

            private static int Depth(string s)
            {
                // Counts brackets opened and not closed outside quotes; stray closers can make it
                // negative.
                int d = 0; bool sq = false, dq = false; char prev = ' ';
                foreach (char c in s)
                {
                    // A quote opens only where a value starts (or right after a quote, for ''), so
                    // the apostrophe in an unquoted "Bob's" is text.
                    if (c == '\'' && !dq && (sq || " ,[{:'".IndexOf(prev) >= 0)) sq = !sq;
                    else if (c == '"' && !sq && (dq || " ,[{:".IndexOf(prev) >= 0)) dq = !dq;
                    else if (!(sq || dq))
                    {
                        if (c == '{' || c == '[') d++;
                        else if (c == '}' || c == ']') d--;
                    }
                    prev = c;
                }
                return d;
            }

            private static object Value(string v)
            {
                v = v.Trim();
                // Values stay strings, so "443" remains text and ToNode parses numbers itself.
                if (v.StartsWith("{") || v.StartsWith("[")) { int i = 0; return Flow(v, ref i); }
                return Unquote(v);
            }

            private static void Ws(string s, ref int i) { while (i < s.Length && s[i] == ' ') i++; }

            /// <summary>
            /// Parses one flow value from s at i, advancing i past it; a missing closing bracket
            /// returns what was read when the string ends.
            /// </summary>
            private static object Flow(string s, ref int i)
            {
                Ws(s, ref i);
                if (i >= s.Length) return "";
                char ch = s[i];
                if (ch == '{')
                {
                    var map = new Dictionary<string, object>();
                    i++;
                    while (true)
                    {
                        Ws(s, ref i);
                        if (i >= s.Length) return map;
                        // Either closing bracket ends it, so a stray ] cannot stall the loop on an
                        // empty key (nor a stray } the list below).
                        if (s[i] == '}' || s[i] == ']') { i++; return map; }
                        if (s[i] == ',') { i++; continue; }
                        // The key is read with isKey, so a separating colon ends it.
                        string key = Scalar(s, ref i, true);
                        Ws(s, ref i);
                        object val = "";
                        // The value is parsed recursively, so "{a: {b: c}}" gives a nested map.
                        if (i < s.Length && s[i] == ':') { i++; val = Flow(s, ref i); }
                        // 裸 key(如 tls 这种没值的)当空串 —— 'key in map' 仍为真
                        map[key] = val;
                    }
                }
                if (ch == '[')
                {
                    var list = new List<object>();
                    i++;
                    while (true)
                    {
                        Ws(s, ref i);
                        if (i >= s.Length) return list;
                        if (s[i] == ']' || s[i] == '}') { i++; return list; }
                        if (s[i] == ',') { i++; continue; }
                        list.Add(Flow(s, ref i));
                    }
                }
                return Scalar(s, ref i, false);
            }

            // 流式标量:可以用引号,也可以裸写到 , } ] 或 key 的 : 为止
            private static string Scalar(string s, ref int i, bool isKey)
            {
                Ws(s, ref i);
                // A quoted scalar scans to its closing quote, skipping backslash pairs in double
                // quotes and doubled '' in single quotes, then unquotes the whole span.
                if (i < s.Length && (s[i] == '"' || s[i] == '\''))
                {
                    char q = s[i];
                    int start = i++;
                    while (i < s.Length)
                    {
                        if (s[i] == '\\' && q == '"') i += 2;
                        else if (s[i] == q) { if (q == '\'' && i + 1 < s.Length && s[i + 1] == '\'') i += 2; else break; }
                        else i++;
                    }
                    i = Math.Min(i + 1, s.Length);   // 收住闭引号,但别越界 —— 真实订阅里会有截断
                    return Unquote(s.Substring(start, i - start));
                }
                // A bare scalar stops at a comma or a closing bracket; a bare value never stops at
                // a colon.
                int from = i;
                while (i < s.Length)
                {
                    char c = s[i];
                    // host: cdn.example.com:443 这种值里带冒号,只有冒号是 key 分隔符(后接空白或打开的括号)才算到头
                    if (c == ',' || c == '}' || c == ']' || (isKey && c == ':' && (i + 1 >= s.Length || s[i + 1] == ' ' || s[i + 1] == '{' || s[i + 1] == '[')))
                        break;
                    i++;
                }
                return s.Substring(from, i - from).Trim();
            }
        }
    }
}
