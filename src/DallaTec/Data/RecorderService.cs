using System.Text.Json;
using Microsoft.Data.Sqlite;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using static DallaTec.Data.DeskArgs;

namespace DallaTec.Data;

/// <summary>
/// 声卡录音 + 录音台。
/// 录音：WASAPI 采集（失败退回 WaveIn 默认设备）写 WAV 到 audio\rec；Level 给实时峰值，Stop 返回文件与时长。
/// 录音台：AutoIngest 检查一条录音（太短/没声音不收）、放进 audio\rec、登记成一条 source='rec' 的话术；
/// DevpackAdopt 把真人素材包（SeedVoiceDir[\clean]）里的录音批量收进来；OpenInScripts 返回录音对应的话术 id 供界面跳转。
/// 设置：rec_device（设备 ID）、rec_category_id（收录到的分类，缺省自动建「录制产出」）。
/// </summary>
public static class RecorderService
{
    public const double MinSec = 0.5;       // 短于此不收
    public const float SilencePeak = 0.02f; // 峰值低于此视为没声音

    private static readonly object Lock = new();
    private static Take? _take; // 设备对象只在 Take 实例里，类本身不碰声卡

    private sealed class Take
    {
        public IWaveIn Cap = null!;
        public WaveFileWriter Writer = null!;
        public string Path = "";
        public DateTime StartedAt;
        public float Peak;
        public readonly ManualResetEventSlim Stopped = new(false);
    }

    public static string RecDir => Path.Combine(WorkspaceService.AudioDir, "rec");

    // ═══════ 声卡录音 ═══════

    public static object ListDevices()
    {
        try { return new { ok = true, devices = Devices() }; }
        catch (Exception e) { return new { ok = false, error = "读不到录音设备：" + e.Message, devices = Array.Empty<object>() }; }
    }

