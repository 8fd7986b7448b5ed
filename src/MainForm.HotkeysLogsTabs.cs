/*
 * Provides the host-side services of the main form: an OpenAI-compatible chat call, global
 * hotkeys, buffered rotating logs, desktop and webhook alerts, login tracking for the first
 * browser tab, and tab creation and lookup. AiHttpPost always returns a dictionary: a success with
 * text and token usage, or whatever AiFail builds. hkRegistered records every hotkey id that
 * registered, so UnregisterAllHotkeys can release exactly those. AppendLog fills logQueue and a
 * timer drains it through FlushLogs. HandleLoginState updates loggedIn and lastAccountKey, which
 * NewTab reads to decide whether a new tab may open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LiveAssistant
{
    public partial class MainForm : Form
    {
        // 调用 AI 对话接口（OpenAI 兼容格式）
        static Dictionary<string, object> AiHttpPost(Uri uri, string model, string key, string prompt, int maxTok)
        {
            // The request holds a single user message; the caller sets only model, prompt and
            // max_tokens, and temperature stays at 0.7.
            var req = new Dictionary<string, object>{
                {"model", model},
                {"messages", new object[]{ new Dictionary<string,object>{{"role","user"},{"content",prompt}} }},
                {"max_tokens", maxTok},
                {"temperature", 0.7}
            };
            // The serializer escapes the prompt. ContentLength is set from the UTF-8 byte count,
            // not from the character count.
            string jsonReq = new JavaScriptSerializer().Serialize(req);
            byte[] rb = Encoding.UTF8.GetBytes(jsonReq);
            var rq = (HttpWebRequest)WebRequest.Create(uri);
            rq.Method = "POST";
            rq.ContentType = "application/json; charset=utf-8";
            rq.Accept = "application/json";
            rq.UserAgent = "LiveAssistant/3.70";
            // Both timeouts are 60 seconds. A timeout reaches the catch below as
            // WebExceptionStatus.Timeout and is reported as "timeout".
            rq.Timeout = 60000; rq.ReadWriteTimeout = 60000;
            rq.Headers[HttpRequestHeader.Authorization] = "Bearer " + key;
            rq.ContentLength = rb.Length;

            string body;
            // Writing the body and reading the reply share one try, so a WebException from either
            // step is mapped to a failure kind. Other exception types from this block are not
            // caught here.
            try { using (var w = rq.GetRequestStream()) w.Write(rb, 0, rb.Length);
                  using (var r = new StreamReader(rq.GetResponse().GetResponseStream(), Encoding.UTF8)) body = r.ReadToEnd(); }
            catch (WebException ex)
            {
                string ebody=""; int code=0;
                var er = ex.Response as HttpWebResponse;
                // An error body, when present, is read only to pull out a readable message.
                // Failure to read it is ignored, and the error response is always closed.
                if (er != null) { code = (int)er.StatusCode; try { using (var r = new StreamReader(er.GetResponseStream(), Encoding.UTF8)) ebody = r.ReadToEnd(); } catch {} er.Close(); }
                // Status maps to a kind. For example, 401 or 403 gives bad_key, 429 gives
                // rate_limit, 500 gives upstream_fail, and no HTTP response at all (DNS or
                // connection failure) gives net.
                string kind = ex.Status == WebExceptionStatus.Timeout ? "timeout"
                    : code==401||code==403 ? "bad_key"
                    : code==429 ? "rate_limit"
                    : code>0 ? "upstream_fail" : "net";
                // Gives a message such as "HTTP 429", with the upstream error text appended when
                // AiErrMsg finds any. Without a status code, the exception message is used.
                string msg = code>0 ? ("HTTP "+code) : ex.Message;
                string em = AiErrMsg(ebody); if (em!="") msg += "："+em;
                return AiFail(kind, msg);
            }
            try
            {
                // Each step of the shape check returns its own upstream_fail message. Anything
                // that throws while parsing, such as malformed JSON, is caught at the end of the
                // method.
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(body);
                if (d == null) return AiFail("upstream_fail","模型返回的不是 JSON");

                object choicesObj;
                // The serializer turns JSON arrays into list objects, so the check accepts any
                // IList instead of a specific array type.
                if (!d.TryGetValue("choices", out choicesObj) || !(choicesObj is IList)) return AiFail("upstream_fail","模型返回里没有 choices");
                var choices = (IList)choicesObj;
                if (choices.Count == 0) return AiFail("upstream_fail","模型返回空 choices");
                // Only the first choice is read; any other choices are ignored.
                var ch0 = choices[0] as Dictionary<string,object>;
                if (ch0 == null) return AiFail("upstream_fail","choices 结构不对");
                object msgObj;
                if (!ch0.TryGetValue("message", out msgObj) || !(msgObj is Dictionary<string,object>)) return AiFail("upstream_fail","返回里没有 message");
                object cont;
                if (!((Dictionary<string,object>)msgObj).TryGetValue("content", out cont) || cont == null) return AiFail("upstream_fail","返回里没有正文");
                // content is turned into a string as is. A non-string value is stringified rather
                // than rejected, and only null or empty text fails.
                string text = Convert.ToString(cont);
                if (string.IsNullOrEmpty(text)) return AiFail("upstream_fail","模型返回空正文");

                // usage is optional. When it is absent, all three counters stay 0.
                int inT=0, outT=0, charged=0;
                object usageObj;
                if (d.TryGetValue("usage", out usageObj) && usageObj is Dictionary<string,object>)
                {
                    var u = (Dictionary<string,object>)usageObj;
                    inT = AiInt(u, "prompt_tokens");
                    outT = AiInt(u, "completion_tokens");
                    charged = AiInt(u, "total_tokens");
                }
                // When total_tokens is missing or zero, charged falls back to the sum; for example
                // 120 in plus 30 out gives 150.
                if (charged <= 0) charged = inT + outT;
                // Success shape: ok true, text, and usage with in, out and charged.
                return new Dictionary<string,object>{{"ok",true},{"text",text},{"usage",new Dictionary<string,object>{{"in",inT},{"out",outT},{"charged",charged}}}};
            }
            catch(Exception ex){ return AiFail("upstream_fail", "解析模型返回失败："+ex.Message); }
        }
        /// <summary>
        /// Reads an integer by converting the value to text and parsing it, so boxed numbers of any
        /// integer type work. A missing key, null or a non-integer such as "12.5" gives 0.
        /// </summary>
        static int AiInt(Dictionary<string,object> d, string k)
        {
            object v; if (!d.TryGetValue(k, out v) || v==null) return 0;
            int n; return int.TryParse(Convert.ToString(v), out n) ? n : 0;
        }

        /// <summary>
        /// Calling this again is harmless, because it first releases everything it registered
        /// before. Action hotkeys use id HK_BASE plus the dictionary key and carry no modifier.
        /// Product hotkeys use id 9100 plus the product's list position.
        /// </summary>
        void RegisterAllHotkeys()
        {
            UnregisterAllHotkeys();
            hkRegistered.Clear();
            foreach (var kv in hotkeys)
            {
                // ParseVk returns 0 for anything it cannot read. Such entries fail the vk > 0 test
                // below and are skipped without a log line.
                int vk = ParseVk(kv.Value);
                // 只有修饰键（Ctrl/Alt/Shift/Win）不能注册为全局热键——否则按一下就触发
                if (IsModifierVk(vk)) { LogAction("热键已拒绝（不能只用修饰键）：" + kv.Value); continue; }
                // Only ids that actually registered go into hkRegistered. A failed action hotkey
                // is dropped silently, unlike product hotkeys.
                if (vk > 0 && RegisterHotKey(this.Handle, HK_BASE + kv.Key, MOD_NOREPEAT, vk)) hkRegistered.Add(HK_BASE + kv.Key);
            }
            // 商品热键（组合键取自 hotProductMap，最多 HK_PROD_MAX 个）
            int mods; int v;
            // Only the first HK_PROD_MAX entries of hotProducts get hotkeys. Each one's id depends
            // on its position, so reordering the list changes which id maps to which product.
            for (int i = 0; i < hotProducts.Count && i < HK_PROD_MAX; i++)
            {
                // A product with no entry in hotProductMap is looked up as an empty string, which
                // ParseCombo rejects, so the product is skipped.
                if (!ParseCombo(hotProductMap.ContainsKey(hotProducts[i]) ? hotProductMap[hotProducts[i]] : "", out mods, out v)) continue;
                if (v <= 0) continue;
                if (IsModifierVk(v)) { LogAction("商品热键已拒绝（不能只用修饰键）：" + hotProductMap[hotProducts[i]]); continue; }
                // MOD_NOREPEAT is added so that holding the combo down does not fire again and
                // again.
                if (RegisterHotKey(this.Handle, 9100 + i, mods | MOD_NOREPEAT, v)) hkRegistered.Add(9100 + i);
                else LogAction("商品热键注册失败（可能被别的软件占用）：" + hotProductMap[hotProducts[i]]);
            }
        }
        void UnregisterAllHotkeys()
        {
            // Each release is wrapped in its own try, so one failure cannot stop the rest. The
            // list is cleared afterwards in every case.
            foreach (int id in hkRegistered) { try { UnregisterHotKey(this.Handle, id); } catch {} }
            hkRegistered.Clear();
        }

        /// <summary>
        /// Matches the generic and the left/right codes for Shift, Ctrl and Alt, plus both Win
        /// keys. 0 is not a modifier, so callers check vk &gt; 0 separately.
        /// </summary>
        static bool IsModifierVk(int vk)
        {
            return vk==0x10 || vk==0x11 || vk==0x12 || vk==0x5B || vk==0x5C
                || vk==0xA0 || vk==0xA1 || vk==0xA2 || vk==0xA3 || vk==0xA4 || vk==0xA5; // Shift/Ctrl/Alt/Win（含左右）
        }

        // "F2"/"A"/"0"/"NUM1" -> VK 码；解析不了返回 0
        static int ParseVk(string key)
        {
            if (string.IsNullOrEmpty(key)) return 0;
            key = key.Trim();
            int n;
            // Function keys: "F5" gives 0x70 + 4 = 0x74. "F25" or "Fx" falls through. A lone "F"
            // is handled by the letter branch as 'F'.
            if (key.Length >= 2 && (key[0]=='F' || key[0]=='f') && int.TryParse(key.Substring(1), out n) && n>=1 && n<=24) return 0x70 + (n-1);
            // Letters are upper-cased and returned as their character code, so "a" gives 65.
            // Digits give 48 to 57. Any other single character falls through to 0.
            if (key.Length == 1) { char c = char.ToUpper(key[0]); if (c>='A' && c<='Z') return c; if (c>='0' && c<='9') return c; }
            if (key.Equals("Space", StringComparison.OrdinalIgnoreCase)) return 0x20;
            // Numpad keys: "Num3" gives 0x63. "Num10" is out of range and falls through to 0.
            if (key.Length >= 4 && key.StartsWith("Num", StringComparison.OrdinalIgnoreCase) && int.TryParse(key.Substring(3), out n) && n>=0 && n<=9) return 0x60 + n;
            return 0;
        }
        // "ctrl+1" -> mods|vk；只认本软件界面里录进去的写法
        static bool ParseCombo(string combo, out int mods, out int vk)
        {
            // Outputs are reset first, so callers always see 0 and 0 on failure.
            mods = 0; vk = 0;
            if (string.IsNullOrEmpty(combo)) return false;
            // The string is lower-cased before splitting, so "Ctrl+A" and "ctrl+a" parse the same.
            // The modifier bits are Alt 0x1, Ctrl 0x2, Shift 0x4.
            string[] parts = combo.ToLowerInvariant().Split('+');
            string keyPart = "";
            foreach (string p0 in parts)
            {
                // Empty parts are skipped. When more than one non-modifier part appears, the last
                // one wins; for example "ctrl+shift+a" gives mods 0x6 and vk 65.
                string p = p0.Trim(); if (p.Length == 0) continue;
                if (p=="ctrl" || p=="control") mods |= 0x2;
                else if (p=="alt") mods |= 0x1;
                else if (p=="shift") mods |= 0x4;
                else keyPart = p;
            }
            // A combo made only of modifiers has no key part and is rejected here. An unknown word
            // such as "win" is taken as the key part and then fails in ParseVk.
            if (keyPart.Length == 0) return false;
            vk = ParseVk(keyPart);
            return vk > 0;
        }

        // 商品点击诊断日志 → 数据目录下的 la_log.txt
        // ===== 日志（缓冲写入，不阻塞 UI；定时批量刷盘）＋ 自动轮转防撑爆 =====
        void LogDiag(string msg) { AppendLog("la_log.txt", msg, LA_LOG_MAX, true); }
        /// <summary>
        /// Each alert channel sits in its own try, so a failure in one, such as sound, still lets
        /// the window restore, the flashing and the balloon go ahead.
        /// </summary>
        void ShowAlertDesktop(string title, string text)
        {
            try { System.Media.SystemSounds.Exclamation.Play(); } catch {}
            try { if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); } catch {}
            try { FlashAlert(this.Handle); } catch {}
            try
            {
                // The tray icon is created once, on first use, and reused by later alerts. The
                // balloon is asked to show for 8000 ms.
                if (alertTray == null) { alertTray = new NotifyIcon(); try { alertTray.Icon = this.Icon; } catch {} alertTray.Visible = true; alertTray.Text = "dralato"; }
                alertTray.ShowBalloonTip(8000, title, text, ToolTipIcon.Warning);
            } catch { }
        }
        // 闪烁任务栏（系统原生）
        static void FlashAlert(IntPtr h)
        {
            var fi = new FLASHWINFO();
            // cbSize must equal the marshalled struct size, or the flash call has no effect.
            fi.cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO));
            fi.hwnd = h;
            fi.dwFlags = 0x0000000F; // FLASHW_ALL | FLASHW_TIMERNOFG（不在前台时闪烁，回到前台后系统自动停）
            // A timeout of 0 lets the system use its default flash rate.
            fi.uCount = 6; fi.dwTimeout = 0;
            WinFlashWindowEx(ref fi);
        }

        /// <summary>
        /// Alert fields come from the page JSON. A missing title gets a default, and missing text,
        /// kind or url become empty or custom.
        /// </summary>
        void OnAlert(string json)
        {
            string title = JsonStr(json, "title");
            string text = JsonStr(json, "text");
            string kind = JsonStr(json, "kind");
            string url = JsonStr(json, "url");
            if (string.IsNullOrEmpty(title)) title = "直播告警";
            if (text == null) text = ""; if (kind == null) kind = "custom"; if (url == null) url = "";
            LogAction("告警：" + title + " — " + text);
            ShowAlertDesktop(title, text);
            // A url counts as configured only when it is longer than 10 characters. The desktop
            // alert has already been shown whatever happens to the webhook.
            if (url.Length > 10 && !IsHttpUrl(url)) LogAction("告警 webhook 已拒绝（只允许 http/https）：" + url);
            else if (url.Length > 10) SendWebhook(kind, url, title, text);
            else LogAction("（没配 webhook，只在电脑上弹了通知）");
        }


        static string AlertPayload(string kind, string title, string text)
        {
            // The combined text is built only for the chat-style formats.
            string all = "【dralato】"+title+"\n"+text;
            var sb = new StringBuilder();
            // feishu uses msg_type with content.text. dingtalk and wecom use msgtype with
            // text.content. Any other kind gets a generic object with separate title and text and
            // level warn.
            if (kind == "feishu") sb.Append("{\"msg_type\":\"text\",\"content\":{\"text\":").Append(JsonQuote(all)).Append("}}");
            else if (kind == "dingtalk" || kind == "wecom") sb.Append("{\"msgtype\":\"text\",\"text\":{\"content\":").Append(JsonQuote(all)).Append("}}");
            else sb.Append("{\"title\":").Append(JsonQuote(title)).Append(",\"text\":").Append(JsonQuote(text)).Append(",\"level\":\"warn\",\"source\":\"calrotor\"}");
            return sb.ToString();
        }
        void SendWebhook(string kind, string url, string title, string text)
        {
            try
            {
                // The payload is built on the caller's thread. The POST runs on the thread pool so
                // the UI does not wait on the network. Failures are only logged.
                string payload = AlertPayload(kind, title, text);
                System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                    try
                    {
                        var wc = new WebClient();
                        wc.Encoding = Encoding.UTF8;
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                        wc.UploadString(url, "POST", payload);
                    }
                    catch (Exception ex) { LogAction("告警推送失败：" + ex.Message); }
                });
            }
            catch (Exception ex) { LogAction("告警推送失败：" + ex.Message); }
        }

        void LogAction(string msg)
        {
            if (msg != null)
            {
                // Line breaks become spaces so each action stays on one log line.
                msg = msg.Replace("\r", " ").Replace("\n", " ");
                // Long messages are cut to 2000 characters plus an ellipsis. A null message passes
                // through, and AppendLog turns it into an empty line.
                if (msg.Length > 2000) msg = msg.Substring(0, 2000) + "…";
            }
            AppendLog("actions.log", msg, ACTION_LOG_MAX, false);
        }
        // 入队即返回；定时器首次使用时创建，每 1.2 秒批量刷盘
        void AppendLog(string file, string msg, long maxBytes, bool timeOnly)
        {
            if (msg == null) msg = "";
            // Double-checked creation under logLock, so concurrent first calls still start only
            // one timer. It first fires 1200 ms after creation and then every 1200 ms.
            if (logFlushTimer == null)
            {
                lock (logLock)
                {
                    if (logFlushTimer == null) logFlushTimer = new System.Threading.Timer(_ => FlushLogs(), null, 1200, 1200);
                }
            }
            // The diagnostic log stamps only the time of day. The action log stamps the full date
            // and time.
            string ts = DateTime.Now.ToString(timeOnly ? "HH:mm:ss.fff " : "yyyy-MM-dd HH:mm:ss.fff ");
            logQueue.Enqueue(file + "\u0001" + ts + msg + Environment.NewLine);
        }
        /// <summary>
        /// Runs on the timer thread and drains at most 4000 items per tick; anything left waits for
        /// the next tick. Lines are grouped by file so each file gets one append per tick.
        /// </summary>
        void FlushLogs()
        {
            try
            {
                var batches = new Dictionary<string, StringBuilder>();
                string item; int n = 0;
                while (n < 4000 && logQueue.TryDequeue(out item))
                {
                    n++;
                    int sep = item.IndexOf('\u0001');
                    // An item with no file name before the separator is dropped.
                    if (sep <= 0) continue;
                    string name = item.Substring(0, sep);
                    StringBuilder sb;
                    if (!batches.TryGetValue(name, out sb)) { sb = new StringBuilder(); batches[name] = sb; }
                    sb.Append(item.Substring(sep + 1));
                }
                foreach (var kv in batches)
                {
                    try
                    {
                        string path = Path.Combine(dataDir, kv.Key);
                        // logRotateLock keeps the size check, the rename and the append together,
                        // so two overlapping ticks cannot rotate and write the same file at once.
                        lock (logRotateLock)
                        {
                            try
                            {
                                // 超过上限就轮转成 xxx.1.ext（只留一份旧的）
                                if (File.Exists(path) && new FileInfo(path).Length > BIN_LOG_MAX)
                                {
                                    // The size limit checked here is BIN_LOG_MAX for every file.
                                    // For example, actions.log becomes actions.1.log, and any
                                    // older .1 copy is deleted first, so only one old copy is
                                    // kept.
                                    string old = Path.Combine(dataDir, Path.GetFileNameWithoutExtension(kv.Key) + ".1" + Path.GetExtension(kv.Key));
                                    if (File.Exists(old)) File.Delete(old);
                                    File.Move(path, old);
                                }
                            }
                            catch { }
                            // The append is still attempted if rotation failed. If the append
                            // throws, that file's batch for this tick is lost.
                            File.AppendAllText(path, kv.Value.ToString(), Encoding.UTF8);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        void DetectLogin()
        {
            try
            {
                // The page counts as logged in only when its URL starts with the dashboard prefix
                // and no password field, login-like element or phone input is present. The account
                // seed comes from a localStorage entry or, failing that, from session cookies.
                // When the seed parses as JSON, several id fields are joined instead. The seed is
                // hashed with a 32-bit xor-and-multiply loop and written in base 36, and only that
                // hash is posted back as acct.
                string js = @"(function(){try{var u=location.href;var loginDom=document.querySelector('input[type=""password""]')||document.querySelector('[class*=""login"" i]')||document.querySelector('input[placeholder*=""手机""]');var logged=(u.indexOf('https://buyin.jinritemai.com/dashboard')===0)&&!loginDom;var raw='';try{raw=localStorage.getItem('BUYIN_USER_LOGIN_STORAGE')||'';}catch(e1){}if(!raw){try{var cs=(document.cookie||'').split(';');for(var i=0;i<cs.length;i++){var c=cs[i].replace(/^\s+|\s+$/g,'');if(/^(SASID|BUYIN_SASID|PHPSESSID)=/.test(c)){raw+='|'+c;}}}catch(e2){}}var seed=raw;try{var o=JSON.parse(raw);if(o&&typeof o==='object'){seed=[o.user_id,o.buyin_account_id,o.shop_id,o.doudian_shop_id,o.login_user_id].join('|');}}catch(e3){}if(!seed)seed=raw;var h=2166136261;for(var j=0;j<seed.length;j++){h^=seed.charCodeAt(j);h=Math.imul(h,16777619);}var acct=(h>>>0).toString(36);chrome.webview.postMessage(JSON.stringify({type:'login-state',logged:!!logged,url:u,acct:acct}));}catch(e){}})();";
                // The script is started without waiting for it; its answer comes back later as a
                // login-state web message.
                browser.ExecuteScriptAsync(js);
            }
            catch { }
        }
        void HandleLoginState(string json)
        {
            // logged is found by searching the text for both spacings of the JSON rather than by
            // parsing the message.
            bool logged = json.IndexOf("\"logged\":true", StringComparison.Ordinal) >= 0 || json.IndexOf("\"logged\": true", StringComparison.Ordinal) >= 0;
            string url = JsonStr(json, "url");
            string acct = JsonStr(json, "acct") ?? "";
            // A switch is detected only while already logged in and only for a non-empty key that
            // differs from the last one, so an empty acct never triggers a reload.
            bool accountChanged = logged && loggedIn && acct.Length > 0 && !string.Equals(acct, lastAccountKey, StringComparison.Ordinal);
            if (logged)
            {
                if (!loggedIn)
                {
                    loggedIn = true;
                    lastAccountKey = acct;
                    NotifyPanelLoginState(true);
                    // On the first transition to logged in, the tab is sent to HOME unless it is
                    // already under it.
                    if (string.IsNullOrEmpty(url) || url.IndexOf(HOME, StringComparison.Ordinal) != 0)
                    {
                        try { browser.CoreWebView2.Navigate(HOME); } catch { }
                        SetStatus("检测到已登录，正在跳转控制台首页；新标签页功能已开启");
                    }
                    else SetStatus("已登录百应账号，新标签页功能已开启");
                }
                else if (accountChanged)
                {
                    lastAccountKey = acct;
                    LogDiag("login account changed acct=" + acct);
                    NotifyPanelLoginState(true);
                    ReloadAutoForAccountSwitch();
                    SetStatus("检测到切换百应账号，正在刷新后台自动化页并重新同步商品");
                }
            }
            else
            {
                // The panel is told only on the change to logged out. The status text is set on
                // every logged-out report.
                if (loggedIn)
                {
                    loggedIn = false; lastAccountKey = "";
                    NotifyPanelLoginState(false);
                }
                SetStatus("未登录，请在第一个标签页登录百应账号后再打开新标签页");
            }
        }
        void ReloadAutoForAccountSwitch()
        {
            try
            {
                var wv = AutoView();
                if (wv == null || wv.CoreWebView2 == null) return;
                string cur = "";
                try { cur = wv.CoreWebView2.Source ?? ""; } catch {}
                LogDiag("account switch -> refresh console url=" + cur);
                // On the live control page a reload is enough; anywhere else the view returns to
                // HOME.
                if (cur.IndexOf("/dashboard/live/control", StringComparison.Ordinal) >= 0) wv.CoreWebView2.Reload();
                else wv.CoreWebView2.Navigate(HOME);
            }
            catch (Exception ex) { LogDiag("account switch refresh failed: " + ex.Message); }
        }
        void NotifyPanelLoginState(bool logged)
        {
            LogDiag("login state -> " + (logged ? "logged-in" : "logged-out"));
            // Sends the panel the same login-state object shape that the page script posts.
            CallPanel("onHostMessage({type:'login-state',logged:" + (logged ? "true" : "false") + "})");
        }

        // 自动化视图：优先自动化页(tabs[0])，不存在/未就绪时退化为当前活动视图
        WebView2 AutoView()
        {
            // ActiveView itself falls back to browser, so this returns null only when no view
            // exists at all.
            if (browser != null && browser.CoreWebView2 != null) return browser;
            return ActiveView();
        }
        void SendPanel(string inner)
        {
            // inner must already be a JavaScript expression, because it is pasted into the call
            // text as is.
            CallPanel("onHostMessage(" + inner + ")");
        }
        void RequireLogin(string why)
        {
            LogDiag("require-login ignored（免费版）：" + (why ?? ""));
        }

        // ---------- 标签页导航 ----------
        // URL 归一成匹配键：协议无关 + host + 路径（去掉尾斜杠），让 http/https 与不同页脚本都能识别同一页
        static string UrlKey(string u)
        {
            // Scheme, port, query and fragment are dropped and the host is lower-cased. So http
            // and https forms of a page, or the same path with and without a trailing slash, give
            // the same key. Text that is not a valid URI is used trimmed as the key.
            try { var x = new Uri(u); return x.Host.ToLowerInvariant() + x.AbsolutePath.TrimEnd('/'); }
            catch { return (u ?? "").Trim(); }
        }
        EdgeTab FindTabByKey(string key)
        {
            try
            {
                // All tabs are scanned, including the console. Tabs whose view is not initialized
                // or has no source are skipped, and the first match wins.
                foreach (EdgeTab p in tabs.TabPages)
                {
                    try
                    {
                        var v = FindView(p);
                        if (v == null || v.CoreWebView2 == null) continue;
                        string s = v.CoreWebView2.Source ?? "";
                        if (s.Length == 0) continue;
                        if (UrlKey(s) == key) return p;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }
        // 是否已有直播大屏标签页（源地址含 compass.jinritemai.com）
        bool HasCompassTab()
        {
            try
            {
                // Starts at 1 to skip the console tab. The host is matched case-insensitively as a
                // substring of the source URL.
                for (int i = 1; i < tabs.TabPages.Count; i++)   // 跳过第 0 个（控制台本身）
                {
                    var v = FindView(tabs.TabPages[i]);
                    string s = "";
                    try { if (v != null && v.CoreWebView2 != null) s = v.CoreWebView2.Source ?? ""; } catch {}
                    if (s.IndexOf("compass.jinritemai.com", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch {}
            return false;
        }
        // 从设置文件里读上次的直播间编号（lastRoomId）。拿不到返回空
        string LastRoomId()
        {
            // The settings file is re-read on every call. A missing file, read error or missing
            // key gives an empty string.
            try
            {
                string f = Path.Combine(dataDir, "settings.json");
                if (!File.Exists(f)) return "";
                string txt = File.ReadAllText(f, Encoding.UTF8);
                string rid = JsonStr(txt, "lastRoomId");
                return rid ?? "";
            }
            catch { }
            return "";
        }

        // 在中控台页里找到「直播大屏」按钮并点开
        void ClickLiveScreen()
        {
            try
            {
                var wv = browser;
                if (wv == null || wv.CoreWebView2 == null)
                {
                    LogAction("点直播大屏失败：中控台页未就绪");
                    return;
                }
                // The script finds visible elements whose whitespace-free text equals the button
                // label and takes the nearest button or link around each. It skips boxes under
                // 20x10 or starting outside the viewport, then scores the rest. An ancestor within
                // 12 levels containing the control-section text adds 100, a top under 420 px adds
                // 10, and left/50 is added. For example, a box at left 500 and top 300 inside that
                // section scores 120. The winner is scrolled to the centre, and its centre point
                // is returned as "ok:x:y:tag:count:score".
                string js = @"(function(){
  function txt(e){return (e.textContent||'').replace(/\s+/g,'');}
  var all=[].slice.call(document.querySelectorAll('button,a,div,span'));
  var cands=[];
  for(var i=0;i<all.length;i++){
    var e=all[i];
    if(txt(e)!=='直播大屏')continue;
    if(e.offsetParent===null)continue;
    cands.push(e);
  }
  if(!cands.length)return 'none:0';
  var best=null,bestR=null,bestScore=-1e9;
  for(var j=0;j<cands.length;j++){
    var c=cands[j];
    var box=c.closest?c.closest('button,a,[role=button]'):null;
    var el=box||c;
    var r=el.getBoundingClientRect();
    if(!r||r.width<20||r.height<10)continue;
    if(r.left<0||r.top<0||r.left>window.innerWidth||r.top>window.innerHeight)continue;
    var sc=0;
    var p=el;
    for(var up=0;up<12&&p;up++){
      var pt='';try{pt=p.innerText||'';}catch(e){pt='';}
      if(pt.indexOf('直播中控')>=0){sc+=100;break;}
      p=p.parentElement;
    }
    if(r.top<420)sc+=10;
    sc+=r.left/50;
    if(sc>bestScore){bestScore=sc;best=el;bestR=r;}
  }
  if(!best)return 'offscreen:'+cands.length;
  try{best.scrollIntoView({block:'center'});bestR=best.getBoundingClientRect();}catch(e){}
  return 'ok:'+Math.round(bestR.left+bestR.width/2)+':'+Math.round(bestR.top+bestR.height/2)+':'+(best.tagName||'')+':'+cands.length+':'+Math.round(bestScore);
})()";
                var task = wv.CoreWebView2.ExecuteScriptAsync(js);
                task.ContinueWith(ti =>
                {
                    // The script result arrives JSON-encoded, so the surrounding quotes are
                    // trimmed. A faulted task leaves res empty and nothing is clicked.
                    string res=""; try { if(!ti.IsFaulted) res = (ti.Result ?? "").Trim('"'); } catch {}
                    LogDiag("直播大屏 智能 candidate probe => " + res);
                    if (res.StartsWith("ok:"))
                    {
                        // Only the x and y centre coordinates are used; the tag, count and score
                        // are just logged.
                        var m = Regex.Match(res, @"ok:(\d+):(\d+)");
                        if (m.Success
                            && int.TryParse(m.Groups[1].Value, out int x) && int.TryParse(m.Groups[2].Value, out int y)
                            && this.IsHandleCreated && wv.IsHandleCreated)
                        {
                            // The continuation may run off the UI thread, so the DevTools calls
                            // are sent back to the form's thread.
                            this.Invoke(new Action(delegate {
                                try
                                {
                                    if (wv.CoreWebView2 == null) return;
                                    // A press and a release at the same viewport point act as one
                                    // left click. Neither call is awaited.
                                    string at = "\"x\":" + x + ",\"y\":" + y + ",\"button\":\"left\",\"clickCount\":1";
                                    wv.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", "{\"type\":\"mousePressed\"," + at + "}");
                                    wv.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", "{\"type\":\"mouseReleased\"," + at + "}");
                                } catch {}
                            }));
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                LogDiag("click-live-screen 失败 " + ex.Message);
            }
        }

        // 已有同一页面：focus 为真则切过去并刷新，否则忽略；没有则新开（不受登录限制）
        void OpenOrFocus(string url, string why, bool focus)
        {
            // Tabs are matched by UrlKey, so a URL differing only in scheme, query or trailing
            // slash finds the same tab.
            string key = UrlKey(url);
            var existing = FindTabByKey(key);
            if (existing != null)
            {
                // With focus false, an existing page is left alone, neither selected nor reloaded.
                if (!focus) { LogDiag("页面已存在，忽略（不抢焦点）：" + key); return; }
                try { tabs.SelectedIndex = tabs.IndexOf(existing); } catch { }
                try { var v = FindView(existing); if (v != null && v.CoreWebView2 != null) v.CoreWebView2.Reload(); } catch { }
                LogAction("页面已存在，切过去并刷新（" + why + "）：" + key);
            }
            else
            {
                // The bypass flag lets NewTab skip its login check for this one call. finally
                // resets it even if NewTab throws.
                cliOpenBypass = true;
                try { NewTab(url); } finally { cliOpenBypass = false; }
                LogAction("新开页面（" + why + "）：" + key);
            }
        }

        void NewTab(string url)
        {
            // 未登录不允许新开页面（file:// 本地页和程序内部打开除外）
            bool fileUrl = url != null && url.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
            // The check applies only once a tab exists, so the first tab always opens. file: URLs
            // and bypassed calls also pass.
            if (tabs.TabPages.Count > 0 && !loggedIn && !fileUrl && !cliOpenBypass)
            {
                SetStatus("请先在第一个标签页登录百应账号后再打开新标签页");
                return;
            }
            // tabSeq also counts the first tab, so the first ordinary tab is titled "新标签页 2".
            tabSeq++;
            bool first = tabs.TabPages.Count == 0;
            var page = new EdgeTab(first ? "控制台" : ("新标签页 " + tabSeq));
            var wv = new WebView2 { Dock = DockStyle.Fill };
            wv.CreationProperties = NewProps();
            wv.CoreWebView2InitializationCompleted += (s, e) =>
            {
                if (e.IsSuccess)
                {
                    wv.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark;
                    // Pop-up windows are cancelled and opened as tabs instead. They go through
                    // NewTab without the bypass, so the login check applies to them.
                    wv.CoreWebView2.NewWindowRequested += (ss, ee) => { ee.Handled = true; this.BeginInvoke(new Action(() => NewTab(ee.Uri))); };
                    // The console tab hides the status bar; DevTools follow DebugMode.
                    wv.CoreWebView2.Settings.IsStatusBarEnabled = !first;
                    wv.CoreWebView2.Settings.AreDevToolsEnabled = DebugMode;
                    // 控制台页：资源更新带来的 inject.js 在文档创建时注入（window.__rapDispatch 由它提供）
                    string inject = Path.Combine(appDir, "inject.js");
                    // inject.js is read at initialization time and added only to the console tab,
                    // before any of its documents run.
                    if (first && File.Exists(inject)) wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(inject, Encoding.UTF8));
                }
            };
            wv.NavigationCompleted += (s, e) =>
            {
                // 每个标签页导航完成都刷新地址框；检测登录状态只在控制台（见 TabNavigationChanged）
                TabNavigationChanged(wv);
            };
            // The first tab becomes browser, which the login, automation and click code all use.
            if (first) browser = wv;
            string srcTag = first ? "tab0" : ("tab"+tabSeq);
            // Every tab forwards messages that look like JSON objects to the panel, logged with
            // its source tag. Only messages that PanelJson re-serializes are passed on.
            wv.WebMessageReceived += (s, e) => { string msg = e.TryGetWebMessageAsString(); if (msg != null && msg.StartsWith("{")) { LogDiag("[msg<-"+srcTag+"] "+msg); string obj = PanelJson(msg); if (obj != null) CallPanel("onHostMessage(" + obj + ")"); } };
            // The console tab also hands every message to OnConsoleMessage, after the forwarding
            // handler.
            if (first) wv.WebMessageReceived += (s, e) => OnConsoleMessage(e.TryGetWebMessageAsString());
            page.Controls.Add(wv);
            page.Tip = string.IsNullOrEmpty(url) ? "" : url;
            pageHost.Controls.Add(page);
            tabs.Add(page);
            // Navigation starts last so every handler is attached first. An invalid URL leaves a
            // blank tab.
            if (!string.IsNullOrEmpty(url)) { try { wv.Source = new Uri(url); } catch { } }  // 导航放在事件注册之后
        }
        // 页面消息按 JSON 对象解析后重新序列化，再交给面板
        static string PanelJson(string msg)
        {
            try
            {
                // The length limit is raised so large page messages are not rejected. Arrays,
                // scalars and invalid JSON give null and are not forwarded.
                var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var o = js.DeserializeObject(msg) as Dictionary<string, object>;
                // Re-serializing means the panel gets freshly generated JSON text rather than the
                // page's raw string.
                return o == null ? null : js.Serialize(o);
            }
            catch { return null; }
        }
        static WebView2 FindView(EdgeTab page)
        {
            // Returns the first WebView2 child of the tab, or null.
            if (page == null) return null;
            foreach (Control c in page.Controls)
            {
                var v = c as WebView2;
                if (v != null) return v;
            }
            return null;
        }
        WebView2 ActiveView()
        {
            // When no tab is selected or the selected tab has no view, falls back to the console
            // view.
            var v = FindView(tabs.SelectedTab);
            return v != null ? v : browser;
        }
    }
}
