/*
 * Serves every address MainForm reaches from loopback endpoints and drives the form as a user
 * would. The static constructor starts two TCP listeners that never accept, reserves a port that
 * refuses connections, and runs a UDP loop that turns each DNS query into a response. It also
 * starts an HTTP server whose paths stand in for the subscription, trace, speed and unlock checks.
 * Main points the app's URL statics at these endpoints and builds a window whose subscription file
 * lists the three nodes. The other helpers post clicks and timer ticks with BeginInvoke and read
 * results back through Ui's blocking Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using FeiTi.Core;
using FeiTi.UI;
using FeiTi.Win;
using Xunit;

namespace FeiTi.Tests
{
    /// <summary>
    /// Local stand-ins for every outside address (one web server, two live node servers, one dead
    /// port), and helpers that drive MainForm as a user does.
    /// </summary>
    public static class Jobs
    {
        public static readonly LocalHttp Web;
        public static readonly int LiveA, LiveB, Dead;
        /// <summary>
        /// Body returned by /sub; tests set it before a refresh to change what the subscription
        /// lists.
        /// </summary>
        public static string SubBody = "";
        /// <summary>
        /// Handles any path the switch below does not name; when null, such paths get 200 "ok".
        /// </summary>
        public static Action<HttpListenerContext> Extra;
        /// <summary>
        /// 2 &lt;&lt; 20 = 2,097,152 zero bytes, served by /big for the speed test.
        /// </summary>
        static readonly byte[] Big = new byte[2 << 20];
        static readonly UdpClient Dns = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// Started but never accepting: the system still completes TCP handshakes into the backlog,
        /// so nodes A and B connect.
        /// </summary>
        static readonly TcpListener[] Servers = { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };

        static Jobs()
        {
            foreach (var l in Servers) l.Start();
            LiveA = ((IPEndPoint)Servers[0].LocalEndpoint).Port; LiveB = ((IPEndPoint)Servers[1].LocalEndpoint).Port; Dead = LocalHttp.DeadPort();
            // a DNS server that answers every query
            new System.Threading.Thread(() =>
            {
                while (true)
                {
                    IPEndPoint from = null;
                    var q = Dns.Receive(ref from);
                    // Setting the QR bit in header byte 2 turns the echoed query into a response
                    // with the same question and counts.
                    q[2] |= 0x80;
                    Dns.Send(q, q.Length, from);
                }
            }) { IsBackground = true }.Start();
            Web = new LocalHttp(ctx =>
            {
                switch (ctx.Request.Url.AbsolutePath)
                {
                    case "/sub":
                        // Reports 1 GiB used of 10 GiB, with expire set to Settings.Now plus 30 ×
                        // 86400 = 2,592,000.
                        ctx.Response.Headers["subscription-userinfo"] = "upload=0; download=1073741824; total=10737418240; expire=" + (Settings.Now + 30 * 86400);
                        ctx.Response.Headers["profile-update-interval"] = "6";
                        LocalHttp.Send(ctx, 200, SubBody); break;
                    case "/trace": LocalHttp.Send(ctx, 200, "loc=SG\n"); break;
                    case "/big": ctx.Response.ContentLength64 = Big.Length; ctx.Response.OutputStream.Write(Big, 0, Big.Length); break;
                    case "/nf": LocalHttp.Send(ctx, 404, ""); break;
                    case "/204": LocalHttp.Send(ctx, 204, ""); break;
                    default: if (Extra != null) Extra(ctx); else LocalHttp.Send(ctx, 200, "ok"); break;
                }
            });
        }

        public static string Links => $"trojan://p@127.0.0.1:{LiveA}#A\ntrojan://p@127.0.0.1:{LiveB}#B\ntrojan://p@127.0.0.1:{Dead}#Dead";

        /// <summary>A main window whose manual source holds nodes A, B and Dead.</summary>
        public static MainForm Main(Action<Settings> setup = null, bool show = false)
        {
            Ui.Do(() => { });   // the UI thread first: it points the outside addresses at nothing
            // Must follow the Ui.Do above, because Ui's first start sets these same statics to
            // port 1 and would overwrite them.
            NetCheck.CheckUrls = NetCheck.TimeUrl = ConfigBuilder.TestUrl = Web.Url + "204";
            NetCheck.ChinaDns = "127.0.0.1:" + ((IPEndPoint)Dns.Client.LocalEndPoint).Port;
            Unlock.TraceUrl = Web.Url + "trace"; Unlock.SpeedUrl = Web.Url + "big";
            Unlock.OpenAIUrl = Unlock.YouTubeUrl = Web.Url + "ok"; Unlock.NetflixUrl = Web.Url + "nf";
            return Ui.Main(s =>
            {
                // Count 3 matches the three lines of Links.
                var sub = new Subscription { Count = 3 };
                s.Subs.Add(sub);
                Directory.CreateDirectory(Path.GetDirectoryName(Settings.SubFile(sub.Id)));
                File.WriteAllText(Settings.SubFile(sub.Id), Links);
                setup?.Invoke(s);
            }, show);
        }

        public static MainForm Connected(Action<Settings> setup = null, bool show = false)
        {
            var m = Main(setup, show);
            // Connect runs on the UI thread and Await blocks until its task ends, for at most 60
            // seconds by default.
            Ui.Await(() => m.Connect());
            Assert.Equal(ConnState.On, m.State);
            return m;
        }

        /// <summary>A user's click, posted to the UI thread: it may open a modal dialog.</summary>
        public static void Click(Control c)
        {
            // Posted with BeginInvoke, so a ShowDialog opened by the click does not block the test
            // thread; later Invokes are served by the dialog's own message loop.
            Ui.Later(() =>
            {
                // OnClick rather than PerformClick, which skips a button of a hidden window
                if (c is LinkLabel l) Ui.Call(l, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(l.Links[0]));
                else Ui.Call(c, "OnClick", EventArgs.Empty);
            });
        }

        /// <summary>The drop-down menu a NodeForm action button opens.</summary>
        public static ContextMenuStrip Menu(Control button)
        {
            // The static key of the Click event is named differently in different Windows Forms
            // implementations, so both names are tried.
            var key = typeof(Control).GetField("ClickEvent", BindingFlags.Static | BindingFlags.NonPublic)
                   ?? typeof(Control).GetField("EventClick", BindingFlags.Static | BindingFlags.NonPublic);
            var events = (EventHandlerList)typeof(Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(button);
            // The handler's target object holds the menu the button shows; the first public field
            // typed ContextMenuStrip is taken as that menu.
            var target = events[key.GetValue(null)].Target;
            return (ContextMenuStrip)target.GetType().GetFields().First(f => f.FieldType == typeof(ContextMenuStrip)).GetValue(target);
        }

        public static void Pick(ContextMenuStrip menu, int item) { Ui.Later(() => menu.Items[item].PerformClick()); }

        /// <summary>A tick of one of MainForm's timers.</summary>
        public static void Tick(MainForm m, string timer)
        {
            var t = Field<Timer>(m, timer);
            // Invoked with BeginInvoke, so the tick handler runs on the UI thread as a real tick
            // would; the call does not wait for it.
            Ui.Later(() => typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(t, new object[] { EventArgs.Empty }));
        }

        public static string Status(MainForm m) => Ui.Do(() => Field<Label>(m, "lblStatus").Text);

        public static NodeForm OpenNodes(MainForm m)
        {
            Click(Field<LinkLabel>(m, "lnkNode"));
            // Find polls every 100 ms for up to 20 seconds for a visible NodeForm.
            return Ui.Find<NodeForm>();
        }

        public static SettingsForm OpenSettings(MainForm m)
        {
            Click(Field<LinkLabel>(m, "lnkSettings"));
            return Ui.Find<SettingsForm>();
        }

        /// <summary>Selects the node list's row whose name starts so.</summary>
        public static void Select(Form f, string name)
        {
            // Strips the leading marker and spaces before matching; First throws if no row starts
            // with name.
            Ui.Do(() => Ui.Control<ListView>(f).Items.Cast<ListViewItem>().First(i => i.Text.TrimStart('●', ' ').StartsWith(name)).Selected = true);
        }

        public static T Field<T>(MainForm m, string name) => Ui.Get<T>(m, name);

        /// <summary>
        /// Reads from Settings.Dir, which Ui.Main points at a new temp folder for each window.
        /// </summary>
        public static string Config(MainForm m) => File.ReadAllText(Path.Combine(Settings.Dir, "config.json"));

        /// <summary>Clicks the OK / Yes button of the message box that is open.</summary>
        public static void Answer(string button)
        {
            Assert.True(Ui.Until(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name.Contains("MessageBox"))), "no message box");
            Ui.Do(() =>
            {
                // Last picks the most recently opened box when several are open.
                var box = Application.OpenForms.Cast<Form>().Last(f => f.GetType().Name.Contains("MessageBox"));
                var all = new List<Control>();
                void Walk(Control c) { foreach (Control x in c.Controls) { all.Add(x); Walk(x); } }
                Walk(box);
                // Removes the mnemonic ampersands so "Yes" matches "&Yes"; throws if no button has
                // that text.
                all.OfType<Button>().First(x => x.Text.Replace("&", "") == button).PerformClick();
            });
        }
    }
}
