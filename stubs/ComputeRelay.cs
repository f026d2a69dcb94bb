// 替身：算力中转 / TTS 引擎（/health、/tts、/samples、/sample、/upload、/node/lane/status）、
// 音色池（/node/learn/voices*）和训练节点（/node/status、/node/upload、/node/train/*、/node/weights*）。
// /tts 用 Debian 的 espeak-ng（-v cmn）把请求里的文字念出来，回 WAV；样片和音色从数据目录的文件夹里读；
// 训练节点如实回答「没装训练环境」，训练产物为空。
using System.Diagnostics;
using System.Text.Json;

namespace DallaTec.Stubs;

static class ComputeRelay
{
    static readonly object Lk = new();
    static int _running, _fast, _slow;
    static string _lastTrainSrc = "";

    sealed class VoiceMeta
    {
        public string name { get; set; } = "";
        public string label { get; set; } = "";
        public string gender { get; set; } = "";
        public string state { get; set; } = "on";
        public string owner { get; set; } = "";
    }

    public static Resp? Handle(Req r, string p, Ctx c)
    {
        switch (p)
        {
            case "/health":
            case "/_zalmetix/hello":
                var up = Espeak.Available;
                return Resp.Json(new
                {
                    ok = true, model = up, role = "compute", node = "stand-in", name = "替身算力",
                    engine = "espeak-ng", engine_up = up, caps = up ? new[] { "tts" } : Array.Empty<string>(),
                    capacity = 1, inflight = Volatile.Read(ref _running)
                });
            case "/tts": return Tts(r, c);
            case "/file": return File(r, c);
            case "/samples": return Samples(c);
            case "/sample": return Sample(r, c);
            case "/upload": return Upload(r, c);
            case "/node/lane/status":
                lock (Lk)
                    return Resp.Json(new
                    {
                        ok = true,
                        queue = new { fast = _fast, slow = _slow, running = _running },
                        lanes = new { fast = new { running = _fast }, slow = new { running = _slow } }
                    });
            case "/node/learn/voices": return Voices(c);
            case "/node/learn/voices/file": return VoiceFile(r, c);
            case "/node/learn/voices/label": return VoiceLabel(r, c);
            case "/node/learn/voices/remove": return VoiceRemove(r, c);
            case "/node/learn/voices/import": return VoiceImport(r, c);
            case "/node/status":
                return Resp.Json(new
                {
                    ok = true, node_name = "替身节点", cfg = new { node_name = "替身节点" },
                    engine = "espeak-ng", engine_up = Espeak.Available, train_env = false
                });
            case "/node/upload": return TrainUpload(r, c);
            case "/node/train/start":
                return Resp.Json(new
                {
                    ok = false,
                    error = "训练环境未安装（本节点没有 train_job.py / venv-train）：" + J.Str(r.Json, "exp") + " 没有开训",
                    src = J.Str(r.Json, "src")
                }, 501);
            case "/node/train/status":
                lock (Lk)
                    return Resp.Json(new
                    {
                        ok = true, running = false, exp = "", pid = 0, code = (int?)null, elapsed = 0, src = _lastTrainSrc,
                        state = new { env = "missing" },
                        log = new[] { "训练环境未安装（没有 train_job.py / venv-train），没有训练在跑" }
                    });
            case "/node/train/cancel":
                return Resp.Json(new { ok = false, running = false, error = "没有在跑的训练" });
            case "/node/weights":
                return Resp.Json(new { ok = true, current = "", busy = false, exp = "", dir_sovits = "", dir_gpt = "", items = Array.Empty<object>() });
            case "/node/weights/activate":
                return Resp.Json(new { ok = false, error = "没有这个训练产物：" + J.Str(r.Json, "exp") }, 404);
        }
        return null;
    }

    // ---------- TTS ----------

