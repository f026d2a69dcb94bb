/*
 * Reads each channel's official funnel metrics from FunnelMonitor and turns them into advice:
 * which script theme to say next, whether to pop the product card, and whether to issue a coupon,
 * lucky bag or seckill. Snapshot drives the flow: ReadFunnel, then state updates and pruning under
 * the single lock Lk, then Build for each channel, which calls ScriptOf, CardOf and IssueOf. The
 * Note* methods and ResetRound are the only writers of spoken, card and issue history, so advice
 * changes only after a person records an action. Settings, danmu price-question counts and
 * script-library counts come through swappable feeds and are cached for short periods. Every
 * suggestion is switched off once a funnel row is older than FreshSec.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data
{
    /// <summary>
    /// Jarvis 节拍调度 RhythmDirector `RhythmDirector/1` —— 读官方漏斗指标 → 该说哪一类话、
    /// 卡片该不该弹、券和福袋发不发。纯匹配 · 只出建议，发不发由人点一下。
    /// </summary>
    public static class RhythmDirector
    {
        /// <summary>
        /// Age window in seconds for danmu to count as a price question in ReadDanmuAsk; it is also
        /// echoed in the card output.
        /// </summary>
        internal const int AskWindowSec = 120;
        /// <summary>
        /// A funnel row whose Aged exceeds this is stale: Build sets fresh to false, and every
        /// script, card and issue suggestion in that row is turned off.
        /// </summary>
        internal const int FreshSec = 180;
        /// <summary>
        /// Average watch seconds at or above which CardOf may suggest a card for the "stay enough"
        /// reason.
        /// </summary>
        private const int StayEnoughSec = 30;
        /// <summary>
        /// Per-round gates of one coupon and one bag; NoteIssued counts against them and ResetRound
        /// zeroes the counts.
        /// </summary>
        private const int GateCoupon = 1;
        private const int GateBag = 1;
        /// <summary>
        /// Channels not seen in the funnel for this long (6 hours) are dropped by Prune, but only
        /// once more than 32 channels are held.
        /// </summary>
        private const int ChanHoldSec = 21600;

        /// <summary>
        /// Time source for every timestamp here. It defaults to FunnelMonitor's clock so that ages
        /// line up with funnel data, and it is internal so tests can replace it.
        /// </summary>
        internal static Func<DateTime> Clock = () => FunnelMonitor.Clock();
        /// <summary>
        /// One lock guards States, all caches and the config. Methods that hold it call others that
        /// take it again, which works because a C# lock is reentrant on the same thread.
        /// </summary>
        private static readonly object Lk = new();
        /// <summary>
        /// Per-channel state keyed by the funnel key, ignoring case, and created on first use by
        /// StateOf.
        /// </summary>
        private static readonly Dictionary<string, Chan> States = new(StringComparer.OrdinalIgnoreCase);
        /// 弹幕问价计数缓存 channel→(计数,读出时刻) —— 每轮最多读一次弹幕台账（5 秒内复用）。
        private static readonly Dictionary<string, AskCacheRow> AskCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Script-library count cache, tag → (count, read time), reused for LibCacheSec seconds;
        /// failures (-1) are cached too.
        /// </summary>
        private static readonly Dictionary<string, LibCacheRow> LibCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cached settings and the time they were read. _cfgAt starts at MinValue, so the first
        /// CfgOf call always reads the settings.
        /// </summary>
        private static Cfg? _cfg;
        private static DateTime _cfgAt = DateTime.MinValue;
        /// <summary>
        /// Cache lifetimes in seconds, internal and mutable so tests can shorten them.
        /// </summary>
        internal static int CfgCacheSec = 10;
        internal static int AskCacheSec = 5;
        internal static int LibCacheSec = 30;

        /// <summary>工作台偏好读取端口 · 默认读真实库 · 测试可换。</summary>
        internal static Func<string, string> SettingFeed = k =>
        {
            // A failure or a null yields an empty string, which CfgOf treats as no settings,
            // keeping the defaults.
            try { return WorkspaceService.GetSetting(k, "") ?? ""; } catch { return ""; }
        };
        /// <summary>弹幕问价读数端口 · 默认读真实弹幕台账 · 测试可换。</summary>
        internal static Func<string, AskInfo> AskFeed = ReadDanmuAsk;
        /// <summary>当前商品缓存端口 · 默认读真实商品卡 · 测试可换。</summary>
        internal static Func<string> ProductFeed = () =>
        {
            // A failure gives an empty product, which the card output reports as not reported
            // (未上报).
            try { return (StoreService.GetLiveProduct("") ?? "").Trim(); } catch { return ""; }
        };
        /// <summary>话术库计数端口 · 默认读真实话术库 · 测试可换。</summary>
        internal static Func<string, int> LibraryFeed = ReadLibraryCount;

        // ---- 节拍表 ----

        /// <summary>链条各维 · 话术表按这个顺序列出。</summary>
        private static readonly string[] ChainOrder = { "pull", "hold", "call", "push", "coupon", "keep" };
        /// 链条各维 · 话术节拍（秒）
        private static readonly Dictionary<string, int> ChainCadence = new(StringComparer.Ordinal)
        {
            ["pull"] = 75, ["hold"] = 90, ["call"] = 60, ["push"] = 90, ["coupon"] = 120, ["keep"] = 150,
        };
        /// <summary>
        /// Each chain dimension has a display name, a script-library tag for LibraryOf and a
        /// default talk line. hold has an empty tag, so its library count is always -1.
        /// </summary>
        private static readonly Dictionary<string, ChainMeta> ChainMetas = new(StringComparer.Ordinal)
        {
            ["pull"] = new("摇人 · 分享裂变", "摇人话术", "摇人话术：「不要在外面看，来直播间里面看，我们马上就要发福袋了。今天这个福袋，就是给直播间里的家人发的」"),
            ["hold"] = new("福袋憋时长", "", "预告福袋：「再等会儿就发，别走」"),
            ["call"] = new("口令互动", "中控氛围", "口令互动：「打个 1，我看看多少人在」"),
            ["push"] = new("催单 · 秒杀 + 券", "逼单话术", "催单：「今天这个价就这一波，先拍先得」"),
            ["coupon"] = new("券口播", "催付话术", "券到账口播：「领了就能抵，不核销不损失」"),
            ["keep"] = new("保持 · 先别发", "1号链接", "保持带货节奏：讲品 + 报单"),
        };

        /// 保底节拍表 · 只防沉默
        private static readonly BeatDef[] Beats =
        {
            new("greet", "欢迎新进房", "欢迎暖场", 45, 0, "欢迎话术：「刚进来的家人点个关注，一会儿有福利」"),
            new("roll", "点名", "中控氛围", 90, 20, "点名话术：「刚进来的家人在吗？扣个 1 我看看」"),
            new("clock", "报时", "中控氛围", 300, 40, "报时话术：「现在是 X 点 X 分，咱们接着往下讲」"),
            new("count", "点人数", "中控氛围", 180, 100, "点人数话术：「现在直播间 N 位家人，想了解哪一款直接打在公屏上」"),
            new("product", "讲品 · 保底", "1号链接", 120, 60, "讲品话术：「回到 1 号链接，再说一遍这个品」"),
        };

        // ========================= 快照 / 状态 =========================

        /// <summary>GET /api/api/jarvis/rhythm/directives —— 每台手机通道的「这一刻该说什么」。</summary>
        public static object Snapshot()
        {
            // Clock is read once so that every row in this snapshot shares the same "now".
            var now = Clock();
            // The funnel is read before the lock is taken.
            var funnel = ReadFunnel();
            var rows = new List<object>();
            // The first pass records a sighting for every key before Prune runs, so channels
            // present in this snapshot have LastFunnel = now and cannot be pruned in this call.
            lock (Lk)
            {
                foreach (var f in funnel)
                {
                    if (string.IsNullOrWhiteSpace(f.Key)) continue;
                    var st = StateOf(f.Key);
                    // FirstSeen anchors the beat phases in DueIn. It is set only once, so phases
                    // count from the first sighting.
                    if (st.FirstSeen == DateTime.MinValue) st.FirstSeen = now;
                    // Blank channel or device values do not overwrite known ones.
                    if (!string.IsNullOrWhiteSpace(f.Channel)) st.Channel = f.Channel;
                    if (!string.IsNullOrWhiteSpace(f.Device)) st.Device = f.Device;
                    st.LastFunnel = now;
                }
                Prune(now);
                // The second pass builds one row per funnel entry; duplicate keys in the funnel
                // produce duplicate rows that share one Chan.
                foreach (var f in funnel)
                    if (!string.IsNullOrWhiteSpace(f.Key))
                        rows.Add(Build(f, StateOf(f.Key), now));
            }
            // When no phone has reported any channel, ok is false and note says so.
            return new
            {
                now = now.ToString("HH:mm:ss"),
                ok = rows.Count > 0,
                src = "RhythmDirector/1",
                freshSec = FreshSec,
                gateSummary = "一轮 1 券 + 1 福袋",
                verify = "官方数据（手机上报的直播诊断 · 弹幕台账 · 工作台产品卡 · 话术表）",
                rows,
                note = rows.Count > 0 ? "" : "未上报 —— 等手机上报",
            };
        }

        /// <summary>GET /api/api/jarvis/rhythm/status —— 五维链条话术 + 保底节拍表 + 卡片规则 + 券/福袋闸门（只读）。</summary>
        public static object Status()
        {
            // Reports configured values only; it reads no funnel and touches no channel state.
            var cfg = CfgOf();
            return new
            {
                ok = true,
                src = "RhythmDirector/1",
                gate = new { maxCoupon = GateCoupon, maxBag = GateBag, note = "一轮 1 券 + 1 福袋 · 发不发由人点一下" },
                chain = ChainOrder.Select(id => (object)new
                {
                    // Chain dimensions are listed in ChainOrder order, each with its default
                    // cadence.
                    id,
                    name = ChainMetas[id].Name,
                    tag = ChainMetas[id].Tag,
                    defaultCadenceSec = ChainCadence[id],
                }).ToList(),
                beats = Beats.Select(b => (object)new
                {
                    // Each beat is listed with its cadence and phase; the phase is the offset from
                    // first sighting before a never-spoken beat first comes due.
                    id = b.Id, name = b.Name, tag = b.Tag,
                    defaultCadenceSec = b.CadenceSec, phaseSec = b.PhaseSec,
                }).ToList(),
                cardRules = new
                {
                    staySec = StayEnoughSec,
                    loopSec = cfg.CardLoopSec,
                    minGapSec = cfg.CardMinGapSec,
                    hourMax = cfg.CardHourMax,
                    keywords = cfg.CardKeywords,
                    askWindowSec = AskWindowSec,
                },
                intervals = new
                {
                    couponSec = cfg.CouponGapSec,
                    bagSec = cfg.BagGapSec,
                    seckillSec = cfg.SeckillGapSec,
                    seckillMax = cfg.SeckillMax,
                },
            };
        }

        // ========================= 记一笔 =========================

        /// <summary>点「记一笔说了」：channel + themeId。themeId 不在话术/节拍表只记不动节拍。</summary>
        public static object NoteSpoken(string key, string themeId)
        {
            // A blank key is rejected before any state is created, so a bad call leaves no empty
            // channel behind.
            if (string.IsNullOrWhiteSpace(key)) return new { ok = false, error = "缺 key（哪一路）" };
            // Any non-empty theme id is recorded, even one outside the chain and beat tables.
            // ScriptOf only reads table ids, and known tells the caller whether the record will
            // affect the queue.
            var id = (themeId ?? "").Trim();
            if (id.Length == 0) return new { ok = false, error = "缺 themeId" };
            var now = Clock();
            lock (Lk)
            {
                var st = StateOf(key);
                if (st.FirstSeen == DateTime.MinValue) st.FirstSeen = now;
                // Only the latest time per id is kept, and DueIn counts the next cadence from it.
                // For example, greet spoken at 10:00:00 comes due again at 10:00:45.
                st.Spoke[id] = now;
                return new { ok = true, channel = key, themeId = id, at = now.ToString("HH:mm:ss"), known = Known(id) };
            }
        }

        /// <summary>点「记一笔弹过卡」：channel。</summary>
        public static object NoteCard(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return new { ok = false, error = "缺 key（哪一路）" };
            var now = Clock();
            lock (Lk)
            {
                var st = StateOf(key);
                if (st.FirstSeen == DateTime.MinValue) st.FirstSeen = now;
                // LastCard feeds the minimum-gap and loop-gap checks in CardOf.
                st.LastCard = now;
                st.CardTimes.Add(now);
                // CardTimes is a rolling one-hour window. Its count is the hourCount that CardOf
                // compares with CardHourMax.
                st.CardTimes.RemoveAll(t => (now - t).TotalMinutes > 60);
                return new { ok = true, channel = key, at = now.ToString("HH:mm:ss"), hourCount = st.CardTimes.Count };
            }
        }

        /// <summary>点「记一笔发了」：channel + kind（coupon / bag / seckill · 中文同义词同吃）。</summary>
        public static object NoteIssued(string key, string kind)
        {
            if (string.IsNullOrWhiteSpace(key)) return new { ok = false, error = "缺 key（哪一路）" };
            // The kind is normalised by NormKind; an unknown kind returns an error and changes
            // nothing.
            var k = NormKind(kind);
            if (k.Length == 0) return new { ok = false, error = "kind 只能是 coupon / bag / seckill" };
            var now = Clock();
            lock (Lk)
            {
                var st = StateOf(key);
                if (st.FirstSeen == DateTime.MinValue) st.FirstSeen = now;
                // Coupon and bag counts are per round. ResetRound leaves SeckillCount untouched,
                // and IssueOf caps it with SeckillMax.
                if (k == "coupon") { st.RoundCoupon++; st.LastCoupon = now; }
                else if (k == "bag") { st.RoundBag++; st.LastBag = now; }
                else { st.SeckillCount++; st.LastSeckill = now; }
                return new
                {
                    ok = true, channel = key, kind = k,
                    round = st.RoundNo, roundCoupon = st.RoundCoupon, roundBag = st.RoundBag,
                    seckillCount = st.SeckillCount, roundFull = st.RoundCoupon >= GateCoupon && st.RoundBag >= GateBag,
                };
            }
        }

        /// <summary>点「开新一轮」：该通道开下一轮（旧的发放清零 · 闸门是「一轮」的）。</summary>
        public static object ResetRound(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return new { ok = false, error = "缺 key（哪一路）" };
            lock (Lk)
            {
                var st = StateOf(key);
                // A new round zeroes only the coupon and bag counts. The last-issue times stay, so
                // the gap checks in IssueOf still apply across rounds.
                st.RoundNo++;
                st.RoundCoupon = 0;
                st.RoundBag = 0;
                return new { ok = true, channel = key, round = st.RoundNo, roundFull = false };
            }
        }

        // ========================= 节拍 =========================

        private static Chan StateOf(string key)
        {
            // Creates state on the first lookup; callers hold Lk.
            if (!States.TryGetValue(key, out var st)) { st = new Chan { Key = key }; States[key] = st; }
            return st;
        }

        private static void Prune(DateTime now)
        {
            // Nothing is pruned until more than 32 channels are held. Entries created only by the
            // Note* methods or ResetRound keep LastFunnel at MinValue, so they are removed at the
            // first prune that runs.
            if (States.Count <= 32) return;
            var dead = new List<string>();
            foreach (var kv in States)
                if ((now - kv.Value.LastFunnel).TotalSeconds > ChanHoldSec) dead.Add(kv.Key);
            foreach (var d in dead) States.Remove(d);
        }

        /// <summary>一路通道的一行：漏斗读数 + 话术 + 卡片 + 券/福袋/秒杀。</summary>
        private static object Build(Funnel f, Chan st, DateTime now)
        {
            // For example, Aged 200 is above 180, so fresh is false and every suggestion in this
            // row is off. A missing aged field reads as 9999, so such a row is stale too.
            var fresh = f.Aged <= FreshSec;
            // Config is read once per row and shared by the card and issue decisions.
            var cfg = CfgOf();
            return new
            {
                key = f.Key,
                channel = f.Channel,
                device = f.Device,
                ok = true,
                fresh,
                aged = f.Aged,
                funnel = new
                {
                    online = f.Online,
                    exposure = f.Exposure,
                    viewers = f.Viewers,
                    watchSec = f.WatchSec,
                    comments60 = f.Comments60,
                    enters60 = f.Enters60,
                    density = Math.Round(f.Density, 2),
                    samples = f.Samples,
                    ordersThisMinute = f.OrdersThisMinute,
                    exposureCvr = Math.Round(f.ExposureCvr, 2),
                },
                script = ScriptOf(f, st, now, fresh),
                card = CardOf(f, st, now, fresh, cfg),
                issue = IssueOf(f, st, now, fresh, cfg),
                note = fresh ? "" : "官方指标已经 " + f.Aged + " 秒没更新（超 " + FreshSec + " 秒）—— 不拿旧数当此刻，全部建议置为不发",
            };
        }

        /// <summary>话术队列：链条各维 + 保底节拍 · 该说的排前面。</summary>
        private static object ScriptOf(Funnel f, Chan st, DateTime now, bool fresh)
        {
            // At most one dimension is active; null means ChainOf found nothing driving, such as
            // too few samples after the pull check.
            var chain = ChainOf(f);
            var rows = new List<Row>();
            foreach (var id in ChainOrder)
            {
                var meta = ChainMetas[id];
                // The active chain dimension gets tier 0 and the rest get tier 2, while beats use
                // tier 1; the sort below applies tier after due state.
                var active = chain != null && chain.Id == id;
                var r = new Row
                {
                    Id = id, Kind = "chain", Name = meta.Name, Tag = meta.Tag,
                    Cadence = ChainCadence[id], Tier = active ? 0 : 2, Active = active,
                };
                r.Talk = active ? chain!.Talk : meta.Talk;
                r.Why = active ? chain!.Why : NotNeed(id, f);
                var spoken = st.Spoke.TryGetValue(id, out var at);
                r.Source = spoken ? "observed" : "schedule";
                r.LastAgo = spoken ? Ago(at, now) : -1;
                if (active)
                {
                    // The active dimension comes due one cadence after it was last marked spoken,
                    // or at once (phase 0) if it has never been spoken. For example, call spoken
                    // 40 s ago with a cadence of 60 has 20 s left.
                    r.DueInSec = DueIn(spoken ? at : (DateTime?)null, st.FirstSeen, r.Cadence, 0, now);
                    r.Due = fresh && r.DueInSec <= 0;
                }
                else
                {
                    // Inactive dimensions never come due, and -1 makes them sort after rows that
                    // have a countdown.
                    r.DueInSec = -1;
                    r.Due = false;
                }
                // Stale data clears any countdown, so nothing is ranked by old numbers.
                if (!fresh)
                {
                    r.DueInSec = -1;
                    r.Due = false;
                }
                // Number of library scripts tagged for this dimension; -1 when the count is
                // unreadable or the dimension has no tag.
                r.Library = LibraryOf(meta.Tag);
                rows.Add(r);
            }
            foreach (var b in Beats)
            {
                var spoken = st.Spoke.TryGetValue(b.Id, out var at);
                var r = new Row
                {
                    Id = b.Id, Kind = "beat", Name = b.Name, Tag = b.Tag, Talk = b.Talk,
                    Cadence = b.CadenceSec, Tier = 1,
                    Source = spoken ? "observed" : "schedule",
                    LastAgo = spoken ? Ago(at, now) : -1,
                };
                // A never-spoken beat starts at first sighting plus its phase. With a first
                // sighting at 10:00:00, roll (phase 20) is due at 10:00:20 and count (phase 100)
                // at 10:01:40. After that, each beat recurs cadence seconds after it was last
                // marked spoken.
                r.DueInSec = DueIn(spoken ? at : (DateTime?)null, st.FirstSeen, b.CadenceSec, b.PhaseSec, now);
                // Unlike chain rows, a beat becomes active whenever its time arrives, whatever the
                // funnel readings are.
                r.Active = r.DueInSec <= 0;
                r.Due = fresh && r.Active;
                if (!fresh)
                {
                    r.Active = false;
                    r.DueInSec = -1;
                    r.Due = false;
                }
                // The reason is the stale notice, the metric-based BeatWhy when the beat is due,
                // or otherwise the time since it was last spoken and the seconds left.
                r.Why = !fresh
                    ? "官方指标 " + f.Aged + " 秒没更新 —— 不拿旧数排下一条"
                    : r.Due
                        ? BeatWhy(b.Id, f)
                        : "距上次 " + (spoken ? r.LastAgo + " 秒" : "从没说过") + " —— 节拍 " + b.CadenceSec + " 秒没到，还有 " + r.DueInSec + " 秒";
                r.Library = LibraryOf(b.Tag);
                rows.Add(r);
            }
            // Order is due rows first, then lower tier, then sooner countdown (with -1 treated as
            // last), then id. For example, a due beat (tier 1) outranks an active chain row (tier
            // 0) that is not yet due.
            rows.Sort((x, y) =>
            {
                if (x.Due != y.Due) return x.Due ? -1 : 1;
                if (x.Tier != y.Tier) return x.Tier - y.Tier;
                var dx = x.DueInSec < 0 ? int.MaxValue : x.DueInSec;
                var dy = y.DueInSec < 0 ? int.MaxValue : y.DueInSec;
                if (dx != dy) return dx - dy;
                return string.CompareOrdinal(x.Id, y.Id);
            });
            // rows always holds the six chain rows and the five beats, so rows[0] exists; it
            // becomes the next suggestion.
            var top = rows[0];
            var list = rows.Select(r => (object)new
            {
                id = r.Id, kind = r.Kind, name = r.Name, tag = r.Tag, talk = r.Talk, why = r.Why,
                active = r.Active, due = r.Due, dueInSec = r.DueInSec, cadenceSec = r.Cadence,
                lastAgo = r.LastAgo, library = r.Library, source = r.Source, when = When(r.Due, r.DueInSec),
            }).ToList();
            // chain is the active dimension id, or empty when no dimension is driving.
            return new
            {
                ok = true,
                fresh,
                chain = chain == null ? "" : chain.Id,
                next = new
                {
                    id = top.Id, name = top.Name, tag = top.Tag, talk = top.Talk, why = top.Why,
                    due = top.Due, dueInSec = top.DueInSec, library = top.Library, source = top.Source,
                    when = When(top.Due, top.DueInSec),
                },
                rows = list,
                note = !fresh
                    ? "官方指标 " + f.Aged + " 秒没更新 —— 只作参考，别当成此刻"
                    : chain == null
                        ? "五维链条还没驱动（官方分钟样本不足两格）—— 先走保底节拍（欢迎 / 点名 / 报时 / 点人数 / 讲品）"
                        : "",
            };
        }

        /// <summary>漏斗读数 → 这一刻链条该走哪一维 · null = 样本不足、链条没驱动。</summary>
        private static Chain? ChainOf(Funnel f)
        {
            // ReadFunnel always sets Ok, so this only guards against other callers.
            if (f == null || !f.Ok) return null;
            // Pull is checked before the sample count. It fires when there are fewer than 5
            // viewers and ViewersMin is 0, or when the entry rate from exposure is above 0 and
            // below 5 percent. For example, exposure 1000 with ExposureCvr 3 gives pull even when
            // there are many viewers.
            if (!(f.Viewers >= 5 || f.ViewersMin > 0) || (f.Exposure > 0 && f.ExposureCvr > 0 && f.ExposureCvr < 5))
            {
                return new Chain
                {
                    Id = "pull",
                    Talk = ChainMetas["pull"].Talk,
                    Why = f.Exposure > 0
                        ? "曝光 " + f.Exposure + " 次只进来 " + f.Viewers + " 人（进房率 " + N(f.ExposureCvr) + "%）—— 治曝光→点击率"
                        : "这一刻看播只有 " + f.Viewers + " 人（每分钟进场 " + f.Enters60 + " 人）—— 先把人摇进来",
                };
            }
            // The remaining dimensions need at least two minute samples; with fewer, the result is
            // null and only beats run.
            if (f.Samples < 2) return null;
            // The first match wins, in order. For example, WatchSec 12 gives hold even when nobody
            // is commenting, while WatchSec 0 skips hold.
            if (f.WatchSec > 0 && f.WatchSec < 20)
            {
                return new Chain
                {
                    Id = "hold",
                    Talk = ChainMetas["hold"].Talk,
                    Why = "人均停留只有 " + f.WatchSec + " 秒（在场 " + f.Online + " 人 · 看播 " + f.Viewers + " 人）—— 治停留率",
                };
            }
            // Zero comments in the last minute gives call.
            if (f.Comments60 <= 0)
            {
                return new Chain
                {
                    Id = "call",
                    Talk = ChainMetas["call"].Talk,
                    Why = "看播 " + f.Viewers + " 人、这一分钟进场 " + f.Enters60 + " 人，但没人说话（0 条）—— 治互动率",
                };
            }
            // Density at or below 0.15 gives push, density strictly between 0.15 and 1 gives
            // coupon, and density of 1 or more gives keep. For example, 0.15 → push, 0.5 → coupon,
            // 1.0 → keep.
            if (f.Density <= 0.15)
            {
                return new Chain
                {
                    Id = "push",
                    Talk = ChainMetas["push"].Talk,
                    Why = "密度 " + N(f.Density) + " 单/分（本分钟出单 " + f.OrdersThisMinute + "）"
                        + (f.Online > 0 ? "，还有 " + f.Online + " 人在场" : "") + " —— 治成交率（推流的油门）",
                };
            }
            if (f.Density < 1)
            {
                return new Chain
                {
                    Id = "coupon",
                    Talk = ChainMetas["coupon"].Talk,
                    Why = "密度 " + N(f.Density) + " 单/分 偏低（本分钟出单 " + f.OrdersThisMinute + "）—— 发一张券推一轮",
                };
            }
            return new Chain
            {
                Id = "keep",
                Talk = ChainMetas["keep"].Talk,
                Why = "密度 " + N(f.Density) + " 单/分 已经在出单（本分钟 " + f.OrdersThisMinute + " 单）—— 券和福袋留给低谷",
            };
        }

        /// <summary>链条这一维这一刻为什么不用说。</summary>
        private static string NotNeed(string id, Funnel f)
        {
            // With fewer than two samples, every inactive dimension gets the same
            // insufficient-samples notice.
            if (f.Samples < 2)
                return "官方分钟样本还不到两格（" + f.Samples + " 格）—— 链条没驱动，先走保底节拍";
            // Otherwise the text states the reading that kept this dimension inactive; the default
            // case is keep, shown when an earlier dimension won.
            switch (id)
            {
                case "pull": return "进房不差：曝光 " + f.Exposure + " → 看播 " + f.Viewers + " 人（进房率 " + N(f.ExposureCvr) + "%）";
                case "hold": return "人均停留 " + f.WatchSec + " 秒（不低于 20 秒）";
                case "call": return "这一分钟有人说 " + f.Comments60 + " 条话";
                case "push": return "密度 " + N(f.Density) + " 单/分（不在低谷）";
                case "coupon": return "密度 " + N(f.Density) + " 单/分（不在 0.15~1 这一档）";
                default: return "还没到「已经在出单」那一步（密度 " + N(f.Density) + " 单/分）";
            }
        }

        /// <summary>保底节拍到点时的理由。</summary>
        private static string BeatWhy(string id, Funnel f)
        {
            // Called only for due beats on fresh data; the default case serves the product beat.
            switch (id)
            {
                case "greet": return "这一分钟进场 " + f.Enters60 + " 人（看播 " + f.Viewers + " 人）—— 新进来的要有人接";
                case "roll": return "在场 " + f.Online + " 人 · 这一分钟 " + f.Comments60 + " 条话 —— 点个名，把说话的人挑出来";
                case "clock": return "报一次时（在场 " + f.Online + " 人）—— 让此刻进来的人知道讲到哪儿了";
                case "count": return "在场 " + f.Online + " 人 —— 把人数报出来，让刚进来的人知道这儿有人、有人应";
                default: return "讲品保底 —— 每 2 分钟回到品上（密度 " + N(f.Density) + " 单/分）";
            }
        }

        /// <summary>商品卡弹不弹：问价 → 密度低 → 停留够 · 每小时有上限。</summary>
        private static object CardOf(Funnel f, Chan st, DateTime now, bool fresh, Cfg cfg)
        {
            // Card times older than an hour are dropped before counting, so the hourly cap rolls
            // forward even without new NoteCard calls.
            st.CardTimes.RemoveAll(t => (now - t).TotalMinutes > 60);
            var hourCount = st.CardTimes.Count;
            // -1 when no card has been recorded yet, which passes every gap check below.
            var ago = Ago(st.LastCard, now);
            // The ask count comes from the 5-second cache; null means the ledger was unreadable or
            // the row has no channel name.
            var ask = AskOf(f.Channel);
            string product;
            try { product = (ProductFeed() ?? "").Trim(); } catch { product = ""; }
            var due = false;
            var reason = "";
            string why;
            // Branches are checked in order and the first match decides: stale, hourly cap, price
            // question, loop switched off, low density, long enough stay, high density, and
            // otherwise no card.
            if (!fresh)
            {
                why = "官方指标 " + f.Aged + " 秒没更新 —— 不拿旧数决定弹不弹卡";
            }
            else if (hourCount >= cfg.CardHourMax)
            {
                why = "本小时已经弹了 " + hourCount + " 次（上限 " + cfg.CardHourMax + " 次）—— 先别再弹";
            }
            else if (cfg.CardAuto && ask != null && ask.Count > 0)
            {
                // A price question only needs CardMinGapSec (default 30) since the last card. For
                // example, a card 20 s ago means 10 more seconds to wait.
                if (ago >= 0 && ago < cfg.CardMinGapSec)
                {
                    why = "刚弹过（" + ago + " 秒前）—— 最小间隔 " + cfg.CardMinGapSec + " 秒，还差 " + (cfg.CardMinGapSec - ago) + " 秒";
                }
                else
                {
                    due = true;
                    reason = "有人问价";
                    why = "有人问价 —— 近 " + AskWindowSec + " 秒有 " + ask.Count + " 条问价弹幕（命中「" + ask.Keyword + "」，最近一条：" + Clip(ask.Last, 18) + "）";
                }
            }
            else if (!cfg.CardLoop)
            {
                // With looping off, only price questions can trigger a card. With auto off but
                // looping on, the check falls through to the density and stay branches.
                why = "「没人打字循环弹」是关的 —— 只有问价才弹（问价 " + (ask == null ? "未上报" : ask.Count + " 条") + " · 停留 " + f.WatchSec + " 秒）";
            }
            else if (f.Samples >= 2 && f.Density <= 0.15)
            {
                // At low density the card repeats every CardLoopSec. For example, with a loop of
                // 120 and a card 90 s ago, it is not yet due.
                if (ago >= 0 && ago < cfg.CardLoopSec)
                {
                    why = "密度 " + N(f.Density) + " 在低谷，但 " + ago + " 秒前刚弹过 —— 间隔 " + cfg.CardLoopSec + " 秒没到";
                }
                else
                {
                    due = true;
                    reason = "密度低";
                    why = "密度 " + N(f.Density) + " 单/分 在低谷（本分钟出单 " + f.OrdersThisMinute + "）—— 把商品卡推到人眼前（间隔 " + cfg.CardLoopSec + " 秒）";
                }
            }
            else if (f.WatchSec >= StayEnoughSec)
            {
                // Stay-based cards wait twice the loop interval. With a loop of 120, a card shown
                // 150 s ago still blocks until 240 s have passed.
                if (ago >= 0 && ago < cfg.CardLoopSec * 2)
                {
                    why = "人均停留 " + f.WatchSec + " 秒，但这一轮已经弹过（" + ago + " 秒前）—— 不用反复弹";
                }
                else
                {
                    due = true;
                    reason = "停留够";
                    why = "人均停留 " + f.WatchSec + " 秒（≥ " + StayEnoughSec + " 秒）—— 讲到点上了，弹一次卡";
                }
            }
            else if (f.Samples >= 2 && f.Density >= 1)
            {
                // High density never suggests a card.
                why = "密度 " + N(f.Density) + " 单/分 已经在出单（本分钟 " + f.OrdersThisMinute + " 单）—— 别打断讲品节奏";
            }
            else
            {
                why = "没到弹卡条件（问价 " + (ask == null ? "未上报" : ask.Count + " 条") + " · 停留 " + f.WatchSec + " 秒 · 分钟样本 " + f.Samples + " 格）";
            }
            if (!fresh) due = false;
            return new
            {
                due,
                reason,
                why,
                product,
                productSrc = product.Length > 0 ? "工作台产品卡" : "未上报",
                lastAgo = ago,
                hourCount,
                hourMax = cfg.CardHourMax,
                loopSec = cfg.CardLoopSec,
                minGapSec = cfg.CardMinGapSec,
                staySec = StayEnoughSec,
                askCount = ask == null ? -1 : ask.Count,
                askWindowSec = AskWindowSec,
                askKeyword = ask == null ? "" : ask.Keyword,
                keywords = cfg.CardKeywords,
            };
        }

        /// <summary>券 / 福袋 / 秒杀 发不发 · 闸门一轮 1 券 + 1 福袋 · 只出建议。</summary>
        private static object IssueOf(Funnel f, Chan st, DateTime now, bool fresh, Cfg cfg)
        {
            // These flags use ChainOf's thresholds but are computed separately, so bag and seckill
            // advice can apply while another chain dimension is active. needHold and needCall here
            // need people but not two samples.
            var hasPeople = f.Viewers >= 5 || f.ViewersMin > 0;
            var needPull = !hasPeople || (f.Exposure > 0 && f.ExposureCvr > 0 && f.ExposureCvr < 5);
            var needHold = hasPeople && f.WatchSec > 0 && f.WatchSec < 20;
            var needCall = hasPeople && f.Comments60 <= 0;
            var sampled = f.Samples >= 2;
            // With fewer than two samples, low, mid and high are all false, which sends the coupon
            // to the waiting-for-samples branch.
            var low = sampled && f.Density <= 0.15;
            var mid = sampled && f.Density > 0.15 && f.Density < 1;
            var high = sampled && f.Density >= 1;
            // roundFull is only reported; each gate is checked separately below.
            var roundFull = st.RoundCoupon >= GateCoupon && st.RoundBag >= GateBag;
            var couponAgo = Ago(st.LastCoupon, now);
            var bagAgo = Ago(st.LastBag, now);
            var seckillAgo = Ago(st.LastSeckill, now);
            var stale = "官方指标 " + f.Aged + " 秒没更新 —— 不拿旧数决定发不发";

            var couponGo = false;
            string couponWhy;
            // The coupon check order is stale, gate, high density, then gap; a coupon is suggested
            // in both low and mid density. For example, with CouponGapSec 60 and the last coupon
            // 45 s ago, it is not yet due.
            if (!fresh)
                couponWhy = stale;
            else if (st.RoundCoupon >= GateCoupon)
                couponWhy = "本轮已经发过 1 张券 —— 闸门「一轮 1 券 + 1 福袋」已记满";
            else if (high)
                couponWhy = "密度 " + N(f.Density) + " 单/分 已经在出单 —— 券留给低谷，现在别发";
            else if (low || mid)
            {
                if (couponAgo >= 0 && couponAgo < cfg.CouponGapSec)
                    couponWhy = "距上次发券 " + couponAgo + " 秒 —— 间隔 " + cfg.CouponGapSec + " 秒没到";
                else
                {
                    couponGo = true;
                    couponWhy = low
                        ? "密度 " + N(f.Density) + " 单/分 在低谷（本分钟出单 " + f.OrdersThisMinute + " · 在场 " + f.Online + " 人）—— 发一张券推一轮"
                        : "密度 " + N(f.Density) + " 单/分 偏低（0.15~1）—— 发一张券推一轮";
                }
            }
            else
                couponWhy = "等样本 —— 官方分钟样本还不到两格（" + f.Samples + " 格）";

            var bagGo = false;
            string bagWhy;
            if (!fresh)
                bagWhy = stale;
            else if (st.RoundBag >= GateBag)
                bagWhy = "本轮已经发过 1 个福袋 —— 闸门「一轮 1 券 + 1 福袋」已记满";
            else if (!(needPull || needHold || needCall))
                bagWhy = "这一刻不需要：在场 " + f.Online + " 人 · 停留 " + f.WatchSec + " 秒 · 这一分钟 " + f.Comments60 + " 条话（密度 " + N(f.Density) + " 单/分）—— 福袋是摇人 / 憋时长 / 拉评论用的";
            else if (bagAgo >= 0 && bagAgo < cfg.BagGapSec)
                bagWhy = "距上次发福袋 " + bagAgo + " 秒 —— 间隔 " + cfg.BagGapSec + " 秒没到";
            else
            {
                bagGo = true;
                // The reason follows the priority pull, then hold, then call. For example, with 3
                // viewers the pull text is shown even when nobody comments.
                bagWhy = needPull
                    ? "进房不理想（曝光 " + f.Exposure + " → 看播 " + f.Viewers + " 人）—— 用福袋摇人：「不要在外面看，来直播间里面看，我们马上就要发福袋了。今天这个福袋，就是给直播间里的家人发的」"
                    : needHold
                        ? "人均停留只有 " + f.WatchSec + " 秒 —— 用福袋憋时长：「再等会儿就发，别走」"
                        : "有人（看播 " + f.Viewers + " 人）但这一分钟没人说话（0 条）—— 口令互动福袋：「打个 1，我看看多少人在」";
            }

            var seckillGo = false;
            string seckillWhy;
            // A seckill needs low density and someone online, stays under SeckillMax, and respects
            // SeckillGapSec (default 300 s).
            if (!fresh)
                seckillWhy = stale;
            else if (!low)
                seckillWhy = sampled
                    ? "密度 " + N(f.Density) + " 单/分 不在低谷 —— 冷场才补库存，先不动"
                    : "等样本 —— 官方分钟样本还不到两格（" + f.Samples + " 格）";
            else if (f.Online <= 0)
                seckillWhy = "冷场不补 —— 这一刻没人在场（在场 0 人）";
            else if (st.SeckillCount >= cfg.SeckillMax)
                seckillWhy = "本场已经补了 " + st.SeckillCount + " 次（上限 " + cfg.SeckillMax + " 次）";
            else if (seckillAgo >= 0 && seckillAgo < cfg.SeckillGapSec)
                seckillWhy = "距上次秒杀 " + seckillAgo + " 秒 —— 间隔 " + cfg.SeckillGapSec + " 秒没到";
            else
            {
                seckillGo = true;
                seckillWhy = "密度 " + N(f.Density) + " 单/分 在低谷、还有 " + f.Online + " 人在场 —— 补一波库存配合催单";
            }

            // A final guard so stale data never yields go = true for any kind.
            if (!fresh)
            {
                couponGo = false;
                bagGo = false;
                seckillGo = false;
            }
            return new
            {
                roundFull,
                round = st.RoundNo,
                gate = "一轮 1 券 + 1 福袋",
                coupon = new
                {
                    kind = "coupon", name = "券", go = couponGo, why = couponWhy,
                    count = st.RoundCoupon + "/" + GateCoupon, gapSec = cfg.CouponGapSec, lastAgo = couponAgo,
                    rule = "0.15 < 密度 < 1 发一张；密度 ≤ 0.15 催单时同发；已经在出单不发",
                },
                bag = new
                {
                    kind = "bag", name = "福袋", go = bagGo, why = bagWhy,
                    count = st.RoundBag + "/" + GateBag, gapSec = cfg.BagGapSec, lastAgo = bagAgo,
                    rule = "没人 / 进房率低 → 摇人；停留 < 20 秒 → 憋时长；有人没人说话 → 口令互动",
                },
                seckill = new
                {
                    kind = "seckill", name = "秒杀", go = seckillGo, why = seckillWhy,
                    count = st.SeckillCount, max = cfg.SeckillMax, gapSec = cfg.SeckillGapSec, lastAgo = seckillAgo,
                    rule = "密度 ≤ 0.15 且有人在场才补；本场上限 " + cfg.SeckillMax + " 次",
                },
                note = "⛔ 只出建议 —— 发不发由人点一下；闸门恒为「一轮 1 券 + 1 福袋」",
            };
        }

        // ========================= 读数（FunnelMonitor 同源 · 弹幕台账 · 产品卡片 · 话术表）=========================

        /// <summary>官方漏斗 = FunnelMonitor.Snapshot 的 channels 表 · 本模块不定义第二个漏斗。</summary>
        private static List<Funnel> ReadFunnel()
        {
            // Any exception ends the read and returns the channels parsed so far.
            var list = new List<Funnel>();
            try
            {
                // FunnelMonitor.Snapshot's result is serialized and re-parsed so that its fields
                // can be read by name, whatever its runtime type.
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(FunnelMonitor.Snapshot()));
                JsonElement arr;
                if (!doc.RootElement.TryGetProperty("channels", out arr)
                    || arr.ValueKind != JsonValueKind.Array) return list;
                foreach (var el in arr.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object) continue;
                    // Missing numeric fields read as 0, except aged, which reads as 9999 so the
                    // row counts as stale.
                    var f = new Funnel
                    {
                        Ok = true,
                        Key = Str(el, "key"),
                        Channel = Str(el, "channel"),
                        Device = Str(el, "device"),
                        Aged = Int(el, "aged", 9999),
                        Online = Int(el, "online"),
                        Exposure = Int(el, "exposure"),
                        Viewers = Int(el, "viewers"),
                        WatchSec = Int(el, "watchSec"),
                        Comments60 = Int(el, "comments60"),
                        Enters60 = Int(el, "enters60"),
                        ViewersMin = Int(el, "viewersMin"),
                        Samples = Int(el, "samples"),
                        OrdersThisMinute = Int(el, "ordersThisMinute"),
                        ExposureCvr = Dbl(el, "exposureCvr"),
                        Density = Dbl(el, "density"),
                    };
                    // Rows without a key are skipped, which matches the blank-key filter in
                    // Snapshot.
                    if (f.Key.Length == 0) continue;
                    list.Add(f);
                }
            }
            catch { }
            return list;
        }

        // ========================= 卡片 / 券 / 福袋 配置（设置改这里 · 每轮读 · 10 秒缓存）=========================

        private static Cfg CfgOf()
        {
            var now = Clock();
            lock (Lk)
            {
                // The cached config is served for CfgCacheSec seconds; for example, config read at
                // 10:00:00 is reused until 10:00:10.
                if (_cfg != null && (now - _cfgAt).TotalSeconds < CfgCacheSec) return _cfg!;
                var c = new Cfg();
                try
                {
                    // Settings are JSON stored under studio_issue, with values inside a data
                    // object; any other shape leaves the defaults.
                    var raw = SettingFeed("studio_issue");
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        using var doc = JsonDocument.Parse(raw);
                        JsonElement cfg;
                        if (doc.RootElement.ValueKind == JsonValueKind.Object
                            && doc.RootElement.TryGetProperty("data", out cfg) && cfg.ValueKind == JsonValueKind.Object)
                        {
                            // Only the keywords, the auto and loop switches, the loop interval and
                            // the coupon gap come from settings. The hour cap, minimum gap, bag
                            // and seckill intervals and seckill max keep their Cfg defaults.
                            var kw = Str(cfg, "cardKeywords").Trim();
                            if (kw.Length > 0) c.CardKeywords = kw;
                            c.CardAuto = Bool(cfg, "cardAutoOn", c.CardAuto);
                            c.CardLoop = Bool(cfg, "cardLoopOn", c.CardLoop);
                            // Ranges are clamped: loop 10–1800 s, and coupon gap (from
                            // cooldownSec) 5–3600 s. For example, cardLoopSec 3 becomes 10.
                            c.CardLoopSec = Clamp(Int(cfg, "cardLoopSec", c.CardLoopSec), 10, 1800);
                            c.CouponGapSec = Clamp(Int(cfg, "cooldownSec", c.CouponGapSec), 5, 3600);
                        }
                    }
                }
                catch { }
                // Defaults are cached too when the setting is missing or unparsable, so it is not
                // re-read for CfgCacheSec.
                _cfg = c;
                _cfgAt = now;
                return c;
            }
        }

        // ---- 弹幕问价 · 最近 2 分钟 · 关键词自配 ----

        /// <summary>话术库里该标签的条数 · 30 秒缓存 · 读不到 → -1。</summary>
        private static int LibraryOf(string? tag)
        {
            // The hold dimension has an empty tag, so it reports -1 without a lookup.
            if (string.IsNullOrWhiteSpace(tag)) return -1;
            var now = Clock();
            lock (Lk)
            {
                if (LibCache.TryGetValue(tag!, out var row) && (now - row.At).TotalSeconds < LibCacheSec)
                    return row.N;
                int n;
                // A feed failure caches -1 for the full LibCacheSec as well.
                try { n = LibraryFeed(tag!); } catch { n = -1; }
                LibCache[tag!] = new LibCacheRow { At = now, N = n };
                return n;
            }
        }

        /// <summary>公屏最近 2 分钟的问价读数 · null = 读不到。</summary>
        internal sealed class AskInfo { public int Count { get; set; } public string Last { get; set; } = ""; public string Keyword { get; set; } = ""; }

        private static AskInfo? AskOf(string? channel)
        {
            if (string.IsNullOrWhiteSpace(channel)) return null;
            var now = Clock();
            lock (Lk)
            {
                // Null results are cached too, so an unreadable ledger is retried only after
                // AskCacheSec.
                if (AskCache.TryGetValue(channel!, out var row) && (now - row.At).TotalSeconds < AskCacheSec)
                    return row.Ask;
                AskInfo? a;
                try { a = AskFeed(channel!); } catch { a = null; }
                AskCache[channel!] = new AskCacheRow { At = now, Ask = a };
                return a;
            }
        }

        /// <summary>真实弹幕台账读数 · 只看最近 2 分钟命中问价关键词的弹幕。</summary>
        private static AskInfo ReadDanmuAsk(string channel)
        {
            try
            {
                // CfgOf is re-entered here while AskOf holds Lk, so the keywords follow the cached
                // settings.
                var keys = Keywords(CfgOf().CardKeywords);
                var now = Clock();
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(
                    ConsoleService.DanmuList(channel, 0, 300)));
                JsonElement arr;
                // A missing items array counts as zero questions, not as unreadable.
                if (!doc.RootElement.TryGetProperty("items", out arr) || arr.ValueKind != JsonValueKind.Array)
                    return new AskInfo { Count = 0 };
                var ask = new AskInfo { Count = 0 };
                var minAge = int.MaxValue;
                foreach (var el in arr.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object) continue;
                    var text = Str(el, "t").Trim();
                    if (text.Length == 0) continue;
                    var age = AgeOfClock(Str(el, "at"), now);
                    // Only messages with a parseable time within AskWindowSec count; an
                    // unparseable time gives -1 and the message is skipped.
                    if (age < 0 || age > AskWindowSec) continue;
                    // Takes the first configured keyword found anywhere in the text, ignoring
                    // case; for example, text containing 链接 matches 链接.
                    var kw = keys.FirstOrDefault(k => text.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (kw == null) continue;
                    ask.Count++;
                    // Last and Keyword come from the newest matching message (smallest age),
                    // whatever the ledger order; on a tie, the earlier entry is kept.
                    if (age < minAge) { minAge = age; ask.Last = text; ask.Keyword = kw; }
                }
                return ask;
            }
            catch { return null!; }
        }

        /// <summary>问价关键词 · 设置可改 · 空/读不到 → 内置一套「问价」词。</summary>
        private static string[] Keywords(string raw)
        {
            // Splits on ASCII and full-width separators and on spaces, then trims and removes
            // duplicates. For example, "链接, 怎么买|链接" gives 链接 and 怎么买.
            var arr = (raw ?? "").Split(new[] { '|', '，', ',', '、', ' ', '/', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToArray();
            // An empty result falls back to the built-in list, which matches the Cfg default
            // keywords.
            return arr.Length == 0 ? new[] { "链接", "怎么买", "下单", "多少钱" } : arr;
        }

        /// <summary>HH:mm[:ss] 格式的 clock 串距今天这一秒的差 · 解析不出来 → -1（不当新鲜数）。</summary>
        private static int AgeOfClock(string text, DateTime now)
        {
            if (string.IsNullOrWhiteSpace(text)) return -1;
            var p = text.Trim().Split(':');
            if (p.Length < 2) return -1;
            // Hours and minutes must parse. An unparsable seconds part leaves s at 0, because
            // TryParse sets its out value to 0 on failure.
            if (!int.TryParse(p[0], out var h) || !int.TryParse(p[1], out var m)) return -1;
            var s = 0;
            if (p.Length > 2) int.TryParse(p[2], out s);
            // An out-of-range part rejects the whole value.
            if (h < 0 || h > 23 || m < 0 || m > 59 || s < 0 || s > 59) return -1;
            var t = new DateTime(now.Year, now.Month, now.Day, h, m, s);
            // Times more than 60 s ahead are taken as yesterday. At 00:00:30, "23:59:50" becomes
            // the previous day, giving an age of 40.
            if (t > now.AddSeconds(60)) t = t.AddDays(-1); // 跨过午夜的晚讯
            var age = (int)(now - t).TotalSeconds;
            // Times up to 60 s ahead clamp to age 0, so small clock skew still counts as recent.
            return age < 0 ? 0 : age;
        }

        /// <summary>话术库条数：按 category / rhythm 名字数。读不到 → -1。</summary>
        private static int ReadLibraryCount(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return -1;
            try
            {
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                // Counts scripts whose category name or rhythm equals the tag. The tag is bound as
                // a parameter, and any error gives -1.
                cmd.CommandText = "SELECT COUNT(*) FROM scripts s JOIN categories c ON c.id = s.category_id "
                                + "WHERE c.name = $t OR c.rhythm = $t";
                cmd.Parameters.AddWithValue("$t", tag);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch { return -1; }
        }

        // ========================= 工具 =========================

        /// <summary>这条话术/节拍是不是表里的（表外的只能记一笔说了 · 不进队列）。</summary>
        private static bool Known(string id) =>
            ChainOrder.Contains(id) || Beats.Any(b => b.Id == id);

        /// <summary>
        /// Label for a row: due now, a countdown, or not applicable when DueInSec is -1.
        /// </summary>
        private static string When(bool due, int dueInSec) =>
            due ? "现在就说" : dueInSec >= 0 ? ("还有 " + dueInSec + " 秒") : "不适用";

        /// <summary>
        /// The next due time is last spoken plus cadence, or first seen plus phase if never spoken.
        /// The result is the seconds left rounded up, and 0 once reached; for example, 12.3 s left
        /// gives 13.
        /// </summary>
        private static int DueIn(DateTime? spoken, DateTime firstSeen, int cadenceSec, int phaseSec, DateTime now)
        {
            var first = spoken is { } f ? f.AddSeconds(cadenceSec) : firstSeen.AddSeconds(phaseSec);
            var s = (first - now).TotalSeconds;
            return s <= 0 ? 0 : (int)Math.Ceiling(s);
        }

        /// <summary>
        /// -1 means never; otherwise the seconds are rounded to the nearest whole. Every lastAgo
        /// and gap check uses this.
        /// </summary>
        private static int Ago(DateTime at, DateTime now) =>
            at == DateTime.MinValue ? -1 : (int)Math.Round((now - at).TotalSeconds);

        /// <summary>
        /// Accepts the English ids (case ignored) and the Chinese synonyms, and "gift" also maps to
        /// bag. Anything else gives an empty string, which NoteIssued rejects.
        /// </summary>
        private static string NormKind(string kind)
        {
            switch ((kind ?? "").Trim().ToLowerInvariant())
            {
                case "coupon": case "券": case "优惠券": return "coupon";
                case "bag": case "gift": case "福袋": case "抽奖": return "bag";
                case "秒杀": case "seckill": return "seckill";
                default: return "";
            }
        }

        /// <summary>
        /// Formats with up to two decimals in the invariant culture: 0.5 → "0.5", 0.333 → "0.33", 2
        /// → "2".
        /// </summary>
        private static string N(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
        /// <summary>
        /// Line breaks become spaces, then text longer than max is cut and marked with an ellipsis;
        /// a 20-character message with max 18 keeps 18 characters plus "…".
        /// </summary>
        private static string Clip(string? s, int max)
        {
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= max ? s : (s.Substring(0, max) + "…");
        }

        /// <summary>
        /// Strings are returned as they are and numbers as their raw JSON text; anything else, or a
        /// missing field, gives an empty string.
        /// </summary>
        private static string Str(JsonElement o, string name)
        {
            JsonElement v;
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out v)) return "";
            if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
            if (v.ValueKind == JsonValueKind.Number) return v.ToString();
            return "";
        }

        /// <summary>
        /// Accepts whole JSON numbers that fit in Int32, or integer strings; 12.5 or a missing
        /// field returns def.
        /// </summary>
        private static int Int(JsonElement o, string name, int def = 0)
        {
            JsonElement v;
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out v)) return def;
            int n;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out n)) return n;
            if (v.ValueKind == JsonValueKind.String
                && int.TryParse(v.GetString(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out n)) return n;
            return def;
        }

        /// <summary>
        /// Accepts any JSON number or a float string parsed in the invariant culture; otherwise
        /// returns def.
        /// </summary>
        private static double Dbl(JsonElement o, string name, double def = 0)
        {
            JsonElement v;
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out v)) return def;
            double n;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out n)) return n;
            if (v.ValueKind == JsonValueKind.String
                && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out n)) return n;
            return def;
        }

        /// <summary>
        /// Accepts JSON booleans, integers (nonzero is true), and the strings 1/true/on and
        /// 0/false/off; anything else keeps def.
        /// </summary>
        private static bool Bool(JsonElement o, string name, bool def = false)
        {
            JsonElement v;
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out v)) return def;
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
            int n;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out n)) return n != 0;
            if (v.ValueKind == JsonValueKind.String)
            {
                var s = (v.GetString() ?? "").Trim().ToLowerInvariant();
                if (s == "1" || s == "true" || s == "on") return true;
                if (s == "0" || s == "false" || s == "off") return false;
            }
            return def;
        }

        // ========================= 内部类型 =========================

        private sealed class Chan
        {
            /// <summary>
            /// Coupon and bag counts for the current round, zeroed by ResetRound; SeckillCount
            /// survives new rounds.
            /// </summary>
            public int RoundCoupon;
            public int RoundBag;
            public int SeckillCount;
            /// <summary>
            /// Key is the States key. Channel is the name passed to AskOf for ask counts.
            /// </summary>
            public string Key = "";
            public string Channel = "";
            public string Device = "";
            /// <summary>
            /// FirstSeen anchors beat phases, and LastFunnel drives pruning; both are MinValue
            /// until set.
            /// </summary>
            public DateTime FirstSeen = DateTime.MinValue;
            public DateTime LastFunnel = DateTime.MinValue;
            /// <summary>
            /// Latest spoken time per theme id. These ids are case-sensitive, unlike the States
            /// keys.
            /// </summary>
            public readonly Dictionary<string, DateTime> Spoke = new(StringComparer.Ordinal);
            public DateTime LastCard = DateTime.MinValue;
            /// <summary>
            /// Card times within the last hour, trimmed by NoteCard and CardOf.
            /// </summary>
            public readonly List<DateTime> CardTimes = new();
            /// <summary>
            /// Round numbers start at 1 and only increase.
            /// </summary>
            public int RoundNo = 1;
            /// <summary>
            /// MinValue means never, which Ago turns into -1.
            /// </summary>
            public DateTime LastCoupon = DateTime.MinValue;
            public DateTime LastBag = DateTime.MinValue;
            public DateTime LastSeckill = DateTime.MinValue;
        }

        private sealed class Funnel
        {
            /// <summary>
            /// Set to true for every row ReadFunnel parses.
            /// </summary>
            public bool Ok;
            public int Online;
            public int Exposure;
            public int Viewers;
            public int WatchSec;
            public int Comments60;
            public int Enters60;
            /// <summary>
            /// A value above 0 counts as having people even when Viewers is under 5.
            /// </summary>
            public int ViewersMin;
            /// <summary>
            /// Two or more samples are needed for density-based and most chain decisions.
            /// </summary>
            public int Samples;
            public int OrdersThisMinute;
            public double ExposureCvr;
            public double Density;
            public string Key = "";
            public string Channel = "";
            public string Device = "";
            /// <summary>
            /// The default of 9999 keeps a row stale when its aged field is missing.
            /// </summary>
            public int Aged = 9999;
        }

        private sealed class ChainMeta
        {
            /// <summary>
            /// Immutable metadata for one chain dimension, read by ScriptOf and Status.
            /// </summary>
            public ChainMeta(string name, string tag, string talk)
            {
                Name = name;
                Tag = tag;
                Talk = talk;
            }
            public string Name { get; }
            public string Tag { get; }
            public string Talk { get; }
        }

        private sealed class BeatDef
        {
            /// <summary>
            /// PhaseSec offsets a never-spoken beat's first due time from the channel's first
            /// sighting.
            /// </summary>
            public BeatDef(string id, string name, string tag, int cadenceSec, int phaseSec, string talk)
            {
                Id = id;
                Name = name;
                Tag = tag;
                CadenceSec = cadenceSec;
                PhaseSec = phaseSec;
                Talk = talk;
            }
            public string Id { get; }
            public string Name { get; }
            public string Tag { get; }
            public int CadenceSec { get; }
            public int PhaseSec { get; }
            public string Talk { get; }
        }

        private sealed class Chain
        {
            /// <summary>
            /// Id is one of the ChainOrder ids, and Why explains which reading chose it.
            /// </summary>
            public string Id = "";
            public string Why = "";
            public string Talk = "";
        }

        private sealed class Row
        {
            /// <summary>
            /// Active marks the driving chain dimension or a beat whose time has come; Due also
            /// requires fresh data.
            /// </summary>
            public bool Active;
            public bool Due;
            public int Cadence;
            /// <summary>
            /// Tier 0 is the active chain dimension, 1 a beat, 2 an inactive chain dimension.
            /// </summary>
            public int Tier;
            public string Id = "";
            public string Name = "";
            public string Tag = "";
            public string Talk = "";
            public string Why = "";
            public string Kind = "chain";
            public string Source = "schedule";
            /// <summary>
            /// A -1 default means not applicable, unreadable or never.
            /// </summary>
            public int DueInSec = -1;
            public int Library = -1;
            public int LastAgo = -1;
        }

        private sealed class Cfg
        {
            /// <summary>
            /// Defaults; CfgOf overrides only some of them from settings.
            /// </summary>
            public bool CardAuto = true;
            public bool CardLoop = true;
            public int CardLoopSec = 120;
            public int CardHourMax = 12;
            public int CardMinGapSec = 30;
            public int CouponGapSec = 60;
            public int BagGapSec = 120;
            public int SeckillGapSec = 300;
            public int SeckillMax = 6;
            public string CardKeywords = "链接|怎么买|下单|多少钱";
        }

        private sealed class AskCacheRow
        {
            /// <summary>
            /// Ask may be null, and a null is cached like any other result.
            /// </summary>
            public DateTime At;
            public AskInfo? Ask;
        }

        private sealed class LibCacheRow
        {
            /// <summary>
            /// N may be -1 when the count could not be read.
            /// </summary>
            public DateTime At;
            public int N;
        }
    }
}
