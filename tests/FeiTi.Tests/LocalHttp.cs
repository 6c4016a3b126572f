using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using FeiTi.Win;

namespace FeiTi.Tests
{
    /// <summary>An HttpListener on 127.0.0.1 answering through the test's handler.</summary>
    public sealed class LocalHttp : IDisposable
    {
        readonly HttpListener h = new HttpListener();
        public readonly int Port;
        public string Url => "http://127.0.0.1:" + Port + "/";

        public LocalHttp(Action<HttpListenerContext> handle)
        {
            Port = Net.FindFreePort(30000 + new Random().Next(20000));
            h.Prefixes.Add(Url);
            h.Start();
            Task.Run(() =>
            {
                while (h.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = h.GetContext(); } catch { return; }
                    Task.Run(() => { try { handle(ctx); } catch { } try { ctx.Response.Close(); } catch { } });
                }
            });
        }

        public static void Send(HttpListenerContext ctx, int code, string body)
        {
            var b = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = code;
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
        }

        public void Dispose() { try { h.Stop(); h.Close(); } catch { } }
    }
}
