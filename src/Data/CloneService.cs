/*
 * Manages the pool of voice-clone reference recordings and the clone service settings, and drives
 * one-shot preview synthesis. Init loads clone.json into TtsEngine's static clone fields, and
 * SetSettings writes those fields back to the same file. The sample list merges local wav files in
 * SamplesDir and PoolDir with two remote endpoints, and the remote part is cached for 60 seconds.
 * Rename, delete and import clear that cache and keep the voice_role_ keys in the settings table
 * in step. StartTest runs synthesis on a background task, and GetTestStatus and ReplayTest read
 * the static _test fields that task fills in.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data;

/// <summary>
/// 克隆音色（参考音频）池。每条素材是一段朗读 wav，
/// 设置页「试听这条」会让克隆服务用它合成并播放试听音频。
/// CloneUrl / CloneSpk 优先读 clone.json，其次沿用 TtsEngine 的默认值。
/// 远程模式下样片列表还会合并算力中心 /node/learn/voices 与 /samples 的结果。
/// </summary>
public static class CloneService
{
    /// <summary>
    /// Guards the single-run flag in StartTest and serialises ReplayTest's reads of _testFile.
    /// </summary>
    static readonly object Locker = new();
    /// <summary>
    /// Persisted clone settings file, read by Init and rewritten in full by SetSettings.
    /// </summary>
    static string CfgFile => Path.Combine(AppDb.DataDir, "clone.json");
    public static string SamplesDir => Path.Combine(AppDb.DataDir, "clone_samples");
    /// <summary>
    /// Secondary local pool under SamplesDir; LocalSampleFiles, rename, delete and PlaySample all
    /// check SamplesDir before this directory.
    /// </summary>
    public static string PoolDir => Path.Combine(SamplesDir, "pool");

    /// <summary>
    /// Meant to run once at startup. The whole body sits in one catch-all, so a malformed
    /// clone.json or an IO error leaves the TtsEngine defaults in place without reporting anything.
    /// </summary>
    public static void Init()
    {
        try
        {
            Directory.CreateDirectory(SamplesDir);
            // A missing config file is not an error; the TtsEngine defaults stay as they are.
            if (File.Exists(CfgFile))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(CfgFile));
                var root = doc.RootElement;
                // Each key is applied only when its JSON type is right and its value is usable. An
                // empty URL, a non-number or a value of zero or less keeps the current value.
                if (root.TryGetProperty("cloneUrl", out var u) && u.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(u.GetString()))
                    TtsEngine.CloneUrl = u.GetString()!;
                // Runs after cloneUrl is applied, so IsRemote already reflects the saved URL. A
                // local path that no longer exists is dropped, while in remote mode the path is
                // kept because it names a file on the node.
                if (root.TryGetProperty("cloneSpk", out var k) && k.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(k.GetString()) && (File.Exists(k.GetString()!) || IsRemote))
                    TtsEngine.CloneSpk = k.GetString()!;
                if (root.TryGetProperty("targetCpm", out var tc) && tc.ValueKind == JsonValueKind.Number && tc.GetDouble() > 0)
                    TtsEngine.CloneTargetCpm = tc.GetDouble();
                if (root.TryGetProperty("pauseScale", out var ps) && ps.ValueKind == JsonValueKind.Number && ps.GetDouble() > 0)
                    TtsEngine.ClonePauseScale = ps.GetDouble();
                if (root.TryGetProperty("cpmTol", out var tol) && tol.ValueKind == JsonValueKind.Number && tol.GetDouble() > 0)
                    TtsEngine.CloneCpmTol = tol.GetDouble();
                // GetInt32 throws on a fractional number such as 2.5. The outer catch would then
                // skip the rest of Init, including seeding.
                if (root.TryGetProperty("cpmMaxTry", out var mt) && mt.ValueKind == JsonValueKind.Number && mt.GetInt32() > 0)
                    TtsEngine.CloneCpmMaxTry = mt.GetInt32();
            }
            // Failures here are swallowed so that seeding below still runs.
            try { ComputePeers.MigrateLegacyEngine(); } catch { }
            // 本机没 wav 且有内置样本 → 拷一份进来（访客首次用也有声音，不靠中转）
            if (!Directory.EnumerateFiles(SamplesDir, "*.wav").Any())
            {
                var seedDir = Path.Combine(WorkspaceService.SeedVoiceDir, "clean");
                if (Directory.Exists(seedDir))
                    foreach (var f in Directory.EnumerateFiles(seedDir, "*.wav"))
                    {
                        var dest = Path.Combine(SamplesDir, Path.GetFileName(f));
                        // Existing files are never overwritten, so a repeated seed keeps user
                        // edits.
                        if (!File.Exists(dest)) File.Copy(f, dest);
                    }
            }
        }
        catch { }
    }

    /// <summary>
    /// Shared client with a 3000 ms timeout, used only by GetStatus's health probe.
    /// </summary>
    static readonly HttpClient ProbeClient = RelayHttp.Create(TimeSpan.FromMilliseconds(3000));

    /// <summary>克隆在线 = /health 成功，且没有返回 model=false</summary>
    public static bool IsHealthy()
    {
        try
        {
            // A fresh client with a 3 s timeout; the .Result calls block the caller until the
            // probe finishes.
            using var client = RelayHttp.Create(TimeSpan.FromSeconds(3));
            var resp = client.GetAsync(TtsEngine.CloneUrl.TrimEnd('/') + "/health").Result;
            if (!resp.IsSuccessStatusCode) return false;
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result);
            var root = doc.RootElement;
            if (root.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.False) return false;
            return root.TryGetProperty("model", out _) || (root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True);
        }
        catch { return false; }
    }

    public static bool IsRemote
    {
        get { try { var h = new Uri(TtsEngine.CloneUrl).Host.ToLowerInvariant(); return h != "127.0.0.1" && h != "localhost"; } catch { return false; } }
    }

    /// <summary>
    /// Lock plus timestamp plus list that make up the 60-second cache of FetchRemoteSamples results
    /// shared by ListSamples callers.
    /// </summary>
    static readonly object _remoteSamplesLock = new();
    /// <summary>
    /// DateTime.MinValue marks the cache as stale, which forces a fetch on the next ListSamples.
    /// </summary>
    static DateTime _remoteSamplesAt = DateTime.MinValue;
    static List<SampleInfo> _remoteSamplesCache = new();

    /// <summary>本机放了新样本后让远程样片列表重新拉。</summary>
    static void InvalidateRemoteSampleCache()
    {
        lock (_remoteSamplesLock) { _remoteSamplesAt = DateTime.MinValue; }
    }

    /// <summary>
    /// 样本列表（供设置页「克隆试听」选样下拉）：本机 wav + 算力中心 /node/learn/voices 与 /samples。
    /// 不下载资源库 wav 到本机。
    /// </summary>
    public static object ListSamples()
    {
        var byFile = new Dictionary<string, SampleInfo>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // SamplesDir files come before PoolDir files, so when both hold the same file name the
            // SamplesDir copy is the one listed.
            foreach (var f in LocalSampleFiles())
            {
                var fi = new FileInfo(f);
                var file = fi.Name;
                if (byFile.ContainsKey(file)) continue;
                byFile[file] = new SampleInfo
                {
                    name = file,
                    file = file,
                    path = f,
                    localPath = f,
                    size = fi.Length,
                    duration = WavDurationSeconds(f),
                    remote = false,
                };
            }
            // The remote side is skipped entirely in local mode and whenever
            // TtsEngine.CloneKnownDown() reports true.
            if (IsRemote && !TtsEngine.CloneKnownDown())
            {
                List<SampleInfo>? remote = null;
                lock (_remoteSamplesLock)
                {
                    // The cache is reused for 60 s. Example: a fetch at 12:00:00 is served until
                    // 12:00:59, and the first call at 12:01:00 or later fetches again.
                    if ((DateTime.UtcNow - _remoteSamplesAt).TotalSeconds < 60) remote = _remoteSamplesCache;
                }
                if (remote == null)
                {
                    // The fetch runs outside the lock, so two callers can both fetch at once; the
                    // last one to finish sets the cache.
                    remote = FetchRemoteSamples();
                    lock (_remoteSamplesLock) { _remoteSamplesCache = remote; _remoteSamplesAt = DateTime.UtcNow; }
                }
                foreach (var rs in remote)
                {
                    if (string.IsNullOrWhiteSpace(rs.file)) continue;
                    // A remote entry that matches a local file keeps that file's localPath, but
                    // its path is replaced by the remote path, so path always points at the node
                    // when one is known.
                    if (!byFile.TryGetValue(rs.file, out var s))
                    {
                        s = new SampleInfo { file = rs.file };
                        byFile[rs.file] = s;
                    }
                    s.name = string.IsNullOrWhiteSpace(rs.name) ? Path.GetFileNameWithoutExtension(rs.file) : rs.name;
                    s.remote = true;
                    s.remotePath = rs.remotePath;
                    s.path = rs.remotePath;
                    s.fp = rs.fp;
                    // Size and duration from the node replace the local values only when they are
                    // positive. Otherwise the values read from the local wav are kept.
                    if (rs.size > 0) s.size = rs.size;
                    if (rs.duration > 0) s.duration = rs.duration;
                    s.label = rs.label;
                    s.gender = rs.gender;
                    s.state = rs.state;
                }
            }
        }
        catch { }
        // Any exception still returns whatever was gathered before it, possibly only the local
        // entries.
        return byFile.Values.Cast<object>().ToList();
    }

    /// <summary>
    /// Queries two endpoints, each in its own try, so a failure of one still keeps results from the
    /// other. /node/learn/voices builds the map, and /samples then adds new files and updates
    /// existing ones. Keys are case-insensitive file names.
    /// </summary>
    static List<SampleInfo> FetchRemoteSamples()
    {
        var map = new Dictionary<string, SampleInfo>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var client = RelayHttp.Create(TimeSpan.FromSeconds(6));
            try
            {
                // Voice pool entries. Each carries file or name, plus fp, bytes, label, gender and
                // state. The optional top-level dir is joined to each file to form the remote
                // path.
                var v = client.GetAsync(TtsEngine.CloneUrl.TrimEnd('/') + "/node/learn/voices").Result;
                if (v.IsSuccessStatusCode)
                {
                    using var vdoc = JsonDocument.Parse(v.Content.ReadAsStringAsync().Result);
                    string dir = vdoc.RootElement.TryGetProperty("dir", out var d) && d.ValueKind == JsonValueKind.String
                        ? d.GetString() ?? "" : "";
                    if (vdoc.RootElement.TryGetProperty("voices", out var arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (var it in arr.EnumerateArray())
                        {
                            string file = it.TryGetProperty("file", out var f) && f.ValueKind == JsonValueKind.String
                                ? f.GetString() ?? "" : "";
                            string name = it.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                                ? n.GetString() ?? "" : "";
                            // When an entry has only a name, the file name is derived from it.
                            // Example: name "主播A" becomes file "主播A.wav". Entries with neither are
                            // skipped.
                            if (file.Length == 0 && name.Length > 0) file = name + ".wav";
                            if (file.Length == 0) continue;
                            map[file] = new SampleInfo
                            {
                                name = name.Length > 0 ? name : Path.GetFileNameWithoutExtension(file),
                                file = file,
                                remote = true,
                                remotePath = dir.Length > 0 ? Path.Combine(dir, file) : file,
                                path = dir.Length > 0 ? Path.Combine(dir, file) : file,
                                fp = it.TryGetProperty("fp", out var fp) && fp.ValueKind == JsonValueKind.String ? fp.GetString() ?? "" : "",
                                size = it.TryGetProperty("bytes", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetInt64() : 0,
                                label = it.TryGetProperty("label", out var lb) && lb.ValueKind == JsonValueKind.String ? lb.GetString() ?? "" : "",
                                gender = it.TryGetProperty("gender", out var gd) && gd.ValueKind == JsonValueKind.String ? gd.GetString() ?? "" : "",
                                state = it.TryGetProperty("state", out var stv) && stv.ValueKind == JsonValueKind.String ? stv.GetString() ?? "" : "",
                            };
                        }
                }
            }
            catch { }
            try
            {
                // The second source gives name plus an absolute path; the file name is the last
                // segment of that path.
                var resp = client.GetAsync(TtsEngine.CloneUrl.TrimEnd('/') + "/samples").Result;
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result);
                    if (doc.RootElement.TryGetProperty("samples", out var arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (var it in arr.EnumerateArray())
                        {
                            string name = it.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                                ? n.GetString() ?? "" : "";
                            string path = it.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String
                                ? p.GetString() ?? "" : "";
                            string file = Path.GetFileName(path);
                            // Without a path, the name itself becomes the key; no .wav is appended
                            // here, unlike the voices endpoint.
                            if (file.Length == 0 && name.Length > 0) file = name;
                            if (file.Length == 0) continue;
                            if (!map.ContainsKey(file))
                            {
                                map[file] = new SampleInfo
                                {
                                    name = name.Length > 0 ? name : Path.GetFileNameWithoutExtension(file),
                                    file = file,
                                };
                            }
                            var item = map[file];
                            // A non-empty path marks the entry remote and replaces any path built
                            // from the voices dir. Size and duration are replaced whenever the
                            // field is a number, even zero.
                            if (path.Length > 0)
                            {
                                item.remote = true;
                                item.remotePath = path;
                                item.path = path;
                            }
                            if (it.TryGetProperty("size", out var sz) && sz.ValueKind == JsonValueKind.Number)
                                item.size = sz.GetInt64();
                            if (it.TryGetProperty("duration", out var du) && du.ValueKind == JsonValueKind.Number)
                                item.duration = du.GetDouble();
                        }
                }
            }
            catch { }
        }
        catch { }
        return map.Values.ToList();
    }

    /// <summary>本机样片池文件（主池 + 资源库落地）</summary>
    static IEnumerable<string> LocalSampleFiles()
    {
        foreach (var dir in new[] { SamplesDir, PoolDir })
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var f in Directory.EnumerateFiles(dir, "*.wav").OrderBy(x => x))
                yield return f;
        }
    }

    /// <summary>
    /// Reduces the input to its file name first, so a full local or remote path and a bare name
    /// find the same entry. Returns the first sample whose name, file, or local or remote file name
    /// matches, ignoring case. Every call runs ListSamples, which may hit the node when the 60 s
    /// cache is stale.
    /// </summary>
    static SampleInfo? FindSample(string nameOrPath)
    {
        var name = Path.GetFileName(nameOrPath ?? "");
        if (name.Length == 0) return null;
        return ((List<object>)ListSamples()).OfType<SampleInfo>().FirstOrDefault(x =>
            string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(x.file, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileName(x.localPath ?? ""), name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileName(x.remotePath ?? ""), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>本机 wav 上传到算力中心样片池（/upload），返回远端绝对路径；失败返回空。</summary>
    static string UploadToNode(string srcPath)
    {
        try
        {
            using var client = RelayHttp.Create(TimeSpan.FromMinutes(5));
            using var content = new MultipartFormDataContent();
            var bytes = File.ReadAllBytes(srcPath);
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            content.Add(file, "file", Path.GetFileName(srcPath));
            var resp = client.PostAsync(TtsEngine.CloneUrl.TrimEnd('/') + "/upload", content).Result;
            if (!resp.IsSuccessStatusCode) return "";
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result);
            return doc.RootElement.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>把任意 samplePath（文件名 / 本机路径 / 远程路径）解析成能发给克隆服务的 spk。</summary>
    static string ResolveSampleSpk(string? nameOrPath)
    {
        var key = (nameOrPath ?? "").Trim();
        if (key.Length == 0) return "";
        var s = FindSample(key);
        if (!IsRemote)
        {
            // In local mode a remote-only sample has an empty localPath, so the result is empty
            // unless the key is itself an existing file.
            var local = s?.localPath ?? (File.Exists(key) ? key : "");
            return local;
        }
        if (s != null && !string.IsNullOrWhiteSpace(s.remotePath)) return s.remotePath!;
        var srcLocal = s?.localPath ?? "";
        if (srcLocal.Length == 0 && File.Exists(key)) srcLocal = key;
        if (srcLocal.Length > 0 && File.Exists(srcLocal))
        {
            // An upload happens every time a local-only sample is resolved in remote mode; the
            // cache is not invalidated here.
            var uploaded = UploadToNode(srcLocal);
            if (uploaded.Length > 0) return uploaded;
        }
        // Example: "/data/voices/a.wav" is passed through as-is for the node to resolve, while
        // "a.wav" with no match returns empty.
        return key.Contains("\\") || key.Contains("/") ? key : "";
    }

    // ---------- 状态：探测「设置里的这台克隆服务」是不是活的，服务什么 ----------
    public static object GetStatus()
    {
        var samples = (List<object>)ListSamples();
        bool healthy = false, modelReady = false;
        if (!TtsEngine.CloneKnownDown()) try
        {
            var resp = ProbeClient.GetAsync(TtsEngine.CloneUrl.TrimEnd('/') + "/health").Result;
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result);
                healthy = true;
                // A model value that is not a boolean throws here. The catch then leaves healthy
                // true and modelReady false.
                modelReady = doc.RootElement.TryGetProperty("model", out var m) && m.GetBoolean();
            }
        }
        catch { }
        var cur = TtsEngine.CloneSpk;
        return new
        {
            healthy,
            modelReady,
            cloneUrl = TtsEngine.CloneUrl,
            spk = cur,
            spkName = string.IsNullOrWhiteSpace(cur) ? "" : Path.GetFileName(cur),
            samples = samples.Count,
        };
    }

    /// <summary>
    /// Stops local playback and waits 260 ms before a file is moved or deleted, so the player has
    /// time to let go of the wav. All errors are ignored.
    /// </summary>
    static void QuietLocalPreview()
    {
        try { LocalSpeaker.Stop(); System.Threading.Thread.Sleep(260); }
        catch { }
    }

    /// <summary>
    /// Up to five attempts 220 ms apart, which is at most about 1.1 s of waiting. Only IOException
    /// is retried; other exceptions reach the caller.
    /// </summary>
    static bool MoveWithRetry(string src, string dst)
    {
        for (int i = 0; i < 5; i++)
        {
            try { File.Move(src, dst); return true; }
            catch (IOException) { System.Threading.Thread.Sleep(220); }
        }
        return false;
    }

    /// <summary>
    /// Same retry pattern as MoveWithRetry. The result is whether the file is gone afterwards, not
    /// whether Delete threw.
    /// </summary>
    static bool DeleteWithRetry(string path)
    {
        for (int i = 0; i < 5; i++)
        {
            try { File.Delete(path); return !File.Exists(path); }
            catch (IOException) { System.Threading.Thread.Sleep(220); }
        }
        return !File.Exists(path);
    }

    /// <summary>重命名素材（本机 + 远程 nas_cache）+ 同步角色</summary>
    public static object RenameSample(string? path, string? newName)
    {
        newName = (newName ?? "").Trim();
        if (newName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            newName = newName.Substring(0, newName.Length - 4);
        if (string.IsNullOrEmpty(path) || newName.Length == 0) return new { ok = false, error = "参数不完整" };
        try
        {
            QuietLocalPreview();
            var s = FindSample(path);
            string oldFile = s?.file ?? Path.GetFileName(path);
            string oldName = s?.name ?? Path.GetFileNameWithoutExtension(path);
            bool done = false;
            string? lastErr = null;
            // Stays the bare new name for a node rename, and gains the extension after a local
            // move. Example: renaming to "A" locally gives the role key voice_role_A.wav.
            string roleName = newName; // 改名后列表里的名字：本机=新文件名（带扩展名），节点=新名

            // 有远端路径当前就走节点改名 —— 本机不能当真相（另一台机维护资源库时本机空空如也）
            bool srcRemote = s != null && !string.IsNullOrWhiteSpace(s.remotePath);
            // Tries SamplesDir then PoolDir and stops after the first directory that actually
            // holds the file, so only one local copy is renamed.
            if (!srcRemote)
            {
                foreach (var dir in new[] { SamplesDir, PoolDir })
                {
                    // The sample's own localPath is used only when it lies in this directory;
                    // otherwise the old file name is looked for in this directory.
                    var src = s != null && !string.IsNullOrWhiteSpace(s.localPath)
                        && Path.GetDirectoryName(s.localPath)!.Equals(dir, StringComparison.OrdinalIgnoreCase)
                        ? s.localPath
                        : Path.Combine(dir, oldFile);
                    if (string.IsNullOrWhiteSpace(src) || !File.Exists(src)) continue;
                    var ext = Path.GetExtension(src);
                    var dst = Path.Combine(dir, newName + ext);
                    // Renaming to the same path, or to a name that differs only in case, is
                    // allowed; any other existing target aborts with an error before anything is
                    // moved.
                    if (File.Exists(dst) && !string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
                        return new { ok = false, error = "新名称已存在" };
                    if (!MoveWithRetry(src, dst)) { lastErr = "本机文件被占用（已停播重试 5 次）"; break; }
                    done = true; roleName = newName + ext;
                    break;
                }
            }
            if (IsRemote && srcRemote)
            {
                // The node is given the old file and the new display name through the label
                // endpoint, with a 12 s timeout; PostNode's error text becomes the reported error.
                var (rok, rerr) = PostNode("/node/learn/voices/label", new { file = s!.file, name = newName }, 12);
                if (rok) done = true; else lastErr = rerr;
            }
            // Reached with done false when nothing was found locally and there was no remote path
            // to use, or when the move or post failed.
            if (!done) return new { ok = false, error = lastErr ?? "素材不存在" };

            // 角色表 key=音色名，随文件名一起换（双向映射，任一方式查得到）
            try
            {
                using var conn = AppDb.Open();
                // Three old spellings are tried: display name, file name and file stem. Whichever
                // of them holds a role is renamed, and the others update zero rows. Role-table
                // failures are ignored because the rename itself already succeeded.
                foreach (var oldK in new[] { oldName, oldFile, Path.GetFileNameWithoutExtension(oldFile) })
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "UPDATE settings SET key=$nk WHERE key=$old";
                    cmd.Parameters.AddWithValue("$nk", RoleKey(roleName));
                    cmd.Parameters.AddWithValue("$old", RoleKey(oldK));
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
            InvalidateRemoteSampleCache();
            return new { ok = true, name = newName };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    /// <summary>
    /// Builds the settings-table key for a voice's role. Example: "主播A" becomes "voice_role_主播A".
    /// </summary>
    static string RoleKey(string? name) => "voice_role_" + name;

    /// <summary>音色角色分配表：{ 音色名: "host"|"cohost" }。</summary>
    public static object VoiceRolesGet()
    {
        var dict = new Dictionary<string, string>();
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT key,value FROM settings WHERE key LIKE 'voice_role_%'";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var k = r.GetString(0);
                if (k.Length > "voice_role_".Length)
                    dict[k.Substring("voice_role_".Length)] = r.GetString(1);
            }
        }
        catch { }
        return dict;
    }

    /// <summary>颜色标签（与资源库一致：host/cohost）</summary>
    public static object VoiceRoleSet(string? name, string? role)
    {
        name = (name ?? "").Trim();
        role = (role ?? "").Trim();
        if (name.Length == 0) return new { ok = false, error = "缺少音色名称" };
        if (role != "host" && role != "cohost") return new { ok = false, error = "角色只能是主播或副播" };
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v";
            cmd.Parameters.AddWithValue("$k", RoleKey(name));
            cmd.Parameters.AddWithValue("$v", role);
            cmd.ExecuteNonQuery();
            return new { ok = true };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    /// <summary>按角色挑内置音色文件名。没「副播」标签时：自动挑与主播相反性别的声音（主播男→副播女，反之亦然）</summary>
    public static string ResolveSpkForRole(string? role)
    {
        try
        {
            role = TtsEngine.NormalizeRole(role);
            if (role != "host" && role != "cohost")
            {
                // 访客 / 未指定角色：远程用 /node/learn/voices 里的默认音色
                if (IsRemote)
                {
                    var liveSpk = RemoteDefaultSpk();
                    if (liveSpk.Length > 0) return liveSpk;
                }
                return TtsEngine.CloneSpk ?? "";
            }
            var rolesObj = VoiceRolesGet();
            var roles = rolesObj as Dictionary<string, string> ?? new();
            // One list is used for both the explicit-role lookup and the gender search, so both
            // see the same snapshot.
            var samples = ((List<object>)ListSamples()).OfType<SampleInfo>().ToList();
            // 1) 资源库显式标了角色 → 直接用
            foreach (var x in samples)
            {
                try
                {
                    // Roles are matched by the sample's display name; keys stored under a file
                    // name only match samples whose name is that file name. The first sample in
                    // list order wins.
                    if (roles.TryGetValue(x.name, out var r) && r == role && !string.IsNullOrWhiteSpace(x.path))
                        return x.path!;
                }
                catch { }
            }
            if (role == "cohost")
            {
                // The recursion always resolves "host", which never re-enters the cohost branch,
                // so the depth is one.
                var host = ResolveSpkForRole("host");
                var hostG = GenderOfSpk(host, samples);
                // 主播性别未知：别强行只挑「男」，否则副播可能永远挑不出来
                var want = hostG == "male" ? "female" : hostG == "female" ? "male" : "";
                if (want.Length > 0)
                {
                    // 2) 与主播相反性别的音色（优先「带货」声线）
                    var listx = samples.Where(x => !string.IsNullOrWhiteSpace(x.path)
                        && NormalizeGender(x.gender) == want
                        && !SameSpk(x.path!, host)).ToList();
                    // Among the opposite-gender voices, one whose label or name holds the
                    // preferred keywords comes first; otherwise the first in list order is taken.
                    var pick = listx.FirstOrDefault(x =>
                        (x.label ?? "").Contains("带货") || (x.label ?? "").Contains("情绪饱满")
                        || (x.name ?? "").Contains("带货"))
                        ?? listx.FirstOrDefault();
                    if (pick != null)
                    {
                        LogService.Info("[音色] 副播未指定 → 自动配「" + (want == "male" ? "男声" : "女声") + "」：" + pick.name
                            + "（主播 " + (hostG == "male" ? "男声" : hostG == "female" ? "女声" : "性别未知") + "）");
                        return pick.path ?? "";
                    }
                }
            }
        }
        catch { }
        // Reached when a role has no match or an exception occurred. In remote mode the node's
        // default voice is preferred over CloneSpk.
        var fallback = TtsEngine.CloneSpk ?? "";
        if (IsRemote)
        {
            var liveSpk = RemoteDefaultSpk();
            if (liveSpk.Length > 0) return liveSpk;
        }
        return fallback;
    }

    /// <summary>
    /// Maps English and Chinese spellings, ignoring case and surrounding spaces, to "male" or
    /// "female". Example: " F " gives "female", and "unknown" gives empty.
    /// </summary>
    static string NormalizeGender(string? g)
    {
        var x = (g ?? "").Trim().ToLowerInvariant();
        if (x == "male" || x == "m" || x == "男" || x == "男声") return "male";
        if (x == "female" || x == "f" || x == "女" || x == "女声") return "female";
        return "";
    }

    /// <summary>
    /// Two values name the same voice when they are equal after trimming or share a file name,
    /// ignoring case. Example: "C:\\a\\x.wav" and "/nas/x.wav" match, while empty values never
    /// match.
    /// </summary>
    static bool SameSpk(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        if (string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
        try { return string.Equals(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Uses the first sample whose path, local path or remote path matches spk and whose gender
    /// normalises to a known value. Empty means unknown.
    /// </summary>
    static string GenderOfSpk(string? spk, List<SampleInfo> samples)
    {
        if (string.IsNullOrWhiteSpace(spk)) return "";
        foreach (var s in samples)
        {
            if (!SameSpk(s.path, spk) && !SameSpk(s.localPath, spk) && !SameSpk(s.remotePath, spk)) continue;
            var g = NormalizeGender(s.gender);
            if (g.Length > 0) return g;
        }
        return "";
    }

    /// <summary>
    /// Default-voice cache for RemoteDefaultSpk. DateTime.Now is used here, while the sample cache
    /// uses UtcNow.
    /// </summary>
    static string _remoteSpkCache = "";
    static DateTime _remoteSpkAt = DateTime.MinValue;

    /// <summary>角色未绑定时的默认音色：资源库「音色池」/node/learn/voices 里第一条 state=on 的；
    /// 读不到时用内存缓存或上次记住的设置。缓存 5 分钟，force=true 时强制刷新</summary>
    public static string RemoteDefaultSpk(bool force = false)
    {
        if (!IsRemote) return "";
        if (!force && _remoteSpkCache.Length > 0 && (DateTime.Now - _remoteSpkAt).TotalSeconds < 300)
            return _remoteSpkCache;
        try
        {
            using var client = RelayHttp.Create(TimeSpan.FromSeconds(15));
            var resp = client.GetStringAsync(TtsEngine.CloneUrl.TrimEnd('/') + "/node/learn/voices").Result;
            using var doc = JsonDocument.Parse(resp);
            string dir = "";
            // The dir and state values are read with GetString without a type check; a non-string
            // value throws and goes to the fallback path.
            if (doc.RootElement.TryGetProperty("dir", out var dp)) dir = dp.GetString() ?? "";
            if (doc.RootElement.TryGetProperty("voices", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var it in arr.EnumerateArray())
                {
                    string st = it.TryGetProperty("state", out var s) ? (s.GetString() ?? "") : "";
                    if (!string.Equals(st, "on", StringComparison.OrdinalIgnoreCase)) continue;
                    string file = it.TryGetProperty("file", out var f) ? (f.GetString() ?? "") : "";
                    if (file.Length == 0) continue;
                    // Without a dir, a file name that looks like a fingerprint is placed under
                    // /_nas_cache/; any other name is passed on bare.
                    string spk = dir.Length > 0 ? Path.Combine(dir, file)
                        : (LooksFpFile(file) ? "/_nas_cache/" + file : file);
                    _remoteSpkCache = spk;
                    _remoteSpkAt = DateTime.Now;
                    // Stored in settings only when it changed, so a repeated success does not
                    // rewrite the database.
                    try { if ((WorkspaceService.GetSetting("clone_remote_spk", "") ?? "") != spk) WorkspaceService.SetSetting("clone_remote_spk", spk); } catch { }
                    LogService.Info("[克隆] 远程默认音色 = " + spk);
                    return spk;
                }
        }
        catch (Exception ex)
        {
            LogService.Warn("[克隆] 读远程音色池失败（节点忙）：" + ex.Message);
            // HTTP 瞬挂（节点忙）：内存缓存照用，别推声库
            if (_remoteSpkCache.Length > 0)
            {
                // Backdating by 240 s leaves 60 s of the 300 s window. Example: a failure at
                // 10:00:00 serves the cached value until 10:01:00 and then tries the node again.
                _remoteSpkAt = DateTime.Now.AddSeconds(-240); // 隔 60s 重试，不每次打超时
                return _remoteSpkCache;
            }
            try
            {
                var saved = (WorkspaceService.GetSetting("clone_remote_spk", "") ?? "").Trim();
                if (saved.Length > 0) { _remoteSpkCache = saved; _remoteSpkAt = DateTime.Now.AddSeconds(-240); return saved; }
            }
            catch { }
        }
        // Also reached after a successful response with no voice in state "on".
        return ""; // 没有可用音色池：上层会回落默认音色
    }

    /// <summary>
    /// True when the stem is 8 to 64 characters, all digits or lowercase a–f. Example:
    /// "3fa9c01b.wav" gives true, while "3FA9C01B" (uppercase) and "abc" (too short) give false.
    /// </summary>
    static bool LooksFpFile(string? file)
    {
        try
        {
            var stem = Path.GetFileNameWithoutExtension(file ?? "");
            if (stem.Length < 8 || stem.Length > 64) return false;
            foreach (var ch in stem)
                if (!(ch >= '0' && ch <= '9') && !(ch >= 'a' && ch <= 'f')) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>删除素材（本机 + 远程 nas_cache + 角色表）</summary>
    public static object DeleteSample(string? name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return new { ok = false, error = "缺少音色名称" };
        try
        {
            QuietLocalPreview();
            var s = FindSample(name);
            string sampleName = s?.name ?? Path.GetFileNameWithoutExtension(name);
            string sampleFile = s?.file ?? Path.GetFileName(name);
            bool done = false;
            string? lastErr = null;

            // The found localPath and the file name in both pool directories are all tried. If one
            // of these fails but another succeeds, the result is still ok.
            foreach (var f in new[] { s?.localPath, Path.Combine(SamplesDir, sampleFile), Path.Combine(PoolDir, sampleFile) })
            {
                if (string.IsNullOrWhiteSpace(f) || !File.Exists(f)) continue;
                if (DeleteWithRetry(f)) done = true;
                else lastErr = "本机文件被占用（已停播重试 5 次）";
            }
            if (IsRemote && s != null && !string.IsNullOrWhiteSpace(s.remotePath))
            {
                var (dok, derr) = PostNode("/node/learn/voices/remove", new { file = s.file }, 12);
                if (dok) done = true;
                else lastErr = derr;
            }
            // With nothing deleted, the last error is reported, or "音色不存在" when nothing existed at
            // all.
            if (!done) return new { ok = false, error = lastErr ?? "音色不存在" };

            try
            {
                using var conn = AppDb.Open();
                // Same three key spellings as RenameSample, so a role stored under any of them is
                // removed.
                foreach (var k2 in new[] { sampleName, sampleFile, Path.GetFileNameWithoutExtension(sampleFile) })
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "DELETE FROM settings WHERE key=$k";
                    cmd.Parameters.AddWithValue("$k", RoleKey(k2));
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
            try
            {
                var cur = TtsEngine.CloneSpk ?? "";
                // The current voice is cleared when its file name or full remote path matches.
                // SetSettings("", "") keeps the URL and writes the empty voice to clone.json.
                if (!string.IsNullOrWhiteSpace(cur)
                    && (string.Equals(Path.GetFileName(cur), sampleFile, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cur, s?.remotePath, StringComparison.OrdinalIgnoreCase)))
                {
                    TtsEngine.CloneSpk = "";
                    SetSettings("", "");
                }
            }
            catch { }
            InvalidateRemoteSampleCache();
            return new { ok = true, name = sampleName };
        }
        catch (Exception ex) { return new { ok = false, error = "删除失败：" + ex.Message }; }
    }

    /// <summary>
    /// Posts JSON to CloneUrl plus path. Success needs both a success status and a body with "ok":
    /// true. When ok is not true and the body has an error field, that text is returned. Otherwise
    /// the message is "HTTP &lt;code&gt; &lt;body&gt;", and an exception gives its message.
    /// </summary>
    static (bool ok, string msg) PostNode(string path, object body, int timeoutSec = 12)
    {
        try
        {
            using var client = RelayHttp.Create(TimeSpan.FromSeconds(timeoutSec));
            var resp = client.PostAsync(TtsEngine.CloneUrl.TrimEnd('/') + path,
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).Result;
            var raw = resp.Content.ReadAsStringAsync().Result;
            bool ok = false;
            try
            {
                using var doc = JsonDocument.Parse(raw);
                ok = doc.RootElement.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                // GetString throws if error is not a string; the inner catch then falls through to
                // the HTTP message.
                if (!ok && doc.RootElement.TryGetProperty("error", out var e)) return (false, e.GetString() ?? raw);
            }
            catch { }
            return (ok && resp.IsSuccessStatusCode, ok ? "ok" : "HTTP " + (int)resp.StatusCode + " " + raw);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    // ---------- 保存设置 ----------
    public static void SetSettings(string? cloneUrl, string? cloneSpk)
    {
        if (!string.IsNullOrWhiteSpace(cloneUrl)) TtsEngine.CloneUrl = cloneUrl.Trim();
        if (string.IsNullOrWhiteSpace(cloneSpk) || File.Exists(cloneSpk) || IsRemote)
            TtsEngine.CloneSpk = cloneSpk ?? "";
        try
        {
            File.WriteAllText(CfgFile, System.Text.Json.JsonSerializer.Serialize(new
            {
                cloneUrl = TtsEngine.CloneUrl,
                cloneSpk = TtsEngine.CloneSpk,
                targetCpm = TtsEngine.CloneTargetCpm,
                pauseScale = TtsEngine.ClonePauseScale,
                cpmTol = TtsEngine.CloneCpmTol,
                cpmMaxTry = TtsEngine.CloneCpmMaxTry,
            }));
        }
        catch { }
    }

    /// <summary>立刻探测一次克隆服务心跳。</summary>
    public static object DetectNow()
    {
        bool ok = IsHealthy();
        return new
        {
            ok,
            cloneUrl = TtsEngine.CloneUrl,
            message = ok ? "" : "连不上算力中心（云端中转不可达）",
        };
    }

    // ---------- 导入一段朗读 wav 作为音色池素材 ----------
    /// <summary>把 srcPath 拷到 SamplesDir 并返回新文件绝对路径；非 wav 或源不存在返回空串</summary>
    public static string ImportSample(string? srcPath)
    {
        if (string.IsNullOrWhiteSpace(srcPath) || !File.Exists(srcPath)) return "";
        if (!string.Equals(Path.GetExtension(srcPath), ".wav", StringComparison.OrdinalIgnoreCase)) return "";
        try
        {
            if (IsRemote)
            {
                // 远程模式：上传到算力中心样片池，返回远端路径
                var remote = UploadToNode(srcPath);
                // Cleared even when the upload failed, so the next list refetches in any case.
                InvalidateRemoteSampleCache();
                return remote;
            }
            Directory.CreateDirectory(SamplesDir);
            var name = Path.GetFileName(srcPath);
            var dest = Path.Combine(SamplesDir, name);
            if (File.Exists(dest))
            {
                // 同名：加时间戳后缀防冲突
                var stem = Path.GetFileNameWithoutExtension(name);
                // A clash adds the hour, minute and second. Example: an existing "a.wav" imported
                // at 15:30:12 becomes "a_153012.wav". A second clash within the same second makes
                // File.Copy throw, and the result is empty.
                dest = Path.Combine(SamplesDir, $"{stem}_{DateTime.Now:HHmmss}.wav");
            }
            File.Copy(srcPath, dest);
            return dest;
        }
        catch { return ""; }
    }

    // ---------- 试听一次克隆 ----------
    static string _testState = "idle";
    static string _testUrl = "";
    static string _testError = "";
    static string _testText = "";
    static string _testFile = "";
    static double _testVolume = 1.0;
    static string _testDevice = "";
    static string _testWarning = "";
    /// <summary>
    /// Resolves the voice before taking the lock. An explicit sample goes through ResolveSampleSpk,
    /// and otherwise CloneSpk is used, with the node default as a last resort in remote mode. If
    /// nothing resolves, the state becomes error and no task starts. While a preview runs, further
    /// calls return without changing anything. Synthesis itself runs on a background task that
    /// GetTestStatus polls.
    /// </summary>
    public static void StartTest(string? text, string? spk)
    {
        var spkKey = (spk ?? "").Trim();
        string explicitSpk;
        if (spkKey.Length > 0) explicitSpk = ResolveSampleSpk(spkKey);
        else explicitSpk = TtsEngine.CloneSpk ?? "";
        string resolved = explicitSpk;
        if (resolved.Length == 0 && IsRemote) resolved = RemoteDefaultSpk();
        if (resolved.Length == 0)
        {
            _testState = "error";
            // The message depends on whether a sample was named: with none, the user is told to
            // pick one; otherwise the sample's file name is reported.
            _testError = spkKey.Length == 0 ? "没有可用的克隆音色：先选一条样片" : "这条样片在算力中心上找不到，也没法上传：" + Path.GetFileName(spkKey);
            _testRunning = false;
            LogService.Warn("[克隆试听] " + _testError);
            return;
        }
        // Checking and setting _testRunning inside the lock lets only one caller start a run;
        // RunTestAsync clears the flag in its finally.
        lock (Locker) { if (_testRunning) return; _testRunning = true; }
        _testState = "generating";
        // Results from the previous run are reset before the task starts, so a poll cannot show
        // old output as the new result.
        _testUrl = ""; _testError = ""; _testSeconds = 0; _testText = text ?? "";
        _testFile = ""; _testPlayed = false; _testMuted = false; _testVolume = 1.0; _testDevice = ""; _testWarning = "";
        // Logs at most the first 30 characters of the text; Math.Min keeps Substring in range for
        // shorter text.
        LogService.Info($"克隆试听开始：样片={Path.GetFileName(resolved)} · {(text ?? "").Substring(0, Math.Min(30, (text ?? "").Length))}");
        Task.Run(() => RunTestAsync(text ?? "", resolved));
    }

    static bool _testRunning;
    static double _testSeconds;
    static bool _testPlayed;
    static bool _testMuted;

    /// <summary>
    /// Synthesises with the "clone" engine into a timestamped wav under DataDir/audio. A non-empty
    /// result counts as success: the file is played locally and the playback details are recorded
    /// for GetTestStatus. Any exception becomes state error, and _testRunning is cleared whatever
    /// happens.
    /// </summary>
    static async Task RunTestAsync(string text, string spk)
    {
        try
        {
            var t0 = DateTime.UtcNow;
            var dir = Path.Combine(AppDb.DataDir, "audio");
            Directory.CreateDirectory(dir);
            // The second-resolution name keeps earlier previews; two runs in the same second would
            // share one file name.
            var outFile = Path.Combine(dir, "clone_test_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".wav");
            // 必须走克隆引擎，不走自动选择/声库。
            var url = await TtsEngine.SynthesizeAsync(text, outFile, "clone",
                string.IsNullOrWhiteSpace(spk) ? null : spk, null, null);
            // Measures the whole synthesis call in seconds, rounded to one decimal. Example: 4.26
            // s is reported as 4.3.
            _testSeconds = Math.Round((DateTime.UtcNow - t0).TotalSeconds, 1);
            if (url.Length > 0)
            {
                _testUrl = Path.GetFileName(outFile);
                _testFile = outFile;
                _testState = "done";
                // Playback starts after state is set to done, so a poll can see done while played
                // is still false.
                _testPlayed = LocalSpeaker.Play(new[] { outFile }, trace: true);
                _testMuted = LocalSpeaker.LastMuted;
                _testVolume = LocalSpeaker.LastVolume;
                _testDevice = LocalSpeaker.LastDevice;
                _testWarning = LocalSpeaker.LastWarning ?? "";
                if (!_testPlayed) LogService.Warn("克隆试听已生成但没放出来：" + (_testWarning.Length > 0 ? _testWarning : "打不开输出设备"));
                LogService.Info($"克隆试听完成：{_testUrl}，{_testSeconds} 秒" + (_testMuted ? "（系统输出静音，听不见）" : ""));
            }
            else
            {
                _testError = "生成失败：克隆服务不可用或返回空音频";
                _testState = "error";
                LogService.Error("克隆试听失败：" + _testError);
            }
        }
        catch (Exception ex) { _testError = ex.Message; _testState = "error"; LogService.Error("克隆试听异常：" + ex.Message); }
        finally { _testRunning = false; }
    }

    /// <summary>
    /// A snapshot for polling. audible needs the file to have played, output not muted, and volume
    /// above 0.001. hasFile checks that the preview wav still exists on disk.
    /// </summary>
    public static object GetTestStatus()
    {
        return new
        {
            running = _testRunning,
            state = _testState,
            url = _testUrl,
            error = _testError,
            seconds = _testSeconds,
            text = _testText,
            played = _testPlayed,
            audible = _testPlayed && !_testMuted && _testVolume > 0.001,
            muted = _testMuted,
            volume = Math.Round(_testVolume, 3),
            device = _testDevice,
            warning = _testWarning,
            autoUnmuted = LocalSpeaker.LastAutoUnmuted,
            hasFile = !string.IsNullOrWhiteSpace(_testFile) && File.Exists(_testFile),
        };
    }

    /// <summary>试听池里某一条素材（文件名或全路径；本机/算力中心 nas_cache 都能解析）</summary>
    public static object PlaySample(string? nameOrPath)
    {
        try
        {
            // Only the file name is used, so a full path and a bare name behave the same.
            var key = Path.GetFileName(nameOrPath ?? "");
            if (string.IsNullOrWhiteSpace(key)) return new { ok = false, error = "没给样本名" };
            var s = FindSample(key);
            string localPath = s?.localPath ?? "";
            if (localPath.Length == 0)
            {
                // 先找主池，再找资源库落地目录
                var want = Path.Combine(SamplesDir, key);
                var want2 = Path.Combine(PoolDir, key);
                if (File.Exists(want)) localPath = want;
                else if (File.Exists(want2)) localPath = want2;
            }
            if (localPath.Length == 0 || !File.Exists(localPath))
            {
                // 本机都没有：从算力中心拉一份到 pool_preview 再放
                if (!IsRemote) return new { ok = false, error = "本机没有这条样本：" + key };
                using var rc = RelayHttp.Create(TimeSpan.FromSeconds(30));
                // 优先按 fp 取回，取不到再按文件名
                byte[]? body = null;
                // The fingerprint lookup is tried only when the listed sample carries an fp from
                // the voices endpoint.
                if (s != null && s.fp.Length > 0)
                {
                    var fr0 = rc.GetAsync(TtsEngine.CloneUrl.TrimEnd('/') + "/node/learn/voices/file?fp=" + Uri.EscapeDataString(s.fp)).Result;
                    if (fr0.IsSuccessStatusCode) body = fr0.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
                // A body shorter than 44 bytes, the size of a canonical WAV header, counts as
                // missing and triggers the lookup by name.
                if (body == null || body.Length < 44)
                {
                    var remote = rc.GetAsync(TtsEngine.CloneUrl.TrimEnd('/') + "/sample?name=" + Uri.EscapeDataString(key)).Result;
                    if (remote.IsSuccessStatusCode) body = remote.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
                if (body == null || body.Length < 44)
                    return new { ok = false, error = "算力中心没有这条样片：" + key };
                var dir = Path.Combine(AppDb.DataDir, "pool_preview");
                Directory.CreateDirectory(dir);
                // The file is written under the sample's name, so a later download of the same
                // name overwrites it.
                localPath = Path.Combine(dir, key);
                File.WriteAllBytes(localPath, body);
            }
            bool ok = LocalSpeaker.Play(new[] { localPath }, trace: true);
            return new
            {
                ok,
                played = ok,
                name = Path.GetFileNameWithoutExtension(key),
                path = localPath,
                audible = LocalSpeaker.LastAudible,
                muted = LocalSpeaker.LastMuted,
                volume = Math.Round(LocalSpeaker.LastVolume, 3),
                device = LocalSpeaker.LastDevice,
                warning = LocalSpeaker.LastWarning,
                autoUnmuted = LocalSpeaker.LastAutoUnmuted,
            };
        }
        catch (Exception ex) { return new { ok = false, error = "试听样本失败：" + ex.Message }; }
    }

    /// <summary>把上一次克隆试听的 wav（有声音的那一份）重放一次，不重新合成</summary>
    public static object ReplayTest()
    {
        try
        {
            lock (Locker)
            {
                if (string.IsNullOrWhiteSpace(_testFile) || !File.Exists(_testFile))
                    return new { ok = false, error = "还没有可重放的试听 —— 先点「试听这条」" };
                bool ok = LocalSpeaker.Play(new[] { _testFile }, trace: true);
                return new
                {
                    ok,
                    played = ok,
                    audible = LocalSpeaker.LastAudible,
                    muted = LocalSpeaker.LastMuted,
                    volume = Math.Round(LocalSpeaker.LastVolume, 3),
                    device = LocalSpeaker.LastDevice,
                    warning = LocalSpeaker.LastWarning,
                    autoUnmuted = LocalSpeaker.LastAutoUnmuted,
                    file = Path.GetFileName(_testFile),
                };
            }
        }
        catch (Exception ex) { return new { ok = false, error = "重放失败：" + ex.Message }; }
    }

    // ---------- 工具 ----------
    static double WavDurationSeconds(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            using var br = new System.IO.BinaryReader(fs);
            if (fs.Length < 44) return 0;
            fs.Seek(0, SeekOrigin.Begin);
            if (new string(br.ReadChars(4)) != "RIFF") return 0;
            fs.Seek(24, SeekOrigin.Begin);
            int sampleRate = br.ReadInt32();
            int byteRate = br.ReadInt32();
            fs.Seek(40, SeekOrigin.Begin);
            // Assumes the data chunk directly follows a 16-byte fmt chunk; other layouts give
            // whatever four bytes sit at offset 40.
            int dataSize = br.ReadInt32();
            if (sampleRate <= 0 || byteRate <= 0) return 0;
            return Math.Round((double)dataSize / byteRate, 1);
        }
        catch { return 0; }
    }

    /// <summary>
    /// One merged list entry. path is the location to send to the service: the remote path when
    /// known, otherwise the local file. localPath and remotePath record each side separately. The
    /// property names stay lower-case as written.
    /// </summary>
    sealed class SampleInfo
    {
        public long size { get; set; }
        public double duration { get; set; }
        public bool remote { get; set; }
        public string name { get; set; } = "";
        public string file { get; set; } = "";
        public string path { get; set; } = "";
        public string localPath { get; set; } = "";
        public string remotePath { get; set; } = "";
        /// <summary>
        /// Fingerprint from the voices endpoint; PlaySample uses it to download a file that is not
        /// stored locally.
        /// </summary>
        public string fp { get; set; } = "";
        public string label { get; set; } = "";
        public string gender { get; set; } = "";
        /// <summary>
        /// Voice state from the node; RemoteDefaultSpk treats "on" as selectable.
        /// </summary>
        public string state { get; set; } = "";
    }
}
