/*
 * Turns subscription text into a ParseResult of Node objects, each carrying a sing-box outbound
 * dictionary. ParseContent tries a sing-box JSON outbounds array first, then a Clash YAML list,
 * then share links read line by line. Before reading lines it Base64-decodes the whole body when
 * no known scheme appears in it. ParseLink splits most links with Split into a UrlParts and hands
 * them to a per-protocol builder; vmess goes straight to ParseVmess instead. The builders share
 * MakeNode for the base outbound and AddTransport and AddTls for the transport and tls blocks, and
 * return null to reject a link, which ParseContent counts as skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FeiTi.Core {
    /// <summary>Convert share links (vmess://, vless://, trojan://, ss://, hysteria2://)
    /// and sing-box JSON subscriptions into sing-box outbound objects.</summary>
    public static class LinkParser {
        private static readonly string[] Schemes = { "vmess://", "vless://", "trojan://", "ss://", "hysteria2://", "hy2://", "tuic://", "anytls://" };
        /// <summary>
        /// Outbound types kept from a sing-box JSON subscription; entries of any other type are
        /// passed over by ParseSingBoxJson.
        /// </summary>
        private static readonly HashSet<string> JsonTypes = new HashSet<string> { "vmess", "vless", "trojan", "shadowsocks", "hysteria2", "hysteria", "tuic", "anytls" };

        public static bool LooksLikeLink(string s) {
            // Surrounding whitespace is trimmed so an indented line still counts as a link.
            s = s.Trim();
            return Schemes.Any(p => s.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        }

        public static ParseResult ParseContent(string content) {
            var r = new ParseResult();
            // Null, empty or whitespace-only input yields an empty result with nothing skipped.
            if (string.IsNullOrWhiteSpace(content)) return r;
            // A leading byte-order mark is removed, since it would otherwise stop both the "{"
            // test and the first link from matching.
            content = content.Trim().TrimStart('\uFEFF');

            // If the body starts with a brace but fails to parse, or has no outbounds array, the
            // exception is swallowed and the text falls through to the Clash and link checks
            // below.
            if (content.StartsWith("{")) {
                try { ParseSingBoxJson(content, r); return r; } catch { }
            }
            // Clash / Clash Meta YAML subscription (proxies: list)
            if (ClashParser.LooksLikeClash(content)) {
                ClashParser.Parse(content, r);
                return r;
            }
            // Only when no scheme appears anywhere is the body treated as one Base64 blob; line
            // breaks and spaces are removed first so wrapped Base64 decodes. If decoding fails the
            // text is kept as it was.
            if (!Schemes.Any(p => content.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0)) {
                var dec = TryBase64(content.Replace("\r", "").Replace("\n", "").Replace(" ", ""));
                if (dec != null) content = dec;
            }
            // Splitting on both CR and LF with empty entries removed handles Windows and Unix line
            // endings alike.
            foreach (var raw in content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                var line = raw.Trim();
                // A line of only spaces trims to empty and is ignored without counting as skipped.
                if (line.Length == 0) continue;
                // Non-link lines such as comments or headers are counted in Skipped instead of
                // failing the whole parse.
                if (!LooksLikeLink(line)) { r.Skipped++; continue; }
                // A parse exception or a null from ParseLink rejects only this line; later lines
                // are still read.
                try {
                    var n = ParseLink(line);
                    if (n != null) r.Nodes.Add(n); else r.Skipped++;
                } catch { r.Skipped++; }
            }
            return r;
        }

        /// <summary>
        /// Adds one Node per supported outbound that has a server key, and throws FormatException
        /// when there is no outbounds array so ParseContent falls back to the other formats.
        /// </summary>
        private static void ParseSingBoxJson(string content, ParseResult r) {
            var root = Json.ParseObject(content);
            var arr = Json.Arr(root, "outbounds") ?? throw new FormatException();
            foreach (var o in arr) {
                if (!(o is Dictionary<string, object> ob)) continue;
                var t = Json.Str(ob, "type", "");
                if (!JsonTypes.Contains(t) || !ob.ContainsKey("server")) continue;
                // Works on a copy so removing the tag leaves the parsed document unchanged; the
                // tag becomes the node name, defaulting to the type when absent.
                var copy = new Dictionary<string, object>(ob);
                var tag = Json.Str(copy, "tag", t);
                copy.Remove("tag");
                // The port comes from server_port truncated to int, giving 0 when absent; these
                // entries do not go through MakeNode.
                r.Nodes.Add(new Node { Name = tag, Type = t, Server = Json.Str(copy, "server", ""), Port = (int)Json.Num(copy, "server_port", 0), Outbound = copy });
            }
        }

        /// <summary>
        /// Decodes standard or URL-safe Base64 into UTF-8 text, or returns null. '-' and '_' are
        /// mapped back to '+' and '/', and padding is dropped and recomputed from the length:
        /// remainder 2 gets "==", 3 gets "=", and 1 cannot be valid Base64 so it returns null.
        /// Example: "YWI" has length 3, becomes "YWI=" and decodes to "ab".
        /// </summary>
        public static string TryBase64(string s) {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim().Replace('-', '+').Replace('_', '/');
            s = s.TrimEnd('=');
            int m = s.Length % 4;
            if (m == 2) s += "=="; else if (m == 3) s += "="; else if (m == 1) return null;
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); } catch { return null; }
        }

        /// <summary>
        /// Percent-decodes a component, returning the input unchanged if decoding throws.
        /// </summary>
        private static string Unescape(string s) { try { return Uri.UnescapeDataString(s); } catch { return s; } }

        /// <summary>
        /// Pieces of a share link as produced by Split; Port stays 0 when absent or not a number.
        /// </summary>
        private class UrlParts {
            public string Scheme = "", User = "", Host = "", Name = "";
            public int Port;
            /// <summary>
            /// Query keys compare without case, so ?SNI= and ?sni= are the same key; a repeated key
            /// keeps its last value.
            /// </summary>
            public Dictionary<string, string> Q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// An empty value counts as missing and yields the default, which lets callers chain
            /// fallbacks such as sni, then peer, then host.
            /// </summary>
            public string Get(string k, string def = "") { return Q.TryGetValue(k, out var v) && v != "" ? v : def; }
        }

        /// <summary>
        /// Strips the fragment first, then the query, then trailing slashes, and only then splits
        /// userinfo from host and host from port. Taking the name and query off before looking for
        /// '@' and ':' keeps those characters inside them from being read as separators.
        /// </summary>
        private static UrlParts Split(string link) {
            // scheme://userinfo@host:port?query#name
            var p = new UrlParts();
            int si = link.IndexOf("://", StringComparison.Ordinal);
            p.Scheme = link.Substring(0, si).ToLowerInvariant();
            var rest = link.Substring(si + 3);
            int hash = rest.IndexOf('#');
            // Everything after the first '#' is the name, percent-decoded and trimmed.
            if (hash >= 0) { p.Name = Unescape(rest.Substring(hash + 1)).Trim(); rest = rest.Substring(0, hash); }
            int q = rest.IndexOf('?');
            if (q >= 0) {
                foreach (var kv in rest.Substring(q + 1).Split('&')) {
                    if (kv.Length == 0) continue;
                    int eq = kv.IndexOf('=');
                    string k = eq >= 0 ? kv.Substring(0, eq) : kv;
                    string v = eq >= 0 ? kv.Substring(eq + 1) : "";
                    // Keys and values are unescaped only after splitting on '&' and '=', so an
                    // encoded '&' or '=' inside a value survives; a key without '=' gets an empty
                    // value.
                    p.Q[Unescape(k)] = Unescape(v);
                }
                rest = rest.Substring(0, q);
            }
            rest = rest.TrimEnd('/');
            // The last '@' is used, so an '@' earlier in the userinfo stays part of the user
            // string.
            int at = rest.LastIndexOf('@');
            string hostport = rest;
            if (at >= 0) { p.User = rest.Substring(0, at); hostport = rest.Substring(at + 1); }
            // Any path after the host is dropped; only host and port are kept.
            int slash = hostport.IndexOf('/');
            if (slash >= 0) hostport = hostport.Substring(0, slash);
            // Bracketed IPv6 hosts are unwrapped: "[::1]:443" gives Host "::1" and Port 443.
            // Otherwise the last ':' splits host and port, so "example.com:8443" gives 8443, and a
            // bare host leaves Port at 0.
            if (hostport.StartsWith("[")) {
                int rb = hostport.IndexOf(']');
                p.Host = hostport.Substring(1, rb - 1);
                var tail = hostport.Substring(rb + 1);
                if (tail.StartsWith(":")) int.TryParse(tail.Substring(1), out p.Port);
            } else {
                int colon = hostport.LastIndexOf(':');
                if (colon >= 0) { p.Host = hostport.Substring(0, colon); int.TryParse(hostport.Substring(colon + 1), out p.Port); }
                else p.Host = hostport;
            }
            return p;
        }

        public static Node ParseLink(string link) {
            link = link.Trim();
            // vmess is routed before Split because its body is Base64 JSON, not the
            // userinfo@host:port form Split reads.
            if (link.ToLowerInvariant().StartsWith("vmess://")) return ParseVmess(link);
            var p = Split(link);
            switch (p.Scheme) {
                case "vless": return ParseVless(p);
                case "trojan": return ParseTrojan(p);
                case "ss": return ParseSs(link, p);
                case "hysteria2": case "hy2": return ParseHy2(p);
                case "tuic": return ParseTuic(p);
                case "anytls": return ParseAnyTls(p);
            }
            // Unknown schemes give null, which ParseContent counts as skipped.
            return null;
        }

        internal static Node MakeNode(string type, string server, int port, string name) {
            if (string.IsNullOrWhiteSpace(server) || port <= 0 || port > 65535) return null;
            return new Node {
                Type = type, Server = server, Port = port,
                Name = string.IsNullOrWhiteSpace(name) ? server + ":" + port : name,
                Outbound = { ["type"] = type, ["server"] = server, ["server_port"] = port }
            };
        }

        /// <summary>
        /// Adds a sing-box transport block to ob for the given network name and returns false for
        /// names it does not map, so callers drop the node. Plain tcp gets no transport key unless
        /// the header type is http.
        /// </summary>
        internal static bool AddTransport(Dictionary<string, object> ob, string net, string host, string path, string serviceName, string headerType) {
            net = (net ?? "").ToLowerInvariant();
            switch (net) {
                case "tcp": case "raw": case "":
                    if (headerType == "http") {
                        var tr = new Dictionary<string, object> { ["type"] = "http", ["method"] = "GET" };
                        // Host may be a comma list; each entry is trimmed into the host array.
                        if (host != "") tr["host"] = host.Split(',').Select(h => (object)h.Trim()).ToList();
                        if (path != "") tr["path"] = path;
                        ob["transport"] = tr;
                    }
                    return true;
                case "ws": {
                    var tr = new Dictionary<string, object> { ["type"] = "ws" };
                    // An empty websocket path defaults to "/".
                    string pth = path == "" ? "/" : path;
                    // A "?ed=N" suffix sets early data: "/ws?ed=2048" becomes path "/ws" with
                    // max_early_data 2048 carried in the Sec-WebSocket-Protocol header. The suffix
                    // is cut from the path even when N is not a number, and then no early data is
                    // set.
                    int ed = pth.IndexOf("?ed=", StringComparison.Ordinal);
                    if (ed >= 0) {
                        if (int.TryParse(pth.Substring(ed + 4).Split('&')[0], out int med)) {
                            tr["max_early_data"] = med;
                            tr["early_data_header_name"] = "Sec-WebSocket-Protocol";
                        }
                        pth = pth.Substring(0, ed);
                    }
                    tr["path"] = pth;
                    if (host != "") tr["headers"] = new Dictionary<string, object> { ["Host"] = host };
                    ob["transport"] = tr;
                    return true;
                }
                case "grpc":
                    // The gRPC service name is taken from serviceName, or from path when that is
                    // empty.
                    ob["transport"] = new Dictionary<string, object> { ["type"] = "grpc", ["service_name"] = serviceName != "" ? serviceName : path };
                    return true;
                case "h2": case "http": {
                    var tr = new Dictionary<string, object> { ["type"] = "http" };
                    if (host != "") tr["host"] = host.Split(',').Select(h => (object)h.Trim()).ToList();
                    if (path != "") tr["path"] = path;
                    ob["transport"] = tr;
                    return true;
                }
                case "httpupgrade": {
                    // httpupgrade takes host as a single string, unlike the http transport's list.
                    var tr = new Dictionary<string, object> { ["type"] = "httpupgrade", ["path"] = path == "" ? "/" : path };
                    if (host != "") tr["host"] = host;
                    ob["transport"] = tr;
                    return true;
                }
                default:
                    return false; // unsupported (e.g. kcp, quic)
            }
        }

        /// <summary>
        /// Adds a tls block only when security is tls, reality or xtls in any case; any other
        /// value, including empty, leaves the outbound without TLS. ALPN is a comma list with blank
        /// entries dropped, and an empty fingerprint or "none" adds no uTLS block.
        /// </summary>
        internal static void AddTls(Dictionary<string, object> ob, string security, string sni, string alpn, string fp, bool insecure, string pbk, string sid) {
            security = (security ?? "").ToLowerInvariant();
            if (security != "tls" && security != "reality" && security != "xtls") return;
            var tls = new Dictionary<string, object> { ["enabled"] = true };
            if (sni != "") tls["server_name"] = sni;
            if (insecure) tls["insecure"] = true;
            if (alpn != "") tls["alpn"] = alpn.Split(',').Select(a => (object)a.Trim()).Where(a => (string)a != "").ToList();
            if (security == "reality") {
                if (fp == "") fp = "chrome"; // reality requires a browser fp
                // The public key and short id are written as given, even when empty.
                tls["reality"] = new Dictionary<string, object> { ["enabled"] = true, ["public_key"] = pbk, ["short_id"] = sid };
            }
            if (fp != "" && fp != "none") {
                if (fp == "random" || fp == "randomized") fp = "randomized"; // sing-box's only utls random option
                tls["utls"] = new Dictionary<string, object> { ["enabled"] = true, ["fingerprint"] = fp };
            }
            ob["tls"] = tls;
        }

        /// <summary>
        /// Accepts "1" or "true" in any case; every other value, including empty, is false.
        /// </summary>
        private static bool IsTrue(string v) { return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); }

        private static Node ParseVmess(string link) {
            string payload = link.Substring(8);
            int hash = payload.IndexOf('#');
            if (hash >= 0) payload = payload.Substring(0, hash);
            var jsonStr = TryBase64(payload);
            if (jsonStr == null) return null;
            var j = Json.ParseObject(jsonStr);
            int port = (int)Json.Num(j, "port", 0);
            var n = MakeNode("vmess", Json.Str(j, "add"), port, Json.Str(j, "ps"));
            if (n == null) return null;
            var ob = n.Outbound;
            ob["uuid"] = Json.Str(j, "id");
            string enc = Json.Str(j, "scy", "auto");
            // An empty scy field still becomes the "auto" cipher.
            ob["security"] = enc == "" ? "auto" : enc;
            ob["alter_id"] = (int)Json.Num(j, "aid", 0);
            string host = Json.Str(j, "host"), path = Json.Str(j, "path");
            // The JSON path doubles as the gRPC service name and the type field as the tcp header
            // type; an unsupported net rejects the node.
            if (!AddTransport(ob, Json.Str(j, "net", "tcp"), host, path, path, Json.Str(j, "type"))) return null;
            string sni = Json.Str(j, "sni");
            // Without an explicit sni, the first comma-separated host entry is used.
            if (sni == "") sni = host.Split(',')[0];
            // allowInsecure is honoured whether the JSON holds it as a boolean or as the string
            // "1".
            AddTls(ob, Json.Str(j, "tls"), sni, Json.Str(j, "alpn"), Json.Str(j, "fp"), Json.Bool(j, "allowInsecure", false) || Json.Str(j, "allowInsecure") == "1", Json.Str(j, "pbk"), Json.Str(j, "sid"));
            return n;
        }

        /// <summary>
        /// Builds a vless outbound with the userinfo as uuid. TLS is added only when the security
        /// parameter asks for it, and the server name falls back from sni to peer to the host
        /// parameter.
        /// </summary>
        private static Node ParseVless(UrlParts p) {
            var n = MakeNode("vless", p.Host, p.Port, p.Name);
            if (n == null) return null;
            var ob = n.Outbound;
            ob["uuid"] = Unescape(p.User);
            string flow = p.Get("flow");
            if (flow != "") ob["flow"] = flow;
            // xudp packet encoding is set on every vless node whatever the link says.
            ob["packet_encoding"] = "xudp";
            string host = p.Get("host");
            if (!AddTransport(ob, p.Get("type", "tcp"), host, p.Get("path"), p.Get("serviceName"), p.Get("headerType"))) return null;
            AddTls(ob, p.Get("security"), p.Get("sni", p.Get("peer", host)), p.Get("alpn"), p.Get("fp"), IsTrue(p.Get("allowInsecure", p.Get("insecure"))), p.Get("pbk"), p.Get("sid"));
            return n;
        }

        /// <summary>
        /// Same shape as ParseVless with the userinfo as password, except security defaults to tls,
        /// so a trojan link without a security parameter still gets a tls block.
        /// </summary>
        private static Node ParseTrojan(UrlParts p) {
            var n = MakeNode("trojan", p.Host, p.Port, p.Name);
            if (n == null) return null;
            var ob = n.Outbound;
            ob["password"] = Unescape(p.User);
            string host = p.Get("host");
            if (!AddTransport(ob, p.Get("type", "tcp"), host, p.Get("path"), p.Get("serviceName"), p.Get("headerType"))) return null;
            AddTls(ob, p.Get("security", "tls"), p.Get("sni", p.Get("peer", host)), p.Get("alpn"), p.Get("fp"), IsTrue(p.Get("allowInsecure", p.Get("insecure"))), p.Get("pbk"), p.Get("sid"));
            return n;
        }

        /// <summary>
        /// Accepts both shadowsocks link forms and returns null when no method:password pair is
        /// found. The split is at the first ':', so the password may itself contain colons.
        /// </summary>
        private static Node ParseSs(string link, UrlParts p) {
            string method, password;
            string userinfo = p.User;
            if (userinfo == "") {
                // legacy form: the whole body is base64("method:password@host:port")
                string body = link.Substring(5);
                int cut = body.IndexOfAny(new[] { '#', '?' });
                if (cut >= 0) body = body.Substring(0, cut);
                var dec = TryBase64(Unescape(body.TrimEnd('/')));
                if (dec == null) return null;
                var p2 = Split("ss://" + dec);
                userinfo = p2.User; p.Host = p2.Host; p.Port = p2.Port;
                int c2 = userinfo.IndexOf(':');
                if (c2 < 0) return null;
                method = userinfo.Substring(0, c2); password = userinfo.Substring(c2 + 1);
            } else {
                var ui = Unescape(userinfo);
                // Userinfo without a ':' after unescaping is treated as SIP002 Base64 of
                // "method:password"; the unescaped text is decoded, so "%3D" padding reads.
                if (ui.IndexOf(':') < 0) ui = TryBase64(ui) ?? "";
                int c = ui.IndexOf(':');
                if (c < 0) return null;
                method = ui.Substring(0, c); password = ui.Substring(c + 1);
            }
            var n = MakeNode("shadowsocks", p.Host, p.Port, p.Name);
            if (n == null) return null;
            n.Outbound["method"] = method;
            n.Outbound["password"] = password;
            string plugin = p.Get("plugin");
            // Plugin is "name;options"; simple-obfs is renamed to obfs-local, and any plugin other
            // than obfs-local or v2ray-plugin rejects the node.
            if (plugin != "") {
                int semi = plugin.IndexOf(';');
                string pl = semi >= 0 ? plugin.Substring(0, semi) : plugin;
                string opts = semi >= 0 ? plugin.Substring(semi + 1) : "";
                if (pl == "simple-obfs") pl = "obfs-local";
                if (pl != "obfs-local" && pl != "v2ray-plugin") return null;
                n.Outbound["plugin"] = pl;
                if (opts != "") n.Outbound["plugin_opts"] = opts;
            }
            return n;
        }

        /// <summary>
        /// Builds a hysteria2 outbound with TLS always on; the server name falls back from sni to
        /// peer to the link host.
        /// </summary>
        private static Node ParseHy2(UrlParts p) {
            int port = p.Port;
            string mport = p.Get("mport");
            // With no port in the link, the first port of mport is used: "20000-30000,443" gives
            // 20000.
            if (port == 0 && mport != "") int.TryParse(mport.Split(',')[0].Split('-')[0], out port);
            var n = MakeNode("hysteria2", p.Host, port, p.Name);
            if (n == null) return null;
            var ob = n.Outbound;
            string pass = Unescape(p.User);
            ob["password"] = pass; // Hysteria2 spec: userinfo is the password, not user:pass
            // Each mport range is rewritten with ':', so the example above becomes ["20000:30000",
            // "443"].
            if (mport != "") ob["server_ports"] = mport.Split(',').Select(x => (object)x.Trim().Replace('-', ':')).ToList();
            string obfs = p.Get("obfs");
            // The obfs password is copied as given, possibly empty.
            if (obfs != "" && obfs != "none") ob["obfs"] = new Dictionary<string, object> { ["type"] = obfs, ["password"] = p.Get("obfs-password") };
            var tls = new Dictionary<string, object> { ["enabled"] = true, ["server_name"] = p.Get("sni", p.Get("peer", p.Host)) };
            if (IsTrue(p.Get("insecure", p.Get("allowInsecure")))) tls["insecure"] = true;
            tls["alpn"] = new List<object> { "h3" }; // Hy2 over QUIC: sing-box fails the handshake without h3
            ob["tls"] = tls;
            return n;
        }

        /// <summary>
        /// Userinfo "uuid:password" is split at the first ':'; without a colon the whole userinfo
        /// is the uuid and the password comes from the password parameter. Congestion control
        /// defaults to bbr, and insecure is read under three spellings.
        /// </summary>
        private static Node ParseTuic(UrlParts p) {
            var n = MakeNode("tuic", p.Host, p.Port, p.Name);
            if (n == null) return null;
            var ob = n.Outbound;
            string user = Unescape(p.User); // formats: uuid:password | token | uuid
            int colon = user.IndexOf(':');
            ob["uuid"] = colon >= 0 ? user.Substring(0, colon) : user;
            ob["password"] = colon >= 0 ? user.Substring(colon + 1) : p.Get("password");
            ob["congestion_control"] = p.Get("congestion_control", "bbr");
            string relay = p.Get("udp_relay_mode");
            if (relay != "") ob["udp_relay_mode"] = relay;
            var tls = new Dictionary<string, object> { ["enabled"] = true, ["server_name"] = p.Get("sni", p.Host) };
            if (IsTrue(p.Get("allow_insecure", p.Get("insecure", p.Get("allowInsecure"))))) tls["insecure"] = true;
            // TUIC runs over QUIC: sing-box needs an h3 ALPN or TLS fails at handshake.
            var alpn = p.Get("alpn", "h3");
            // A custom ALPN list replaces h3 entirely instead of being added to it.
            tls["alpn"] = alpn.Split(',').Select(a => (object)a.Trim()).ToList();
            ob["tls"] = tls;
            return n;
        }

        /// <summary>
        /// Builds an anytls outbound with the userinfo as password and TLS always on; a uTLS block
        /// is added only when fp is given, with the value passed through unmapped.
        /// </summary>
        private static Node ParseAnyTls(UrlParts p) {
            var n = MakeNode("anytls", p.Host, p.Port, p.Name);
            if (n == null) return null;
            var ob = n.Outbound;
            ob["password"] = Unescape(p.User);
            var tls = new Dictionary<string, object> { ["enabled"] = true, ["server_name"] = p.Get("sni", p.Host) };
            if (IsTrue(p.Get("insecure", p.Get("allowInsecure")))) tls["insecure"] = true;
            var fp = p.Get("fp");
            if (fp != "") tls["utls"] = new Dictionary<string, object> { ["enabled"] = true, ["fingerprint"] = fp };
            ob["tls"] = tls;
            return n;
        }

        /// <summary>Strip flag emoji and stray emoji leftovers, collapse spaces.</summary>
        public static string CleanName(string name) {
            // Drops a high surrogate together with the char after it (any non-BMP character, which
            // covers flag emoji), the variation selector and zero-width joiner, and the symbol
            // block 0x2600 to 0x27BF. Example: a flag followed by " Tokyo" leaves "Tokyo" after
            // trimming.
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++) {
                char ch = name[i];
                if (char.IsHighSurrogate(ch) && i + 1 < name.Length) { i++; continue; }
                if (ch == '\uFE0F' || ch == '\u200D') continue;
                if (ch >= 0x2600 && ch <= 0x27BF) continue;
                sb.Append(ch);
            }
            string s = sb.ToString().Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            // If stripping removes everything, the original name is returned so the node keeps a
            // name.
            return s == "" ? name : s;
        }
    }
}
