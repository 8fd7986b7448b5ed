using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
            var m = o.GetType().GetMethods(All).First(x => x.Name == name && x.GetParameters().Length == args.Length);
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

        public static bool Pump(Func<bool> until, int ms = 8000)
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
            if (!keepData && Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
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
            Pump(() => (text = File.Exists(path) ? File.ReadAllText(path) : "").Contains(expect), 6000);
            return text;
        }
        public static void Enter(MainForm f, string text)
        {
            var box = Get<UrlField>(f, "urlBox");
            box.Text = text;
            Call(box.Input, "OnKeyDown", new KeyEventArgs(Keys.Return));
        }
    }
}
