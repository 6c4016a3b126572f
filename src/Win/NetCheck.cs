using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace FeiTi.Win
{
    /// <summary>不走代理的本机网络检查：通不通、时间准不准、国内 DNS 哪个能用。</summary>
    public static class NetCheck
    {
        /// <summary>Comma-separated, each host or host:port; the first is preferred.</summary>
        public static string ChinaDns = ConfigurationManager.AppSettings["ChinaDns"] ?? "223.5.5.5,119.29.29.29,114.114.114.114";
        /// <summary>Comma-separated URLs; any answer means the network works.</summary>
        public static string CheckUrls = ConfigurationManager.AppSettings["CheckUrls"] ?? "http://connect.rom.miui.com/generate_204,http://www.baidu.com/";
        public static string TimeUrl = ConfigurationManager.AppSettings["TimeUrl"] ?? "http://www.baidu.com/";

        static string[] List(string s) { return s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries); }

        public static bool InternetWorks()
        {
            var tasks = List(CheckUrls).Select(u => Task.Run(() =>
            {
                try { Net.Read(Net.Request(u, 0, 4000)); return true; }
                catch { return false; }
            })).ToList();
            while (tasks.Count > 0)
            {
                var t = Task.WhenAny(tasks).Result;
                if (t.Result) return true;
                tasks.Remove(t);
            }
            return false;
        }

        /// <summary>Server Date minus local time in seconds; null when unknown.</summary>
        public static double? ClockOffsetSeconds()
        {
            try
            {
                var req = Net.Request(TimeUrl, 0, 5000);
                req.Method = "HEAD";
                using (var resp = Net.Answer(req))
                {
                    if (!DateTime.TryParse(resp.Headers["Date"], System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime server)) return null;
                    return (server - DateTime.UtcNow).TotalSeconds;
                }
            }
            catch { return null; }
        }

        /// <summary>The first ChinaDns server that answers an A query; fell = it is not the first.</summary>
        public static (string server, bool fell, bool works) PickChinaDns()
        {
            var all = List(ChinaDns);
            for (int i = 0; i < all.Length; i++)
                if (Answers(all[i])) return (all[i], i > 0, true);
            return (all.FirstOrDefault() ?? "", false, false);
        }

        static bool Answers(string server)
        {
            try
            {
                string host = server;
                int port = 53;
                int c = server.LastIndexOf(':');
                if (c > 0 && server.IndexOf(':') == c) { host = server.Substring(0, c); port = int.Parse(server.Substring(c + 1)); }
                var id = (ushort)new Random().Next(1, 65535);
                var q = new System.Collections.Generic.List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
                foreach (var label in "www.baidu.com".Split('.'))
                {
                    q.Add((byte)label.Length);
                    q.AddRange(System.Text.Encoding.ASCII.GetBytes(label));
                }
                q.AddRange(new byte[] { 0, 0, 1, 0, 1 });   // 根、QTYPE=A、QCLASS=IN
                using (var u = new UdpClient(host, port))
                {
                    u.Client.ReceiveTimeout = 2000;
                    u.Send(q.ToArray(), q.Count);
                    IPEndPoint from = null;
                    var a = u.Receive(ref from);
                    // 同一个 ID、是应答（QR 位）、RCODE 为 0
                    return a.Length >= 12 && a[0] == q[0] && a[1] == q[1] && (a[2] & 0x80) != 0 && (a[3] & 0x0F) == 0;
                }
            }
            catch { return false; }
        }
    }
}
