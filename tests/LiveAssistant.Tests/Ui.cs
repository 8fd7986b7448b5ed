using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LiveAssistant;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiveAssistant.Tests
{
    /// <summary>Drives MainForm as Program.Main makes it: reads its parts, presses its controls, pumps messages.</summary>
    static class Ui
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        public const string HOME = "https://buyin.jinritemai.com/dashboard/live/control";
        public static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string DataDir { get { return Path.Combine(AppDir, "UserData"); } }

        public static readonly int ApiPort = FreePort(), ResPort = FreePort();
        static Ui()
        {
            // Mono's pool adds threads slowly; the shell's blocking calls on pool threads (web requests, the alert sound) would queue up
            ThreadPool.SetMinThreads(16, 16);
            // the vendor servers are this machine's stand-ins, when a test starts them (README: Settings)
            Environment.SetEnvironmentVariable("LA_API_BASE", "http://127.0.0.1:" + ApiPort + "/api/v1");
            Environment.SetEnvironmentVariable("LA_RES_BASE", "http://127.0.0.1:" + ResPort + "/");
        }
        /// <summary>Starts stubs/<paramref name="script"/> PORT args as README says, once it listens.</summary>
        public static Process Server(string script, int port, string args = "")
        {
            var path = Path.GetFullPath(Path.Combine(AppDir, "../../../../../stubs", script));
            var p = Process.Start(new ProcessStartInfo("python3", "-u \"" + path + "\" " + port + " " + args) { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Contains("on 127.0.0.1:" + port, p.StandardOutput.ReadLine());
            return p;
        }

        public static T Get<T>(object o, string name)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, All);
                if (f != null) return (T)f.GetValue(o);
                var p = t.GetProperty(name, All);
                if (p != null) return (T)p.GetValue(o);
            }
            throw new MissingMemberException(o.GetType().Name, name);
        }
        public static void Set(object o, string name, object v) { o.GetType().GetField(name, All).SetValue(o, v); }
        public static object Call(object o, string name, params object[] args)
        {
            var m = (o as Type ?? o.GetType()).GetMethods(All).First(x => x.Name == name && x.GetParameters().Length == args.Length);
            return m.Invoke(m.IsStatic ? null : o, args);
        }
        public static void Click(Control c) { Call(c, "OnClick", EventArgs.Empty); Pump(() => false, 50); }
        /// <summary>A right click as the window system delivers it: Click with the right button, then MouseUp.</summary>
        public static void RightClick(Control c)
        {
            Call(c, "OnClick", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
            Mouse(c, "OnMouseUp", MouseButtons.Right, 5, 5);
        }
        public static void Mouse(Control c, string on, MouseButtons b, int x, int y, int clicks = 1)
        {
            Call(c, on, new MouseEventArgs(b, clicks, x, y, 0));
            Pump(() => false, 50);
        }

        public static bool Pump(Func<bool> until, int ms = 30000)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                Application.DoEvents();
                if (until()) return true;
                if (sw.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(10);
            }
        }

        /// <summary>A start as the user makes it: UserData laid anew (unless kept), a panel page in the program folder.</summary>
        public static MainForm Start(bool keepData = false)
        {
            // the last form's pool threads may still be writing its logs: try again until the folder is gone
            if (!keepData) Pump(() => { try { if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true); return true; } catch (IOException) { return false; } }, 3000);
            File.WriteAllText(Path.Combine(AppDir, "assistant.html"), "<html><body>panel</body></html>");
            var f = new MainForm();
            f.Show();
            Assert.True(Pump(() => Source(Get<WebView2>(f, "browser")) == HOME && Get<bool>(f, "panelReady")), "console and panel did not load");
            return f;
        }
        public static string Source(WebView2 v) { return v == null || v.CoreWebView2 == null ? null : v.CoreWebView2.Source; }
        public static string Log(string name, string expect)
        {
            var path = Path.Combine(DataDir, name);
            string text = "";
            Pump(() => (text = Read(path)).Contains(expect));
            return text;
        }
        /// <summary>A file the program may be appending to on a pool thread, read without locking it out:
        /// File.ReadAllText shares it for reading only, and the program drops a log batch it cannot append.</summary>
        public static string Read(string path)
        {
            if (!File.Exists(path)) return "";
            using (var r = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return r.ReadToEnd();
        }
        /// <summary>What the panel page's chrome.webview.postMessage(JSON.stringify(o)) gives the shell.</summary>
        public static void Post(MainForm f, string json) { Get<WebView2>(f, "panel").PostFromPage(json); }
        /// <summary>The first onHostMessage script in the panel (after the first <paramref name="skip"/>) that holds <paramref name="needle"/>.</summary>
        public static string Reply(MainForm f, string needle, int skip = 0, int ms = 30000)
        {
            var scripts = Get<WebView2>(f, "panel").Scripts;
            string hit = null;
            Pump(() => (hit = scripts.Skip(skip).FirstOrDefault(s => s.StartsWith("onHostMessage(") && s.Contains(needle))) != null, ms);
            return hit;
        }
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void Enter(MainForm f, string text)
        {
            var box = Get<UrlField>(f, "urlBox");
            box.Text = text;
            Call(box.Input, "OnKeyDown", new KeyEventArgs(Keys.Return));
        }
    }

    /// <summary>A web server on 127.0.0.1 that answers every request with one status and body and keeps what was posted
    /// (as "authorization body"); one request per connection.</summary>
    sealed class Listener : IDisposable
    {
        readonly TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Bodies = new List<string>();
        public readonly string Url;
        public Listener(int status, string body)
        {
            tcp.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/";
            var answer = System.Text.Encoding.UTF8.GetBytes(body);
            new Thread(() => {
                while (true)
                {
                    TcpClient c;
                    try { c = tcp.AcceptTcpClient(); } catch { return; }
                    using (c)
                    using (var s = c.GetStream())
                    {
                        var r = new StreamReader(s, System.Text.Encoding.UTF8);
                        string line, auth = "";
                        int length = 0;
                        while (!string.IsNullOrEmpty(line = r.ReadLine()))
                        {
                            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
                            if (line.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase)) auth = line.Substring(14).Trim();
                            if (line.StartsWith("Expect: 100", StringComparison.OrdinalIgnoreCase)) Send(s, "HTTP/1.1 100 Continue\r\n\r\n");
                        }
                        var got = new System.Text.StringBuilder();
                        while (System.Text.Encoding.UTF8.GetByteCount(got.ToString()) < length) got.Append((char)r.Read());
                        lock (Bodies) Bodies.Add(auth + " " + got);
                        Send(s, "HTTP/1.1 " + status + " X\r\nContent-Type: application/json\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n");
                        s.Write(answer, 0, answer.Length);
                    }
                }
            }) { IsBackground = true }.Start();
        }
        static void Send(Stream s, string text) { var b = System.Text.Encoding.ASCII.GetBytes(text); s.Write(b, 0, b.Length); }
        public void Dispose() { tcp.Stop(); }
    }
}