    static Resp Tts(Req r, Ctx c)
    {
        var j = r.Json;
        var text = J.Str(j, "text").Trim();
        if (text.Length == 0) return Resp.Json(new { ok = false, error = "text 为空" }, 400);
        if (!Espeak.Available) return Resp.Json(new { ok = false, error = "espeak-ng 没装，念不了" }, 503);
        // 语速：按目标每分钟字数换算（espeak-ng -s 380 ≈ 306 字/分），再乘 speed_factor / speed
        var cpm = J.Num(j, "target_cpm", 0);
        double speed = cpm > 0 ? cpm * 380.0 / 306.0 : 175;
        speed *= J.Num(j, "speed_factor", 1.0);
        var sp = J.Num(j, "speed", 0);
        if (sp > 0 && sp < 5) speed *= sp;
        // 音高：按参考音色路径挑一档，换个参考音就换个嗓子
        var spk = J.Str(j, "spk_audio");
        if (spk.Length == 0) spk = J.Str(j, "reference");
        int pitch = spk.Length == 0 ? 50 : 35 + (int)(BitConverter.ToUInt32(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(spk)), 0) % 30);
        var slow = r.H("X-Lane").Equals("slow", StringComparison.OrdinalIgnoreCase);
        lock (Lk) { _running++; if (slow) _slow++; else _fast++; }
        try
        {
            var wav = Espeak.Speak(text, (int)Math.Clamp(speed, 80, 450), pitch);
            if (wav == null) return Resp.Json(new { ok = false, error = "espeak-ng 没出声" }, 500);
            // 留一份，/file?path= 也能取
            var outDir = c.Sub("tts_out");
            var name = "tts_" + J.Sha256(r.Body)[..16] + ".wav";
            System.IO.File.WriteAllBytes(Path.Combine(outDir, name), wav);
            return Resp.Bytes(wav, "audio/wav");
        }
        finally { lock (Lk) { _running--; if (slow) _slow--; else _fast--; } }
    }

    /// <summary>按服务端路径取文件：只认数据目录里面的。</summary>
    static Resp File(Req r, Ctx c)
    {
        var p = r.Q("path");
        var full = p.Length == 0 ? "" : Path.GetFullPath(Path.IsPathRooted(p) ? p : Path.Combine(c.Dir, p));
        if (full.Length == 0 || !full.StartsWith(c.Dir, StringComparison.Ordinal) || !System.IO.File.Exists(full))
            return Resp.Json(new { ok = false, error = "没有这个文件：" + p }, 404);
        return Resp.Bytes(System.IO.File.ReadAllBytes(full), "audio/wav");
    }

    // ---------- 样片 ----------

    static Resp Samples(Ctx c)
    {
        var dir = c.Sub("samples");
        var list = Directory.EnumerateFiles(dir, "*.wav").OrderBy(x => x, StringComparer.Ordinal).Select(f =>
        {
            var b = System.IO.File.ReadAllBytes(f);
            return new { name = Path.GetFileName(f), path = f, size = b.LongLength, duration = Math.Round(Espeak.Seconds(b), 1) };
        }).ToList();
        return Resp.Json(new { ok = true, samples = list });
    }

    static Resp Sample(Req r, Ctx c)
    {
        var name = Path.GetFileName(r.Q("name"));
        var f = Path.Combine(c.Sub("samples"), name);
        if (name.Length == 0 || !System.IO.File.Exists(f)) return Resp.Json(new { ok = false, error = "没有这条样片：" + name }, 404);
        return Resp.Bytes(System.IO.File.ReadAllBytes(f), "audio/wav");
    }

    static Resp Upload(Req r, Ctx c)
    {
        var part = r.Part("file");
        if (part == null || part.Value.data.Length == 0) return Resp.Json(new { ok = false, error = "没有 file 字段" }, 400);
        if (!J.IsWav(part.Value.data)) return Resp.Json(new { ok = false, error = "不是 wav（看 RIFF/WAVE 头）" }, 400);
        var dest = Unique(c.Sub("samples"), J.SafeName(Path.GetFileName(part.Value.file)), part.Value.data);
        return Resp.Json(new { ok = true, path = dest, size = part.Value.data.Length });
    }

    /// <summary>落盘：同名同内容直接复用；同名不同内容加后缀。</summary>
    static string Unique(string dir, string name, byte[] data)
    {
        if (!name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) name += ".wav";
        var stem = Path.GetFileNameWithoutExtension(name);
        var dest = Path.Combine(dir, name);
        for (int n = 2; System.IO.File.Exists(dest); n++)
        {
            if (System.IO.File.ReadAllBytes(dest).AsSpan().SequenceEqual(data)) return dest;
            dest = Path.Combine(dir, stem + "_" + n + ".wav");
        }
        System.IO.File.WriteAllBytes(dest, data);
        return dest;
    }

    // ---------- 音色池 ----------

    static string MetaPath(Ctx c) => Path.Combine(c.Sub("voices"), "voices.json");

    static Dictionary<string, VoiceMeta> Meta(Ctx c) => J.Load(MetaPath(c), new Dictionary<string, VoiceMeta>());

    static string Fp(byte[] b) => J.Sha256(b)[..16];

    static Resp Voices(Ctx c)
    {
        var dir = c.Sub("voices");
        lock (Lk)
        {
            var meta = Meta(c);
            var voices = Directory.EnumerateFiles(dir, "*.wav").OrderBy(x => x, StringComparer.Ordinal).Select(f =>
            {
                var file = Path.GetFileName(f);
                var b = System.IO.File.ReadAllBytes(f);
                meta.TryGetValue(file, out var m);
                return new
                {
                    file, name = m?.name is { Length: > 0 } n ? n : Path.GetFileNameWithoutExtension(file),
                    fp = Fp(b), bytes = b.LongLength, label = m?.label ?? "", gender = m?.gender ?? "",
                    state = m?.state ?? "on", owner = m?.owner ?? ""
                };
            }).ToList();
            return Resp.Json(new { ok = true, dir, voices });
        }
    }

    /// <summary>按 fp / 文件名 / 名字找音色池里的那一条。</summary>
    static string? FindVoice(Ctx c, string fp, string file, string name)
    {
        var meta = Meta(c);
        foreach (var f in Directory.EnumerateFiles(c.Sub("voices"), "*.wav"))
        {
            var fn = Path.GetFileName(f);
            if (file.Length > 0 && string.Equals(fn, Path.GetFileName(file), StringComparison.OrdinalIgnoreCase)) return f;
            if (name.Length > 0 && (string.Equals(Path.GetFileNameWithoutExtension(fn), name, StringComparison.OrdinalIgnoreCase) ||
                                    (meta.TryGetValue(fn, out var m) && m.name == name))) return f;
            if (fp.Length > 0 && Fp(System.IO.File.ReadAllBytes(f)) == fp) return f;
        }
        return null;
    }

    static Resp VoiceFile(Req r, Ctx c)
    {
        lock (Lk)
        {
            var f = FindVoice(c, r.Q("fp"), "", r.Q("name"));
            if (f == null) return Resp.Json(new { ok = false, error = "音色池里没有这一条" }, 404);
            return Resp.Bytes(System.IO.File.ReadAllBytes(f), "audio/wav");
        }
    }

    static Resp VoiceLabel(Req r, Ctx c)
    {
        var j = r.Json;
        lock (Lk)
        {
            var f = FindVoice(c, J.Str(j, "fp"), J.Str(j, "file"), "");
            if (f == null) return Resp.Json(new { ok = false, error = "音色池里没有这一条" }, 404);
            var meta = Meta(c);
            var key = Path.GetFileName(f);
            if (!meta.TryGetValue(key, out var m)) meta[key] = m = new VoiceMeta();
            if (j.TryGetProperty("name", out _)) m.name = J.Str(j, "name");
            if (j.TryGetProperty("label", out _)) m.label = J.Str(j, "label");
            if (j.TryGetProperty("gender", out _)) m.gender = J.Str(j, "gender");
            if (j.TryGetProperty("state", out _)) m.state = J.Str(j, "state");
            J.Save(MetaPath(c), meta);
            return Resp.Json(new { ok = true, file = key, m.name, m.label, m.gender, m.state });
        }
    }

    static Resp VoiceRemove(Req r, Ctx c)
    {
        lock (Lk)
        {
            var f = FindVoice(c, J.Str(r.Json, "fp"), J.Str(r.Json, "file"), "");
            if (f == null) return Resp.Json(new { ok = false, error = "音色池里没有这一条" }, 404);
            System.IO.File.Delete(f);
            var meta = Meta(c);
            if (meta.Remove(Path.GetFileName(f))) J.Save(MetaPath(c), meta);
            return Resp.Json(new { ok = true, file = Path.GetFileName(f) });
        }
    }

    static Resp VoiceImport(Req r, Ctx c)
    {
        if (!J.IsWav(r.Body)) return Resp.Json(new { ok = false, error = "不是 wav（看 RIFF/WAVE 头）" }, 400);
        lock (Lk)
        {
            var dest = Unique(c.Sub("voices"), J.SafeName(r.Q("name").Length > 0 ? r.Q("name") : "voice_" + Fp(r.Body)), r.Body);
            var meta = Meta(c);
            var key = Path.GetFileName(dest);
            if (!meta.TryGetValue(key, out var m)) meta[key] = m = new VoiceMeta();
            m.owner = r.Q("owner");
            J.Save(MetaPath(c), meta);
            return Resp.Json(new { ok = true, file = key, fp = Fp(r.Body), bytes = r.Body.Length });
        }
    }

    // ---------- 训练节点 ----------

    static Resp TrainUpload(Req r, Ctx c)
    {
        if (r.Body.Length == 0) return Resp.Json(new { ok = false, error = "空文件" }, 400);
        if (!J.IsWav(r.Body)) return Resp.Json(new { ok = false, error = "不是 wav（看 RIFF/WAVE 头）" }, 400);
        var dest = Unique(c.Sub("train"), J.SafeName(r.Q("name").Length > 0 ? r.Q("name") : "train.wav"), r.Body);
        lock (Lk) _lastTrainSrc = dest;
        return Resp.Json(new { ok = true, path = dest, size = r.Body.LongLength });
    }
}

