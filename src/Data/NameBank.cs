/*
 * Keeps a cache of short spoken "nickname," clips in the host voice and splices them in front of
 * answer audio. KeyOf turns a nickname into a key: generic, "t:" plus its reading, or "d:" digits.
 * TryGetPath checks the in-memory Map, which is lazily loaded from a JSON index, and builds digit
 * keys from per-digit clips. Missing keys go through Ensure and Enqueue to a single background
 * worker started by Kick. The worker runs BuildOne one key at a time under a semaphore, writes the
 * clip and saves the index. TryCompose uses these pieces and falls back to the generic clip while
 * queuing builds. Prewarm seeds the queue with the generic key, the ten digits and the most
 * frequent historical authors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data
{
    /// <summary>
    /// 点名拼接音色库。
    ///
    /// 这个库只管播报最前面的"昵称，"这一小段，由拼接器插在真答案之前。
    /// 声线 = 主播自己：用同一条干线 TtsEngine.SynthesizeAsync 合成，与播出同一声线。
    ///
    /// 缓存文件名用 Convert.ToHexString(SHA1.HashData(UTF8)) 手算（键作文件名更稳，
    /// 任意昵称符号直接拼进去可能非法）。
    /// </summary>
    public static class NameBank
    {
        public const string GenericName = "这位朋友";
        /// <summary>
        /// Key prefixes: "g:" for the generic phrase, "x:" for one synthesized digit, "d:" for a
        /// digit string built from "x:" clips. KeyOf uses "t:" for everything else, and TextOf
        /// relies on that prefix being two characters.
        /// </summary>
        private const string GenericKey = "g:generic";
        private const string DigitPrefix = "x:";
        private const string ComposedDigitPrefix = "d:";

        private static readonly object Locker = new();
        /// <summary>
        /// Key to clip path, guarded by Locker and mirrored to the index file by Save.
        /// </summary>
        private static readonly Dictionary<string, string> Map = new(StringComparer.Ordinal);
        /// <summary>
        /// Mirrors Pending so a key is queued at most once. The worker removes it when its build
        /// finishes, whether or not the build succeeded.
        /// </summary>
        private static readonly HashSet<string> Queued = new(StringComparer.Ordinal);
        private static readonly ConcurrentQueue<string> Pending = new();
        /// <summary>
        /// Allows only one BuildOne to run at a time.
        /// </summary>
        private static readonly SemaphoreSlim One = new(1, 1);

        private static bool _loaded;
        private static volatile bool _warming;
        private static long _built, _hit, _miss;
        private static string _lastErr = "";
        private static DateTime _lastAt = DateTime.MinValue;
        /// <summary>
        /// 0/1 flag set by Kick so at most one worker loop runs.
        /// </summary>
        private static int _workerOn;

        public static string Dir => Path.Combine(AppDb.DataDir, "name_bank");
        private static string IdxPath => Path.Combine(Dir, "_index.json");

        public static bool Warming => _warming;
        public static int Count { get { EnsureLoaded(); lock (Locker) return Map.Count; } }

        /// <summary>规范化：去首尾空白；"这位朋友" 单独一键("g:"前缀)。读不出的返 ""。</summary>
        public static string KeyOf(string? nick)
        {
            var raw = (nick ?? "").Trim();
            if (raw.Length == 0) return "";
            if (raw == GenericName) return GenericKey;
            try
            {
                // NicknameGuard.Slot supplies the reading and kind. An empty reading or kind
                // "none" gives "", meaning the name cannot be spoken. Kind "digits" gives a "d:"
                // key, and any other kind gives "t:".
                var slot = NicknameGuard.Slot(raw, null);
                if (slot == null || string.IsNullOrEmpty(slot.Read) || slot.Kind == "none") return "";
                return (slot.Kind == "digits" ? ComposedDigitPrefix : "t:") + slot.Read;
            }
            catch { return ""; }
        }

        /// <summary>有缓存文件返路径，否则 ""。</summary>
        public static string TryGetPath(string? nick)
        {
            var key = KeyOf(nick);
            if (key.Length == 0) return "";
            EnsureLoaded();
            lock (Locker)
            {
                // A cached file counts only when it exists and exceeds 1024 bytes, the same
                // threshold BuildOne and ComposeDigits use for valid output.
                if (Map.TryGetValue(key, out var hit) && File.Exists(hit) && new FileInfo(hit).Length > 1024)
                {
                    _hit++;
                    return hit;
                }
            }
            // Digit keys are never synthesized directly. Example: "d:42" joins digit_4.wav and
            // digit_2.wav, then records the result under the key and saves the index. If a digit
            // clip is missing, the digits are queued instead.
            if (key.StartsWith(ComposedDigitPrefix, StringComparison.Ordinal))
            {
                var composedPath = ComposeDigits(key[ComposedDigitPrefix.Length..].Replace(" ", ""));
                if (composedPath.Length > 0)
                {
                    lock (Locker) { Map[key] = composedPath; _hit++; }
                    Save();
                    return composedPath;
                }
                Ensure(key);
            }
            // Counts every miss, including a digit string that could not be composed yet.
            lock (Locker) _miss++;
            return "";
        }

        /// <summary>没有才入队建片段。</summary>
        public static void Ensure(string? nick)
        {
            var key = KeyOf(nick);
            if (key.Length == 0) return;
            EnsureLoaded();
            if (key.StartsWith(ComposedDigitPrefix, StringComparison.Ordinal))
            {
                // Queues each digit's own clip; a repeated digit is skipped by Enqueue's dedupe.
                foreach (var d in key[ComposedDigitPrefix.Length..].Replace(" ", ""))
                    Enqueue(DigitPrefix + d);
                return;
            }
            Enqueue(key);
        }

        private static void Enqueue(string key)
        {
            if (key.Length == 0) return;
            EnsureLoaded();
            // The check and add happen under one lock, so concurrent callers queue a key once;
            // keys already in Map are never rebuilt.
            lock (Locker) { if (Map.ContainsKey(key) || Queued.Contains(key)) return; Queued.Add(key); }
            Pending.Enqueue(key);
            Kick();
        }

        /// <summary>
        /// 点名播报拼接：片段 .wav + 真答案 .wav 拼成一条。
        /// source ∈ {bank, generic, none}。
        /// </summary>
        public static bool TryCompose(string? nick, string answerPath, string outputPath, out string source)
        {
            source = "none";
            if (string.IsNullOrWhiteSpace(answerPath) || !File.Exists(answerPath)) return false;
            var frag = TryGetPath(nick);
            // source is "bank" for the nickname's own clip and "generic" for the fallback phrase.
            if (frag.Length > 0) source = "bank";
            else
            {
                frag = TryGetPath(GenericName);
                if (frag.Length > 0) source = "generic";
                // Queues the nickname's own clip so a later call can use it.
                Ensure(nick);
            }
            // Without even the generic clip, nothing is spliced; the generic clip is queued for
            // next time.
            if (frag.Length == 0) { Ensure(GenericName); return false; }
            // The fragment comes first and the answer follows. A false return or an exception
            // resets source to "none".
            try { if (TtsEngine.TryConcatFiles(new[] { frag, answerPath }, outputPath)) return true; }
            catch (Exception e) { _lastErr = "拼接失败：" + e.Message; }
            source = "none";
            return false;
        }

        /// <summary>开机后台预热：先建通用称呼和数字，再补高频昵称。</summary>
        public static void Prewarm()
        {
            if (_warming) return;
            // While one prewarm is running, further calls return at once.
            _warming = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    // 启动后先放过 20s，点名库这种非关键活不该抢开机时的干线。
                    await Task.Delay(20000).ConfigureAwait(false);
                    Directory.CreateDirectory(Dir);
                    EnsureLoaded();
                    Enqueue(GenericKey);
                    // Pending is FIFO, so the generic phrase and digits 0–9 are built before any
                    // historical nickname.
                    for (var d = '0'; d <= '9'; d++) Enqueue(DigitPrefix + d);
                    var names = new List<string>();
                    try
                    {
                        using var con = AppDb.Open();
                        using var cmd = con.CreateCommand();
                        // The 200 non-empty authors with the most rows in danmu_learn, most
                        // frequent first.
                        cmd.CommandText = "SELECT author FROM danmu_learn WHERE author<>'' GROUP BY author ORDER BY COUNT(*) DESC LIMIT 200";
                        using var r = cmd.ExecuteReader();
                        while (r.Read()) names.Add(r.GetString(0));
                    }
                    catch (Exception e) { _lastErr = "读历史昵称失败：" + e.Message; }
                    // Each name goes through Ensure, so unreadable names are dropped and digit
                    // names expand to digit keys already queued.
                    foreach (var n in names) Ensure(n);
                    LogService.Info($"[点名库] 预热开始 · 历史昵称 {names.Count} 个 · 已有 {Count} 条 · 排队 {Pending.Count}");
                }
                catch (Exception e) { _lastErr = "预热失败：" + e.Message; }
                finally { _warming = false; }
            });
        }

        public static object Status()
        {
            EnsureLoaded();
            lock (Locker)
                return new
                {
                    ok = true,
                    count = Map.Count,
                    built = _built,
                    hit = _hit,
                    miss = _miss,
                    warming = _warming,
                    pending = Pending.Count,
                    lastAt = _lastAt == DateTime.MinValue ? "" : _lastAt.ToString("yyyy-MM-dd HH:mm:ss"),
                    lastError = _lastErr,
                    dir = Dir,
                };
        }

        /// <summary>后台建句工人。让位：批量合成忙时不碰，稍后再试。</summary>
        private static void Kick()
        {
            if (Interlocked.CompareExchange(ref _workerOn, 1, 0) != 0) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    while (Pending.TryPeek(out _))
                    {
                        // While batch synthesis is busy, nothing is dequeued; the worker checks
                        // again every 5 s.
                        if (TtsBatch.Busy) { await Task.Delay(5000).ConfigureAwait(false); continue; }
                        // A failed dequeue just loops back to the peek.
                        if (!Pending.TryDequeue(out var key)) continue;
                        try { await BuildOne(key).ConfigureAwait(false); }
                        catch (Exception e) { _lastErr = "建片段异常：" + e.Message; }
                        finally { lock (Locker) Queued.Remove(key); }
                        // 有直播在播时每建一条让一让，不和播出争干线。
                        var live = 0;
                        // With any live channel, the worker pauses 5 s after each clip; a lookup
                        // failure counts as no live channel.
                        try { live = StudioServer.LiveChannels().Count; } catch { }
                        if (live > 0) await Task.Delay(5000).ConfigureAwait(false);
                    }
                }
                finally { Interlocked.Exchange(ref _workerOn, 0); }
            });
        }

        private static async Task<string> BuildOne(string key)
        {
            await One.WaitAsync().ConfigureAwait(false);
            try
            {
                EnsureLoaded();
                var path = PathOf(key);
                // A valid file already on disk, for example after the index was lost, is
                // registered in Map without synthesis. It reaches the index at the next Save.
                lock (Locker)
                    if (File.Exists(path) && new FileInfo(path).Length > 1024) { Map[key] = path; return path; }
                var text = TextOf(key);
                // "d:" keys and bare prefixes have no text and end here.
                if (text.Length == 0) return "";
                Directory.CreateDirectory(Dir);
                var dmSpk = CloneService.ResolveSpkForRole("host");   // 点名：主播自己
                var got = "";
                try
                {
                    // Asks for synthesis into path using the host role's speaker and built-in host
                    // voice; the returned path, not path itself, is what gets stored.
                    got = await TtsEngine.SynthesizeAsync(text, path, "clone", dmSpk,
                        TtsEngine.BuiltinVoiceForRole("host"), null);
                }
                catch (Exception e) { _lastErr = $"合成失败（{key}）：" + e.Message; }
                // The result must exist and exceed 1024 bytes, or the key stays unbuilt and can be
                // queued again.
                if (string.IsNullOrEmpty(got) || !File.Exists(got) || new FileInfo(got).Length <= 1024)
                {
                    _lastErr = $"合成失败（{key}）";
                    return "";
                }
                lock (Locker) { Map[key] = got; _built++; _lastAt = DateTime.Now; }
                Save();
                LogService.Info($"[点名库] 已合成 · {key} · {new FileInfo(got).Length} B");
                return got;
            }
            finally { One.Release(); }
        }

        private static string ComposeDigits(string digits)
        {
            // Only 1–6 digits. A non-digit character, or a digit clip that is missing or too
            // small, yields "".
            if (digits.Length == 0 || digits.Length > 6) return "";
            var files = new List<string>();
            foreach (var ch in digits)
            {
                if (ch is < '0' or > '9') return "";
                var p = PathOf(DigitPrefix + ch);
                if (!File.Exists(p) || new FileInfo(p).Length <= 1024) return "";
                files.Add(p);
            }
            var outPath = PathOf(ComposedDigitPrefix + digits);
            try { return TtsEngine.TryConcatFiles(files.ToArray(), outPath) ? outPath : ""; }
            catch (Exception e) { _lastErr = "数字拼接失败：" + e.Message; return ""; }
        }

        /// <summary>键 → 要合成的文本。</summary>
        private static string TextOf(string key)
        {
            if (key == GenericKey) return "这位朋友，";
            // A digit key's text is the digit itself: "x:7" is spoken as "7".
            if (key.StartsWith(DigitPrefix, StringComparison.Ordinal)) return key[DigitPrefix.Length..];
            if (key.StartsWith(ComposedDigitPrefix, StringComparison.Ordinal)) return "";
            // 键是 "t:<读音>"；昵称段 = 读音 + 逗号。
            if (key.Length <= 2) return "";
            // "t:abc" becomes "abc，" so the clip ends on a pause before the answer.
            return key[2..] + "，";
        }

        private static string PathOf(string key)
        {
            if (key == GenericKey) return Path.Combine(Dir, "_generic.wav");
            if (key.StartsWith(DigitPrefix, StringComparison.Ordinal))
                return Path.Combine(Dir, "digit_" + key[DigitPrefix.Length..] + ".wav");
            // 键可含任意昵称符号 → 不能直接当文件名；取 SHA1 前 16 位。
            var h = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
            var p = key.StartsWith(ComposedDigitPrefix, StringComparison.Ordinal) ? "d_" : "n_";
            return Path.Combine(Dir, p + h[..16] + ".wav");
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            lock (Locker)
            {
                if (_loaded) return;
                try
                {
                    Directory.CreateDirectory(Dir);
                    if (File.Exists(IdxPath))
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(IdxPath, Encoding.UTF8));
                        if (doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                            foreach (var it in items.EnumerateArray())
                            {
                                var k = it.TryGetProperty("key", out var kv) ? (kv.GetString() ?? "") : "";
                                var f = it.TryGetProperty("file", out var fv) ? (fv.GetString() ?? "") : "";
                                // Entries missing a key or file, or whose file no longer exists,
                                // are dropped on load.
                                if (k.Length > 0 && f.Length > 0 && File.Exists(f)) Map[k] = f;
                            }
                    }
                }
                catch (Exception e) { _lastErr = "读索引失败：" + e.Message; }
                // Set even after a read failure, so a broken index is not retried; the map starts
                // empty and the next Save overwrites it.
                _loaded = true;
            }
        }

        private static void Save()
        {
            try
            {
                var items = new List<object>();
                // Map is copied under the lock and serialized outside it.
                lock (Locker) foreach (var kv in Map) items.Add(new { key = kv.Key, file = kv.Value });
                var json = JsonSerializer.Serialize(new { savedAt = DateTime.Now.ToString("s"), count = items.Count, items },
                    new JsonSerializerOptions { WriteIndented = true });
                // The JSON is written to a temp file and then copied over the index, so a failed
                // write leaves the previous index intact.
                var tmp = IdxPath + ".tmp";
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                File.Copy(tmp, IdxPath, true);
                File.Delete(tmp);
            }
            catch (Exception e) { _lastErr = "写索引失败：" + e.Message; }
        }
    }
}
