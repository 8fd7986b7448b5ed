using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LiveAssistant;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static LiveAssistant.Tests.Ui;

namespace LiveAssistant.Tests
{
    /// <summary>The panel's and the console page's messages, posted into MainForm as the program makes it.</summary>
    public class PanelTests
    {
        /// <summary>
        /// Sends three alerts, one after another, to a local listener and checks the body shape
        /// that kind chooses. feishu gives msg_type with content.text, wecom gives msgtype with
        /// text.content, and no kind gives a flat object whose empty title becomes 直播告警. The first
        /// two texts are the brand in 【】, then the title, a newline and the alert text.
        /// </summary>
        [Fact]
        public void Alert_NoticeAndWebhookShapes()
        {
            var f = Start();
            // Set by the tray icon's Disposed handler and read only after the finally block, so it
            // shows that closing the form also disposes the icon.
            bool trayDisposed = false;
            try
            {
                using (var hook = new Listener(200, "ok"))
                {
                    // one at a time: each notice plays the system sound, which Mono does on a pool thread
                    foreach (var kind in new[] { "\"kind\":\"feishu\",\"title\":\"掉线\"", "\"kind\":\"wecom\",\"title\":\"掉线\"", "\"title\":\"\"" })
                    {
                        // Taking the body count before each post makes the wait end only when this
                        // alert's own request has arrived.
                        int n = hook.Bodies.Count;
                        Post(f, "{\"type\":\"alert\"," + kind + ",\"text\":\"直播间断流\",\"url\":\"" + hook.Url + "\"}");
                        Assert.True(Pump(() => hook.Bodies.Count == n + 1), "webhook " + kind);
                    }
                    // Sorting both sides makes the comparison ignore the order of arrival.
                    var bodies = hook.Bodies.Select(b => b.Trim()).OrderBy(b => b).ToList();
                    Assert.Equal(new[] {
                        "{\"msg_type\":\"text\",\"content\":{\"text\":\"【dralato】掉线\\n直播间断流\"}}",
                        "{\"msgtype\":\"text\",\"text\":{\"content\":\"【dralato】掉线\\n直播间断流\"}}",
                        "{\"title\":\"直播告警\",\"text\":\"直播间断流\",\"level\":\"warn\",\"source\":\"calrotor\"}" }.OrderBy(b => b), bodies);
                }
                // The tray icon made for alerts carries the brand name as its text.
                var tray = Get<NotifyIcon>(f, "alertTray");
                Assert.Equal("dralato", tray.Text);
                tray.Disposed += (s, e) => trayDisposed = true;
                // A file: webhook is refused and logged rather than requested.
                Post(f, "{\"type\":\"alert\",\"title\":\"t\",\"text\":\"x\",\"url\":\"file:///etc/passwd\"}");
                Assert.Contains("告警 webhook 已拒绝（只允许 http/https）：file:///etc/passwd", Log("actions.log", "已拒绝"));
                // With no url the alert only shows a desktop notice, and the log says so.
                Post(f, "{\"type\":\"alert\",\"title\":\"t\",\"text\":\"x\"}");
                Assert.Contains("（没配 webhook，只在电脑上弹了通知）", Log("actions.log", "没配 webhook"));
                // A type outside the panel's allowed list is dropped and noted in la_log.txt, not
                // acted on.
                Post(f, "{\"type\":\"shell\",\"cmd\":\"x\"}");
                Assert.Contains("面板消息已丢弃（类型不在白名单）：shell", Log("la_log.txt", "已丢弃"));
            }
            finally { f.Close(); }
            Assert.True(trayDisposed, "the alert's tray icon outlives the form");
        }