/// <summary>espeak-ng：把文字念成 WAV（标准输出拿字节，再补正 RIFF / data 长度）。</summary>
static class Espeak
{
    static bool? _avail;

    public static bool Available
    {
        get
        {
            if (_avail.HasValue) return _avail.Value;
            var found = false;
            foreach (var d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (d.Length > 0 && File.Exists(Path.Combine(d, "espeak-ng"))) { found = true; break; }
            _avail = found;
            return found;
        }
    }

    public static byte[]? Speak(string text, int speed, int pitch)
    {
        var psi = new ProcessStartInfo("espeak-ng")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        foreach (var a in new[] { "-v", "cmn", "-s", speed.ToString(), "-p", pitch.ToString(), "--stdout", text }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        if (p == null) return null;
        using var ms = new MemoryStream();
        var copy = p.StandardOutput.BaseStream.CopyToAsync(ms);
        _ = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(60_000)) { try { p.Kill(true); } catch { } return null; }
        copy.Wait(5000);
        var b = ms.ToArray();
        if (b.Length < 44 || !J.IsWav(b)) return null;
        FixSizes(b);
        return b;
    }

    /// <summary>标准输出写不回头，RIFF 与 data 的长度是占位值：按实际字节补上。</summary>
    static void FixSizes(byte[] b)
    {
        BitConverter.TryWriteBytes(b.AsSpan(4, 4), b.Length - 8);
        for (int i = 12; i + 8 <= b.Length;)
        {
            var id = System.Text.Encoding.ASCII.GetString(b, i, 4);
            if (id == "data") { BitConverter.TryWriteBytes(b.AsSpan(i + 4, 4), b.Length - i - 8); return; }
            var size = BitConverter.ToInt32(b, i + 4);
            if (size < 0) return;
            i += 8 + size + (size & 1);
        }
    }

    /// <summary>WAV 时长（秒）。</summary>
    public static double Seconds(byte[] b)
    {
        if (b.Length < 44 || !J.IsWav(b)) return 0;
        var byteRate = BitConverter.ToInt32(b, 28);
        return byteRate > 0 ? (b.Length - 44) / (double)byteRate : 0;
    }
}
