using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LiveAssistant;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static LiveAssistant.Tests.Ui;

namespace LiveAssistant.Tests
{
    public class ShellTests
    {
        /// <summary>
        /// A fresh start shows one console tab at HOME and the panel in the split's right pane, at
        /// least 560 wide, loaded from assistant.html beside the program with the licence and
        /// logged-out state. It also writes log lines for free mode and for a failed resource
        /// update.
        /// </summary>
        [Fact]
        public void Start_ShowsWindowPanelAndWritesLogs()
        {
            var f = Start();
            try
            {
                Assert.Equal("dralato", Get<Label>(f, "lblBrand").Text);
                var tabs = Get<EdgeTabs>(f, "tabs");
                Assert.Equal("控制台", tabs.TabPages.Single().Text);
                Assert.Equal(HOME, Get<UrlField>(f, "urlBox").Text);
                Assert.StartsWith("就绪", Get<ToolStripStatusLabel>(f, "stInfo").Text);
                var split = Get<SplitContainer>(f, "split");
                var panel = Get<WebView2>(f, "panel");
                Assert.Same(split.Panel2, panel.Parent);
                Assert.False(split.Panel2Collapsed);
                // DevTools stay off without --debug / LA_DEBUG=1
                Assert.False(panel.CoreWebView2.Settings.AreDevToolsEnabled);
                Assert.False(Get<WebView2>(f, "browser").CoreWebView2.Settings.AreDevToolsEnabled);
                Assert.True(split.Panel2.Width >= 560);
                // the licence client in free mode names the title, and the loaded panel gets its state
                Assert.Equal("dralato · 未登录", f.Text);
                Assert.Contains(panel.Scripts, s => s.Contains("\"type\":\"license\"") && s.Contains("免费版"));
                Assert.Contains(panel.Scripts, s => s.Contains("login-state") && s.Contains("logged:false"));
                Assert.EndsWith(new Uri(Path.Combine(AppDir, "assistant.html")).AbsoluteUri, panel.CoreWebView2.Source);
                Assert.Contains("授权：免费版（无需登录）", Log("actions.log", "授权：免费版"));
                Assert.Contains("res-update: failed", Log("la_log.txt", "res-update:"));
            }
            finally { f.Close(); }
        }

        [Fact]
        public void Browse_UrlBoxButtonsAndTabs()
        {
            var f = Start();
            try
            {
                var console = Get<WebView2>(f, "browser");
                var tabs = Get<EdgeTabs>(f, "tabs");
                Enter(f, "example.org/a");
                Assert.True(Pump(() => Source(console) == "https://example.org/a"));
                Get<UrlField>(f, "urlBox").Text = "http://example.org/b";
                Click(Get<NavButton>(f, "btnGo"));
                Assert.Equal("http://example.org/b", Source(console));
                Click(Get<NavButton>(f, "btnBack"));
                Assert.Equal("https://example.org/a", Source(console));
                Click(Get<NavButton>(f, "btnFwd"));
                Assert.Equal("http://example.org/b", Source(console));
                int scripts = console.Scripts.Count;
                Click(Get<NavButton>(f, "btnReload"));
                Assert.True(Pump(() => console.Scripts.Count > scripts), "reload did not load the page again");
                Click(Get<NavButton>(f, "btnHome"));
                Assert.Equal(HOME, Source(console));
                var file = Path.Combine(Path.GetTempPath(), "la-page.html");
                File.WriteAllText(file, "<p>x</p>");
                Enter(f, new Uri(file).AbsoluteUri);
                Assert.True(Pump(() => Source(console) == new Uri(file).AbsoluteUri));

                // "+" is refused while the console is not logged in
                var plus = Get<Rectangle>(tabs, "PlusRect");
                // The plus button is pressed by calling OnMouseDown five pixels inside the
                // rectangle the tab strip keeps for it.
                Mouse(tabs, "OnMouseDown", MouseButtons.Left, plus.X + 5, plus.Y + 5);
                Assert.Single(tabs.TabPages);
                Assert.StartsWith("请先在第一个标签页登录", Get<ToolStripStatusLabel>(f, "stInfo").Text);

                Set(f, "loggedIn", true);   // what the console page's login-state gives
                plus = Get<Rectangle>(tabs, "PlusRect");
                Mouse(tabs, "OnMouseDown", MouseButtons.Left, plus.X + 5, plus.Y + 5);
                Assert.Equal(2, tabs.TabPages.Count);
                Assert.Equal(1, tabs.SelectedIndex);
                Assert.True(tabs.TabPages[1].Visible && !tabs.TabPages[0].Visible);
                Enter(f, "example.org/c");
                var second = (WebView2)tabs.TabPages[1].Controls[0];
                Assert.True(Pump(() => Source(second) == "https://example.org/c"));
                Enter(f, "example.org/d");
                Assert.True(Pump(() => Source(second) == "https://example.org/d"));
                Click(Get<NavButton>(f, "btnBack"));
                // The URL box follows Back in the second tab, not only in the console.
                Assert.True(Pump(() => Get<UrlField>(f, "urlBox").Text == "https://example.org/c"), "the URL box did not follow Back in the second tab");

                var first = (Rectangle)Call(tabs, "TabRect", 0);
                Mouse(tabs, "OnMouseDown", MouseButtons.Left, first.X + 10, first.Y + 10);
                Assert.Equal(0, tabs.SelectedIndex);
                Assert.Equal(new Uri(file).AbsoluteUri, Get<UrlField>(f, "urlBox").Text);
                Assert.Equal("\uE734", Get<NavButton>(f, "btnStar").Glyph);
                tabs.SelectedIndex = 1;
                Assert.Equal("https://example.org/c", Get<UrlField>(f, "urlBox").Text);

                // Closing the second tab disposes its view and selects the console.
                var close = (Rectangle)Call(tabs, "CloseRect", 1);
                Mouse(tabs, "OnMouseDown", MouseButtons.Left, close.X + 8, close.Y + 8);
                Assert.Single(tabs.TabPages);
                Assert.True(second.IsDisposed);
                Assert.Equal(0, tabs.SelectedIndex);
                // CloseTab on the console, which is the last tab, leaves it in place.
                Call(f, "CloseTab", tabs.TabPages[0]);
                Assert.Single(tabs.TabPages);
            }
            finally { f.Close(); }
        }