        /// <summary>
        /// Checks the AI speech-text request. A good key reaches the server with the model, the
        /// bearer key and a 60-token cap, and the answer's content comes back as raw. A blank key
        /// fails without any request, a 401 fails, and an unreachable server gives a failure
        /// dictionary.
        /// </summary>
        [Fact]
        public void ReplySpeechtext_OkNoKeyAndRefusedKey()
        {
            var f = Start();
            try
            {
                // The placeholders are filled with Replace because string.Format would throw on
                // the JSON's own braces.
                string ask = "{\"type\":\"reply-speechtext\",\"prompt\":\"打个招呼\",\"id\":\"{0}\",\"model\":\"m1\",\"key\":\"{1}\",\"base\":\"{2}\"}";
                using (var ai = new Listener(200, "{\"choices\":[{\"message\":{\"content\":\"欢迎来到直播间\"}}]}"))
                {
                    Post(f, ask.Replace("{0}", "r1").Replace("{1}", "k1").Replace("{2}", ai.Url));
                    var ok = Reply(f, "\"id\":\"r1\"");
                    Assert.Contains("\"type\":\"reply-speechtext-ok\"", ok);
                    Assert.Contains("\"raw\":\"欢迎来到直播间\"", ok);
                    // The recorded request is expected to start with the bearer key k1, followed
                    // by the JSON naming model m1.
                    Assert.StartsWith("Bearer k1 {\"model\":\"m1\"", ai.Bodies.Single());
                    Assert.Contains("\"max_tokens\":60", ai.Bodies.Single());
                    // A key of one space counts as no key: the answer is a fail, and Assert.Single
                    // below shows that no second request reached the server.
                    Post(f, ask.Replace("{0}", "r2").Replace("{1}", " ").Replace("{2}", ai.Url));
                    Assert.Contains("\"type\":\"reply-speechtext-fail\"", Reply(f, "\"id\":\"r2\""));
                    Assert.Single(ai.Bodies);
                }
                // A 401 answer with an error body also ends in reply-speechtext-fail for that id.
                using (var ai = new Listener(401, "{\"error\":{\"message\":\"bad key\"}}"))
                {
                    Post(f, ask.Replace("{0}", "r3").Replace("{1}", "k1").Replace("{2}", ai.Url));
                    Assert.Contains("\"type\":\"reply-speechtext-fail\"", Reply(f, "\"id\":\"r3\""));
                }
                // AiHttpPost is reached by reflection through Call and pointed at the port
                // FreePort gives.
                var down = (System.Collections.Generic.Dictionary<string, object>)Call(typeof(MainForm), "AiHttpPost", new Uri("http://127.0.0.1:" + FreePort() + "/"), "m1", "k1", "p", 60);
                Assert.Equal("net", down["code"]);   // no server: a failure, not an exception
            }
            finally { f.Close(); }
        }

        /// <summary>
        /// Downloads from a local listener into a temp folder. It then tries a port with nothing
        /// listening and expects ok false with a non-empty msg.
        /// </summary>
        [Fact]
        public void DyDownload_SavesFileOrReportsError()
        {
            var f = Start();
            var dir = Path.Combine(Path.GetTempPath(), "la-dl");
            // The folder is cleared first, so the file read below can only come from this run.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            try
            {
                using (var cdn = new Listener(200, "mp4-bytes"))
                {
                    // The slash in the name becomes an underscore in the saved file: 好物/推荐 gives
                    // 好物_推荐.mp4.
                    Post(f, "{\"type\":\"dy-download\",\"url\":\"" + cdn.Url + "v.mp4\",\"name\":\"好物/推荐\",\"dir\":" + Json(dir) + "}");
                    var done = Reply(f, "dy-download-done");
                    Assert.Contains("\"ok\":true", done);
                    Assert.Equal("mp4-bytes", File.ReadAllText(Path.Combine(dir, "好物_推荐.mp4")));
                }
                // Counting the panel's scripts first lets the second Reply pass over the earlier
                // dy-download-done answer.
                int n = Get<WebView2>(f, "panel").Scripts.Count;
                Post(f, "{\"type\":\"dy-download\",\"url\":\"http://127.0.0.1:" + FreePort() + "/v.mp4\",\"name\":\"b\",\"dir\":" + Json(dir) + "}");
                var fail = Reply(f, "dy-download-done", n);
                Assert.Contains("\"ok\":false", fail);
                Assert.DoesNotContain("\"msg\":\"\"", fail);
            }
            finally { f.Close(); }
        }

