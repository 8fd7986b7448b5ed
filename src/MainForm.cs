/*
 * Runs a borderless WinForms browser window: content tabs sit on the left, and a side panel page
 * on the right talks to the host by JSON text messages. Panel messages reach OnPanelMessage, which
 * passes each type that IsPanelPageType accepts to its handler. Handlers include reading video
 * details from a share page in a hidden WebView2, downloading an mp4 on a pool thread,
 * transcribing with an external Python worker, saving favorites and hotkeys, and calling a
 * chat-completions endpoint. Results go back to the panel through CallPanel, usually tagged by
 * TagSource, and CallPanel drops them until panelReady is set after the panel's first navigation.
 * Favorites, hotkeys and product hotkeys live in shared lists that are loaded from and saved to
 * text files under dataDir. JSON is read and written by hand with JsonStr and JsonQuote instead of
 * a full parser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LiveAssistant
{
    public partial class MainForm : Form
    {
        // ---------- 原生直播工具箱（CDP）----------
        // WebView2 订阅 Network.responseReceived，把 requestId 交给回调读取正文。
        private void EnableCdpForDy(WebView2 wv, Action<string> onBody, Action<string> onCover = null)
        {
            // The caller runs this from CoreWebView2InitializationCompleted. If the core is still
            // null, nothing is attached and the caller gets no body callbacks.
            var core = wv.CoreWebView2;
            if (core == null) { LogDiag("工具箱：CDP 挂载失败（core 为空）"); return; }
            var recv = core.GetDevToolsProtocolEventReceiver("Network.responseReceived");
            try
            {
                // Network.responseReceived events only arrive after the Network domain is enabled.
                // The call is not awaited, and its completion status is only logged.
                var t = core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
                t.ContinueWith(x => LogDiag("工具箱：CDP enable " + x.Status));
            }
            catch (Exception e) { LogDiag("工具箱：CDP enable 异常 " + e.Message); return; }
            // Runs once for every response the view receives, whatever its type, so the callbacks
            // must cope with many calls per page load.
            recv.DevToolsProtocolEventReceived += (s, e) =>
            {
                try
                {
                    var json = e.ParameterObjectAsJson ?? "";
                    // JsonStr takes the first string value under a "url" key anywhere in the event
                    // payload. A payload with no such key gives an empty string.
                    var u = JsonStr(json, "url") ?? "";
                    var rid = JsonStr(json, "requestId") ?? "";
                    // 任意 HTML/JSON 正文都尝试识别（抖音 mimeType 常为 text/html）
                    var bareRid = rid.StartsWith("Network-") ? rid.Substring(8) : rid;
                    // Every response is offered to onBody, with a "Network-" prefix removed from
                    // the request id, for example "Network-184" becomes "184". Filtering is left
                    // to the callback.
                    onBody?.Invoke(bareRid);
                    // 只采 mp4
                    if (u.IndexOf(".mp4", StringComparison.OrdinalIgnoreCase) < 0) return;
                    // Only reached when the url contains ".mp4" in any letter case.
                    LogDiag("工具箱：CDP responseReceived mp4 rid=" + bareRid + " " + u);
                    // An empty request id stops the cover callback, although onBody has already
                    // been called with the empty id.
                    if (rid.Length == 0) return;
                    // 抖音 requestId 形如 Network-184。把它传给正文读取回调
                    onCover?.Invoke(bareRid);
                }
                catch (Exception ex) { LogDiag("工具箱：CDP 回调异常 " + ex.Message); }
            };
        }

        /// <summary>
        /// Handles the panel's "dyget" message. A null url becomes empty, and a rejected url is
        /// only logged, so the panel gets no reply in that case.
        /// </summary>
        private void DyGetFromCmd(string rest)
        {
            var url = (rest ?? "").Trim();
            if (!IsHttpUrl(url)) { LogDiag("dyget 已拒绝（只允许 http/https）：" + url); return; }
            LogDiag("dyget 开始：" + url);
            DyHarvest(url);
        }

        // 在 PATH 和常见安装目录里找可执行文件
        private static string FindTool(string exe)
        {
            // The PATH entries are tried in order, and the first one that holds the file wins.
            try
            {
                var pathVar = Environment.GetEnvironmentVariable("PATH") ?? "";
                // Entries are split on ';' only, which is the Windows PATH separator.
                foreach (var dir in pathVar.Split(new[] { ';' }))
                {
                    if (string.IsNullOrWhiteSpace(dir)) continue;
                    // Each entry has its own try, so one entry that makes Path.Combine throw does
                    // not end the search of the others.
                    try
                    {
                        var p = Path.Combine(dir.Trim(), exe);
                        if (File.Exists(p)) return p;
                    }
                    catch { }
                }
            }
            catch { }
            // These are fallback locations for python.exe, used only when it is not on PATH. They
            // are checked in the listed order.
            var extra = new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python312\python.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python311\python.exe"),
                @"C:\Python312\python.exe", @"C:\Python311\python.exe"
            };
            // The fallback list only applies when the requested name is exactly "python.exe". For
            // any other tool, such as ffmpeg.exe, a miss on PATH ends the search.
            foreach (var p in extra) { try { if (exe == "python.exe" && File.Exists(p)) return p; } catch { } }
            // An empty string means not found, and callers test Length == 0.
            return "";
        }

        // 视频「转文字」：本机 Python + FFmpeg 跑 asr_worker.py
        private void DyAsr(string media, string name, string asrSize)
        {
            // Any exception while preparing or starting the process is caught below and sent to
            // the panel as an asr-fail message carrying the exception text.
            try
            {
                // Each missing prerequisite (Python, ffmpeg, the worker script, the media file)
                // sends its own asr-fail message and returns before any process starts.
                var py = FindTool("python.exe");
                if (py.Length == 0)
                {
                    CallPanel("onHostMessage(" + TagSource("{\"type\":\"asr-fail\",\"msg\":\"没找到 Python，转文字需要本机 Python 3.10+\"}", "tab0") + ")");
                    return;
                }
                var ff = FindTool("ffmpeg.exe");
                if (ff.Length == 0)
                {
                    CallPanel("onHostMessage(" + TagSource("{\"type\":\"asr-fail\",\"msg\":\"没找到 ffmpeg，转文字需要它解码音频\"}", "tab0") + ")");
                    return;
                }
                // The worker script is found relative to the executable's folder, not dataDir.
                var worker = Path.Combine(Application.StartupPath, "asr", "asr_worker.py");
                if (!File.Exists(worker))
                {
                    CallPanel("onHostMessage(" + TagSource("{\"type\":\"asr-fail\",\"msg\":\"缺少 asr\\asr_worker.py\"}", "tab0") + ")");
                    return;
                }
                if (!File.Exists(media))
                {
                    CallPanel("onHostMessage(" + TagSource("{\"type\":\"asr-fail\",\"msg\":\"找不到视频文件\"}", "tab0") + ")");
                    return;
                }
                // The models folder is created ahead of time, and a failure here is ignored,
                // leaving the worker to deal with it.
                var modelDir = Path.Combine(dataDir, "asr", "models");
                try { Directory.CreateDirectory(modelDir); } catch { }
                var size = string.IsNullOrEmpty(asrSize) ? "small" : asrSize;
                // The size goes on the command line without quotes, so anything except letters,
                // digits, '.', '_' and '-' falls back to "small". For example, "large v3" contains
                // a space and becomes "small".
                if (!Regex.IsMatch(size, @"^[A-Za-z0-9._-]+$")) size = "small";
                // Arguments go in this order: script, media path, model folder, size, the literal
                // "cpu", and the ffmpeg path. Paths are quoted, and -u keeps Python's stdout
                // unbuffered so lines arrive as they are printed.
                var psi = new ProcessStartInfo(py, "-u \"" + worker + "\" \"" + media + "\" \"" + modelDir + "\" " + size + " cpu \"" + ff + "\"") {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                // These two variables make the child's stdio UTF-8, which matches the UTF-8
                // decoding set on the redirected streams above.
                psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                psi.EnvironmentVariables["PYTHONUTF8"] = "1";
                // Sets the hub download endpoint only in the child's environment. The host's own
                // environment is unchanged.
                psi.EnvironmentVariables["HF_ENDPOINT"] = "https://hf-mirror.com";
                var proc = new Process { StartInfo = psi };
                // Collects all stdout lines. The output handler writes to it on a reader thread,
                // and it is only read after the process has exited.
                var sb = new StringBuilder();
                proc.OutputDataReceived += (s, ev) => {
                    if (ev.Data == null) return;
                    sb.AppendLine(ev.Data);
                };
                // Stderr is only written to the diagnostic log and never parsed for results.
                proc.ErrorDataReceived += (s, ev) => {
                    if (ev.Data == null) return;
                    LogDiag("asr-err: " + ev.Data);
                };
                // Without this, the Exited event below would never fire.
                proc.EnableRaisingEvents = true;
                proc.Exited += (s, ev) => {
                    proc.WaitForExit();   // Exited can come before the last stdout lines are read
                    // Parsing and the panel call happen in this delegate, which is sent to the UI
                    // thread when the event arrives on another thread.
                    Action done = () => {
                        try
                        {
                            // Every non-empty stdout line is tried as a JSON object. Progress text
                            // or other lines that fail to parse are skipped by the inner catch.
                            var lines = sb.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            string okMsg = null, failMsg = null;
                            // The loop keeps the last asr-ok line and the last asr-fail line. If
                            // both were printed, asr-ok wins at the check below.
                            foreach (var ln in lines)
                            {
                                var t = ln.Trim();
                                if (t.Length == 0) continue;
                                try
                                {
                                    var j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(t);
                                    if (j != null && j.ContainsKey("type"))
                                    {
                                        var ty = j["type"] + "";
                                        if (ty == "asr-ok") okMsg = t;
                                        if (ty == "asr-fail") failMsg = t;
                                    }
                                }
                                catch { }
                            }
                            // The worker's own line is forwarded unchanged except for the added
                            // src tag. If the worker printed neither type, a generic failure is
                            // sent.
                            if (okMsg != null) CallPanel("onHostMessage(" + TagSource(okMsg, "tab0") + ")");
                            else CallPanel("onHostMessage(" + TagSource(failMsg ?? "{\"type\":\"asr-fail\",\"msg\":\"转文字失败\"}", "tab0") + ")");
                        }
                        catch (Exception ex) { LogDiag("asr 回调异常 " + ex.Message); }
                        // The process is disposed only after its output has been handled, inside
                        // the same delegate.
                        proc.Dispose();
                    };
                    // Exited is raised on a pool thread, so BeginInvoke moves the panel work to
                    // the UI thread.
                    if (InvokeRequired) BeginInvoke(done); else done();
                };
                // Every handler is attached before Start. The asynchronous reads can only begin
                // after Start.
                proc.Start();
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // The method returns right after starting, and the result reaches the panel later
                // through the Exited handler.
                LogAction("开始转文字：" + name + "（模型 " + size + "）");
            }
            catch (Exception ex)
            {
                LogDiag("asr 异常 " + ex.Message);
                // Reporting the failure is wrapped again so that a second failure here cannot
                // escape the outer catch.
                try { CallPanel("onHostMessage(" + TagSource("{\"type\":\"asr-fail\",\"msg\":" + JsonQuote(ex.Message) + "}", "tab0") + ")"); } catch { }
            }
        }

        /// <summary>
        /// Loads a share url in an off-screen WebView2 and sends the panel exactly one dy-detail or
        /// dy-detail-fail message. Two routes race for the result: response bodies read over CDP
        /// and parsed by DyBuildDetailFast, and embedded page data read after navigation by
        /// DyUnwrapJs and DyBuildDetail. The first call to finish wins, and a 6-second guard
        /// reports failure if neither route finishes first.
        /// </summary>
        private void DyHarvest(string url)
        {
            // 屏幕外 WebView2，正文靠 CDP 读取
            var hidden = new WebView2 { Visible = true, Width = 1000, Height = 800, Location = new Point(-5000, -5000) };
            // NewProps points at dataDir, so the hidden view uses the same browser profile folder
            // as the panel.
            try { hidden.CreationProperties = NewProps(); } catch { }
            try { Controls.Add(hidden); } catch { }   // 进组件树，WebView2 才真正初始化
            // Set once by finish. Every later callback checks it and does nothing. The callbacks
            // that read it run on the UI thread.
            var done = false;
            // Both delegates are declared as null first so the lambdas below can refer to them.
            Action<bool, string> finish = null;
            Action<string> finish2 = null;
            var guard = new System.Windows.Forms.Timer { Interval = 6000 };
            // A one-element holder lets guardStop stop the timer and clear the reference from
            // inside the closures, so later calls do nothing.
            var guardBox = new System.Windows.Forms.Timer[1];
            Action guardStop = delegate {
                try { if (guardBox[0] != null) guardBox[0].Stop(); } catch { }
                guardBox[0] = null;
            };
            // finish can only run once. It stops the guard, disposes the hidden view, and sends
            // either the given JSON or a fixed failure message.
            finish = delegate(bool ok, string json) {
                if (done) return;
                done = true;
                guardStop();
                try { hidden.Dispose(); } catch { }
                if (ok) CallPanel("onHostMessage(" + TagSource(json, "tab0") + ")");
                else CallPanel("onHostMessage(" + TagSource("{\"type\":\"dy-detail-fail\",\"msg\":\"未能解析抖音分享页（或未登录）\"}", "tab0") + ")");
            };
            // If the guard fires first, failure is reported even when the page is still loading,
            // and the view is disposed.
            guard.Tick += delegate { guardStop(); finish(false, ""); };
            guardBox[0] = guard;
            guard.Start();
            // Runs on NavigationCompleted. The guard is stopped before anything else, so once
            // navigation has completed the 6-second limit no longer applies to the script call
            // below.
            finish2 = async delegate(string finalUrl) {
                guardStop();
                if (done) return;
                try
                {
                    // DyUnwrapJs returns a string, so ExecuteScriptAsync returns it as a JSON
                    // string literal, and Deserialize<string> removes that outer encoding.
                    var body = await hidden.CoreWebView2.ExecuteScriptAsync(DyUnwrapJs);
                    var inner = new JavaScriptSerializer().Deserialize<string>(body);
                    // "{}" is what the script returns when the page has no embedded data, and
                    // "null" is treated the same way.
                    if (string.IsNullOrWhiteSpace(inner) || inner == "null" || inner == "{}")
                    { finish(false, ""); return; }
                    var det = DyBuildDetail(inner);
                    // An empty result from DyBuildDetail counts as failure.
                    finish(det.Length > 0, det.Length > 0 ? det : "");
                }
                catch { finish(false, ""); }
            };
            // The CDP handler is attached here because it needs an initialized core, and
            // navigation starts only after that.
            hidden.CoreWebView2InitializationCompleted += delegate {
                // Called for every response. Each request id gets its own one-shot timer, so many
                // body reads can be pending at once.
                EnableCdpForDy(hidden, bodyRid => {
                    if (done) return;
                    if (string.IsNullOrEmpty(bodyRid)) return;
                    // Waiting 200 ms gives the body time to finish loading, because
                    // responseReceived arrives when the headers do.
                    var t = new System.Windows.Forms.Timer { Interval = 200 };
                    t.Tick += async delegate {
                        t.Stop();
                        if (done) return;
                        try
                        {
                            // The request id is quoted with JsonQuote because the parameters are
                            // built as raw JSON text.
                            var r = await hidden.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.getResponseBody",
                                "{\"requestId\":" + JsonQuote(bodyRid) + "}");
                            // The base64 flag is found by a plain text search of the result, not
                            // by parsing it.
                            var isB64 = r.IndexOf("\"base64Encoded\":true", StringComparison.Ordinal) >= 0;
                            string raw;
                            if (isB64)
                            {
                                var bi = r.IndexOf("\"body\":\"");
                                if (bi < 0) throw new Exception("no body");
                                // The base64 text runs up to the next quote, which cannot occur
                                // inside base64. Escaped line breaks are then removed before
                                // decoding as UTF-8.
                                var s = bi + 8; var e = r.IndexOf('"', s);
                                var b64 = r.Substring(s, e - s).Replace("\\n", "");
                                raw = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                            }
                            else
                            {
                                var bi = r.IndexOf("\"body\":");
                                if (bi < 0) throw new Exception("no body");
                                // Text bodies are unescaped by JsonStr, which stops at the first
                                // unescaped quote.
                                raw = JsonStr(r, "body") ?? "";
                            }
                            var detEarly = DyBuildDetailFast(raw);
                            // A body that already holds a play or download address ends the
                            // harvest at once, without waiting for navigation to complete.
                            if (detEarly.Length > 0) { guardStop(); finish(true, detEarly); return; }
                        }
                        catch (Exception ex)
                        {
                            // Bodies that cannot be fetched, such as those already evicted or of
                            // other types, are only logged, and the other routes keep going.
                            LogDiag("工具箱：getResponseBody 异常 " + ex.Message);
                        }
                    };
                    LogDiag("工具箱：首包命中，分片短轮询");
                    t.Start();
                });
                // Navigation starts only after initialization, so the CDP handler sees the first
                // responses.
                if (hidden.CoreWebView2 != null) hidden.CoreWebView2.Navigate(url);
            };
            try
            {
                // Starts initialization, which then raises CoreWebView2InitializationCompleted. A
                // failure is only logged, and the guard timer later reports it to the panel.
                var ensure = hidden.EnsureCoreWebView2Async(null);
                ensure.ContinueWith(t => { if (t.IsFaulted) LogDiag("工具箱：EnsureCoreWebView2Async 失败 " + (t.Exception == null ? "" : t.Exception.GetBaseException().Message)); else LogDiag("工具箱：EnsureCoreWebView2Async 完成"); });
            }
            catch (Exception ex) { LogDiag("工具箱：EnsureCoreWebView2Async 抛错 " + ex.Message); }
            // Fires when navigation ends, whether it succeeded or not, and hands over to the
            // embedded-data route.
            hidden.NavigationCompleted += (s, e) => {
                LogDiag("工具箱：NavigationCompleted " + hidden.CoreWebView2.Source);
                finish2(hidden.CoreWebView2.Source);
            };
        }

        // Network.getResponseBody 的正文里有 aweme_detail（play/download/cover/desc…）为键名
        private static string DyBuildDetailFast(string body)
        {
            try
            {
                // An empty body gives "", which the caller treats as no result.
                if (string.IsNullOrEmpty(body)) return "";
                const string startKw = "\"aweme_detail\"";
                // When "aweme_detail" occurs past the first character, the search starts there, so
                // earlier keys with the same names are skipped.
                var ki = body.IndexOf(startKw, StringComparison.Ordinal);
                // 有 aweme_detail 时从它开始搜；否则整段字符串里搜 play_addr
                var scope = ki > 0 ? body.Substring(ki) : body;
                var play = DyRx(scope, @"""play_addr""\s*:\s*\{.*?""url_list""\s*:\s*\[\s*""([^""]+)""");
                var dl = DyRx(scope, @"""download_addr""\s*:\s*\{.*?""url_list""\s*:\s*\[\s*""([^""]+)""");
                var cover = DyRx(scope, @"""cover""\s*:\s*\{.*?""url_list""\s*:\s*\[\s*""([^""]+)""");
                // At least one of the play or download addresses must be found. The other fields
                // are optional.
                if (play.Length == 0 && dl.Length == 0) return "";
                // The capture accepts escaped quotes, so desc and nickname keep their full text
                // until DyUnescape runs.
                var desc = DyUnescape(DyRx(scope, @"""desc""\s*:\s*""((?:[^""\\]|\\.)*)"""));
                var author = DyUnescape(DyRx(scope, @"""nickname""\s*:\s*""((?:[^""\\]|\\.)*)"""));
                // Each numeric field is the first match after the start of the search, and a
                // missing one becomes "0" in the output.
                var aid = DyRx(scope, @"""aweme_id""\s*:\s*""(\d+)""");
                var dur = DyRx(scope, @"""duration""\s*:\s*(\d+)");
                var w = DyRx(scope, @"""width""\s*:\s*(\d+)");
                var h = DyRx(scope, @"""height""\s*:\s*(\d+)");
                // Strings go through JsonQuote, and numbers are appended as raw digits. This gives
                // the same shape that DyBuildDetail returns.
                var sbj = new StringBuilder();
                sbj.Append("{\"type\":\"dy-detail\",\"data\":{");
                sbj.Append("\"id\":").Append(JsonQuote(aid));
                sbj.Append(",\"play\":").Append(JsonQuote(DyUrlUnesc(play).Replace("http://", "https://")));
                sbj.Append(",\"dl\":").Append(JsonQuote(DyUrlUnesc(dl).Replace("http://", "https://")));
                sbj.Append(",\"cover\":").Append(JsonQuote(DyUrlUnesc(cover).Replace("http://", "https://")));
                sbj.Append(",\"desc\":").Append(JsonQuote(desc));
                sbj.Append(",\"author\":").Append(JsonQuote(author));
                sbj.Append(",\"dur\":").Append(dur.Length > 0 ? dur : "0");
                sbj.Append(",\"w\":").Append(w.Length > 0 ? w : "0");
                sbj.Append(",\"h\":").Append(h.Length > 0 ? h : "0");
                sbj.Append("}}");
                return sbj.ToString();
            }
            catch { return ""; }
        }

        private static string DyRx(string s, string pattern)
        {
            try
            {
                // Singleline lets '.' match line breaks, so a pattern can span lines of a
                // pretty-printed body. Group 1 of the first match is returned, and a failed match
                // or regex error gives "".
                var m = Regex.Match(s, pattern, RegexOptions.Singleline);
                return m.Success ? m.Groups[1].Value : "";
            }
            catch { return ""; }
        }
        // url_list 里 \u0026 → &，\/ → /
        private static string DyUrlUnesc(string u)
        {
            if (string.IsNullOrEmpty(u)) return "";
            try
            {
                var dec = Regex.Replace(u, @"\\u([0-9a-fA-F]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                return dec.Replace("\\/", "/");
            }
            catch { return u; }
        }
        /// <summary>
        /// The replacements run one after another, each on the previous result. An escaped newline
        /// becomes a space.
        /// </summary>
        private static string DyUnescape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\/", "/").Replace("\\\"", "\"").Replace("\\n", " ").Replace("\\\\", "\\");
        }
        private static string DyBuildDetail(string json)
        {
            // 递归找出嵌套结构里第一个同时含 play_addr/playAddr + desc/aweme_id 的对象
            try
            {
                // Page data can exceed JavaScriptSerializer's default length limit, so the limit
                // is lifted.
                var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // JavaScriptSerializer returns objects as Dictionary<string, object> and arrays as
                // object[], which are the only shapes DyFindPlay looks into.
                var obj = js.DeserializeObject(json);
                var det = DyFindPlay(obj, 0);
                if (det == null) return "";
                // The play and download addresses are looked for under "video" first and then on
                // the matched object itself.
                Dictionary<string, object> video = det.ContainsKey("video") ? det["video"] as Dictionary<string, object> : null;
                string play = DyUrlOf(video, "play_addr");
                string dl = DyUrlOf(video, "download_addr");
                if (play.Length == 0) play = DyUrlOf(det, "play_addr");
                if (dl.Length == 0) dl = DyUrlOf(det, "download_addr");
                if (play.Length == 0 && dl.Length == 0) return "";
                var cover = DyUrlOf(det, "cover");
                var desc = DyGetStr(det, "desc");
                // Both snake_case and camelCase id keys are accepted.
                var avid = DyGetStr(det, "aweme_id"); if (avid.Length == 0) avid = DyGetStr(det, "awemeId");
                double duration = 0;
                if (video != null)
                {
                    // The duration stays 0 when it is missing or cannot be parsed.
                    try { object d; if (video.TryGetValue("duration", out d) && d != null) double.TryParse(Convert.ToString(d), out duration); } catch { }
                    if (cover.Length == 0) cover = DyUrlOf(video, "cover");
                }
                string author = "";
                var auth = det.ContainsKey("author") ? det["author"] as Dictionary<string, object> : null;
                if (auth != null) author = DyGetStr(auth, "nickname");
                int w = 0, h = 0;
                if (video != null)
                {
                    object ww, hh;
                    if (video.TryGetValue("width", out ww)) int.TryParse(Convert.ToString(ww), out w);
                    if (video.TryGetValue("height", out hh)) int.TryParse(Convert.ToString(hh), out h);
                }
                // http 改 https
                var play2 = play.Replace("http://", "https://");
                var dl2 = dl.Replace("http://", "https://");
                var cover2 = cover.Replace("http://", "https://");
                // The duration is written with no decimals, so 15432.6 becomes 15433. Width and
                // height are 0 when missing.
                return "{\"type\":\"dy-detail\",\"data\":{\"id\":" + JsonQuote(avid) + ",\"play\":" + JsonQuote(play2) + ",\"dl\":" + JsonQuote(dl2) + ",\"cover\":" + JsonQuote(cover2) + ",\"desc\":" + JsonQuote(desc) + ",\"author\":" + JsonQuote(author) + ",\"dur\":" + duration.ToString("0") + ",\"w\":" + w + ",\"h\":" + h + "}}";
            }
            catch { return ""; }
        }

        // 递归找含播放地址的对象
        private static Dictionary<string, object> DyFindPlay(object o, int depth)
        {
            // Stops below depth 9, so at most ten levels of nesting are searched, and null gives
            // no match.
            if (o == null || depth > 9) return null;
            var d = o as Dictionary<string, object>;
            if (d != null)
            {
                // An object matches if it has a play address key and also a description, id or
                // video key. The search is depth-first and returns the first match.
                if ((d.ContainsKey("play_addr") || d.ContainsKey("playAddr") || d.ContainsKey("play_addr_h264")) &&
                    (d.ContainsKey("desc") || d.ContainsKey("aweme_id") || d.ContainsKey("video"))) return d;
                // The object's own keys are checked before its children are searched.
                foreach (var kv in d)
                {
                    var r = DyFindPlay(kv.Value, depth + 1);
                    if (r != null) return r;
                }
                return null;
            }
            // Any value that is neither a dictionary nor an array, such as a string or number,
            // ends that branch.
            var arr = o as object[];
            if (arr != null)
            {
                foreach (var x in arr) { var r = DyFindPlay(x, depth + 1); if (r != null) return r; }
            }
            return null;
        }

        /// <summary>
        /// Returns the first entry of d[key].url_list, or of urlList. A missing key, a value that
        /// is not an object, or an empty list gives "".
        /// </summary>
        private static string DyUrlOf(Dictionary<string, object> d, string key)
        {
            if (d == null) return "";
            object addr; if (!d.TryGetValue(key, out addr)) return "";
            var m = addr as Dictionary<string, object>;
            if (m == null) return "";
            object list;
            if (m.TryGetValue("url_list", out list) || m.TryGetValue("urlList", out list))
            {
                var arr = list as object[];
                if (arr != null && arr.Length > 0) return Convert.ToString(arr[0]) ?? "";
            }
            return "";
        }
        /// <summary>
        /// A missing key or a null value gives "". Other values are turned into their string form.
        /// </summary>
        private static string DyGetStr(Dictionary<string, object> d, string key)
        {
            if (d == null) return "";
            object v; if (!d.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v) ?? "";
        }

        // 抖音视频下载：后台线程直接拉 mp4，不经过页面
        private void DoDyDownload(string url, string name, string dir)
        {
            // An empty or whitespace-only folder falls back to a subfolder of the executable's
            // folder.
            if (string.IsNullOrEmpty(dir) || dir.Trim().Length == 0)
                dir = Path.Combine(Application.StartupPath, "下载", UpdateStagingDirName);
            try { Directory.CreateDirectory(dir); } catch { }
            var safe = (name ?? "").Trim();
            // Each character that is invalid in a file name becomes '_', and the name is then cut
            // to 60 characters.
            foreach (var b in Path.GetInvalidFileNameChars()) safe = safe.Replace(b, '_');
            if (safe.Length > 60) safe = safe.Substring(0, 60);
            // An empty name gets a name made from the local time, so the file always has a name.
            if (safe.Length == 0) safe = "douyin_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // FileMode.Create below overwrites any existing file with the same name.
            var file = Path.Combine(dir, safe + ".mp4");
            LogAction("工具箱：开始下载 " + safe + ".mp4");
            // The download blocks, so it runs on a pool thread. CallPanel moves the reply to the
            // UI thread.
            ThreadPool.QueueUserWorkItem(_ => {
                try
                {
                    // The reply starts as a failure, and only a full copy sets ok to true.
                    var done = new Dictionary<string, object>{{"type","dy-download-done"},{"ok",false},{"file",file},{"msg",""}};
                    try
                    {
                        // OR-ing in TLS 1.2 keeps the protocols already enabled. AiChatByok
                        // instead assigns the setting, which is process-wide, so it replaces them.
                        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                        var req = (HttpWebRequest)WebRequest.Create(url);
                        req.Method = "GET";
                        using (var resp = req.GetResponse())
                        using (var src = resp.GetResponseStream())
                        using (var dst = new FileStream(file, FileMode.Create))
                            src.CopyTo(dst);
                        done["ok"] = true;
                        done["msg"] = "";
                    }
                    catch (Exception ex) { done["msg"] = ex.Message; }
                    // The reply is serialized with JavaScriptSerializer, so the path and message
                    // are escaped properly.
                    CallPanel("onHostMessage(" + TagSource(new JavaScriptSerializer().Serialize(done), "tab0") + ")");
                }
                catch (Exception ex)
                {
                    // Only reached if building or sending the reply fails. This message has no
                    // "file" field.
                    CallPanel("onHostMessage(" + TagSource("{\"type\":\"dy-download-done\",\"ok\":false,\"msg\":" + JsonQuote(ex.Message) + "}", "tab0") + ")");
                }
            });
        }

        // ---------- 收藏（页面内星标 + 左栏按钮弹出列表，最新加入在最上） ----------
        private string FavPath { get { return Path.Combine(dataDir, "favorites.json"); } }
        /// <summary>
        /// Each line is "title|url", split at the first '|', so the url may itself contain '|'.
        /// </summary>
        private void LoadFavorites()
        {
            try
            {
                // The list is cleared first, so a missing or unreadable file leaves no favorites.
                favorites.Clear();
                if (!File.Exists(FavPath)) return;
                var txt = File.ReadAllText(FavPath, Encoding.UTF8);
                foreach (var line in txt.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var ln = line.Trim();
                    if (ln.Length < 3) continue;
                    var i = ln.IndexOf('|');
                    // Lines with no separator or an empty title are skipped.
                    if (i <= 0) continue;
                    favorites.Add(new[] { ln.Substring(0, i), ln.Substring(i + 1) });
                }
            }
            catch (Exception ex) { LogDiag("favorites load failed: " + ex.Message); }
        }
        private void SaveFavorites()
        {
            try
            {
                var sb = new StringBuilder();
                // Any '|' in the title becomes a space, so the first separator still ends the
                // title on reload. The whole file is rewritten each time.
                foreach (var f in favorites) sb.Append(f[0].Replace("|", " ")).Append('|').Append(f[1]).Append('\n');
                File.WriteAllText(FavPath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex) { LogDiag("favorites save failed: " + ex.Message); }
        }
        private string CurrentUrl()
        {
            try
            {
                var wv = ActiveView();
                if (wv != null && wv.CoreWebView2 != null) return wv.CoreWebView2.Source ?? "";
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Falls back to the tab caption and then to a fixed placeholder, so it never returns an
        /// empty title.
        /// </summary>
        private string CurrentTitle()
        {
            try
            {
                var wv = ActiveView();
                var t = wv != null ? wv.CoreWebView2.DocumentTitle : "";
                if (string.IsNullOrWhiteSpace(t) && tabs != null && tabs.SelectedTab != null) t = tabs.SelectedTab.Text;
                return string.IsNullOrWhiteSpace(t) ? "未命名页面" : t.Trim();
            }
            catch { return "未命名页面"; }
        }
        /// <summary>
        /// Compares whole urls ignoring case, returns the first matching index, and returns -1 for
        /// an empty url or no match.
        /// </summary>
        private int FavIndex(string url)
        {
            if (string.IsNullOrEmpty(url)) return -1;
            for (int i = 0; i < favorites.Count; i++) if (string.Equals(favorites[i][1], url, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
        private void UpdateStarState()
        {
            if (btnStar == null) return;
            var cur = CurrentUrl();
            bool fav = FavIndex(cur) >= 0;
            // Two glyphs and colours show whether the current url is a favorite.
            btnStar.Glyph = fav ? "\uE735" : "\uE734";
            btnStar.GlyphColor = fav ? Chrome.Gold : Chrome.Ink2;
            btnStar.TipText = fav ? "已收藏（点一下取消）" : "收藏这个页面（右键打开收藏夹）";
            btnStar.Invalidate();
        }
        /// <summary>
        /// Toggles on the exact current url. New entries are added at the end of the list, and the
        /// menu lists them in reverse.
        /// </summary>
        private void ToggleFavorite()
        {
            var url = CurrentUrl();
            if (string.IsNullOrWhiteSpace(url)) { SetStatus("当前页面还没打开，收藏不了"); return; }
            var idx = FavIndex(url);
            if (idx >= 0)
            {
                var n = favorites[idx][0];
                favorites.RemoveAt(idx);
                SaveFavorites(); UpdateStarState(); SetStatus("已取消收藏：" + n);
                LogAction("取消收藏：" + n);
            }
            else
            {
                var n = CurrentTitle();
                favorites.Add(new[] { n, url });
                SaveFavorites(); UpdateStarState(); SetStatus("已加入收藏：" + n);
                LogAction("收藏：" + n + " " + url);
            }
        }
        /// <summary>
        /// The menu is rebuilt from the list each time it is filled, newest entry first.
        /// </summary>
        private void FillFavMenu()
        {
            if (favMenu == null) return;
            favMenu.Items.Clear();
            if (favorites.Count == 0) { favMenu.Items.Add(new ToolStripMenuItem("（还没有收藏，打开页面后点左侧星标）") { Enabled = false }); return; }
            for (int i = favorites.Count - 1; i >= 0; i--)
            {
                var t = favorites[i][0]; var u = favorites[i][1];
                var item = new ToolStripMenuItem(t + "    " + ShortUrl(u));
                // u is declared inside the loop, so each item's handlers capture their own url.
                item.Click += (s, e) => OpenInNewTab(u);
                var del = new ToolStripMenuItem("删除这条");
                // The index is looked up again by url when clicked, because the list may have
                // changed since the menu was built.
                del.Click += (s, e) => { favorites.RemoveAt(FavIndex(u)); SaveFavorites(); UpdateStarState(); };
                item.DropDownItems.Add(del);
                favMenu.Items.Add(item);
            }
        }
        private static string ShortUrl(string u)
        {
            if (string.IsNullOrEmpty(u)) return "";
            // Host plus path is shown and the query is dropped. A url that fails to parse is
            // truncated to 40 characters with an ellipsis.
            try { var x = new Uri(u); return x.Host + (x.AbsolutePath == "/" ? "" : x.AbsolutePath); }
            catch { return u.Length > 40 ? u.Substring(0, 40) + "…" : u; }
        }

        private static string JsonQuote(string s)
        {
            // Null is written as an empty JSON string.
            if (s == null) return "\"\"";
            var b = new StringBuilder("\"");
            foreach (var c in s)
            {
                // Only backslash, quote, \n and \t are escaped. \r is dropped and other characters
                // pass through, so "a\"b" plus CRLF comes out as "a\"b\n" in quoted form.
                if (c == '\\') b.Append("\\\\");
                else if (c == '"') b.Append("\\\"");
                else if (c == '\n') b.Append("\\n");
                else if (c == '\r') { }
                else if (c == '\t') b.Append("\\t");
                else b.Append(c);
            }
            b.Append("\"");
            return b.ToString();
        }
        private static double JsonNum(string json, string key)
        {
            // JsonStr only matches quoted values, so the number has to arrive as a string.
            // "gmv":"12.5" gives 12.5, and an unquoted value gives 0.
            var v = JsonStr(json, key);
            if (string.IsNullOrEmpty(v)) return 0;
            double d;
            // InvariantCulture makes "12.5" parse the same under every locale.
            return double.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0;
        }
        private static int JsonInt(string json, string key)
        {
            // Like JsonNum, this needs a quoted value. "id":"7" gives 7, and an unquoted or
            // missing value gives 0.
            int v = 0; int.TryParse(JsonStr(json, key), out v); return v;
        }
        private static string JsonStr(string json, string key)
        {
            if (json == null) return null;
            // 先紧凑格式 ":" ，再带空格 ": "（有的序列化器会加空格）
            var needle = "\"" + key + "\":\"";
            // The key is matched as text anywhere in the document, nested objects included, and
            // the first occurrence wins.
            var i = json.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0)
            {
                needle = "\"" + key + "\": \"";
                i = json.IndexOf(needle, StringComparison.Ordinal);
                if (i < 0) return null;
            }
            i += needle.Length;
            var sb = new StringBuilder();
            while (i < json.Length)
            {
                var c = json[i];
                // \n, \t and \r are decoded. Any other escaped character is appended as it is, so
                // \" gives a quote and \/ gives a slash.
                if (c == '\\' && i + 1 < json.Length)
                {
                    var n = json[i + 1];
                    if (n == 'n') sb.Append('\n');
                    else if (n == 't') sb.Append('\t');
                    else if (n == 'r') sb.Append('\r');
                    else sb.Append(n);
                    i += 2; continue;
                }
                // An unescaped quote ends the value. If there is no closing quote, the rest of the
                // text is returned.
                if (c == '"') break;
                sb.Append(c); i++;
            }
            return sb.ToString();
        }

        private void LoadHotkeys()
        {
            hotkeys.Clear();
            // Default key names for slots 1 to 9. Note that slot 4 defaults to F9 and slot 9 to
            // F10.
            hotkeys[1] = "F1"; hotkeys[2] = "F2"; hotkeys[3] = "F3";
            hotkeys[4] = "F9"; hotkeys[5] = "F5"; hotkeys[6] = "F6";
            hotkeys[7] = "F7"; hotkeys[8] = "F8"; hotkeys[9] = "F10";
            try
            {
                // Each line is "slot=key". Any integer slot is accepted and overrides the default,
                // and unreadable files are ignored.
                var f = Path.Combine(dataDir, "hotkeys.txt");
                if (File.Exists(f))
                    foreach (var line in File.ReadAllLines(f, Encoding.UTF8))
                    {
                        var i = line.IndexOf('=');
                        if (i <= 0) continue;
                        int k;
                        // The key text is trimmed, but the slot number is parsed as it stands.
                        if (int.TryParse(line.Substring(0, i), out k)) hotkeys[k] = line.Substring(i + 1).Trim();
                    }
            }
            catch { }
            // 商品快捷键单独一份文件（用 | 分隔 名字=关键词）
            try
            {
                var s = Path.Combine(dataDir, "hot_products.txt");
                // Product hotkeys are applied here so they are ready before registration in
                // OnHandleCreated.
                if (File.Exists(s)) ApplyProductPayload(File.ReadAllText(s, Encoding.UTF8));
            }
            catch { }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Hotkey registration needs the window handle, so it runs once the handle exists.
            RegisterAllHotkeys();
        }

        // 保存后立刻换掉全局热键注册，免得改了 F9 还触发老绑定
        private void SaveHotkeysFromJson(string json)
        {
            // The message is only applied if the text contains "map" as a key.
            if (json.IndexOf("\"map\"", StringComparison.Ordinal) < 0) return;
            for (int i = 1; i <= 9; i++)
            {
                // Each slot is read by its digit as a key, for example "3":"F4". Because JsonStr
                // matches anywhere, the first such key in the message wins. A missing or empty
                // value keeps the current key.
                var v = JsonStr(json, i.ToString());
                if (!string.IsNullOrEmpty(v)) hotkeys[i] = v;
            }
            try
            {
                var sb = new StringBuilder();
                // Every slot in the dictionary is written, including any extra slots loaded from
                // the file.
                foreach (var kv in hotkeys) sb.AppendLine(kv.Key + "=" + kv.Value);
                File.WriteAllText(Path.Combine(dataDir, "hotkeys.txt"), sb.ToString(), Encoding.UTF8);
            }
            catch { }
            RegisterAllHotkeys();
        }

        private void SaveProductHotkeys(string json)
        {
            // A missing payload clears the products and writes an empty file.
            var payload = JsonStr(json, "payload");
            ApplyProductPayload(payload);
            try { File.WriteAllText(Path.Combine(dataDir, "hot_products.txt"), payload ?? "", Encoding.UTF8); } catch { }
            RegisterAllHotkeys();
            LogAction("商品快捷键已更新：" + hotProducts.Count + " 个" + (hotProducts.Count == 0 ? "（已清空）" : ""));
        }

        // 商品快捷键映射：名字=关键词
        private void ApplyProductPayload(string payload)
        {
            // Example: "A=x|B=y=z| =q|A=w" gives A→x and B→"y=z". " =q" is skipped for its empty
            // name, and the second A is skipped as a duplicate.
            hotProducts.Clear(); hotProductMap.Clear();
            if (String.IsNullOrEmpty(payload)) return;
            var parts = payload.Split(new[] { '|' });
            foreach (var p in parts)
            {
                var t = p.Split(new[] { '=' }, 2);
                if (t.Length != 2) continue;
                var name = t[0].Trim(); var kw = t[1].Trim();
                if (name.Length == 0 || kw.Length == 0) continue;
                if (hotProductMap.ContainsKey(name)) continue; // 同名去重
                // At most 100 products are kept, and the list order fixes each product's hotkey
                // id.
                if (hotProducts.Count >= 100) break;
                hotProducts.Add(name);
                hotProductMap[name] = kw;
            }
        }

        // AI 回复：面板给的 prompt 走 BYOK 接口，结果回给面板
        private void DoAiReply(string json)
        {
            var prompt = JsonStr(json, "prompt");
            var reqId = JsonStr(json, "id");
            var baseUrl = JsonStr(json, "base");
            var model = JsonStr(json, "model");
            var key = JsonStr(json, "key");
            // Without a prompt the panel gets no reply at all.
            if (string.IsNullOrEmpty(prompt)) return;
            var maxTok = 60;
            // Accepts max values from 1 to 2000, and anything else keeps 60 tokens.
            try { var mts = JsonStr(json, "max"); int mt; if (int.TryParse(mts, out mt) && mt > 0 && mt <= 2000) maxTok = mt; } catch { }
            // The callback runs on a pool thread. CallPanel moves the reply to the UI thread.
            AiChatByok(baseUrl, model, key, prompt, maxTok, delegate(Dictionary<string, object> r) {
                object t = null;
                // Looks for text first, then content, then reasoning. AiChatByok puts "text" on
                // success, and failures carry none, so they become reply-speechtext-fail.
                if (r.ContainsKey("text")) t = r["text"]; else if (r.ContainsKey("content")) t = r["content"]; else if (r.ContainsKey("reasoning")) t = r["reasoning"];
                string text = t == null ? "" : (Convert.ToString(t) ?? "");
                var ok = t != null && text.Length > 0;
                var sb = new StringBuilder();
                sb.Append('{');
                sb.Append("\"type\":").Append(JsonQuote(ok ? "reply-speechtext-ok" : "reply-speechtext-fail")).Append(',');
                if (!string.IsNullOrEmpty(reqId)) sb.Append("\"id\":").Append(JsonQuote(reqId)).Append(',');
                if (ok) {
                    // The reply text is cut to 3000 characters.
                    sb.Append("\"raw\":").Append(JsonQuote(text.Length > 3000 ? text.Substring(0, 3000) : text)).Append(',');
                    sb.Append("\"src\":\"v4prose\",\"fixes\":[],\"rejected\":[],");
                } else {
                    sb.Append("\"code\":").Append(JsonQuote("empty")).Append(',');
                    sb.Append("\"msg\":\"外部模型没返回文本\",");
                }
                sb.Append("\"usedFb\":false");
                sb.Append('}');
                CallPanel("onHostMessage(" + TagSource(sb.ToString(), "tab0") + ")");
            });
        }

        // 自由文本 AI：后台线程里同步 HTTPS，只走 BYOK 接口；没有 API Key 就不可用
        private void AiChatByok(string baseUrl, string model, string key, string prompt, int maxTok, Action<Dictionary<string, object>> cb)
        {
            // 放到后台线程跑，免得阻塞 UI 线程
            Task.Run(() => {
                try
                {
                    // Missing settings are reported with code "http", and a missing key with code
                    // "fail".
                    if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(model) || string.IsNullOrEmpty(prompt))
                    { cb(AiFail("http", "base/model/prompt 不全")); return; }
                    if (key != null) key = key.Trim();
                    if (string.IsNullOrEmpty(key))
                    { cb(AiFail("fail", "未配置 BYOK API Key")); return; }
                    // Trailing slashes are removed before the path is added, so a base ending in
                    // "/v1/" becomes ".../v1/chat/completions".
                    var url = baseUrl.TrimEnd('/') + "/chat/completions";
                    // Sends one user message with temperature 0 and no streaming, and the prompt
                    // is escaped with JsonQuote.
                    var body = "{\"model\":\"" + model + "\",\"messages\":[{\"role\":\"user\",\"content\":" + JsonQuote(prompt) + "}],\"stream\":false,\"temperature\":0,\"max_tokens\":" + maxTok + "}";
                    // Assigns the process-wide protocol setting, which leaves TLS 1.2 as the only
                    // one enabled.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    // Each request waits at most 60 seconds, and a timeout is handled by the
                    // WebException handler below.
                    req.Timeout = 60000;
                    req.Headers.Set("Authorization", "Bearer " + key);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    req.ContentLength = bytes.Length;
                    using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                    string rbody;
                    using (var sr = new StreamReader(req.GetResponse().GetResponseStream(), Encoding.UTF8)) rbody = sr.ReadToEnd();
                    var j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(rbody);
                    object content = null;
                    try
                    {
                        // The reply is read from choices[0].message.content. Any other shape
                        // leaves content null.
                        var choices = j["choices"] as System.Collections.IList; if (choices != null && choices.Count > 0) {
                            var choice = (Dictionary<string, object>)choices[0];
                            var message = choice["message"] as Dictionary<string, object>;
                            if (message != null) message.TryGetValue("content", out content); }
                    }
                    catch { }
                    // A successful HTTP response with no content is reported as "empty".
                    if (content == null) { cb(AiFail("empty", "响应无 content")); return; }
                    cb(new Dictionary<string, object>{ { "ok", true }, { "text", content } });
                }
                catch (WebException wex)
                {
                    // Status codes are mapped: 401 and 403 become "401", 429 stays "429", 500 and
                    // above become "502", and anything else, including no response, is "http".
                    string code = "http"; string msg = wex.Message;
                    try
                    {
                        if (wex.Response != null)
                        {
                            var hr = (HttpWebResponse)wex.Response;
                            if (hr.StatusCode == HttpStatusCode.Unauthorized || hr.StatusCode == HttpStatusCode.Forbidden) code = "401";
                            if ((int)hr.StatusCode == 429) code = "429";
                            if ((int)hr.StatusCode >= 500) code = "502";
                            // The error body is read so that AiErrMsg can pull out a message.
                            using (var sr = new StreamReader(hr.GetResponseStream(), Encoding.UTF8)) msg = sr.ReadToEnd();
                        }
                    }
                    catch { }
                    cb(AiFail(code, AiErrMsg(msg)));
                }
                catch (Exception e) { cb(AiFail("http", e.Message)); }
            });
        }
        /// <summary>
        /// A null code becomes "fail" and a null message becomes empty.
        /// </summary>
        private static Dictionary<string, object> AiFail(string code, string msg)
        { return new Dictionary<string, object> { { "ok", false }, { "code", code ?? "fail" }, { "msg", msg ?? "" } }; }
        /// <summary>
        /// Returns error.message, or a top-level message, and otherwise the raw body cut to 240
        /// characters.
        /// </summary>
        private static string AiErrMsg(string body)
        {
            try { var j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                if (j != null) { object e; if (j.TryGetValue("error", out e) && e is Dictionary<string, object>) { object m; if (((Dictionary<string, object>)e).TryGetValue("message", out m) && m != null) return Convert.ToString(m); }
                    object m2; if (j.TryGetValue("message", out m2) && m2 != null) return Convert.ToString(m2); } } catch { }
            return string.IsNullOrEmpty(body) ? "" : (body.Length > 240 ? body.Substring(0, 240) : body);
        }

        // ---------- 壳：常量、字段、启动 ----------
        internal static bool DebugMode;   // --debug / LA_DEBUG=1：只有这时才开 DevTools
        /// <summary>
        /// The address loaded into the first tab, which is the console tab that cannot be closed.
        /// </summary>
        const string HOME = "https://buyin.jinritemai.com/dashboard/live/control";
        const string APP_VER = "3.74";
        /// <summary>
        /// A hotkey id is HK_BASE plus the slot, so slot 4 is 9004. CAP_H is the caption bar height
        /// in pixels, and MOD_NOREPEAT is the RegisterHotKey flag that suppresses auto-repeat.
        /// </summary>
        const int HK_BASE = 9000, HK_PROD_MAX = 96, MOD_NOREPEAT = 0x4000, CAP_H = 40;
        /// <summary>
        /// Size limits in bytes: 2 &lt;&lt; 20 is 2,097,152 (2 MiB) and 4 &lt;&lt; 20 is 4 MiB.
        /// </summary>
        const long LA_LOG_MAX = 2 << 20, ACTION_LOG_MAX = 2 << 20, BIN_LOG_MAX = 4 << 20;
        /// <summary>
        /// Also used by DoDyDownload as the subfolder for default downloads.
        /// </summary>
        const string UpdateStagingDirName = "update";
        /// <summary>
        /// The LA_RES_BASE environment variable overrides the default base address.
        /// </summary>
        static readonly string RES_BASE = Environment.GetEnvironmentVariable("LA_RES_BASE") ?? "https://www.res-update.example/download/res/";   // LA_RES_BASE 可改
        // 资产 manifest 验签公钥（私钥离线保存）
        const string RES_PUBKEY = "<RSAKeyValue><Modulus>tH+Luxk/eVaQfj9l0fxznEWY6wNG+BAEuDMkqp3dxnQq2YjUbRI0jBKm0BH9P9AEb0PurITr3zqgUkyhGzjgfppFYpBz0bEKJoUkTtSRlbH4D99aG6doo0iLDv/ru8zoGceY0OczEb28zpRMbM31jYAFKRD3Ey6T4IwJHwl167SiTpdbcdj5g95ZMUGg2mRFSn+R2wvhhuDtzalXMOveVXtsY/UgE1WvvwXvYsyWwjZxOuBucI6SwFFQAWRlj4DO3jMbwC/Kd76w+aCdmBxklRZtSXYasfmpG35Pd6qvRAVeH+EvPVIrdmNmyRdsUBzwIs/J5nPEOiXWV0DtZ+LNxw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        // 面板页可以发来的消息类型（白名单）
        static readonly HashSet<string> PanelPageTypes = new HashSet<string> {
            "alert", "reply-speechtext", "dyget", "dy-download", "asr", "hotkeys", "hot-products", "open", "live-screen", "rap",
            "script-active", "script-list", "script-use", "script-hit", "script-hit-round", "script-round",
            "lex-suggest", "lex-hit", "ai-reply", "pack", "queue-count", "license", "logout" };
        // 转给控制台页 window.__rapDispatch 的页面动作
        static readonly HashSet<string> RapActions = new HashSet<string> { "skuProbe" };

        /// <summary>
        /// Native hotkey registration. Presses arrive as window messages in WndProc.
        /// </summary>
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [DllImport("user32.dll", EntryPoint = "FlashWindowEx")] static extern bool WinFlashWindowEx(ref FLASHWINFO pwfi);
        [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr hWnd);
        /// <summary>
        /// Sequential layout lets the struct be passed to FlashWindowEx in native field order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout; }

        /// <summary>
        /// dataDir is appDir\UserData. It holds the favorites and hotkey files and serves as the
        /// WebView2 profile folder.
        /// </summary>
        readonly string appDir, dataDir;
        LicenseClient lic;
        readonly HashSet<string> skuBusy = new HashSet<string>();
        /// <summary>
        /// Maps a slot number to a key name, and WndProc sends that name to the panel.
        /// </summary>
        readonly Dictionary<int, string> hotkeys = new Dictionary<int, string>();
        readonly List<int> hkRegistered = new List<int>();
        /// <summary>
        /// The list gives product order and hotkey ids, and the map gives each product's keyword.
        /// ApplyProductPayload fills both together.
        /// </summary>
        readonly List<string> hotProducts = new List<string>();
        readonly Dictionary<string, string> hotProductMap = new Dictionary<string, string>();
        /// <summary>
        /// Each entry is a two-element array of title and url, in the order they were added.
        /// </summary>
        readonly List<string[]> favorites = new List<string[]>();
        ContextMenuStrip favMenu;
        NotifyIcon alertTray;
        readonly System.Collections.Concurrent.ConcurrentQueue<string> logQueue = new System.Collections.Concurrent.ConcurrentQueue<string>();
        readonly object logLock = new object(), logRotateLock = new object();
        System.Threading.Timer logFlushTimer;
        /// <summary>
        /// panelReady stays false until the panel's first navigation completes, and CallPanel
        /// checks it.
        /// </summary>
        bool loggedIn, cliOpenBypass, panelReady, zoomed, inUserMove;
        string lastAccountKey = "";
        int tabSeq;
        Point? dragFrom;
        Rectangle? restoreBounds;   // 最大化前的位置（null = 没最大化）
        Panel chromeHost, caption, addrBar, pageHost;
        Label lblBrand;
        Image brandImg;
        EdgeTabs tabs;
        CaptionButton btnMin, btnMax, btnClose;
        NavButton btnBack, btnFwd, btnReload, btnHome, btnGo, btnStar, btnPanel, btnTop;
        UrlField urlBox;
        StatusStrip statusBar;
        ToolStripStatusLabel stInfo;
        SplitContainer split;
        /// <summary>
        /// browser is the console tab's view, and TabNavigationChanged compares against it to
        /// detect login.
        /// </summary>
        WebView2 panel, browser;

        public MainForm()
        {
            appDir = AppDomain.CurrentDomain.BaseDirectory;
            dataDir = Path.Combine(appDir, "UserData");
            // The data folder must exist before the log, license client, favorites and WebView2
            // profile use it.
            try { Directory.CreateDirectory(dataDir); } catch { }
            // 退出时把缓冲里的日志刷盘（含自助更新的 Environment.Exit）
            AppDomain.CurrentDomain.ProcessExit += (s, e) => FlushLogs();
            // Runs before any UI is built, and it may end the process.
            TryApplySelfUpdate();
            Text = "dralato";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 800);
            MinimumSize = new Size(1000, 600);
            // The title callback may arrive off the UI thread, so it sets Text through BeginInvoke
            // when needed.
            lic = new LicenseClient(dataDir, LogDiag, LogAction, SendPanel, title => {
                if (InvokeRequired) BeginInvoke((Action)delegate { Text = title; }); else Text = title;
            });
            lic.OnScript = body => SendPanel("{\"type\":\"script-active\",\"data\":" + (PanelJson(body) ?? "null") + "}");
            lic.OnScriptList = body => SendPanel("{\"type\":\"script-list\",\"data\":" + (PanelJson(body) ?? "null") + "}");
            // Always posted with BeginInvoke, so the login dialog opens on the UI thread. Closing
            // it without OK closes the main window.
            lic.OnNeedLogin = why => BeginInvoke((Action)delegate {
                // 登录窗不确认就关掉 = 退出程序
                using (var gate = new LoginGateForm(lic, why))
                    if (gate.ShowDialog(this) != DialogResult.OK) Close();
            });
            // BuildUi must create panel, tabs and the other controls used by the lines below.
            BuildUi();
            FormClosed += (s, e) => { if (alertTray != null) alertTray.Dispose(); };
            LoadFavorites();
            LoadHotkeys();
            // CreationProperties only take effect if set before EnsureCoreWebView2Async is called.
            panel.CreationProperties = NewProps();
            panel.CoreWebView2InitializationCompleted += (s, e) => {
                if (!e.IsSuccess) { LogDiag("面板 WebView2 初始化失败"); return; }
                // DevTools stay off unless debug mode is on.
                panel.CoreWebView2.Settings.AreDevToolsEnabled = DebugMode;
                OnResActivated();
            };
            // Once the panel page has loaded, messages are let through and the current license and
            // login state are pushed to it.
            panel.NavigationCompleted += (s, e) => { panelReady = true; lic.PushStatus(); NotifyPanelLoginState(loggedIn); };
            panel.WebMessageReceived += (s, e) => OnPanelMessage(e.TryGetWebMessageAsString());
            // Initialization is asynchronous, and the page is loaded from the completion handler
            // through OnResActivated.
            try { panel.EnsureCoreWebView2Async(null); } catch (Exception ex) { LogDiag("面板初始化抛错 " + ex.Message); }
            NewTab(HOME);
            lic.Ensure(this);
            CheckResUpdate();
            // Runs SkuPoll every 15 seconds on the UI thread for the life of the form.
            var skuTimer = new System.Windows.Forms.Timer { Interval = 15000 };
            skuTimer.Tick += (s, e) => SkuPoll();
            skuTimer.Start();
        }

        // 在 UI 线程里给面板执行脚本；面板页没加载好时丢弃
        void CallPanel(string js)
        {
            // Calls from other threads post themselves to the UI thread. A BeginInvoke failure,
            // such as when there is no handle, drops the call.
            if (InvokeRequired) { try { BeginInvoke((Action)delegate { CallPanel(js); }); } catch { } return; }
            // Scripts sent before the panel is ready are dropped, not queued.
            if (!panelReady || panel == null || panel.CoreWebView2 == null) return;
            // The script's result is not awaited.
            try { panel.CoreWebView2.ExecuteScriptAsync(js); } catch (Exception ex) { LogDiag("面板脚本失败 " + ex.Message); }
        }
        // JSON 对象里补上 "src":src（对象自带的 src 在后面，优先）
        static string TagSource(string json, string src)
        {
            var t = (json ?? "").Trim();
            // Text that is not an object is returned trimmed but otherwise unchanged.
            if (!t.StartsWith("{")) return t;
            var rest = t.Substring(1).TrimStart();
            // {"type":"x"} becomes {"src":"tab0","type":"x"}, and an empty object {} becomes
            // {"src":"tab0"} with no stray comma.
            return "{\"src\":" + JsonQuote(src) + (rest.StartsWith("}") ? "" : ",") + rest;
        }
        void SetStatus(string text) { if (stInfo != null) stInfo.Text = text; }
        /// <summary>
        /// Every view built with this shares dataDir as its profile folder.
        /// </summary>
        CoreWebView2CreationProperties NewProps() { return new CoreWebView2CreationProperties { UserDataFolder = dataDir }; }
        // 分享页内嵌数据（RENDER_DATA / _ROUTER_DATA）→ JSON 文本；没有则 "{}"
        const string DyUnwrapJs = "(function(){try{var e=document.getElementById('RENDER_DATA');if(e&&e.textContent)return decodeURIComponent(e.textContent);if(window._ROUTER_DATA)return JSON.stringify(window._ROUTER_DATA);if(window.SSR_RENDER_DATA)return JSON.stringify(window.SSR_RENDER_DATA);}catch(x){}return '{}';})()";

        // ---------- 窗口：标题栏、布局 ----------
        void LayoutChrome()
        {
            // Caption buttons are 46 px wide and placed from the right: close at w-46, maximize at
            // w-92, minimize at w-138. Tabs fill the space from x=108 to 8 px short of the
            // minimize button.
            int w = chromeHost.ClientSize.Width;
            caption.SetBounds(0, 0, w, CAP_H);
            addrBar.SetBounds(0, CAP_H, w, chromeHost.Height - CAP_H);
            lblBrand.SetBounds(34, 0, 70, CAP_H);
            btnClose.SetBounds(w - 46, 0, 46, CAP_H);
            btnMax.SetBounds(w - 92, 0, 46, CAP_H);
            btnMin.SetBounds(w - 138, 0, 46, CAP_H);
            tabs.SetBounds(108, 6, Math.Max(0, w - 138 - 8 - 108), CAP_H - 6);
            // y centres the 32-px buttons in the address bar.
            int h = addrBar.Height, y = (h - 32) / 2, x = 8;
            // The left buttons are placed 34 px apart, so x ends at 144 after four buttons.
            foreach (var b in new[] { btnBack, btnFwd, btnReload, btnHome }) { b.SetBounds(x, y, 32, 32); x += 34; }
            // The buttons on the right are placed leftward from a 64-px button. At w=1280 that
            // button sits at 1208, followed by the panel button at 1174, the star at 1140 and go
            // at 1106. The url box then spans 150 to 1100.
            int r = w - 8 - 64;
            btnTop.SetBounds(r, y, 64, 32);
            foreach (var b in new[] { btnPanel, btnStar, btnGo }) { r -= 34; b.SetBounds(r, y, 32, 32); }
            urlBox.SetBounds(x + 6, y, Math.Max(40, r - x - 12), 32);
            // Repaints the divider and url box frame drawn in AddrBar_Paint.
            addrBar.Invalidate();
        }
        // 右侧面板宽度夹在最小宽度与半屏之间，其余给页面
        void ClampSplitter()
        {
            if (split.Panel2Collapsed) return;
            // p2 is the current width of the right panel.
            int p2 = split.Width - split.SplitterWidth - split.SplitterDistance;
            // For example, with Width 1200, SplitterWidth 4 and distance 500, p2 is 696 and is
            // clamped to 600, so the distance becomes 596.
            p2 = Math.Max(split.Panel2MinSize, Math.Min(p2, split.Width / 2));
            int want = split.Width - split.SplitterWidth - p2;
            // The distance is only set if the left pane keeps its minimum width and the value
            // actually changes.
            if (want >= split.Panel1MinSize && want != split.SplitterDistance) split.SplitterDistance = want;
        }
        void ApplyNormalSize()
        {
            var wa = Screen.FromControl(this).WorkingArea;
            // A window larger than the work area is resized to 80% of it with a 10% margin. For a
            // 1366×728 area this gives 1092×582 at offset (136, 72).
            if (Width > wa.Width || Height > wa.Height)
                Bounds = new Rectangle(wa.X + wa.Width / 10, wa.Y + wa.Height / 10, wa.Width * 4 / 5, wa.Height * 4 / 5);
            LayoutChrome(); ClampSplitter();
        }
        // 无边框窗口自己铺满工作区（不盖任务栏），再点一下回到原来的位置和大小
        void ToggleMaximize()
        {
            // A non-null restoreBounds means the window is maximized, and restoring clears it.
            if (restoreBounds != null) { Bounds = restoreBounds.Value; restoreBounds = null; }
            else { restoreBounds = Bounds; Bounds = Screen.FromControl(this).WorkingArea; }
            btnMax.IsMaximized = restoreBounds != null;
        }
        void TogglePanel()
        {
            split.Panel2Collapsed = !split.Panel2Collapsed;
            // Showing the panel again re-applies the width limits.
            ClampSplitter();
        }
        // 无边框窗口：按住标题栏拖动，双击最大化 / 还原（坐标相对按下的控件，窗口跟着动）
        void CaptionDown(Point at, int clicks)
        {
            // A double-click cancels any drag and toggles maximize.
            if (clicks >= 2) { dragFrom = null; ToggleMaximize(); return; }
            // Dragging is only allowed in the normal state and when not maximized by
            // ToggleMaximize.
            dragFrom = WindowState == FormWindowState.Normal && restoreBounds == null ? at : (Point?)null;
        }
        void CaptionMove(Point at)
        {
            if (dragFrom == null) return;
            // at is relative to the pressed control, which moves with the window, so the distance
            // from the press point is the amount to move.
            Location = new Point(Location.X + at.X - dragFrom.Value.X, Location.Y + at.Y - dragFrom.Value.Y);
        }
        void CaptionUp() { dragFrom = null; }
        void AddrBar_Paint(object sender, PaintEventArgs e)
        {
            // Draws the bar's bottom divider and a 1-px frame just outside the url box.
            using (var pen = new Pen(Chrome.Line))
            {
                e.Graphics.DrawLine(pen, 0, addrBar.Height - 1, addrBar.Width, addrBar.Height - 1);
                e.Graphics.DrawRectangle(pen, urlBox.Left - 1, urlBox.Top - 1, urlBox.Width + 1, urlBox.Height + 1);
            }
        }

        // ---------- 标签页 ----------
        // 地址框和星标跟着当前标签走
        void UpdateUrlBox()
        {
            var v = FindView(tabs.SelectedTab);
            string u = "";
            // Uses the tab's Tip when the view is not initialized, and falls back to empty on any
            // error.
            try { u = v != null && v.CoreWebView2 != null ? v.CoreWebView2.Source : (tabs.SelectedTab != null ? tabs.SelectedTab.Tip : ""); } catch { }
            urlBox.Text = u ?? "";
            UpdateStarState();
        }
        // 地址栏输入：没写协议的补 https://
        void NavigateUrl(string text, WebView2 view)
        {
            var t = (text ?? "").Trim();
            if (t.Length == 0 || view == null) return;
            if (t.IndexOf("://", StringComparison.Ordinal) < 0 && !t.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) t = "https://" + t;
            Uri u;
            if (!Uri.TryCreate(t, UriKind.Absolute, out u)) { SetStatus("网址不对：" + text); return; }
            // If the core is not ready yet, Source is set, and the view navigates once it
            // initializes.
            try { if (view.CoreWebView2 != null) view.CoreWebView2.Navigate(u.AbsoluteUri); else view.Source = u; }
            catch (Exception ex) { SetStatus("打开失败：" + ex.Message); }
        }
        // 控制台（第一个标签）不能关
        void CloseTab(EdgeTab tab)
        {
            int i = tabs.IndexOf(tab);
            // Rejects the first tab (the console) and tabs that are not found (-1).
            if (i <= 0) return;
            bool wasSelected = tabs.SelectedTab == tab;
            tabs.TabPages.Remove(tab);
            // Selects the tab that moved into the closed one's place, or the new last tab. Closing
            // the third of three tabs selects index 1.
            if (wasSelected) tabs.SelectedIndex = Math.Min(i, tabs.TabPages.Count - 1);
            tabs.Invalidate();
            // The tab is removed from the host and disposed together with its view.
            pageHost.Controls.Remove(tab);
            var v = FindView(tab);
            if (v != null) v.Dispose();
            tab.Dispose();
        }
        void OpenInNewTab(string url) { NewTab(url); }
        // 标签页导航完成：控制台查登录状态；正在看这个标签时刷新地址框和星标
        void TabNavigationChanged(WebView2 view)
        {
            // Only the console view's navigations trigger login detection.
            if (view == browser) DetectLogin();
            if (FindView(tabs.SelectedTab) == view) UpdateUrlBox();
        }
        // 资源更新后（及面板首次就绪）载入 appDir\assistant.html
        void OnResActivated()
        {
            // Returns quietly if the panel has not initialized yet. The initialization handler
            // calls this again.
            if (panel == null || panel.CoreWebView2 == null) return;
            var page = Path.Combine(appDir, "assistant.html");
            if (!File.Exists(page)) { LogDiag("面板页不存在：" + page); return; }
            // The local file path is turned into a file URI before navigating.
            try { panel.CoreWebView2.Navigate(new Uri(page).AbsoluteUri); LogDiag("面板页载入：" + page); }
            catch (Exception ex) { LogDiag("面板页载入失败 " + ex.Message); }
        }

        // ---------- 面板消息：白名单里的类型交给各自的处理，其余记日志丢弃 ----------
        void OnPanelMessage(string json)
        {
            LogDiag("[msg<-panel] " + json);
            // The type is the first "type" string anywhere in the message.
            string type = JsonStr(json, "type");
            if (!IsPanelPageType(type)) { LogDiag("面板消息已丢弃（类型不在白名单）：" + type); return; }
            switch (type)
            {
                case "alert": OnAlert(json); break;
                case "reply-speechtext": DoAiReply(json); break;
                case "dyget": DyGetFromCmd(JsonStr(json, "url")); break;
                case "dy-download": DoDyDownload(JsonStr(json, "url"), JsonStr(json, "name"), JsonStr(json, "dir")); break;
                case "asr": DyAsr(JsonStr(json, "media"), JsonStr(json, "name"), JsonStr(json, "size")); break;
                case "hotkeys": SaveHotkeysFromJson(json); break;
                case "hot-products": SaveProductHotkeys(json); break;
                // focus only counts when sent as the string "true".
                case "open": OpenOrFocus(JsonStr(json, "url"), JsonStr(json, "why"), JsonStr(json, "focus") == "true"); break;
                case "live-screen": if (HasCompassTab()) LogDiag("直播大屏已打开，不再点"); else ClickLiveScreen(); break;
                case "rap":
                    string obj = PanelJson(json);
                    // The action must pass IsRapAction, and PanelJson must return an object.
                    // Otherwise nothing is sent to the console page.
                    if (!IsRapAction(JsonStr(json, "action")) || obj == null) { LogDiag("rap 动作已拒绝：" + JsonStr(json, "action")); break; }
                    // The dispatcher is only called if the console page has defined it.
                    try { browser.CoreWebView2.ExecuteScriptAsync("window.__rapDispatch && window.__rapDispatch(" + obj + ")"); }
                    catch (Exception ex) { LogDiag("rap 转发失败 " + ex.Message); }
                    break;
                case "script-active": lic.FetchScript(null); break;
                case "script-list": lic.FetchScriptList(); break;
                case "script-use": lic.PostScriptUse(JsonInt(json, "id")); break;
                case "script-hit": lic.PostScriptHit(JsonInt(json, "id"), JsonStr(json, "event")); break;
                case "script-hit-round": lic.PostScriptHitRound(JsonInt(json, "id"), JsonStr(json, "event"), JsonInt(json, "round"), JsonStr(json, "sell_key")); break;
                case "script-round":
                    lic.PostScriptRound(JsonInt(json, "id"), JsonInt(json, "round"), JsonStr(json, "sell_key"), JsonInt(json, "chats"), JsonInt(json, "asks"),
                        JsonInt(json, "clicks"), JsonInt(json, "orders"), JsonNum(json, "gmv"), JsonInt(json, "secs"));
                    break;
                case "lex-suggest": lic.PostLexSuggest(JsonStr(json, "cat"), JsonStr(json, "q")); break;
                case "lex-hit": lic.PostLexHit(JsonStr(json, "cat"), JsonStr(json, "kw"), JsonStr(json, "event")); break;
                case "ai-reply":
                    string id = JsonStr(json, "id");
                    // Unlike reply-speechtext, this goes through the license client. The result
                    // dictionary gets type and id added before it is sent.
                    lic.PostAiReply(JsonStr(json, "prompt"), JsonInt(json, "max"), r => {
                        r["type"] = "ai-reply"; r["id"] = id;
                        SendPanel(new JavaScriptSerializer().Serialize(r));
                    });
                    break;
                // After enqueuing, control jumps to the queue-count case, so the panel receives
                // the updated count.
                case "pack": lic.EnqueuePack(JsonStr(json, "pack")); goto case "queue-count";
                case "queue-count": SendPanel("{\"type\":\"queue-count\",\"count\":" + lic.QueueCount() + "}"); break;
                case "license": lic.PushStatus(); break;
                case "logout": lic.Logout(); break;
            }
        }
        // 控制台页（第一个标签）的登录状态和商品读回
        void OnConsoleMessage(string json)
        {
            // Only the login-state and sku-info types are handled, and others are ignored.
            string type = JsonStr(json, "type");
            if (type == "login-state") HandleLoginState(json);
            else if (type == "sku-info") OnSkuInfo(json);
        }
        // 全局热键：槽位 HK_BASE+k → hotkey，商品 9100+i → hot-product
        protected override void WndProc(ref Message m)
        {
            // 0x0312 is WM_HOTKEY, and WParam carries the id given at registration.
            if (m.Msg == 0x0312)
            {
                int id = m.WParam.ToInt32();
                // Product ids are checked first: 9100+i maps to hotProducts[i], so 9102 is the
                // third product. Other ids map to slot id - HK_BASE, so 9004 is slot 4.
                if (id >= 9100 && id - 9100 < hotProducts.Count)
                    SendPanel("{\"type\":\"hot-product\",\"name\":" + JsonQuote(hotProducts[id - 9100]) + ",\"kw\":" + JsonQuote(hotProductMap[hotProducts[id - 9100]]) + "}");
                else if (hotkeys.ContainsKey(id - HK_BASE))
                    SendPanel("{\"type\":\"hotkey\",\"slot\":" + (id - HK_BASE) + ",\"key\":" + JsonQuote(hotkeys[id - HK_BASE]) + "}");
            }
            // Every message, hotkey or not, still goes to the base handler.
            base.WndProc(ref m);
        }
    }

    // 商品页正则片段（JS 正则字面量用，已转义）
    static class SkuRe
    {
        /// <summary>
        /// The values are already escaped for use inside a JavaScript regex literal.
        /// </summary>
        static readonly Dictionary<string, string> parts = new Dictionary<string, string> {
            { "n", "\"name\"\\s*:\\s*" },
            { "nMid", "\\s*,\\s*\"price\"\\s*:\\s*" },
            { "nTail", "\\d+" },
            { "end", "\\s(?:价格|售价|规格|库存|品牌|产地)" } };
        /// <summary>
        /// An unknown name gives "", so the caller's pattern is built without that fragment.
        /// </summary>
        public static string Js(string name) { string v; return parts.TryGetValue(name, out v) ? v : ""; }
    }
}
