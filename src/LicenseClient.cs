/*
 * Keeps a licensing session for the app. It signs in against a REST service, stores the returned
 * token and plan data encrypted with the current Windows user's DPAPI key, and pushes a JSON
 * status snapshot plus a title string to UI callbacks. Every request goes through Post, which adds
 * the bearer token and device header, logs a redacted reply, and clears the session on a 401.
 * Reporting methods send in the background without waiting, and fetch methods answer through
 * callbacks with fallback JSON when signed out or offline. Ensure is the entry point: it loads the
 * saved state, then either switches to the free plan or starts a heartbeat timer and a timer that
 * resends an on-disk queue of packs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LiveAssistant
{
    /// <summary>授权对接：登录 / 心跳 / 本地加密持久化 / 功能开关（plan+features）。</summary>
    public class LicenseClient
    {
        /// <summary>
        /// Read once when the type is initialized, so changing the environment variable later has
        /// no effect; Post builds every URL as BASE plus a path such as "/auth/login".
        /// </summary>
        public static readonly string BASE = Environment.GetEnvironmentVariable("LA_API_BASE") ?? "https://www.service.example/api/v1";   // LA_API_BASE 可改
        public const string BOARD = "https://www.service.example/board/";

        /// <summary>免费版开关。true = 无需登录、不弹登录窗、功能全开。</summary>
        public static readonly bool FreeMode = true;

        // 共享 HttpClient：TLS12、不走代理、gzip/deflate 解压。
        private static readonly HttpClient http = CreateHttp();
        /// <summary>
        /// Folder that holds license.dat, device.id, report-queue.json and report-queue.fail.json.
        /// </summary>
        private readonly string dir;
        private readonly Action<string> log;                  // 诊断 → live-panel.log
        private readonly Action<string> logAct;               // 行为 → act-log.txt
        /// <summary>
        /// Called inside try/catch in PushToPanel, so a sink that throws does not stop the title
        /// update that follows.
        /// </summary>
        private readonly Action<string> toPanel;              // 推授权状态到抖音页 UI
        private readonly Action<string> onTitle;              // 标题栏文字

        /// <summary>
        /// A non-empty Token is what LoggedIn and the fetch methods test; Login, Heartbeat,
        /// LoadLocal, ClearLocal and Ensure all write these fields.
        /// </summary>
        public string Token = "", Email = "", Nickname = "", Plan = "", Level = "", LevelName = "", Expire = "";
        /// <summary>
        /// Stays null when the server sends no days_left or an empty one; TitleText then adds no
        /// day count.
        /// </summary>
        public int? DaysLeft = null;
        public bool Expired = false, Revoked = false;
        /// <summary>
        /// Only overwritten when the server value parses as a number, so a bad value keeps the
        /// previous discount.
        /// </summary>
        public double DiscountOther = 1.0;   // 1 = 无折扣（API 返回字符串，别用 Convert.ToInt32 —— 那会异常）
        /// <summary>
        /// Replaced as a whole by LoadLocal and ApplyLicense, never merged, so keys missing from
        /// the newest reply disappear.
        /// </summary>
        public Dictionary<string, bool> Features = new Dictionary<string, bool>();
        /// <summary>
        /// Set only in Post's catch; Login and Register append it to their network error text.
        /// </summary>
        public string LastError = "";
        public Action<string> OnNeedLogin;   // 过期/吊销 → 要 form 弹登录（公共，不用事件）
        public Action<string> OnScript;      // /script/active 回调（后台线程调用，收到 JSON 字符串）
        public Action<string> OnScriptList;  // /script/list 回调（后台线程调用，收到 JSON 字符串）
        /// <summary>
        /// Stops a heartbeat from starting while an earlier one is still awaiting the server, for
        /// example when a timer tick lands during a slow call.
        /// </summary>
        private bool busy = false;
        /// <summary>
        /// These resolve to Windows Forms timers, so their ticks run on the UI thread; StartTimers
        /// creates each one at most once.
        /// </summary>
        private Timer beat, queueTimer;

        /// <summary>
        /// Passes a null title sink, which makes PushToPanel skip the title update.
        /// </summary>
        public LicenseClient(string dataDir, Action<string> logDiag, Action<string> logAction, Action<string> sendToPanel)
            : this(dataDir, logDiag, logAction, sendToPanel, null) { }

        public LicenseClient(string dataDir, Action<string> logDiag, Action<string> logAction, Action<string> sendToPanel, Action<string> titleSink)
        {
            this.dir = dataDir; this.log = logDiag; this.logAct = logAction; this.toPanel = sendToPanel; this.onTitle = titleSink;
        }

        // HttpClient：TLS12 + 不走代理 + 自动解压，超时 20 秒。
        static HttpClient CreateHttp()
        {
            // ServicePointManager is process-wide, so this TLS 1.2 setting also applies to other
            // .NET web requests made in the same process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // With UseProxy false, requests ignore the system proxy settings.
            var h = new HttpClient(new HttpClientHandler {
                UseProxy = false, Proxy = null,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            // A request that runs past 20 seconds throws, which Post catches and turns into a null
            // result.
            h.Timeout = TimeSpan.FromSeconds(20);
            return h;
        }

        public bool LoggedIn { get { return !string.IsNullOrEmpty(Token); } }
        /// <summary>
        /// Returns true only when the key exists and is true; unknown features count as off.
        /// </summary>
        public bool Feature(string name) { bool v; return Features.TryGetValue(name, out v) && v; }

        string LicPath { get { return Path.Combine(dir, "license.dat"); } }
        string DeviceIdPath { get { return Path.Combine(dir, "device.id"); } }

        /// <summary>设备指纹：优先读 device.id；没有则用机器名|系统版本|CPU核数的哈希生成，并落盘复用。</summary>
        public string DeviceFingerprint()
        {
            // Any read error falls through to regeneration; an ID shorter than 16 characters after
            // trimming is also ignored.
            try
            {
                if (File.Exists(DeviceIdPath))
                {
                    string s = File.ReadAllText(DeviceIdPath, Encoding.UTF8).Trim();
                    if (s.Length >= 16) return s;  // 读到有效 ID 就用它
                }
            }
            catch { }
            // 首次生成：用 机器名|系统版本|CPU核数 的哈希凑一个 32 位 hex ID，然后写盘复用
            string raw = Environment.MachineName + "|" + Environment.OSVersion.VersionString + "|" + Environment.ProcessorCount;
            string fp;
            using (SHA256 s = SHA256.Create())
            {
                byte[] h = s.ComputeHash(Encoding.UTF8.GetBytes(raw));
                var sb = new StringBuilder();
                // Takes the first 16 of the 32 hash bytes as two lowercase hex digits each, giving
                // a 32-character ID; a byte of 10 becomes "0a".
                for (int i = 0; i < 16; i++) sb.Append(h[i].ToString("x2"));
                fp = sb.ToString();
            }
            // If the write fails, the next call hashes the same inputs again and gets the same ID
            // as long as the machine name, OS version and core count stay the same.
            try { File.WriteAllText(DeviceIdPath, fp, Encoding.UTF8); } catch { }  // 落盘失败也不影响，用 hash 兜底
            return fp;
        }


        /// <summary>
        /// Saves only token, email, nickname, plan, expiry and features; Level, LevelName, DaysLeft
        /// and DiscountOther are not stored and stay at their defaults after a reload until the
        /// next login or heartbeat refreshes them.
        /// </summary>
        void SaveLocal()
        {
            try
            {
                var o = new Dictionary<string, object> { { "token", Token }, { "email", Email }, { "nickname", Nickname }, { "plan", Plan }, { "expire", Expire }, { "features", Features }, { "saved_at", DateTime.Now.ToString("s") } };
                string json = new JavaScriptSerializer().Serialize(o);
                byte[] data = Encoding.UTF8.GetBytes(json);
                // CurrentUser scope ties the file to this Windows user profile, so another account
                // cannot decrypt it and LoadLocal logs the failure.
                byte[] enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(LicPath, enc);
            }
            catch (Exception ex) { log("license save failed: " + ex.Message); }
        }

        /// <summary>
        /// On a missing file, decryption failure or bad JSON, the fields keep their current values;
        /// it does not clear them.
        /// </summary>
        void LoadLocal()
        {
            try
            {
                if (!File.Exists(LicPath)) return;
                byte[] enc = File.ReadAllBytes(LicPath);
                byte[] data = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                var o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
                if (o == null) return;
                Token = Str(o, "token"); Email = Str(o, "email"); Nickname = Str(o, "nickname"); Plan = Str(o, "plan"); Expire = Str(o, "expire");
                object f;
                // JavaScriptSerializer turns nested JSON objects into Dictionary<string, object>,
                // so features are only replaced when the saved value is an object.
                if (o.TryGetValue("features", out f) && f is Dictionary<string, object>)
                {
                    Features = new Dictionary<string, bool>();
                    // A JSON true comes back as a bool whose ToString is "True", so lowercasing
                    // lets both booleans and the string "true" count as on.
                    foreach (var kv in (Dictionary<string, object>)f) Features[kv.Key] = kv.Value != null && kv.Value.ToString().ToLower() == "true";
                }
            }
            catch (Exception ex) { log("license load failed: " + ex.Message); }
        }

        /// <summary>
        /// A missing key or a null value gives an empty string, never null.
        /// </summary>
        static string Str(Dictionary<string, object> o, string k) { object v; return o.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }
        // 昵称在根对象 user.nickname（License 顶层不一定含昵称）→ 从根 user 兜底读一把。
        static string NickFromRoot(Dictionary<string, object> root)
        {
            // Only used by Login, after ApplyLicense would not yet have run, so the nickname can
            // come from the reply's top-level user object.
            object u;
            if (root.TryGetValue("user", out u) && u is Dictionary<string, object>)
            {
                object x;
                if (((Dictionary<string, object>)u).TryGetValue("nickname", out x) && x != null)
                    return x.ToString().Trim();
            }
            return "";
        }

        public string DisplayName()
        {
            // A nickname from the login reply or the license object wins over the email.
            if (!string.IsNullOrEmpty(Nickname)) return Nickname;   // 后端存了昵称就用昵称
            return MaskEmail(Email);                                // 否则打码邮箱
        }

        /// <summary>打码邮箱：ab***@q.com（保留首尾，不暴露完整邮箱）</summary>
        public static string MaskEmail(string email)
        {
            if (string.IsNullOrEmpty(email)) return "未登录";
            // LastIndexOf splits at the last '@', so a local part that contains '@' is kept whole.
            int at = email.LastIndexOf('@');
            // No '@', or '@' as the first character, returns the input unchanged.
            if (at < 1) return email;                               // 不是标准邮箱，原样返回
            string local = email.Substring(0, at), dom = email.Substring(at);
            // Local parts of up to 4 characters keep only their first character: local part "abc"
            // gives "a***" followed by the domain.
            if (local.Length <= 4) return (local.Length > 0 ? local.Substring(0, 1) : "***") + "***" + dom;
            // Longer local parts keep two characters at each end: "abcdefg" becomes "ab****fg"
            // followed by the domain starting at '@'.
            return local.Substring(0, 2) + "****" + local.Substring(local.Length - 2) + dom;
        }

        // 需要登录时回调 OnNeedLogin；免费版无登录这回事，忽略
        void NeedLogin(string why) {
            log("need-login ignored: " + why);
            // While FreeMode is set, OnNeedLogin is never called, so none of the expiry,
            // revocation, logout or 401 paths open a login window.
            if (FreeMode) return;   // 免费版：无登录这回事
            // Exceptions from the callback are swallowed so they cannot break the network or timer
            // code that called it.
            try { if (OnNeedLogin != null) OnNeedLogin(why); } catch { }
        }

        /// <summary>
        /// Resets the identity, plan and features and deletes license.dat, so the next LoadLocal
        /// finds nothing to restore.
        /// </summary>
        void ClearLocal()
        {
            Token = ""; Email = ""; Nickname = ""; Plan = ""; Expire = ""; Revoked = false;
            Features = new Dictionary<string, bool>();
            try { if (File.Exists(LicPath)) File.Delete(LicPath); } catch { }
        }

        /// <summary>
        /// Returns the body for any HTTP status, including 4xx and 5xx, so callers decide success
        /// from the JSON "ok" field; null means the request itself threw.
        /// </summary>
        async Task<string> Post(string path, string bodyJson)
        {
            try {
                var req = new HttpRequestMessage(HttpMethod.Post, BASE + path);
                req.Content = new StringContent(bodyJson ?? "{}", Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(Token)) req.Headers.Add("Authorization", "Bearer " + Token);
                // The fingerprint is computed again for each request, which reads or rewrites
                // device.id.
                req.Headers.Add("X-Device", DeviceFingerprint());   // 设备指纹走 HTTP 头，不入 body
                var resp = await http.SendAsync(req).ConfigureAwait(false);
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                log("api " + path + " -> " + (int)resp.StatusCode + " " + Redact(body));
                // Login is excluded so that a wrong password shows the server's message instead of
                // clearing the stored session and asking for login.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && path != "/auth/login")
                { ClearLocal(); NeedLogin("登录状态已失效，请重新登录"); }
                return body;
            } catch (Exception ex) { LastError = ex.Message; log("api " + path + " failed: " + ex.Message); return null; }
        }

        /// <summary>销售话术上报：把一句销售真实说过的话发后台分词。
        /// 静默 fire-and-forget（未登录/网络坏都不打扰）。
        /// cat：品类码（空则 "generic"）；q：话术（超过 120 字截断）。</summary>
        public void PostLexSuggest(string cat, string q)
        {
            // Nothing is sent when signed out or when the text is empty; the text is cut to its
            // first 120 UTF-16 characters.
            if (!LoggedIn || string.IsNullOrEmpty(q)) return;
            string body = new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "cat", string.IsNullOrEmpty(cat) ? "generic" : cat },
                { "q", q.Length > 120 ? q.Substring(0, 120) : q } });
            Task.Run(async () => {
                try { await Post("/lex/suggest", body); }
                catch (Exception ex) { if (log != null) log("lex-suggest failed: " + ex.Message); }
            });
        }

        /// <summary>JSON 字符串字面量（手写转义：\ " 换行 回车 制表 + 其余控制字符）</summary>
        static string JsonQuote(string s)
        {
            // A null string becomes the empty JSON string literal.
            if (s == null) return "\"\"";
            var sb = new StringBuilder("\"");
            foreach (char c in s) {
                switch (c) {
                case '\\': sb.Append("\\\\"); break;
                case '"':  sb.Append("\\\""); break;
                case '\n': sb.Append("\\n");  break;
                case '\r': sb.Append("\\r");  break;
                case '\t': sb.Append("\\t");  break;
                default:
                    if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>POST /script/active → 当前话术。未登录直接回未登录结果，不发请求。
        /// done 可选：传则回它，否则回 OnScript。</summary>
        public void FetchScript(Action<string> done)
        {
            // The callback is picked when the call starts, so setting OnScript afterwards does not
            // affect a request already running.
            var cb = done != null ? done : OnScript;   // 调用方传则回它，否则用全局钩子
            // When signed out, the callback runs at once on the caller's thread; otherwise it runs
            // later on a thread-pool thread.
            if (string.IsNullOrEmpty(Token)) { try { if (cb != null) cb("{\"ok\":false,\"msg\":\"未登录\",\"active\":null}"); } catch { } return; }
            Task.Run(async () => {
                string body = null;
                try { body = await Post("/script/active", "{}").ConfigureAwait(false); } catch (Exception ex) { log("script/active error: " + ex.Message); }
                // Only a null or empty reply is replaced; a server error body with ok false
                // reaches the callback unchanged.
                if (string.IsNullOrEmpty(body)) body = "{\"ok\":false,\"msg\":\"网络不通\",\"active\":null}";
                try { if (cb != null) cb(body); } catch { }
            });
        }

        /// <summary>POST /script/list → 话术列表 JSON，回给 OnScriptList。未登录回空列表。</summary>
        public void FetchScriptList()
        {
            // Unlike FetchScript, OnScriptList is read again when the reply arrives, so the
            // current handler at that moment receives it.
            if (string.IsNullOrEmpty(Token)) { try { var cb = OnScriptList; if (cb != null) cb("{\"ok\":false,\"list\":[]}"); } catch { } return; }
            Task.Run(async () => {
                string body = null;
                try { body = await Post("/script/list", "{}").ConfigureAwait(false); } catch (Exception ex) { try { log("script/list error: " + ex.Message); } catch { } }
                if (string.IsNullOrEmpty(body)) body = "{\"ok\":false,\"list\":[]}";
                try { var cb = OnScriptList; if (cb != null) cb(body); } catch { }
            });
        }

        /// <summary>POST /script/use：上报话术被使用。<b>fire-and-forget</b>，成功与否静默。未登录或 id≤0 直接忽略。</summary>
        public void PostScriptUse(int id)
        {
            if (string.IsNullOrEmpty(Token) || id <= 0) return;
            // The id is an int, so concatenating it gives a valid JSON number without escaping.
            string json = "{\"id\":" + id + "}";
            Task.Run(async () => { try { await Post("/script/use", json); } catch (Exception ex) { log("script/use error: " + ex.Message); } });
        }

        /// <summary>POST /script/hit：ev="used"=复制话术 / "sold"=成交。fire-and-forget 静默；未登录、id≤0 或 ev 非法直接忽略。</summary>
        public void PostScriptHit(int id, string ev)
        {
            if (string.IsNullOrEmpty(Token) || id <= 0) return;   // 未登录不上报
            // Only "used" and "sold" pass here; PostScriptHitRound also accepts "clicked".
            if (ev != "used" && ev != "sold") return;
            string json = "{\"id\":" + id + ",\"event\":\"" + ev + "\"}";
            Task.Run(async () => { try { await Post("/script/hit", json); } catch (Exception ex) { log("script/hit error: " + ex.Message); } });
        }

        /// <summary>POST /script/round：上报本轮指标（fire-and-forget，出错只记日志）。id≤0 或 round≤0 直接忽略。</summary>
        public void PostScriptRound(int id, int round, string sellKey, int chats, int asks,
                                    int clicks, int orders, double gmv, int secs)
        {
            // There is no sign-in check here; when Token is empty Post simply sends the request
            // without an Authorization header.
            if (id <= 0 || round <= 0) return;
            // The sell key is escaped with JsonQuote, and gmv is formatted with the invariant
            // culture so the decimal separator is always '.', e.g. 12.5 gives "12.5" and 3 gives
            // "3".
            string json = "{\"id\":" + id + ",\"round\":" + round
                + ",\"sell_key\":" + JsonQuote(sellKey ?? "")
                + ",\"chats\":" + chats
                + ",\"asks\":" + asks
                + ",\"cta_clicked\":" + clicks
                + ",\"orders\":" + orders
                + ",\"gmv\":" + gmv.ToString("0.##", CultureInfo.InvariantCulture)
                + ",\"round_sec\":" + secs + "}";
            Task.Run(async () => { try { await Post("/script/round", json); } catch (Exception ex) { log("script/round error: " + ex.Message); } });
        }

        /// <summary>上报命中：事件 "used"|"sold"|"clicked"，可选 round（>0 才带）与 sell_key（非空才带）。
        /// fire-and-forget，出错只记日志。id≤0 或事件非法直接忽略。</summary>
        public void PostScriptHitRound(int id, string ev, int round, string sellKey)
        {
            if (id <= 0) return;
            if (ev != "used" && ev != "sold" && ev != "clicked") return;
            // Optional fields are left out instead of sent empty: id 5, "sold", round 0 and no
            // sell key give {"id":5,"event":"sold"}.
            string json = "{\"id\":" + id + ",\"event\":" + JsonQuote(ev)
                        + (round > 0 ? ",\"round\":" + round : "")
                        + (!string.IsNullOrEmpty(sellKey) ? ",\"sell_key\":" + JsonQuote(sellKey) : "")
                        + "}";
            Task.Run(async () => { try { await Post("/script/hit", json); } catch (Exception ex) { log("script/hit error: " + ex.Message); } });
        }

        /// <summary>POST /sku/pending：拉待回填的 product_id 列表。
        /// done 总会被调用（失败时为空列表）。</summary>
        public void FetchSkuPending(Action<List<Dictionary<string, object>>> done)
        {
            // No sign-in check; the request goes out with or without a token, and done runs on a
            // thread-pool thread in every case.
            Task.Run(async () => {
                var list = new List<Dictionary<string, object>>();
                try {
                    var body = await Post("/sku/pending", "{}");
                    if (!string.IsNullOrEmpty(body)) {
                        var o = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
                        object raw;
                        // DeserializeObject turns JSON arrays into object[]; list entries that are
                        // not objects are skipped.
                        if (o != null && o.TryGetValue("list", out raw) && raw is object[]) {
                            foreach (var x in (object[])raw) {
                                var d = x as Dictionary<string, object>;
                                if (d != null) list.Add(d);
                            }
                        }
                    }
                } catch (Exception ex) { log("sku pending failed: " + ex.Message); }
                // A null done throws here and is swallowed.
                try { done(list); } catch { }
            });
        }

        /// <summary>POST /sku/fill：一条 product_id 的 1688 名称/价格/库存回填。
        /// fire-and-forget：失败静默，只记日志。
        /// json 字段：pid,name,price,stock。</summary>
        public void PostSkuFill(string pid, string name, string price, int stock)
        {
            // Price is sent as the string given, stock as a JSON number.
            try {
                var dict = new Dictionary<string, object> {
                    { "pid", pid }, { "name", name }, { "price", price }, { "stock", stock } };
                string json = new JavaScriptSerializer().Serialize(dict);
                Task.Run(async () => { try { await Post("/sku/fill", json); } catch (Exception ex) { log("sku fill failed: " + ex.Message); } });
            } catch (Exception ex) { log("sku fill build failed: " + ex.Message); }
        }


        // POST /ai/reply：本机 prompt → 服务端生成回复。
        // cb 回 Dictionary：ok(bool true 才可用) / reply / code / msg。
        public void PostAiReply(string prompt, int maxTokens, Action<Dictionary<string, object>> cb)
        {
            // When signed out, the callback gets a no_token result at once on the caller's thread.
            if (string.IsNullOrEmpty(Token)) {
                if (cb != null) cb(new Dictionary<string, object> { { "ok", false }, { "code", "no_token" }, { "msg", "未登录" } });
                return;
            }
            // A maxTokens of zero or less falls back to 60.
            var body = new Dictionary<string, object> { { "scene", "reply" }, { "prompt", prompt ?? "" }, { "max_tokens", maxTokens > 0 ? maxTokens : 60 } };
            string json = new JavaScriptSerializer().Serialize(body);
            Task.Run(async () => {
                Dictionary<string, object> resp;
                try {
                    string r = (await Post("/ai/reply", json).ConfigureAwait(false)) ?? "";
                    resp = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r) ?? new Dictionary<string, object>();
                    // A reply without an ok key is marked ok=false, so callers can test ok alone.
                    if (!resp.ContainsKey("ok")) resp["ok"] = false;
                } catch (Exception ex) {
                    log("ai reply failed: " + ex.Message);
                    // Replies that cannot be parsed as a JSON object also end up here, reported
                    // with code "net".
                    resp = new Dictionary<string, object> { { "ok", false }, { "code", "net" }, { "msg", ex.Message } };
                }
                if (cb != null) { try { cb(resp); } catch { } }
            });
        }

        // ---- 词表命中上报：fire-and-forget，未登录直接静默，出错只记日志，不弹任何 UI ----
        public void PostLexHit(string cat, string kw, string ev)
        {
            // Signed-out calls send nothing; the values are serialized as given, nulls included.
            if (string.IsNullOrEmpty(Token)) return;
            var body = new Dictionary<string, object> { { "cat", cat }, { "kw", kw }, { "event", ev } };
            string json = new JavaScriptSerializer().Serialize(body);
            Task.Run(async () => {
                try { await Post("/lex/hit", json).ConfigureAwait(false); }
                catch (Exception ex) { if (log != null) log("lex-hit error: " + ex.Message); }
            });
        }

        // ---------- license ----------

        /// <summary>登录（异步，返回空串=成功 / 否则返回错误文案）</summary>
        public async Task<string> Login(string email, string password)
        {
            // Unlike other requests, login sends the full device object in the body as well as the
            // fingerprint header.
            var body = new Dictionary<string, object> { { "email", email }, { "password", password }, { "device", DeviceObj() } };
            string json = await Post("/auth/login", new JavaScriptSerializer().Serialize(body));
            if (json == null) return "网络不通：" + LastError;
            var root = Parse(json);
            if (root == null) return "服务器返回异常";
            if (!Ok(root)) return Msg(root, "登录失败");   // 优先用服务端 msg
            // The token comes from the top level of the reply, not from the license object.
            Token = Str(root, "token"); Email = email.Trim();
            string n = NickFromRoot(root);
            if (!string.IsNullOrEmpty(n)) Nickname = n;   // 昵称从根 user 兜底读
            // The license is applied before SaveLocal so the saved file holds the new plan and
            // features; timers start only after the session exists.
            ApplyLicense(root); SaveLocal(); PushToPanel();
            StartTimers();
            logAct("授权登录成功：" + DisplayName() + "（" + Plan + "）");
            return ""; // 空 = 成功
        }

        /// <summary>
        /// Checks only whether the account was created; no token is kept and the user must still
        /// call Login.
        /// </summary>
        public async Task<string> Register(string email, string password)
        {
            var body = new Dictionary<string, object> { { "email", email }, { "password", password } };
            string json = await Post("/auth/register", new JavaScriptSerializer().Serialize(body));
            if (json == null) return "网络不通：" + LastError;
            var root = Parse(json);
            if (root == null) return "服务器返回异常";
            return Ok(root) ? "" : Msg(root, "注册失败");
        }

        public async Task Heartbeat()
        {
            if (FreeMode) return;   // 免费版：不调 API
            // Skipped when signed out or while another heartbeat is running.
            if (!LoggedIn || busy) return;
            busy = true;
            try
            {
                var body = new Dictionary<string, object> { { "device", DeviceObj() } };
                string json = await Post("/license/heartbeat", new JavaScriptSerializer().Serialize(body));
                // A network failure or unparseable reply leaves the current session as is.
                if (json == null) return;
                var root = Parse(json);
                if (root == null) return;
                if (!Ok(root))
                {
                    // A rejection clears the session only when its message contains the word for
                    // login; any other rejection keeps the current state.
                    if (Msg(root, "").IndexOf("登录", StringComparison.Ordinal) >= 0) { ClearLocal(); PushToPanel(); logAct("授权已失效，请重新登录"); NeedLogin("账号授权已失效，请重新登录"); }
                    return;
                }
                ApplyLicense(root); SaveLocal(); PushToPanel();
            }
            finally { busy = false; }
        }

        /// <summary>
        /// The fingerprint here matches the X-Device header Post adds; ver is the app's product
        /// version.
        /// </summary>
        Dictionary<string, object> DeviceObj()
        {
            return new Dictionary<string, object> { { "fp", DeviceFingerprint() }, { "name", Environment.MachineName }, { "os", Environment.OSVersion.VersionString }, { "ver", Application.ProductVersion } };
        }

        /// <summary>
        /// Without a license object nothing changes; with one, Plan, Level, LevelName and Expire
        /// are overwritten, becoming empty when their keys are missing.
        /// </summary>
        void ApplyLicense(Dictionary<string, object> root)
        {
            object lic;
            if (!root.TryGetValue("license", out lic) || !(lic is Dictionary<string, object>)) return;
            var l = (Dictionary<string, object>)lic;
            object nn; string nnStr;
            // A blank nickname does not replace a known one.
            if (l.TryGetValue("nickname", out nn) && nn != null) { nnStr = nn.ToString().Trim(); if (nnStr != "") Nickname = nnStr; }
            Plan = Str(l, "plan");
            Level = Str(l, "level"); LevelName = Str(l, "level_name");
            Expire = Str(l, "expire_at");
            // Accepts a number or a numeric string; a missing or empty value becomes null.
            object dl; DaysLeft = (l.TryGetValue("days_left", out dl) && dl != null && dl.ToString() != "") ? Convert.ToInt32(dl) : (int?)null;   // 后台：null=永久
            object ex; Expired = l.TryGetValue("expired", out ex) && ex != null && ex.ToString().ToLower() == "true";
            object disc;   // 字符串 "0.8"/"0.8000" 或 数字 → 都兼容
            if (l.TryGetValue("discount_other", out disc) && disc != null) {
                double dv;
                // NumberStyles.Any with the invariant culture parses "0.8" and "0.8000" alike as
                // 0.8.
                if (double.TryParse(disc.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dv)) DiscountOther = dv;
            }
            Revoked = l.ContainsKey("revoked") && l["revoked"] != null && l["revoked"].ToString().ToLower() == "true";
            // Only an expired license triggers a prompt; revocation only changes which message is
            // shown.
            if (Expired) NeedLogin(Revoked ? "账号授权已被停用" : "会员已到期");
            object fo;
            if (l.TryGetValue("features", out fo) && fo is Dictionary<string, object>)
            {
                // A features object replaces the whole map; without one the previous features
                // stay.
                Features = new Dictionary<string, bool>();
                foreach (var kv in (Dictionary<string, object>)fo) Features[kv.Key] = kv.Value != null && kv.Value.ToString().ToLower() == "true";
            }
        }

        /// <summary>
        /// Clears the session and file, updates the UI, then asks for login, which does nothing
        /// while FreeMode is set.
        /// </summary>
        public void Logout()
        {
            ClearLocal(); PushToPanel();
            logAct("授权：已退出登录");
            NeedLogin("你已退出登录");   // 退出后弹登录窗
        }

        /// <summary>把当前授权状态推给抖音页（横幅用）</summary>
        public void PushStatus() { PushToPanel(); }

        /// <summary>
        /// Sends one JSON object tagged "license" to the panel sink, with days_left as null when
        /// there is no day count.
        /// </summary>
        void PushToPanel()
        {
            var dict = new Dictionary<string, object> {
                { "type", "license" },
                { "email", Email },
                { "nickname", Nickname },
                { "plan", Plan },          // level 为主源，plan 保留
                { "level", Level }, { "level_name", LevelName },
                { "days_left", DaysLeft.HasValue ? (object)DaysLeft.Value : null }, { "expired", Expired },
                { "discount_other", DiscountOther },
                { "expire", Expire }, { "revoked", Revoked },
                { "features", Features }
            };
            try { toPanel(new JavaScriptSerializer().Serialize(dict)); } catch { }
            try { if (onTitle != null) onTitle(TitleText()); } catch { }
        }

        /// <summary>标题/状态横幅文字：登录→dralato · 昵称 · 等级（剩 N 天）；未登录→dralato · 未登录</summary>
        public string TitleText()
        {
            // Fixed product name that starts every title string.
            const string NAME = "dralato";
            // Both a token and an email are needed to show the user; the free-mode reset in Ensure
            // clears both.
            if (string.IsNullOrEmpty(Token) || string.IsNullOrEmpty(Email))
                return NAME + " · 未登录";
            // LevelName takes priority; Plan is the fallback label.
            string lvl = string.IsNullOrEmpty(LevelName) ? Plan : LevelName;
            // Every occurrence of the membership word is removed unless the label starts with the
            // gold-card word.
            if (!string.IsNullOrEmpty(lvl) && !lvl.StartsWith("金卡") && lvl != "")
                lvl = lvl.Replace("会员", "");   // 后端 label 若带「会员」后缀剥掉
            string s = NAME + " · " + DisplayName();
            if (lvl != "") s += " · " + lvl;
            // DaysLeft 12 appends the remaining-days text with 12 in it.
            if (DaysLeft.HasValue) s += "（剩 " + DaysLeft.Value + " 天）";   // null=永久，不拼
            // Expired outranks Revoked, so only one status suffix is ever added.
            if (Expired) s += " 已到期";
            else if (Revoked) s += " 已停用";
            return s;
        }

        public void Ensure(Form owner)
        {
            // Runs before the mode check so a saved session is restored first; free mode then
            // overwrites it.
            LoadLocal();

            if (FreeMode)
            {
                // 免费版：完全无登录概念。清掉可能残留的登录态显示（旧版本登录过的）
                Token = ""; Email = ""; Nickname = ""; Plan = "free"; Level = "free"; LevelName = "免费版"; Expired = false; Revoked = false;
                // Free mode returns before StartTimers, so no heartbeat or queue timer runs;
                // EnqueuePack still starts a flush on each call.
                PushToPanel();
                logAct("授权：免费版（无需登录）");
                return;
            }

            // Timers start even when signed out, so the queue is retried every 60 seconds either
            // way.
            StartTimers();
            if (LoggedIn)
            {
                PushToPanel();   // 先用本地数据显示用户
                // The task is not awaited, so Ensure returns at once while the heartbeat finishes
                // in the background.
                var t = Heartbeat(); // 后台校准状态（不阻塞界面）
                logAct("授权：已登录 " + DisplayName() + "（" + (string.IsNullOrEmpty(Plan) ? "未知套餐" : Plan) + "）");
                return;
            }
            // 未登录 → 功能正常给予（试用模式，功能全开）
            PushToPanel();
            logAct("授权：未登录（功能全开试用）");
        }

        /// <summary>
        /// Each timer is created only once thanks to the null checks; 600000 ms is a heartbeat
        /// every 10 minutes.
        /// </summary>
        void StartTimers()
        {
            if (beat == null)
            {
                beat = new Timer(); beat.Interval = 600000;
                beat.Tick += async (s, e) => await Heartbeat();
                beat.Start();
            }
            if (queueTimer == null)
            {
                queueTimer = new Timer(); queueTimer.Interval = 60000; // 60s 重传离线队列
                queueTimer.Tick += async (s, e) => await FlushQueue();
                queueTimer.Start();
            }
        }

        // ---------- 离线上报队列 ----------
        string QueuePath { get { return Path.Combine(dir, "report-queue.json"); } }
        List<string> ReadQueue()
        {
            // A missing, blank or unreadable file all read as an empty queue.
            try { if (!File.Exists(QueuePath)) return new List<string>();
                  string j = File.ReadAllText(QueuePath, Encoding.UTF8);
                  if (string.IsNullOrWhiteSpace(j)) return new List<string>();
                  var js = new JavaScriptSerializer(); var l = js.Deserialize<List<string>>(j); return l ?? new List<string>();
            } catch { return new List<string>(); }
        }
        void WriteQueue(List<string> q)
        {
            // Keeps only the newest 2000 packs: with 2005 entries, the first 5 are removed. The
            // passed list is changed in place.
            try { if (q.Count > 2000) q.RemoveRange(0, q.Count - 2000);
                  File.WriteAllText(QueuePath, new JavaScriptSerializer().Serialize(q), Encoding.UTF8);
            } catch (Exception ex) { log("queue write failed: " + ex.Message); }
        }
        public void EnqueuePack(string packJson)
        {
            if (string.IsNullOrWhiteSpace(packJson)) return;
            // The file is read, appended to and rewritten in one step without a lock.
            var q = ReadQueue(); q.Add(packJson); WriteQueue(q);
            // Starts a flush without waiting for it. The file is re-read there, so the newly added
            // pack is included. While a pass is running none starts; that pass keeps the new pack
            // and a later one sends it.
            var ft = FlushQueue();   // 后台重传
        }
        /// <summary>
        /// Reads the file each time and returns the count as a string.
        /// </summary>
        public string QueueCount() { return ReadQueue().Count.ToString(); }

        /// <summary>packJson → SHA256 前 8 字节 hex（用作失败计数 key）。</summary>
        static string PackKey(string pack)
        {
            // Eight hash bytes give a 16-character hex key, so identical pack texts share one
            // failure counter; if hashing throws, the text length is used instead.
            try { using (SHA256 s = SHA256.Create()) { byte[] h = s.ComputeHash(Encoding.UTF8.GetBytes(pack ?? ""));
                  var sb = new StringBuilder(); for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2")); return sb.ToString(); }
            } catch { return (pack ?? "").Length.ToString(); }
        }

        /// <summary>队列拒收次数累计（每个 packKey 单独数）：达到 3 次就丢，不再循环重传。
        /// 典型成因：服务端「非监控账号」或 401 未登录 —— 那种状态重传 N 次也没用。</summary>
        string FailPath { get { return Path.Combine(dir, "report-queue.fail.json"); } }
        /// <summary>
        /// Any read or parse error gives an empty map, which resets every rejection count.
        /// </summary>
        Dictionary<string, int> ReadFails()
        {
            try { if (!File.Exists(FailPath)) return new Dictionary<string, int>();
                  string j = File.ReadAllText(FailPath, Encoding.UTF8);
                  if (string.IsNullOrWhiteSpace(j)) return new Dictionary<string, int>();
                  var d = new JavaScriptSerializer().Deserialize<Dictionary<string, int>>(j); return d ?? new Dictionary<string, int>();
            } catch { return new Dictionary<string, int>(); }
        }
        void WriteFails(Dictionary<string, int> d)
        {
            try { File.WriteAllText(FailPath, new JavaScriptSerializer().Serialize(d), Encoding.UTF8); } catch { }
        }

        bool flushing;   // 一次只跑一轮（定时器和入队都会触发重传）

        /// <summary>重传离线队列：从开头逐条 POST（每轮最多 30 条），成功就移除；同一条被拒 3 次就丢掉。</summary>
        public async Task FlushQueue()
        {
            // A pass already running causes an immediate return; the flag is only set after an
            // empty queue has been ruled out, so an empty queue never blocks later passes.
            if (flushing) return;
            var q = ReadQueue();
            if (q.Count == 0) return;
            flushing = true;
            // Number of packs in the file when the pass started; packs past this index were added
            // during the pass and are merged back at the end.
            int read = q.Count;
            var fails = ReadFails();
            bool failsChanged = false;
            bool dropped = false;
            int sent = 0;
            // At most 30 successful sends per pass; dropped packs do not count toward the 30.
            while (sent < q.Count && sent < 30)
            {
                string pack = q[sent];
                // The pack text is inserted into the body as raw JSON, not quoted.
                string body = "{\"pack\":" + pack + "}";
                string resp = await Post("/pack", body);
                // Null means Post threw, not that the server refused, so no counter changes.
                if (resp == null) break;   // 联网失败 → 停下，下次再传（不动任何 key 的失败计数）
                var root = Parse(resp);
                // A reply that cannot be parsed counts as a rejection, the same as ok not being
                // true.
                if (root == null || !Ok(root))
                {
                    // 拒绝（非监控账号 / 未登录 / 服务端拒收）→ 累计该 pack 的拒收次数
                    string reason = Msg(root, "未知原因");
                    string k = PackKey(pack);
                    int n = fails.TryGetValue(k, out n) ? n + 1 : 1;
                    fails[k] = n; failsChanged = true;
                    // Counts are saved between passes: a pack rejected in two passes, each
                    // stopping its pass, is dropped on the third rejection, and the loop goes on
                    // to the next pack.
                    if (n >= 3)
                    {
                        string one = pack.Length > 200 ? pack.Substring(0, 200) : pack;
                        log("pack dropped（连续 " + n + " 次被拒：" + reason + "）：" + one);
                        q.RemoveAt(sent);
                        dropped = true;
                        fails.Remove(k);   // 丢完同步清掉计数
                        continue;          // 同一下标继续（q.RemoveAt 已删本项，下标指向下一个）
                    }
                    log("pack rejected（第 " + n + " 次，稍后重试：" + reason + "）");
                    // A first or second rejection ends the pass, so packs behind it wait even if
                    // they would succeed.
                    break;   // 停本轮，下次 60s 后再试
                }
                // 成功：清掉该 pack 的拒收计数
                fails.Remove(PackKey(pack)); failsChanged = true;
                sent++;
            }
            // The flag is cleared before the files are rewritten below.
            flushing = false;
            if (failsChanged) WriteFails(fails);
            // Packs enqueued while this pass awaited the server were appended to the file after
            // the `read` entries it started with; they are kept.
            if (sent > 0 || dropped) { var now = ReadQueue(); for (int i = read; i < now.Count; i++) q.Add(now[i]); }
            // The sent packs are always the first sent entries, since drops were removed in place:
            // of 5 packs, with 0 and 1 sent, 2 dropped and the next one sent, sent is 3 and those
            // first 3 are removed.
            if (sent > 0) { q.RemoveRange(0, sent); WriteQueue(q); log("pack uploaded: " + sent + "，队列剩 " + q.Count); }
            else if (dropped) WriteQueue(q);
        }

        /// <summary>
        /// Invalid JSON or JSON that is not an object gives null instead of throwing.
        /// </summary>
        static Dictionary<string, object> Parse(string json)
        {
            try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json); } catch { return null; }
        }
        static bool Ok(Dictionary<string, object> o)
        {
            // A missing or null "ok" counts as failure; both the JSON boolean true and the string
            // "true" count as success.
            object v; if (!o.TryGetValue("ok", out v) || v == null) return false;
            return v.ToString().ToLower() == "true";
        }
        static string Msg(Dictionary<string, object> o, string fallback)
        {
            // A null reply is allowed so FlushQueue can pass a failed parse here and still get the
            // fallback.
            if (o == null) return fallback;
            object v;
            if (o.TryGetValue("msg", out v) && v != null) return v.ToString();
            if (o.TryGetValue("code", out v) && v != null) return v.ToString();   // 中文 msg 优先；code 兜底
            return fallback;
        }
        /// <summary>日志里打码 token：用正则剥 "token":"..." 和 "refresh_token":"..."，再截 300。</summary>
        static string Redact(string body)
        {
            if (string.IsNullOrEmpty(body)) return "";
            string redacted = body;
            try {
                // Only string values are masked: "token":"abc" becomes "token":"***"; other fields
                // pass through unchanged.
                redacted = System.Text.RegularExpressions.Regex.Replace(redacted, "\"token\"\\s*:\\s*\"[^\"]*\"", "\"token\":\"***\"");
                redacted = System.Text.RegularExpressions.Regex.Replace(redacted, "\"refresh_token\"\\s*:\\s*\"[^\"]*\"", "\"refresh_token\":\"***\"");
            } catch { }
            // The masked text is capped at 300 characters before it reaches the log.
            return Trim(redacted, 300);
        }
        /// <summary>
        /// Line breaks become spaces so each entry stays on one log line; text longer than n is cut
        /// to n characters followed by an ellipsis.
        /// </summary>
        static string Trim(string s, int n) { if (string.IsNullOrEmpty(s)) return ""; s = s.Replace("\r", " ").Replace("\n", " "); return s.Length <= n ? s : s.Substring(0, n) + "…"; }
    }
}
