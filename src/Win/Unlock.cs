/*
 * Tests one node through a local port whose probe-<ch> selector group is first switched to that
 * node through the Clash API. CheckNode reads the exit country from the trace page's loc= line,
 * runs three service checks one after another, and stores a summary in NodeStats. SpeedTest
 * downloads from SpeedUrl for up to 10 s and returns Mbps. Both methods switch the same group, so
 * two tests on one ch at the same time would route each other's traffic. The URLs come from app
 * settings, with built-in defaults, and are read once when the type is first used.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using FeiTi.Core;

namespace FeiTi.Win
{
    /// <summary>经探测端口（probe-&lt;ch&gt; 组）测一个节点：出口地区、流媒体/AI 解锁、下载速度。</summary>
    public static class Unlock
    {
        /// <summary>
        /// Unknown covers exceptions and status codes that a judge does not recognise.
        /// </summary>
        public enum Level { Yes, Partial, No, Unknown }

        public class Result
        {
            public string Service = "", Text = "";
            public Level Level;
        }

        public static string TraceUrl = ConfigurationManager.AppSettings["TraceUrl"] ?? "https://www.cloudflare.com/cdn-cgi/trace";
        public static string SpeedUrl = ConfigurationManager.AppSettings["SpeedUrl"] ?? "https://speed.cloudflare.com/__down?bytes=50000000";
        public static string OpenAIUrl = ConfigurationManager.AppSettings["OpenAIUrl"] ?? "https://ios.chat.openai.com/";
        public static string YouTubeUrl = ConfigurationManager.AppSettings["YouTubeUrl"] ?? "https://www.youtube.com/premium";
        public static string NetflixUrl = ConfigurationManager.AppSettings["NetflixUrl"] ?? "https://www.netflix.com/title/81280792";

        static Result Make(string service, Level level, string text) { return new Result { Service = service, Level = level, Text = text }; }

        static Result Check(string service, string url, int port, Func<int, string, Level> judge)
        {
            try
            {
                var (code, body) = Net.Read(Net.Request(url, port, 10000));
                var level = judge(code, body);
                // Unknown shows the err_http text with the status code. Partial shows
                // ul_originals.
                return Make(service, level, level == Level.Yes ? L.T("ul_yes") : level == Level.Partial ? L.T("ul_originals")
                    : level == Level.No ? L.T("ul_no") : L.T("err_http", code));
            }
            catch (Exception ex) { return Make(service, Level.Unknown, Net.Friendly(ex)); }
        }

        /// <summary>
        /// Selects the node in probe-&lt;ch&gt;, reads the exit region and the services through the
        /// port, and fills NodeStats; results null when the node can't be selected or reached.
        /// </summary>
        public static (string region, List<Result> results) CheckNode(ClashApi api, int ch, int port, Node node)
        {
            string region = "";
            try
            {
                // Selecting must come before any request, since the port sends traffic through
                // this group.
                api.Select(node.Tag, "probe-" + ch);
                var (code, body) = Net.Read(Net.Request(TraceUrl, port, 10000));
                // A 2xx code passes, while a redirect or error marks the node unreachable and
                // leaves results null.
                if (code / 100 != 2) return ("", null);
                // The trace body is key=value lines, so "loc=JP" gives "JP". Without such a line
                // the region is "".
                region = body.Split('\n').Where(l => l.StartsWith("loc=")).Select(l => l.Substring(4).Trim()).FirstOrDefault() ?? "";
            }
            catch { return ("", null); }

            // Each judge checks the body text before the status code, so a 2xx page that says the
            // country is unsupported is No. For Netflix, 404 is Partial and 403 is No.
            var results = new List<Result>
            {
                Check("ChatGPT", OpenAIUrl, port, (c, b) => b.Contains("unsupported_country") ? Level.No : c / 100 == 2 ? Level.Yes : Level.Unknown),
                Check("YouTube Premium", YouTubeUrl, port, (c, b) => b.IndexOf("not available in your country", StringComparison.OrdinalIgnoreCase) >= 0 ? Level.No : c / 100 == 2 ? Level.Yes : Level.Unknown),
                Check("Netflix", NetflixUrl, port, (c, b) => c == 200 ? Level.Yes : c == 404 ? Level.Partial : c == 403 ? Level.No : Level.Unknown)
            };
            var st = NodeStats.Get(node.Key);
            st.Region = region;
            // Only Yes counts: Yes, Partial and No give UnlockOk 1 of UnlockTotal 3.
            st.UnlockOk = results.Count(r => r.Level == Level.Yes);
            st.UnlockTotal = results.Count;
            // One line per service as "Service|level|text", where the level is the enum number,
            // for example "Netflix|1|…" for Partial.
            st.UnlockDetail = string.Join("\n", results.Select(r => r.Service + "|" + (int)r.Level + "|" + r.Text));
            st.UnlockAt = Settings.Now;
            return (region, results);
        }

        /// <summary>Mbps of SpeedUrl through the port for at most ~10 s; 0 and a reason on failure.</summary>
        public static double SpeedTest(ClashApi api, int ch, int port, Node node, CancellationToken token, out string why)
        {
            why = "";
            long bytes = 0;
            var sw = Stopwatch.StartNew();
            try
            {
                api.Select(node.Tag, "probe-" + ch);
                // The clock restarts after Select, so switching the group is not timed, but
                // connecting and waiting for headers are.
                sw.Restart();
                using (var resp = Net.Request(SpeedUrl, port, 10000).GetResponse())
                using (var s = resp.GetResponseStream())
                {
                    // Reading stops on cancellation, after 10 s, or at the end of the stream.
                    var buf = new byte[65536];
                    int n;
                    while (!token.IsCancellationRequested && sw.ElapsedMilliseconds < 10000 && (n = s.Read(buf, 0, buf.Length)) > 0) bytes += n;
                }
            }
            catch (Exception ex) { if (bytes == 0) { why = Net.Friendly(ex); return 0; } }
            // An exception after some bytes arrived is ignored, and the bytes read so far are
            // still measured.
            if (bytes == 0) { why = L.T("speed_fail"); return 0; }
            // 12,500,000 bytes in 10 s is 100,000,000 bits / 1e6 / 10 = 10 Mbps. The 0.001 s floor
            // avoids dividing by zero.
            return bytes * 8 / 1e6 / Math.Max(0.001, sw.Elapsed.TotalSeconds);
        }

        public static string CountryName(string code)
        {
            // A code that RegionInfo rejects throws and falls to ul_unknown. The name is in the
            // current culture's display language.
            try { return string.IsNullOrWhiteSpace(code) ? L.T("ul_unknown") : new RegionInfo(code.Trim()).DisplayName; }
            catch { return L.T("ul_unknown"); }
        }
    }
}
