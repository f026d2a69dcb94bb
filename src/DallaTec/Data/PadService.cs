/*
 * Fills the pause between a viewer's question and the synthesized answer by pushing a short filler
 * clip to the control phones. There are two sources. The ambience pool is read from the database:
 * scripts that have audio, in categories whose name or group contains the two keywords. The pad
 * pool is a set of pad_*.mp3 files synthesized from Lines with the host clone voice. Say draws
 * only from the ambience pool and falls back to a phone-side script when that pool is empty, while
 * PublishOrchestration sends both pools. All state is static: the lists sit behind Locker, while
 * counters and the last-push fields are written outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data
{
    /// <summary>
    /// 抢答垫音层 —— 观众提问后，在正式回答合成出来之前，先向中控推送一条垫音，
    /// 把合成等待的这段空白填上。
    ///
    /// 垫音优先取库中名称或分组含「中控」「氛围」的类目下带音频的脚本（随机挑一条，避开上一条），
    /// 字幕用脚本里记录的台词；氛围池为空时让手机端插一条中控话术。
    ///
    /// 另有 10 条主播复刻音色合成的垫音池，可后台建池或调 BuildAsync(force: true) 重建。
    /// </summary>
    public static class PadService
    {
        /// <summary>垫音池文件名前缀。</summary>
        public const string IdPrefix = "pad_";

        // 垫音池的 10 条文案，用主播复刻音色合成。
        private static readonly string[] Lines = {
            "哎，来了来了，这位家人问的这个问题我听见了啊～",
            "哟，有家人问这个呀，那我得好好给你说说——",
            "哎好嘞，这个问题问得实在，我给你捋一捋哈～",
            "哎，宝贝你别急，你说的这个我马上给你说清楚啊～",
            "行，这位家人问的这个问题，我这就给你说明白——",
            "哎，听见了听见了，这个问题我专门给你讲一下啊～",
            "好嘞，这个问题问得好，我一句一句给你说啊～",
            "哎，宝贝你这是问到点子上了，我给你说说——",
            "收到了收到了，你说的这个啊，我这就讲——",
            "哎，正好你问到这个，我给你说道说道哈～",
        };

        /// <summary>
        /// Guards _files, _amb, _ambText and the candidate pick in Say; _lastId, _sent, _ambAt and
        /// the other scalars are read and written outside this lock.
        /// </summary>
        private static readonly object Locker = new object();
        /// <summary>
        /// Full paths of pad_*.mp3 files over 1024 bytes; ReloadPool replaces the whole list rather
        /// than appending.
        /// </summary>
        private static readonly List<string> _files = new List<string>();   // 垫音池
        /// <summary>
        /// Full path of the last ambience file Say pushed, used to skip it on the next pick;
        /// SayViaPhone resets it to empty.
        /// </summary>
        private static string _lastId = "";
        private static string _lastText = "";
        private static DateTime _lastAt = DateTime.MinValue;
        private static string _lastErr = "";
        private static DateTime _builtAt = DateTime.MinValue;
        /// <summary>
        /// Set at the start of BuildAsync and cleared in its finally block; EnsureBackground,
        /// StartBuild and BuildAsync read it to avoid starting another build.
        /// </summary>
        private static volatile bool _building = false;
        /// <summary>
        /// Counts successful Say and SayViaPhone pushes only; PublishOrchestration does not add to
        /// it.
        /// </summary>
        private static long _sent;

        /// <summary>垫音池目录。</summary>
        public static string PadDir => Path.Combine(AppDb.DataDir, "studio_pad");
        /// <summary>
        /// For example IdName(3) gives "pad_3.mp3"; TextOf parses that index back to pick the
        /// subtitle from Lines.
        /// </summary>
        private static string IdName(int i) => $"{IdPrefix}{i}.mp3";
        /// <summary>
        /// Written after every build as a record of the result; nothing in this class reads it
        /// back.
        /// </summary>
        private static string IdxPath => Path.Combine(PadDir, "_lines.json");
        public static long SentCount => _sent;
        public static bool Building => _building;

        public static int PoolCount { get { lock (Locker) return _files.Count; } }
        /// <summary>
        /// Reflects only the pad pool, so it can be false while Say still has ambience clips to
        /// play.
        /// </summary>
        public static bool Ready { get { lock (Locker) return _files.Count > 0; } }

        // 氛围池：名称或分组含「中控」「氛围」的类目下带音频的脚本
        private static readonly List<string> _amb = new List<string>();
        /// <summary>
        /// Maps a full audio path to its subtitle text, rebuilt together with _amb so TextOf finds
        /// text for every pooled file.
        /// </summary>
        private static readonly Dictionary<string, string> _ambText = new Dictionary<string, string>(); // path→text
        /// <summary>
        /// Starting at MinValue makes the first AmbiencePool call query the database.
        /// </summary>
        private static DateTime _ambAt = DateTime.MinValue;
        public static int AmbPoolCount { get { lock (Locker) return _amb.Count; } }

        // ───────── 建池 ─────────

        /// <summary>预热：延后 12 秒读氛围池，垫音池为空时后台建池。</summary>
        public static void Prewarm()
        {
            // Fire-and-forget; any exception in the delayed warm-up is swallowed.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(12000);
                    ReloadAmbience();
                    EnsureBackground();
                }
                catch { }
            });
        }

        /// <summary>垫音池为空且没在建时，后台建池。</summary>
        public static void EnsureBackground()
        {
            // Skips when the pad pool already has files, so a force rebuild only happens through
            // StartBuild or BuildAsync(true).
            if (Ready || _building) return;
            _ = Task.Run(() => BuildAsync(false));
        }

        /// <summary>
        /// Returns at once; the flag is set inside BuildAsync on the worker thread, so the returned
        /// building value reflects the moment of the call.
        /// </summary>
        public static object StartBuild(bool force)
        {
            if (!_building) _ = Task.Run(() => BuildAsync(force));
            return new { ok = true, building = _building, pool = PoolCount, force };
        }

        /// <summary>
        /// Returns the pad pool size after reloading from disk, or 0 when a build is already
        /// running or an exception escapes the loop.
        /// </summary>
        public static async Task<int> BuildAsync(bool force)
        {
            if (_building) return 0;
            _building = true;
            _lastErr = "";
            var t0 = DateTime.Now;
            try
            {
                Directory.CreateDirectory(PadDir);
                var detail = new List<object>();
                for (int i = 0; i < Lines.Length; i++)
                {
                    var outPath = Path.Combine(PadDir, IdName(i));
                    // A file over 1024 bytes counts as already built and is kept unless force is
                    // set.
                    if (!force && File.Exists(outPath) && new FileInfo(outPath).Length > 1024)
                    {
                        detail.Add(new { idx = i, file = Path.GetFileName(outPath), text = Lines[i], ok = true, cached = true });
                        continue;
                    }
                    // 垫音用主播复刻音色；每条最多试 3 次。
                    // 一条失败也只是池子少一条。
                    string spk = CloneService.ResolveSpkForRole("host");
                    string got = "";
                    string err = "";
                    // Stops as soon as got is non-empty, after at most three tries with a 600 ms
                    // pause between failures.
                    for (int attempt = 1; attempt <= 3 && got.Length == 0; attempt++)
                    {
                        try
                        {
                            // Removes an empty leftover so the size check below cannot be confused
                            // by a previous failed write.
                            try { if (File.Exists(outPath) && new FileInfo(outPath).Length == 0) File.Delete(outPath); } catch { }
                            var syn = await TtsEngine.SynthesizeAsync(Lines[i], outPath,
                                voice: "clone", cloneSpk: spk, fallbackVoice: TtsEngine.BuiltinVoiceForRole("host"));
                            // Takes the path the engine returns, which may differ from outPath,
                            // and accepts it only above 1024 bytes.
                            if (!string.IsNullOrEmpty(syn) && File.Exists(syn) && new FileInfo(syn).Length > 1024) got = syn;
                            else err = $"第 {i + 1} 条合成失败";
                        }
                        catch (Exception ex) { err = $"第 {i + 1} 条异常：{ex.Message}"; }
                        if (got.Length == 0 && attempt < 3) await Task.Delay(600);
                    }
                    // Only the last failing line's message survives in _lastErr; earlier failures
                    // are listed in detail instead.
                    if (got.Length == 0) _lastErr = err;
                    detail.Add(new { idx = i, file = got.Length > 0 ? Path.GetFileName(got) : "", text = Lines[i], ok = got.Length > 0, cached = false });
                }

                // The pool is rebuilt from the directory, so any pad_*.mp3 there counts, including
                // files not written by this run.
                ReloadPool();
                _builtAt = DateTime.Now;
                try
                {
                    // UTF-8 without BOM, "s" sortable timestamp; a write failure is ignored and
                    // does not change the return value.
                    File.WriteAllText(IdxPath, JsonSerializer.Serialize(new
                    {
                        builtAt = _builtAt.ToString("s"), role = "host", count = PoolCount, lines = Lines, detail,
                    }, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false));
                }
                catch { }
                // Elapsed seconds rounded to one decimal, e.g. 12.34 s logs as 12.3.
                double sec = Math.Round((DateTime.Now - t0).TotalSeconds, 1);
                LogService.Info($"[抢答垫音] 池子就绪 · {PoolCount} 条 · 用时 {sec}s");
                return PoolCount;
            }
            catch (Exception ex) { _lastErr = ex.Message; LogService.Warn($"[抢答垫音] 建池失败：{ex.Message}"); return 0; }
            finally { _building = false; }
        }

        private static void ReloadPool()
        {
            var xs = new List<string>();
            try
            {
                // If enumeration throws partway, the files collected so far still replace the
                // pool.
                foreach (var f in Directory.EnumerateFiles(PadDir, $"{IdPrefix}*.mp3").OrderBy(x => x))
                    if (new FileInfo(f).Length > 1024) xs.Add(f);
            }
            catch { }
            lock (Locker) { _files.Clear(); _files.AddRange(xs); }
        }

        /// <summary>取氛围池，超过 60 秒先从库里刷新一次。</summary>
        private static List<string> AmbiencePool()
        {
            // Reloads when the last load is over 60 seconds old, then returns a copy so callers
            // can use it outside the lock.
            if ((DateTime.Now - _ambAt).TotalSeconds > 60) ReloadAmbience();
            lock (Locker) return new List<string>(_amb);
        }

        public static void ReloadAmbience()
        {
            var files = new List<string>();
            // Case-insensitive here, but entries are copied into _ambText, which uses the default
            // comparer.
            var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                // LIKE with surrounding % matches the keyword anywhere in the category name or
                // group.
                cmd.CommandText =
                    "SELECT s.audio_path, s.text, s.name FROM scripts s JOIN categories c ON c.id = s.category_id " +
                    "WHERE s.audio_path IS NOT NULL AND s.audio_path <> '' " +
                    "AND (c.name LIKE '%中控%' OR c.name LIKE '%氛围%' OR c.grp LIKE '%中控%' OR c.grp LIKE '%氛围%')";
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var ap = rd.GetString(0);
                    if (string.IsNullOrEmpty(ap)) continue;
                    // Relative paths are resolved under WorkspaceService.AudioDir; rooted paths
                    // are used as stored.
                    var full = Path.IsPathRooted(ap) ? ap : Path.Combine(WorkspaceService.AudioDir, ap);
                    try
                    {
                        // Same 1024-byte floor as the pad pool, so missing or tiny files never
                        // enter the ambience pool.
                        if (!File.Exists(full) || new FileInfo(full).Length <= 1024) continue;
                        files.Add(full);
                        var text = rd.IsDBNull(1) ? "" : rd.GetString(1);
                        // Falls back to the script name when the text column is NULL or empty.
                        if (text.Length == 0 && !rd.IsDBNull(2)) text = rd.GetString(2);
                        texts[full] = text;
                    }
                    catch { }
                }
            }
            catch { }
            // Runs even after a database failure, so a failed query leaves the ambience pool empty
            // rather than keeping the old entries.
            lock (Locker)
            {
                _amb.Clear(); _amb.AddRange(files);
                _ambText.Clear(); foreach (var kv in texts) _ambText[kv.Key] = kv.Value;
            }
            // Stamped even when the query failed, so the next retry waits another 60 seconds.
            _ambAt = DateTime.Now;
        }

        // ───────── 出口 ─────────

        /// <summary>把垫音推到中控：优先从氛围池随机挑一条（避开上一条），
        /// 氛围池为空时让手机插一条中控话术。推送失败时原样返回推送结果，不抛。</summary>
        public static object Say(string channel, string device, string reason)
        {
            // Only the ambience pool is consulted here; pad files reach phones through
            // PublishOrchestration.
            var pool = AmbiencePool();
            string file = "";
            lock (Locker)
            {
                if (pool.Count > 0)
                {
                    // 避免连播同一条
                    var cand = pool.Count > 1 && _lastId.Length > 0
                        ? pool.Where(f => !string.Equals(f, _lastId, StringComparison.OrdinalIgnoreCase)).ToList()
                        : pool;
                    // For a pool [a, b] with a played last, cand is [b]; if every entry equals the
                    // last one ignoring case, it falls back to the full pool.
                    if (cand.Count == 0) cand = pool;
                    file = cand[Random.Shared.Next(cand.Count)];
                }
            }
            // An empty ambience pool routes to the phone-side script.
            if (file.Length == 0) return SayViaPhone(channel, device, reason);
            try
            {
                // Tagged as the "interact" track, unlike the "pad" track used when publishing.
                dynamic pushed = StudioServer.PushAudioFile(file, channel ?? "", device ?? "", IdPrefix, "interact", "", "", "", 0);
                // A failed push is returned unchanged and leaves _lastId, _sent and _lastText
                // untouched.
                if (pushed.ok != true)
                {
                    _lastErr = (string)(pushed.error ?? "推送失败");
                    return pushed;
                }
                // Last-push state is updated only after a successful push, so the next pick avoids
                // this file.
                _lastId = file; _lastText = TextOf(file); _sent++; _lastAt = DateTime.Now;
                LogService.Info($"[抢答垫音] {(string.IsNullOrEmpty(reason) ? "" : reason + " · ")}先应一声；{_lastText}");
                return new { ok = true, id = (string)pushed.id, text = _lastText, pool = PoolCount, ambience = AmbPoolCount, sent = _sent,
                    channel = (string)pushed.channel, phones = pushed.phones };
            }
            catch (Exception ex) { _lastErr = ex.Message; return new { ok = false, error = ex.Message }; }
        }

        /// <summary>氛围池里没有可用音频时，让手机端插一条中控话术先顶上。</summary>
        private static object SayViaPhone(string channel, string device, string reason)
        {
            try
            {
                // No file is sent; the phone plays a control-room script of its own.
                dynamic pushed = StudioServer.PushPad(channel ?? "", device ?? "");
                if (pushed.ok != true)
                {
                    _lastErr = (string)(pushed.error ?? "推送失败");
                    return pushed;
                }

                // Clearing _lastId means the next ambience pick excludes nothing.
                _lastId = ""; _lastText = "（手机中控话术）"; _sent++; _lastAt = DateTime.Now;
                LogService.Info($"[抢答垫音] {(string.IsNullOrEmpty(reason) ? "" : reason + " · ")}让手机插一条中控话术");
                return new { ok = true, path = "phone", uploadId = "",
                    id = "interact", text = _lastText, ambience = AmbPoolCount, pool = PoolCount, sent = _sent,
                    channel = (string)(pushed.channel ?? ""),
                    phones = pushed.phones };
            }
            catch (Exception ex) { _lastErr = ex.Message; return new { ok = false, error = ex.Message }; }
        }

        /// <summary>把垫音层发布到目标手机：垫音池 + 氛围池逐条经控制队列下发（pad 轨，手机收下备用）；
        /// autoplay 时再立刻垫一条（同 Say）。两池都空时 autoplay 退回让手机插中控话术。</summary>
        public static object PublishOrchestration(string channel, string device, string reason, bool autoplay)
        {
            // Both pools are reloaded here, bypassing the 60-second ambience cache.
            ReloadPool();
            ReloadAmbience();
            List<string> files;
            // Pad files come first, then ambience files, with duplicate paths removed ignoring
            // case.
            lock (Locker) files = _files.Concat(_amb).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (files.Count == 0)
                return autoplay ? SayViaPhone(channel, device, reason) : new { ok = false, error = "垫音池和氛围池都是空的，先建池", reason };
            int count = 0;
            string ch = "";
            object? phones = null;
            try
            {
                foreach (var f in files)
                {
                    // Each file goes out on the "pad" track to be stored on the phone rather than
                    // played.
                    dynamic r = StudioServer.PushAudioFile(f, channel ?? "", device ?? "", IdPrefix, "pad", "", "", "", 0);
                    // Stops at the first failed push; count reports how many went through, and
                    // those are not withdrawn.
                    if (r.ok != true) { _lastErr = (string)(r.error ?? "推送失败"); return new { ok = false, error = _lastErr, count, reason }; }
                    // ch and phones end up holding the values from the last successful push.
                    count++; ch = (string)r.channel; phones = r.phones;
                }
            }
            catch (Exception ex) { _lastErr = ex.Message; return new { ok = false, error = ex.Message, count, reason }; }
            LogService.Info($"[抢答垫音] {reason} · 发布 {count} 条到 {(ch.Length > 0 ? ch : (device ?? ""))}{(autoplay ? "，并立刻垫一条" : "")}");
            // With autoplay, Say runs after publishing and its full result is nested under played.
            return new { ok = true, channel = ch, phones, count, pool = PoolCount, ambience = AmbPoolCount, reason, autoplay,
                played = autoplay ? Say(channel ?? "", device ?? "", reason) : null };
        }

        /// <summary>
        /// Runs the synchronous Say on the thread pool.
        /// </summary>
        public static Task<object> SayAsync(string channel, string device, string reason) =>
            Task.Run(() => Say(channel, device, reason));

        /// <summary>
        /// Times show as HH:mm:ss, or empty when that event has not happened yet.
        /// </summary>
        public static object Status() => new
        {
            ok = true, pool = PoolCount, ambience = AmbPoolCount, ready = Ready, building = _building,
            sent = _sent, lastText = _lastText,
            lastAt = _lastAt == DateTime.MinValue ? "" : _lastAt.ToString("HH:mm:ss"),
            lastError = _lastErr,
            builtAt = _builtAt == DateTime.MinValue ? "" : _builtAt.ToString("HH:mm:ss"),
            dir = PadDir, idPrefix = IdPrefix,
        };

        /// <summary>按文件取回它说的那句话 —— 氛围池优先（字幕就是脚本台词），
        /// 其次 pad_{n}（按索引取垫音文案）。</summary>
        private static string TextOf(string path)
        {
            try
            {
                // Ambience subtitles win; an empty stored text falls through to the pad-index
                // lookup.
                lock (Locker)
                    if (_ambText.TryGetValue(path ?? "", out var t) && !string.IsNullOrEmpty(t)) return t;
            }
            catch { }
            try
            {
                var stem = Path.GetFileNameWithoutExtension(path ?? "");
                // Drops the first IdPrefix.Length characters and parses the rest, e.g. "pad_7"
                // gives 7 and Lines[7]; an index outside 0–9 or a non-number gives "".
                if (stem.Length <= IdPrefix.Length) return "";
                return int.TryParse(stem.Substring(IdPrefix.Length), out var i) && i >= 0 && i < Lines.Length
                    ? Lines[i] : "";
            }
            catch { return ""; }
        }
    }
}
