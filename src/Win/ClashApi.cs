using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using FeiTi.Core;

namespace FeiTi.Win
{
    /// <summary>内核的 Clash API（external_controller），不走任何代理。</summary>
    public class ClashApi
    {
        private readonly string baseUrl;
        private readonly string secret;

        public ClashApi(int port, string secret)
        {
            baseUrl = "http://127.0.0.1:" + port;
            this.secret = secret;
        }

        /// <summary>Non-2xx answers throw a WebException.</summary>
        private string Call(string method, string path, string body, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(baseUrl + path);
            req.Method = method;
            req.Proxy = null;
            req.Timeout = req.ReadWriteTimeout = timeoutMs;
            req.ServicePoint.ConnectionLimit = 16;
            if (!string.IsNullOrEmpty(secret)) req.Headers["Authorization"] = "Bearer " + secret;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/json";
                req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }

        private static string Esc(string s) { return Uri.EscapeDataString(s ?? ""); }

        private string TestQuery(int timeoutMs) { return "?timeout=" + timeoutMs + "&url=" + Esc(ConfigBuilder.TestUrl); }

        public bool Ready()
        {
            try { Call("GET", "/", null, 1000); return true; }
            catch { return false; }
        }

        /// <summary>The core's delay test of a node or group in ms; -1 on any failure.</summary>
        public async Task<int> Delay(string name, int timeoutMs)
        {
            try
            {
                string s = await Task.Run(() => Call("GET", "/proxies/" + Esc(name) + "/delay" + TestQuery(timeoutMs), null, timeoutMs + 3000));
                return (int)Json.Num(Json.ParseObject(s), "delay", -1);
            }
            catch { return -1; }
        }

        /// <summary>The group's current member; "" on failure.</summary>
        public string Now(string group)
        {
            try { return Json.Str(Json.ParseObject(Call("GET", "/proxies/" + Esc(group), null, 3000)), "now", ""); }
            catch { return ""; }
        }

        /// <summary>Switches a selector group ("proxy" unless said); throws when the core refuses.</summary>
        public void Select(string name, string group = "proxy")
        {
            Call("PUT", "/proxies/" + Esc(group), Json.Stringify(new Dictionary<string, object> { ["name"] = name }, false), 5000);
        }

        /// <summary>The core re-tests "auto" and points it at the fastest member.</summary>
        public void RetestAuto()
        {
            try { Call("GET", "/group/auto/delay" + TestQuery(5000), null, 15000); } catch { }
        }

        /// <summary>(connection count, downloadTotal); (-1, 0) on failure.</summary>
        public (int conns, long down) Traffic()
        {
            try
            {
                var d = Json.ParseObject(Call("GET", "/connections", null, 3000));
                return ((Json.Arr(d, "connections") ?? new List<object>()).Count, Json.Num(d, "downloadTotal"));
            }
            catch { return (-1, 0); }
        }
    }
}
