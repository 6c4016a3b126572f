using System.Text.RegularExpressions;
using FeiTi.Core;

namespace FeiTi.Win
{
    /// <summary>给人看的文字：日志脱敏、内核报错翻成一句话。</summary>
    public static class Friendly
    {
        static readonly Regex Ip = new Regex(@"\b(?!127\.)(\d{1,3})\.\d{1,3}\.\d{1,3}\.\d{1,3}\b");
        static readonly Regex Uuid = new Regex(@"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b");
        static readonly Regex UserInfo = new Regex(@"\b([a-zA-Z][a-zA-Z0-9+.-]*://)[^/\s@]+@");
        static readonly Regex Secret = new Regex(@"([?&;](?:token|key|password|pass|passwd|auth|secret|uuid|sid|pbk|obfs-password)=)[^&\s#;]+", RegexOptions.IgnoreCase);
        static readonly Regex Mail = new Regex(@"\b[\w.+-]+@([\w-]+\.)+[a-zA-Z]{2,}\b");

        /// <summary>Hides IPs (not loopback), UUIDs, passwords and tokens in URLs and links, e-mail addresses.</summary>
        public static string Mask(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            text = Uuid.Replace(text, "********-****-****-****-************");
            text = UserInfo.Replace(text, "$1***@");
            text = Secret.Replace(text, "$1***");
            text = Mail.Replace(text, "***@***");
            return Ip.Replace(text, "$1.*.*.*");
        }

        static readonly Regex Prefix = new Regex(@"^.*?\b(TRACE|DEBUG|INFO|WARN|ERROR|FATAL)(\[\d+\])?\s*(\[[^\]]*\]\s*)?");

        /// <summary>A short cause from a core log line, else the line without its time and level, masked.</summary>
        public static string Error(string logLine)
        {
            string s = (logLine ?? "").ToLowerInvariant();
            if (s.Contains("timeout") || s.Contains("timed out") || s.Contains("deadline exceeded")) return L.T("err_timeout");
            if (s.Contains("connection refused") || s.Contains("actively refused")) return L.T("err_refused");
            if (s.Contains("no such host") || s.Contains("lookup ") || s.Contains("dns")) return L.T("err_dns");
            if (s.Contains("x509") || s.Contains("certificate") || s.Contains("tls")) return L.T("err_tls");
            if (s.Contains("auth") || s.Contains("unauthorized") || s.Contains("invalid user")) return L.T("err_auth");
            return Mask(Prefix.Replace(logLine ?? "", "").Trim());
        }
    }
}
