/*
 * Checks a JSON update manifest, decides whether a newer build is available or mandatory, and on
 * request downloads the package (primary address first, mirror on failure), verifies its SHA-256
 * and extracts it. The file swap and restart are handed to a generated batch script that waits for
 * this process to exit. All mutable state is in static fields guarded by _lk: CheckAsync fills
 * them, while ApplyAsync and AutoApplyIfNeededAsync read a snapshot under the same lock. Start
 * runs check-then-auto-apply in a background loop, and a forced update that has dispatched the
 * script ends the process. Per-version attempt files on disk stop repeated forced installs once
 * two scripts have been dispatched within six hours.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DallaTec;
namespace DallaTec.Data
{
    /// <summary>
    /// OTA 正式升级。这里负责拉取版本清单 → 多线路下载 → sha256 校验 → 解包，
    /// 再交给 detached 脚本换包重启。
    ///
    /// 清单格式：
    ///   { "version":"0.2.113","versionCode":2020113,
    ///     "url":"/static/updates/workbench.zip","mirror":"https://updates.example/static/updates/workbench.zip",
    ///     "sha256":"…","size":123,"force":false,"minSupported":0,"notes":"更新说明" }
    ///
    /// 比对用 VersionCode（当前程序的由程序集版本 X.Y.Z 算出来：X*1000000+Y*10000+Z）。
    /// </summary>
    public static class UpdateService
    {
        public const string DefaultUrl = "https://updates.example/static/updates/workbench.json";
        /// <summary>相对路径的下载地址拼接用的基址。</summary>
        private const string HostBase = "https://updates.example";
        private const int CheckEverySec = 1800;
        private const int FirstDelaySec = 25;
        private const int LiveDeferMaxSec = 900;
        static readonly object _lk = new();
        /// <summary>
        /// Kept as an int so Interlocked.Exchange in Start can flip it atomically.
        /// </summary>
        static int _started;
        /// <summary>
        /// Set under the lock when ApplyAsync begins and cleared on every error return. It stays
        /// true after the script is dispatched, so later ApplyAsync calls return "正在升级中" and
        /// ForcePending turns false.
        /// </summary>
        static bool _applying;
        static string _latest = "";
        static int _latestCode;
        static bool _available;
        static bool _force;
        static string _url = "";
        static string _mirror = "";
        static string _sha = "";
        static long _size;
        static string _notes = "";
        /// <summary>
        /// Takes the values idle, checking, available, latest, error, applying and installing,
        /// which are set across CheckAsync and ApplyAsync.
        /// </summary>
        static string _state = "idle";
        static string _lastNote = "还没检查过";
        static System.DateTime _checkedAt = DateTime.MinValue;
        /// <summary>
        /// Computed once. For example, 0.2.113 gives 0*1000000 + 2*10000 + 113 = 20113. A Build of
        /// -1 (a two-part version) counts as 0. The display string has four parts only when
        /// Revision &gt; 0. A null version or an exception yields code 0, so any positive manifest
        /// code then counts as newer.
        /// </summary>
        static readonly System.Lazy<(int total, string @base)> App = new(() =>
        {
            try
            {
                var v = typeof(UpdateService).Assembly.GetName().Version;
                if (v != null)
                    return (v.Major * 1000000 + v.Minor * 10000 + (v.Build < 0 ? 0 : v.Build), v.Revision > 0 ? v.ToString(4) : v.ToString(3));
            }
            catch { }
            return (0, "0.0.0");
        });

        /// <summary>
        /// Must run before Encoding.GetEncoding(936) in ApplyAsync, since .NET Core only exposes
        /// that code page through this provider.
        /// </summary>
        static UpdateService()
        {
            // 换包脚本用 GBK（936）写出
            try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); } catch { }
        }

        public static string AppVer => App.Value.@base;
        public static int AppCode => App.Value.total;
        public static bool UpdateAvailable { get { lock (_lk) return _available; } }
        /// <summary>有强制更新且还没开始安，底栏就亮一条必须条。</summary>
        public static bool ForcePending { get { lock (_lk) return _available && _force && !_applying; } }
        /// <summary>
        /// 临时更新目录。默认 %LOCALAPPDATA%\YuanyiWorkbenchUpdate，可用 ZALMETIX_UPDATE_DIR 覆盖。
        /// </summary>
        private static string UpdateDir
        {
            get
            {
                // A relative value is resolved against the current working directory by
                // Path.GetFullPath.
                try { var v = Environment.GetEnvironmentVariable("ZALMETIX_UPDATE_DIR"); if (!string.IsNullOrWhiteSpace(v)) return Path.GetFullPath(v); }
                catch { }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaTecUpdate");
            }
        }
        /// <summary>版本信息接口用，状态字符串用同一份，前端和换包逻辑看到的是一个哈。</summary>
        public static object Status()
        {
            // All fields are read under one lock so the snapshot is consistent; checkedAt stays an
            // empty string until the first check finishes.
            lock (_lk) return new { ok = true, current = AppVer, currentCode = AppCode, latest = _latest, latestCode = _latestCode, available = _available, force = _force, state = _state, lastNote = _lastNote, notes = _notes, size = _size, checkedAt = _checkedAt == DateTime.MinValue ? "" : _checkedAt.ToString("yyyy-MM-dd HH:mm:ss"), };
        }
        /// <summary>后台主循环。进程里只起一次，失败静默重试，从不抛出去。</summary>
        public static void Start()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and starts the
            // loop.
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            // The first check runs after 25 s, then one round every 1800 s. An exception in a
            // round only becomes a note and the loop continues; only a failing delay ends the
            // loop.
            _ = Task.Run(async () => { try { await Task.Delay(TimeSpan.FromSeconds(25)).ConfigureAwait(false); } catch { } while (true) { try { await CheckAsync(false).ConfigureAwait(false); await AutoApplyIfNeededAsync().ConfigureAwait(false); } catch (Exception ex) { Note("升级检查失败：" + ex.Message); } try { await Task.Delay(TimeSpan.FromSeconds(1800)).ConfigureAwait(false); } catch { break; } } });
        }
        /// <summary>检查一次。manual=true 时会把状态改成“正在检查”让按钮显示出来。</summary>
        public static async Task<bool> CheckAsync(bool manual)
        {
            lock (_lk) { _state = "checking"; if (manual) _lastNote = "正在检查更新…"; }
            try
            {
                using var http = NewHttp();
                var feed = FeedUrl;
                // Appends a t=<unix seconds> query parameter, using "&" if the feed already has a
                // query and "?" otherwise, so caches return a fresh manifest.
                var bust = feed + (feed.Contains('?') ? "&" : "?") + "t=" + DateTimeOffset.Now.ToUnixTimeSeconds();
                var json = await http.GetStringAsync(bust).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var r = doc.RootElement;
                var latest = Str(r, "version");
                var latestCode = Int(r, "versionCode");
                var force = Bool(r, "force");
                var minSupported = Int(r, "minSupported");
                var url = Absolutize(Str(r, "url"));
                var mirror = Absolutize(Str(r, "mirror"));
                var sha = Str(r, "sha256").ToLowerInvariant();
                var size = Long(r, "size");
                var notes = Str(r, "notes");
                // An update is available only when versionCode is strictly greater. A missing or
                // unparseable versionCode reads as 0 and is never newer.
                var available = latestCode > AppCode;
                // Example: with AppCode 20113 and minSupported 20200, the update is forced even if
                // "force" is false. A minSupported of 0 disables this rule.
                var forceNow = available && (force || (minSupported > 0 && AppCode < minSupported));
                // Every field is replaced in one lock, so Status and ApplyAsync never see a mix of
                // old and new manifest values.
                lock (_lk)
                {
                    _latest = latest; _latestCode = latestCode; _notes = notes; _url = url; _mirror = mirror; _sha = sha; _size = size; _available = available; _force = forceNow; _checkedAt = DateTime.Now; _state = available ? "available" : "latest"; _lastNote = available ? "发现新版本 " + latest + (forceNow ? "（必须升级）" : "") : "已是最新版本";
                }

                GateLog($"更新检查：current={AppVer}({AppCode}) latest={latest}({latestCode}) force={forceNow}");
                return available;
            }
            catch (Exception ex) { lock (_lk) { _state = "error"; _checkedAt = DateTime.Now; _lastNote = "检查更新失败（不影响使用）"; } GateLog("更新检查失败：" + ex.Message); return false; }
        }
        /// <summary>真正换包。这里下载、校验、解包，文件替换和重启交给 detached 脚本，脚本会等本进程退出后再动手。</summary>
        public static async Task<string> ApplyAsync(IProgress<(int pct, string note)>? progress, CancellationToken ct)
        {
            string url, mirror, sha; long size; int code;
            // Testing and setting _applying in one lock stops two concurrent applies. The copied
            // values are used afterwards, so a check running meanwhile cannot change them
            // mid-install.
            lock (_lk)
            {
                if (!_available) return "已是最新版本";
                if (_applying) return "正在升级中";
                _applying = true; _state = "applying";
                sha = _sha; url = _url; mirror = _mirror; size = _size; code = _latestCode;
            }
            try
            {
                if (url.Length == 0)
                {
                    lock (_lk) { _applying = false; _state = "error"; _lastNote = "升级清单里没有下载地址"; }
                    return "升级清单里没有下载地址";
                }
                var dir = UpdateDir;
                Directory.CreateDirectory(dir);
                // The file is named by versionCode, so a package downloaded earlier for the same
                // version can be reused.
                var zip = Path.Combine(dir, "wb-" + code + ".zip");
                // The download is skipped only when the zip exists, the manifest gives a hash and
                // the hash matches; with an empty hash the package is always fetched again.
                if (!File.Exists(zip) || sha.Length <= 0 || Sha256(zip) != sha)
                {
                    progress?.Report((0, "正在准备升级包…"));
                    try { await DownloadAsync(url, zip, size, progress, ct).ConfigureAwait(false); }
                    catch (Exception ex)
                    {
                        // The mirror is tried only after the primary fails. With no mirror, the
                        // error goes to the outer catch.
                        if (mirror.Length == 0) throw;
                        GateLog("主线路下载失败，改走备用线路：" + ex.Message);
                        progress?.Report((0, "换一条线路继续下载…"));
                        await DownloadAsync(mirror, zip, size, progress, ct).ConfigureAwait(false);
                    }
                }
                // An empty manifest hash skips verification entirely. On a mismatch the zip is
                // deleted so the next attempt downloads afresh.
                if (sha.Length > 0 && !string.Equals(Sha256(zip), sha, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(zip); } catch { }
                    lock (_lk) { _applying = false; _state = "error"; _lastNote = "升级包校验不通过"; }
                    return "升级包校验不通过（下载不完整）";
                }
                var stage = Path.Combine(dir, "stage-" + code);
                progress?.Report((96, "正在解包…"));
                // Clears a stale stage from an earlier try; if deletion fails, the extraction's
                // overwrite flag still replaces files.
                try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
                ZipFile.ExtractToDirectory(zip, stage, true);
                // The package may hold DallaTec.exe at its root or inside one top-level folder.
                var src = FindAppRoot(stage);
                if (src == null)
                {
                    lock (_lk) { _applying = false; _state = "error"; _lastNote = "升级包里没有主程序"; }
                    return "升级包里没有主程序";
                }
                // Trimmed so the script's quoted "%DST%" robocopy argument does not end in a
                // backslash before the quote.
                var target = AppContext.BaseDirectory.TrimEnd('\\', '/');
                var cmd = Path.Combine(dir, "apply_update.cmd");
                // Written in code page 936 to match the script's chcp 936, so non-ASCII paths
                // survive.
                File.WriteAllText(cmd, BuildCmd(Environment.ProcessId, src, target), Encoding.GetEncoding(936));
                progress?.Report((100, "即将重启完成升级…"));
                lock (_lk) { _state = "installing"; _lastNote = "正在替换程序文件"; }
                GateLog("开始换包：stage=" + src + " target=" + target + " pid=" + Environment.ProcessId);
                // The script runs hidden and detached. This method does not exit the process; the
                // caller must, or the script waits about three minutes before copying anyway.
                Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c \"" + cmd + "\"", UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = dir, });
                // Counted whenever a script is dispatched, whatever its outcome. An empty return
                // means success, and any other string is an error message.
                BumpAttempt(code);
                return "";
            }
            catch (Exception ex) { lock (_lk) { _state = "error"; _lastNote = "升级失败：" + ex.Message; _applying = false; } GateLog("换包失败：" + ex); return ex.Message; }
        }
        /// <summary>强制升级且现在没在直播就立刻换，正在直播就等，但最多拖 15 分钟；升级脚本派出后主动退出进程。</summary>
        private static async Task AutoApplyIfNeededAsync()
        {
            // ForcePending is also false while an apply is already under way.
            if (!ForcePending) return;
            int code;
            lock (_lk) code = _latestCode;
            if (BackingOff(code)) { Note("这个版本刚升级失败过，6 小时内不再重试（避免反复下载）"); return; }
            // Polls LiveOn every 30 s up to 30 times (about 15 minutes) and stops early once live
            // ends. After that the update proceeds even if live is still on.
            if (StudioServer.LiveOn)
            {
                Note("正在直播，升级推迟（最迟 15 分钟后自动升级）");
                for (var i = 0; i < 30; i++)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false); }
                    catch { break; }
                    if (!StudioServer.LiveOn) break;
                }
            }
            Note("正在强制升级…");
            var applyResult = await ApplyAsync(null, CancellationToken.None).ConfigureAwait(false);
            // An empty result means the script is running, so the app shuts down through the WPF
            // dispatcher and then Environment.Exit, releasing its files for the swap.
            if (applyResult.Length > 0) Note("强制升级没成功：" + applyResult);
            else { try { Application.Current?.Dispatcher.Invoke(() => Application.Current.Shutdown()); } catch { } try { Environment.Exit(0); } catch { } }
        }
        private static async Task DownloadAsync(string url, string file, long size, IProgress<(int pct, string note)>? progress, CancellationToken ct)
        {
            // Raised from NewHttp's 20-second timeout because packages are large.
            using var http = NewHttp(); http.Timeout = TimeSpan.FromMinutes(30);
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in
            // memory.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            // Falls back to the manifest size when there is no Content-Length. If both are 0, no
            // progress is reported.
            var total = resp.Content.Headers.ContentLength ?? size;
            // Writing to .part and moving it afterwards keeps a partial file away from the zip
            // path that the reuse check in ApplyAsync inspects.
            var tmp = file + ".part";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true))
            using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            {
                var buf = new byte[64 * 1024]; long done = 0; var last = -1;
                int n;
                while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    done += n;
                    if (total > 0)
                    {
                        // Scaled to 95 so the download covers 0–95, leaving 96 for unpacking and
                        // 100 for restart. For example, 50 MB of 100 MB gives 47. A report is sent
                        // only when the integer changes.
                        var pct = (int)(done * 95 / total);
                        if (pct != last) { last = pct; progress?.Report((pct, "正在下载升级包 " + pct + "%")); }
                    }
                }
            }
            // The existing file is deleted first because this File.Move overload does not
            // overwrite.
            try { if (File.Exists(file)) File.Delete(file); } catch { }
            File.Move(tmp, file);
        }
        // 每个版本号各记一份尝试次数：连续 2 次派出换包脚本后，6 小时内不再自动重试。
        private static string AttemptFile(int code) => Path.Combine(UpdateDir, $"tries-{code}.txt");
        /// <summary>
        /// Reads the count, increments it and writes it back. An unreadable file counts as 0, and
        /// all errors are ignored.
        /// </summary>
        private static void BumpAttempt(int code)
        {
            try { var f = AttemptFile(code); Directory.CreateDirectory(UpdateDir); var n = 0; if (File.Exists(f) && int.TryParse(File.ReadAllText(f).Trim(), out var v)) n = v; File.WriteAllText(f, (n + 1).ToString()); }
            catch { }
        }
        /// <summary>
        /// Backs off when the count is at least 2 and the file was last written under 6 hours ago.
        /// The count is never reset, so after the window one more dispatch makes it 3 and starts
        /// another 6-hour backoff.
        /// </summary>
        private static bool BackingOff(int code)
        {
            try { var f = AttemptFile(code); if (!File.Exists(f)) return false; if (!int.TryParse(File.ReadAllText(f).Trim(), out var n)) return false; if (n < 2) return false; var age = DateTime.Now - File.GetLastWriteTime(f); return age.TotalHours < 6; }
            catch { return false; }
        }
        /// <summary>
        /// Only the stage root and its immediate subdirectories are searched; the first match in
        /// GetDirectories order wins.
        /// </summary>
        private static string? FindAppRoot(string stage)
        {
            if (File.Exists(Path.Combine(stage, "DallaTec.exe"))) return stage;
            foreach (var d in Directory.GetDirectories(stage)) if (File.Exists(Path.Combine(d, "DallaTec.exe"))) return d;
            return null;
        }
        /// <summary>
        /// The script polls tasklist for this PID running as DallaTec.exe every 2 s, up to 90
        /// times, then proceeds anyway. It kills liveplayer.exe and copies with robocopy /E; exit
        /// codes of 8 or more count as failure. On success it starts the new exe, removes the stage
        /// and deletes itself. On failure it restarts the existing exe and leaves the stage in
        /// place.
        /// </summary>
        private static string BuildCmd(int pid, string src, string dst)
        {
            var sb = new StringBuilder();
            sb.AppendLine("@echo off"); sb.AppendLine("chcp 936 >nul"); sb.AppendLine("setlocal"); sb.AppendLine("set \"PID=" + pid + "\""); sb.AppendLine("set \"SRC=" + src + "\""); sb.AppendLine("set \"DST=" + dst + "\""); sb.AppendLine("set /a N=0"); sb.AppendLine(":wait"); sb.AppendLine("tasklist /FI \"PID eq %PID%\" /NH 2>nul | find /I \"DallaTec.exe\" >nul"); sb.AppendLine("if errorlevel 1 goto go"); sb.AppendLine("set /a N+=1"); sb.AppendLine("if %N% GEQ 90 goto go"); sb.AppendLine("timeout /t 2 /nobreak >nul"); sb.AppendLine("goto wait"); sb.AppendLine(":go"); sb.AppendLine("timeout /t 1 /nobreak >nul"); sb.AppendLine("taskkill /F /IM liveplayer.exe >nul 2>&1");
            sb.AppendLine("robocopy \"%SRC%\" \"%DST%\" /E /R:2 /W:2 /NFL /NDL /NJH /NJS /NP >nul");
            sb.AppendLine("if errorlevel 8 goto fail"); sb.AppendLine("start \"\" \"%DST%\\DallaTec.exe\"");
            sb.AppendLine("rmdir /S /Q \"%SRC%\" >nul 2>&1"); sb.AppendLine("(goto) 2>nul & del \"%~f0\" >nul 2>&1");
            sb.AppendLine("exit /b 0"); sb.AppendLine(":fail"); sb.AppendLine("start \"\" \"%DST%\\DallaTec.exe\"");
            sb.AppendLine("exit /b 1");
            return sb.ToString();
        }
        private static HttpClient NewHttp()
        {
            // Each call creates a new client with a 20-second timeout, a fixed User-Agent and
            // no-cache, which together with the query stamp avoids stale manifests.
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) }; http.DefaultRequestHeaders.UserAgent.ParseAdd("DallaTec-Update/1.0");
            http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true,
            }; return http;
        }
        /// <summary>清单地址：ZALMETIX_UPDATE_URL 有值就用它，否则用 DefaultUrl。</summary>
        private static string FeedUrl
        {
            get
            {
                try
                {
                    var direct = Environment.GetEnvironmentVariable("ZALMETIX_UPDATE_URL");
                    if (!string.IsNullOrWhiteSpace(direct)) return direct.Trim();
                }
                catch { }
                return DefaultUrl;
            }
        }
        /// <summary>从 FeedUrl 里剥出 scheme://host[:port] 作同源基址，给相对下载地址用；解析不出来才退回 HostBase。</summary>
        private static string FeedBase
        {
            get
            {
                var feed = FeedUrl; try { var sep = feed.IndexOf("://", StringComparison.Ordinal); if (sep > 0) { var hostEnd = feed.IndexOf('/', sep + 3); if (hostEnd > 0) return feed[..hostEnd]; } }
                catch { }
                return HostBase;
            }
        }
        private static string Absolutize(string u)
        {
            if (u.Length == 0) return u;
            if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return u;
            // "/static/updates/workbench.zip" is joined to the base as-is, while "a.zip" gains a
            // leading slash. An empty input stays empty so ApplyAsync can report a missing
            // address.
            return FeedBase + (u.StartsWith("/") ? u : "/" + u);
        }
        /// <summary>
        /// Returns lowercase hex to match the lowercased manifest hash.
        /// </summary>
        static string Sha256(string path) { using var fs = File.OpenRead(path); using var sha = SHA256.Create(); var hash = sha.ComputeHash(fs); return Convert.ToHexString(hash).ToLowerInvariant(); }
        static string Str(JsonElement r, string name) { if (!r.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return ""; return v.GetString() ?? ""; }
        /// <summary>
        /// Accepts a JSON number or a numeric string. Fractional, out-of-range or other values give
        /// 0.
        /// </summary>
        static int Int(JsonElement r, string name) { if (!r.TryGetProperty(name, out var v)) return 0; if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n; if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s)) return s; return 0; }
        static long Long(JsonElement r, string name) { if (!r.TryGetProperty(name, out var v)) return 0; if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n; if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s)) return s; return 0; }
        static bool Bool(JsonElement r, string name)
        {
            // True for JSON true, a nonzero integer, or the strings "1", "true" or "yes" after
            // trimming, ignoring case; anything else is false.
            if (!r.TryGetProperty(name, out var v)) return false; if (v.ValueKind == JsonValueKind.True) return true; if (v.ValueKind == JsonValueKind.False) return false; if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n != 0; if (v.ValueKind == JsonValueKind.String) { var s = (v.GetString() ?? "").Trim().ToLowerInvariant(); return s is "1" or "true" or "yes"; }
            return false;
        }
        /// <summary>
        /// Updates the note shown by Status and mirrors it to the log with an [update] prefix.
        /// </summary>
        static void Note(string msg) { lock (_lk) _lastNote = msg; GateLog("[update] " + msg); }
        static void GateLog(string msg) { try { Write(msg); } catch { } [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] static void Write(string m) => DallaTec.App.GateLog(m); }   // App 是 WPF 类型：单独成方法，没有 WPF 时在 try 里失败
    }
}