        /// <summary>
        /// Checks that a javascript: URL is refused, and that a share link makes exactly one hidden
        /// view, which ends in dy-detail-fail and is disposed.
        /// </summary>
        [Fact]
        public void DyGet_RefusesNonHttpAndEndsInDetailFail()
        {
            var f = Start();
            try
            {
                Post(f, "{\"type\":\"dyget\",\"url\":\"javascript:alert(1)\"}");
                Assert.Contains("dyget 已拒绝（只允许 http/https）：javascript:alert(1)", Log("la_log.txt", "dyget 已拒绝"));
                // WebView2.All grows with every view made, so its count before the post shows how
                // many views this dyget adds.
                int views = WebView2.All.Count;
                Post(f, "{\"type\":\"dyget\",\"url\":\"https://v.douyin.com/abc/\"}");
                Assert.Contains("未能解析抖音分享页", Reply(f, "\"type\":\"dy-detail-fail\""));
                Assert.True(WebView2.All.Last().IsDisposed && WebView2.All.Count == views + 1, "the hidden view was not made and dropped");
            }
            finally { f.Close(); }
        }

        /// <summary>
        /// Feeds the two detail parsers directly by reflection; no form is started.
        /// </summary>
        [Fact]
        public void DyDetail_FromResponseBodyAndPageData()
        {
            string body = "{\"status_code\":0,\"aweme_detail\":{\"aweme_id\":\"7301\",\"desc\":\"新品\\n上架 \\\"爆款\\\"\",\"author\":{\"nickname\":\"小店\"},"
                + "\"video\":{\"play_addr\":{\"uri\":\"v0\",\"url_list\":[\"http:\\/\\/v.example\\/play?a=1\\u0026b=2\"]},\"cover\":{\"url_list\":[\"http://p.example/c.jpg\"]},"
                + "\"duration\":15600,\"width\":720,\"height\":1280}}}";
            Assert.Equal("{\"type\":\"dy-detail\",\"data\":{\"id\":\"7301\",\"play\":\"https://v.example/play?a=1&b=2\",\"dl\":\"\",\"cover\":\"https://p.example/c.jpg\","
                + "\"desc\":\"新品 上架 \\\"爆款\\\"\",\"author\":\"小店\",\"dur\":15600,\"w\":720,\"h\":1280}}", Call(typeof(MainForm), "DyBuildDetailFast", body));
            // Without a video object the fast parser returns an empty string.
            Assert.Equal("", Call(typeof(MainForm), "DyBuildDetailFast", "{\"aweme_detail\":{\"desc\":\"无视频\"}}"));

            // Page data. urlList is read as url_list is, download_addr fills dl, and the stray
            // numeric play_addr on the item does not replace the video's address. A duration of
            // 15.6 comes out as 16.
            string page = "{\"app\":{\"videoDetail\":[{\"awemeId\":\"88\",\"desc\":\"好物\",\"author\":{\"nickname\":\"店主\"},"
                + "\"video\":{\"play_addr\":{\"urlList\":[\"http://v.example/1.mp4\"]},\"download_addr\":{\"url_list\":[\"http://v.example/d.mp4\"]},\"cover\":{\"url_list\":[\"http://p.example/2.jpg\"]},\"duration\":15.6,\"width\":1080,\"height\":1920},\"play_addr\":1}]}}";
            Assert.Equal("{\"type\":\"dy-detail\",\"data\":{\"id\":\"88\",\"play\":\"https://v.example/1.mp4\",\"dl\":\"https://v.example/d.mp4\",\"cover\":\"https://p.example/2.jpg\","
                + "\"desc\":\"好物\",\"author\":\"店主\",\"dur\":16,\"w\":1080,\"h\":1920}}", Call(typeof(MainForm), "DyBuildDetail", page));
            // A play address under an unknown key, with no videoDetail, gives an empty string.
            Assert.Equal("", Call(typeof(MainForm), "DyBuildDetail", "{\"a\":{\"play_addr\":{\"url_list\":[\"http://v.example/x\"]}}}"));
        }

