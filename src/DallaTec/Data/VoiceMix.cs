/*
 * Rotates the cloned streamer voice across several checked reference recordings so each
 * synthesized sentence can sound like a different speaker, while leaving every other reference
 * untouched. Settings live in a JSON file that Init loads and Update rewrites; Snapshot and
 * Candidates build the objects the settings page shows. At synthesis time Resolve or PickAny goes
 * through Ready and Take, which draws paths from a shared weighted, shuffled bag that is refilled
 * once it is empty. Locker guards that bag, the item list, the enable flag and the pick
 * statistics, and saving new settings also starts a background warm-up of each checked reference
 * on the clone service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace DallaTec.Data;

/// <summary>
/// 穿插克隆：克隆出声时每句不一样、像换了个人说的 ——
/// 把参考音库里**勾上**的几条轮着用：每次合成挑一条参考音做参考（按权重洗牌抽，抽完一轮再洗）。
///
/// 硬规矩：
///  · 只轮换定稿那条主播声：传进来的参考音不是定稿那条时原样照用，绝不擅自换；
///    试听也不轮换 —— 你点哪条就听哪条（要听见「轮换」本身请点「试一条」）。
///  · 关着的时候、勾上的不到 2 条时一切照旧。
///  · 炸了就用回传进来的那条 —— 绝不会因为这条功能说不出话来。
///  · **同一句话里不混声线** —— 整句只用**一条**参考音。
/// </summary>
public static class VoiceMix
{
    /// <summary>
    /// Guards Enabled, Items, Bag, LastBagPick, Warmed, the Rng draws and the pick statistics; C#
    /// locks are re-entrant, so RefillBag and Ready can take it again while a caller already holds
    /// it.
    /// </summary>
    private static readonly object Locker = new();
    private static readonly Random Rng = new(Environment.TickCount * 31 + 17);

    public static bool Enabled { get; private set; }
    /// <summary>
    /// Replaced as a whole list by Load or Update rather than edited in place, so a copy taken
    /// under Locker stays consistent.
    /// </summary>
    public static List<Item> Items { get; private set; } = new();
    /// <summary>
    /// Counts every successful Take, whether it came from Resolve or from a preview.
    /// </summary>
    public static int Picks { get; private set; }
    public static string LastPick { get; private set; } = "";
    public static string LastName { get; private set; } = "";
    /// <summary>上一条参考音被这条功能用上的时间 HH:mm:ss（空=还一次都没）。给设置页显示用。</summary>
    public static string LastAt { get; private set; } = "";

    /// <summary>
    /// Holds the paths still to be handed out in the current round; Take removes from the front,
    /// and Update clears it so new weights take effect on the next draw.
    /// </summary>
    private static readonly List<string> Bag = new();
    private static string LastBagPick = "";
    /// <summary>
    /// Paths already sent for warm-up, compared case-insensitively; a path is added before its
    /// warm-up runs, so a failed warm-up is not retried.
    /// </summary>
    private static readonly HashSet<string> Warmed = new(StringComparer.OrdinalIgnoreCase);

    private static string CfgFile => Path.Combine(AppDb.DataDir, "voice_mix.json");

    public static void Init()
    {
        try
        {
            // Makes sure the data directory exists before Load looks for the config file in it.
            Directory.CreateDirectory(AppDb.DataDir);
            Load();
        }
        catch { /* 也要能起来 → 就当这条功能没开 */ }
    }

    private static void Load()
    {
        var items = new List<Item>();
        var on = false;
        try
        {
            if (File.Exists(CfgFile))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(CfgFile));
                var root = doc.RootElement;
                if (root.TryGetProperty("on", out var o))
                    on = o.ValueKind == JsonValueKind.True || (o.ValueKind == JsonValueKind.Number && o.GetDouble() > 0);
                if (root.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var e in arr.EnumerateArray())
                    {
                        // Array entries that are not objects or have no path are skipped instead
                        // of failing the whole load.
                        if (e.ValueKind != JsonValueKind.Object) continue;
                        var path = Str(e, "path");
                        if (path.Length == 0) continue;
                        items.Add(new Item
                        {
                            Path = path,
                            Name = Str(e, "name") is { Length: > 0 } nm ? nm : Path.GetFileName(path),
                            Weight = Math.Max(1, Math.Min(100, Int(e, "weight", 1))),
                            On = Bool(e, "on", true),
                        });
                    }
            }
        }
        catch { /* 读坏了就当没勾任何一条 */ }
        // The flag and the list are swapped in together under the lock, so no reader sees a new
        // list with the old flag.
        lock (Locker) { Enabled = on; Items = items; }
    }

    private static string Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";

    private static int Int(JsonElement e, string k, int d) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : d;

    private static bool Bool(JsonElement e, string k, bool d)
    {
        if (!e.TryGetProperty(k, out var v)) return d;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        // 兼容我们写过的 0/1
        return v.ValueKind == JsonValueKind.Number ? v.GetDouble() > 0 : d;
    }

    private static void Persist()
    {
        try
        {
            // Writes the same keys that Load reads back: on, plus path, name, weight and on for
            // each item.
            var root = new Dictionary<string, object?>
            {
                ["on"] = Enabled,
                ["items"] = Items.Select(i => new Dictionary<string, object?> { ["path"] = i.Path, ["name"] = i.Name, ["weight"] = i.Weight, ["on"] = i.On }).ToList(),
            };
            var tmp = CfgFile + ".tmp";
            // Writes UTF-8 without a BOM to a temporary file first, so a failed write leaves the
            // previous config in place.
            File.WriteAllText(tmp, JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            // The overwrite flag lets the move replace the existing config in one step.
            File.Move(tmp, CfgFile, true);
        }
        catch { /* 存不下不影响本次 */ }
    }

    /// <summary>能勾进轮换的备选：参考音音色库顶层、它下面 pool 目录里的 .wav。</summary>
    private static List<object> Candidates()
    {
        var result = new List<object>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The top level of the sample directory comes first, so when two paths resolve to the same
        // file, the top-level copy is the one listed.
        var roots = new List<(string Dir, string Src)>
        {
            (CloneService.SamplesDir, "音色库"),
            (Path.Combine(CloneService.SamplesDir, "pool"), "音色池"),
        };
        var curFull = TtsEngine.CloneSpk ?? "";
        foreach (var (dir, src) in roots)
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir, "*.wav").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var full = Path.GetFullPath(file);
                // Deduplicates by the fully resolved path.
                if (!seen.Add(full)) continue;
                Item? entry;
                // Matches against saved items with SameFile, so a saved entry under another
                // directory but with the same file name still marks this file as mixed.
                lock (Locker) { entry = Items.FirstOrDefault(i => SameFile(i.Path, full)); }
                long size = 0;
                try { size = new FileInfo(full).Length; } catch { }
                result.Add(new
                {
                    name = Path.GetFileNameWithoutExtension(full),
                    path = full,
                    group = src,
                    size,
                    seconds = DurationOf(full),
                    cur = curFull.Length > 0 && SameFile(curFull, full),
                    mixed = entry != null,
                    weight = entry?.Weight ?? 1,
                    on = entry?.On ?? false,
                });
            }
        }
        return result;
    }

    /// <summary>读 wav 头直接算时长（只看各块的头，不解码）。读不了就当 0。</summary>
    private static double DurationOf(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            using var br = new BinaryReader(fs);
            // Expects the RIFF/WAVE header; any other file gives 0 seconds.
            if (new string(br.ReadChars(4)) != "RIFF") return 0;
            br.ReadInt32();
            if (new string(br.ReadChars(4)) != "WAVE") return 0;
            int sr = 0, bits = 0, ch = 0;
            long data = 0;
            // Walks chunk headers (4-byte id, then a 4-byte size) until fewer than 8 bytes remain.
            while (fs.Position + 8 <= fs.Length)
            {
                var id = new string(br.ReadChars(4));
                var size = br.ReadInt32();
                if (size < 0) break;
                if (id == "fmt ")
                {
                    // Reads at most 40 bytes of fmt; channel count is at offset 2, sample rate at
                    // 4 and bits per sample at 14.
                    var fmt = br.ReadBytes(Math.Min(size, 40));
                    if (fmt.Length >= 16) { ch = BitConverter.ToInt16(fmt, 2); sr = BitConverter.ToInt32(fmt, 4); bits = BitConverter.ToInt16(fmt, 14); }
                    if (size > fmt.Length) fs.Position += size - fmt.Length;
                }
                else if (id == "data") { data = Math.Min(size, fs.Length - fs.Position); fs.Position += data; }
                else fs.Position += size + (size % 2);
            }
            if (sr <= 0 || ch <= 0 || bits <= 0 || data <= 0) return 0;
            // Duration is bytes divided by bytes per second; for example 64000 bytes at 16000 Hz,
            // mono, 16-bit gives 64000 / (16000 × 1 × 2) = 2.0 seconds.
            return Math.Round(data / (double)(sr * ch * (bits / 8)), 2);
        }
        catch { return 0; }
    }

    /// <summary>两条标识是不是同一条参考音（大小写不同、只是目录不同也算）。</summary>
    public static bool SameFile(string? a, string? b)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            // 路径写法不同时按文件名兜底
            return string.Equals(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>参与轮换的条目：开着的 + 权重大于 0 + 文件真在。</summary>
    private static List<Item> Ready()
    {
        lock (Locker)
        {
            // File.Exists is checked on every call, so a deleted recording drops out of rotation
            // without changing the saved settings.
            return Items.Where(i => i.On && i.Weight > 0 && File.Exists(i.Path)).ToList();
        }
    }

    /// <summary>出声前换参考音：没开、不到 2 条、传进来的不是定稿那条时原样返回；出错也原样返回。</summary>
    public static string Resolve(string? spk)
    {
        try
        {
            if (!Enabled) return spk ?? "";
            var ready = Ready();
            // Fewer than two ready items leaves the caller's reference in use, since there is
            // nothing to rotate between.
            if (ready.Count < 2) return spk ?? "";
            var cur = (spk ?? "").Trim();
            // Only the finalized streamer voice gets swapped; an empty incoming value skips this
            // check and also gets a rotated pick.
            if (cur.Length > 0 && !SameFile(cur, TtsEngine.CloneSpk ?? "")) return cur;
            return Take(ready);
        }
        catch { return spk ?? ""; }
    }

    /// <summary>不管开关，从勾上的里面抽一条（试一条用）；一条都没有返回空。</summary>
    public static string PickAny()
    {
        var ready = Ready();
        // Ignores Enabled and the two-item minimum, so a single checked recording is still
        // returned.
        return ready.Count != 0 ? Take(ready) : "";
    }

    /// <summary>按权重装袋再洗牌；袋头尽量别和上一次抽到的是同一条。</summary>
    private static void RefillBag(List<Item> items)
    {
        Bag.Clear();
        // Each path goes in once per unit of weight; weights 3 and 1 give a bag of A, A, A, B, so
        // A comes out three times per round of four.
        foreach (var it in items)
            for (var i = 0; i < Math.Max(1, it.Weight); i++)
                Bag.Add(it.Path);
        // Fisher–Yates shuffle; each swap partner is drawn from 0..i.
        for (var i = Bag.Count - 1; i > 0; i--)
        {
            int j;
            lock (Locker) { j = Rng.Next(i + 1); }
            (Bag[i], Bag[j]) = (Bag[j], Bag[i]);
        }
        // Moves the first entry that differs from the previous pick to the front, so a new round
        // does not open with the path that ended the last one; if every entry is the same path,
        // the bag stays as it is.
        if (Bag.Count > 1 && SameFile(Bag[0], LastBagPick))
        {
            for (var i = 1; i < Bag.Count; i++)
            {
                if (SameFile(Bag[i], LastBagPick)) continue;
                (Bag[0], Bag[i]) = (Bag[i], Bag[0]);
                return;
            }
        }
    }

    private static string Take(List<Item> items)
    {
        string path;
        lock (Locker)
        {
            // The bag persists across calls and is refilled from the items passed in only when it
            // is empty, so changes to the ready list show up after the current round ends.
            if (Bag.Count == 0) RefillBag(items);
            path = Bag[0];
            Bag.RemoveAt(0);
            LastBagPick = path;
        }
        // Maps the drawn path back to a ready item; a bag entry whose item is no longer ready
        // falls back to the first ready item.
        var it = items.FirstOrDefault(x => SameFile(x.Path, path)) ?? items[0];
        lock (Locker)
        {
            LastPick = it.Path;
            LastName = it.Name;
            // Local wall-clock time; the settings page shows it as the time of the last pick.
            LastAt = DateTime.Now.ToString("HH:mm:ss");
            Picks++;
        }
        LogService.Info("穿插克隆：这次用「" + it.Name + "」这条参考音");
        return it.Path;
    }

    /// <summary>开着时把勾上的每条参考音在克隆服务上各合成一句，让第一次真用时不卡；每条只预热一次。</summary>
    private static void WarmUpInBackground()
    {
        List<Item> items;
        lock (Locker)
        {
            if (!Enabled) return;
            items = Ready();
        }
        // Nothing to warm when the feature is on but no item is ready.
        if (items.Count == 0) return;
        // Runs on the thread pool so that Update returns without waiting for any synthesis.
        Task.Run(() =>
        {
            foreach (var it in items)
            {
                bool fresh;
                lock (Locker) { fresh = Warmed.Add(it.Path); }
                if (fresh) TryWarm(it);
            }
        });
    }

    private static void TryWarm(Item it)
    {
        try
        {
            var dir = Path.Combine(AppDb.DataDir, "mix_preview");
            Directory.CreateDirectory(dir);
            // A random 8-character name keeps parallel warm-ups from writing to the same output
            // file.
            var outFile = Path.Combine(dir, "warm_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".wav");
            var body = JsonSerializer.Serialize(new
            {
                text = "大家好，欢迎来到直播间。",
                lang = "ZH",
                speed = 1.0,
                pitch = 0.0,
                noise = 0.8,
                seed = 0,
                pause = 0.06,
                steps = 1,
                top_p = 0.65,
                output = outFile,
                reference = it.Path,
                prompt_text = (object?)null,
            });
            // A short connect timeout makes an unreachable clone service fail fast, while the
            // five-minute client timeout leaves room for a slow first synthesis.
            using var handler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromMilliseconds(600) };
            using var http = RelayHttp.Create(TimeSpan.FromMinutes(5), handler);
            var t0 = DateTime.UtcNow;
            // Blocks this background thread until the clone service replies; only the status and
            // the elapsed time are logged.
            var resp = http.PostAsync(TtsEngine.CloneUrl + "/tts", new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            var secs = Math.Round((DateTime.UtcNow - t0).TotalSeconds, 1);
            LogService.Info("穿插克隆：预热「" + it.Name + "」" + (resp.IsSuccessStatusCode ? "好了（" + secs + " 秒）" : "没成（HTTP " + (int)resp.StatusCode + "）"));
            // The warm-up audio is only a side effect and is deleted right away.
            try { if (File.Exists(outFile)) File.Delete(outFile); } catch { }
        }
        catch (Exception ex)
        {
            LogService.Warn("穿插克隆：预热出错 —— " + ex.Message);
        }
    }

    /// <summary>目录里只留最新的 keep 个 wav（protect 那个不算也不删）。</summary>
    private static void Sweep(string dir, int keep, string protect)
    {
        try
        {
            // The pattern also matches names that continue after .wav; the protected file is left
            // out of both the count and the deletion.
            var files = new DirectoryInfo(dir).GetFiles("*.wav*")
                .Where(f => !string.Equals(f.FullName, protect, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();
            // Files are sorted newest first, so everything from index keep onward is older and
            // gets deleted; failures are ignored one by one.
            for (var i = keep; i < files.Count; i++)
            {
                try { files[i].Delete(); } catch { }
            }
        }
        catch { }
    }

    public static object Snapshot()
    {
        try
        {
            List<Item> items;
            bool on;
            lock (Locker)
            {
                // Copies the list under the lock so the projection below runs without holding it.
                items = Items.ToList();
                on = Enabled;
            }
            return new
            {
                ok = true,
                enabled = on,
                items = items.Select(i => new { name = i.Name, path = i.Path, weight = i.Weight, on = i.On }).ToList(),
                candidates = Candidates(),
                lastPick = LastPick,
                lastName = LastName,
                lastAt = LastAt,
                picks = Picks,
                current = TtsEngine.CloneSpk ?? "",
                currentName = string.IsNullOrWhiteSpace(TtsEngine.CloneSpk) ? "" : Path.GetFileNameWithoutExtension(TtsEngine.CloneSpk),
                ready = Ready().Count,
                note = "出声时按条随机取一条参考音（同一句里不混）；只轮换定稿那条主播声，试听永远听你点的那条。",
            };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = "读穿插设置出错：" + ex.Message };
        }
    }

    public static object Update(object? on, string? itemsJson)
    {
        try
        {
            List<Item>? items = null;
            // A blank itemsJson keeps the current list, so the switch can be flipped without
            // resending the items.
            if (!string.IsNullOrWhiteSpace(itemsJson))
            {
                items = new List<Item>();
                using var doc = JsonDocument.Parse(itemsJson);
                foreach (var e in doc.RootElement.EnumerateArray())
                {
                    if (e.ValueKind != JsonValueKind.Object) continue;
                    var path = Str(e, "path");
                    // Unlike Load, this drops entries whose file does not exist at save time.
                    if (path.Length == 0 || !File.Exists(path)) continue;
                    items.Add(new Item
                    {
                        Path = path,
                        Name = Str(e, "name") is { Length: > 0 } nm ? nm : Path.GetFileName(path),
                        Weight = Math.Max(1, Math.Min(100, Int(e, "weight", 1))),
                        On = Bool(e, "on", true),
                    });
                }
            }
            bool? enable = null;
            // Accepts a bool, or a string where "1" or "true" turns it on and any other non-blank
            // text turns it off; null or blank leaves the flag unchanged.
            if (on is bool b) enable = b;
            else if (on is string s && s.Trim().Length > 0)
                enable = s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
            lock (Locker)
            {
                // Clearing the bag makes the next Take refill it with the new items and weights.
                if (items != null) { Items = items; Bag.Clear(); }
                if (enable.HasValue) Enabled = enable.Value;
                // Saves while still holding the lock, so the file matches the flag and list just
                // set.
                Persist();
            }
            // Warms only paths not warmed before in this process.
            WarmUpInBackground();
            return Snapshot();
        }
        catch (Exception ex)
        {
            return new { ok = false, error = "存穿插设置出错：" + ex.Message };
        }
    }

    /// <summary>试一条：抽一条参考音合成一句并在本机放出来。</summary>
    public static object Preview(string? text)
    {
        try
        {
            var pick = PickAny();
            if (pick.Length == 0)
                return new { ok = false, error = "还没勾「参与轮换」的参考音（至少 2 条才轮得起来）" };
            var say = string.IsNullOrWhiteSpace(text) ? "家人们，今天这个品，先拍一单，到店不满意可以不核销。" : text.Trim();
            var dir = Path.Combine(AppDb.DataDir, "mix_preview");
            Directory.CreateDirectory(dir);
            // Names the output file by the second; Sweep then keeps the ten newest older previews
            // besides it.
            var outFile = Path.Combine(dir, "mix_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".wav");
            var t0 = DateTime.UtcNow;
            Sweep(dir, 10, outFile);
            // Calls synthesis directly with the picked reference instead of going through Resolve,
            // so the preview plays exactly the recording the bag gave out.
            var wav = TtsEngine.SynthesizeAsync(say, outFile, "clone", pick, (string?)null, (string?)null).GetAwaiter().GetResult();
            var secs = Math.Round((DateTime.UtcNow - t0).TotalSeconds, 1);
            if (string.IsNullOrWhiteSpace(wav) || !File.Exists(wav))
                return new { ok = false, error = "这条参考音没合成出来（引擎没在跑？）", reference = Path.GetFileName(pick), seconds = secs };
            // The returned fields report what local playback found, such as muting, volume,
            // device, and whether it unmuted on its own.
            var played = LocalSpeaker.Play(new[] { wav }, true);
            return new
            {
                ok = true,
                played,
                reference = pick,
                name = Path.GetFileNameWithoutExtension(pick),
                audible = LocalSpeaker.LastAudible,
                muted = LocalSpeaker.LastMuted,
                volume = Math.Round(LocalSpeaker.LastVolume, 3),
                device = LocalSpeaker.LastDevice,
                warning = LocalSpeaker.LastWarning,
                autoUnmuted = LocalSpeaker.LastAutoUnmuted,
                file = wav,
                seconds = secs,
                note = "这次抽到「" + Path.GetFileNameWithoutExtension(pick) + "」—— 再点一次可能换另一条。",
            };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = "试一条失败：" + ex.Message };
        }
    }

    /// <summary>
    /// One checked reference: its file path, display name, weight clamped to 1..100 when loaded,
    /// and whether it takes part in rotation.
    /// </summary>
    public sealed class Item
    {
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public int Weight { get; set; } = 1;
        public bool On { get; set; } = true;
    }
}
