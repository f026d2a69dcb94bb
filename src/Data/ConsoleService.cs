/*
 * Keeps a catalogue of live-streaming platform consoles and opens each one in an embedded WebView2
 * window whose profile folder under BrowserRoot is unique to the platform key, so each platform's
 * accounts stay separate. Platform definitions come from built-in defaults merged with
 * platforms.json. A platform counts as logged in when its profile folder is non-empty and the last
 * URL it reported, saved in login-state.json, is not a login page. An injected bridge script posts
 * hello, state and chat messages to OnBridgeMessage, which updates a per-key PlatformState; phone
 * uploads join the same message pool through OnDanmuUpload. Each chat message gets a per-platform
 * Seq and a process-wide Gid, and the ledgers are saved and restored through StudioState under
 * "danmu". Init must run before anything else, because it loads the catalogue and login state and
 * restores the ledger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.Web.WebView2.Core;

namespace DallaTec.Data
{
    /// <summary>
    /// 直播平台控制台：内嵌 WebView2，按平台隔离账号，登录态/控件识别用桥脚本回报。
    /// </summary>
    public static class ConsoleService
    {
        /// <summary>
        /// One catalogue entry. Key is also the profile folder name and the lookup key in Windows,
        /// Envs, States and LastUrls; Logo is a short text badge, not an image path.
        /// </summary>
        private sealed class PlatformDef
        {
            public string Key { get; set; } = "";
            public string Name { get; set; } = "";
            public string Url { get; set; } = "";
            public string Logo { get; set; } = "";
        }

        /// <summary>
        /// At most one tracked console per key. Preview windows from OpenPreview are never stored
        /// here, so Close, SendReply and ClickComponent never reach them.
        /// </summary>
        private static readonly Dictionary<string, ConsoleWindow> Windows = new();
        /// <summary>
        /// Caches one WebView2 environment per key, tied to that key's profile folder. ClearProfile
        /// removes the entry so that the next GetEnv builds a fresh environment.
        /// </summary>
        private static readonly Dictionary<string, CoreWebView2Environment?> Envs = new();
        /// <summary>
        /// Entries are created on demand by StateObj and never removed. Phone channels such as
        /// "default" live here too, even though they are not in the catalogue.
        /// </summary>
        private static readonly Dictionary<string, PlatformState> States = new();
        /// <summary>
        /// Guards only lookups and inserts on the States dictionary itself, not the fields or lists
        /// inside each PlatformState.
        /// </summary>
        private static readonly object StatesLock = new();

        // 最后停留地址持久化（用于登录态判断）。
        private static readonly Dictionary<string, string> LastUrls = new();

        /// <summary>
        /// Last gid handed out; 0 means none yet. LoadDanmu raises it above every restored gid.
        /// </summary>
        private static long _gidSeq;

        /// <summary>给弹幕事件分配全局单调递增的 gid。</summary>
        private static long NextGid()
        {
            // Interlocked gives distinct values to concurrent bridge and upload callers; the first
            // call on a fresh counter returns 1.
            return Interlocked.Increment(ref _gidSeq);
        }

        /// <summary>
        /// DateTimeOffset built from a local DateTime carries the local offset, so the result is
        /// true UTC epoch milliseconds.
        /// </summary>
        private static long ToEpochMs(DateTime t) => new DateTimeOffset(t).ToUnixTimeMilliseconds();

        /// <summary>
        /// 排序水位：有 gid 用 gid，否则用 ts，再否则用 Seq。
        /// </summary>
        private static long OrderKey(ChatMsg m)
            => m.Gid > 0 ? m.Gid : (m.Ts > 0 ? m.Ts : m.Seq);

        /// <summary>把 gid 序号至少抬到 v（只增不减）。</summary>
        private static void BumpGidTo(long v)
        {
            // Compare-and-swap loop: it stops once the counter is already >= v, otherwise it tries
            // to swap in v and rereads if another thread moved the counter. Example: counter 5, v
            // 41 leaves 41; counter 50, v 41 leaves 50 untouched.
            for (long cur = Interlocked.Read(ref _gidSeq); cur < v && Interlocked.CompareExchange(ref _gidSeq, v, cur) != cur; cur = Interlocked.Read(ref _gidSeq))
            {
            }
        }

        /// <summary>
        /// Holds one profile folder per platform key plus login-state.json.
        /// </summary>
        public static string BrowserRoot => Path.Combine(AppDb.DataDir, "browser");
        private static string CfgFile => Path.Combine(AppDb.DataDir, "platforms.json");
        /// <summary>
        /// This file sits beside the profile folders. ClearProfile deletes only a key's subfolder,
        /// so the saved URL survives, but the login check then fails because the profile is gone.
        /// </summary>
        private static string LoginStateFile => Path.Combine(BrowserRoot, "login-state.json");

        /// <summary>
        /// The key is used directly as a folder name. ClearProfile checks the result with
        /// IsUnderBrowserRoot before deleting anything.
        /// </summary>
        public static string ProfileDir(string key) => Path.Combine(BrowserRoot, key);

        private static List<PlatformDef> _platforms = new();

        /// <summary>
        /// StudioState is initialised before the ledger snapshot provider is registered and before
        /// LoadDanmu reads the saved ledger. The catalogue is loaded first so that later lookups by
        /// key find it.
        /// </summary>
        public static void Init()
        {
            // A failure here is ignored; later reads and writes under this folder swallow their
            // own errors.
            try { Directory.CreateDirectory(BrowserRoot); } catch { }
            _platforms = LoadPlatforms();
            LoadLoginState();
            StudioState.Init();
            StudioState.Register("danmu", SnapshotDanmu);
            LoadDanmu();
        }

        public static bool IsLoginPage(string key, string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            // Lower-casing makes both tests case-insensitive. The keyword test runs against the
            // whole URL, query string included.
            var u = url.ToLowerInvariant();
            if (u.Contains("login") || u.Contains("passport") || u.Contains("/sso") || u.Contains("qrcode") || u.Contains("qrlogin")) return true;
            string host = key switch
            {
                "douyin" => "buyin.jinritemai.com/mpa/account/login",
                "douyinlife" => "eos.douyin.com/livesite/login",
                "kuaishou" => "live.kuaishou.com/u",
                "taobao" => "liveplatform.taobao.com",
                "shipinhao" => "channels.weixin.qq.com",
                "xiaohongshu" => "redlive.xiaohongshu.com/live_tool",
                "pinduoduo" => "live.pinduoduo.com/login",
                "jd" => "jlive.jd.com",
                "bilibili" => "link.bilibili.com",
                "tiktok" => "livecenter.tiktok.com",
                _ => "",
            };
            // Drops everything up to and including the first "://"; a URL without a scheme is
            // compared as it is.
            var bare = u.Contains("://") ? u.Substring(u.IndexOf("://", StringComparison.Ordinal) + 3) : u;
            // Unknown keys map to an empty host, so for them only the keyword test can return
            // true.
            return host.Length > 0 && (bare == host || bare == host + "/");
        }

        /// <summary>
        /// Expects {"urls":{key:url}} and skips non-string values. A parse error leaves whatever
        /// was already read in LastUrls.
        /// </summary>
        private static void LoadLoginState()
        {
            try
            {
                if (!File.Exists(LoginStateFile)) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(LoginStateFile));
                if (doc.RootElement.TryGetProperty("urls", out var arr) && arr.ValueKind == JsonValueKind.Object)
                    foreach (var prop in arr.EnumerateObject())
                        if (prop.Value.ValueKind == JsonValueKind.String)
                            LastUrls[prop.Name] = prop.Value.GetString()!;
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole file on every call, and calls come from every hello or state message
        /// that carries a URL, as well as from window close. Write errors are ignored.
        /// </summary>
        private static void SaveLoginState()
        {
            try
            {
                // The dictionary serialises as a JSON object keyed by platform key, which is the
                // shape LoadLoginState reads back.
                File.WriteAllText(LoginStateFile,
                    JsonSerializer.Serialize(new { urls = LastUrls }));
            }
            catch { }
        }

        /// <summary>
        /// The defaults are always present, in a fixed order. The file can override only their url
        /// and name (never key or logo) and can append extra platforms. Any error returns the
        /// defaults as modified so far.
        /// </summary>
        private static List<PlatformDef> LoadPlatforms()
        {
            var defaults = new List<PlatformDef>
            {
                new() { Key = "douyin", Name = "抖音", Url = "https://buyin.jinritemai.com/mpa/account/login", Logo = "抖" },
                new() { Key = "douyinlife", Name = "抖音本地生活", Url = "https://eos.douyin.com/livesite/login", Logo = "本" },
                new() { Key = "kuaishou", Name = "快手", Url = "https://live.kuaishou.com/u/", Logo = "快" },
                new() { Key = "taobao", Name = "淘宝", Url = "https://liveplatform.taobao.com/", Logo = "淘" },
                new() { Key = "shipinhao", Name = "视频号", Url = "https://channels.weixin.qq.com/", Logo = "视" },
                new() { Key = "xiaohongshu", Name = "小红书", Url = "https://redlive.xiaohongshu.com/live_tool", Logo = "红" },
                new() { Key = "pinduoduo", Name = "拼多多", Url = "https://live.pinduoduo.com/login", Logo = "拼" },
                new() { Key = "jd", Name = "京东", Url = "https://jlive.jd.com/", Logo = "京" },
                new() { Key = "bilibili", Name = "B站", Url = "https://link.bilibili.com/", Logo = "B" },
                new() { Key = "tiktok", Name = "TikTok", Url = "https://livecenter.tiktok.com/", Logo = "TK" },
            };
            try
            {
                if (!File.Exists(CfgFile)) return defaults;
                using var doc = JsonDocument.Parse(File.ReadAllText(CfgFile));
                if (!doc.RootElement.TryGetProperty("platforms", out var arr) || arr.ValueKind != JsonValueKind.Array) return defaults;
                foreach (var d in defaults)
                {
                    // The first array element with a matching string key wins. A non-object
                    // element makes TryGetProperty throw, and the outer catch then returns the
                    // defaults.
                    var item = arr.EnumerateArray().FirstOrDefault(x => x.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String && k.GetString() == d.Key);
                    // FirstOrDefault on JsonElement yields an Undefined element when nothing
                    // matches, so this check skips defaults that are absent from the file.
                    if (item.ValueKind == JsonValueKind.Object)
                    {
                        // Blank url or name values do not override the default.
                        if (item.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(url.GetString()))
                            d.Url = url.GetString()!;
                        if (item.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(name.GetString()))
                            d.Name = name.GetString()!;
                    }
                }
                // Extra entries need both a key and a url. Because defaults grows inside this
                // loop, a repeated extra key keeps its first occurrence. The logo may stay empty
                // here, unlike in AddPlatform.
                foreach (var x in arr.EnumerateArray())
                {
                    string S(string n) => x.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
                    var key = S("key");
                    if (key.Length > 0 && S("url").Length > 0 && !defaults.Any(d => d.Key == key))
                        defaults.Add(new PlatformDef { Key = key, Name = S("name"), Url = S("url"), Logo = S("logo") });
                }
                return defaults;
            }
            catch { return defaults; }
        }

        /// <summary>
        /// Returns one object per catalogue entry, in catalogue order. Computing logged touches the
        /// disk for each platform on every call.
        /// </summary>
        public static object List()
        {
            var list = new List<object>();
            foreach (var p in _platforms)
            {
                string prof = ProfileDir(p.Key);
                // A window counts as open only while visible, even if it is still stored in
                // Windows.
                bool open = Windows.TryGetValue(p.Key, out var w) && w.IsVisible;
                string lastUrl = LastUrls.TryGetValue(p.Key, out var lu) ? lu : "";
                bool hasProfile = Directory.Exists(prof) && Directory.EnumerateFileSystemEntries(prof).Any();
                // The same rule as in Summary: the profile folder is non-empty, a last URL is
                // known, and that URL is not a login page.
                bool logged = hasProfile && lastUrl.Length > 0 && !IsLoginPage(p.Key, lastUrl);
                list.Add(new { key = p.Key, name = p.Name, url = p.Url, logo = p.Logo, hasProfile, logged, lastUrl, open });
            }
            return list;
        }

        /// <summary>
        /// 编排中心「添加页面 +」可选目录：与 List() 同源（配置文件 + last url + profile）。
        /// </summary>
        public static object Platforms() => List();

        /// <summary>各平台状态快照（供编排中心页面导航）。</summary>
        public static object Summary()
        {
            // Same login rule as List, plus runtime fields from PlatformState.
            var list = new List<object>();
            foreach (var p in _platforms)
            {
                string prof = ProfileDir(p.Key);
                // StateObj creates a state for every catalogue platform, so each one then appears
                // in the danmu snapshot, even with no messages.
                var st = StateObj(p.Key);
                string lastUrl = LastUrls.TryGetValue(p.Key, out var lu) ? lu : "";
                bool hasProfile = Directory.Exists(prof) && Directory.EnumerateFileSystemEntries(prof).Any();
                bool logged = hasProfile && lastUrl.Length > 0 && !IsLoginPage(p.Key, lastUrl);
                // updated reads "00:00:00" until a bridge message arrives, because Updated starts
                // at DateTime.MinValue.
                list.Add(new
                {
                    key = p.Key,
                    name = p.Name,
                    logo = p.Logo,
                    hasProfile,
                    logged,
                    lastUrl,
                    windowOpen = Windows.TryGetValue(p.Key, out var w) && w.IsVisible,
                    connected = st.Connected,
                    messages = st.Messages.Count,
                    title = st.Title,
                    url = st.Url,
                    updated = st.Updated.ToString("HH:mm:ss"),
                });
            }
            return list;
        }

        public static void Open(string key)
        {
            // Unknown keys are ignored silently.
            var p = _platforms.FirstOrDefault(x => x.Key == key);
            if (p == null) return;
            // A visible existing window is brought to the front instead of a second one being
            // created.
            if (Windows.TryGetValue(key, out var ex) && ex.IsVisible)
            {
                ex.Activate();
                return;
            }
            var prof = ProfileDir(key);
            var win = new ConsoleWindow(key, p.Name, p.Url, prof, false, true);
            // Registered before Show, so an Open call during showing finds this window and
            // activates it.
            Windows[key] = win;
            StateObj(key).WindowOpen = true;
            // The identity check stops a late Closed event from an older window removing a newer
            // one. OnWindowClosed still runs either way, to record the last URL.
            win.Closed += (_, _) =>
            {
                if (Windows.TryGetValue(key, out var cur) && cur == win) Windows.Remove(key);
                OnWindowClosed(key);
            };
            win.Show();
            win.Activate();
        }

        public static void Close(string key)
        {
            // Remove runs after Close whether or not the Closed handler already removed the entry.
            if (Windows.TryGetValue(key, out var w))
            {
                w.Close();
                Windows.Remove(key);
            }
        }

        public static void Reload(string key)
        {
            // An existing window is reloaded even when hidden; only a missing entry leads to Open.
            if (Windows.TryGetValue(key, out var w)) w.Reload();
            else Open(key);
        }

        public static void OpenExternal(string key)
        {
            var p = _platforms.FirstOrDefault(x => x.Key == key);
            if (p == null) return;
            try
            {
                // UseShellExecute lets the OS hand the URL to the default browser. Failures are
                // ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p.Url) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>修改某平台的登录目标地址（下次打开生效）。</summary>
        public static string SetUrl(string key, string url)
        {
            // Returns "bad" for an unknown key or a blank URL. Windows that are already open keep
            // their old address.
            var p = _platforms.FirstOrDefault(x => x.Key == key);
            if (p == null || string.IsNullOrWhiteSpace(url)) return "bad";
            p.Url = url.Trim();
            SavePlatforms();
            return "ok";
        }

        /// <summary>编排中心「添加页面」：新增平台目录（内存 + platforms.json 持久化）。</summary>
        public static string AddPlatform(string key, string name, string url, string logo)
        {
            // Keys are stored lower-cased and all other lookups compare exactly, so callers must
            // pass lower-case keys. Example: "Douyin " becomes "douyin" and collides with the
            // default entry.
            key = (key ?? "").Trim().ToLowerInvariant();
            name = (name ?? "").Trim();
            url  = (url  ?? "").Trim();
            if (key.Length == 0 || name.Length == 0 || url.Length == 0) return "参数不完整";
            if (_platforms.Any(x => x.Key == key)) return "该 key 已存在";
            // Without a logo, the first character of the trimmed name is used; the name is
            // non-empty by the check above.
            var lo = (logo ?? "").Trim();
            _platforms.Add(new PlatformDef
            {
                Key = key,
                Name = name,
                Url = url,
                Logo = lo.Length > 0 ? lo : name.Substring(0, 1),
            });
            // The whole catalogue is written, defaults included, so changed default urls and names
            // persist.
            SavePlatforms();
            return "ok";
        }

        /// <summary>
        /// Errors are swallowed; the in-memory catalogue keeps the change even when the file write
        /// fails.
        /// </summary>
        private static void SavePlatforms()
        {
            try
            {
                var arr = _platforms.Select(x => new { key = x.Key, name = x.Name, url = x.Url, logo = x.Logo }).ToList();
                File.WriteAllText(CfgFile, JsonSerializer.Serialize(new { platforms = arr }));
            }
            catch { }
        }

        public static string ClearProfile(string key)
        {
            // A null or empty key gives BrowserRoot itself, which IsUnderBrowserRoot rejects, so
            // those keys return "bad".
            var prof = ProfileDir(key ?? "");
            if (!IsUnderBrowserRoot(prof)) return "bad";
            // The key is non-null here, because null was turned into "" above and rejected.
            // Closing first and dropping the cached environment let the next Open start on an
            // empty profile.
            Close(key!);
            if (Envs.TryGetValue(key!, out _)) Envs.Remove(key!);
            try
            {
                if (Directory.Exists(prof))
                {
                    // Attributes are reset so read-only files can be deleted. Each file that still
                    // cannot be deleted, for example because it is in use, is skipped.
                    foreach (var f in Directory.EnumerateFiles(prof, "*", SearchOption.AllDirectories))
                    {
                        try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                        try { File.Delete(f); } catch { }
                    }
                    // 删目录：从最深往上删，单个目录删失败时吞掉后继续，最后试删根目录。
                    foreach (var d in Directory.EnumerateDirectories(prof, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length))
                    {
                        // Directory.Delete without recursion fails on non-empty folders, so longer
                        // paths are tried before shorter ones.
                        try { Directory.Delete(d); } catch { }
                    }
                    try { Directory.Delete(prof); } catch { }
                }
                // Returns "ok" even when some files or folders could not be removed; only an
                // enumeration error returns its message.
                return "ok";
            }
            catch (Exception e) { return e.Message; }
        }

        private static bool IsUnderBrowserRoot(string path)
        {
            try
            {
                // The root is normalised to end in exactly one separator, so a sibling folder
                // whose name only begins with the same text does not pass the StartsWith test.
                var root = Path.GetFullPath(BrowserRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(path);
                // Requiring a strictly longer path rejects the root itself. The comparison ignores
                // case. Any exception from GetFullPath counts as outside the root.
                return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // 要 await：界面线程上同步等 CreateAsync 会卡死（完成回调靠界面线程的消息泵）
        internal static async System.Threading.Tasks.Task<CoreWebView2Environment?> GetEnv(string key)
        {
            // A cached entry is returned as it is, including null.
            if (Envs.TryGetValue(key, out var env)) return env;
            var prof = ProfileDir(key);
            // The profile folder must exist before it is passed as the user data folder; the null
            // first argument lets WebView2 pick its installed runtime.
            Directory.CreateDirectory(prof);
            env = await CoreWebView2Environment.CreateAsync(null, prof);
            Envs[key] = env;
            return env;
        }

        private static PlatformState StateObj(string key)
        {
            // Creates a state on first use; the lock covers only the lookup and insert, not later
            // field updates.
            lock (StatesLock)
            {
                if (!States.TryGetValue(key, out var st)) { st = new PlatformState(); States[key] = st; }
                return st;
            }
        }

        /// <summary>
        /// Called by StudioState to build the saved ledger. Its shape, {key:{seq,
        /// items:[{seq,a,t,at,ts,gid}]}}, is exactly what LoadDanmu reads.
        /// </summary>
        private static object SnapshotDanmu()
        {
            var outp = new Dictionary<string, object>();
            KeyValuePair<string, PlatformState>[] pairs;
            // Pairs are copied under the lock, so the loop below runs without holding it.
            lock (StatesLock) { pairs = States.ToArray(); }
            foreach (var kv in pairs)
            {
                var st = kv.Value;
                ChatMsg[] arr;
                // If a list changes while it is being copied, the platform is left out of this
                // snapshot rather than failing the whole save.
                try { arr = st.Messages.ToArray(); }
                catch { continue; }
                var items = new List<object>(arr.Length);
                foreach (var m in arr)
                    items.Add(new { seq = m.Seq, a = m.A, t = m.T, at = m.At, ts = m.Ts, gid = m.Gid });
                outp[kv.Key] = new { seq = st.Seq, items };
            }
            return outp;
        }

        /// <summary>用 StudioState 中保存的弹幕台账回填平台状态。</summary>
        private static void LoadDanmu()
        {
            try
            {
                // Nothing is restored if StudioState has no "danmu" entry or it is not an object.
                var el = StudioState.Get("danmu");
                if (!el.HasValue) return;
                var root = el.Value;
                if (root.ValueKind != JsonValueKind.Object) return;
                int platforms = 0, messages = 0;
                // 恢复时记录最大 gid，结束后把 gid 序号抬到其之上，新事件不与旧台账冲突。
                long maxGid = 0, legacyGidSeq = 0;
                foreach (var pl in root.EnumerateObject())
                {
                    if (pl.Value.ValueKind != JsonValueKind.Object) continue;
                    var st = StateObj(pl.Name);
                    try
                    {
                        // Restoring the platform counter lets new messages continue numbering
                        // after the saved ones.
                        if (pl.Value.TryGetProperty("seq", out var sq) && sq.TryGetInt64(out var v))
                            st.Seq = v; // 序列单调续上
                        if (pl.Value.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var e in arr.EnumerateArray())
                            {
                                long seq = 0;
                                // Missing or non-integer seq, ts and gid fields become 0.
                                if (e.TryGetProperty("seq", out var es)) es.TryGetInt64(out seq);
                                long ts = 0, gid = 0;
                                if (e.TryGetProperty("ts", out var et)) et.TryGetInt64(out ts);
                                if (e.TryGetProperty("gid", out var eg)) eg.TryGetInt64(out gid);
                                // legacyGidSeq is shared by all platforms, so old messages without
                                // a gid get 1, 2, 3 ... across the whole ledger.
                                if (gid <= 0) gid = ++legacyGidSeq; // 旧版无 gid：按顺序补发
                                if (gid > maxGid) maxGid = gid;
                                // Messages are appended as stored. The 300-message cap is applied
                                // only when a new message arrives.
                                st.Messages.Add(new ChatMsg
                                {
                                    Seq = seq,
                                    A = GetStr(e, "a"),
                                    T = GetStr(e, "t"),
                                    At = GetStr(e, "at"),
                                    Ts = ts,
                                    Gid = gid,
                                });
                                messages++;
                            }
                        }
                        // Counted only if the platform's block finished; items added before an
                        // exception stay in the list.
                        platforms++;
                    }
                    catch { }
                }
                // Example: with the largest restored gid 40, the counter becomes 41 (unless it is
                // already higher), and the next NextGid returns 42. With nothing restored, the
                // first new gid is 2.
                BumpGidTo(maxGid + 1);
                // Logged only when at least one message was restored.
                if (messages > 0) LogService.Info($"运行态已恢复：弹幕台账 {platforms} 个通道 / {messages} 条");
            }
            catch { }
        }

        public static void OnWindowClosed(string key)
        {
            // Marks the platform disconnected. The last URL is saved only if a bridge message ever
            // reported one.
            var st = StateObj(key);
            st.WindowOpen = false;
            st.Connected = false;
            if (st.Url.Length > 0) { LastUrls[key] = st.Url; SaveLoginState(); }
        }

        public static object State(string key)
        {
            // messages and components are the live lists, not copies, and are read when the caller
            // serialises them.
            var st = StateObj(key);
            return new
            {
                key,
                windowOpen = st.WindowOpen,
                connected = st.Connected,
                chatFound = st.ChatFound,
                replyFound = st.ReplyFound,
                sendFound = st.SendFound,
                videoFound = st.VideoFound,
                videoPlaying = st.VideoPlaying,
                previewUrl = st.PreviewUrl,
                title = st.Title,
                url = st.Url,
                updated = st.Updated.ToString("HH:mm:ss"),
                seq = st.Seq,
                messages = st.Messages,
                components = st.Components,
            };
        }

        public static void OnBridgeMessage(string key, JsonElement root)
        {
            // Every message refreshes Updated, including unknown kinds, which do nothing else. A
            // missing kind becomes "".
            var st = StateObj(key);
            st.Updated = DateTime.Now;
            var kind = root.TryGetProperty("kind", out var k) ? k.GetString() : "";
            if (kind == "hello")
            {
                // hello registers the platform with GuardService under its display name, marks it
                // connected and records the first URL for the login check.
                st.Connected = true;
                GuardService.Ensure(key, PlatformName(key));
                GuardService.SetConnected(key, true);
                st.Url = GetStr(root, "url");
                if (st.Url.Length > 0) { LastUrls[key] = st.Url; SaveLoginState(); }
                return;
            }
            if (kind == "state")
            {
                GuardService.Ensure(key, PlatformName(key));
                GuardService.SetConnected(key, true);
                int people = 0;
                // Only a positive numeric people value updates Online and RhythmService; zero or a
                // missing value keeps the previous count.
                if (root.TryGetProperty("people", out var pv) && pv.ValueKind == JsonValueKind.Number) people = pv.GetInt32();
                if (people > 0)
                {
                    st.Online = people;
                    RhythmService.ReportOnline(key, people);
                }
                // GetBool is true only for a literal JSON true, so each state message fully
                // replaces these flags, and a missing field clears its flag.
                st.ChatFound = GetBool(root, "chatFound");
                st.ReplyFound = GetBool(root, "replyFound");
                st.SendFound = GetBool(root, "sendFound");
                st.VideoFound = GetBool(root, "videoFound");
                st.VideoPlaying = GetBool(root, "videoPlaying");
                // previewUrl and title are always overwritten, possibly with "", while the URL
                // below changes only when one is given.
                st.PreviewUrl = GetStr(root, "previewUrl");
                var url = GetStr(root, "url");
                if (url.Length > 0) { st.Url = url; LastUrls[key] = url; SaveLoginState(); }
                st.Title = GetStr(root, "title");
                // The component list is replaced only when the message carries an array; otherwise
                // the previous list stays.
                if (root.TryGetProperty("components", out var comps) && comps.ValueKind == JsonValueKind.Array)
                {
                    st.Components.Clear();
                    foreach (var c in comps.EnumerateArray())
                        st.Components.Add(new CompItem
                        {
                            Id = GetStr(c, "id"),
                            Label = GetStr(c, "label"),
                            Found = GetBool(c, "found"),
                            Name = GetStr(c, "name"),
                        });
                }
                return;
            }
            // Items with blank text, or that ActiveDanmuService recognises as the app's own echo,
            // are skipped before any counter or service sees them.
            if (kind == "chat" && root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in items.EnumerateArray())
                {
                    var a = GetStr(it, "a");
                    var t = GetStr(it, "t");
                    if (string.IsNullOrWhiteSpace(t)) continue;
                    if (ActiveDanmuService.IsSelfEcho(t)) continue;
                    ActiveDanmuService.NoteRealDanmu();
                    GuardService.Ingest(key);
                    var now = DateTime.Now; // 桌面端接入时刻
                    // Seq numbers messages per platform and Gid numbers them across all platforms;
                    // both take the desktop's receive time, not a time sent by the page.
                    st.Messages.Add(new ChatMsg { Seq = ++st.Seq, A = a, T = t, At = now.ToString("HH:mm:ss"), Ts = ToEpochMs(now), Gid = NextGid() });
                    // Keeps the newest 300 by trimming from the front. Example: at 301 entries,
                    // the single oldest one is removed.
                    if (st.Messages.Count > 300) st.Messages.RemoveRange(0, st.Messages.Count - 300);
                    // Marks the ledger changed, so StudioState takes a new snapshot through
                    // SnapshotDanmu.
                    StudioState.MarkDirty("danmu");
                    // Learning and auto-action run per message, after the message is stored.
                    DanmuLearnService.Ingest(key, a, t);
                    AutoActionService.OnChat(key, t);
                }
            }
        }

        // 手机弹幕 App → 同一弹幕池/管控/联动链路。channel 等价平台 key，退回 "default"。
        public static long OnDanmuUpload(string channel, string deviceId, string nick, string text, string t0)
        {
            // A blank channel joins the shared "default" pool.
            if (string.IsNullOrWhiteSpace(channel)) channel = "default";
            var st = StateObj(channel);
            var pnow = DateTime.Now; // 桌面端接入时刻
            // Updated moves even when the text is then dropped as empty or as an echo.
            st.Updated = pnow;
            var r_nick = nick ?? "";
            var t = (text ?? "").Trim();
            // Text is trimmed here, unlike bridge chat. A dropped message returns the current Seq
            // unchanged, so the caller still gets the channel's position.
            if (t.Length == 0) return st.Seq;
            if (ActiveDanmuService.IsSelfEcho(t)) return st.Seq;
            ActiveDanmuService.NoteRealDanmu();
            GuardService.Ingest(channel);
            st.Messages.Add(new ChatMsg { Seq = ++st.Seq, A = r_nick, T = t, At = pnow.ToString("HH:mm:ss"), Ts = ToEpochMs(pnow), Gid = NextGid() });
            if (st.Messages.Count > 300) st.Messages.RemoveRange(0, st.Messages.Count - 300);
            StudioState.MarkDirty("danmu");
            DanmuLearnService.Ingest(channel, r_nick, t);
            AutoActionService.OnChat(channel, t);
            // Unlike bridge chat, phone uploads also go to AutoReplyService, which receives the
            // device id.
            AutoReplyService.OnDanmu(channel, deviceId, r_nick, t);
            return st.Seq;
        }

        public static object DanmuList(string channel, long since, int limit)
        {
            if (string.IsNullOrWhiteSpace(channel)) channel = "default";
            // A limit outside 1..300 becomes 60.
            if (limit <= 0 || limit > 300) limit = 60;
            var st = StateObj(channel);
            var items = new List<object>();
            long atSeq = 0;
            int count = 0;
            try
            {
                // Works on a copy, so concurrent adds do not disturb the loop; any error returns
                // what was gathered so far.
                var arr = st.Messages.ToArray();
                count = arr.Length;
                foreach (var m in arr)
                {
                    // atSeq ends as the Seq of the newest stored message, whatever since is, or 0
                    // when the list is empty.
                    atSeq = m.Seq;
                    if (m.Seq <= since) continue;
                    items.Add(new { i = m.Seq, a = m.A, t = m.T, at = m.At });
                }
                // Keeps the newest entries. Example: Seq values 1..100, since 10, limit 60 gives
                // 90 matches, trimmed to 41..100, with atSeq 100.
                if (items.Count > limit) items.RemoveRange(0, items.Count - limit);
            }
            catch { }
            return new { ok = true, channel, atSeq, count, since, items };
        }

        /// <summary>跨平台弹幕池：最近 limit 条（按 ts/gid 统一水位降序，非按平台首条拼接），供任务面板预览。</summary>
        public static object DanmuListAll(long since, int limit)
        {
            // A limit outside 1..300 becomes 60.
            if (limit <= 0 || limit > 300) limit = 60;
            var rows = new List<(string a, ChatMsg m)>();
            try
            {
                foreach (var kv in States.ToArray())
                {
                    ChatMsg[] arr;
                    try { arr = kv.Value.Messages.ToArray(); } catch { continue; }
                    if (arr.Length == 0) continue;
                    foreach (var m in arr)
                    {
                        // since is compared with OrderKey, normally a gid, so callers must pass
                        // back an i value from an earlier response, not a per-platform Seq.
                        if (OrderKey(m) <= since) continue;
                        rows.Add((kv.Key, m));
                    }
                }
            }
            catch { }

            // Sorts newest first, takes the limit, then reverses, so the output is the newest
            // messages in ascending order. count is every match after since, before the limit.
            var items = rows.OrderByDescending(r => OrderKey(r.m))
                .Take(limit)
                .Reverse()
                .Select(r => (object)new { i = OrderKey(r.m), a = r.a, nick = r.m.A, t = r.m.T, at = r.m.At })
                .ToList();

            return new { ok = true, count = rows.Count, since, items };
        }

        /// <summary>全平台最近弹幕正文（聊天情报节流复核抽样）。</summary>
        public static List<string> RecentTexts(int limit = 6)
        {
            // A limit outside 1..30 becomes 6.
            if (limit <= 0 || limit > 30) limit = 6;
            var rows = new List<ChatMsg>();
            try
            {
                foreach (var kv in States.ToArray())
                {
                    ChatMsg[] arr;
                    try { arr = kv.Value.Messages.ToArray(); } catch { continue; }
                    foreach (var m in arr) rows.Add(m);
                }
            }
            catch { }
            // Newest by OrderKey, returned oldest first. Blank texts are removed after Take, so
            // fewer than limit strings can come back.
            return rows
                .OrderByDescending(OrderKey)
                .Take(limit)
                .Reverse()
                .Select(m => (m.T ?? "").Trim())
                .Where(t => t.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Channels outside the catalogue, such as "default", use the key as their name.
        /// </summary>
        private static string PlatformName(string key) => _platforms.FirstOrDefault(x => x.Key == key)?.Name ?? key;

        /// <summary>
        /// A missing, null or non-string property reads as "".
        /// </summary>
        private static string GetStr(JsonElement el, string name) => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "") : "";
        private static bool GetBool(JsonElement el, string name) => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;

        public static string SendReply(string key, string text)
        {
            // Needs a visible tracked window; preview windows are never used.
            if (!Windows.TryGetValue(key, out var w) || !w.IsVisible) return "no-window";
            // The reply is counted before sending, whatever the window then returns.
            GuardService.CountReply(key);
            return w.SendReply(text);
        }

        /// <summary>返回第一个已打开且识别到回复入口的控制台 key，没有则返回空串。</summary>
        public static string FirstReplyKey()
        {
            // Scans Windows in dictionary order and returns the first visible window whose last
            // state message reported a reply box.
            lock (StatesLock)
            {
                foreach (var kv in Windows)
                {
                    try
                    {
                        if (kv.Value == null || !kv.Value.IsVisible) continue;
                        if (States.TryGetValue(kv.Key, out var st) && st.ReplyFound) return kv.Key;
                    }
                    catch { }
                }
            }
            return "";
        }

        public static string ClickComponent(string key, string id)
        {
            // The id is passed to the window unchanged; the result string comes from the window.
            if (!Windows.TryGetValue(key, out var w) || !w.IsVisible) return "no-window";
            return w.ClickComponent(id);
        }

        public static void ClearChat(string key)
        {
            var st = StateObj(key);
            // Seq is not reset, so numbering continues and since values held by DanmuList callers
            // stay valid.
            st.Messages.Clear();
            StudioState.MarkDirty("danmu");
        }

        public static string OpenPreview(string key)
        {
            var p = _platforms.FirstOrDefault(x => x.Key == key);
            if (p == null) return "no-platform";
            // The window is not stored in Windows and does not change WindowOpen, so several
            // previews can be open at once. It shares the platform's profile folder.
            var win = new ConsoleWindow(key, p.Name + " · 预览屏", p.Url, ProfileDir(key), true, false);
            win.Show();
            win.Activate();
            return "ok";
        }

        // 运行时读 ui/console-bridge.js 并按平台键注入配置
        private static string? _bridgeScript;

        /// <summary>
        /// The script is read once and cached; if the file is missing or unreadable, "" is cached
        /// and returned until restart.
        /// </summary>
        public static string BridgeScript(string key, bool previewMode)
        {
            try
            {
                if (_bridgeScript == null)
                {
                    var path = System.IO.Path.Combine(System.AppContext.BaseDirectory, "ui", "console-bridge.js");
                    _bridgeScript = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : "";
                }
            }
            catch { _bridgeScript = ""; }
            // Fills three placeholders: the raw key, the JSON config from BridgeConfig, and a
            // true/false literal for preview mode.
            return _bridgeScript.Replace("__YT_KEY__", key).Replace("__YT_CFG__", BridgeConfig(key)).Replace("__YT_PREVIEW__", previewMode ? "true" : "false");
        }

        /// <summary>
        /// Returns JSON with CSS selector lists for chat items, author, text, reply box, send
        /// button and video, plus components given as id, label and match keywords. Three keys have
        /// their own lists and all others share the default, which also lacks the third component.
        /// </summary>
        private static string BridgeConfig(string key)
        {
            switch (key)
            {
                case "douyin": // 抖音电商
                    return "{\"chatItems\":[\"[class*='comment-item']\",\"[class*='danmaku'] [class*='item']\",\"[class*='message'] [class*='item']\"],\"chatAuthor\":[\"[class*='name']\",\"[class*='nick']\",\"[class*='user-name']\"],\"chatText\":[\"[class*='content']\",\"[class*='text']\",\"[class*='message-text']\"],\"replyBox\":[\"textarea\",\"[contenteditable='true']\"],\"sendBtn\":[\"[class*='send']\",\"[class*='Send']\"],\"videoSel\":[\"video\"],\"components\":[{\"id\":\"hb\",\"label\":\"发红包\",\"keys\":[\"红包\",\"福利\"]},{\"id\":\"coupon\",\"label\":\"优惠券\",\"keys\":[\"优惠券\",\"发券\",\"领券\",\"券\"]},{\"id\":\"gift\",\"label\":\"福袋\",\"keys\":[\"福袋\",\"粉丝团\"]}]}";
                case "douyinlife": // 抖音本地生活（商家后台 eos.douyin.com/livesite）
                    return "{\"chatItems\":[\"[class*='comment-list'] [class*='item']\",\"[class*='chat-list'] [class*='item']\",\"[class*='msg-list'] [class*='item']\",\"[class*='danmaku'] [class*='item']\"],\"chatAuthor\":[\"[class*='name']\",\"[class*='nick']\",\"[class*='user-name']\"],\"chatText\":[\"[class*='content']\",\"[class*='text']\",\"[class*='msg']\"],\"replyBox\":[\"textarea\",\"[contenteditable='true']\"],\"sendBtn\":[\"[class*='send']\",\"button[type='submit']\"],\"videoSel\":[\"video\"],\"components\":[{\"id\":\"coupon\",\"label\":\"发券\",\"keys\":[\"发券\",\"优惠券\",\"领券\",\"券\"]},{\"id\":\"gift\",\"label\":\"福袋\",\"keys\":[\"福袋\",\"抽奖\",\"发福袋\"]},{\"id\":\"hb\",\"label\":\"发红包\",\"keys\":[\"红包\",\"福利\"]}]}";
                case "pinduoduo": // 拼多多
                    return "{\"chatItems\":[\"[class*='comment-list'] [class*='item']\",\"[class*='chat-list'] [class*='item']\",\"[class*='msg-list'] [class*='item']\",\"[class*='message'] [class*='item']\",\"[class*='danmaku'] [class*='item']\"],\"chatAuthor\":[\"[class*='name']\",\"[class*='nick']\",\"[class*='user']\"],\"chatText\":[\"[class*='content']\",\"[class*='text']\",\"[class*='msg']\"],\"replyBox\":[\"textarea\",\"[contenteditable='true']\"],\"sendBtn\":[\"[class*='send']\",\"button[type='submit']\"],\"videoSel\":[\"video\"],\"components\":[{\"id\":\"hb\",\"label\":\"发红包\",\"keys\":[\"红包\",\"福利\"]},{\"id\":\"coupon\",\"label\":\"优惠券\",\"keys\":[\"优惠券\",\"发券\",\"领券\",\"券\"]},{\"id\":\"gift\",\"label\":\"福袋\",\"keys\":[\"福袋\",\"抽奖\"]}]}";
                default:
                    return "{\"chatItems\":[\"[class*='comment-list'] [class*='item']\",\"[class*='chat-list'] [class*='item']\",\"[class*='msg-list'] [class*='item']\",\"[class*='message-list'] [class*='item']\",\"[class*='danmaku'] [class*='item']\",\"[class*='comment'] [class*='item']\"],\"chatAuthor\":[\"[class*='name']\",\"[class*='nick']\",\"[class*='user-name']\"],\"chatText\":[\"[class*='content']\",\"[class*='text']\",\"[class*='msg']\"],\"replyBox\":[\"textarea\",\"[contenteditable='true']\"],\"sendBtn\":[\"button[type='submit']\",\"[class*='send']\"],\"videoSel\":[\"video\"],\"components\":[{\"id\":\"hb\",\"label\":\"发红包\",\"keys\":[\"红包\",\"福利\"]},{\"id\":\"coupon\",\"label\":\"优惠券\",\"keys\":[\"优惠券\",\"发券\",\"领券\",\"券\"]}]}";
            }
        }

        /// <summary>
        /// Runtime view of one platform or phone channel; bridge and upload calls mutate its fields
        /// and lists directly, outside StatesLock.
        /// </summary>
        private sealed class PlatformState
        {
            public bool WindowOpen, Connected, ChatFound, ReplyFound, SendFound, VideoFound, VideoPlaying;
            public long Seq;
            public string PreviewUrl = "";
            public string Title = "";
            public string Url = "";
            public int Online;
            public DateTime Updated;
            /// <summary>
            /// The add paths keep this at 300 messages or fewer, oldest first.
            /// </summary>
            public readonly List<ChatMsg> Messages = new();
            public readonly List<CompItem> Components = new();
        }

        /// <summary>
        /// Seq is per platform and Gid is process-wide; Ts and At record the same receive instant,
        /// as epoch milliseconds and as HH:mm:ss.
        /// </summary>
        public sealed class ChatMsg
        {
            public long Seq { get; set; }
            public string A { get; set; } = "";
            public string T { get; set; } = "";
            public string At { get; set; } = "";
            public long Ts { get; set; }   // 桌面端接入时刻 epoch 毫秒
            public long Gid { get; set; }  // 全局单调接入序号，排序水位
        }
        /// <summary>
        /// Filled from the components array of state messages; Found is true only for a literal
        /// JSON true.
        /// </summary>
        public sealed class CompItem
        {
            public string Id { get; set; } = "";
            public string Label { get; set; } = "";
            public bool Found { get; set; }
            public string Name { get; set; } = "";
        }
    }
}