        /// <summary>
        /// Saves three pages with the star and removes the third again. It then opens and deletes
        /// entries from the star's right-click menu, and checks that a restart keeping the data
        /// sees the result.
        /// </summary>
        [Fact]
        public void Favourites_StarMenuOpenDeleteAndRestart()
        {
            var f = Start();
            var favFile = Path.Combine(DataDir, "favorites.json");
            try
            {
                var star = Get<NavButton>(f, "btnStar");
                var console = Get<WebView2>(f, "browser");
                foreach (var page in new[] { "example.org/one", "example.org/two", "example.org/three" })
                {
                    Enter(f, page);
                    Assert.True(Pump(() => Source(console) == "https://" + page));
                    Click(star);
                }
                Assert.Equal("\uE735", star.Glyph);
                // A second click on the current page removes it, so the file keeps one and two as
                // title|url lines.
                Click(star);   // again: removed
                Assert.Equal("\uE734", star.Glyph);
                Assert.Equal("控制台|https://example.org/one\n控制台|https://example.org/two\n", File.ReadAllText(favFile));

                RightClick(star);
                var menu = Get<ContextMenuStrip>(f, "favMenu");
                // The menu lists the newest first, as tab title, four spaces, and the address
                // without its scheme.
                Assert.StartsWith("控制台    example.org/two", menu.Items[0].Text);
                Assert.StartsWith("控制台    example.org/one", menu.Items[1].Text);
                menu.Close();

                // Opening from the menu makes a new tab, so it needs the logged-in flag.
                Set(f, "loggedIn", true);
                ((ToolStripMenuItem)menu.Items[1]).PerformClick();
                var tabs = Get<EdgeTabs>(f, "tabs");
                Assert.Equal(2, tabs.TabPages.Count);
                Assert.True(Pump(() => Source((WebView2)tabs.TabPages[1].Controls[0]) == "https://example.org/one"));
                Assert.True(Pump(() => star.Glyph == "\uE735"), "the saved page opened from the menu is not shown as saved");

                ((ToolStripMenuItem)((ToolStripMenuItem)menu.Items[0]).DropDownItems[0]).PerformClick();
                Assert.Equal("控制台|https://example.org/one\n", File.ReadAllText(favFile));
            }
            finally { f.Close(); }

            // keepData starts again on the same data folder, so the menu shows only the one entry
            // left.
            f = Start(keepData: true);
            try
            {
                var star = Get<NavButton>(f, "btnStar");
                RightClick(star);
                var menu = Get<ContextMenuStrip>(f, "favMenu");
                Assert.Single(menu.Items);
                Assert.StartsWith("控制台    example.org/one", menu.Items[0].Text);
                menu.Close();
            }
            finally { f.Close(); }
        }

