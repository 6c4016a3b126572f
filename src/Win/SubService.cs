/*
 * Downloads a subscription, optionally through a local proxy port, and returns its text together
 * with the panel data that the provider sends in response headers. Fetch reads the whole body as
 * UTF-8 and then parses the headers. The display name falls back in turn from profile-title, to
 * the Content-Disposition file name, to the URL's host. FormatBytes turns the byte counts into
 * text for display.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using FeiTi.Core;

namespace FeiTi.Win
{
    /// <summary>拉订阅：正文 + 面板信息（流量、到期、更新间隔、名字）。</summary>
    public static class SubService
    {
        /// <summary>
        /// Numbers the provider leaves out stay 0, and IntervalHours also stays 0 when the header
        /// is missing or is not an integer.
        /// </summary>
        public class Result
        {
            public string Content = "", Name = "";
            public long Used, Total, Expire;
            public int IntervalHours;
        }

        /// <summary>Through 127.0.0.1:port when port > 0, else direct; non-2xx throws.</summary>
        public static Result Fetch(string url, int port)
        {
            var req = Net.Request(url, port, 20000);
            // 机场按 UA 决定给什么格式，也只对 Clash 系客户端给 subscription-userinfo
            req.UserAgent = "clash-verge/v1.7.7";
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                var r = new Result { Content = sr.ReadToEnd() };
                foreach (var part in (resp.Headers["subscription-userinfo"] ?? "").Split(';'))
                {
                    var kv = part.Split('=');
                    // Pieces without exactly one '=' are skipped, as is the single empty piece a
                    // missing header gives. Only the part before a dot is parsed, so "123.0" gives
                    // 123.
                    if (kv.Length != 2 || !long.TryParse(kv[1].Trim().Split('.')[0], out long v)) continue;
                    switch (kv[0].Trim().ToLowerInvariant())
                    {
                        // For "upload=100; download=250; total=1000" the result is Used 350 and
                        // Total 1000. Repeated upload or download keys keep adding, while total
                        // and expire keep their last value.
                        case "upload": case "download": r.Used += v; break;
                        case "total": r.Total = v; break;
                        case "expire": r.Expire = v; break;
                    }
                }
                int.TryParse(resp.Headers["profile-update-interval"], out r.IntervalHours);
                r.Name = Title(resp.Headers["profile-title"]) ?? FileName(resp.Headers["content-disposition"]) ?? new Uri(url).Host;
                return r;
            }
        }

        static string Title(string t)
        {
            if (string.IsNullOrWhiteSpace(t)) return null;
            t = t.Trim();
            // The "base64:" prefix is matched case-sensitively, and its 7 characters are cut off
            // before decoding.
            return t.StartsWith("base64:") ? LinkParser.TryBase64(t.Substring(7)) : t;
        }

        /// <summary>filename*=UTF-8''name (percent-encoded) wins over filename="name".</summary>
        static string FileName(string cd)
        {
            if (string.IsNullOrWhiteSpace(cd)) return null;
            string star = null, plain = null;
            foreach (var p in cd.Split(';').Select(x => x.Trim()))
            {
                if (p.StartsWith("filename*=", StringComparison.OrdinalIgnoreCase))
                {
                    var v = p.Substring(10);
                    int q = v.IndexOf("''", StringComparison.Ordinal);
                    // Everything up to the '' pair (the charset and language) is dropped before
                    // percent-decoding, so UTF-8''my%20sub gives "my sub".
                    star = Uri.UnescapeDataString(q >= 0 ? v.Substring(q + 2) : v);
                }
                else if (p.StartsWith("filename=", StringComparison.OrdinalIgnoreCase)) plain = p.Substring(9).Trim('"');
            }
            // The filename* value wins whatever order the two parameters come in.
            string name = star ?? plain;
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }

        /// <summary>"1.5 GB" style.</summary>
        public static string FormatBytes(long b)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            double v = b;
            int i = 0;
            // Division stops at PB. For 1610612736, three divisions give 1.5 and the result is
            // "1.5 GB". Bytes show with no decimals, and negative values stay in B.
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return v.ToString(i == 0 ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture) + " " + units[i];
        }
    }
}
