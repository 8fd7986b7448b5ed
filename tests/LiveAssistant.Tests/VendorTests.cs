/*
 * Each test builds a MainForm with Ui.Start and works against res-server.py on ResPort or
 * api-server.py on ApiPort, both launched by Ui.Server. The tests then wait on log lines, files in
 * the program folder and UserData, or scripts sent to the panel. The resource test goes through
 * Run, which starts the server with its arguments and may change served files. Run then starts the
 * form, waits for one log line, checks, and closes both. Order matters there: later runs keep
 * UserData, so they see the version an earlier run wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LiveAssistant;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static LiveAssistant.Tests.Ui;

namespace LiveAssistant.Tests
{
    /// <summary>The resource update, the report queue and the login dialog against stubs/res-server.py and stubs/api-server.py.</summary>
    public class VendorTests
    {
        /// <summary>
        /// Each name must exist under stubs/res-server/files, because the copy loop below fails
        /// otherwise.
        /// </summary>
        static readonly string[] Names = { "assistant.html", "inject.js", "probe.js" };
        /// <summary>
        /// res-server.py gets this folder through --files, so editing files here changes what it
        /// serves.
        /// </summary>
        static readonly string Files = Path.Combine(Path.GetTempPath(), "la-res");

        [Fact]
        public void ResourceUpdate_SignedFilesVersionAndRefusals()
        {
            // Clearing the folder removes lines appended by an earlier run of this test, which
            // would otherwise change every served file.
            if (Directory.Exists(Files)) Directory.Delete(Files, true);
            Directory.CreateDirectory(Files);
            foreach (var n in Names)
            {
                File.Copy(Path.Combine(AppDir, "../../../../../stubs/res-server/files", n), Path.Combine(Files, n));
                // Removing copies and backups from AppDir gives the first run a known state. Only
                // inject.js is then written here, and Start writes assistant.html, so probe.js is
                // absent at the first start.
                File.Delete(Path.Combine(AppDir, n + ".bak"));
                File.Delete(Path.Combine(AppDir, n));
            }
            File.WriteAllText(Path.Combine(AppDir, "inject.js"), "window.__old = 1;");
            var version = Path.Combine(DataDir, "res.version");

            // UserData is laid anew here, so all three files are replaced with version 2.0. The
            // assistant.html written by Start and the old inject.js are kept as .bak files.
            Run("--version 2.0", false, "la_log.txt", "res-update: all updated ver=2.0", f => {
                foreach (var n in Names) Assert.Equal(File.ReadAllText(Path.Combine(Files, n)), File.ReadAllText(Path.Combine(AppDir, n)));
                Assert.Equal("window.__old = 1;", File.ReadAllText(Path.Combine(AppDir, "inject.js.bak")));
                Assert.Equal("<html><body>panel</body></html>", File.ReadAllText(Path.Combine(AppDir, "assistant.html.bak")));
                Assert.Equal("2.0", File.ReadAllText(version).Trim('\uFEFF'));
                // The update must be followed by a fresh panel load: the last 面板页载入 line has to
                // come after "all updated".
                Assert.True(Pump(() => { var l = Log("la_log.txt", ""); return l.LastIndexOf("面板页载入") > l.IndexOf("all updated"); }), "the panel was not reloaded");
                Assert.Contains("window.__old = 1;", Get<WebView2>(f, "browser").Scripts);   // the inject.js there was at this start
            });
            // Data is kept and the version is already 2.0, so nothing is fetched. The browser now
            // runs the served inject.js that the first run installed.
            Run("--version 2.0", true, "la_log.txt", "res-update: up to date 2.0 (signature ok)", f =>
                Assert.Contains(File.ReadAllText(Path.Combine(Files, "inject.js")), Get<WebView2>(f, "browser").Scripts));
            // This refusal is written to actions.log rather than la_log.txt.
            Run("--version 3.0 --tamper", true, "actions.log", "资源更新被拒绝：manifest 签名校验失败");
            Run("--version 3.0 --min-exe 3.80", true, "la_log.txt", "res-update: skip, manifest needs exe>=3.80");
            // This is the inject.js content that version 2.0 installed; the partial run below must
            // leave it in place.
            var served = File.ReadAllText(Path.Combine(Files, "inject.js"));
            File.AppendAllText(Path.Combine(Files, "inject.js"), "window.__new = 1;");   // signed as new, then changed on the server
            // The third argument appends to inject.js again after the server is up. Its hash then
            // no longer matches, so two of three files are taken and res.version stays 2.0.
            Run("--version 3.0", true, "la_log.txt", "res-update: partial 2/3", f => {
                Assert.Contains("res-update: sha mismatch inject.js", Log("la_log.txt", "sha mismatch"));
                Assert.Equal(served, File.ReadAllText(Path.Combine(AppDir, "inject.js")));
                Assert.Equal("2.0", File.ReadAllText(version).Trim('\uFEFF'));
            }, () => File.AppendAllText(Path.Combine(Files, "inject.js"), "window.__changed = 1;"));
            // Removes inject.js and probe.js; assistant.html is left because Start rewrites it on
            // every start.
            foreach (var n in Names.Skip(1)) File.Delete(Path.Combine(AppDir, n));
        }
        /// <summary>
        /// The served action runs after the server reports it listens and before the form starts.
        /// The server is killed and awaited in every case, so the next Run can bind the same port.
        /// </summary>
        static void Run(string args, bool keepData, string log, string expect, Action<MainForm> check = null, Action served = null)
        {
            var server = Server("res-server.py", ResPort, "--files \"" + Files + "\" " + args);
            try
            {
                if (served != null) served();
                var f = Start(keepData);
                try
                {
                    // Log keeps reading for up to 30 seconds, so a miss fails here with the whole
                    // log text shown.
                    Assert.Contains(expect, Log(log, expect));
                    if (check != null) check(f);
                }
                finally { f.Close(); }
            }
            finally { server.Kill(); server.WaitForExit(); }
        }

        [Fact]
        public void ReportQueue_KeptOfflineRefusedThenDropped()
        {
            var f = Start();
            try
            {
                // The pack field is itself a JSON string, so it is escaped twice.
                Post(f, "{\"type\":\"pack\",\"pack\":\"{\\\"n\\\":\\\"A\\\"}\"}");
                Assert.NotNull(Reply(f, "{\"type\":\"queue-count\",\"count\":1}"));
                // No api server is running yet, so the send fails and the pack stays queued.
                Assert.Contains("api /pack failed", Log("la_log.txt", "api /pack failed"));   // no server: stays queued
                // The queue file is a JSON array of the pack strings; Trim removes a possible
                // byte-order mark.
                Assert.Equal("[\"{\\\"n\\\":\\\"A\\\"}\"]", File.ReadAllText(Path.Combine(DataDir, "report-queue.json")).Trim('\uFEFF'));
                var api = Server("api-server.py", ApiPort);
                try
                {
                    Post(f, "{\"type\":\"pack\",\"pack\":\"{\\\"n\\\":\\\"B\\\"}\"}");
                    // Each pass is refused as not logged in, and the counter in the message grows
                    // by one per pass.
                    Assert.Contains("pack rejected（第 1 次，稍后重试：未登录）", Log("la_log.txt", "第 1 次"));
                    Post(f, "{\"type\":\"pack\",\"pack\":\"{\\\"n\\\":\\\"C\\\"}\"}");
                    Assert.Contains("pack rejected（第 2 次，稍后重试：未登录）", Log("la_log.txt", "第 2 次"));
                    Post(f, "{\"type\":\"pack\",\"pack\":\"{\\\"n\\\":\\\"D\\\"}\"}");
                    Post(f, "{\"type\":\"pack\",\"pack\":\"{\\\"n\\\":\\\"E\\\"}\"}");   // while D's pass awaits the server
                    // The third refusal drops A, the oldest pack, while B to E stay queued in post
                    // order.
                    Assert.Contains("pack dropped（连续 3 次被拒：未登录）：{\"n\":\"A\"}", Log("la_log.txt", "pack dropped"));
                    var queue = Path.Combine(DataDir, "report-queue.json");
                    string kept = "";   // the program rewrites the file: wait for the whole of it
                    Assert.True(Pump(() => !(kept = Read(queue)).Contains("A") && kept.EndsWith("]")), "A was not dropped");
                    Assert.Equal("[\"{\\\"n\\\":\\\"B\\\"}\",\"{\\\"n\\\":\\\"C\\\"}\",\"{\\\"n\\\":\\\"D\\\"}\",\"{\\\"n\\\":\\\"E\\\"}\"]", kept.Trim('\uFEFF'));
                    // After a wait of 1.5 seconds, a second pass started by E would have logged
                    // its own drop line.
                    Pump(() => false, 1500);
                    Assert.Single(Read(Path.Combine(DataDir, "la_log.txt")).Split('\n'), l => l.Contains("pack dropped"));   // one pass at a time
                    Assert.EndsWith("\":1}", File.ReadAllText(Path.Combine(DataDir, "report-queue.fail.json")));   // B's first refusal
                }
                finally { api.Kill(); }
            }
            finally { f.Close(); }
        }

        [Fact]
        public void LoginDialog_ShowsTheServersRefusal()
        {
            var f = Start();
            var api = Server("api-server.py", ApiPort);
            try
            {
                var lic = Get<LicenseClient>(f, "lic");
                // LoginGateForm is found by name and built by reflection, with lic and the message
                // as constructor arguments.
                using (var gate = (Form)Activator.CreateInstance(typeof(MainForm).Assembly.GetType("LiveAssistant.LoginGateForm"), lic, "你已退出登录"))
                {
                    gate.Show();
                    var msg = Get<Label>(gate, "lblMsg");
                    Get<TextBox>(gate, "txtEmail").Text = "shop@example.cn";
                    Get<TextBox>(gate, "txtPass").Text = "12345678";
                    Click(Get<Button>(gate, "btnLogin"));
                    Assert.True(Pump(() => msg.Text == "本服务为替身，不开放登录"), msg.Text);
                    Click(Get<Button>(gate, "btnReg"));
                    Assert.True(Pump(() => msg.Text == "本服务为替身，不开放注册"), msg.Text);
                    // Both refusals leave the dialog open with no result.
                    Assert.Equal(DialogResult.None, gate.DialogResult);
                }
                // After both refusals the client is still logged out, and the window title is
                // unchanged.
                Assert.False(lic.LoggedIn);
                Assert.Equal("dralato · 未登录", f.Text);
            }
            finally { api.Kill(); f.Close(); }
        }
    }
}