        /// <summary>
        /// First checks the form's answer when no Python is found. It then runs the worker script
        /// itself on a generated speech file and on a missing file.
        /// </summary>
        [Fact]
        public void Asr_NeedsPythonThenTheWorkerSaysWhy()
        {
            var media = Path.Combine(Path.GetTempPath(), "la-asr.mp4");
            // The file only has to exist: the form fails before reading it because no Python is
            // found.
            File.WriteAllText(media, "not a video");
            var f = Start();
            try
            {
                Post(f, "{\"type\":\"asr\",\"media\":" + Json(media) + ",\"name\":\"讲解\",\"size\":\"tiny\"}");
                Assert.Contains("\"msg\":\"没找到 Python，转文字需要本机 Python 3.10+\"", Reply(f, "\"type\":\"asr-fail\""));
            }
            finally { f.Close(); }
            // the shipped worker as DyAsr runs it (python.exe is python3 here), with stubs/faster_whisper (pocketsphinx):
            // an mp4 of Debian's test speech "go forward ten meters"
            var speech = Path.Combine(Path.GetTempPath(), "la-asr-speech.mp4");
            // ffmpeg reads the raw sample as 16-bit little-endian PCM, 16 kHz mono, and writes it
            // into an mp4 for the worker.
            using (var ff = Process.Start(new ProcessStartInfo("ffmpeg", "-loglevel error -nostdin -y -f s16le -ar 16000 -ac 1 -i /usr/share/pocketsphinx/test/data/goforward.raw \"" + speech + "\"") { UseShellExecute = false }))
                ff.WaitForExit();
            Assert.StartsWith("{\"type\": \"asr-ok\", \"text\": \"go forward", Worker(speech));
            // A missing media file gives asr-fail with its path in the message.
            Assert.Equal("{\"type\": \"asr-fail\", \"msg\": \"找不到视频文件：" + media + ".gone\"}", Worker(media + ".gone"));
        }
        /// <summary>
        /// Runs asr_worker.py with the media path, the models folder, size tiny, device cpu and the
        /// ffmpeg command as arguments, and returns its trimmed standard output.
        /// </summary>
        static string Worker(string media)
        {
            var models = Path.Combine(DataDir, "asr", "models");
            var psi = new ProcessStartInfo("python3", "-u \"" + Path.Combine(AppDir, "asr", "asr_worker.py") + "\" \"" + media + "\" \"" + models + "\" tiny cpu ffmpeg")
                { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            // PYTHONUTF8=1 makes Python write UTF-8, which matches StandardOutputEncoding, so the
            // Chinese messages compare exactly.
            psi.EnvironmentVariables["PYTHONUTF8"] = "1";
            // PYTHONPATH points at the stubs folder five levels above AppDir, so the worker's
            // imports resolve there.
            psi.EnvironmentVariables["PYTHONPATH"] = Path.GetFullPath(Path.Combine(AppDir, "../../../../../stubs"));
            using (var p = Process.Start(psi)) { var o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o.Trim(); }
        }

        /// <summary>
        /// Checks that slot hotkeys are saved as slot=key lines and registered as id 9000 plus the
        /// slot. Product hotkeys are stored verbatim, registered from 9100 up, and dropped again
        /// when the list is cleared.
        /// </summary>
        [Fact]
        public void Hotkeys_SavedAndRegisteredAgain()
        {
            var f = Start();
            try
            {
                // This is the form's own list, so later assertions see the registrations made
                // after each post.
                var registered = Get<System.Collections.Generic.List<int>>(f, "hkRegistered");
                Assert.Contains(9004, registered);   // default slot 4 = F9
                // Slots 1 and 5 register 9001 and 9005. Slot 4, set to Shift, loses its earlier F9
                // registration.
                Post(f, "{\"type\":\"hotkeys\",\"map\":{\"1\":\"F4\",\"4\":\"Shift\",\"5\":\"Num7\"}}");
                var saved = File.ReadAllLines(Path.Combine(DataDir, "hotkeys.txt"));
                Assert.Contains("1=F4", saved);
                Assert.Contains("4=Shift", saved);
                Assert.Contains(9001, registered);
                Assert.DoesNotContain(9004, registered);   // a modifier on its own is not a hotkey
                Assert.Contains(9005, registered);

                // There are four entries, one with a repeated name and one with a bare modifier.
                // The assertions expect 9100 and 9101 to be registered and 9102 not, and the log
                // to count 3.
                Post(f, "{\"type\":\"hot-products\",\"payload\":\"纸巾=ctrl+1|水杯=alt+F2|纸巾=ctrl+9|坏=ctrl\"}");
                Assert.Equal("纸巾=ctrl+1|水杯=alt+F2|纸巾=ctrl+9|坏=ctrl", File.ReadAllText(Path.Combine(DataDir, "hot_products.txt")));
                Assert.Contains(9100, registered);
                Assert.Contains(9101, registered);
                Assert.DoesNotContain(9102, registered);
                Assert.Contains("商品快捷键已更新：3 个", Log("actions.log", "商品快捷键已更新"));
                // A message without a payload clears every product hotkey, as the 0 count in the
                // log shows.
                Post(f, "{\"type\":\"hot-products\"}");
                Assert.DoesNotContain(9100, registered);
                Assert.Contains("商品快捷键已更新：0 个（已清空）", Log("actions.log", "已清空"));
            }
            finally { f.Close(); }
        }

        [Fact]
        public void WmHotkey_SlotAndProductReachThePanel()
        {
            var f = Start();
            try
            {
                Post(f, "{\"type\":\"hot-products\",\"payload\":\"纸巾=ctrl+1\"}");
                // 9002 is slot 2, which the panel hears with its key F2; 9100 is the first
                // product, 纸巾 with ctrl+1.
                Hotkey(f, 9002);
                Assert.NotNull(Reply(f, "onHostMessage({\"type\":\"hotkey\",\"slot\":2,\"key\":\"F2\"})"));
                Hotkey(f, 9100);
                Assert.NotNull(Reply(f, "onHostMessage({\"type\":\"hot-product\",\"name\":\"纸巾\",\"kw\":\"ctrl+1\"})"));
            }
            finally { f.Close(); }
        }
        /// <summary>
        /// Builds WM_HOTKEY (0x0312) with the id in wParam and hands it to the form's WndProc by
        /// reflection, as Windows does when a registered hotkey is pressed.
        /// </summary>
        static void Hotkey(MainForm f, int id)
        {
            var m = Message.Create(f.Handle, 0x0312, (IntPtr)id, IntPtr.Zero);
            Call(f, "WndProc", m);
        }

        /// <summary>
        /// Checks that open makes a new tab for a new URL, and that a later open of the same page
        /// reuses that tab, even with http and a trailing slash. With focus false the selection
        /// stays and nothing reloads; with focus true the tab is selected and reloads once.
        /// </summary>
        [Fact]
        public void Open_NewTabThenFocusAndReloadOrLeave()
        {
            var f = Start();
            try
            {
                var tabs = Get<EdgeTabs>(f, "tabs");
                Post(f, "{\"type\":\"open\",\"url\":\"https://compass.jinritemai.com/screen/live\",\"why\":\"大屏\"}");
                Assert.Equal(2, tabs.TabPages.Count);
                var screen = (WebView2)tabs.TabPages[1].Controls[0];
                Assert.True(Pump(() => Source(screen) == "https://compass.jinritemai.com/screen/live"));
                // The log shows the page without its scheme.
                Assert.Contains("新开页面（大屏）：compass.jinritemai.com/screen/live", Log("actions.log", "新开页面"));
                int loads = 0;
                screen.NavigationCompleted += (s, e) => loads++;
                tabs.SelectedIndex = 0;
                Post(f, "{\"type\":\"open\",\"url\":\"http://compass.jinritemai.com/screen/live/\",\"why\":\"大屏\",\"focus\":\"false\"}");
                // A Pump condition that never holds just waits, which gives any queued reload time
                // to arrive before loads is checked.
                Pump(() => false, 200);
                Assert.Equal(0, tabs.SelectedIndex);
                Assert.Equal(0, loads);
                Post(f, "{\"type\":\"open\",\"url\":\"https://compass.jinritemai.com/screen/live\",\"why\":\"大屏\",\"focus\":\"true\"}");
                Assert.Equal(1, tabs.SelectedIndex);
                Assert.True(Pump(() => loads == 1), "not reloaded");
                Assert.Equal(2, tabs.TabPages.Count);
            }
            finally { f.Close(); }
        }

        /// <summary>
        /// Checks that live-screen clicks through the console only while no screen tab is open, and
        /// that only allowed rap actions are passed on to the console page.
        /// </summary>
        [Fact]
        public void LiveScreenAndRap_OnlyWhatTheyMayDo()
        {
            var f = Start();
            try
            {
                var console = Get<WebView2>(f, "browser");
                Post(f, "{\"type\":\"live-screen\"}");
                // The script run in the console looks for the element whose text is 直播大屏.
                Assert.Contains(console.Scripts, s => s.Contains("txt(e)!=='直播大屏'"));
                Post(f, "{\"type\":\"rap\",\"action\":\"skuProbe\",\"id\":\"3712\"}");
                // An allowed action goes to the page verbatim, guarded so that a page without
                // __rapDispatch does nothing.
                Assert.Contains("window.__rapDispatch && window.__rapDispatch({\"type\":\"rap\",\"action\":\"skuProbe\",\"id\":\"3712\"})", console.Scripts);
                int n = console.Scripts.Count;
                // deleteAll is refused and logged. It adds no script, and neither does the second
                // live-screen, which the count n checks at the end.
                Post(f, "{\"type\":\"rap\",\"action\":\"deleteAll\"}");
                Assert.Contains("rap 动作已拒绝：deleteAll", Log("la_log.txt", "rap 动作已拒绝"));
                Post(f, "{\"type\":\"open\",\"url\":\"https://compass.jinritemai.com/screen\",\"why\":\"大屏\"}");
                // Waiting until the new tab has a source makes it count as an open screen for the
                // next live-screen.
                Assert.True(Pump(() => Source((WebView2)Get<EdgeTabs>(f, "tabs").TabPages[1].Controls[0]) != null));
                Post(f, "{\"type\":\"live-screen\"}");
                Assert.Contains("直播大屏已打开，不再点", Log("la_log.txt", "直播大屏已打开"));
                Assert.Equal(n, console.Scripts.Count);
            }
            finally { f.Close(); }
        }

        /// <summary>
        /// Plays the console page's own messages into the form with PostFromPage: login, a change
        /// of account, SKU read-backs and logout. NewTab is allowed only while logged in.
        /// </summary>
        [Fact]
        public void ConsolePage_LoginStateAndSkuInfo()
        {
            var f = Start();
            try
            {
                var console = Get<WebView2>(f, "browser");
                var tabs = Get<EdgeTabs>(f, "tabs");
                var stInfo = Get<ToolStripStatusLabel>(f, "stInfo");
                // The console was given a script that reports its login state back to the form.
                Assert.Contains(console.Scripts, s => s.Contains("chrome.webview.postMessage(JSON.stringify({type:'login-state'"));
                console.PostFromPage("{\"type\":\"login-state\",\"logged\":true,\"url\":\"" + HOME + "\",\"acct\":\"a1\"}");
                Assert.NotNull(Reply(f, "onHostMessage({type:'login-state',logged:true})"));
                Assert.NotNull(Reply(f, "\"acct\":\"a1\""));   // the page's own message still reaches the panel
                Assert.Equal("已登录百应账号，新标签页功能已开启", stInfo.Text);
                Call(f, "NewTab", new object[] { null });
                Assert.Equal(2, tabs.TabPages.Count);

                int loads = 0;
                console.NavigationCompleted += (s, e) => loads++;
                // A login-state naming another account reloads the console, which ends on HOME.
                console.PostFromPage("{\"type\":\"login-state\",\"logged\":true,\"url\":\"" + HOME + "\",\"acct\":\"b2\"}");
                Assert.True(Pump(() => loads > 0), "console not reloaded");
                Assert.Equal(HOME, Source(console));

                // A read-back logs the name, price and stock; a failed one logs its msg.
                console.PostFromPage("{\"type\":\"sku-info\",\"pid\":\"3712\",\"name\":\"加厚保温杯\",\"price\":\"39.9\",\"ok\":true,\"stock\":\"8\"}");
                Assert.Contains("商品已读回：加厚保温杯（¥39.9） 库存 8", Log("actions.log", "商品已读回"));
                console.PostFromPage("{\"type\":\"sku-info\",\"pid\":\"3713\",\"ok\":false,\"msg\":\"页面没有商品\"}");
                Assert.Contains("sku-info 未取到：页面没有商品", Log("la_log.txt", "sku-info 未取到"));

                console.PostFromPage("{\"type\":\"login-state\",\"logged\":false,\"url\":\"https://buyin.jinritemai.com/login\",\"acct\":\"\"}");
                Assert.NotNull(Reply(f, "onHostMessage({type:'login-state',logged:false})", 3));
                // Once logged out, NewTab is refused: the tab opened earlier stays the only extra
                // one, and the status asks for a login first.
                Call(f, "NewTab", new object[] { null });
                Assert.Equal(2, tabs.TabPages.Count);
                Assert.StartsWith("请先在第一个标签页登录", stInfo.Text);
            }
            finally { f.Close(); }
        }

        /// <summary>
        /// Checks the answers the form gives in free mode. Script and AI requests fail, the queue
        /// is empty and licence reports 免费版. Logout answers with a licence state and keeps the
        /// window open.
        /// </summary>
        [Fact]
        public void LicenceMessages_FreeModeAnswers()
        {
            var f = Start();
            try
            {
                Post(f, "{\"type\":\"script-active\"}");
                Assert.NotNull(Reply(f, "{\"type\":\"script-active\",\"data\":{\"ok\":false,\"msg\":\"未登录\",\"active\":null}}"));
                Post(f, "{\"type\":\"script-list\"}");
                Assert.NotNull(Reply(f, "{\"type\":\"script-list\",\"data\":{\"ok\":false,\"list\":[]}}"));
                Post(f, "{\"type\":\"ai-reply\",\"prompt\":\"你好\",\"id\":\"q1\"}");
                var ai = Reply(f, "\"type\":\"ai-reply\"");
                Assert.Contains("\"ok\":false", ai);
                Assert.Contains("\"id\":\"q1\"", ai);
                Post(f, "{\"type\":\"queue-count\"}");
                Assert.NotNull(Reply(f, "{\"type\":\"queue-count\",\"count\":0}"));

                var panel = Get<WebView2>(f, "panel");
                // n is counted before each post, so each Reply takes the new licence answer rather
                // than the one sent at startup.
                int n = panel.Scripts.Count;
                Post(f, "{\"type\":\"license\"}");
                Assert.Contains("\"level_name\":\"免费版\"", Reply(f, "\"type\":\"license\"", n));
                n = panel.Scripts.Count;
                Post(f, "{\"type\":\"logout\"}");
                Assert.NotNull(Reply(f, "\"type\":\"license\"", n));
                Assert.Contains("授权：已退出登录", Log("actions.log", "已退出登录"));
                // The wait gives any login window the chance to appear before the form is checked
                // as still shown.
                Pump(() => false, 300);
                Assert.True(f.Visible && !f.IsDisposed, "free mode asks for no login");
                Assert.Equal("dralato · 未登录", f.Text);
            }
            finally { f.Close(); }
        }

        /// <summary>
        /// Quotes a path for hand-built JSON. Backslashes are doubled before quotes are escaped; in
        /// the other order, the backslash added for each quote would be doubled too.
        /// </summary>
        static string Json(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
    }
}
