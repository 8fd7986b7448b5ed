/*
 * Keeps the shell's web assets current in the background, resolves pending product lookups for the
 * server, installs a staged copy of the executable, and builds the window's chrome. The asset
 * update runs on a thread-pool thread: it checks the manifest's version and minimum-exe gate,
 * verifies an RSA signature over a pipe-joined canonical string, then downloads and hash-checks
 * each file before swapping it in. It records the version only when every file matches. Product
 * lookups go from SkuPoll to SkuDispatch to SkuProbeViaPage, which asks the resident page first
 * and falls back to a hidden WebView2 in SkuFetch. The shared skuBusy set stops a pid from being
 * worked twice and tells the 12 s timer whether a result has already arrived.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LiveAssistant {
    public partial class MainForm : Form {
        /// <summary>
        /// Returns at once and does the work on a pool thread. This is why DoResUpdate must marshal
        /// UI work back with BeginInvoke.
        /// </summary>
        void CheckResUpdate() {
            // 后台检查资产清单，有新版则下载落盘。不影响壳自身、不阻塞启动。
            try { ThreadPool.QueueUserWorkItem(delegate { DoResUpdate(); }); }
            catch (Exception ex) { LogDiag("res-update: schedule failed " + ex.Message); }
        }
        void DoResUpdate() {
            // 签名 manifest（RSA-SHA256）：校验通过才更新。
            // 私钥离线保存，公钥 RES_PUBKEY 内嵌进壳——服务器被攻破也伪造不了合法更新。
            var files = new[] { "assistant.html", "inject.js", "probe.js" };
            var ok = new List<string>();
            try {
                // Sets the protocol process-wide so the HTTPS downloads below negotiate TLS 1.2. A
                // failure is ignored and the default is kept.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
                string verFile = Path.Combine(dataDir, "res.version");
                string local = "";
                // A missing or unreadable version file leaves local empty, so any remote version
                // counts as new.
                try { if (File.Exists(verFile)) local = File.ReadAllText(verFile, Encoding.UTF8).Trim(); } catch {}

                // The Ticks query string differs on every call, so caches along the way cannot
                // serve a stale manifest. Any download exception falls through to the outer catch
                // and ends the run.
                string mf = ResGetText(RES_BASE + "manifest.json?t=" + DateTime.Now.Ticks);
                if (string.IsNullOrEmpty(mf)) { LogDiag("res-update: empty manifest"); return; }

                string remote = JsonStr(mf, "version");
                string minExe = JsonStr(mf, "min_exe");
                if (string.IsNullOrEmpty(remote)) { LogDiag("res-update: no version in manifest"); return; }
                // 壳太旧:资产要求更高 exe 才能跑 → 不落盘,留给自升级路径
                if (!string.IsNullOrEmpty(minExe) && CompareVer(APP_VER, minExe) < 0) {
                    LogDiag("res-update: skip, manifest needs exe>=" + minExe + " self=3.74");
                    return;
                }

                // 先验签:拿服务端带来的签名去套公钥——验证失败直接丢弃,绝不执行未签名内容
                string sig = JsonStr(mf, "sig");
                // The field order (version, min_exe, then the three hashes in this order) must
                // match what was signed. Absent fields become empty strings, so the string always
                // has five fields. Changing the file set or order here breaks verification of
                // every manifest.
                string canon = ResCanon(remote, minExe ?? "",
                    JsonStr(mf, "assistant.html") ?? "",
                    JsonStr(mf, "inject.js") ?? "",
                    JsonStr(mf, "probe.js") ?? "");
                // Verification comes before the up-to-date check, so even a no-op run only reports
                // "signature ok" after the key has accepted the manifest.
                if (!VerifyResSig(canon, sig)) {
                    LogAction("资源更新被拒绝：manifest 签名校验失败（可能被中间人篡改）");
                    return;
                }

                // Plain string equality, not CompareVer. Any remote version that differs from the
                // stored one, lower or higher, starts the per-file pass.
                if (remote == local) { LogDiag("res-update: up to date " + remote + " (signature ok)"); return; }

                foreach (var name in files) {
                    string hex = JsonStr(mf, name);
                    if (string.IsNullOrEmpty(hex)) continue;
                    string dst = Path.Combine(appDir, name);
                    bool same = false;
                    // Sha256File returns "" on any error, so a missing or unreadable local file
                    // never matches a non-empty hash. A file already on the right hash is counted
                    // without downloading.
                    try { same = File.Exists(dst) && string.Equals(Sha256File(dst), hex, StringComparison.OrdinalIgnoreCase); } catch {}
                    if (same) { ok.Add(name); continue; }
                    // Downloads go to a .new sidecar, so the live file stays untouched until the
                    // hash has been checked.
                    string tmp = dst + ".new";
                    try {
                        // Removes a leftover sidecar from an earlier failed run before downloading
                        // over it.
                        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                        ResGetFile(RES_BASE + name + "?t=" + DateTime.Now.Ticks, tmp);
                        string got = Sha256File(tmp);
                        // On a mismatch the sidecar is deleted and the name is not counted. The
                        // run then ends as partial and the version stays unwritten.
                        if (!string.Equals(got, hex, StringComparison.OrdinalIgnoreCase)) {
                            LogDiag("res-update: sha mismatch " + name + " got=" + got + " want=" + hex);
                            try { File.Delete(tmp); } catch { }
                            continue;
                        }
                        // 备份旧版,落盘新版
                        try { if (File.Exists(dst)) File.Copy(dst, dst + ".bak", true); } catch { }
                        // Overwrites in place. If this throws, the catch below logs it, drops the
                        // sidecar and leaves the name uncounted.
                        File.Copy(tmp, dst, true);
                        try { File.Delete(tmp); } catch { }
                        ok.Add(name);
                        LogDiag("res-update: updated " + name + " bytes=" + new FileInfo(dst).Length);
                    } catch (Exception ex) {
                        LogDiag("res-update: fail " + name + " " + ex.Message);
                        try { if (File.Exists(tmp)) File.Delete(tmp); } catch {}
                    }
                }
                // Only a full set records the version. After a partial run the old version stays
                // on disk, so the next start re-verifies and re-downloads only the files whose
                // hashes still differ.
                if (ok.Count == files.Length) {
                    try { File.WriteAllText(verFile, remote, Encoding.UTF8); } catch {}
                    LogDiag("res-update: all updated ver=" + remote);
                    // This runs on a pool thread, so activation is posted to the UI thread. A
                    // failure to post, for example with no window handle, is ignored.
                    try { this.BeginInvoke((Action)delegate { OnResActivated(); }); } catch {}
                } else {
                    LogDiag("res-update: partial " + ok.Count + "/" + files.Length + ", 版本号不落盘，下次启动重试");
                }
            } catch (Exception ex) { LogDiag("res-update: failed " + ex.Message); }
        }

        // ── 资产签名校验(防中间人篡改资产清单) ──
        // 服务端用离线私钥对 canon 串签名，壳内嵌公钥验签；签名不通过整个更新作废。
        static string ResCanon(string ver, string minExe, string a, string i, string p) {
            // For example, version 1.2, no min_exe and hashes A, B and C give "1.2||A|B|C".
            return (ver ?? "") + "|" + (minExe ?? "") + "|" + (a ?? "") + "|" + (i ?? "") + "|" + (p ?? "");
        }
        /// <summary>
        /// Returns false for an empty signature, bad Base64, an unloadable key or a mismatch.
        /// Exceptions are logged, not thrown. VerifyData hashes the UTF-8 bytes with SHA-256 and
        /// checks a PKCS#1 v1.5 signature against the embedded key.
        /// </summary>
        bool VerifyResSig(string canon, string sigB64) {
            try {
                if (string.IsNullOrEmpty(sigB64)) return false;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                    // RES_PUBKEY is in the XML key format, holding modulus and exponent, which
                    // FromXmlString expects.
                    rsa.FromXmlString(RES_PUBKEY);
                    byte[] data = Encoding.UTF8.GetBytes(canon);
                    byte[] sig = Convert.FromBase64String(sigB64);
                    return rsa.VerifyData(data, "SHA256", sig);
                }
            } catch (Exception ex) {
                LogDiag("res sig verify error: " + ex.Message);
                return false;
            }
        }

        static bool IsHttpUrl(string u) {
            if (string.IsNullOrWhiteSpace(u)) return false;
            Uri t;
            if (!Uri.TryCreate(u, UriKind.Absolute, out t)) return false;
            return t.Scheme == Uri.UriSchemeHttp || t.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Null or empty is rejected before the lookup in PanelPageTypes.
        /// </summary>
        static bool IsPanelPageType(string t) {
            if (string.IsNullOrEmpty(t)) return false;
            return PanelPageTypes.Contains(t);
        }
        /// <summary>
        /// Same pattern as above: membership in RapActions, with null or empty rejected first.
        /// </summary>
        static bool IsRapAction(string a) { return !string.IsNullOrEmpty(a) && RapActions.Contains(a); }

        /// <summary>
        /// Setting Proxy to null makes the request go direct rather than through the system proxy.
        /// Network errors are not caught here and propagate to the caller.
        /// </summary>
        static string ResGetText(string url) {
            using (WebClient wc = new WebClient()) {
                try { wc.Proxy = null; } catch {}
                wc.Headers[HttpRequestHeader.UserAgent] = "calrotor/3.74";
                wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                return wc.DownloadString(url);
            }
        }
        /// <summary>
        /// Same request setup as ResGetText, but writes the body straight to path. In DoResUpdate
        /// its exceptions are caught per file.
        /// </summary>
        static void ResGetFile(string url, string path) {
            using (WebClient wc = new WebClient()) {
                try { wc.Proxy = null; } catch {}
                wc.Headers[HttpRequestHeader.UserAgent] = "calrotor/3.74";
                wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                wc.DownloadFile(url, path);
            }
        }
        /// <summary>
        /// Produces 64 lowercase hex characters, or "" on any error. Callers compare
        /// case-insensitively. FileShare.ReadWrite lets it hash a file that another process still
        /// has open for writing.
        /// </summary>
        static string Sha256File(string path) {
            try {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (SHA256 sha = SHA256.Create()) {
                    byte[] h = sha.ComputeHash(fs);
                    var sb = new StringBuilder(h.Length * 2);
                    foreach (byte b in h) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            } catch { return ""; }
        }
        // 版本号数值比较:1.0 < 1.10;逐段转 int,缺省视为 0
        static int CompareVer(string a, string b) {
            string[] aa = (a ?? "").Split('.');
            string[] bb = (b ?? "").Split('.');
            // Missing segments count as 0 and so does any segment that fails to parse. "1" equals
            // "1.0", "1.beta" equals "1.0", and "3.10" vs "3.9" returns 1 because 10 > 9.
            int n = Math.Max(aa.Length, bb.Length);
            for (int i = 0; i < n; i++) {
                int x = 0, y = 0;
                if (i < aa.Length) int.TryParse(aa[i], out x);
                if (i < bb.Length) int.TryParse(bb[i], out y);
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// Does nothing until lic is logged in. The callback may arrive off the UI thread, so
        /// dispatch is marshalled with BeginInvoke. Null or empty lists are dropped.
        /// </summary>
        void SkuPoll() {
            if (lic == null || !lic.LoggedIn) return;
            lic.FetchSkuPending(delegate(List<Dictionary<string, object>> list) {
                if (list == null || list.Count == 0) return;
                if (this.InvokeRequired) { try { this.BeginInvoke((Action)delegate { SkuDispatch(list); }); } catch { } }
                else SkuDispatch(list);
            });
        }
        /// <summary>
        /// Entries without a pid, or whose pid is already in skuBusy, are skipped. The pid is added
        /// before the probe starts, so a later poll that repeats it while work is pending starts no
        /// second lookup.
        /// </summary>
        void SkuDispatch(List<Dictionary<string, object>> list) {
            foreach (var it in list) {
                string pid = it.ContainsKey("pid") ? Convert.ToString(it["pid"]) : "";
                string url = it.ContainsKey("url") ? Convert.ToString(it["url"]) : "";
                if (string.IsNullOrEmpty(pid) || skuBusy.Contains(pid)) continue;
                skuBusy.Add(pid);
                LogAction("收到商品读取请求：" + pid + "（网页端粘的链接）");
                SkuProbeViaPage(pid, url);
            }
        }
        // 兜底路径：常驻页面不可用 / probe 超时 → 开隐藏 WebView2 直接读
        void SkuFetch(string pid, string givenUrl = "") {
            WebView2 w = new WebView2(); w.Visible = false; w.Width = 900; w.Height = 700;
            try { w.CreationProperties = NewProps(); } catch { }
            try { Controls.Add(w); } catch { }
            // A given URL is used only when it starts with "http". Otherwise the product page
            // address is built from pid.
            string url = !string.IsNullOrEmpty(givenUrl) && givenUrl.StartsWith("http") ? givenUrl : ("https://haohuo.jinritemai.com/views/product/item2?id=" + pid);
            bool done = false;
            // The done flag makes this run at most once, even when later navigations or errors
            // call it again. A name shorter than four characters counts as a failure and is posted
            // as an empty name. Stock is always posted as 0 on this path.
            Action<string, string> finish = delegate(string name, string price) {
                if (done) return; done = true;
                skuBusy.Remove(pid);
                bool ok = !string.IsNullOrEmpty(name) && name.Length >= 4;
                try { lic.PostSkuFill(pid, ok ? name : "", price ?? "", 0); } catch { }
                if (ok) LogAction("商品已读回（隐藏窗兜底）：" + name + (string.IsNullOrEmpty(price) ? "" : "（¥" + price + "）"));
                try { Controls.Remove(w); w.Dispose(); } catch { }
            };
            // If initialization failed, CoreWebView2 is null and Navigate throws. The catch calls
            // finish, so the pid is still released and reported.
            w.CoreWebView2InitializationCompleted += delegate(object sender, CoreWebView2InitializationCompletedEventArgs e) {
                try { w.CoreWebView2.Settings.AreDevToolsEnabled = false; } catch { }
                try { w.CoreWebView2.Navigate(url); } catch { finish("", ""); }
            };
            // Once finish has run, later navigation events do nothing. The handler is async, so
            // every error inside must be caught here; the catch below does this.
            w.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
                if (done) return;
                try {
                    await Task.Delay(2800); // 让内嵌 JSON 渲染完
                    // 首选：商品名 + 价（与页面同源的 <script> 数据）
                    string outObj = await w.CoreWebView2.ExecuteScriptAsync(
                        "(function(){var f=function(s){try{var re=/" + SkuRe.Js("n") + "(.{1,120}?)" + SkuRe.Js("nMid") + SkuRe.Js("nTail") + "/;var m=s.match(re);return m?JSON.parse(m[1]):''}catch(e){return ''}};var p=f(document.documentElement.innerHTML);if(!p)return '';try{p=decodeURIComponent(p)}catch(e){}return p})()");
                    outObj = outObj ?? "";
                    // ExecuteScriptAsync returns the result JSON-encoded, so a string arrives
                    // wrapped in quotes. An empty result becomes "" here, has no pipe, and leads
                    // to the DOM fallback.
                    string pp = outObj.Trim('"');
                    int pi = pp.IndexOf("|");
                    // The first script returns "name|amount"; the amount is in cents, so 12999
                    // becomes "129.99".
                    if (pi >= 0) {
                        // A missing, zero or unparsable amount gives an empty price. "0.##" drops
                        // trailing zeros, so 1990 becomes "19.9" and 2000 becomes "20".
                        int cents = 0;
                        int.TryParse(pp.Substring(pi + 1), out cents);
                        finish(pp.Substring(0, pi), cents > 0 ? (cents / 100m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : ""); return;
                    }
                    // 兜底：DOM 里带「商品名」的节点 + 价格节点
                    string outObj2 = await w.CoreWebView2.ExecuteScriptAsync(
                        "(function(){var n='';var all=document.querySelectorAll('*');for(var i=0;i<all.length;i++){var t=all[i].textContent||'';var ix=t.indexOf('商品名');if(ix>=0){var rest=t.slice(ix+3).replace(/^[\\s：:]+/,'');var e=/" + SkuRe.Js("end") + "/.exec(rest);n=(e?rest.slice(0,e.index):rest).replace(/^[\\s：:]+|[\\s：:]+$/g,'');break}};var pe=document.querySelector('.m-price-item-special');var r='';if(pe){var ts=pe.querySelectorAll('div');for(var j=0;j<ts.length;j++){var v=(ts[j].textContent||'').replace(/[^0-9.]/g,'');if(v){r=v;break}}};var out={n:n,p:r};return JSON.stringify(out)})()");
                    outObj2 = outObj2 ?? "";
                    // The script itself returns JSON.stringify output, and ExecuteScriptAsync
                    // encodes that again. Deserializing once yields the inner JSON text for the
                    // regexes below.
                    string json = new JavaScriptSerializer().Deserialize<string>(outObj2) ?? "";   // the result comes back as a JSON string
                    // A missing key leaves the group empty. finish then treats the empty name as a
                    // failure and still releases the pid.
                    string gn = Regex.Match(json, "\"n\"\\s*:\\s*\"(.*?)\"").Groups[1].Value.Replace("\\\"", "\"");
                    string pr = Regex.Match(json, "\"p\"\\s*:\\s*\"(.*?)\"").Groups[1].Value;
                    finish(gn, pr);
                } catch (Exception ex) { LogDiag("sku fetch failed: " + ex.Message); finish("", ""); }
            };
            // With a null environment the control uses the CreationProperties set above. The call
            // is not awaited; failures after this point show up in the InitializationCompleted
            // handler.
            try { w.EnsureCoreWebView2Async(null); } catch { finish("", ""); }
        }
        // 优先让常驻浏览器页执行 skuProbe；页面不可用 → 直接 SkuFetch；12s 无结果 → SkuFetch 隐藏窗兜底。
        void SkuProbeViaPage(string pid, string url) {
            var pb = browser; bool used = false;
            try {
                if (pb != null && pb.CoreWebView2 != null) {
                    // The pid is serialized as a JS string literal, so quotes in it are escaped.
                    // If the page has no __rapDispatch, the && makes the call a no-op. It still
                    // counts as used, so only the timer's fallback will produce a result.
                    string cmd = "window.__rapDispatch && window.__rapDispatch({action:'skuProbe',id:" + new JavaScriptSerializer().Serialize(pid) + "})";
                    pb.ExecuteScriptAsync(cmd); used = true;
                }
            } catch (Exception ex) { LogDiag("skuProbe via page failed: " + ex.Message); }
            if (!used) { SkuFetch(pid, url); return; }
            // A WinForms timer ticks on the UI thread. Stopping it in the first tick makes it
            // one-shot. If OnSkuInfo has already removed the pid, the tick does nothing; otherwise
            // the hidden-window lookup starts.
            System.Windows.Forms.Timer tmr = new System.Windows.Forms.Timer(); tmr.Interval = 12000;
            tmr.Tick += delegate {
                tmr.Stop(); tmr.Dispose();
                if (skuBusy.Contains(pid)) { LogDiag("skuProbe probe no-result, fallback hidden browser " + pid); skuBusy.Remove(pid); SkuFetch(pid, url); }
            };
            tmr.Start();
        }
        /// <summary>
        /// Expects a JSON object with pid, name, price, ok, stock and msg. ok must be a JSON
        /// boolean true, since bool.ToString gives "True"; the string "true" does not pass. A
        /// non-numeric stock becomes 0.
        /// </summary>
        void OnSkuInfo(string json) {
            try {
                var ser = new JavaScriptSerializer();
                var dic = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (dic == null) return;
                string pid = dic.ContainsKey("pid") ? Convert.ToString(dic["pid"]) : "";
                string name = dic.ContainsKey("name") ? Convert.ToString(dic["name"]) : "";
                string price = dic.ContainsKey("price") ? Convert.ToString(dic["price"]) : "";
                bool ok = dic.ContainsKey("ok") && Convert.ToString(dic["ok"]) == "True";
                int stock = 0;
                if (dic.ContainsKey("stock")) int.TryParse(Convert.ToString(dic["stock"]), out stock);
                if (string.IsNullOrEmpty(pid)) return;
                // Uses the same four-character rule as SkuFetch. On failure the pid stays in
                // skuBusy, so the 12 s timer in SkuProbeViaPage still falls back to the hidden
                // window.
                if (ok && name.Length >= 4) {
                    skuBusy.Remove(pid);
                    lic.PostSkuFill(pid, name, price, stock);
                    LogAction("商品已读回：" + name + (price != "" ? "（¥" + price + "）" : "") + (stock > 0 ? " 库存 " + stock : ""));
                    SetStatus("商品已读回：" + name);
                }
                else LogDiag("sku-info 未取到：" + (dic.ContainsKey("msg") ? Convert.ToString(dic["msg"]) : ""));
            } catch (Exception ex) { LogDiag("sku-info parse failed: " + ex.Message); }
        }
        /// <summary>
        /// Acts only when the running exe sits in a folder named UpdateStagingDirName. For
        /// root\a\staging\x.exe, installDir is root\a and the target is the fixed exe name in root.
        /// If that target does not exist, nothing happens.
        /// </summary>
        void TryApplySelfUpdate() {
            // 若自身运行在更新暂存目录中：把自己复制到上两级目录的主程序位置并重启。
            string me = null;
            try { me = Application.ExecutablePath; } catch { return; }
            string dir = Path.GetDirectoryName(me) ?? "";
            if (!string.Equals(Path.GetFileName(dir), UpdateStagingDirName, StringComparison.OrdinalIgnoreCase)) return;
            string installDir = Path.GetDirectoryName(dir) ?? "";
            string rootDir = Path.GetDirectoryName(installDir) ?? "";
            string target = Path.Combine(rootDir, "dralato.exe");
            if (!File.Exists(target)) return;
            LogAction("自助更新：检测到更新包，开始替换 " + target);

            // 关掉所有其他本壳 exe（避免占用），每个最多等 6s
            string baseName = Path.GetFileNameWithoutExtension(target);
            // Ends every process sharing the target's base name so the file is released, waiting
            // up to 6 s each. Errors such as access denied or the process already being gone are
            // ignored.
            foreach (var p in Process.GetProcessesByName(baseName)) {
                try {
                    // The staged exe may share the target's base name, so the current process is
                    // excluded to avoid killing itself.
                    if (p.Id == Process.GetCurrentProcess().Id) continue;
                    p.Kill(); p.WaitForExit(6000);
                } catch { }
            }

            bool replaced = false;
            // Retries up to 24 times, 500 ms apart, which is about 12 s of waiting for a lock to
            // clear.
            for (int i = 0; i < 24 && !replaced; i++) {
                try { File.Copy(me, target, true); replaced = true; }
                catch { Thread.Sleep(500); }
            }
            if (!replaced) {
                LogAction("自助更新：替换失败（文件被占用），请手动覆盖");
                MessageBox.Show("自动更新失败：旧文件被占用。\n请关闭所有「dralato」窗口后，手动把下载好的 exe 复制到安装目录。",
                    "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            LogAction("自助更新：替换成功，启动新版本");
            try {
                // Starts the replaced exe with the root folder as working directory, so relative
                // paths resolve there.
                var psi = new ProcessStartInfo(target);
                psi.UseShellExecute = true;
                psi.WorkingDirectory = rootDir;
                Process.Start(psi);
            } catch (Exception ex) { LogAction("自助更新：启动失败 " + ex.Message); }
            try { File.Delete(me); } catch { }
            // Ends the process immediately, so only the newly started copy stays running.
            Environment.Exit(0);
        }
        // ── UI construction ──
        void BuildUi() {
            // The Segoe UI font is set before any child is created, so controls that take
            // this.Font, such as the status bar below, pick it up.
            this.Font = new Font("Segoe UI", 9f);

            // 顶区 = 标题栏 + 导航/地址栏，合并在同一个宿主面板 (chromeHost) 里；标签栏用自绘的 EdgeTabs。
            chromeHost = new Panel();
            // The 96 px top area holds caption and addrBar. Neither is given Dock or bounds here.
            chromeHost.Dock = DockStyle.Top; chromeHost.Height = 96; chromeHost.BackColor = Chrome.Strip;

            // caption：品牌 + 标签 + 窗口按钮（与 chrome 同底）
            caption = new Panel(); caption.BackColor = Chrome.Strip;
            addrBar = new Panel(); addrBar.BackColor = Color.White;
            addrBar.Paint += AddrBar_Paint;

            // 品牌章 + 品牌名
            // 品牌图标：优先用 brand16/32.png，拿不到再退回 exe 自带图标或 app.ico。
            brandImg = BrandImage(16);
            // brandImg may be null when no image source works; Caption_Paint then draws a gold
            // circle in its place.
            caption.Paint += Caption_Paint;
            lblBrand = new Label(); lblBrand.Text = "dralato";
            lblBrand.AutoSize = false;
            lblBrand.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
            lblBrand.ForeColor = Chrome.Ink; lblBrand.BackColor = Color.Transparent;
            lblBrand.TextAlign = ContentAlignment.MiddleLeft;

            // 自绘标签栏（EdgeTabs）
            tabs = new EdgeTabs();
            // 切标签时更新地址框并聚焦对应页面
            tabs.SelectedIndexChanged += (s1, e1) => { UpdateUrlBox(); try { var v = FindView(tabs.SelectedTab); if (v != null) v.Focus(); } catch { } };
            // 新建 / 关闭标签
            tabs.NewTabRequested += (s1, e1) => NewTab(null);
            tabs.CloseRequested += (s1, t1) => CloseTab(t1);
            // 空白区左键按下 → 拖动窗口 + 双击最大化 / 还原。
            // EdgeTabs 自身不操作 Form，而是冒泡到这里。
            tabs.EmptyAreaPressed += (s1, e1) => { if (e1.Button == MouseButtons.Left) CaptionDown(e1.Location, e1.Clicks); };
            // Moves and releases over the tab strip are forwarded too, so a drag that started in
            // its empty area keeps moving the window. Only the left button counts.
            tabs.MouseMove += (s1, e1) => { if (e1.Button == MouseButtons.Left) CaptionMove(e1.Location); };
            tabs.MouseUp += (s1, e1) => { if (e1.Button == MouseButtons.Left) CaptionUp(); };
            // 窗口按钮（Win10 / Win11 风）
            btnMin = new CaptionButton(CaptionButton.BtnKind.Minimize, "最小化");
            btnMax = new CaptionButton(CaptionButton.BtnKind.Maximize, "最大化 / 还原");
            btnClose = new CaptionButton(CaptionButton.BtnKind.Close, "关闭");
            btnMin.Click += (s2, e2) => { WindowState = FormWindowState.Minimized; };
            btnMax.Click += (s2, e2) => ToggleMaximize();
            btnClose.Click += (s2, e2) => Close();

            // 品牌名 / 标签 / 窗口按钮加到 caption
            caption.Controls.AddRange(new Control[] { lblBrand, tabs, btnMin, btnMax, btnClose });
            // caption 空白区拖动 / 双击最大化
            MouseEventHandler capDown = (s2, e2) => { if (e2.Button == MouseButtons.Left) CaptionDown(e2.Location, e2.Clicks); };
            MouseEventHandler capMove = (s2, e2) => { if (e2.Button == MouseButtons.Left) CaptionMove(e2.Location); };
            MouseEventHandler capUp  = (s2, e2) => { if (e2.Button == MouseButtons.Left) CaptionUp(); };
            caption.MouseDown += capDown; caption.MouseMove += capMove; caption.MouseUp += capUp;
            // lblBrand 与 caption 同底色透明控件，会拦截 caption 的鼠标事件，所以单独挂一遍
            lblBrand.MouseDown += capDown; lblBrand.MouseMove += capMove; lblBrand.MouseUp += capUp;

            // 导航 / 地址栏
            btnBack   = new NavButton("\uE72B", "后退");
            btnFwd    = new NavButton("\uE72A", "前进");
            btnReload = new NavButton("\uE72C", "刷新");
            btnHome   = new NavButton("\uE80F", "打开百应直播中控台（控制台首页）");
            btnGo     = new NavButton("\uE724", "前往（回车）");
            btnStar   = new NavButton("\uE734", "收藏 / 取消收藏（右键看收藏夹）");
            btnPanel  = new NavButton("\uE8A0", "显示 / 隐藏右侧助手面板");
            btnTop    = new NavButton("", "窗口置顶");
            // Shows text instead of a glyph and toggles a checked state. Its CheckChanged below
            // drives TopMost.
            btnTop.Caption = "置顶"; btnTop.Checkable = true;
            urlBox = new UrlField(); urlBox.Text = HOME; urlBox.TipText = "输入网址后回车";
            favMenu = new ContextMenuStrip();

            btnBack.Click += (s2, e2) => { try { ActiveView().GoBack(); } catch { } };
            btnFwd.Click  += (s2, e2) => { try { ActiveView().GoForward(); } catch { } };
            btnReload.Click += (s2, e2) => { try { ActiveView().Reload(); } catch { } };
            // If the page's core does not exist yet, CoreWebView2 is null and Navigate throws. The
            // fallback sets Source, which the control navigates to once its core is ready.
            btnHome.Click += (s2, e2) => { var wv = ActiveView();
                try { wv.CoreWebView2.Navigate(HOME); } catch { try { wv.Source = new Uri(HOME); } catch { } }
            };
            btnGo.Click += (s2, e2) => NavigateUrl(urlBox.Text, ActiveView());
            // SuppressKeyPress stops Enter from also reaching the text box as a keystroke.
            urlBox.Input.KeyDown += (s2, e2) => { if (e2.KeyCode == Keys.Return) { NavigateUrl(urlBox.Text, ActiveView()); e2.SuppressKeyPress = true; } };
            btnPanel.Click += (s2, e2) => TogglePanel();
            btnStar.Click += (s2, e2) => ToggleFavorite();
            // 右键收藏按钮 → 收藏夹菜单
            btnStar.MouseUp += (s2, e2) => { if (e2.Button != MouseButtons.Right) return; FillFavMenu(); favMenu.Show(btnStar, new Point(0, btnStar.Height - 6)); };
            // Keeps the panel page in step by sending {"type":"topmost","value":true|false}
            // through CallPanel.
            btnTop.CheckChanged += (s2, e2) => { TopMost = btnTop.Checked; CallPanel("onHostMessage({\"type\":\"topmost\",\"value\":" + (btnTop.Checked ? "true" : "false") + "})"); };

            addrBar.Controls.AddRange(new Control[] { btnBack, btnFwd, btnReload, btnHome, urlBox, btnGo, btnStar, btnPanel, btnTop });

            // chromeHost：caption（窗口按钮/标签）+ addrBar（导航/地址）
            chromeHost.Controls.Add(caption);
            chromeHost.Controls.Add(addrBar);

            // ▸ 状态栏（轻量，把操作/诊断明细收纳底部，不占助手空间）
            statusBar = new StatusStrip();
            statusBar.Dock = DockStyle.Bottom; statusBar.BackColor = Color.FromArgb(249, 249, 250);
            statusBar.SizingGrip = false; statusBar.GripStyle = ToolStripGripStyle.Hidden;
            statusBar.Font = this.Font;
            stInfo = new ToolStripStatusLabel("就绪。左侧第一个标签页登录百应中控台后，右侧助手即可联动。");
            stInfo.ForeColor = Color.FromArgb(96, 104, 112);
            statusBar.Items.Add(stInfo);

            // 可拖拽分屏：左侧页面 | 右侧助手面板
            // 标签栏在最顶（chromeHost），左侧是独立的 pageHost（只装 WebView2 们）
            pageHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            // FixedPanel.Panel2 keeps the right panel's width when the window resizes, so the page
            // side absorbs the change. Vertical orientation places the two panels side by side.
            split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.FixedPanel = FixedPanel.Panel2;
            split.Orientation = Orientation.Vertical;
            split.SplitterWidth = 4; split.BackColor = Color.FromArgb(236, 238, 243);
            split.Panel1.Controls.Add(pageHost);
            // 右侧面板用 WebView2：内建浏览器，不依赖系统浏览器内核。
            panel = new WebView2(); panel.Dock = DockStyle.Fill;
            split.Panel2.Controls.Add(panel);

            // The Fill control is added first and the edge bars after. WinForms docks from the
            // last added, so the top and bottom bars claim their space before split fills the
            // rest.
            this.Controls.Add(split);
            this.Controls.Add(chromeHost);  // Top
            this.Controls.Add(statusBar);   // Bottom

            // 最大化/还原时重排标题区 + 同步最大化按钮 + 收紧 split
            this.Resize += (s2, e2) => {
                try {
                    LayoutChrome();
                    bool zmNow = IsZoomed(this.Handle);
                    if (btnMax != null) btnMax.IsMaximized = zmNow;
                    // 还原事件兜底
                    if (zmNow) zoomed = true;
                    else if (zoomed && !inUserMove) {
                        zoomed = false;
                        // 还原后窗口尺寸异步恢复，BeginInvoke 延后执行 ApplyNormalSize
                        try { this.BeginInvoke((Action)ApplyNormalSize); } catch { ApplyNormalSize(); }
                    }
                    ClampSplitter();
                } catch { }
            };
            // ResizeBegin and ResizeEnd bracket user moves and sizing. A restore caused by
            // dragging a maximized window therefore sets no normal size.
            ResizeBegin += (s2, e2) => { inUserMove = true; };
            ResizeEnd += (s2, e2) => { inUserMove = false; };
            // 右侧面板最小宽度 560
            try { split.Panel2MinSize = 560; }
            catch (Exception splitMinEx) { LogDiag("panel2minsize failed: " + splitMinEx.Message); }
            // 显示后重排并记录分屏尺寸
            Shown += (s3, e3) => {
                // Sizes are final only after the form is shown, so layout and splitter clamping
                // run again here and the resulting widths are logged.
                try {
                    LayoutChrome();
                    ClampSplitter();
                    LogDiag("shown: w=" + split.Width + " d=" + split.SplitterDistance
                        + " p1=" + split.Panel1.Width + " p2=" + split.Panel2.Width
                        + " collapsed=" + split.Panel2Collapsed);
                } catch (Exception se) { LogDiag("shown clamp failed: " + se.Message); }
            };
            // 首次就绪布局（此时窗体尚未显示，仅做预排）
            try { LayoutChrome(); ClampSplitter(); } catch { }
            // Logs the pre-show split state so it can be compared with the "shown" line above.
            LogDiag("split diag: w=" + split.Width + " d=" + split.SplitterDistance
                + " p2min=" + split.Panel2MinSize + " collapsed=" + split.Panel2Collapsed
                + " p1=" + split.Panel1.Width + " p2=" + split.Panel2.Width);
        }
        // ── 品牌图 ──
        Image BrandImage(int size) {
            // Tries brand16.png for sizes up to 16 and brand32.png above that, then the
            // executable's associated icon, then app.ico. The app.ico file is reached only when no
            // icon comes back from the executable. Every source is redrawn into a new size×size
            // bitmap owned by the caller. The method returns null if every source fails or
            // anything throws.
            try {
                string f = Path.Combine(appDir, size <= 16 ? "brand16.png" : "brand32.png");
                if (File.Exists(f)) {
                    using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read)) {
                        using (var img = Image.FromStream(fs)) {
                            // An image from FromStream needs its stream for its whole life.
                            // Drawing it into a new bitmap lets both the stream and the source
                            // image be disposed here.
                            var bmp = new Bitmap(size, size);
                            using (var g = Graphics.FromImage(bmp)) {
                                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                g.DrawImage(img, 0, 0, size, size);
                            }
                            return bmp;
                        }
                    }
                }
                using (var ic = Icon.ExtractAssociatedIcon(Application.ExecutablePath)) {
                    if (ic != null) {
                        using (var src = ic.ToBitmap()) {
                            var bmp = new Bitmap(size, size);
                            using (var g = Graphics.FromImage(bmp)) {
                                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                g.DrawImage(src, 0, 0, size, size);
                            }
                            return bmp;
                        }
                    }
                }
                string icoFile = Path.Combine(appDir, "app.ico");
                if (File.Exists(icoFile)) {
                    using (var ic = new Icon(icoFile)) {
                        using (var src = ic.ToBitmap()) {
                            var bmp = new Bitmap(size, size);
                            using (var g = Graphics.FromImage(bmp)) {
                                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                g.DrawImage(src, 0, 0, size, size);
                            }
                            return bmp;
                        }
                    }
                }
            } catch (Exception ex) { LogDiag("brand icon failed: " + ex.Message); }
            return null;
        }
        void Caption_Paint(object sender, PaintEventArgs e) {
            var g = e.Graphics;
            // Centers the 16 px mark vertically: a 32 px caption gives y = 8. The icon and the
            // fallback circle share the same 13 px left inset.
            int y = (caption.Height - 16) / 2;
            if (brandImg != null) {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(brandImg, new Rectangle(13, y, 16, 16));
            } else {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(Chrome.Gold)) g.FillEllipse(b, 13, y, 16, 16);
            }
        }
    }
}
