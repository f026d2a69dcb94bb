// ----------------------------------------------------------------------------
// 话术总框架 · 工作台拉云端那一份（NAS 改一次，全网工作台自动跟进）
//
// ── 为什么总控必须进工作台 ──────────────────────────────────────────────────
//   客服已经定时拉了 NAS 的框架：三问/禁词/六段/受众。
//   工作台这边如果写死，框架改了它不会变。
//
// ── 出处 ────────────────────────────────────────────────────────────────────
//   客户端读不到 NAS，只能去 HTTP 端口拉一份 live_framework.json。
//   工作台拉它、落本地缓存、拉不到就用缓存或本地文件。
//
// ── 铁律 ────────────────────────────────────────────────────────────────────
//   · 本地优先：没拉到（没网/NAS停了/JSON坏了）→ 沿用已有的那份，绝不因为
//     拉不到就停播。
//   · 禁词“命中整句丢弃”：拉回来注进发播 system prompt，
//     Hit()/StripHits() 再做一层代码兜底。
// ----------------------------------------------------------------------------
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace DallaTec.Data
{
    /// <summary>
    /// Holds one process-wide snapshot of the live framework: a ban-word list, the main segment
    /// order, a system-prompt block built from them, and several structured sections parsed from
    /// the same JSON. Start loads the on-disk cache and then polls the configured URL. Every source
    /// (cloud, cache or local file) goes through Parse. Parse builds a complete new snapshot and
    /// swaps it in under _lk only after every step has succeeded. A failed fetch or parse therefore
    /// leaves the previous snapshot in place, and readers copy references under the same lock
    /// before using them.
    /// </summary>
    public static class FrameworkService
    {
        /// <summary>
        /// Handed to the settings lookup in Url as the default value for framework_url.
        /// </summary>
        public const string DefaultUrl = "http://framework.example/live_framework.json";
        /// <summary>
        /// Seconds between refreshes in the Start loop. It is multiplied by 1000 for Task.Delay, so
        /// 1800 gives a 30-minute wait after each attempt, whether that attempt succeeded or not.
        /// </summary>
        private const int RefreshEverySec = 1800;
        /// <summary>
        /// Whole-request timeout for each RefreshAsync call. A slower response surfaces as an
        /// exception and lands in the catch that keeps the current snapshot.
        /// </summary>
        private const int TimeoutSec = 8;

        // 本地快照（在锁里读写）
        private static readonly object _lk = new object();
        private static string _raw = "";                 // 最近一次解析进来的原文
        /// <summary>
        /// An empty string is the "nothing to inject" marker that Ready, PromptAppend and Status
        /// test by length. BuildPrompt always writes its header line, so this is non-empty after
        /// any successful Parse.
        /// </summary>
        private static string _prompt = "";               // 拼好的注入段（"" = 没有框架可注）
        /// <summary>
        /// Holds only ban groups that ended up with at least one word. Parse clears and refills
        /// this same list in place under the lock, so Hit and StripHits copy it before iterating.
        /// </summary>
        private static readonly List<Group> _groups = new List<Group>();
        /// <summary>
        /// Stays null unless the framework listed at least two segments, so callers of Segments()
        /// must treat null as "no fixed order".
        /// </summary>
        private static string[] _segments;                // 主线顺序，给导师/时钟对齐用
        // 从框架原文拆出来的结构化项（框架解不出来就是空，不硬编）
        private static ScriptArc _arc;
        /// <summary>
        /// These structured sections are replaced together in Parse. Their parsers return an empty
        /// object rather than null when the section is absent, so after the first successful Parse
        /// these fields are non-null.
        /// </summary>
        private static VisualMap _visualMap;
        private static MicroLoopSpec _microLoop;
        private static CacheSpec _cache;
        private static VariantMatrix _variants;

        // 长稿运营口径：框架里的 longform 节，没有就是 null。
        private static LongformSpec _longform;

        // 状态（给数据源页 / 自检 用）
        public static string Url => WorkspaceService.GetSetting("framework_url", DefaultUrl);   // 设置 framework_url 可改地址
        /// <summary>
        /// Version and Updated are copied from the root "version" and "updated" strings on each
        /// successful Parse. Version is never empty after one, because Parse rejects a document
        /// without it.
        /// </summary>
        public static string Version { get; private set; } = "";
        public static string Updated { get; private set; } = "";
        /// <summary>
        /// A display label only. RefreshAsync sets it on success, LoadCache on a cache hit, and
        /// LoadFile only while it still reads "none". The failure notes in RefreshAsync print
        /// "内置默认" while it is "none".
        /// </summary>
        public static string Source { get; private set; } = "none";     // 云端 / 本地缓存 / 本地文件
        public static string LastNote { get; private set; } = "还没拉过云端框架";
        /// <summary>
        /// Set only when a cloud document parsed successfully, using local time. DateTime.MinValue
        /// means no cloud sync has happened yet, and Status renders that as an empty string.
        /// </summary>
        public static DateTime FetchedAt { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// True once any source has parsed, since a successful Parse always leaves a non-empty
        /// prompt.
        /// </summary>
        public static bool Ready => _prompt.Length > 0;

        // 脚本层（拿不到就 null）
        public static ScriptArc Arc { get { lock (_lk) { return _arc; } } }

        // 口播画面词表
        public static VisualMap Visuals { get { lock (_lk) { return _visualMap; } } }

        // 一拍一拍的微动作剧本
        public static MicroLoopSpec MicroLoop { get { lock (_lk) { return _microLoop; } } }

        // 缓存分工口径
        public static CacheSpec Cache { get { lock (_lk) { return _cache; } } }

        // 变量工厂矩阵：部件轮换口径
        public static VariantMatrix Variants { get { lock (_lk) { return _variants; } } }

        /// <summary>长稿运营口径快照（null = 框架里没有可用的 longform 节，调用方退回旧版硬编码）。</summary>
        public static LongformSpec Longform { get { lock (_lk) { return _longform; } } }

        /// <summary>
        /// 本机存的「上一版云端框架全文」的路径；取不到数据目录时返 ""。
        /// </summary>
        public static string CachePath()
        {
            // Any exception, whether from reading AppDb.DataDir or from Path.Combine, becomes "".
            // LoadCache and RefreshAsync both treat "" as "no cache file".
            try { return System.IO.Path.Combine(AppDb.DataDir, "framework_cache.json"); }
            catch { return ""; }
        }

        // ── 启动：先吃本地缓存，2.5 秒后拉一次，之后每 30 分钟刷新 ────────────
        public static void Start()
        {
            // The first caller swaps _started from 0 to 1 and gets 0 back, so it proceeds. Every
            // later or concurrent call gets 1 back and returns at once.
            if (System.Threading.Interlocked.Exchange(ref _started, 1) == 1) return;
            // The cache is read synchronously on the caller's thread, so a previously synced
            // framework is usable before the first network attempt.
            try { LoadCache(); } catch { }
            // A background loop with no exit and no awaiting caller. Exceptions from RefreshAsync
            // are swallowed, so one bad attempt never ends the loop.
            _ = Task.Run(async () =>
            {
                // A 2.5-second pause comes before the first fetch. After that, each iteration
                // waits the full RefreshEverySec even when the fetch failed, so there is no faster
                // retry path.
                await Task.Delay(2500).ConfigureAwait(false);
                for (; ; )
                {
                    try { await RefreshAsync().ConfigureAwait(false); } catch { }
                    await Task.Delay(RefreshEverySec * 1000).ConfigureAwait(false);
                }
            });
        }
        /// <summary>
        /// 0 until Start has run once, then 1 for the life of the process. It is an int so
        /// Interlocked.Exchange can swap it.
        /// </summary>
        private static int _started;

        /// <summary>把本机之前拉到过的那份云端原文读回来并解析。</summary>
        private static void LoadCache()
        {
            // An empty path means the data directory could not be resolved, and a missing file is
            // the normal first-run case. Either way the snapshot and the labels stay untouched.
            string p = CachePath();
            if (string.IsNullOrWhiteSpace(p) || !System.IO.File.Exists(p)) return;
            // Source and LastNote change only when Parse accepted the text. A corrupt cache file
            // therefore leaves Source at its previous value, which at startup is "none".
            try { if (Parse(System.IO.File.ReadAllText(p, System.Text.Encoding.UTF8), "cache")) { Source = "本地缓存"; LastNote = "云端还没拉到，先用上次缓存"; } }
            catch { }
        }

        /// <summary>
        /// 显式读一份本地框架文件；之前没有任何来源时记为「本地文件」。
        /// </summary>
        public static bool LoadFile(string path, string from = "file")
        {
            try
            {
                // A blank path, a missing file, a read error or a rejected document all give
                // false. Only a successful Parse changes the snapshot.
                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return false;
                if (!Parse(System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8), from)) return false;
                // Parse has already replaced the snapshot at this point; only the label is
                // conditional. Loading a file after a cloud sync swaps in the file's content while
                // Source still shows the cloud label.
                if (Source == "none") { Source = "本地文件"; LastNote = "已读本地框架 v" + Version; }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 兜底：还没有框架时先读本地缓存，再往上找 config/live_framework.json。
        /// 已经读到 → 直接返回（优先远端，不覆盖它）。
        /// </summary>
        public static bool EnsureLoaded()
        {
            // Arc serves as the "anything loaded" flag, because every successful Parse stores a
            // non-null ScriptArc even when script_arc is missing from the JSON.
            if (Arc != null) return true;
            try { LoadCache(); } catch { }
            // Checked again because LoadCache may have filled the snapshot. If it did not, the
            // search moves on to a config folder at or above the program directory.
            if (Arc != null) return true;
            // 再找程序目录往上的 live_framework.json
            string p = FindLocalConfig();
            // LoadFile parses the file and sets the label only if nothing else did. The final
            // return re-reads Arc, so the result reflects whatever ended up loaded.
            if (p != null && LoadFile(p, "file")) return true;
            return Arc != null;
        }

        private static string FindLocalConfig()
        {
            try
            {
                // The search starts at the application's base directory and walks towards the
                // filesystem root.
                var dir = new System.IO.DirectoryInfo(AppContext.BaseDirectory);
                // Seven iterations cover the base directory itself plus up to six parents. The
                // loop also stops when Parent returns null at the root. The first existing file
                // wins, so the nearest config folder takes precedence.
                for (int i = 0; i < 7 && dir != null; i++, dir = dir.Parent)
                {
                    string cand = System.IO.Path.Combine(dir.FullName, "config", "live_framework.json");
                    if (System.IO.File.Exists(cand)) return cand;
                }
            }
            catch { }
            return null;
        }

        // ── 拉 NAS 共享配置 ───────────────────────────────────────────────────
        public static async Task<bool> RefreshAsync()
        {
            // A fresh client is created per call and disposed when the method returns. Its Timeout
            // bounds the whole request.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSec) };
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, Url);
                // TryAddWithoutValidation adds the header without parsing it. The header asks
                // intermediaries not to answer from a stored copy.
                req.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");   // 别吃到 CDN 旧件
                using var resp = await http.SendAsync(req).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // A non-success status returns before anything is parsed, so the old snapshot
                    // stays. The note names the source still in use. For example, a 404 while a
                    // cache is loaded reads "…HTTP 404（沿用本地缓存）".
                    LastNote = "云端框架拉取失败 HTTP " + (int)resp.StatusCode + "（沿用" + (Source == "none" ? "内置默认" : Source) + "）";
                    return false;
                }
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Parse rejects malformed JSON and a document without a version. In both cases
                // nothing is swapped and the cache file is not rewritten.
                if (!Parse(json, "cloud"))
                {
                    LastNote = "云端框架格式不对（沿用" + (Source == "none" ? "内置默认" : Source) + "）";
                    return false;
                }
                Source = "云端";
                LastNote = "已同步云端框架 v" + Version;
                // Records the local time of the last accepted cloud document, not the time of the
                // last attempt.
                FetchedAt = DateTime.Now;
                // 拉成功就把原文写到本机缓存（下次冷启动直接生效）
                try
                {
                    // Only text that Parse accepted reaches the cache file, so LoadCache at the
                    // next start reads a document that has parsed once already.
                    string cp = CachePath();
                    if (!string.IsNullOrWhiteSpace(cp))
                    {
                        // The body goes to a side file first and is then moved onto the cache
                        // path. File.Move without an overwrite flag throws if the target exists,
                        // which is why the old cache is deleted first. Any IO failure here is
                        // swallowed and does not change the return value.
                        string tmp = cp + ".tmp";
                        // UTF8Encoding(false) writes the file without a byte-order mark.
                        System.IO.File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
                        if (System.IO.File.Exists(cp)) System.IO.File.Delete(cp);
                        System.IO.File.Move(tmp, cp);
                    }
                }
                catch { }
                return true;
            }
            catch (Exception ex)
            {
                // Connection errors, name-resolution failures and the timeout all land here. The
                // exception type name goes into the note, and the snapshot is left as it was.
                LastNote = "云端框架连不上（" + ex.GetType().Name + "，沿用" + (Source == "none" ? "内置默认" : Source) + "）";
                return false;
            }
        }

        // ── 解析：禁词组 + 主线顺序 + 拼出注入段 ──────────────────────────────
        private static bool Parse(string json, string from)
        {
            try
            {
                // JsonDocument.Parse throws on malformed text. Any exception up to the swap,
                // including one from the section parsers or BuildPrompt, ends in the catch below:
                // the method returns false and no state changes.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // The version string is the acceptance test. A root without a non-empty string
                // "version" (a number does not count) rejects the whole document.
                var version = Str(root, "version"); if (version.Length == 0) return false;

                // ① 六段主线顺序
                var segs = new List<string>();
                // outline.segments must be an array. Non-string items are skipped and strings are
                // trimmed, so [" A ", 3, "B"] yields ["A", "B"].
                if (root.TryGetProperty("outline", out var outline) && outline.ValueKind == JsonValueKind.Object
                    && outline.TryGetProperty("segments", out var seg) && seg.ValueKind == JsonValueKind.Array)
                    foreach (var e in seg.EnumerateArray()) if (e.ValueKind == JsonValueKind.String) segs.Add(e.GetString().Trim());

                // ② 禁用词组（整句命中即作废 —— 这是代码兜底的靶）
                var groups = new List<Group>();
                // Each object under bans.groups becomes a Group. Non-object entries are skipped,
                // and a group with no usable words is still built at this point.
                if (root.TryGetProperty("bans", out var bans) && bans.ValueKind == JsonValueKind.Object
                    && bans.TryGetProperty("groups", out var gs) && gs.ValueKind == JsonValueKind.Array)
                    foreach (var g in gs.EnumerateArray())
                    {
                        if (g.ValueKind != JsonValueKind.Object) continue;
                        var words = new List<string>();
                        // Words are trimmed and kept only when they have two or more characters.
                        // Hit and StripHits apply the same two-character minimum.
                        if (g.TryGetProperty("words", out var wl) && wl.ValueKind == JsonValueKind.Array)
                            foreach (var w in wl.EnumerateArray())
                                if (w.ValueKind == JsonValueKind.String) { var s = (w.GetString() ?? "").Trim(); if (s.Length >= 2) words.Add(s); }
                        // Distinct with ordinal comparison removes exact duplicate words while
                        // keeping first-seen order.
                        groups.Add(new Group
                        {
                            Id = Str(g, "id"), Name = Str(g, "name"), Basis = Str(g, "basis"),
                            Words = words.Distinct(StringComparer.Ordinal).ToArray(),
                        });
                    }

                // ③ 拆结构化项——先拆，Prompt 拼装会用到
                ScriptArc arc = ParseScriptArc(root);
                VisualMap vm = ParseVisualMap(root);
                MicroLoopSpec ml = ParseMicroLoop(root);
                CacheSpec cache = ParseCache(root);
                VariantMatrix variants = ParseVariants(root);
                LongformSpec longform = ParseLongform(root);   // 长稿运营口径
                // All building happens before the lock, so readers never wait on parsing.
                // BuildPrompt receives the unfiltered groups: a group whose words were all dropped
                // still gets a heading line in the prompt, while being left out of _groups below.
                string prompt = BuildPrompt(root, groups, segs, arc, variants);

                // One lock covers every snapshot field, so a reader holding _lk sees either the
                // previous document or this one, never a mix of the two.
                lock (_lk)
                {
                    _raw = json;
                    Version = version; Updated = Str(root, "updated");
                    // Fewer than two segments stores null rather than a one-item order.
                    _segments = segs.Count >= 2 ? segs.ToArray() : null;
                    // Clear and AddRange mutate the same list object. That is why Hit and
                    // StripHits take a copy under the lock instead of holding a reference.
                    _groups.Clear(); _groups.AddRange(groups.Where(g => g.Words.Length > 0));
                    _prompt = prompt;
                    _arc = arc; _visualMap = vm; _microLoop = ml; _cache = cache; _variants = variants;
                    _longform = longform;
                }
                return true;
            }
            catch { return false; }
        }

        // ── 注入段：就是把那一份里真正影响话术「串」的几条写成生成规则 ─────────
        private static string BuildPrompt(JsonElement root, List<Group> groups, List<string> segs,
                                          ScriptArc arc, VariantMatrix variants)
        {
            var sb = new StringBuilder();
            // The header is written unconditionally, which is what makes _prompt non-empty after
            // every successful Parse. It tells the model this block overrides conflicting rules
            // elsewhere in the system prompt.
            sb.Append("\n\n【云端话术总框架 v").Append(Str(root, "version"));
            var up = Str(root, "updated"); if (up.Length > 0) sb.Append(" · ").Append(up);
            sb.Append("（NAS 下发 · 唯一出处 · 与下面所有规则冲突时以这里为准）】\n");

            // Uses the same two-segment threshold as _segments. Segments are joined with arrows,
            // so ["开场","卖点"] prints "开场 → 卖点".
            if (segs.Count >= 2)
                sb.Append("· 六段主线顺序固定，不许跳段：").Append(string.Join(" → ", segs)).Append("。\n");

            // 长稿 6 段任务书摘要 + 长度区间（逐段完整任务书由 SegmentTaskPrompt 给出）
            var lf = ParseLongform(root);
            // The longform section is parsed again here from root, with the same result as the
            // copy Parse stores. TotalTolerance is multiplied by 100 and cast to int, which
            // truncates. The defaults print "5000 字（±10%）".
            if (lf != null && lf.Segments != null && lf.Segments.Count > 0)
                sb.Append("· 长稿按六段任务书逐段写：每段只干自己那一段的活，别段的事实一个字都不许提；全篇目标 ")
                  .Append(lf.TargetTotalChars).Append(" 字（±").Append((int)(lf.TotalTolerance * 100)).Append("%）。\n");

            // Beats are listed sorted by Id, whatever order the JSON had. Each line shows the
            // beat's seconds, uses the beat's say text when it has no name, and appends must when
            // present.
            if (arc.Beats.Count > 0)
            {
                sb.Append("· 一轮 ").Append(arc.Beats.Count).Append(" 拍，顺序不许换，只换说法：\n");
                foreach (var b in arc.Beats.OrderBy(x => x.Id))
                {
                    var nm = b.Name.Length > 0 ? b.Name : b.Say;
                    sb.Append("  - 第 ").Append(b.Id).Append(" 拍（").Append(b.Sec).Append("s）：").Append(nm);
                    if (b.Must.Length > 0) sb.Append(" · 必须答到：").Append(b.Must);
                    sb.Append('\n');
                }
            }
            // The line is skipped when PerBeat is zero or no types were listed. With per_beat 15
            // and three types it reads "每个拍位 15 条版本轮换（3 种表达类型）…".
            if (variants != null && variants.PerBeat > 0 && variants.Types.Count > 0)
                sb.Append("· 每个拍位 ").Append(variants.PerBeat).Append(" 条版本轮换（").Append(variants.Types.Count)
                  .Append(" 种表达类型），只换说法、不换事实。\n");

            // 三问（框架里 three_questions.items，代码不再写死）
            if (root.TryGetProperty("three_questions", out var tq) && tq.ValueKind == JsonValueKind.Object
                && tq.TryGetProperty("items", out var its) && its.ValueKind == JsonValueKind.Array)
            {
                // Each object under three_questions.items becomes one bullet: its name, then its
                // string must entries joined by "；". Non-string entries are dropped, and an item
                // without must still gets a bullet with nothing after the colon.
                sb.Append("· 三问缺一问 = 不合格（每一问都要落到能验证的事实，不许喊口号）：\n");
                foreach (var it in its.EnumerateArray())
                {
                    if (it.ValueKind != JsonValueKind.Object) continue;
                    sb.Append("  - ").Append(Str(it, "name")).Append("：");
                    if (it.TryGetProperty("must", out var must) && must.ValueKind == JsonValueKind.Array)
                        sb.Append(string.Join("；", must.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString())));
                    sb.Append('\n');
                }
            }

            // 硬指标
            if (root.TryGetProperty("style", out var style) && style.ValueKind == JsonValueKind.Object)
            {
                sb.Append("· 口吻硬指标：\n");
                // Only non-empty string values of style become bullets. The property names
                // themselves are not printed.
                foreach (var p in style.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.String) continue;
                    var v = p.Value.GetString() ?? ""; if (v.Length == 0) continue;
                    sb.Append("  - ").Append(v).Append('\n');
                }
            }

            // 禁词（这一块是代码兜底真正命中的那份）
            if (groups.Count > 0)
            {
                // These are the same word arrays Hit and StripHits check, so the model is told
                // about the words the code will catch, apart from the truncation below.
                sb.Append("· 禁用词（命中任意一条整句作废，一个都不许出现）：\n");
                foreach (var g in groups)
                {
                    // At most 28 words per group are listed. When a group has more, its total
                    // follows: 40 words prints the first 28 and then "等40个".
                    var shown = g.Words.Take(28).ToArray();
                    sb.Append("  - ").Append(g.Name);
                    if (g.Basis.Length > 0) sb.Append("（").Append(g.Basis).Append("）");
                    sb.Append("：").Append(string.Join("、", shown));
                    if (g.Words.Length > shown.Length) sb.Append(" 等").Append(g.Words.Length).Append("个");
                    sb.Append('\n');
                }
            }

            // 读音：rules 逐条写进提示，polyphones 写成「词→念法」
            if (root.TryGetProperty("pronunciation", out var pr) && pr.ValueKind == JsonValueKind.Object)
            {
                // Each string under pronunciation.rules is written as its own bullet; non-string
                // items are skipped.
                if (pr.TryGetProperty("rules", out var rules) && rules.ValueKind == JsonValueKind.Array)
                {
                    sb.Append("· 读音（写文案要用的字就按这个写，别自作主张换字）：\n");
                    foreach (var r in rules.EnumerateArray())
                        if (r.ValueKind == JsonValueKind.String) sb.Append("  - ").Append(r.GetString()).Append('\n');
                }
                // Each polyphones entry needs both a non-empty word and a non-empty say. Valid
                // pairs become "word→say" and are joined by "；".
                if (pr.TryGetProperty("polyphones", out var poly) && poly.ValueKind == JsonValueKind.Array)
                {
                    sb.Append("· 这些词一律这样念：");
                    var pairs = new List<string>();
                    foreach (var it in poly.EnumerateArray())
                    {
                        if (it.ValueKind != JsonValueKind.Object) continue;
                        var w = Str(it, "word"); var say = Str(it, "say");
                        if (w.Length > 0 && say.Length > 0) pairs.Add(w + "→" + say);
                        // The count check runs after adding, so the list stops at exactly 40
                        // pairs. Entries lacking either field do not count towards the limit.
                        if (pairs.Count >= 40) break;        // 太长模型读不完，截 40 条够用
                    }
                    sb.Append(string.Join("；", pairs)).Append("。\n");
                }
            }
            return sb.ToString();
        }

        // ── 脚本层：节拍 / 路由 / 指挥 / 提示信号 / 变化规则 ──
        private static ScriptArc ParseScriptArc(JsonElement root)
        {
            // An absent or non-object script_arc yields this empty ScriptArc rather than null,
            // which EnsureLoaded relies on.
            var a = new ScriptArc();
            if (!root.TryGetProperty("script_arc", out var sa) || sa.ValueKind != JsonValueKind.Object) return a;
            a.Note = Str(sa, "note");
            // Int returns 0 for missing or non-integer values, so 0 here means "not given".
            a.OneRoundSec = Int(sa, "one_round_sec");
            a.UnitSec = Int(sa, "unit_sec");

            if (sa.TryGetProperty("beats", out var beats) && beats.ValueKind == JsonValueKind.Array)
                foreach (var b in beats.EnumerateArray())
                {
                    if (b.ValueKind != JsonValueKind.Object) continue;
                    // A beat needs a positive integer id; a numeric string such as "3" also
                    // counts. Other entries are skipped, and duplicate ids are all kept.
                    int id = Int(b, "id"); if (id <= 0) continue;
                    a.Beats.Add(new BeatDef { Id = id, Name = Str(b, "name"), Sec = Int(b, "sec"), Must = Str(b, "must"), Say = Str(b, "say") });
                }
            // hard_rules and soft_rules are added first. routing.hard and routing.soft are
            // appended after them into the same lists, so the order is script_arc's own rules,
            // then the routing ones.
            foreach (var r in StrList(sa, "hard_rules")) a.HardRules.Add(r);
            foreach (var r in StrList(sa, "soft_rules")) a.SoftRules.Add(r);

            if (sa.TryGetProperty("routing", out var rt) && rt.ValueKind == JsonValueKind.Object)
            {
                a.RoutingNote = Str(rt, "note");
                foreach (var r in StrList(rt, "hard")) a.HardRules.Add(r);
                foreach (var r in StrList(rt, "soft")) a.SoftRules.Add(r);
                if (rt.TryGetProperty("by_audience", out var aud) && aud.ValueKind == JsonValueKind.Array)
                    foreach (var ap in aud.EnumerateArray())
                    {
                        if (ap.ValueKind != JsonValueKind.Object) continue;
                        // A tier whose plan yields no parsable beat number is skipped. plan
                        // accepts both numbers and numeric strings.
                        int[] plan = IntArray(ap, "plan");
                        if (plan.Length == 0) continue;
                        // Max is int.MaxValue only when the key is absent; a present but
                        // unparsable "max" becomes 0 through Int's default. For example,
                        // {"min":50,"plan":[1,2]} gives Min 50 and Max int.MaxValue.
                        a.ByAudience.Add(new AudiencePlan
                        {
                            Min = Int(ap, "min"), Max = ap.TryGetProperty("max", out _) ? Int(ap, "max") : int.MaxValue,
                            Mode = Str(ap, "mode"), Plan = plan, RoundSec = Int(ap, "round_sec"), Note = Str(ap, "note"),
                        });
                    }
            }

            // Every object entry becomes a conductor, with each string field defaulting to "" and
            // no field required.
            if (sa.TryGetProperty("conductors", out var cs) && cs.ValueKind == JsonValueKind.Array)
                foreach (var c in cs.EnumerateArray())
                    if (c.ValueKind == JsonValueKind.Object)
                        a.Conductors.Add(new ConductorDef { Id = Str(c, "id"), Name = Str(c, "name"), Beat = Str(c, "beat"), Interval = Str(c, "interval"), Owner = Str(c, "owner") });
            // priority keeps trimmed, non-empty strings in JSON order.
            foreach (var p in StrList(sa, "priority")) a.Priority.Add(p);

            if (sa.TryGetProperty("cues", out var cues) && cues.ValueKind == JsonValueKind.Object)
            {
                if (cues.TryGetProperty("timing", out var tm) && tm.ValueKind == JsonValueKind.Object)
                    foreach (var p in tm.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.Array && p.Value.GetArrayLength() > 0)
                            a.Cues.Timing[p.Name] = NumArray(tm, p.Name);
                if (cues.TryGetProperty("per_beat", out var pb) && pb.ValueKind == JsonValueKind.Array)
                    foreach (var it in pb.EnumerateArray())
                    {
                        // A per_beat item needs a positive beat number and at least one cue
                        // string. A later item with the same beat replaces an earlier one.
                        int id = Int(it, "beat"); if (id <= 0) continue;
                        var c = StrArray(it, "cues"); if (c.Length > 0) a.Cues.PerBeat[id] = c;
                    }
                if (cues.TryGetProperty("danmu", out var dm) && dm.ValueKind == JsonValueKind.Object)
                {
                    // Both danmu limits stay 0 when the danmu object or its keys are absent.
                    a.Cues.DanmuMaxPerMin = Int(dm, "max_per_min");
                    a.Cues.DanmuMaxLen = Int(dm, "max_len");
                }
                if (cues.TryGetProperty("on_fail", out var of) && of.ValueKind == JsonValueKind.Object)
                    foreach (var p in of.EnumerateObject())
                        a.Cues.OnFail[p.Name] = p.Value.ValueKind == JsonValueKind.String ? (p.Value.GetString() ?? "") : "";
                // once_per_round goes into an ordinal HashSet, so duplicate names collapse into
                // one entry.
                foreach (var k in StrArray(cues, "once_per_round")) a.Cues.OncePerRound.Add(k);
            }

            if (sa.TryGetProperty("variation", out var vr) && vr.ValueKind == JsonValueKind.Object)
            {
                a.Variation.Word = Str(vr, "word");
                a.Variation.Sentence = Str(vr, "sentence");
                a.Variation.Piece = Str(vr, "piece");
            }
            return a;
        }

        private static VisualMap ParseVisualMap(JsonElement root)
        {
            var v = new VisualMap();
            if (!root.TryGetProperty("visual_map", out var vm) || vm.ValueKind != JsonValueKind.Object) return v;
            v.Note = Str(vm, "note");
            // These defaults apply per key when visual_map exists. When the section is absent, the
            // class initializers give the same numbers.
            v.LeadMs = Int(vm, "lead_ms", 300);
            v.HoldAfterSentenceMs = Int(vm, "hold_after_sentence_ms", 500);
            v.GapMaxMs = Int(vm, "gap_max_ms", 200);
            v.DedupeWindowMin = Int(vm, "dedupe_window_min", 30);
            // An empty or missing fallback becomes "subject", which matches the class default.
            var fb = Str(vm, "fallback"); v.Fallback = fb.Length > 0 ? fb : "subject";
            if (vm.TryGetProperty("generic", out var g) && g.ValueKind == JsonValueKind.Array)
                foreach (var it in g.EnumerateArray())
                {
                    var tag = ParseVisualTag(it);
                    // An entry without a tag is skipped entirely, whatever clip or when it
                    // carries.
                    if (tag.Tag.Length == 0) continue;
                    v.Generic.Add(tag);
                    // Tags collects every tag from generic and from all category groups, so
                    // IsKnownTag accepts a tag defined anywhere in the map.
                    v.Tags.Add(tag.Tag);
                }
            if (vm.TryGetProperty("by_category", out var bc) && bc.ValueKind == JsonValueKind.Object)
                foreach (var cp in bc.EnumerateObject())
                {
                    if (cp.Value.ValueKind != JsonValueKind.Object) continue;
                    var cat = new CategoryVisual { Name = cp.Name, Match = StrArray(cp.Value, "match") };
                    foreach (var gp in cp.Value.EnumerateObject())
                    {
                        // Inside a category, "match" and "default" are settings. Every other
                        // array-valued property is a named group of tags, such as "detail" or
                        // "price".
                        if (gp.Name == "match" || gp.Name == "default") continue;
                        if (gp.Value.ValueKind != JsonValueKind.Array) continue;
                        var list = new List<VisualTag>();
                        foreach (var it in gp.Value.EnumerateArray())
                        {
                            var tag = ParseVisualTag(it);
                            if (tag.Tag.Length == 0) continue;
                            list.Add(tag); v.Tags.Add(tag.Tag);
                        }
                        // A group with no valid tag is not stored.
                        if (list.Count > 0) cat.Groups[gp.Name] = list;
                    }
                    cat.DefaultTag = Str(cp.Value, "default");
                    // Without an explicit default, the first tag of the "detail" group becomes the
                    // category default. With neither, DefaultTag stays "" and DefaultFor falls
                    // through to Fallback.
                    if (cat.DefaultTag.Length == 0 && cat.Groups.TryGetValue("detail", out var detail) && detail.Count > 0)
                        cat.DefaultTag = detail[0].Tag;
                    // A category is stored even with no groups and no default, so it can still
                    // match in DefaultFor and stop the search there.
                    v.ByCategory[cp.Name] = cat;
                }
            return v;
        }

        private static VisualTag ParseVisualTag(JsonElement t)
        {
            // A non-object entry gives an empty VisualTag. Its empty Tag makes both callers skip
            // it.
            if (t.ValueKind != JsonValueKind.Object) return new VisualTag();
            return new VisualTag { Tag = Str(t, "tag"), Clip = Str(t, "clip"), When = StrArray(t, "when") };
        }

        private static MicroLoopSpec ParseMicroLoop(JsonElement root)
        {
            var m = new MicroLoopSpec();
            if (!root.TryGetProperty("micro_loop", out var ml) || ml.ValueKind != JsonValueKind.Object) return m;
            m.Note = Str(ml, "note"); m.Rule = Str(ml, "rule");
            if (ml.TryGetProperty("steps", out var st) && st.ValueKind == JsonValueKind.Array)
                foreach (var s in st.EnumerateArray())
                    if (s.ValueKind == JsonValueKind.Object)
                        m.Steps.Add(new MicroLoopStep { Id = Int(s, "id"), Name = Str(s, "name"), Action = Str(s, "action"), Sec = Str(s, "sec") });
            // Same rule as cue timing: only non-empty arrays are stored, holding just their
            // numeric items.
            if (ml.TryGetProperty("timing", out var tm) && tm.ValueKind == JsonValueKind.Object)
                foreach (var p in tm.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Array && p.Value.GetArrayLength() > 0) m.Timing[p.Name] = NumArray(tm, p.Name);
            return m;
        }

        private static CacheSpec ParseCache(JsonElement root)
        {
            var c = new CacheSpec();
            if (!root.TryGetProperty("cache", out var cs) || cs.ValueKind != JsonValueKind.Object) return c;
            // All cache fields are plain strings; missing or non-string values become "".
            c.Note = Str(cs, "note"); c.Phone = Str(cs, "phone"); c.Workbench = Str(cs, "workbench");
            c.Compute = Str(cs, "compute"); c.NameRule = Str(cs, "name_rule"); c.Pregen = Str(cs, "pregen");
            return c;
        }

        /// <summary>
        /// 变量工厂矩阵的解析（字段：per_beat / slots_per_item / effective_per_beat /
        /// types / rotation / rotation_rule / dedupe_rounds / cross_round / slot_rule）。
        /// 读不到就保留类里的默认值。
        /// </summary>
        private static VariantMatrix ParseVariants(JsonElement root)
        {
            var v = new VariantMatrix();
            if (!root.TryGetProperty("variant_matrix", out var vm) || vm.ValueKind != JsonValueKind.Object) return v;
            v.Note = Str(vm, "note");
            // Each integer falls back to the value already in the new object, that is, the class
            // defaults. The three counts are read independently, and nothing here relates
            // EffectivePerBeat to PerBeat or SlotsPerItem.
            v.PerBeat = Int(vm, "per_beat", v.PerBeat);
            v.SlotsPerItem = Int(vm, "slots_per_item", v.SlotsPerItem);
            v.EffectivePerBeat = Int(vm, "effective_per_beat", v.EffectivePerBeat);
            // types adds trimmed, non-empty strings in order, keeping duplicates.
            foreach (var t in StrArray(vm, "types")) v.Types.Add(t);
            // An empty or missing rotation keeps "shuffle_bag"; any other string is stored as
            // given.
            var rot = Str(vm, "rotation"); if (rot.Length > 0) v.Rotation = rot;
            v.RotationRule = Str(vm, "rotation_rule");
            v.DedupeRounds = Int(vm, "dedupe_rounds", v.DedupeRounds);
            v.CrossRound = Str(vm, "cross_round");
            v.SlotRule = Str(vm, "slot_rule");
            return v;
        }

        // ── 长稿运营口径 ─────────────────────────────────────────────────────
        // 对接 live_framework.json 顶层节 "longform"。
        // 没有这个节就返回 null——调用方看到 null 直接退回旧版硬编码，
        // 绝不因为云端框架缺字段就停播。
        private static LongformSpec ParseLongform(JsonElement root)
        {
            // Null, not an empty spec, is the "no longform" signal. SegmentTaskPrompt,
            // LongformSnapshot and the prompt's longform line all check for it.
            if (!root.TryGetProperty("longform", out var lf) || lf.ValueKind != JsonValueKind.Object) return null;
            // Missing or non-integer fields take the defaults written here, which match the
            // LongformSpec initializers. total_tolerance is read just below, and only when it is a
            // JSON number.
            var s = new LongformSpec
            {
                Note = Str(lf, "note"),
                TargetTotalChars = Int(lf, "target_total_chars", 5000),
                CharsPerMin = Int(lf, "chars_per_min", 254),
                TransitionMaxPerScript = Int(lf, "transition_max_per_script", 1),
                CallNameMain = Str(lf, "call_name_main"),
                CallNameMaxKindsPerSeg = Int(lf, "call_name_max_kinds_per_seg", 2),
                SelfAnswerPerQuestions = Int(lf, "self_answer_per_questions", 3),
                FactRepeatMaxSegments = Int(lf, "fact_repeat_max_segments", 2),
                SegOpenKeywordWindow = Int(lf, "seg_open_keyword_window", 20),
                FakeIdentityFix = Str(lf, "fake_identity_fix"),
                OpeningFix = Str(lf, "opening_fix"),
            };
            // total_tolerance 是小数形式（0.1 = ±10%）
            try { if (lf.TryGetProperty("total_tolerance", out var ttE) && ttE.ValueKind == JsonValueKind.Number) s.TotalTolerance = ttE.GetDouble(); } catch { }
            // 6 段任务书
            if (lf.TryGetProperty("segments", out var segs) && segs.ValueKind == JsonValueKind.Array)
                foreach (var it in segs.EnumerateArray())
                    if (it.ValueKind == JsonValueKind.Object)
                    {
                        // Each segment keeps its name, its emotion and trimmed only/forbid lists.
                        // Segments without a name are dropped, so the index SegmentTaskPrompt uses
                        // counts only named segments.
                        var seg = new LongformSeg { Name = Str(it, "name"), Emotion = Str(it, "emotion"),
                            Only = StrArray(it, "only"), Forbid = StrArray(it, "forbid") };
                        // ratio is read only when it is a JSON number; otherwise it stays 0.
                        try { if (it.TryGetProperty("ratio", out var rE) && rE.ValueKind == JsonValueKind.Number) seg.Ratio = rE.GetDouble(); } catch { }
                        if (seg.Name.Length > 0) s.Segments.Add(seg);
                    }
            foreach (var t in StrList(lf, "transition_pool")) s.TransitionPool.Add(t);
            foreach (var t in StrList(lf, "self_answer_words")) s.SelfAnswerWords.Add(t);
            foreach (var t in StrList(lf, "noise_blacklist")) s.NoiseBlacklist.Add(t);
            foreach (var t in StrList(lf, "fake_identity_ban")) s.FakeIdentityBan.Add(t);
            foreach (var t in StrList(lf, "opening_ban")) s.OpeningBan.Add(t);
            // price_mentions maps segment names to counts, and non-numeric values are skipped.
            // GetInt32 throws for a fraction such as 1.5 or a value outside Int32. Nothing here
            // catches that, so the exception reaches Parse's catch and the whole document is
            // rejected.
            if (lf.TryGetProperty("price_mentions", out var pm) && pm.ValueKind == JsonValueKind.Object)
                foreach (var p in pm.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Number)
                    {
                        // The key "其他段" sets the shared limit for every segment not listed. For
                        // example, {"价格锚点":3,"其他段":0} lets only that one segment quote prices, up
                        // to three times.
                        var key = p.Name ?? "";
                        // 「其他段」是没单独列出的段共用的上限
                        if (key == "其他段") s.PriceMentionsOther = p.Value.GetInt32();
                        else s.PriceMentions[key] = p.Value.GetInt32();
                    }
            // sentence_rhythm
            if (lf.TryGetProperty("sentence_rhythm", out var sr) && sr.ValueKind == JsonValueKind.Object
                && sr.TryGetProperty("per_100_chars", out var pc) && pc.ValueKind == JsonValueKind.Object)
            { s.LongPer100 = Int(pc, "long_ge_15", 1); s.ShortPer100 = Int(pc, "short_le_4", 1); }
            // fact_keys（事实重复记账）
            if (lf.TryGetProperty("fact_keys", out var fk) && fk.ValueKind == JsonValueKind.Object)
                foreach (var p in fk.EnumerateObject())
                {
                    // Each fact_keys property becomes an array of trimmed strings. Properties that
                    // are not arrays, or that hold no strings, are left out.
                    var arr = StrArray(fk, p.Name);
                    if (arr.Length > 0) s.FactKeys[p.Name] = arr;
                }
            // A longform section whose segments list yields no named segment counts as absent.
            return s.Segments.Count > 0 ? s : null;   // 没有段就不认（调用方退回旧版）
        }

        // ── JSON 读取小工具 ───────────────────────────────────────────────────
        private static int Int(JsonElement o, string key, int def = 0)
        {
            try
            {
                // A missing key or a non-object target returns def, which is 0 unless the caller
                // passes another value.
                if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var v)) return def;
                // TryGetInt32 fails for fractions and out-of-range values, so 3.5 falls through
                // and returns def rather than 3.
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
                // Numeric strings are accepted too: "12" gives 12.
                if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var j)) return j;
            }
            catch { }
            return def;
        }
        private static int[] IntArray(JsonElement o, string key)
        {
            var list = new List<int>();
            try
            {
                if (o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array)
                    foreach (var e in a.EnumerateArray())
                    {
                        // Same per-item rules as Int, but failures are skipped rather than
                        // defaulted, so [1,"2","x",3.5] gives [1,2].
                        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var i)) list.Add(i);
                        else if (e.ValueKind == JsonValueKind.String && int.TryParse(e.GetString(), out var j)) list.Add(j);
                    }
            }
            catch { }
            return list.ToArray();
        }
        private static double[] NumArray(JsonElement o, string key)
        {
            var list = new List<double>();
            try
            {
                // Only JSON numbers are kept; unlike IntArray, numeric strings are ignored.
                if (o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array)
                    foreach (var e in a.EnumerateArray())
                        if (e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var d)) list.Add(d);
            }
            catch { }
            return list.ToArray();
        }
        private static string[] StrArray(JsonElement o, string key)
        {
            var list = new List<string>();
            try
            {
                // Strings are trimmed and blanks are dropped, and non-string items are ignored, so
                // [" a ", "", 5] gives ["a"].
                if (o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array)
                    foreach (var e in a.EnumerateArray())
                        if (e.ValueKind == JsonValueKind.String) { var s = (e.GetString() ?? "").Trim(); if (s.Length > 0) list.Add(s); }
            }
            catch { }
            return list.ToArray();
        }
        /// <summary>
        /// Same filtering as StrArray, returned as a new List so callers can enumerate or modify
        /// it.
        /// </summary>
        private static List<string> StrList(JsonElement o, string key) => StrArray(o, key).ToList();
        private static string Str(JsonElement o, string key)
        {
            // Non-string values, numbers included, give "". So {"version": 3} counts as having no
            // version, and Parse rejects it.
            try { if (o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String) return (v.GetString() ?? "").Trim(); }
            catch { }
            return "";
        }

        // ── 对外 API ──────────────────────────────────────────────────────────

        /// <summary>注进发播 system prompt 的规则段（Ready=false 时返回 ""）。</summary>
        public static string PromptAppend() { lock (_lk) return _prompt; }

        /// <summary>六段主线顺序（没拉到或不足两段就 null）。</summary>
        public static string[] Segments() { lock (_lk) return _segments; }

        // ──────────────────────────────────────────────────────────────────────
        // 长稿运营口径：组装「本段任务书」
        // ──────────────────────────────────────────────────────────────────────
        // 输入：_longform + 当前段号。
        // 输出：一段拼进 user prompt 的硬任务书文本；_longform==null 或段号越界 → 返回 ""
        // （调用方拿到空串直接退回旧版硬编码任务书，绝不因为云端字段缺失停播）。
        public static string SegmentTaskPrompt(int segIndex)
        {
            LongformSpec lf;
            // Only the reference is taken under the lock. Parse replaces _longform with a new
            // object rather than changing the stored one, so building the text outside the lock
            // reads one consistent spec.
            lock (_lk) { lf = _longform; }
            if (lf == null || lf.Segments.Count == 0) return "";
            // segIndex is zero-based. An out-of-range index gives "", the same answer as having no
            // longform at all.
            if (segIndex < 0 || segIndex >= lf.Segments.Count) return "";
            var seg = lf.Segments[segIndex];
            var sb = new StringBuilder();
            // Shown to the model as one-based, so index 0 prints "第 1 段".
            sb.Append("\n\n【本段任务书（NAS 下发 · 唯一口径）】第 ").Append(segIndex + 1).Append(" 段「")
              .Append(seg.Name).Append("」，情绪「").Append(seg.Emotion).Append("」：\n");
            // Only the first segment gets the rule against referring back to earlier speech.
            if (segIndex == 0)
                sb.Append("· ⛔ 这是全篇第一段：不许出现「前面 / 刚才 / 上面说过 / 接着上文 / 咱先搁这儿」这类回指 —— 前面没有人说过话，开场直接进正题。\n");
            // Only is joined even when empty, which leaves nothing between the colon and the full
            // stop.
            sb.Append("· 这一段只准讲：").Append(string.Join("；", seg.Only)).Append("。\n");
            if (seg.Forbid.Length > 0)
                sb.Append("· ⛔ 本段一个字都不许提：").Append(string.Join("、", seg.Forbid)).Append("（讲了就算越界，这段不合格）。\n");
            // A negative transition_max_per_script in the framework is the only way to omit this
            // line. The default of 1 prints "最多 1 次".
            if (lf.TransitionMaxPerScript >= 0)
                sb.Append("· 段首承接：先说一句承接上文的内容，再进正题；⛔ 全篇「接着往下说」这类过渡最多 ")
                  .Append(lf.TransitionMaxPerScript).Append(" 次。\n");
            if (lf.CallNameMain.Length > 0)
                sb.Append("· 称呼：主称呼固定「").Append(lf.CallNameMain)
                  .Append("」，本段最多再换 ").Append(lf.CallNameMaxKindsPerSeg).Append(" 种，不许一段里乱换。\n");
            // Lists at most four self-answer words. A value of 0 or below for
            // self_answer_per_questions drops the line.
            if (lf.SelfAnswerPerQuestions > 0)
                sb.Append("· 反问要自答：每 ").Append(lf.SelfAnswerPerQuestions)
                  .Append(" 个反问至少接一句自答（").Append(string.Join(" / ", lf.SelfAnswerWords.Take(4))).Append("）。\n");
            // Looks the segment name up in PriceMentions; names not listed take
            // PriceMentionsOther, which defaults to 1. Zero or below produces the no-price line,
            // and a positive limit produces the count line plus the rule on repeating one number.
            int maxPrice = lf.MaxPriceIn(seg.Name);
            if (maxPrice <= 0)
                sb.Append("· ⛔ 本段一个字都不许报价（价格只在「价格锚点」那一段讲）；实在要提，只说「价格待会儿给你算清楚」。\n");
            else
            {
                sb.Append("· 本段最多报 ").Append(maxPrice).Append(" 次价（同一个数字反复念也算一次）。\n");
                sb.Append("· ⛔ 同一个价格数字全段最多念两遍：算完单买、算完团购、说说差多少就够了，不许拿同一个数在那儿来回算（真人也不会把「九块」念三十遍）。\n");
            }
            // Names at most five banned identities. FakeIdentityFix is appended after them even
            // when it is empty.
            if (lf.FakeIdentityBan.Count > 0)
                sb.Append("· ⛔ 不许假采购身份（").Append(string.Join("、", lf.FakeIdentityBan.Take(5))).Append("）；").Append(lf.FakeIdentityFix).Append("。\n");
            // Quotes at most five of the banned opening words.
            if (lf.OpeningBan.Count > 0)
                sb.Append("· ⛔ 段首不许用叹气词（").Append(string.Join("、", lf.OpeningBan.Take(5))).Append("）。\n");
            return sb.ToString();
        }

        /// <summary>长稿运营口径的可观测快照（调试/自检用，不影响生成逻辑）。</summary>
        public static object LongformSnapshot()
        {
            LongformSpec lf;
            lock (_lk) { lf = _longform; }
            // Returns null when there is no longform; otherwise an anonymous object with found set
            // to true and the main limits.
            if (lf == null) return null;
            return new
            {
                found = true, target = lf.TargetTotalChars, tolerance = lf.TotalTolerance,
                transition_max = lf.TransitionMaxPerScript, call_name_main = lf.CallNameMain,
                call_name_max_kinds = lf.CallNameMaxKindsPerSeg, self_answer_per = lf.SelfAnswerPerQuestions,
                fact_repeat_max_segments = lf.FactRepeatMaxSegments,
                segments = lf.Segments.Select(x => new { name = x.Name, emotion = x.Emotion, ratio = x.Ratio, only = x.Only, forbid = x.Forbid }).ToArray(),
            };
        }

        // 禁词「第一」的豁免：句子里出现这四个合法业务词时不算命中；其余禁词照旧命中即丢弃。
        private static readonly HashSet<string> _exempt = new HashSet<string>(StringComparer.Ordinal)
        { "第一时间", "第一次", "第一口", "第一茬" };

        /// <summary>命中禁词。返回「组名 · 词」，没命中返回 null。</summary>
        public static string Hit(string line)
        {
            // Null becomes "". Lines under two characters never hit, matching the two-character
            // minimum on words.
            var t = line ?? ""; if (t.Length < 2) return null;
            // The list is copied under the lock so that a concurrent Parse refilling _groups
            // cannot disturb the loop.
            List<Group> groups; lock (_lk) groups = _groups.ToList();
            if (groups.Count == 0) return null;
            foreach (var g in groups)
                foreach (var w in g.Words)
                {
                    // Ordinal substring match: characters are compared by code unit, with no case
                    // folding or normalization.
                    if (w.Length < 2 || !t.Contains(w, StringComparison.Ordinal)) continue;
                    bool exempt = false;
                    // The exemption applies only to the word "第一" and is decided for the whole
                    // line. If any of the four phrases appears anywhere in the line, "第一" is not
                    // reported, even when it also occurs elsewhere. Other words are still checked.
                    foreach (var ok in _exempt) if (w == "第一" && t.Contains(ok, StringComparison.Ordinal)) { exempt = true; break; }
                    if (exempt) continue;
                    // The first hit wins, in group order and then word order as they came from the
                    // JSON. The result is the group name and the word joined by " · ".
                    return g.Name + " · " + w;
                }
            return null;
        }

        /// <summary>从一句话里摘掉禁词（不想整句丢掉时用）。</summary>
        public static string StripHits(string line)
        {
            // Null becomes "". Unlike Hit, short lines are processed too.
            string t = line ?? "";
            List<Group> groups; lock (_lk) groups = _groups.ToList();
            if (groups.Count == 0) return t;
            foreach (var g in groups)
                foreach (var w in g.Words)
                {
                    if (w.Length < 2 || !t.Contains(w, StringComparison.Ordinal)) continue;
                    // Every occurrence of each word is removed, with no exemption. When "第一" is
                    // banned, "第一次" becomes "次". Removals run in sequence, so text joined together
                    // by an earlier removal is checked against later words.
                    t = t.Replace(w, "", StringComparison.Ordinal);
                }
            return t;
        }

        /// <summary>自检页用：当前框架状态。</summary>
        public static object Status()
        {
            // The whole object is built under the lock, so its counts describe one snapshot.
            lock (_lk)
            {
                return new
                {
                    ready = _prompt.Length > 0, url = Url, version = Version, updated = Updated,
                    source = Source, injected = _prompt.Length > 0, groups = _groups.Count,
                    words = _groups.Sum(g => g.Words.Length),
                    segments = _segments ?? Array.Empty<string>(),
                    beats = _arc?.Beats.Count ?? 0, audienceRules = _arc?.ByAudience.Count ?? 0,
                    variants = _variants?.Types.Count ?? 0, visualTags = _visualMap?.Tags.Count ?? 0,
                    note = LastNote,
                    fetchedAt = FetchedAt == DateTime.MinValue ? "" : FetchedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                };
            }
        }

        // ── 结构化结果 ────────────────────────────────────────────────────────
        private sealed class Group { public string Id = "", Name = "", Basis = ""; public string[] Words = Array.Empty<string>(); }

        /// <summary>一拍 = 一个时间动作 + 一句口播。</summary>
        public sealed class BeatDef
        {
            /// <summary>
            /// Id is always positive, because ParseScriptArc skips other values. BuildPrompt orders
            /// beats by it, and Sec is read as whole seconds.
            /// </summary>
            public int Id, Sec;
            public string Name = "", Must = "", Say = "";
        }

        /// <summary>受众策略（按在线人数分档）。</summary>
        public sealed class AudiencePlan
        {
            /// <summary>
            /// Viewer-count bounds of one tier. Max stays int.MaxValue when the JSON omits it.
            /// </summary>
            public int Min, Max = int.MaxValue, RoundSec;
            public string Mode = "", Note = "";
            public int[] Plan = Array.Empty<int>();    // 节拍序号
        }

        /// <summary>节拍指挥项。</summary>
        public sealed class ConductorDef
        {
            /// <summary>
            /// All fields are kept as raw strings; Interval and Beat are not parsed into numbers.
            /// </summary>
            public string Id = "", Name = "", Beat = "", Interval = "", Owner = "";
        }

        /// <summary>提示信号规则：时隙、每拍信号、失败处理、每轮只用一次的项、弹幕限额。</summary>
        public sealed class CueSpec
        {
            /// <summary>
            /// Timing is keyed by property name and holds only the numeric items of each array.
            /// </summary>
            public readonly Dictionary<string, double[]> Timing = new(StringComparer.Ordinal);
            /// <summary>
            /// PerBeat is keyed by beat number; a later entry for the same beat replaces an earlier
            /// one.
            /// </summary>
            public readonly Dictionary<int, string[]> PerBeat = new();
            public readonly Dictionary<string, string> OnFail = new(StringComparer.Ordinal);
            public readonly HashSet<string> OncePerRound = new(StringComparer.Ordinal);
            /// <summary>
            /// Both limits are 0 when the framework does not set them.
            /// </summary>
            public int DanmuMaxPerMin, DanmuMaxLen;
        }

        /// <summary>短词·句型·组合 变化规则。</summary>
        public sealed class VariationSpec
        {
            public string Word = "", Sentence = "", Piece = "";
        }

        /// <summary>长稿 6 段任务书中的一段：只准讲啥 / 禁讲啥 / 主情绪。</summary>
        public sealed class LongformSeg
        {
            public double Ratio;                         // 占全篇目标字数的比例
            public string Name = "", Emotion = "";
            public string[] Only = Array.Empty<string>();
            public string[] Forbid = Array.Empty<string>();
        }

        /// <summary>
        /// 长稿运营口径（对齐 live_framework.json#longform）。
        /// 没有这个节 = _longform==null = 调用方退回旧版硬编码任务书，不停播。
        /// </summary>
        public sealed class LongformSpec
        {
            /// <summary>
            /// The initializers match the fallbacks in ParseLongform, so a missing field and an
            /// unset field end up with the same value.
            /// </summary>
            public int TargetTotalChars = 5000;
            /// <summary>
            /// A fraction: 0.1 means ±10%. BuildPrompt prints it after multiplying by 100 and
            /// truncating.
            /// </summary>
            public double TotalTolerance = 0.1;
            public int CharsPerMin = 254;
            public readonly List<LongformSeg> Segments = new();
            public readonly List<string> TransitionPool = new();
            public int TransitionMaxPerScript = 1;
            public string CallNameMain = "";
            public int CallNameMaxKindsPerSeg = 2;
            public int SelfAnswerPerQuestions = 3;
            public readonly List<string> SelfAnswerWords = new();
            /// <summary>
            /// Keyed by exact segment name with ordinal comparison. MaxPriceIn falls back to
            /// PriceMentionsOther for any other name, including null.
            /// </summary>
            public readonly Dictionary<string, int> PriceMentions = new(StringComparer.Ordinal);
            public int PriceMentionsOther = 1;   // 没单独列出的段的报价上限（框架里的「其他段」）
            public int FactRepeatMaxSegments = 2;
            public int LongPer100 = 1;
            public int ShortPer100 = 1;
            public int SegOpenKeywordWindow = 20;
            public readonly List<string> NoiseBlacklist = new();
            public readonly List<string> FakeIdentityBan = new();
            public string FakeIdentityFix = "";
            public readonly List<string> OpeningBan = new();
            public string OpeningFix = "";
            public readonly Dictionary<string, string[]> FactKeys = new(StringComparer.Ordinal);
            public string Note = "";

            /// <summary>该段报价上限（0 = 禁报价）。框架没列的段名退「其他段」的值。</summary>
            public int MaxPriceIn(string segName)
                => PriceMentions.TryGetValue(segName ?? "", out var n) ? n : PriceMentionsOther;
        }

        /// <summary>
        /// Returned even when script_arc is absent, so it is never null after a successful Parse.
        /// </summary>
        public sealed class ScriptArc            // 脚本层
        {
            public int OneRoundSec, UnitSec;
            public readonly List<BeatDef> Beats = new();
            public readonly List<string> HardRules = new(), SoftRules = new();
            public string RoutingNote = "";
            public readonly List<AudiencePlan> ByAudience = new();
            public readonly List<ConductorDef> Conductors = new();
            public readonly List<string> Priority = new();
            /// <summary>
            /// Cues and Variation are created up front, so ParseScriptArc fills them without null
            /// checks.
            /// </summary>
            public CueSpec Cues = new();
            public VariationSpec Variation = new();
            public string Note = "";
        }

        /// <summary>一条视觉词（tag=画面分类名·clip=素材·when=触发条件）。</summary>
        public sealed class VisualTag
        {
            public string Tag = "", Clip = "";
            public string[] When = Array.Empty<string>();
        }

        /// <summary>
        /// Built from one by_category entry: match keys, named tag groups and a default tag.
        /// </summary>
        public sealed class CategoryVisual       // 分类组：default/detail/compare/price
        {
            public string Name = "";
            public string[] Match = Array.Empty<string>();
            public readonly Dictionary<string, List<VisualTag>> Groups = new(StringComparer.Ordinal); // default/detail/compare/price
            public string DefaultTag = "";
            /// <summary>分类匹配 = 字符串包含（分类名包含任意一条匹配键就算归这一组），不是相等。</summary>
            public bool Matches(string category)
            {
                // A blank category never matches. Any non-empty match key contained in the
                // category counts, so the key "烧菜" matches "烧菜伴侣".
                if (string.IsNullOrWhiteSpace(category)) return false;
                foreach (var m in Match)
                    if (m.Length > 0 && category.Contains(m, StringComparison.Ordinal)) return true;
                return false;
            }
        }

        /// <summary>口播视觉表（对齐 visual_map）· 硬约束：每个 tag 必须真实存在</summary>
        public sealed class VisualMap
        {
            public string Note = "";
            /// <summary>
            /// Same defaults as ParseVisualMap applies when keys are missing.
            /// </summary>
            public int LeadMs = 300, HoldAfterSentenceMs = 500, GapMaxMs = 200, DedupeWindowMin = 30;
            public string Fallback = "subject";
            public readonly List<VisualTag> Generic = new();
            public readonly Dictionary<string, CategoryVisual> ByCategory = new(StringComparer.Ordinal);
            public readonly HashSet<string> Tags = new(StringComparer.Ordinal);  // 全库合法 tag（审规则用）
            /// <summary>
            /// The input is trimmed before an ordinal, case-sensitive lookup; blank input is never
            /// known.
            /// </summary>
            public bool IsKnownTag(string tag)
                => !string.IsNullOrWhiteSpace(tag) && Tags.Contains(tag.Trim());

            /// <summary>取某分类的默认画面词。分类是全路径（如 精选合辑 > 烧菜伴侣 > 袖箭式），
            /// 先按最后一段、再按全路径匹配 by_category；命中且有 default → 用它；
            /// 否则走 Fallback（空时为 subject）。</summary>
            public string DefaultFor(string category)
            {
                // Traced: "精选合辑 > 烧菜伴侣 > 袖箭式" gives the key "袖箭式". Each category is tested on that
                // key first and then on the whole path, in the dictionary's enumeration order.
                var raw = (category ?? "").Trim();
                var key = LastPart(raw);
                foreach (var kv in ByCategory)
                    if (kv.Value.Matches(key) || kv.Value.Matches(raw))
                    {
                        // A matching category with an empty default stops the search: later
                        // categories are not tried, and the result comes from Fallback.
                        if (string.IsNullOrWhiteSpace(kv.Value.DefaultTag)) break;
                        return kv.Value.DefaultTag.Trim();
                    }
                // Fallback is trimmed; a blank value gives "subject".
                return string.IsNullOrWhiteSpace(Fallback) ? "subject" : Fallback.Trim();
            }

            private static string LastPart(string s)
            {
                if (s.Length == 0) return "";
                // The last of any of these separators decides the cut, so hyphens split too: "A-B"
                // gives "B".
                int cut = s.LastIndexOfAny(new[] { '·', '>', '/', '|', '-' });
                // A separator at the very end, as in "A >", returns the whole string unchanged.
                // Otherwise the tail is trimmed, so "x > 袖箭式" gives "袖箭式".
                return cut < 0 || cut + 1 >= s.Length ? s : s.Substring(cut + 1).Trim();
            }
        }

        /// <summary>一拍一拍的微动作剧本：步骤、时隙和跟拍规则。</summary>
        public sealed class MicroLoopSpec
        {
            public string Note = "";
            public readonly List<MicroLoopStep> Steps = new();
            /// <summary>
            /// Holds only the numeric items of each non-empty timing array, keyed by property name.
            /// </summary>
            public readonly Dictionary<string, double[]> Timing = new(StringComparer.Ordinal);
            public string Rule = "";
        }

        public sealed class MicroLoopStep
        {
            /// <summary>
            /// Not validated: it is 0 when the step has no usable id.
            /// </summary>
            public int Id;
            public string Name = "", Action = "", Sec = "";
        }

        /// <summary>缓存分工口径：手机端 / 工作台 / 计算端 / 命名规则 / 预生成。</summary>
        public sealed class CacheSpec
        {
            public string Note = "";
            public string Phone = "";
            public string Workbench = "";
            public string Compute = "";
            public string NameRule = "";
            public string Pregen = "";
        }

        /// <summary>变量工厂矩阵：每拍条数、每条槽位、有效组合数、表达类型、
        /// 轮换方式（默认 shuffle_bag 打散式取用）与去重轮数。</summary>
        public sealed class VariantMatrix
        {
            public string Note = "";
            /// <summary>
            /// Class defaults, kept by ParseVariants whenever the JSON omits a field or gives a
            /// non-integer.
            /// </summary>
            public int PerBeat = 15, SlotsPerItem = 3, EffectivePerBeat = 45;
            public readonly List<string> Types = new();
            /// <summary>
            /// Any non-empty rotation string from the JSON replaces this default as written.
            /// </summary>
            public string Rotation = "shuffle_bag";
            public string RotationRule = "";
            public int DedupeRounds = 15;
            public string CrossRound = "";
            public string SlotRule = "";
        }
    }
}