        [Fact]
        public void Window_CaptionButtonsDragTopmostAndPanel()
        {
            // minimise and maximise need a window manager on the display
            var wm = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("openbox", "--sm-disable") { UseShellExecute = false });
            try { Window(); } finally { wm.Kill(); }
        }
        /// <summary>
        /// Checks minimise and restore, maximise to the screen's working area and back, and the
        /// same by double-clicking the caption. It then checks dragging the window by the caption,
        /// topmost with its panel notice, hiding the panel, and closing.
        /// </summary>
        static void Window()
        {
            var f = Start();
            // The never-true condition lets the window settle before the first click.
            Pump(() => false, 500);
            Click(Get<CaptionButton>(f, "btnMin"));
            Assert.True(Pump(() => f.WindowState == FormWindowState.Minimized, 3000));
            f.WindowState = FormWindowState.Normal;
            Assert.True(Pump(() => f.WindowState == FormWindowState.Normal, 3000), "restore " + f.WindowState);
            var full = Screen.FromControl(f).WorkingArea;
            // The bounds before maximising are kept, so both ways of restoring can be compared
            // with them.
            var normal = f.Bounds;
            Click(Get<CaptionButton>(f, "btnMax"));
            Assert.True(Pump(() => f.Bounds == full, 3000), "max " + f.Bounds);
            Assert.True(Get<CaptionButton>(f, "btnMax").IsMaximized);
            Click(Get<CaptionButton>(f, "btnMax"));
            Assert.True(Pump(() => f.Bounds == normal, 3000), "restore " + f.Bounds);
            var caption = Get<Panel>(f, "caption");
            Mouse(caption, "OnMouseDown", MouseButtons.Left, 500, 10, clicks: 2);
            Assert.True(Pump(() => f.Bounds == full, 3000), "double click " + f.Bounds);
            Mouse(caption, "OnMouseDown", MouseButtons.Left, 500, 10, clicks: 2);
            Assert.True(Pump(() => f.Bounds == normal, 3000), "double click again " + f.Bounds);

            var at = f.Location;
            Mouse(caption, "OnMouseDown", MouseButtons.Left, 500, 10);
            Mouse(caption, "OnMouseMove", MouseButtons.Left, 530, 30);
            Mouse(caption, "OnMouseUp", MouseButtons.Left, 530, 30);
            Mouse(caption, "OnMouseMove", MouseButtons.Left, 600, 90);   // released: no move
            // Moving from (500,10) to (530,30) shifts the window by (30,20); the move after
            // release adds nothing.
            Assert.Equal(new Point(at.X + 30, at.Y + 20), f.Location);

            var panel = Get<WebView2>(f, "panel");
            Click(Get<NavButton>(f, "btnTop"));
            Assert.True(f.TopMost);
            // Turning topmost on also tells the panel.
            Assert.Contains("onHostMessage({\"type\":\"topmost\",\"value\":true})", panel.Scripts);
            Click(Get<NavButton>(f, "btnTop"));
            Assert.False(f.TopMost);

            var split = Get<SplitContainer>(f, "split");
            Click(Get<NavButton>(f, "btnPanel"));
            Assert.True(split.Panel2Collapsed);
            Click(Get<NavButton>(f, "btnPanel"));
            Assert.False(split.Panel2Collapsed);

            Click(Get<CaptionButton>(f, "btnClose"));
            // Either outcome passes, whether closing disposes the form or only hides it.
            Assert.True(f.IsDisposed || !f.Visible);
        }

        /// <summary>
        /// Lays out an install folder with a staged copy in install/update and an old program two
        /// folder levels above it, then runs the staged copy under mono. The old file should be
        /// replaced byte for byte, the staged copy should be gone, and the success line should be
        /// in the staged UserData log.
        /// </summary>
        [Fact]
        public void SelfUpdate_StagedCopyReplacesTheProgramAndExits()
        {
            var root = Path.Combine(Path.GetTempPath(), "la-selfupdate");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            var staging = Path.Combine(root, "install", "update");
            Directory.CreateDirectory(staging);
            var exe = Path.Combine(AppDir, "dralato.exe");
            File.Copy(exe, Path.Combine(staging, "dralato.exe"));
            File.Copy(Path.Combine(AppDir, "libuser32.so"), Path.Combine(staging, "libuser32.so"));
            // The old program's text only has to differ from the new bytes.
            File.WriteAllText(Path.Combine(root, "dralato.exe"), "old");
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(staging, "dralato.exe") + "\"") { UseShellExecute = false });
            // Up to a minute is allowed for the copy to replace the program and exit.
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(root, "dralato.exe")));
            Assert.False(File.Exists(Path.Combine(staging, "dralato.exe")));
            Assert.Contains("自助更新：替换成功", File.ReadAllText(Path.Combine(staging, "UserData", "actions.log")));
        }
    }
}