    private static List<object> Devices()
    {
        var list = new List<object>();
        using var en = new MMDeviceEnumerator();
        string def = "";
        if (en.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console))
            def = en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console).ID;
        foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            list.Add(new { id = d.ID, name = d.FriendlyName, isDefault = d.ID == def });
        return list;
    }

    /// <summary>args: device（设备 ID，空=默认/上次）、name（文件名前缀）。</summary>
    public static object Start(JsonElement args)
    {
        lock (Lock)
        {
            if (_take != null) return new { ok = false, error = "正在录音，先停止当前录音" };
            var device = Str(args, "device");
            if (device.Length == 0) device = WorkspaceService.GetSetting("rec_device", "");
            var name = SafeName(Str(args, "name"));
            Directory.CreateDirectory(RecDir);
            var path = Path.Combine(RecDir, $"{(name.Length > 0 ? name : "rec")}_{DateTime.Now:yyyyMMdd_HHmmss}.wav");
            try
            {
                var t = new Take { Path = path, StartedAt = DateTime.Now, Cap = OpenCapture(device) };
                t.Writer = new WaveFileWriter(path, t.Cap.WaveFormat);
                t.Cap.DataAvailable += (_, e) =>
                {
                    try { t.Writer.Write(e.Buffer, 0, e.BytesRecorded); } catch { }
                    t.Peak = Math.Max(t.Peak * 0.85f, PeakOf(e.Buffer, e.BytesRecorded, t.Cap.WaveFormat));
                };
                t.Cap.RecordingStopped += (_, _) =>
                {
                    try { t.Writer.Dispose(); } catch { }
                    try { (t.Cap as IDisposable)?.Dispose(); } catch { }
                    t.Stopped.Set();
                };
                t.Cap.StartRecording();
                _take = t;
                if (device.Length > 0) WorkspaceService.SetSetting("rec_device", device);
                LogService.Info("开始录音：" + path);
                return new { ok = true, path, rel = Rel(path), format = t.Cap.WaveFormat.ToString() };
            }
            catch (Exception e)
            {
                try { if (File.Exists(path) && new FileInfo(path).Length <= 44) File.Delete(path); } catch { }
                return new { ok = false, error = "打开录音设备失败：" + e.Message };
            }
        }
    }

    // 指定设备走 WASAPI；打不开就退回 WaveIn 默认设备
    private static IWaveIn OpenCapture(string deviceId)
    {
        try
        {
            using var en = new MMDeviceEnumerator();
            var dev = deviceId.Length > 0 ? en.GetDevice(deviceId) : en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
#pragma warning disable CS0618 // 仍需 IWaveIn 事件模型，新版 WasapiRecorder 不兼容
            return new WasapiCapture(dev);
#pragma warning restore CS0618
        }
        catch (Exception e)
        {
            LogService.Warn("WASAPI 打开失败，改用 WaveIn：" + e.Message);
            return new WaveIn { WaveFormat = new WaveFormat(44100, 16, 1) };
        }
    }

    public static object Level()
    {
        var t = _take;
        if (t == null) return new { ok = true, recording = false, peak = 0.0, sec = 0.0 };
        return new { ok = true, recording = true, peak = Math.Round(t.Peak, 3), sec = Math.Round((DateTime.Now - t.StartedAt).TotalSeconds, 1) };
    }

    public static object Stop()
    {
        Take? t;
        lock (Lock) { t = _take; _take = null; }
        if (t == null) return new { ok = false, error = "当前没有在录音" };
        try { t.Cap.StopRecording(); } catch { }
        if (!t.Stopped.Wait(3000))
        {
            try { t.Writer.Dispose(); } catch { }
            try { (t.Cap as IDisposable)?.Dispose(); } catch { }
        }
        var (sec, peak, _) = Measure(t.Path);
        LogService.Info($"录音结束：{t.Path}（{sec:0.0}s）");
        return new { ok = true, path = t.Path, rel = Rel(t.Path), sec = Math.Round(sec, 2), peak = Math.Round(peak, 3) };
    }

    // ═══════ 录音台 ═══════

    public static object ConfigGet()
    {
        List<object> devices;
        string devError = "";
        try { devices = Devices(); }
        catch (Exception e) { devices = new(); devError = e.Message; }
        return new
        {
            ok = true,
            devices,
            deviceError = devError,
            device = WorkspaceService.GetSetting("rec_device", ""),
            dir = RecDir,
            format = "wav",
            categoryId = TargetCategory(false),
            recording = _take != null,
            minSec = MinSec,
            silencePeak = SilencePeak,
        };
    }

    /// <summary>args: path 或 rel（audio 下相对路径）；可选 categoryId / name / text。检查后收进 audio\rec 并登记为话术。</summary>
    public static object AutoIngest(JsonElement args)
    {
        var src = ResolveFile(args);
        if (src.Length == 0) return new { ok = false, error = "录音文件不存在" };
        return Ingest(src, Long(args, "categoryId"), Str(args, "name"), Str(args, "text"));
    }

    private static object Ingest(string src, long categoryId, string name, string text)
    {
        try
        {
            var fmt = AudioProbe.DetectFile(src); // 真实格式；扩展名只在收进来的那份上对齐，不动用户的原文件
            double sec = 0; float peak = 0;
            if (fmt == "wav")
            {
                string err;
                (sec, peak, err) = Measure(src);
                if (err.Length > 0) return new { ok = false, error = "读不了这个 WAV：" + err };
                if (sec < MinSec) return new { ok = false, error = $"录音太短（{sec:0.00}s）", sec };
                if (peak < SilencePeak) return new { ok = false, error = $"几乎没有声音（峰值 {peak:0.000}）", peak };
            }
            else if (fmt.Length == 0) return new { ok = false, error = "认不出的音频格式" };

            // 不在 audio\rec 下的先复制进来
            var recRoot = Path.GetFullPath(RecDir) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(src);
            if (!full.StartsWith(recRoot, StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(RecDir);
                var fn = Path.ChangeExtension(Path.GetFileName(full), AudioProbe.ExtFor(fmt));
                var dest = Path.Combine(RecDir, fn);
                if (File.Exists(dest)) dest = Path.Combine(RecDir, Path.GetFileNameWithoutExtension(fn) + "_" + DateTime.Now.ToString("HHmmssfff") + Path.GetExtension(fn));
                File.Copy(full, dest);
                full = dest;
            }
            else full = AudioProbe.Align(full).Path;
            var rel = Rel(full);
            var (id, cat, created) = Register(rel, categoryId, name.Length > 0 ? name : Path.GetFileNameWithoutExtension(full), text, sec);
            LogService.Info($"录音已收录：{rel} → 话术 #{id}");
            return new { ok = true, id, categoryId = cat, created, rel, path = full, sec = Math.Round(sec, 2), peak = Math.Round(peak, 3), format = fmt };
        }
        catch (Exception e) { return new { ok = false, error = e.Message }; }
    }

    /// <summary>把真人素材包里的录音收进录音台。args.files 给文件名就只收这些，否则收全部；已收过的跳过。</summary>
    public static object DevpackAdopt(JsonElement args)
    {
        var seed = WorkspaceService.SeedVoiceDir;
        var clean = Path.Combine(seed, "clean");
        var dir = Directory.Exists(clean) && Directory.EnumerateFiles(clean).Any() ? clean : seed;
        if (!Directory.Exists(dir)) return new { ok = false, error = "真人素材包目录不存在：" + dir };
        HashSet<string>? only = null;
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("files", out var fs) && fs.ValueKind == JsonValueKind.Array)
            only = fs.EnumerateArray().Select(x => Path.GetFileName(x.GetString() ?? "")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        long categoryId = Long(args, "categoryId");

        int adopted = 0, skipped = 0;
        var failed = new List<object>();
        foreach (var f in Directory.EnumerateFiles(dir).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            var fn = Path.GetFileName(f);
            if (only != null && !only.Contains(fn)) continue;
            if (!AudioProbe.KnownExts.Contains(Path.GetExtension(f).ToLowerInvariant())) continue;
            if (File.Exists(Path.Combine(RecDir, "devpack_" + fn))) { skipped++; continue; }
            Directory.CreateDirectory(RecDir);
            var dest = Path.Combine(RecDir, "devpack_" + fn);
            File.Copy(f, dest);
            var r = JsonSerializer.SerializeToElement(Ingest(dest, categoryId, Path.GetFileNameWithoutExtension(fn), ""));
            if (r.GetProperty("ok").GetBoolean()) adopted++;
            else
            {
                failed.Add(new { name = fn, error = r.GetProperty("error").GetString() });
                try { File.Delete(dest); } catch { }
            }
        }
        return new { ok = true, dir, adopted, skipped, failed };
    }

    /// <summary>args: id，或 path/rel。返回录音对应的话术（没有就先登记），界面据此跳到话术页。</summary>
    public static object OpenInScripts(JsonElement args)
    {
        long id = Long(args, "id");
        using var conn = AppDb.Open();
        if (id <= 0)
        {
            var src = ResolveFile(args);
            if (src.Length == 0) return new { ok = false, error = "录音文件不存在" };
            var rel = Rel(src);
            if (rel.StartsWith("..") || Path.IsPathRooted(rel))
            {
                // audio 目录外的文件先走收录
                var ing = Ingest(src, Long(args, "categoryId"), "", "");
                var j = JsonSerializer.SerializeToElement(ing);
                if (!j.GetProperty("ok").GetBoolean()) return ing;
                id = j.GetProperty("id").GetInt64();
            }
            else
            {
                var (sec, _, _) = src.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? Measure(src) : (0, 0, "");
                (id, _, _) = Register(rel, Long(args, "categoryId"), Path.GetFileNameWithoutExtension(src), "", sec);
            }
        }
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, category_id, name, COALESCE(audio_path,'') FROM scripts WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return new { ok = false, error = "话术不存在：" + id };
        return new { ok = true, id = r.GetInt64(0), categoryId = r.GetInt64(1), name = r.GetString(2), audioPath = r.GetString(3) };
    }

    // ═══════ 工具 ═══════

    // 按 audio_path 找已登记的话术，没有就新建一条 source='rec'
    private static (long id, long categoryId, bool created) Register(string rel, long categoryId, string name, string text, double sec)
    {
        using var conn = AppDb.Open();
        using (var q = conn.CreateCommand())
        {
            q.CommandText = "SELECT id, category_id FROM scripts WHERE audio_path=$a LIMIT 1";
            q.Parameters.AddWithValue("$a", rel);
            using var r = q.ExecuteReader();
            if (r.Read())
            {
                long id = r.GetInt64(0), cat = r.GetInt64(1);
                r.Close();
                if (sec > 0)
                {
                    using var up = conn.CreateCommand();
                    up.CommandText = "UPDATE scripts SET duration=$d WHERE id=$id";
                    up.Parameters.AddWithValue("$d", Math.Round(sec, 2));
                    up.Parameters.AddWithValue("$id", id);
                    up.ExecuteNonQuery();
                }
                return (id, cat, false);
            }
        }
        if (categoryId <= 0) categoryId = TargetCategory(true);
        using var ins = conn.CreateCommand();
        ins.CommandText = "INSERT INTO scripts(category_id,name,text,tags,duration,source,audio_path) VALUES($c,$n,$t,'录音',$d,'rec',$a); SELECT last_insert_rowid();";
        ins.Parameters.AddWithValue("$c", categoryId);
        ins.Parameters.AddWithValue("$n", name.Length > 0 ? name : "录音");
        ins.Parameters.AddWithValue("$t", text);
        ins.Parameters.AddWithValue("$d", Math.Round(sec, 2));
        ins.Parameters.AddWithValue("$a", rel);
        return (Convert.ToInt64(ins.ExecuteScalar()), categoryId, true);
    }

    // 收录分类：设置 rec_category_id 指向的分类；没有就用（需要时新建）「录音台 / 录制产出」
    private static long TargetCategory(bool create)
    {
        using var conn = AppDb.Open();
        if (long.TryParse(WorkspaceService.GetSetting("rec_category_id", ""), out var set) && set > 0)
        {
            using var c = conn.CreateCommand();
            c.CommandText = "SELECT COUNT(*) FROM categories WHERE id=$id";
            c.Parameters.AddWithValue("$id", set);
            if (Convert.ToInt64(c.ExecuteScalar()) > 0) return set;
        }
        using (var q = conn.CreateCommand())
        {
            q.CommandText = "SELECT id FROM categories WHERE name='录制产出' AND grp='录音台' ORDER BY id LIMIT 1";
            var v = q.ExecuteScalar();
            if (v != null && v != DBNull.Value) return Convert.ToInt64(v);
        }
        if (!create) return 0;
        using var ins = conn.CreateCommand();
        ins.CommandText = "INSERT INTO categories(name,grp,sort) VALUES('录制产出','录音台',(SELECT COALESCE(MAX(sort),0)+1 FROM categories)); SELECT last_insert_rowid();";
        var id = Convert.ToInt64(ins.ExecuteScalar());
        WorkspaceService.SetSetting("rec_category_id", id.ToString());
        return id;
    }

    // WAV 时长与峰值（0..1）
    private static (double sec, float peak, string err) Measure(string path)
    {
        try
        {
            using var reader = new WaveFileReader(path);
            var sp = reader.ToSampleProvider();
            var buf = new float[8192];
            float peak = 0;
            int n;
            while ((n = sp.Read(buf.AsSpan())) > 0)
                for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs(buf[i]));
            return (reader.TotalTime.TotalSeconds, peak, "");
        }
        catch (Exception e) { return (0, 0, e.Message); }
    }

    private static float PeakOf(byte[] buf, int bytes, WaveFormat fmt)
    {
        float peak = 0;
        if (fmt.Encoding == WaveFormatEncoding.IeeeFloat && fmt.BitsPerSample == 32)
            for (int i = 0; i + 3 < bytes; i += 4) peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(buf, i)));
        else if (fmt.BitsPerSample == 16)
            for (int i = 0; i + 1 < bytes; i += 2) peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(buf, i) / 32768f));
        return Math.Min(1f, peak);
    }

    private static string ResolveFile(JsonElement args)
    {
        var p = Str(args, "path");
        if (p.Length == 0)
        {
            var rel = Str(args, "rel");
            if (rel.Length > 0) p = Path.Combine(WorkspaceService.AudioDir, rel.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
        }
        return p.Length > 0 && File.Exists(p) ? p : "";
    }

    // audio 目录下的相对路径（/ 分隔）
    private static string Rel(string path) => Path.GetRelativePath(WorkspaceService.AudioDir, Path.GetFullPath(path)).Replace('\\', '/');

    private static string SafeName(string s)
        => new string((s ?? "").Where(c => !Path.GetInvalidFileNameChars().Contains(c) && c != '/' && c != '\\').ToArray()).Trim();

}
