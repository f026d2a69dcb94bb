/*
 * Builds spoken rounds for live streams. The audience count picks a beat plan from the framework
 * arc, and the scripts table is loaded into a per-beat pool that is cached by product and a change
 * stamp. BuildRound then draws one line, or one ordered group, per beat while keeping cross-round
 * dedupe ledgers under _lk. Each segment gets a visual, a duration and cues, and the round gets
 * tail actions anchored to its segments. Per channel, a Slot keeps a round on air until its
 * estimated play time runs out, while audio is produced through ConductorAudio and a background
 * prefetch readies the next round so a switch can be instant.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DallaTec.Data
{
    /// <summary>
    /// 节拍器：按人数分档取节拍序，把话术池排成"一轮 = 一个节拍序列"，每段带播报时长 / 视觉建议 / 音视频动作。
    /// 话术来自 scripts 表（tags 里的 beat=1..10），同拍跨轮去重，下一轮开场避开上一段。
    /// 每个通道保留在播的一轮，并在后台预取下一轮、预生成音频。
    /// </summary>
    public static class ConductorService
    {
        /// <summary>
        /// Guards the bags, the recent-use ledger, the previous-text maps, the group state, the
        /// round counters, _rng and all slot dictionaries. Random is not thread-safe, so every
        /// shuffle runs while this lock is held.
        /// </summary>
        private static readonly object _lk = new object();
        // key = 拍 id(1..10)
        private static readonly Dictionary<int, Bag> _bags = new();
        /// <summary>
        /// Per beat, a list of Use records (id, filled text, round number). Draw and DrawGroup read
        /// it to skip lines used within the recency window. Commit appends to it and prunes it, and
        /// ApplyLastIds seeds it.
        /// </summary>
        private static readonly Dictionary<int, List<Use>> _recent = new();
        // 该拍上一段用过的话术（跨轮边界防撞）
        private static readonly Dictionary<int, string> _prevId = new();
        private static readonly Dictionary<int, string> _prevText = new();
        /// <summary>
        /// Shared by Draw, Refill and DrawGroup. It is only touched inside _lk, because concurrent
        /// calls on one Random instance can corrupt its state.
        /// </summary>
        private static readonly Random _rng = new();
        /// <summary>
        /// Count of committed rounds. The recency windows are measured against it: a Use recorded
        /// in round r blocks reuse while r &gt; _roundNo - window. Commit increments it before
        /// stamping new uses, so the first committed round is 1.
        /// </summary>
        private static int _roundNo;
        private static int _seq;

        /// <summary>
        /// Set on each pool load to the number of beat-tagged rows dropped because their category
        /// is disabled. PoolError reads it to explain an empty pool.
        /// </summary>
        private static int _poolSkippedDisabled;
        private static int _poolSkippedGuard;

        // 整组话术池：组名 → 组内话术；拍 → 组名列表
        private static readonly Dictionary<string, List<PoolItem>> _groupBag =
            new Dictionary<string, List<PoolItem>>(StringComparer.Ordinal);
        /// <summary>
        /// Beat → distinct group names seen on that beat, in first-seen order. DrawGroup shuffles a
        /// copy each time, so this order does not bias picks.
        /// </summary>
        private static readonly Dictionary<int, List<string>> _groupOrder = new();
        /// <summary>
        /// Group name → round number recorded when the group was last picked, which is _roundNo + 1
        /// at pick time. DrawGroup skips a group while that value is still inside the recency
        /// window.
        /// </summary>
        private static readonly Dictionary<string, int> _groupLastRound =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Group name → how many times the group was picked since the last ResetState. DrawGroup
        /// compares it with GroupFairCap so a few groups cannot take every slot.
        /// </summary>
        private static readonly Dictionary<string, int> _groupPlays =
            new Dictionary<string, int>(StringComparer.Ordinal);

        // 话术池缓存：按 stamp + 商品失效，避免每次出轮全表扫 scripts
        private static readonly object _poolLk = new();
        private static Dictionary<int, List<PoolItem>> _poolCache;
        /// <summary>
        /// The "\0" sentinel differs from any product string or stamp a load can record, so the
        /// first LoadPoolFromDb after startup or InvalidatePool always reads the table.
        /// </summary>
        private static string _poolStamp = "\0";
        private static string _poolProduct = "\0";
        private static DateTime _poolAt = DateTime.MinValue;

        /// <summary>
        /// One usable script row after tag parsing. Its Id is "s" + beat + "_" + row id, for
        /// example "s9_42", so the same row on another beat would have a different id.
        /// </summary>
        public sealed class PoolItem
        {
            public string Id { get; set; } = "";
            public int Beat { get; set; }
            public string Text { get; set; } = "";
            public string Visual { get; set; } = "";      // 视觉建议（tags 里的 visual / tag）
            public string Audio { get; set; } = "";       // 缓存音频路径（可空，只读 scripts 表）
            public int DurMs { get; set; }              // 音频时长（ms），无时长按字数估算
            public string VariantType { get; set; } = "";  // 话术变体类型（generational/weight_focus/safety/...）
            public bool Price { get; set; }             // 仅拍 7 / 10 可带价格
            public bool PriceExplicit { get; set; }     // 标签/文本显式声明过价格，不按拍位推断
            public string Category { get; set; } = "";     // 话术分类名（无标签时的视觉兜底）
            public string Group { get; set; } = "";        // 整轮组名（group=<名称>，没有=空）
            public int Seq { get; set; }                   // 组内顺序（seq=第几条）
            public string Section { get; set; } = "";     // 同组分段
            public string Role { get; set; } = "";          // 脚本主副：host / cohost
            public List<SegmentCue> Cues { get; set; } = new();
        }

        private static readonly object _cohostLk = new();
        /// <summary>
        /// Cached parse of the cohost_beats setting, refreshed at most every 30 seconds by
        /// CohostBeats and guarded by _cohostLk.
        /// </summary>
        private static HashSet<int> _cohostBeats;
        private static DateTime _cohostAt = DateTime.MinValue;
        /// <summary>
        /// Three-option word tables for the call, degree and close placeholders. FillSlots indexes
        /// them with the digits of a base-3 combo, giving 3 × 3 × 3 = 27 fillings, which matches
        /// the range ComboOf produces.
        /// </summary>
        private static readonly string[] SlotCall = { "大家", "哥姐们", "朋友们" };
        private static readonly string[] SlotDegree = { "挺", "很", "特别" };
        private static readonly string[] SlotClose = { "就这么定", "你自己算算", "别等下一批" };

        /// <summary>开播前（或运营改了产品 / 话术）调一次：清掉拍子袋 / 近期记录 / 上一段，下一轮从第一段重排。</summary>
        public static void ResetState()
        {
            // Does not touch _groupBag, _groupOrder, the pool cache or the channel slots. Those
            // are rebuilt by PrepareGroups and LoadPoolFromDb, and slots go stale on their own
            // when the product or mode changes.
            lock (_lk)
            {
                _bags.Clear();
                _recent.Clear();
                _prevId.Clear();
                _prevText.Clear();
                _groupLastRound.Clear();
                _groupPlays.Clear();
                _roundNo = 0;
                _seq = 0;
            }
        }

        /// <summary>话术池（DB）修订后丢弃内存缓存，下一次 LoadPoolFromDb 重读。</summary>
        public static void InvalidatePool()
        {
            // Takes _poolLk, the same lock LoadPoolFromDb holds while reading, so a reload in
            // progress finishes before the cache is cleared.
            lock (_poolLk)
            {
                _poolCache = null;
                _poolAt = DateTime.MinValue;
                // 失效时把戳一并复位，下一次加载必当成全新的一批话术
                _poolStamp = "\0";
                _poolProduct = "\0";
            }
        }

        // ── 节拍序选择 ───────────────────────────

        public static Plan PlanFor(int audience, FrameworkService.ScriptArc arc = null)
        {
            // Audience bands are scanned in arc order and the first band whose inclusive Min..Max
            // contains the count wins, so overlapping bands resolve to the earlier one. With no
            // arc, or no match, the plan falls back to beats 1..10 and RoundSec becomes the arc's
            // OneRoundSec, or 190 when that is not positive.
            arc ??= FrameworkService.Arc;
            if (arc != null)
            {
                foreach (var b in arc.ByAudience)
                    if (audience >= b.Min && audience <= b.Max)
                        return new Plan { Audience = audience, Mode = b.Mode, Beats = b.Plan, RoundSec = b.RoundSec };
            }
            // 兜底：没有命中分档就退到"标准"全程（拍 1..10）
            return new Plan { Audience = audience, Mode = "标准", Beats = Enumerable.Range(1, 10).ToArray(),
                              RoundSec = arc != null && arc.OneRoundSec > 0 ? arc.OneRoundSec : 190 };
        }

        /// <summary>
        /// Returns an error message or null. Three rules are checked in order: beats 6, 7 and 8
        /// must appear; the first occurrences must never step down, except for a step from 3 to 2;
        /// and only beats 3, 6, 7 and 8 may repeat.
        /// </summary>
        public static string ValidatePlan(Plan plan)
        {
            var seq = plan.Beats ?? Array.Empty<int>();
            if (seq.Length == 0) return "拍序为空";
            // 拍 6/7/8 整组不许跳
            foreach (var must in new[] { 6, 7, 8 })
                if (!seq.Contains(must)) return "6/7/8 不许跳：缺第 " + must + " 拍";
            // 去重后的拍序须单调不减（3 → 2 例外）
            var seen = new HashSet<int>();
            var uniq = new List<int>();
            // Keeps the first occurrence of each beat. For example, [1,3,2,4,5,6,7,8] gives uniq
            // [1,3,2,...], and its 3 → 2 step is allowed. [1,2,3,2,...] passes the monotone check
            // because the second 2 is dropped, but the repeat check below then rejects beat 2.
            foreach (var b in seq) if (seen.Add(b)) uniq.Add(b);
            for (var i = 1; i < uniq.Count; i++)
                if (uniq[i] < uniq[i - 1])
                {
                    if (!(uniq[i - 1] == 3 && uniq[i] == 2))
                        return "拍序违反单调不减：" + uniq[i - 1] + " → " + uniq[i];
                }
            // 非 3/6/7/8 的拍位一轮内不许重复
            foreach (var g in seq.GroupBy(x => x))
                if (g.Count() > 1 && g.Key is not (3 or 6 or 7 or 8))
                    return "拍 " + g.Key + " 一轮内重复 " + g.Count() + " 次";
            return null; // ok
        }

        /// <summary>
        /// Without a configured visual whitelist, the segment's own visual is used, or "subject"
        /// when it has none. With a whitelist, the own visual is used only if it is a known tag;
        /// otherwise the category default from FrameworkService.Visuals is used, preferring the
        /// explicit category argument.
        /// </summary>
        public static string VisualFor(PoolItem item, string category = null)
        {
            var raw = (item.Visual ?? "").Trim();   // 段自带 visual 最优先
            var v = FrameworkService.Visuals;
            if (v == null || v.Tags.Count == 0)
                return raw.Length > 0 ? raw : "subject";
            // 段自带的 visual 优先（白名单内才用）
            if (v.IsKnownTag(raw)) return raw;
            // 未知/未配置：按分类兜底
            return v.DefaultFor(category ?? item.Category);
        }

        // ── 排一轮 ───────────────────────────────

        public static RoundResult BuildRound(int audience,
            IReadOnlyDictionary<int, List<PoolItem>> pool,
            IEnumerable<string> lastIds = null, bool commit = true, string channel = "")
        {
            // The whole build runs under _lk because it reads and mutates the bags, the ledgers,
            // the group counters and _aud. Only a successful commit changes the cross-round state;
            // Fail returns before any of it is touched.
            lock (_lk)
            {
                var arc = FrameworkService.Arc;
                if (arc == null) return Fail("框架还没就位：先等云端框架 / 本地 config 加载完成");
                if (pool == null || pool.Count == 0)
                    return Fail("话术池为空：每个拍位至少 15 条（scripts.tags 打 beat=1..10）");
                // Stored for the two-argument FillSlots, which substitutes {n} and {人数}. Each
                // build overwrites it, so placeholder fills made outside BuildRound see the
                // audience of the last round built.
                _aud = audience;   // 本轮人数（文案 {n} 占位用）

                var plan = PlanFor(audience, arc);
                if (plan.Beats.Length == 0) return Fail("人数分档没有命中任何拍序");
                var bad = ValidatePlan(plan);
                if (bad != null) return Fail(bad);

                // Bags must exist before ApplyLastIds and Draw run. ApplyLastIds only writes the
                // recency ledger and previous-text maps, which Draw then checks on every
                // candidate.
                PrepareBags(plan, pool);
                ApplyLastIds(lastIds, pool);

                var rd = new RoundResult
                {
                    RoundId = "r_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + (_seq + 1),
                    Seq = _seq + 1, Audience = audience, Mode = plan.Mode, RoundSec = plan.RoundSec,
                };
                var usedRound = new HashSet<string>(StringComparer.Ordinal); // 本轮内也不重复
                var beatLastText = new Dictionary<int, string>();
                var beatLastId = new Dictionary<int, string>();
                var priceUsed = 0;

                // Skips a line whose filled text is already in the round, even under another id.
                // It counts a price mention only when a price line lands on beat 7 or 10, and it
                // computes the duration once so the cue timings and DurMs agree.
                void AddSegment(PoolItem item, string text, int k, bool allowPrice)
                {
                    if (rd.Segments.Any(x => string.Equals(x.Text, text, StringComparison.Ordinal)))
                        return; // 同一话术本轮不上屏两次
                    usedRound.Add(item.Id);
                    if (item.Price && (k == 7 || k == 10)) priceUsed++;
                    var vis = VisualFor(item);
                    int dur = item.DurMs > 0 ? item.DurMs : EstimateMs(text);
                    var seg = new SegmentOut
                    {
                        Id = item.Id,
                        Beat = k,
                        VariantId = item.Id,
                        VariantType = item.VariantType.Length > 0 ? item.VariantType : "未标注",
                        Text = text,
                        Visual = vis,
                        Role = string.IsNullOrWhiteSpace(item.Role) ? "host" : item.Role,
                        Audio = item.Audio,
                        DurMs = dur,
                        Group = item.Group,
                        Seq = item.Seq,
                        Cues = BuildCues(item, k, vis, dur, arc),
                    };
                    rd.Segments.Add(seg); rd.SegmentIds.Add(seg.Id);
                    beatLastText[k] = text; beatLastId[k] = item.Id;
                }

                // 节拍 = 顺序（一拍一拍说）。开了整组池时按组出段，否则单句抽取。
                var groupOn = ScriptGroupOn();
                var beats = plan.Beats;
                for (var i = 0; i < beats.Length; i++)
                {
                    var beat = beats[i];
                    // Price budget per round: beat 7 allows a price line only before any has been
                    // used, and beat 10 allows one while fewer than two have been used. For
                    // example, with plan [...,7,7,...,10], a price line on the first 7 makes
                    // priceUsed 1; the second 7 then gets no price, and 10 can still take one.
                    var allowPrice = beat == 10 ? priceUsed < 2 : (beat == 7 && priceUsed < 1); // ≤2 次价格提及
                    if (groupOn)
                    {
                        // The number of times this beat occurs in the plan. It scales the group
                        // fair cap, so a beat that fills two slots per round lets each group
                        // appear about twice as often.
                        int slotsInRound = beats.Count(b => b == beat);
                        var items = DrawGroup(beat, allowPrice, usedRound, channel, slotsInRound);
                        if (items != null && items.Count > 0)
                        {
                            foreach (var item in items)
                            {
                                // A line from the picked group that is already in the round is
                                // replaced by a single draw from the beat's bag. This keeps the
                                // slot filled without repeating an id.
                                if (usedRound.Contains(item.Id))
                                {
                                    var solo = Draw(beat, allowPrice, usedRound);
                                    if (solo != null) AddSegment(solo.Item, solo.Text, beat, allowPrice);
                                    continue;
                                }
                                // 价格句只在拍 7 / 10 且本轮还有额度时投放
                                if (item.Price && beat != 7 && beat != 10) continue;
                                if (item.Price && !allowPrice) continue;
                                AddSegment(item, FillSlots(item.Text, ComboOf(item.Id)), beat, allowPrice);
                                if (item.Price) allowPrice = false; // 用掉即止
                            }
                            // Once a group supplied items, the beat is finished. The single-line
                            // draw below runs only when group mode is off or DrawGroup found no
                            // usable group.
                            continue;
                        }
                    }
                    // Draw can return null when the beat has no bag, for example when the pool has
                    // no items for that beat. In that case the beat contributes no segment and the
                    // round is shorter.
                    var drawn = Draw(beat, allowPrice, usedRound);
                    if (drawn != null) AddSegment(drawn.Item, drawn.Text, beat, allowPrice);
                }

                rd.PriceMentions = priceUsed;

                if (priceUsed > 2)
                    rd.Msg = "价格超出 2 次：拍 7 池里缺少 price=0 的版本（只换说法不换事实）";

                BuildActions(rd, arc);

                // Without commit the round leaves no trace in the ledgers and does not advance
                // _seq. With commit, the chosen texts become the previous texts per beat, and the
                // round is handed to PlayLedger under the given channel.
                if (commit)
                {
                    Commit(rd, beatLastText, beatLastId);
                    _seq++;
                    PlayLedger.RecordRound(rd, channel, "conductor");
                }
                return rd;
            }
        }

        /// <summary>
        /// 一次排 n 轮（用真实节拍逻辑），返回每轮的段序列，供看板检查话术分布。
        /// </summary>
        public static object DrawDryRun(int n, int audience, string channel)
        {
            // n outside 1..200 becomes 20. Each dry-run round is built with commit: true on the
            // real ledgers, so it advances _roundNo, the group counters and the previous texts,
            // and is recorded in PlayLedger under the channel, or "dryrun" when none is given.
            if (n <= 0 || n > 200) n = 20;
            var ch = string.IsNullOrWhiteSpace(channel) ? "dryrun" : channel;
            try
            {
                if (!FrameworkService.EnsureLoaded() || FrameworkService.Arc == null)
                    return new { ok = false, msg = "框架还没就位：先等云端框架 / 本地 config 加载完成" };
                var product = CurrentProduct(ch);
                var pool = LoadPoolFromDb(false, ch);
                PrepareGroups(pool);
                var err = PoolError(pool, audience);
                if (err != null) return new { ok = false, msg = err, partial = 0 };
                var rounds = new List<object>();
                for (var i = 0; i < n; i++)
                {
                    // Stops at the first failed round and returns the rounds built so far, with
                    // partial set to the failing index.
                    var rd = BuildRound(audience, pool, null, commit: true, channel: ch);
                    if (!rd.Ok)
                        return new { ok = false, msg = rd.Msg, partial = i, rounds };
                    rounds.Add(new
                    {
                        round_id = rd.RoundId,
                        mode = rd.Mode,
                        audience = rd.Audience,
                        group_on = ScriptGroupOn(),
                        segments = rd.Segments.Select(x => new { variant_id = x.VariantId, beat = x.Beat, group = x.Group, seq = x.Seq, text = x.Text }).ToList(),
                    });
                }
                return new { ok = true, rounds = rounds.Count, product, group_on = ScriptGroupOn(), data = rounds };
            }
            catch (Exception e)
            {
                return new { ok = false, msg = e.Message };
            }
        }

        /// <summary>
        /// 工作台出下一轮（节拍器默认引擎）—— 不用 ResetState：复用跨轮账本。
        /// </summary>
        public static RoundResult BuildForWorkbench(int audience, IEnumerable<string> lastIds = null, string channel = "")
        {
            // Ensures the framework is loaded, loads the cached pool, rebuilds the group index
            // from it and checks pool sufficiency before building. Exceptions become Fail results
            // instead of propagating to callers.
            try
            {
                if (!FrameworkService.EnsureLoaded() || FrameworkService.Arc == null)
                    return Fail("框架还没就位：先等云端框架 / 本地 config 加载完成");
                var product = CurrentProduct(channel);
                // When some scripts carry product= or sku= tags, an empty live product would let
                // every untagged line through. Building is refused until a product is set.
                if (product.Length == 0 && HasProductTags())
                    return Fail("未设置在播商品（settings.live_product 或 live_product.<channel>）：为避免串品，先设置商品再出轮");
                var pool = LoadPoolFromDb(false, channel);
                PrepareGroups(pool);
                var err = PoolError(pool, audience);
                if (err != null) return Fail(err);

                return BuildRound(audience, pool, lastIds, true, channel);
            }
            catch (Exception e)
            {
                return Fail(e.Message);
            }
        }

        /// <summary>通道槽位键：同一通道「现播」一轮稳定，可重复领取；空通道记作「-」。</summary>
        private static string SlotKey(string channel)
        {
            // Only trims and lowercases, so "C1" and "c1" share a slot. This is separate from
            // SanitizeChannel, which builds the settings key.
            var c = (channel ?? "").Trim().ToLowerInvariant();
            return c.Length == 0 ? "-" : c;
        }

        private static string SafeProduct(string channel)
        {
            try { return CurrentProduct(channel) ?? ""; } catch { return ""; }
        }

        private static string ModeKeyOf(int audience)
        {
            try
            {
                var arc = FrameworkService.Arc;
                return arc == null ? "" : PlanFor(audience, arc).Mode;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Each segment counts at least 600 ms, so very short or unknown durations still advance
        /// the expiry. For example, segments of 300, 2400 and 5000 ms give 600 + 2400 + 5000 = 8000
        /// ms.
        /// </summary>
        private static int TotalMs(RoundResult rd)
        {
            int ms = 0;
            foreach (var s in rd.Segments) ms += Math.Max(600, s.DurMs);
            return ms;
        }

        /// <summary>读当前通道槽位：在播的一轮没播完就原样返回，播完后接上预取的一轮或新出一轮。</summary>
        public static RoundResult CurrentForWorkbench(int audience, string channel)
        {
            // Product and mode are read before taking _lk because they query the database and the
            // framework. A slot is reused only while both still match, so changing the product or
            // crossing into another audience band forces a new round.
            var key = SlotKey(channel);
            var product = SafeProduct(channel);
            var mode = ModeKeyOf(audience);

            lock (_lk)
            {
                // While the current round's audio is still pending, only the ready part is
                // returned. The first full hand-out starts the play timer at total play time + 5
                // s, and later calls before that moment get the same round back unchanged.
                if (_slots.TryGetValue(key, out var s)
                    && s.Round.Segments.Count > 0
                    && string.Equals(s.Product, product, StringComparison.Ordinal)
                    && string.Equals(s.ModeKey, mode, StringComparison.Ordinal))
                {
                    if (s.Pending > 0) return PartialReady(s);
                    // 同一轮重复领取只认播出计时，不推进
                    if (!s.Served)
                    {
                        s.Served = true;
                        s.ExpireAt = DateTime.UtcNow.AddMilliseconds(TotalMs(s.Round) + 5000);
                        return s.Round;
                    }
                    // Once ExpireAt passes, control falls through to the prefetched round, then to
                    // a hold, then to building a fresh round.
                    if (DateTime.UtcNow < s.ExpireAt) return s.Round;
                }
                // 这一轮播完、下一轮音频已预填好 → 瞬切（计时从切换那一刻起）
                if (_nextSlots.TryGetValue(key, out var nx)
                    && nx.Round.Segments.Count > 0
                    && nx.Pending == 0
                    && string.Equals(nx.Product, product, StringComparison.Ordinal)
                    && string.Equals(nx.ModeKey, mode, StringComparison.Ordinal))
                {
                    // The play timer starts at the switch, not when prefetch finished, so the
                    // round's full length is counted from now.
                    nx.Served = true;
                    nx.ExpireAt = DateTime.UtcNow.AddMilliseconds(TotalMs(nx.Round) + 5000);
                    _slots[key] = nx;
                    _nextSlots.Remove(key);
                    LogService.Info("[节拍器] 通道 " + channel + " 接上预取的一轮 " + nx.Round.RoundId);
                    StartPrefetch(key, audience, channel);
                    return nx.Round;
                }
                // 这一轮播完了，下一轮还没预填好 → 短暂沿用当前这轮（最多 3 次）
                if (_slots.TryGetValue(key, out var cur)
                    && cur.Round.Segments.Count > 0 && cur.Served && cur.Pending == 0
                    && cur.Holds < 3
                    && string.Equals(cur.Product, product, StringComparison.Ordinal)
                    && string.Equals(cur.ModeKey, mode, StringComparison.Ordinal))
                {
                    // Extends the expired round by another full play time. After three holds this
                    // branch stops matching and a new round is built synchronously.
                    cur.Holds++;
                    cur.ExpireAt = DateTime.UtcNow.AddMilliseconds(TotalMs(cur.Round) + 5000);
                    LogService.Warn("[节拍器] 通道 " + channel + " 下一轮音频还没好，先沿用 " + cur.Round.RoundId + "（第 " + cur.Holds + " 次）");
                    return cur.Round;
                }
            }

            // Built outside _lk; BuildRound takes _lk itself, so the lock is not held while the
            // pool loads and the round is drawn.
            var rd = BuildForWorkbench(audience, null, channel);
            if (!rd.Ok) return rd;
            var slot = new Slot { Round = rd, Product = product, ModeKey = mode };
            // StartAudio sets Pending before the slot is published below, so a caller that sees
            // the slot also sees how many segments still lack audio.
            StartAudio(slot, channel);
            TryWarmPool(key, channel);
            lock (_lk)
            {
                _slots[key] = slot;
                if (slot.Pending > 0) return PartialReady(slot);
                slot.Served = true;
                slot.ExpireAt = DateTime.UtcNow.AddMilliseconds(TotalMs(slot.Round) + 5000);
            }
            LogService.Info("[节拍器] 通道 " + channel + " 出轮 " + rd.RoundId + " · " + rd.Segments.Count + " 段 · " + rd.Mode + " · 人数 " + audience);
            StartPrefetch(key, audience, channel);
            return rd;
        }

        /// <summary>换一批（「下一批」）：槽位轮换。</summary>
        public static RoundResult NextForWorkbench(int audience, IEnumerable<string> lastIds, string channel)
        {
            // Order of checks: a round with audio still pending returns its ready part minus
            // lastIds; a repeat call within 2 s returns the same round; a ready prefetched round
            // is taken; otherwise a new round is built.
            var key = SlotKey(channel);
            var product = SafeProduct(channel);
            var mode = ModeKeyOf(audience);

            lock (_lk)
            {
                // 当前这轮还有段音频没好 → 继续给当前这轮已好的部分
                if (_slots.TryGetValue(key, out var srv) && srv.Pending > 0)
                {
                    // lastIds lets the caller drop segments it already holds, so repeated calls
                    // during generation return only newly ready segments.
                    return PartialReady(srv, lastIds);
                }
                // 防抖：2 s 以内同通道重复 next 直接沿用上一轮，不出新轮
                if (_lastNextAt.TryGetValue(key, out var lastAt))
                {
                    // The debounce applies only if the current slot is still the round this
                    // channel's last next produced, is fully ready and has been served. Otherwise
                    // a quick second next proceeds normally.
                    if ((DateTime.UtcNow - lastAt).TotalSeconds < 2.0)
                    {
                        if (_lastNextRound.TryGetValue(key, out var lastRound))
                        {
                            if (_slots.TryGetValue(key, out var lastSlot) && lastSlot.Served && lastSlot.Pending == 0
                                && string.Equals(lastSlot.Round.RoundId, lastRound, StringComparison.Ordinal))
                            {
                                LogService.Info("[节拍器] 通道 " + channel + " next 重复请求，沿用 " + lastRound);
                                return lastSlot.Round;
                            }
                        }
                    }
                }
                // 预取的下一轮已就绪 → 直接接上
                if (_nextSlots.TryGetValue(key, out var nx)
                    && nx.Round.Segments.Count > 0 && nx.Pending == 0
                    && string.Equals(nx.Product, product, StringComparison.Ordinal)
                    && string.Equals(nx.ModeKey, mode, StringComparison.Ordinal))
                {
                    // Taking the prefetched round also records it as the last next result, so a
                    // duplicate request within 2 s returns it instead of consuming another round.
                    _nextSlots.Remove(key);
                    nx.Served = true;
                    nx.ExpireAt = DateTime.UtcNow.AddMilliseconds(TotalMs(nx.Round) + 5000);
                    _slots[key] = nx;
                    _lastNextAt[key] = DateTime.UtcNow;
                    _lastNextRound[key] = nx.Round.RoundId;
                    LogService.Info("[节拍器] 通道 " + channel + " 接上预取的一轮 " + nx.Round.RoundId);
                    StartPrefetch(key, audience, channel);
                    return nx.Round;
                }
            }

            // lastIds feeds ApplyLastIds, so the opening lines of the new round avoid what the
            // caller last played on each beat.
            var rd = BuildForWorkbench(audience, lastIds, channel);
            if (!rd.Ok) return rd;
            var slot = new Slot { Round = rd, Product = product, ModeKey = mode };
            StartAudio(slot, channel);
            TryWarmPool(key, channel);
            lock (_lk)
            {
                _slots[key] = slot;
                _lastNextAt[key] = DateTime.UtcNow;
                _lastNextRound[key] = rd.RoundId;
                if (slot.Pending > 0) return PartialReady(slot);
                slot.Served = true;
                slot.ExpireAt = DateTime.UtcNow.AddMilliseconds(TotalMs(slot.Round) + 5000);
            }
            LogService.Info("[节拍器] 通道 " + channel + " 主动要下一轮 " + rd.RoundId);
            StartPrefetch(key, audience, channel);
            return rd;
        }

        /// <summary>预热本通道：确保当前一轮出好，并回报音频准备进度与整池预热状态。</summary>
        public static object WarmForWorkbench(int audience, string channel)
        {
            // Calls CurrentForWorkbench first, which may build a round and start audio. It then
            // reports the slot's live Pending, which can differ from the returned round when that
            // round was a partial view.
            var cur = CurrentForWorkbench(audience, channel);
            var key = SlotKey(channel);
            var segTotal = 0;
            var pending = 0;
            var rid = cur.RoundId;
            lock (_lk)
            {
                if (_slots.TryGetValue(key, out var s))
                {
                    segTotal = s.Round.Segments.Count;
                    pending = s.Pending;
                    rid = s.Round.RoundId;
                }
            }
            var ready = Math.Max(0, segTotal - pending);
            return new
            {
                ok = cur.Ok,
                round_id = rid,
                segments = segTotal,
                ready,
                pending,
                slot_filled = pending == 0 && segTotal > 0,
                pool_warming = ConductorAudio.PoolWarming(channel),
                msg = cur.Msg,
            };
        }

        /// <summary>槽位还没有任何段就绪时返回的准备中结果（只报进度）。</summary>
        private static RoundResult Preparing(Slot s)
        {
            // Pending is clamped at 0 so the ready count never exceeds the total. For example, 8
            // segments with 3 pending read "5/8".
            var total = s.Round.Segments.Count;
            var ready = Math.Max(0, total - Math.Max(0, s.Pending));
            return new RoundResult
            {
                Ok = false,
                RoundId = s.Round.RoundId,
                Msg = "音频准备中 " + ready + "/" + total + "（round " + s.Round.RoundId + "）",
            };
        }

        /// <summary>边生成边出：打包音频已就绪的段，跳过没好的；一段都没好时返回 Preparing。
        /// excludeIds：要排除的段 id。</summary>
        private static RoundResult PartialReady(Slot s, IEnumerable<string> excludeIds = null)
        {
            // Segments are taken in round order and kept only when ConductorAudio reports them
            // ready and a URL can be filled. Actions are left empty, so a partial round carries no
            // tail actions.
            var skip = new HashSet<string>(excludeIds ?? Array.Empty<string>(), StringComparer.Ordinal);
            var ready = new List<SegmentOut>();
            foreach (var seg in s.Round.Segments)
            {
                if (skip.Contains(seg.Id)) continue;
                if (!ConductorAudio.IsReady(seg.Text, seg.Role)) continue;
                if (string.IsNullOrWhiteSpace(seg.Audio)) ApplyAudio(seg);
                if (!string.IsNullOrWhiteSpace(seg.Audio)) ready.Add(seg);
            }
            if (ready.Count == 0)
                return Preparing(s);
            return new RoundResult
            {
                Ok = true,
                RoundId = s.Round.RoundId,
                Seq = s.Round.Seq,
                Audience = s.Round.Audience,
                Mode = s.Round.Mode,
                RoundSec = s.Round.RoundSec,
                PriceMentions = s.Round.PriceMentions,
                Segments = ready,
                SegmentIds = ready.Select(x => x.Id).ToList(),
                Actions = new List<RoundAction>(),
            };
        }

        /// <summary>把已生成好的段音频填回 seg.Audio。</summary>
        private static void ApplyAudio(SegmentOut seg)
        {
            // Replaces the estimated duration with the generated audio's real length when one is
            // reported. This changes later TotalMs results for the slot.
            seg.Audio = ConductorAudio.UrlOf(seg.Text, seg.Role);
            int realMs = ConductorAudio.DurationMs(seg.Text, seg.Role);
            if (realMs > 0) seg.DurMs = realMs;
        }

        /// <summary>
        /// Segments whose audio already exists get their URL and duration at once; the rest are
        /// queued for generation.
        /// </summary>
        private static void StartAudio(Slot slot, string channel)
        {
            var needs = new List<SegmentOut>();
            foreach (var seg in slot.Round.Segments)
            {
                if (ConductorAudio.IsReady(seg.Text, seg.Role)) ApplyAudio(seg);
                else needs.Add(seg);
            }
            // The count is set before any EnsureAsync call, so a callback that completes
            // immediately still has something to decrement.
            lock (_lk) { slot.Pending = needs.Count; }
            foreach (var seg in needs)
            {
                var target = seg;
                ConductorAudio.EnsureAsync(target.Text, target.Role, channel, ok =>
                {
                    if (ok) ApplyAudio(target);
                    // The decrement is clamped at zero and runs whether or not generation
                    // succeeded. A failed segment therefore stops blocking the slot but has no
                    // audio, and PartialReady will skip it.
                    lock (_lk) { if (slot.Pending > 0) slot.Pending--; }
                });
            }
        }

        /// <summary>
        /// Channel keys with a prefetch in progress. PrefetchNext removes its key in finally, so an
        /// exception cannot leave a channel blocked.
        /// </summary>
        private static readonly HashSet<string> _prefetching = new(StringComparer.Ordinal);

        private static void StartPrefetch(string key, int audience, string channel)
        {
            lock (_lk)
            {
                // A second prefetch for the same channel is dropped rather than queued; the
                // running one will fill _nextSlots.
                if (_prefetching.Contains(key)) return; // 同通道已经在预取，别并发两条
                _prefetching.Add(key);
            }
            _ = Task.Run(() => PrefetchNext(key, audience, channel));
        }

        /// <summary>
        /// Last warm-up start per "channel key|product". An entry is removed when nothing was
        /// queued or the start failed, so the next call can retry.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _poolWarmAt = new(StringComparer.Ordinal);

        /// <summary>整池预热：通道出轮后把全量话术音频交给音频端预生成（5 分钟内同一批只跑一次）。</summary>
        private static void TryWarmPool(string key, string channel)
        {
            // Skipped when no live product is set, when the same channel and product was warmed
            // less than 5 minutes ago, or when ConductorAudio reports a warm-up already running.
            var product = SafeProduct(channel);
            if (product.Length == 0) return; // 没设在播商品不整池预热
            var wk = key + "|" + product;
            lock (_lk)
            {
                // The timestamp is written under the lock before the work starts, so concurrent
                // callers for the same key return here instead of warming twice.
                if (_poolWarmAt.TryGetValue(wk, out var last) && (DateTime.UtcNow - last).TotalMinutes < 5) return; // 5 分钟内已预过这批就别再跑
                _poolWarmAt[wk] = DateTime.UtcNow;
            }
            try
            {
                if (ConductorAudio.PoolWarming(channel)) return; // 已有预热在跑：别并发
                var pool = LoadPoolFromDb(false, channel);
                // Texts are filled with audience 0, so {n} and {人数} become "几" here. Lines with
                // those placeholders are warmed in that form, not with a real audience number.
                var texts = new List<(string, string)>();
                foreach (var kv in pool)
                    foreach (var it in kv.Value)
                        if (it != null && !string.IsNullOrWhiteSpace(it.Text))
                            texts.Add((FillSlots(it.Text, ComboOf(it.Id), 0), it.Role));
                if (texts.Count == 0)
                {
                    // Nothing to warm, so the marker is cleared instead of blocking retries for 5
                    // minutes.
                    lock (_lk) { _poolWarmAt.Remove(wk); }
                    return;
                }
                LogService.Info("[节拍器] 通道 " + channel + " 开始整池预热 · " + texts.Count + " 条 · " + product);
                ConductorAudio.WarmPool(channel, texts);
            }
            catch (Exception e)
            {
                lock (_lk) { _poolWarmAt.Remove(wk); }
                LogService.Warn("[节拍器] 整池预热启动失败：" + e.Message);
            }
        }

        /// <summary>后台把下一轮排好、把所有段音频生成好，等 next 时瞬切。</summary>
        private static void PrefetchNext(string key, int audience, string channel)
        {
            // Builds and commits the next round at once, so its lines count in the recency ledgers
            // even before it is played or if it is later discarded.
            try
            {
                var product = SafeProduct(channel);
                var mode = ModeKeyOf(audience);
                var nx = BuildForWorkbench(audience, null, channel);
                if (!nx.Ok) { LogService.Warn("[节拍器] 预取下一轮失败：" + nx.Msg); return; }
                var slot = new Slot { Round = nx, Product = product, ModeKey = mode };
                StartAudio(slot, channel);
                // 等音频全部生成好再存入预取槽；超时丢弃这一轮
                for (var i = 0; i < 360; i++) // ≤ 6 min
                {
                    // Polls Pending once per second for up to 360 tries, about 6 minutes; the lock
                    // is released during each sleep.
                    lock (_lk) { if (slot.Pending == 0) break; }
                    Thread.Sleep(1000);
                }
                lock (_lk)
                {
                    // An incomplete round is never stored, so _nextSlots only holds rounds whose
                    // audio has fully settled. The next CurrentForWorkbench or NextForWorkbench
                    // then builds its own round.
                    if (slot.Pending > 0)
                    {
                        LogService.Warn("[节拍器] 预取下一轮音频没做完（" + slot.Pending + " 段），丢弃 " + nx.RoundId);
                        return;
                    }
                    _nextSlots[key] = slot;
                }
                LogService.Info("[节拍器] 通道 " + channel + " 预取下一轮就绪 " + nx.RoundId + " · " + nx.Mode);
            }
            catch (Exception e)
            {
                LogService.Warn("[节拍器] 预取异常：" + e.Message);
            }
            finally
            {
                // Runs on every exit path, including the early returns above, so a later
                // StartPrefetch can start a new prefetch for this channel.
                lock (_lk) { _prefetching.Remove(key); }
            }
        }

        /// <summary>scripts 不够排一轮就返回原因而不是 null。</summary>
        /// <param name="audience">有效人数（用于取本档拍序）；0 = 最低档</param>
        public static string PoolError(IReadOnlyDictionary<int, List<PoolItem>> pool, int audience = 0)
        {
            // The required beats are the distinct beats of this audience's plan, or 1..10 if the
            // arc is missing or PlanFor throws.
            var groupOn = ScriptGroupOn();
            var need = new List<int>();
            try
            {
                var arc = FrameworkService.Arc;
                if (arc != null) need.AddRange(PlanFor(audience, arc).Beats.Distinct());
            }
            catch
            {
                // 节拍序缺失时按全部 1..10 检查
            }
            // In single-line mode each required beat needs at least 15 pooled lines. In group mode
            // one line or one indexed group is enough.
            if (need.Count == 0) need.AddRange(Enumerable.Range(1, 10));

            if (pool == null || pool.Count == 0 ||
                pool.Values.All(x => x == null || x.Count == 0))
            {
                var d = _poolSkippedDisabled > 0
                    ? "；另有 " + _poolSkippedDisabled + " 条带 beat 的话术因所属分类未启用被跳过，先在「分类」里启用它"
                    : "";
                return "话术池为空：当前商品在 scripts 里没有可用的 beat=1..10 话术" + d;
            }

            var missing = new List<int>();
            foreach (var b in need)
            {
                pool.TryGetValue(b, out var list);
                var c = list?.Count ?? 0;
                // _groupOrder comes from PrepareGroups, so in group mode this check is only
                // meaningful after PrepareGroups has run on the same pool.
                if (groupOn)
                {
                    bool hasGroups = _groupOrder.TryGetValue(b, out var go) && go.Count > 0;
                    if (c < 1 && !hasGroups) missing.Add(b);
                    continue;
                }
                if (c < 15) missing.Add(b);
            }
            if (missing.Count == 0) return null;
            if (!groupOn)
                return "话术池不足：拍 " + string.Join("、", missing) + " 少于 15 条（每拍 15 条 = 每品 150 条）";
            return "话术池不足：拍 " + string.Join("、", missing) + " 一条可用话术都没有";
        }

        private static bool ScriptGroupOn()
        {
            try
            {
                // Read fresh on every call. "1" or "true" in any case turns group mode on; any
                // other value, or an exception while reading, turns it off.
                var v = (WorkspaceService.GetSetting("script_group_on", "0") ?? "").Trim();
                return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilt from scratch on every call, under _lk. Untagged lines stay out of the group
        /// index. A group's items can span several beats, and the group is then listed under each
        /// of those beats in _groupOrder.
        /// </summary>
        private static void PrepareGroups(IReadOnlyDictionary<int, List<PoolItem>> pool)
        {
            lock (_lk)
            {
                _groupBag.Clear();
                _groupOrder.Clear();
                foreach (var kv in pool)
                {
                    foreach (var it in kv.Value)
                    {
                        if (string.IsNullOrWhiteSpace(it.Group)) continue;
                        var name = it.Group.Trim();
                        if (!_groupBag.TryGetValue(name, out var gl))
                        {
                            gl = new List<PoolItem>();
                            _groupBag[name] = gl;
                        }
                        gl.Add(it);
                        if (!_groupOrder.TryGetValue(it.Beat, out var list))
                        {
                            list = new List<string>();
                            _groupOrder[it.Beat] = list;
                        }
                        if (!list.Contains(name)) list.Add(name);
                    }
                }
                // seq 小的在前；没有 seq 的排最后
                foreach (var gl in _groupBag.Values)
                    gl.Sort((x, y) =>
                    {
                        // Items with seq ≤ 0 sort as int.MaxValue, after every numbered item. For
                        // example, seqs 2, 0, 1 sort as 1, 2, 0.
                        var sx = x.Seq <= 0 ? int.MaxValue : x.Seq;
                        var sy = y.Seq <= 0 ? int.MaxValue : y.Seq;
                        return sx.CompareTo(sy);
                    });
            }
        }

        /// <summary>给本拍取一组话术（组内可用的段，按组内顺序）；没有可用组 → null。</summary>
        private static List<PoolItem> DrawGroup(int beat, bool allowPrice, HashSet<string> usedRound,
            string channel = "", int slotsPerRound = 1)
        {
            // Runs under BuildRound's lock. Group order is shuffled each call, so without weights
            // the choice among equal candidates is random.
            if (!_groupOrder.TryGetValue(beat, out var order) || order.Count == 0) return null;
            var fairCap = GroupFairCap(order.Count, slotsPerRound);
            // A configured DedupeRounds greater than 0 is used; otherwise the base window is 15.
            var window0 = FrameworkService.Variants is { DedupeRounds: > 0 } tv ? tv.DedupeRounds : 15;
            // 候选顺序每次随机打散，不按组名顺序从头选
            var orderRand = new List<string>(order);
            // Fisher–Yates shuffle of a copy, leaving _groupOrder untouched.
            for (var i = orderRand.Count - 1; i > 0; i--)
            {
                var j = _rng.Next(i + 1);
                (orderRand[i], orderRand[j]) = (orderRand[j], orderRand[i]);
            }
            // 间隔窗口不超过可用组数 - 1，否则候选会归零
            var eligible = 0;
            foreach (var gName in order)
            {
                if (!_groupBag.TryGetValue(gName, out var egl) || egl.Count == 0) continue;
                if (!allowPrice && egl.All(p => p.Price)) continue;
                eligible++;
            }
            // The window is at least 40 rounds, capped at eligible − 1 and floored at 1, so some
            // eligible group can always pass. For example, with window0 = 15 and 10 eligible
            // groups it becomes 9; with 1 eligible group it becomes 1.
            var recencyWindow = Math.Max(1, Math.Min(Math.Max(window0, 40), eligible - 1));
            var candidates = new List<(string Name, List<PoolItem> Items)>();
            foreach (var gName in orderRand)
            {
                if (!_groupBag.TryGetValue(gName, out var gl) || gl.Count == 0) continue;
                // The recorded round is _roundNo + 1 at pick time. With window 9, a group picked
                // while _roundNo was 4 (recorded 5) stays blocked until _roundNo reaches 14.
                if (_groupLastRound.TryGetValue(gName, out var lastRound) && lastRound > _roundNo - recencyWindow) continue;
                _groupPlays.TryGetValue(gName, out var plays);
                // Groups at or above the fair cap are skipped this time, leaving the slot for
                // groups that have appeared less.
                if (plays >= fairCap) continue;   // 已出够次数，这次让给别的组
                var usable = new List<PoolItem>();
                foreach (var p in gl)
                {
                    if (string.IsNullOrWhiteSpace(p.Text)) continue;
                    if (usedRound.Contains(p.Id)) continue;   // 不同组可能写同一句，本轮别上屏两遍
                    if (p.Price && !allowPrice) continue;
                    usable.Add(p);
                }
                if (usable.Count == 0) continue;
                candidates.Add((gName, usable));
            }
            if (candidates.Count == 0) return null;
            var pick = candidates[0];
            // 有组权重时：20% 均匀随机，80% 按权重抽签；无权重就取打散后的第一组
            var weights = WeightFor(channel);
            // Weights apply only with two or more candidates. Otherwise the first shuffled
            // candidate is taken.
            if (weights != null && candidates.Count > 1)
            {
                if (_rng.NextDouble() < 0.2)
                {
                    pick = candidates[_rng.Next(candidates.Count)];
                }
                else
                {
                    var ws = new double[candidates.Count];
                    double tot = 0;
                    for (var i = 0; i < candidates.Count; i++)
                    {
                        var fw = weights.TryGetValue(candidates[i].Name, out var v) ? v : 0.5;
                        // Weights are raised to the power 1.5 to sharpen preferences, and missing
                        // weights default to 0.5. For example, 0.9 and 0.4 give about 0.854 and
                        // 0.253, so the first is chosen about 77% of the time in this branch.
                        ws[i] = Math.Pow(Math.Max(0.01, fw), 1.5);
                        tot += ws[i];
                    }
                    var pp = _rng.NextDouble() * tot;
                    var pickIdx = 0;
                    for (; pickIdx < candidates.Count - 1; pickIdx++)
                    {
                        pp -= ws[pickIdx];
                        if (pp <= 0) break;
                    }
                    pick = candidates[pickIdx];
                }
            }
            // The pick is stamped with the round it will belong to and its play count is raised,
            // whether or not every returned item ends up in the round.
            _groupLastRound[pick.Name] = _roundNo + 1;
            _groupPlays.TryGetValue(pick.Name, out var p0);
            _groupPlays[pick.Name] = p0 + 1;
            return pick.Items;
        }

        /// <summary>组权重：仅通道 C1 且权重开关打开时启用；否则 null。</summary>
        private static Dictionary<string, double> WeightFor(string channel)
        {
            try
            {
                // Returns null for any channel other than "C1" (case-insensitive), when
                // WeightService reports off, or when reading weights throws. DrawGroup then falls
                // back to the shuffled order.
                if (!string.Equals((channel ?? "").Trim(), "C1", StringComparison.OrdinalIgnoreCase)) return null;
                if (!WeightService.On()) return null;
                return WeightService.GroupWeights(channel);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>每组累计出场上限：按已出轮数 × 本拍每轮段数 ÷ 组数的 1.5 倍取整，至少 2。</summary>
        private static int GroupFairCap(int groupCount, int slotsPerRound = 1)
        {
            // At least 4 rounds are assumed, so early rounds are not over-restricted. For example,
            // round 2, 1 slot and 3 groups give 4/3 ≈ 1.33, times 1.5 is 2, so the cap is 2; round
            // 12, 2 slots and 4 groups give 6, times 1.5, so the cap is 9.
            var perRound = (double)Math.Max(4, _roundNo) * Math.Max(1, slotsPerRound) / Math.Max(1, groupCount);
            return Math.Max(2, (int)Math.Ceiling(1.5 * perRound));
        }

        // ── 各拍 bag ────────────────────────────────

        private static void PrepareBags(Plan plan, IReadOnlyDictionary<int, List<PoolItem>> pool)
        {
            // Only beats in this plan are touched, so bags for other beats keep their order and
            // cursor.
            foreach (var beat in plan.Beats.Distinct())
            {
                if (!pool.TryGetValue(beat, out var items) || items == null || items.Count == 0) continue;
                if (!_bags.TryGetValue(beat, out var bag))
                {
                    bag = new Bag();
                    _bags[beat] = bag;
                }
                // 池集合没变不重建；池集合变了（新稿 / 改了话术 / 改了拍子）才重建
                var sameSet = bag.Items.Count == items.Count;
                // Compares ids position by position. A pool with the same ids in a different order
                // also counts as changed and rebuilds the bag.
                if (sameSet)
                    for (var i = 0; i < items.Count; i++)
                        if (!string.Equals(bag.Items[i].Id, items[i].Id, StringComparison.Ordinal)) { sameSet = false; break; }
                if (!sameSet)
                {
                    bag.Items.Clear();
                    bag.Items.AddRange(items);
                    bag.Order = new List<int>();   // 下次 Draw 重新打乱
                    bag.Cursor = 0;
                    bag.SlotCursor.Clear();
                    bag.LastId = "";
                    bag.LastText = "";
                }
            }
        }

        /// <summary>
        /// Walks the bag's shuffled order and skips lines that are off price budget, already in the
        /// round, identical to the beat's previous text, or used within the recency window. If a
        /// full sweep finds none, the filters are relaxed.
        /// </summary>
        private static DrawResult Draw(int beat, bool allowPrice, HashSet<string> usedRound)
        {
            if (!_bags.TryGetValue(beat, out var bag) || bag.Items.Count == 0) return null;

            var window = FrameworkService.Variants is { DedupeRounds: > 0 } tv ? tv.DedupeRounds : 15;
            // 去重窗口不超过可用话术数 - 1
            var candidates = 0;
            foreach (var it in bag.Items) if (allowPrice || !it.Price) candidates++;
            // Same rule as DrawGroup, counted over lines usable with the current price allowance.
            // For example, 15 usable lines with window 15 give min(40, 14) = 14 rounds.
            var recencyWindow = Math.Max(1, Math.Min(Math.Max(window, 40), candidates - 1));
            var recent = _recent.TryGetValue(beat, out var hist) ? hist : new List<Use>();
            _prevText.TryGetValue(beat, out var prevText);
            _prevId.TryGetValue(beat, out var prevId);

            for (var sweep = Math.Max(1, bag.Items.Count * 3); sweep-- > 0;)
            {
                // A cursor that reaches the end reshuffles the bag. The sweep of 3 × bag size can
                // therefore cross several reshuffles.
                if (bag.Order.Count == 0 || bag.Cursor >= bag.Order.Count)
                    Refill(bag, prevId ?? "", prevText ?? "");
                var item = bag.Items[bag.Order[bag.Cursor++]];

                if (!allowPrice && item.Price) continue;       // 非价格拍跳过价格句
                if (usedRound.Contains(item.Id)) continue;     // 本轮内已出过
                var result = FillSlots(item.Text, ComboOf(item.Id));

                // 边界防撞：上一段同拍用的绝不当开场
                if (!string.IsNullOrEmpty(prevText) && string.Equals(result, prevText, StringComparison.Ordinal))
                    continue;
                // A line is blocked if either its id or its filled text was used recently on this
                // beat, so two rows with the same text count as one.
                if (recent.Any(u => u.Round > _roundNo - recencyWindow
                                    && (string.Equals(u.Id, item.Id, StringComparison.Ordinal)
                                        || string.Equals(u.Text, result, StringComparison.Ordinal))))
                    continue;

                bag.LastId = item.Id;
                bag.LastText = result;
                return new DrawResult { Item = item, Text = result };
            }

            // 扫满都没挑到 → 放宽去重，取下一句
            if (bag.Order.Count == 0 || bag.Cursor >= bag.Order.Count)
                Refill(bag, prevId ?? "", prevText ?? "");
            PoolItem pick = null;
            // In the relaxed fallback only price and in-round use are still checked. The first
            // matching line from the cursor is moved to the cursor position so the order keeps
            // every index. If none matches, the line at the cursor is taken as it is.
            if (!allowPrice)
            {
                // 从游标往后找第一句非价格、本轮未出过的，挪到游标处
                for (var i = 0; i < bag.Order.Count; i++)
                {
                    var oi = (bag.Cursor + i) % bag.Order.Count;
                    var cand = bag.Items[bag.Order[oi]];
                    if (cand.Price || usedRound.Contains(cand.Id)) continue;
                    var bi = bag.Order[oi];
                    bag.Order.RemoveAt(oi);
                    bag.Order.Insert(bag.Cursor, bi);
                    pick = cand;
                    break;
                }
            }
            // When allowPrice is true, the line at the cursor is taken without further checks.
            pick ??= bag.Items[bag.Order[bag.Cursor]];
            bag.Cursor++;
            var text = FillSlots(pick.Text, ComboOf(pick.Id));
            bag.LastId = pick.Id;
            bag.LastText = text;
            return new DrawResult { Item = pick, Text = text };
        }

        /// <summary>
        /// Fisher–Yates over item indexes, which resets Cursor and counts the bag in BagNo.
        /// </summary>
        private static void Refill(Bag bag, string prevId, string prevText)
        {
            bag.Order = Enumerable.Range(0, bag.Items.Count).ToList();
            for (var i = bag.Order.Count - 1; i > 0; i--)
            {
                var j = _rng.Next(i + 1);
                (bag.Order[i], bag.Order[j]) = (bag.Order[j], bag.Order[i]);
            }
            bag.Cursor = 0;
            bag.BagNo++;
            // 边界防撞：新一袋第一个若与上一段同话术，换到别处
            if (bag.Order.Count <= 1) return;
            // Compared with audience 0, so a text containing {n} is matched in its "几" form. The
            // swap target is any position other than 0.
            var first = bag.Items[bag.Order[0]];
            var firstText = FillSlots(first.Text, ComboOf(first.Id), 0);
            if ((prevId.Length > 0 && string.Equals(first.Id, prevId, StringComparison.Ordinal))
                || (prevText.Length > 0 && string.Equals(firstText, prevText, StringComparison.Ordinal)))
            {
                var swapAt = 1 + _rng.Next(bag.Order.Count - 1);
                (bag.Order[0], bag.Order[swapAt]) = (bag.Order[swapAt], bag.Order[0]);
            }
        }

        /// <summary>换进程/重启后不让开场回到同一句（上一段 VariantIds）。</summary>
        private static void ApplyLastIds(IEnumerable<string> lastIds,
            IReadOnlyDictionary<int, List<PoolItem>> pool)
        {
            // Registers each known id as used in the current _roundNo, which is inside every
            // window. The first id seen for a beat becomes that beat's previous line. Unknown or
            // blank ids are ignored.
            if (lastIds == null) return;
            var byId = new Dictionary<string, PoolItem>(StringComparer.Ordinal);
            foreach (var list in pool.Values)
                foreach (var it in list)
                    byId[it.Id] = it;
            var seenBeat = new HashSet<int>();
            foreach (var raw in lastIds)
            {
                var id = (raw ?? "").Trim();
                if (id.Length == 0 || !byId.TryGetValue(id, out var it)) continue;
                if (!_recent.TryGetValue(it.Beat, out var list))
                {
                    list = new List<Use>();
                    _recent[it.Beat] = list;
                }
                // Stores the raw text, not the filled text, so the text match in Draw only hits
                // lines without placeholders.
                list.Add(new Use { Id = it.Id, Text = it.Text, Round = _roundNo });
                if (seenBeat.Add(it.Beat))
                {
                    _prevId[it.Beat] = it.Id;
                    _prevText[it.Beat] = it.Text;
                }
            }
        }

        /// <summary>当前出轮的人数：BuildRound 里记下，供 FillSlots 把文案中的 {n} / {人数} 替成实数。</summary>
        private static int _aud;

        /// <summary>
        /// Uses the audience of the most recent BuildRound.
        /// </summary>
        private static string FillSlots(string text, int combo) => FillSlots(text, combo, _aud);

        /// <summary>时机槽 = 称呼 + 程度词 + 收口词，按 combo 选稳定档位；{n} / {人数} 替成人数（≤0 时为「几」）。</summary>
        private static string FillSlots(string text, int combo, int audience)
        {
            // combo is read as three base-3 digits. For example, 14 gives call index 2 ("朋友们"),
            // then 4 → degree index 1 ("很"), then 1 → close index 1 ("你自己算算").
            if (string.IsNullOrEmpty(text)) return "";
            var c = Math.Max(0, combo);
            // Each replacement is ordinal and global, so a placeholder used twice is filled the
            // same way both times.
            var call = SlotCall[c % SlotCall.Length]; c /= SlotCall.Length;
            var degree = SlotDegree[c % SlotDegree.Length]; c /= SlotDegree.Length;
            var close = SlotClose[c % SlotClose.Length];
            var n = audience > 0 ? audience.ToString() : "几";
            return text
                .Replace("{n}", n, StringComparison.Ordinal)
                .Replace("{人数}", n, StringComparison.Ordinal)
                .Replace("{称呼}", call, StringComparison.Ordinal).Replace("{call}", call, StringComparison.Ordinal).Replace("{nick}", call, StringComparison.Ordinal)
                .Replace("{程度}", degree, StringComparison.Ordinal).Replace("{degree}", degree, StringComparison.Ordinal)
                .Replace("{收口}", close, StringComparison.Ordinal).Replace("{close}", close, StringComparison.Ordinal);
        }

        /// <summary>由话术 id 算出稳定的 combo（值域 0..26）：同一话术每次填法一致。</summary>
        private static int ComboOf(string id)
        {
            // A 31-multiplier string hash masked to non-negative after each step, then taken
            // modulo 27. It depends only on the id, so a line is filled the same way in every
            // round and in the warm-up.
            var h = 0;
            var s = id ?? "";
            for (var i = 0; i < s.Length; i++) h = unchecked(h * 31 + s[i]) & 0x7fffffff;
            return h % (SlotCall.Length * SlotDegree.Length * SlotClose.Length);
        }

        private static void Commit(RoundResult rd, Dictionary<int, string> lastText, Dictionary<int, string> lastId)
        {
            // Bumps the round counter first, so this round's uses carry the new number.
            _roundNo++;
            var window = FrameworkService.Variants is { DedupeRounds: > 0 } tv ? tv.DedupeRounds : 15;
            foreach (var seg in rd.Segments)
            {
                if (!_recent.TryGetValue(seg.Beat, out var list))
                {
                    list = new List<Use>();
                    _recent[seg.Beat] = list;
                }
                list.Add(new Use { Id = seg.VariantId, Text = seg.Text, Round = _roundNo });
                // History keeps at least 60 rounds. For example, with a window of 15 at round 100,
                // uses from rounds ≤ 40 are dropped.
                list.RemoveAll(u => u.Round <= _roundNo - Math.Max(window, 60)); // 记录至少保 60 轮
            }
            foreach (var kv in lastText) _prevText[kv.Key] = kv.Value;
            foreach (var kv in lastId) _prevId[kv.Key] = kv.Value;
        }

        // ── cues：段自己带的音视频动作 ──────────────

        /// <summary>
        /// 段的音视频动作（cues）：先放本段 visual；话术自带 cues 就用自带的；
        /// 否则按框架里本拍配置的动作补弹幕 / 卡片。
        /// </summary>
        private static List<SegmentCue> BuildCues(PoolItem item, int beat, string visual, int durMs, FrameworkService.ScriptArc arc)
        {
            // The segment visual is always the first cue. A cue is dropped when the same action
            // and argument is already present, which keeps a duplicate visual from the script's
            // own cues out.
            var list = new List<SegmentCue>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            void Add(int at, string action, string arg)
            {
                if (string.IsNullOrWhiteSpace(action)) return;
                var k = action + "|" + arg;
                if (!seen.Add(k)) return;
                list.Add(new SegmentCue { AtMs = Math.Max(0, at), Action = action, Arg = arg ?? "" });
            }

            // 视频：段的 visual，全程
            Add(0, "visual", visual);

            // A script's own cues replace the framework per-beat defaults entirely. A visual cue
            // with no argument takes the segment's resolved visual.
            if (item.Cues != null && item.Cues.Count > 0)
            {
                foreach (var c in item.Cues)
                {
                    var action = (c.Action ?? "").Trim();
                    if (action.Length == 0) continue;
                    if (action == "visual")
                        Add(0, action, string.IsNullOrEmpty(c.Arg) ? visual : c.Arg);
                    else
                        Add(c.AtMs, action, c.Arg ?? "");
                }
                return list;
            }

            // 兜底：按本拍配置的动作补弹幕 / 卡片
            if (!arc.Cues.PerBeat.TryGetValue(beat, out var perBeat) || perBeat == null)
                return list;
            // Danmu fires 600 ms before the end but no earlier than 200 ms; for example, 3000 ms
            // gives 2400 and 500 ms gives 200. card_show fires 1000 ms before the end, floored at
            // 0, and "card_show:price" passes "price" as its argument.
            var danmuAt = Math.Max(200, durMs - 600);
            foreach (var raw in perBeat)
            {
                var action = (raw ?? "").Trim();
                if (action.Length == 0 || action == "speak") continue;
                if (action == "danmu" || action.StartsWith("danmu_", StringComparison.Ordinal))
                    Add(danmuAt, "danmu", action == "danmu" ? "" : action);
                else if (action.StartsWith("card_show", StringComparison.Ordinal))
                    Add(Math.Max(0, durMs - 1000), "card_show", action.Contains(':') ? action.Substring(action.IndexOf(':') + 1) : "");
            }
            return list;
        }

        /// <summary>段尾业务动作（fudai_open / coupon_push / seckill_start / redpacket_open）：绑到固定拍或配置了该动作的拍的第一段。</summary>
        private static void BuildActions(RoundResult rd, FrameworkService.ScriptArc arc)
        {
            // 先按固定拍位找锚段，找不到再按本拍配置的动作找；一轮一次的动作只出一次
            var fb = new Dictionary<string, int> { ["fudai_open"] = 2, ["coupon_push"] = 8, ["seckill_start"] = 10 };
            // Each action is anchored first to the first segment on its fixed beat. If that beat
            // is absent, the anchor is the first segment whose beat config lists the action. An
            // action with no anchor is skipped.
            var once = arc.Cues.OncePerRound;
            var doneAct = new HashSet<string>(StringComparer.Ordinal);
            foreach (var action in new[] { "fudai_open", "coupon_push", "seckill_start", "redpacket_open" })
            {
                SegmentOut anchor = null;
                if (fb.TryGetValue(action, out var fbBeat))
                    anchor = rd.Segments.FirstOrDefault(s => s.Beat == fbBeat);
                anchor ??= rd.Segments.FirstOrDefault(s =>
                    arc.Cues.PerBeat.TryGetValue(s.Beat, out var a) && a.Contains(action));
                if (anchor == null) continue;
                // The loop handles each action name once, so the once-per-round set only matters
                // if the same name appeared twice in the list above.
                if (once.Contains(action) && !doneAct.Add(action)) continue;
                rd.Actions.Add(new RoundAction
                {
                    AfterSegment = anchor.Id,
                    Action = action,
                    DelayMs = DelayFor(action, arc),
                    OnFail = arc.Cues.OnFail.TryGetValue(action, out var of) ? of : "",
                });
            }
        }

        /// <summary>
        /// redpacket_open reuses the fudai timing key.
        /// </summary>
        private static int DelayFor(string action, FrameworkService.ScriptArc arc)
        {
            var timingKey = action switch
            {
                "fudai_open" => "fudai_after_line_sec",
                "coupon_push" => "coupon_after_line_sec",
                "seckill_start" => "seckill_after_line_sec",
                "redpacket_open" => "fudai_after_line_sec",
                _ => "",
            };
            // Timing in seconds: a two-value range gives its midpoint and a single value gives
            // itself. For example, [2, 4] → 3000 ms and [1.5] → 1500 ms. Without timing the fixed
            // defaults below apply.
            if (timingKey.Length > 0 && arc.Cues.Timing.TryGetValue(timingKey, out var t) && t != null && t.Length > 0)
                return (int)Math.Round((t.Length >= 2 ? (t[0] + t[1]) / 2d : t[0]) * 1000);
            return action switch
            {
                "fudai_open" => 3000,
                "coupon_push" => 2000,
                "seckill_start" => 1500,
                _ => 2000,
            };
        }

        // ── 话术池：读 scripts 表 ────────────────────

        // 加载话术池：按「stamp + product」失效的内存缓存，避免每次出轮全表扫
        public static Dictionary<int, List<PoolItem>> LoadPoolFromDb(bool force = false, string channel = "")
        {
            // The whole load runs under _poolLk, and CurrentProduct and ScriptsStamp each open
            // their own connection. A cached pool is returned as the same dictionary instance, so
            // callers share and must not modify it.
            lock (_poolLk)
            {
                var product = CurrentProduct(channel);
                var stamp = ScriptsStamp();
                // product / stamp 任一改变就失效
                if (!force && _poolCache != null && string.Equals(_poolProduct, product, StringComparison.Ordinal) && string.Equals(_poolStamp, stamp, StringComparison.Ordinal))
                    return _poolCache;

                var pool = new Dictionary<int, List<PoolItem>>();
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                // The left join keeps scripts without a category. COALESCE turns a missing
                // category into an empty name, an empty key and enabled = 1, so uncategorized
                // lines are loaded.
                cmd.CommandText = "SELECT s.id, s.text, s.tags, s.audio_path, s.duration, COALESCE(c.name,''), COALESCE(c.auto_key,''), COALESCE(c.enabled,1)\r\n" +
                                  "FROM scripts s LEFT JOIN categories c ON c.id = s.category_id";
                using var r = cmd.ExecuteReader();
                var skippedDisabled = 0; var skippedGuard = 0;
                while (r.Read())
                {
                    var tags = r.IsDBNull(2) ? "" : r.GetString(2);
                    var beat = TagInt(tags, "beat");
                    // Rows without a numeric beat tag in 1..10 are ignored silently and are not
                    // counted as skipped.
                    if (beat < 1 || beat > 10) continue;
                    // 只装启用分类的话术
                    if (r.GetInt32(7) == 0) { skippedDisabled++; continue; }
                    var catKey = r.IsDBNull(6) ? "" : r.GetString(6);
                    // Product filtering runs only when a live product is set; otherwise every
                    // enabled beat-tagged line is eligible.
                    if (product.Length > 0 && !MatchesProduct(tags, catKey, product)) continue;
                    var text = r.IsDBNull(1) ? "" : r.GetString(1);
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    // 品类闸门（运行时终检）：命中屏蔽词的跨品类说法不进池
                    if (product.Length > 0)
                    {
                        // Only hits at level "block" exclude a line. Only the first 8 exclusions
                        // are logged one by one; the total is logged once after the load.
                        var blk = CategoryGuard.Scan(product, text)
                            .FirstOrDefault(h => string.Equals(h.Level, "block", StringComparison.OrdinalIgnoreCase));
                        if (blk != null)
                        {
                            skippedGuard++;
                            if (skippedGuard <= 8) LogService.Info("[节拍器] 品类闸门拦下 s" + beat + "_" + r.GetInt64(0) + "：「" + blk.Word + "」不属于「" + blk.CategoryName + "」 · " + Clip(text));
                            continue;
                        }
                    }
                    var visual = TagStr(tags, "visual");
                    if (visual.Length == 0) visual = TagStr(tags, "tag");
                    var variantType = TagStr(tags, "type");
                    if (variantType.Length == 0) variantType = TagStr(tags, "variant");
                    if (variantType.Length == 0) variantType = TagStr(tags, "angle");
                    double durSec = 0;
                    // A duration column that cannot be read as a double is treated as 0, which
                    // falls back to the length-based estimate.
                    try { durSec = r.IsDBNull(4) ? 0 : r.GetDouble(4); } catch { }
                    var item = new PoolItem
                    {
                        Id = "s" + beat + "_" + r.GetInt64(0),
                        Beat = beat,
                        Text = text,
                        Visual = visual,
                        Audio = r.IsDBNull(3) ? "" : r.GetString(3),
                        DurMs = durSec > 0 ? (int)Math.Round(durSec * 1000) : EstimateMs(text),
                        VariantType = variantType,   // 话术变体类型（generational/weight_focus/safety/...）
                        Category = r.IsDBNull(5) ? "" : r.GetString(5),
                        Group = TagStr(tags, "group"),        // 整轮组名
                        Seq = TagInt(tags, "seq"),            // 组内顺序
                        Section = TagStr(tags, "section"),    // 分段
                        Role = NormRole(TagStr(tags, "role")),  // 主副脚本（host/cohost）
                    };
                    // 没有 role 标的按副播拍位设置派生
                    if (item.Role.Length == 0)
                        item.Role = CohostBeats().Contains(beat) ? "cohost" : "host";
                    // The negative forms are tested first because "noprice" also contains "price".
                    // A bare "price" anywhere in the tags, even inside another word, marks the
                    // line as a price line. Untagged lines are price lines only on beats 7 and 10.
                    var priceTag = TagStr(tags, "price");
                    if (priceTag == "0" || priceTag.Equals("false", StringComparison.OrdinalIgnoreCase)
                        || tags.IndexOf("noprice", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        item.Price = false;
                        item.PriceExplicit = true;
                    }
                    else if (priceTag == "1" || priceTag.Equals("true", StringComparison.OrdinalIgnoreCase)
                        || tags.IndexOf("price", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        item.Price = true;
                        item.PriceExplicit = true;
                    }
                    else
                    {
                        item.Price = beat == 7 || beat == 10; // 没标时按拍位推断
                    }
                    // 价格句只进拍 7 / 10
                    if (!item.Price || beat == 7 || beat == 10)
                    {
                        // Price lines on beats other than 7 and 10 never enter the pool.
                        if (!pool.TryGetValue(beat, out var list)) { list = new List<PoolItem>(); pool[beat] = list; }
                        list.Add(item);
                    }
                }
                // The cache, stamp, product and skip counts are all replaced together under
                // _poolLk.
                _poolCache = pool;
                _poolAt = DateTime.UtcNow;
                _poolStamp = stamp;
                _poolProduct = product;
                _poolSkippedDisabled = skippedDisabled;
                _poolSkippedGuard = skippedGuard;
                if (skippedGuard > 0)
                    LogService.Warn("[节拍器] 品类闸门共拦下 " + skippedGuard + " 条（跨品类说法），在播品：" + product + " → " + CategoryGuard.Classify(product).Item2);
                return pool;
            }
        }

        /// <summary>话术池变更戳：条数 | 最大 id | 文本总长。</summary>
        private static string ScriptsStamp()
        {
            // Combines row count, highest id and total text length into the stamp. It returns an
            // empty string on a missing database path or any error, which still differs from the
            // initial "\0" stamp.
            try
            {
                if (string.IsNullOrWhiteSpace(AppDb.DbPath)) return "";
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*), COALESCE(MAX(id),0), COALESCE(SUM(LENGTH(COALESCE(text,''))),0) FROM scripts";
                using var r = cmd.ExecuteReader();
                if (r.Read())
                    return r.GetInt64(0) + "|" + r.GetInt64(1) + "|" + r.GetInt64(2);
            }
            catch { }
            return "";
        }

        /// <summary>副播拍位（设置 cohost_beats，逗号分隔，默认「3,4」）：没有 role 标的话术落在这些拍就按副播算。缓存 30 秒。</summary>
        private static HashSet<int> CohostBeats()
        {
            // Splits on ASCII or full-width commas, spaces and semicolons, and keeps integers in
            // 1..14. For example, "3，4;x" gives {3, 4}.
            lock (_cohostLk)
            {
                if (_cohostBeats != null && (DateTime.UtcNow - _cohostAt).TotalSeconds < 30) return _cohostBeats;
                var v = "";
                try { v = WorkspaceService.GetSetting("cohost_beats", "3,4") ?? ""; } catch { }
                var set = new HashSet<int>();
                foreach (var part in v.Split(new[] { ',', '，', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    if (int.TryParse(part.Trim(), out var n) && n >= 1 && n <= 14) set.Add(n);
                // A failed settings read gives an empty set, which is cached for 30 seconds, so
                // every untagged line becomes host in that time.
                _cohostBeats = set;
                _cohostAt = DateTime.UtcNow;
                return set;
            }
        }

        private static string NormRole(string raw)
        {
            var v = (raw ?? "").Trim();
            if (v.Length == 0) return "";
            if (v.Equals("host", StringComparison.OrdinalIgnoreCase)) return "host";
            if (v.Equals("cohost", StringComparison.OrdinalIgnoreCase)) return "cohost";
            // Checked before "主", so a role text containing both characters counts as cohost.
            // Unrecognized text returns empty, and LoadPoolFromDb then derives the role from the
            // beat.
            if (v.Contains("副") || v.Contains("助播") || v.Contains("中控")) return "cohost";
            if (v.Contains("主")) return "host";
            return "";
        }

        /// <summary>
        /// Cuts log excerpts to 26 characters plus an ellipsis.
        /// </summary>
        private static string Clip(string text)
        {
            var t = (text ?? "").Trim();
            return t.Length > 26 ? t.Substring(0, 26) + "…" : t;
        }

        /// <summary>当前在播商品：先读通道专属的 live_product.&lt;channel&gt;，没有再读 live_product。</summary>
        public static string CurrentProduct(string channel = "")
        {
            // Each call opens a connection. Any failure, including a missing database path,
            // returns an empty product, which disables product filtering and pool warming.
            try
            {
                if (string.IsNullOrWhiteSpace(AppDb.DbPath)) return "";
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                var slot = "live_product." + SanitizeChannel(channel);
                // The channel-specific key is tried only when the sanitized channel is non-empty;
                // a blank value there falls back to the global key.
                if (slot.Length > "live_product.".Length)
                {
                    cmd.CommandText = "SELECT value FROM settings WHERE key=$k LIMIT 1";
                    cmd.Parameters.AddWithValue("$k", slot);
                    if (cmd.ExecuteScalar() is string chProd && !string.IsNullOrWhiteSpace(chProd))
                        return chProd.Trim();
                    cmd.Parameters.Clear();
                }
                cmd.CommandText = "SELECT value FROM settings WHERE key='live_product' LIMIT 1";
                return (cmd.ExecuteScalar() as string ?? "").Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Lowercases and turns everything except letters, digits, '-' and '_' into '_', then trims
        /// underscores from the ends. For example, " C 1! " becomes "c_1".
        /// </summary>
        private static string SanitizeChannel(string channel)
        {
            var t = (channel ?? "").Trim().ToLowerInvariant();
            if (t.Length == 0) return "";
            var sb = new System.Text.StringBuilder(t.Length);
            foreach (var c in t)
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return sb.ToString().Trim('_');
        }

        /// <summary>话术属于当前商品：有 product / sku 标签就必须匹配；没有标签时看分类键（空分类键也认）。</summary>
        private static bool MatchesProduct(string tags, string categoryKey, string product)
        {
            // A product= tag wins over sku=. With neither tag, a line matches when its category
            // key is empty or equals the product, ignoring case.
            var explicitP = TagStr(tags, "product");
            if (explicitP.Length == 0) explicitP = TagStr(tags, "sku");
            if (explicitP.Length > 0)
                return explicitP.Equals(product, StringComparison.OrdinalIgnoreCase);
            return categoryKey.Length == 0 || categoryKey.Equals(product, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>库里是否已有 product= / sku= 话术（用于区分「老库无标签」与「新库漏填当前品名」）。</summary>
        private static bool HasProductTags()
        {
            // A plain LIKE scan over all scripts, run on each BuildForWorkbench call that has an
            // empty product.
            try
            {
                if (string.IsNullOrWhiteSpace(AppDb.DbPath)) return false;
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM scripts WHERE tags LIKE '%product=%' OR tags LIKE '%sku=%'";
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
            catch { return false; }
        }

        /// <summary>tags 形如 "beat=9;tag=情绪;type=..."</summary>
        private static string TagStr(string tags, string key)
        {
            // Splits on ';', ',' and '|', and the first matching key wins. A bare key with no '='
            // reads as "1"; for example, TagStr("beat=9;noprice", "noprice") is "1".
            if (string.IsNullOrWhiteSpace(tags)) return "";
            foreach (var part in tags.Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Trim();
                var eq = kv.IndexOf('=');
                if (eq < 0)
                {
                    if (kv.Equals(key, StringComparison.OrdinalIgnoreCase)) return "1";
                    continue;
                }
                if (kv.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return kv.Substring(eq + 1).Trim();
            }
            return "";
        }

        /// <summary>
        /// Missing or non-numeric values read as 0, which the beat check rejects and the seq sort
        /// places last.
        /// </summary>
        private static int TagInt(string tags, string key)
            => int.TryParse(TagStr(tags, key), out var n) ? n : 0;

        /// <summary>
        /// At 4 characters a second, 10 characters give 2500 ms and 3 characters give 750 ms,
        /// raised to the 1200 ms floor.
        /// </summary>
        private static int EstimateMs(string text)
        {
            // 估算：约 4 字 / 秒，最少 1.2 秒
            var chars = Math.Max(1, (text ?? "").Length);
            return Math.Max(1200, (int)Math.Round(chars / 4.0 * 1000));
        }

        /// <summary>
        /// Collections are explicitly empty so callers can enumerate a failed result. RoundId stays
        /// empty.
        /// </summary>
        private static RoundResult Fail(string msg)
        {
            return new RoundResult
            {
                Ok = false,
                Msg = msg ?? "未知错误",
                Segments = new List<SegmentOut>(),
                SegmentIds = new List<string>(),
                Actions = new List<RoundAction>(),
            };
        }

        // ── 结果结构 ──────────────────────

        public sealed class SegmentOut
        {
            /// <summary>
            /// JSON names are fixed by the attributes, so renaming a property does not change the
            /// wire format.
            /// </summary>
            [JsonPropertyName("id")] public string Id { get; set; } = "";
            // 与 Id 同值，给前端一个稳定别名
            [JsonPropertyName("variant_id")] public string VariantId { get; set; } = "";
            [JsonPropertyName("variant_type")] public string VariantType { get; set; } = "";
            [JsonPropertyName("beat")] public int Beat { get; set; }
            [JsonPropertyName("text")] public string Text { get; set; } = "";
            [JsonPropertyName("visual")] public string Visual { get; set; } = "";
            [JsonPropertyName("role")] public string Role { get; set; } = "host";
            [JsonPropertyName("audio")] public string Audio { get; set; } = "";
            [JsonPropertyName("dur_ms")] public int DurMs { get; set; }
            [JsonPropertyName("group")] public string Group { get; set; } = "";
            [JsonPropertyName("seq")] public int Seq { get; set; }
            // 段自己带的音视频动作
            [JsonPropertyName("cues")] public List<SegmentCue> Cues { get; set; } = new();
        }

        public sealed class SegmentCue
        {
            [JsonPropertyName("at_ms")] public int AtMs { get; set; }
            [JsonPropertyName("action")] public string Action { get; set; } = "";
            [JsonPropertyName("arg")] public string Arg { get; set; } = "";
        }

        public sealed class RoundAction
        {
            [JsonPropertyName("after_segment")] public string AfterSegment { get; set; } = "";
            [JsonPropertyName("action")] public string Action { get; set; } = "";
            [JsonPropertyName("delay_ms")] public int DelayMs { get; set; }
            [JsonPropertyName("on_fail")] public string OnFail { get; set; } = "";
        }

        public sealed class RoundResult
        {
            /// <summary>
            /// Defaults to true; only Fail and Preparing set it to false.
            /// </summary>
            [JsonPropertyName("ok")] public bool Ok { get; set; } = true;
            [JsonPropertyName("msg")] public string Msg { get; set; } = "";
            [JsonPropertyName("round_id")] public string RoundId { get; set; } = "";
            [JsonPropertyName("seq")] public int Seq { get; set; }
            [JsonPropertyName("audience")] public int Audience { get; set; }
            [JsonPropertyName("mode")] public string Mode { get; set; } = "";
            [JsonPropertyName("round_sec")] public int RoundSec { get; set; }
            /// <summary>本轮价格提及次数（拍 7 / 10，≤2）。</summary>
            [JsonPropertyName("price_mentions")] public int PriceMentions { get; set; }
            [JsonPropertyName("segment_ids")] public List<string> SegmentIds { get; set; } = new();
            [JsonPropertyName("segments")] public List<SegmentOut> Segments { get; set; } = new();
            [JsonPropertyName("actions")] public List<RoundAction> Actions { get; set; } = new();
        }

        /// <summary>一次出轮的规划：拍子（节拍）+ 人数分档 + 节奏时长。</summary>
        public sealed class Plan
        {
            /// <summary>
            /// Beats may repeat and must pass ValidatePlan before BuildRound uses them.
            /// </summary>
            public string Mode { get; set; } = "";
            public int[] Beats { get; set; } = Array.Empty<int>();
            public int Audience { get; set; }
            public int RoundSec { get; set; }
        }

        /// <summary>
        /// Shuffled draw order over a beat's pool items. Order holds indexes into Items, and Cursor
        /// is the next index to read; Order is emptied whenever Items changes.
        /// </summary>
        private sealed class Bag
        {
            public List<PoolItem> Items { get; } = new();
            public List<int> Order { get; set; } = new();
            public int Cursor { get; set; }
            public string LastId { get; set; } = "";
            public string LastText { get; set; } = "";
            public int BagNo { get; set; }
            public Dictionary<string, int> SlotCursor { get; } = new(StringComparer.Ordinal);
        }

        /// <summary>
        /// One recorded use of a line on a beat: id, filled text and the round it belonged to.
        /// </summary>
        private sealed class Use
        {
            public string Id { get; set; } = "";
            public string Text { get; set; } = "";
            public int Round { get; set; }
        }

        /// <summary>
        /// The item drawn and its placeholder-filled text.
        /// </summary>
        private sealed class DrawResult
        {
            public PoolItem Item { get; set; } = new();
            public string Text { get; set; } = "";
        }

        /// <summary>一个通道在播的一轮：一直沿用到这一轮播完，next 时切进下一轮。</summary>
        private sealed class Slot
        {
            /// <summary>
            /// Changed only under _lk by StartAudio and its callbacks; 0 means every segment's
            /// audio has settled.
            /// </summary>
            public int Pending;                            // 音频还没生成好的段数
            public int Holds;                              // 播完了但下一轮没好，本轮已连续沿用几次
            public bool Served;                            // 这一轮是否已开始播出计时
            public RoundResult Round = new();
            public string Product = "";
            public string ModeKey = "";
            /// <summary>
            /// Set when the round is first served, switched in or held, as now + TotalMs + 5 s.
            /// </summary>
            public DateTime ExpireAt = DateTime.MinValue;  // 本轮播完的时刻
        }

        // ── 通道槽位 ────────────
        // 同一通道「现播」一轮稳定且可重复领取；next 才换下一轮。
        private static readonly Dictionary<string, Slot> _slots = new(StringComparer.Ordinal);
        /// <summary>
        /// Fully voiced rounds waiting to replace _slots on expiry or next; filled only by
        /// PrefetchNext.
        /// </summary>
        private static readonly Dictionary<string, Slot> _nextSlots = new(StringComparer.Ordinal);

        /// <summary>
        /// Time and round id of the last round NextForWorkbench produced per channel, read by the
        /// 2-second debounce.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _lastNextAt = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _lastNextRound = new(StringComparer.Ordinal);
    }
}
