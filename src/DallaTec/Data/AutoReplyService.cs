/*
 * Decides whether a live comment deserves a spoken answer and sends it off without blocking the
 * caller. OnDanmu filters each comment (self-echo, the on/off setting, the question and store-fact
 * word lists, then a per-channel cooldown kept in LastAt). It then claims the channel in
 * _busyChans with a fresh token, and a background job either speaks a learned answer or asks
 * LiveReplyService for a reply. A comment arriving while its channel is busy is parked in
 * _pending, and it is replayed when the job finishes or when a 180-second watchdog frees the
 * channel. Counters, cooldown times and the latest question, answer and error are saved through
 * StudioState: the static constructor registers Snapshot and calls Load, and Persist marks the
 * "reply" entry dirty.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace DallaTec.Data;

/// <summary>
/// 【直播自动回答】听弹幕：观众发问 → 主播声音说出答复。
/// 先匹配弹幕学习得到的答案；不匹配再交给 LiveReplyService 生成回复。
/// </summary>
public static class AutoReplyService
{
    /// <summary>
    /// Guards LastAt and the _last* fields; the counters are updated with Interlocked instead.
    /// </summary>
    private static readonly object Locker = new();
    /// <summary>
    /// Channel → time a comment was last accepted there. It is stamped on acceptance, before the
    /// reply runs, and it drives the cooldown check in OnDanmu.
    /// </summary>
    private static readonly Dictionary<string, DateTime> LastAt = new();

    /// <summary>
    /// Any failure here is swallowed, so the class still loads and simply starts with empty state.
    /// </summary>
    static AutoReplyService()
    {
        try { StudioState.Init(); StudioState.Register("reply", Snapshot); Load(); } catch { }
    }
    /// <summary>
    /// Only flags the "reply" entry in StudioState, and swallows errors so storage problems never
    /// break the reply path.
    /// </summary>
    private static void Persist() { try { StudioState.MarkDirty("reply"); } catch { } }
    /// <summary>
    /// Key names must match the ones Load reads. Timestamps use the invariant round-trip "o" format
    /// so Load can parse them back with RoundtripKind; a _lastAt of MinValue means "never" and is
    /// written as an empty string, which Load skips.
    /// </summary>
    private static object Snapshot()
    {
        lock (Locker)
        {
            var dt = new Dictionary<string, string>();
            foreach (var kv in LastAt) dt[kv.Key] = kv.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            return new
            {
                last_at = dt,
                answered = Interlocked.Read(ref _answered),
                skipped = Interlocked.Read(ref _skipped),
                skipped_gap = Interlocked.Read(ref _skippedGap),
                skipped_not_question = Interlocked.Read(ref _skippedNotQ),
                skipped_busy = Interlocked.Read(ref _skippedBusy),
                hit_answered = Interlocked.Read(ref _hitAnswered),
                last_q = _lastQ,
                last_nick = _lastNick,
                last_a = _lastA,
                last_err = _lastErr,
                last_at_ts = _lastAt == DateTime.MinValue ? "" : _lastAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
            };
        }
    }

    /// <summary>
    /// Restores each field on its own: a missing field, one of the wrong JSON kind or one that
    /// cannot be parsed keeps its default, and any exception leaves whatever was already restored.
    /// </summary>
    private static void Load()
    {
        try
        {
            var saved = StudioState.Get("reply");
            if (!saved.HasValue) return;
            var root = saved.Value;
            if (root.ValueKind != JsonValueKind.Object) return;
            if (root.TryGetProperty("last_at", out var la) && la.ValueKind == JsonValueKind.Object)
            {
                lock (Locker)
                {
                    foreach (var p in la.EnumerateObject())
                    {
                        // Entries that are not strings or cannot be parsed are dropped without a
                        // message.
                        var s = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : null;
                        if (!string.IsNullOrEmpty(s) && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var at))
                            LastAt[p.Name] = at;
                    }
                }
            }
            long n;
            // Saved counters replace the in-memory values rather than being added to them.
            if (root.TryGetProperty("answered", out var eAnswered) && eAnswered.TryGetInt64(out n)) Interlocked.Exchange(ref _answered, n);
            if (root.TryGetProperty("skipped", out var eSkipped) && eSkipped.TryGetInt64(out n)) Interlocked.Exchange(ref _skipped, n);
            if (root.TryGetProperty("skipped_gap", out var eGap) && eGap.TryGetInt64(out n)) Interlocked.Exchange(ref _skippedGap, n);
            if (root.TryGetProperty("skipped_not_question", out var eNotQ) && eNotQ.TryGetInt64(out n)) Interlocked.Exchange(ref _skippedNotQ, n);
            if (root.TryGetProperty("skipped_busy", out var eBusy) && eBusy.TryGetInt64(out n)) Interlocked.Exchange(ref _skippedBusy, n);
            if (root.TryGetProperty("hit_answered", out var eHit) && eHit.TryGetInt64(out n)) Interlocked.Exchange(ref _hitAnswered, n);
            lock (Locker)
            {
                if (root.TryGetProperty("last_q", out var q) && q.ValueKind == JsonValueKind.String) _lastQ = q.GetString() ?? "";
                if (root.TryGetProperty("last_nick", out var nk) && nk.ValueKind == JsonValueKind.String) _lastNick = nk.GetString() ?? "";
                if (root.TryGetProperty("last_a", out var a) && a.ValueKind == JsonValueKind.String) _lastA = a.GetString() ?? "";
                if (root.TryGetProperty("last_err", out var er) && er.ValueKind == JsonValueKind.String) _lastErr = er.GetString() ?? "";
                if (root.TryGetProperty("last_at_ts", out var ts) && ts.ValueKind == JsonValueKind.String)
                {
                    var s = ts.GetString();
                    if (!string.IsNullOrEmpty(s) && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var at))
                        _lastAt = at;
                }
            }
        }
        catch { }
    }

    /// <summary>过滤统计。</summary>
    private static long _answered, _skipped, _skippedGap, _skippedNotQ, _skippedBusy, _hitAnswered;
    /// <summary>
    /// Each claim gets a unique token from _busySeq. Releasing by key and token together means a
    /// job that ends after the watchdog has freed its channel cannot remove a newer job's claim.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> _busyChans = new(); // 通道 → token（原子占位，完成后只移除同 token）
    private static long _busySeq;
    // ─── 最近一次（做后台「反应中心」可视化用）───
    private static string _lastQ = "", _lastA = "", _lastErr = "", _lastNick = "";
    private static DateTime _lastAt = DateTime.MinValue;

    /// <summary>
    /// The newest comment that arrived while its channel was busy; a later one replaces it.
    /// </summary>
    private sealed class PendingAsk
    {
        public string Nick = "";
        public string Text = "";
        public string Dev = "";
        public DateTime At;
    }

    private static readonly ConcurrentDictionary<string, PendingAsk> _pending = new(StringComparer.Ordinal);

    // 问题信号（子串匹配）：问「能吃吗/多少钱/几点开门/包邮吗/怎么用/哪里有」
    private static readonly string[] Marks = {
        "?", "？", "吗", "怎么", "咋", "多少", "几块", "几斤", "几号",
        "能不能", "可不可以", "可以吗", "有没", "有没有", "是不是", "哪里", "哪家",
        "什么", "多久", "几天", "包邮", "发货", "快递", "甜不甜", "好吃", "口感",
        "新鲜", "贵", "便宜", "优惠", "券", "便宜点", "怎么卖", "多少钱", "几时",
        "什么时候", "支持", "保质期", "怎么吃", "怎么用", "多大", "多重",
        "怎么样", "咋样", "行不行", "好不好", "值不值", "划不划算"
    };

    /// <summary>门店事实类弹幕也算“可答问题”，客服接话场景不只拦疑问句。</summary>
    private static readonly string[] StoreFactMarks = {
        "营业", "几点", "开门", "关门", "地址", "在哪", "位置", "停车",
        "核销", "提货", "自提", "门店", "电话", "路线", "怎么走", "导航"
    };

    /// <summary>开关（实时读库）。</summary>
    public static bool Enabled
    {
        get
        {
            // Any value other than "1", or a failed read, counts as off.
            try { return WorkspaceService.GetSetting("ao_auto_reply", "0") == "1"; }
            catch { return false; }
        }
    }

    /// <summary>冷却（秒），防刷屏自答（实时读库）。</summary>
    private static int GapSec
    {
        get
        {
            // Read on every call. For example "5" becomes 8, "1000" becomes 600, and a value that
            // does not parse falls back to 25.
            if (!int.TryParse(WorkspaceService.GetSetting("ao_reply_gap", "25"), out var v)) v = 25;
            return Math.Clamp(v, 8, 600);
        }
    }

    /// <summary>命中已学答案时的独立冷却（秒），允许 FAQ 密集弹幕更快回复。</summary>
    private static int HitGapSec
    {
        get
        {
            // Same rules as GapSec within 3–120 seconds, default 6.
            if (!int.TryParse(WorkspaceService.GetSetting("ao_reply_hit_gap", "6"), out var v)) v = 6;
            return Math.Clamp(v, 3, 120);
        }
    }

    /// <summary>A不A 型（如「好不好」「能不能」），常见疑问句。</summary>
    private static bool ABuA(string t)
    {
        // Looks for X不X in UTF-16 chars. In "好不好", i=0 matches because t[1] is '不' and t[0]==t[2].
        // Text shorter than 3 chars never matches.
        for (int i = 0; i + 2 < t.Length; i++)
            if (t[i + 1] == '不' && t[i] == t[i + 2]) return true;
        return false;
    }

    /// <summary>门店事实型弹幕：营业时间/地址/核销等，客服插播可以接，但不能因为它不是疑问句而整体忽略。</summary>
    private static bool IsStoreFact(string text)
    {
        // Ordinal substring search with no length limit, unlike LooksLikeQuestion.
        var t = text ?? "";
        return StoreFactMarks.Any(m => t.IndexOf(m, StringComparison.Ordinal) >= 0);
    }

    /// <summary>疑问/可答特征（封闭短中文；避免广告误判）。</summary>
    public static bool LooksLikeQuestion(string? text)
    {
        // Length is counted after trimming and must be 2–60 chars inclusive. The A不A check runs
        // before the word list.
        var t = (text ?? "").Trim();
        if (t.Length < 2 || t.Length > 60) return false;
        if (ABuA(t)) return true;
        return Marks.Any(m => t.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>收到弹幕时调用（非阻塞）。</summary>
    public static void OnDanmu(string channel, string deviceId, string? nick, string text)
    {
        try
        {
            // The enabled setting is only read after the cheap checks have passed.
            if (string.IsNullOrWhiteSpace(text)) return;
            // 自闭环抑制：忽略本机播报被识别回来的弹幕。
            if (ActiveDanmuService.IsSelfEcho(text)) return;
            if (string.IsNullOrWhiteSpace(channel)) channel = "default";
            if (!Enabled) return;
            // A store-fact comment passes even when it does not look like a question.
            if (!LooksLikeQuestion(text) && !IsStoreFact(text))
            {
                Interlocked.Increment(ref _skipped);
                Interlocked.Increment(ref _skippedNotQ);
                return;
            }

            // Store facts never use learned answers, so they always go to ReplyOnceAsync. A
            // learned hit gets the shorter HitGapSec cooldown.
            var hit = IsStoreFact(text) ? null : DanmuLearnService.HitAnswer(text, channel);
            var cool = string.IsNullOrWhiteSpace(hit) ? GapSec : HitGapSec;
            lock (Locker)
            {
                // Example: with GapSec 25 and the last acceptance at 10:00:00, a comment at
                // 10:00:20 is skipped because 20 < 25.
                if (LastAt.TryGetValue(channel, out var t) && (DateTime.Now - t).TotalSeconds < cool)
                {
                    Interlocked.Increment(ref _skipped);
                    Interlocked.Increment(ref _skippedGap);
                    return;
                }
                // The stamp is set even if the channel then proves busy and the comment is only
                // parked.
                LastAt[channel] = DateTime.Now;
                Persist();
                // Pruning runs only above 64 channels and removes entries idle for more than 30
                // minutes, so the map can stay above 64 if all entries are recent.
                if (LastAt.Count > 64)
                    foreach (var k in LastAt.Where(kv => (DateTime.Now - kv.Value).TotalMinutes > 30.0).Select(kv => kv.Key).ToArray())
                        LastAt.Remove(k);
            }

            // 通道占用中：只保留最新一条待答
            var busyToken = Interlocked.Increment(ref _busySeq);
            // TryAdd is atomic, so at most one job runs per channel. A losing comment overwrites
            // any older parked one and is counted as a busy skip.
            if (!_busyChans.TryAdd(channel, busyToken))
            {
                _pending[channel] = new PendingAsk { Nick = nick ?? "", Text = text, Dev = deviceId ?? "", At = DateTime.Now };
                Interlocked.Increment(ref _skipped);
                Interlocked.Increment(ref _skippedBusy);
                return;
            }

            // Copies for the closure, with a null device turned into an empty string.
            var ch = channel;
            var dev = deviceId ?? "";
            var job = Task.Run(async () =>
            {
                try
                {
                    // A learned answer is spoken as is, with no generation step.
                    if (!string.IsNullOrWhiteSpace(hit))
                    {
                        var answer = hit.Trim();
                        var hitResult = await LiveReplyService.SpeakTextAsync(
                            answer,
                            ch, "host", "", dev, "interact", nick, text);
                        var hitOk = false;
                        // The result is read dynamically; a missing or non-true ok counts as
                        // failure.
                        try { hitOk = ((dynamic)hitResult).ok == true; } catch { }
                        // A successful hit raises both hit_answered and answered.
                        if (hitOk) Interlocked.Increment(ref _hitAnswered);
                        lock (Locker)
                        {
                            _lastQ = text; _lastNick = nick ?? ""; _lastAt = DateTime.Now;
                            if (hitOk) { _lastA = answer; _lastErr = ""; Interlocked.Increment(ref _answered); }
                            else
                            {
                                try { _lastErr = (string)(((dynamic)hitResult).error ?? "未知失败"); }
                                catch { _lastErr = "未知失败"; }
                            }
                        }
                        Persist();
                        try
                        {
                            if (hitOk) LogService.Info("[命中插播] " + ch + " 「" + text + "」→ " + answer);
                            else LogService.Warn("[命中插播] 失败：" + ch + " 「" + text + "」 " + _lastErr);
                        }
                        catch { }
                        // Returning here still runs the finally block below, which releases the
                        // channel.
                        return;
                    }

                    // Generated reply path, used when there was no learned hit or for store facts.
                    var r = await LiveReplyService.ReplyOnceAsync(text, ch, "host", dev, nick);
                    var ok = false;
                    try { ok = ((dynamic)r).ok == true; } catch { }
                    lock (Locker)
                    {
                        _lastQ = text; _lastNick = nick ?? ""; _lastAt = DateTime.Now;
                        if (ok)
                        {
                            // A null reply is recorded as empty text.
                            _lastA = (string)(((dynamic)r).reply ?? "");
                            _lastErr = "";
                            Interlocked.Increment(ref _answered);
                        }
                        else
                        {
                            _lastErr = (string)(((dynamic)r).error ?? "未知失败");
                        }
                    }
                    Persist();
                    try
                    {
                        if (ok) LogService.Info("[自动回答] " + ch + " 「" + text + "」→ " + _lastA);
                        else LogService.Warn("[自动回答] 失败：" + ch + " 「" + text + "」 " + _lastErr);
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    // Only the question, error and time are updated here; _lastNick and _lastA
                    // keep their earlier values.
                    lock (Locker) { _lastQ = text; _lastErr = ex.Message; _lastAt = DateTime.Now; }
                    Persist();
                    try { LogService.Warn("[自动回答] 异常：" + ex.Message); } catch { }
                }
                finally
                {
                    // 仅当「账本里仍是本次 token」时才移除；否则说明守护超时已释放过此通道
                    _busyChans.TryRemove(new KeyValuePair<string, long>(ch, busyToken));
                    // A parked comment older than 20 seconds is dropped. Removing the cooldown
                    // stamp lets the replay through the gap check. The replay goes through OnDanmu
                    // again on a new task, so every filter and the on/off setting are checked
                    // afresh.
                    if (_pending.TryRemove(ch, out var pend) && (DateTime.Now - pend.At).TotalSeconds <= 20)
                    {
                        lock (Locker) LastAt.Remove(ch);
                        var pn = pend.Nick;
                        var pt = pend.Text;
                        var pd = pend.Dev;
                        _ = Task.Run(() => OnDanmu(ch, pd, pn, pt));
                    }
                }
            });
            // 锁守护：180 秒未完成则强制释放，绝不永久卡死
            _ = Task.Run(async () =>
            {
                try
                {
                    // WaitAsync only stops waiting; the job itself keeps running after the
                    // timeout.
                    await job.WaitAsync(TimeSpan.FromSeconds(180));
                }
                catch (TimeoutException)
                {
                    // This succeeds only if the job still holds its own token; if the job has
                    // already released it, nothing more happens here.
                    if (_busyChans.TryRemove(new KeyValuePair<string, long>(ch, busyToken)))
                    {
                        LogService.Warn("[自动回答] 超时 180 秒未完成，已释放通道锁：" + ch);
                        // Same replay of the parked comment as in the job's finally block.
                        if (_pending.TryRemove(ch, out var pend) && (DateTime.Now - pend.At).TotalSeconds <= 20)
                        {
                            lock (Locker) LastAt.Remove(ch);
                            var pn = pend.Nick;
                            var pt = pend.Text;
                            var pd = pend.Dev;
                            _ = Task.Run(() => OnDanmu(ch, pd, pn, pt));
                        }
                    }
                }
                catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// Live view for the backend. Settings are re-read on each call, last_at shows only HH:mm:ss,
    /// and the StudioState error and write count are included.
    /// </summary>
    public static object Status()
    {
        lock (Locker) return new
        {
            enabled = Enabled,
            gap_sec = GapSec,
            hit_gap_sec = HitGapSec,
            pending_queue = _pending.Count,
            answered = Interlocked.Read(ref _answered),
            skipped = Interlocked.Read(ref _skipped),
            skipped_gap = Interlocked.Read(ref _skippedGap),
            skipped_not_question = Interlocked.Read(ref _skippedNotQ),
            skipped_busy = Interlocked.Read(ref _skippedBusy),
            hit_answered = Interlocked.Read(ref _hitAnswered),
            busy = (_busyChans.Count > 0),
            busy_channels = _busyChans.Keys.OrderBy(x => x, StringComparer.Ordinal).ToArray(),
            last_q = _lastQ,
            last_nick = _lastNick,
            last_answer = _lastA,
            last_err = _lastErr,
            last_at = _lastAt == DateTime.MinValue ? "" : _lastAt.ToString("HH:mm:ss"),
            store_error = StudioState.LastError,
            store_writes = StudioState.Writes,
        };
    }
}
