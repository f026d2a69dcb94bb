/*
 * Runs a one-second timer that, while the feature is on and a live session is detected, gives each
 * target channel a spoken time check, staggering channels across an interval or just after the top
 * of each hour. Tick picks at most one due channel per round, moves that channel's schedule
 * forward, and runs AnnounceOnceAsync on a background task. The _announcing flag stops a second
 * announcement from starting until that task ends. The text comes from the AI with recent chat as
 * context and must pass CleanTimeText, or else from a fixed pool; an online-count sentence is
 * appended before it is synthesized and pushed to the phones. The schedule dictionaries, the
 * recent-said queue, the pick indexes and the last-result fields are shared under Locker, and
 * Status reads them back for the web page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using DallaTec.Data;
using System.Threading;
using System.Threading.Tasks;

namespace DallaTec.Data;

/// <summary>
/// 定时报时 · C# 侧。
///
/// 报时不是从固定话术池挑一句出来念 —— 它得 **接着直播间刚刚讲过的话说**。
/// 流程：
///   1. RecentContext() 把「最近弹幕 / 刚播出的那句」汇成一段
///   2. 连上下文一起发给 AI（AiScriptService.ChatAsync）→ 让 AI 写一句
///      「轻轻承接上文 + 把当前时间带出来」的直播口播
///   3. 合成 → 推送到手机（StudioServer.PushAudioFile）
///
/// AI 失败 / 超时 / 没过校验 → 退到固定话术池（TimeText），绝不报一段空话。
/// 失败也写一行原因到 _lastError，由 Status() 交给网页显示。
/// </summary>
public static class AnnounceService
{
    /// <summary>语音合成角色（这是主播口吻 → host）。</summary>
    private const string Role = "host";

    /// <summary>提前量：在基准时刻前 20 秒就开始生成与合成。</summary>
    private const int LeadSeconds = 20;

    /// <summary>两条报时之间至少隔多少秒。</summary>
    private const int MinGapSec = 60;

    /// <summary>记住最近说过的几条报时（也是取弹幕上下文的条数）。</summary>
    private const int SaidKeep = 6;

    /// <summary>
    /// Holds the timer that Init creates, so a live reference to it remains for as long as the
    /// class is loaded.
    /// </summary>
    private static System.Threading.Timer? _timer;
    /// <summary>
    /// Gate used only through Interlocked. Tick swaps 0→1 to claim it, and every early return in
    /// Tick resets it to 0. When Tick starts an announcement, the background task's finally block
    /// resets it instead.
    /// </summary>
    private static int _announcing;          // 0 空闲 · 1 正在排期 / 发送这一条

    /// <summary>
    /// Guards NextAt, Offsets, TargetAt, _said, the random-pick indexes and the last-result fields.
    /// Background announcements, timer callbacks and Status can all touch these at the same time.
    /// </summary>
    private static readonly object Locker = new();
    /// <summary>
    /// Resolved once, when the class is first used, and passed to every synthesis call as the
    /// fallback voice.
    /// </summary>
    private static readonly string FallbackVoice = TtsEngine.BuiltinVoiceForRole("host");
    /// <summary>各场「下一次」要发的时间（= 基准时刻 − 20 秒提前量）。</summary>
    private static readonly Dictionary<string, DateTime> NextAt = new(StringComparer.Ordinal);
    /// <summary>各场在序列里的偏移（秒）与基准时刻。</summary>
    private static readonly Dictionary<string, int> Offsets = new(StringComparer.Ordinal);
    /// <summary>
    /// TargetAt is the moment the audio should play, and NextAt is when work on it starts. For
    /// example, a target of 10:05:00 gives a NextAt of 10:04:40, clamped to no earlier than the
    /// moment it was scheduled.
    /// </summary>
    private static readonly Dictionary<string, DateTime> TargetAt = new(StringComparer.Ordinal);
    /// <summary>最近一次真正发出去的时刻 —— 用来挡住「两条挨得太近一起发」。</summary>
    private static DateTime _lastFireAt = DateTime.MinValue;
    // —— 配置（都存库 · settings）
    private static bool _on;
    /// <summary>
    /// Makes Init a one-time call; later calls return at once without re-reading settings.
    /// </summary>
    private static bool _inited;
    /// <summary>
    /// Reload clamps it to 5..600, and SetConfig rejects values outside that range. In interval
    /// mode it is both the period between one channel's announcements and the window that several
    /// channels are spread across.
    /// </summary>
    private static int _sec = 300;           // 间隔 / 错开窗口（秒）
    /// <summary>
    /// Any stored value other than "hourly" is treated as interval mode.
    /// </summary>
    private static string _mode = "interval"; // interval=多场错开 · hourly=小时钟点
    /// <summary>
    /// When non-empty, ActiveChannels returns only this channel, whether or not it is live.
    /// </summary>
    private static string _channel = "";      // 给哪场发；留空 = 所有在播的
    // —— 最近一次结果（Status() 会把它交给网页显示）
    private static string _lastError = "";
    /// <summary>
    /// A value of default means nothing has run yet, and Status then shows an empty lastAt.
    /// </summary>
    private static DateTime _lastAt;
    private static string _lastChannel = "";
    private static string _lastText = "";
    /// <summary>
    /// Holds the exception message from the last AI attempt that threw, and is cleared when the AI
    /// gives a usable line. A reply that CleanTimeText rejects to an empty string neither sets nor
    /// clears it.
    /// </summary>
    private static string _lastGenError = "";
    /// <summary>这场直播现在多少人在线 —— 报时最后念一句。-1 = 还没拿到。</summary>
    private static int _lastOnline = -1;
    /// <summary>人数句尾上次取的下标 —— 只防相邻两句完全同一句。</summary>
    private static int _lastTail = -1;
    /// <summary>人数话术上次取的下标。</summary>
    private static int _lastCountPick = -1;
    /// <summary>固定报时话术上次取的下标。</summary>
    private static int _lastPick = -1;
    // -1 = 设置里没明确给 → 看在播场次 · 1 = 设置明确开着 · 2 = 设置明确关着
    private static int _liveFlag = -1;
    /// <summary>「直播是否开着」上次查设置的时刻 —— Tick 每 1 秒一轮，没必要每秒都查一次。</summary>
    private static DateTime _liveOnAt = DateTime.MinValue;
    private static bool _liveOn;
    /// <summary>最近说过的报时。</summary>
    private static readonly Queue<string> _said = new();
    /// <summary>报时句尾追加的人数句。</summary>
    private static readonly string[] OnlineTails =
    [
        "现在直播间还有 {0} 位家人在，谢谢家人们陪着主播。",
        "这会儿在线 {0} 位家人，人不多，主播更得给大伙好好讲。",
        "直播间现在 {0} 位家人，谢谢家人们捧场。",
        "现在在线 {0} 位家人，主播都看着呢，有啥想问的直接打出来。",
    ];
    /// <summary>单独「点人数」时念的话术。</summary>
    private static readonly string[] OnlineLines =
    [
        "现在直播间 {0} 位家人，主播都看见了。想了解哪一款，直接把名字打在公屏上。",
        "这会儿在线 {0} 位家人，人不多，我一个一个给你们说清楚。",
        "直播间现在 {0} 位家人，刚进来的先点个关注，别一会儿找不到我。",
        "现在在线 {0} 位家人，感谢家人们陪着主播。有问题直接打在公屏上，我一条一条回。",
        "{0} 位家人在直播间，我把话再说透一点，听完再决定拍不拍。",
        "这会儿 {0} 位家人在，主播把今天这几个品，一样一样给你们过一遍。",
        "直播间 {0} 位家人，人齐了我就往下讲，没跟上的赶紧跟上。",
    ];
    /// <summary>报时句里不许出现的卖货字眼。</summary>
    private static readonly string[] AnnounceBanned =
    [
        "酸", "甜", "辣", "好吃", "好喝", "口感", "新鲜", "产地", "哪里产", "价格", "多少钱", "下单", "链接",
        "拍一单", "拍两单", "买一单", "买两单", "拍下", "规格", "几斤", "多重", "尝一口", "尝一尝", "试吃", "划算", "优惠券",
    ];
    private static readonly string[] AllowedHolidays =
    [
        "元旦", "春节", "除夕", "清明", "劳动节", "五一", "端午", "中秋", "国庆", "618", "双十一", "双12", "双十二", "年货节",
    ];
    /// <summary>笼统的假期说法 —— 报时里不许出现。</summary>
    private static readonly string[] LooseHolidayWords = ["假期", "放假", "节假日", "小长假", "黄金周"];
    /// <summary>可以念出来的节日固定日期（月-日）。</summary>
    private static readonly string[] FestivalDates = ["1-1", "5-1", "6-18", "10-1", "11-11", "12-12", "5-5", "8-15"];

    /// <summary>
    /// 报时的文案约束：拼在 SkillService.RedlineBase() 后面，作为发给 AI 的系统提示。
    /// </summary>
    private const string TimeToneRules =
        "你在给一个抖音「本地生活团购」直播间写一句【报时】—— 直播中间很自然地提一下现在几点了。\n" +
        "硬要求：\n" +
        "1. 最多用**半句**轻轻接过刚才的话头（像「刚说完这个」「接着刚才那句」），⛔ 不许复述、不许转述上一个问答的内容；\n" +
        "   ⛔ 报时句里**不许出现任何商品名、口感、价格、产地、规格、下单 / 链接 / 拍单** —— 报时只讲「现在几点」+ 一句轻承接。\n" +
        "   ⛔ 没有明确给出营业时间就不许提营业时间；提了也只用半句，不许把整段营业信息搬进来。\n" +
        "2. 每次换一种**没说过**的新说法（下面会给你最近说过的几条，⛔ 不许重复）。\n" +
        "   换的不只是时间那个数字 —— **由头也要换**：别每次都拿同一个画面说事\n" +
        "   （上一条在说邮车、下一条就换装箱 / 摘果 / 试吃 / 称重 / 打包），卖货标记也别每次都挑同一个。\n" +
        "3. 口语化、邻里化，像跟家里人唠嗑；⛔ 不许书面语（不许「北京时间」「此刻」「时分」这类词）。\n" +
        "4. 可以带**一个**卖货重音标记，只能从这七个里挑一个，写在要着重讲的那句前面：\n" +
        "   （重点）（价格）（品质）（真心）（催）（辛苦）（开心）\n" +
        "   一个标记只管到句末；一条最多一个标记。\n" +
        "5. ⛔ 不许用「冷笑」「冷酷」「阴冷」这类有声小说的情绪词 —— 要的是**卖货的情绪**，不是小说表演。\n" +
        "6. 卖惨（用（辛苦）时）只能讲直播间里**真实发生**的事（播了多久、还在这儿守着、这会儿还没歇）；⛔ 不许编身体状态（嗓子哑了 / 病了 / 感冒 / 熬夜没睡 / 没吃饭）。\n" +
        "   ⛔ 不许编家里生病、欠债、亏本清仓、厂家倒闭、最后一天。\n" +
        "7. 时间可以念：时段词 + 「几点几分」，**就按上面给你的那个时间念**；\n" +
        "   ⛔ **分钟必须和上面给的一模一样** —— 不许取整、不许改数字、不许往前或往后凑\n" +
        "   （上面给的是「晚上八点零九分」，你就只能说「晚上八点零九分」，不许说成「八点十分」「快八点半」）；\n" +
        "   ⛔ **今天的日期不许念**（不许出现「今天是几月几号」「10月4日」这种）—— 省得说错；⛔ 也不念到秒。\n" +
        "8. 节日有两种说法，**两种都可以**，挑一种顺口的：\n" +
        "   ① 说**节日名** —— 比如「国庆节」：「国庆节这波福利家人们一定要去抓紧了」；\n" +
        "   ② 说**这个节日的固定日期** —— 比如「十月一号 / 10月1号」：「十月一号这波福利，家人们一定要抓紧了」。\n" +
        "   但只有这两类节日可以提：\n" +
        "   **国家法定节假日**（元旦 / 春节 / 除夕 / 清明节 / 劳动节 / 端午节 / 中秋节 / 国庆节）；\n" +
        "   **平台购物节**（618 / 双十一 / 双十二 / 年货节）。\n" +
        "   ⛔ 不许说「假期 / 放假 / 节假日」这类笼统词；\n" +
        "   ⛔ 不许数天数（「放假的第四天」「假期第五天」这种书面说法，口语里没人这么讲）；\n" +
        "   ⛔ 今天不是这些节日，就一个字都别提节日。\n" +
        "9. **只输出这一句话本身**：不要引号、不要编号、不要解释、不要换行。";

    /// <summary>
    /// Mirrors _on, which Reload loads from the db_time_on setting and SetOn changes.
    /// </summary>
    public static bool Enabled => _on;

    /// <summary>只启动一次：读配置，挂上每秒一轮的定时器。</summary>
    public static void Init()
    {
        // Only the first call does anything. The timer first fires after one second and then every
        // second on the thread pool. Callbacks can overlap, and the _announcing gate is what keeps
        // announcements from running concurrently.
        if (_inited) return;
        _inited = true;
        Reload();
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        LogService.Info($"报时服务已装载 · {(_on ? $"开 · {_sec} 秒 · {_mode}" : "关（默认）")}");
    }

    /// <summary>
    /// Settings come back as strings. Only "1" turns the feature on. A non-numeric interval becomes
    /// 300, and a numeric one is clamped, so "2" gives 5 and "900" gives 600. The schedules are not
    /// cleared here.
    /// </summary>
    private static void Reload()
    {
        _on = WorkspaceService.GetSetting("db_time_on", "0") == "1";
        _sec = int.TryParse(WorkspaceService.GetSetting("db_time_sec", "300"), out var s) ? Math.Clamp(s, 5, 600) : 300;
        _mode = WorkspaceService.GetSetting("db_time_mode", "interval") == "hourly" ? "hourly" : "interval";
        _channel = (WorkspaceService.GetSetting("db_time_channel", "") ?? "").Trim();
        // Resetting the timestamp makes the next LiveNow call re-read db_live_on instead of using
        // its three-second cache.
        _liveOnAt = DateTime.MinValue;
    }

    /// <summary>这场直播现在到底开着没有。
    /// 先看工作台设置 db_live_on：「1」= 开着，「off」= 关着；
    /// 都不是 → 兜底看 StudioServer.LiveChannels() 有没有在播的场次。</summary>
    private static bool LiveNow()
    {
        // 3 秒内复用上次的结果 —— Tick 是 1 秒一轮
        var now = DateTime.UtcNow;
        // The setting is re-read at most once every three seconds. If GetSetting throws, the
        // previous flag is kept, but the timestamp still advances, so the next attempt comes three
        // seconds later.
        if ((now - _liveOnAt).TotalSeconds >= 3)
        {
            try
            {
                var v = (WorkspaceService.GetSetting("db_live_on", "") ?? "").Trim().ToLowerInvariant();
                if (v == "1") { _liveFlag = 1; _liveOn = true; }
                else if (v == "off") { _liveFlag = 2; _liveOn = false; }
                else { _liveFlag = -1; _liveOn = false; }
            }
            catch { }
            _liveOnAt = now;
        }
        // An explicit "1" or "off" decides on its own. Only the unset case (-1) asks StudioServer
        // for live channels, and it does so on every call with no caching; any exception there
        // counts as not live.
        if (_liveFlag == 1) return true;
        if (_liveFlag == 2) return false;
        try { return StudioServer.LiveChannels().Count > 0; }
        catch { return false; }
    }

    /// <summary>后台轮询：每 1 秒看一次，谁到时间就给谁报一句。这一轮**只发一条**。
    /// 直播没开 → 清空排期；离上一条不到 MinGapSec 秒 → 把这一场往后挪。</summary>
    private static void Tick()
    {
        // The outer catch keeps any exception from escaping into the timer callback and records it
        // through Note.
        try
        {
            if (!_on) return;
            // While not live, all schedules are dropped. When live resumes, PickDue gives every
            // channel a fresh offset measured from that moment.
            if (!LiveNow())
            {
                lock (Locker)
                {
                    if (NextAt.Count > 0 || Offsets.Count > 0 || TargetAt.Count > 0)
                    {
                        NextAt.Clear();
                        Offsets.Clear();
                        TargetAt.Clear();
                    }
                }
                return;
            }
            // The gate is claimed only if it is still 0. While another tick or an announcement is
            // still in progress, this round does nothing.
            if (Interlocked.CompareExchange(ref _announcing, 1, 0) != 0) return;

            string? due;
            try
            {
                due = PickDue();
            }
            catch (Exception ex)
            {
                Note("排期异常：" + ex.Message, "");
                Interlocked.Exchange(ref _announcing, 0);
                return;
            }
            // No channel is due yet, so the gate is released for the next tick.
            if (due == null)
            {
                Interlocked.Exchange(ref _announcing, 0);
                return;
            }

            var ch = due;
            // _lastFireAt starts at DateTime.MinValue, so the first gap is huge and never blocks.
            // For example, if the last fire was 40 s ago, the channel is moved to NextAt = now+20
            // s with TargetAt 20 s after that, and the gate is released.
            var gap = (DateTime.Now - _lastFireAt).TotalSeconds;
            if (gap < MinGapSec)
            {
                lock (Locker)
                {
                    var next = DateTime.Now.AddSeconds(MinGapSec - gap);
                    NextAt[ch] = next;
                    TargetAt[ch] = next.AddSeconds(LeadSeconds);
                }
                Interlocked.Exchange(ref _announcing, 0);
                return;
            }

            // This is stamped when work starts, not when the audio is pushed, so the 60-second gap
            // is counted from the start of generation.
            _lastFireAt = DateTime.Now;
            DateTime target;
            lock (Locker)
            {
                // A channel with no stored target is announced for the current moment.
                target = TargetAt.TryGetValue(ch, out var t) ? t : DateTime.Now;
            }
            // The channel is rescheduled before the announcement runs, so it cannot be picked
            // again while it is being generated. The next target is built from the current target,
            // not from the time generation finishes, so the interval does not drift: a 300 s
            // interval with target 10:00:00 gives next target 10:05:00 and fire time 10:04:40.
            ScheduleNext(ch, target);
            // The task is not awaited. The target is passed as notBefore, so the audio waits until
            // the target moment even though work began about LeadSeconds earlier.
            Task.Run(async () =>
            {
                try
                {
                    await AnnounceOnceAsync(ch, "", target);
                }
                catch (Exception ex)
                {
                    Note("报时异常：" + ex.Message, ch);
                }
                finally
                {
                    Interlocked.Exchange(ref _announcing, 0);
                }
            });
        }
        catch (Exception ex)
        {
            try { Note("报时异常：" + ex.Message, ""); } catch { }
            Interlocked.Exchange(ref _announcing, 0);
        }
    }

    /// <summary>同步排期与在播场次，返回第一个到时间的场次；都没到 → null。</summary>
    private static string? PickDue()
    {
        // The channel list is fetched before taking the lock, because it calls other services.
        var channels = ActiveChannels();
        var now = DateTime.Now;
        lock (Locker)
        {
            // Drops the schedule of any channel that is no longer in the active list, so it starts
            // fresh if it comes back.
            foreach (var key in NextAt.Keys.ToList())
            {
                if (!channels.Contains(key))
                {
                    NextAt.Remove(key);
                    Offsets.Remove(key);
                    TargetAt.Remove(key);
                }
            }

            var total = channels.Count;
            // Only channels without a schedule get one, and their offset depends on their index
            // and the total at that moment. Channels already scheduled keep theirs. With a 300 s
            // interval and three new channels, the offsets are 0, 100 and 200, and the fire times
            // are now (clamped), now+80 s and now+180 s.
            for (var i = 0; i < total; i++)
            {
                var ch = channels[i];
                if (NextAt.ContainsKey(ch)) continue;
                var offset = OffsetFor(i, total);
                Offsets[ch] = offset;
                var target = _mode == "hourly" ? NextHour(now, offset) : now.AddSeconds(offset);
                TargetAt[ch] = target;
                NextAt[ch] = FireAt(target, now);
            }

            // The first due channel in list order wins, and the others wait for later ticks.
            foreach (var ch in channels)
            {
                if (NextAt.TryGetValue(ch, out var at) && at <= now) return ch;
            }
        }
        return null;
    }

    /// <summary>多场错开：hourly 在整点后 0~55 秒里摊开，interval 在一个间隔里均分。</summary>
    private static int OffsetFor(int index, int total)
    {
        // With one channel there is no staggering. In hourly mode, channels spread evenly from 0
        // to 55 s inclusive; three channels give 0, 28 (Math.Round(27.5) rounds to even) and 55.
        // Interval mode truncates _sec*index/total.
        if (total <= 1) return 0;
        if (_mode == "hourly") return (int)Math.Round(index * 55.0 / (total - 1));
        return (int)((double)_sec * index / total);
    }

    private static DateTime NextHour(DateTime now, int offsetSeconds)
    {
        // Takes the top of the current local hour plus the offset, and moves to the next hour if
        // that is not after now. For example, 14:30:00 with offset 0 gives 15:00:00, while
        // 14:00:10 with offset 28 stays at 14:00:28.
        var at = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Local).AddSeconds(offsetSeconds);
        if (at <= now) at = at.AddHours(1);
        return at;
    }

    private static DateTime NextTarget(DateTime from, string key)
    {
        // In hourly mode the channel keeps its stored offset, so it stays in its slot. Passing the
        // previous target 15:00:28 with offset 28 gives 16:00:28, because the candidate is not
        // after the target it started from.
        var offset = Offsets.TryGetValue(key, out var o) ? o : 0;
        if (_mode == "hourly") return NextHour(from, offset);
        return from.AddSeconds(Math.Max(1, _sec));
    }

    private static DateTime FireAt(DateTime target, DateTime now)
    {
        // Moves the work start LeadSeconds ahead of the target, but never into the past. A target
        // of 10:05:00 seen at 10:04:50 fires immediately instead of at 10:04:40.
        var at = target.AddSeconds(-LeadSeconds);
        return at < now ? now : at;
    }

    private static void ScheduleNext(string key, DateTime from)
    {
        lock (Locker)
        {
            var now = DateTime.Now;
            var target = NextTarget(from, key);
            TargetAt[key] = target;
            NextAt[key] = FireAt(target, now);
        }
    }

    /// <summary>要报时的场次：设置里指定了就只给那一场；否则所有在播的；
    /// 再没有 → 已登录且窗口开着的控制台；全都没有 → [""]（广播）。</summary>
    public static List<string> ActiveChannels()
    {
        // A configured channel wins even if it is not live. Otherwise the list comes from live
        // channels, then from consoles, and finally the single empty key, which stands for
        // broadcast.
        if (_channel.Length > 0) return new List<string> { _channel };
        var list = new List<string>();
        try { list.AddRange(StudioServer.LiveChannels()); } catch { }
        if (list.Count == 0)
        {
            try
            {
                // Serializes the console list and parses it back, so only JSON property names are
                // relied on. An entry counts only when both flags are JSON true and its key is a
                // non-empty string. Any failure leaves the list empty.
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize<object>(ConsoleService.List()));
                foreach (var e in doc.RootElement.EnumerateArray())
                {
                    if (Flag(e, "logged") && Flag(e, "windowOpen"))
                    {
                        var key = Str(e, "key");
                        if (key.Length > 0) list.Add(key);
                    }
                }
            }
            catch { }
        }
        // The single "" entry makes OnlineCount use OnlineAny and makes Status report
        // broadcast=true.
        if (list.Count <= 0) return new List<string> { "" };
        return list;
    }

    /// <summary>
    /// Only a JSON true passes; a string "true" or a missing property counts as false.
    /// </summary>
    private static bool Flag(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static string Str(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    /// <summary>在报时句后追加一句人数；人数没拿到就原样返回。</summary>
    private static string WithOnline(string text, int online)
    {
        // A count of 0 or less, including the 0 that OnlineCount returns on failure, leaves the
        // text unchanged. The tail is appended directly, with no separator.
        if (online <= 0 || string.IsNullOrWhiteSpace(text)) return text;
        lock (Locker)
        {
            var i = Random.Shared.Next(OnlineTails.Length);
            // If the random index repeats the previous one, it moves to the next index (wrapping
            // around). This guarantees only that two consecutive tails differ.
            if (i == _lastTail && OnlineTails.Length > 1) i = (i + 1) % OnlineTails.Length;
            _lastTail = i;
            return text + string.Format(OnlineTails[i], online);
        }
    }

    public static string OnlineText(int online)
    {
        // Returns an empty string when the count is unknown; OnlineOnceAsync checks for that
        // before reaching here.
        if (online <= 0) return "";
        lock (Locker)
        {
            var i = Random.Shared.Next(OnlineLines.Length);
            if (i == _lastCountPick && OnlineLines.Length > 1) i = (i + 1) % OnlineLines.Length;
            _lastCountPick = i;
            return string.Format(OnlineLines[i], online);
        }
    }

    private static int OnlineCount(string channel)
    {
        try
        {
            // A named channel asks for that channel's count, and a blank channel asks for any
            // count. An exception yields 0, which callers treat as unknown.
            if (!string.IsNullOrWhiteSpace(channel)) return StudioServer.OnlineOf(channel);
            return StudioServer.OnlineAny();
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>固定话术池：AI 没给出可用的句子时用。</summary>
    public static string TimeText(DateTime now)
    {
        // The slot word and clock phrase come from ClockGuard, the same source the AI prompt uses,
        // so fallback lines and AI lines describe the time the same way.
        var slot = SlotWord(now.Hour);
        var clock = Oclock(now);
        var pool = new List<string>
        {
            $"各位家人们，现在都{slot}{clock}了，主播这么辛苦，家人们买两单支持一下。",
            $"你看，现在都{slot}{clock}了，主播为了多赚点工资，一直在这儿守着，家人们支持的话扣个1。",
            $"都{slot}{clock}了，主播还在给大家挑好货，觉得合适的拍两单支持下。",
            $"{slot}{clock}了，直播间还有家人们在，主播陪大家唠着，喜欢的家人们扣个1。",
            $"家人们，现在{slot}{clock}了，主播一天到晚说这么多话，就为多挣点辛苦钱，觉得划算的拍一单。",
            $"各位家人，都{slot}{clock}了，主播还在这儿陪着大伙，支持一下的扣个1。",
            $"现在都{slot}{clock}了，主播还在一样一样给大家讲，家人们要是觉得这价合适，拍两单。",
        };
        // From 23:00 through 05:59 a late-night line is added, giving eight candidates instead of
        // seven.
        if (now.Hour < 6 || now.Hour >= 23)
            pool.Add($"跟大家报个时间啊，{slot}{clock}了，还有没睡的家人们在的话，扣个1让我看看。");
        lock (Locker)
        {
            var i = Random.Shared.Next(pool.Count);
            // Same no-immediate-repeat rule as the online tails, tracked separately in _lastPick.
            if (i == _lastPick && pool.Count > 1) i = (i + 1) % pool.Count;
            _lastPick = i;
            return pool[i];
        }
    }

    /// <summary>先让 AI 接着上下文写一句；没写出来 → 退到固定话术池。句尾都追加人数。</summary>
    public static async Task<string> TimeTextAsync(string channel = "", DateTime? at = null)
    {
        // Tick passes the target moment, so the spoken time matches when the audio plays rather
        // than when generation started. For example, work starting at 20:08:40 for a target of
        // 20:09:00 yields a line about 20:09.
        var now = at ?? DateTime.Now;
        string ctx, said;
        lock (Locker)
        {
            // The context and the recent lines are read under the lock. RecentContext calls
            // ConsoleService and LiveReplyService while the lock is held.
            ctx = RecentContext(channel, SaidKeep);
            said = string.Join(" / ", _said.ToArray());
        }
        // The count is fetched once and used for both the AI line and the fallback. It is also
        // stored for Status.
        var online = OnlineCount(channel);
        lock (Locker) _lastOnline = online;

        try
        {
            var gen = await GenTimeTextAsync(now, ctx, said).ConfigureAwait(false);
            // An empty result means CleanTimeText rejected the reply, which falls through to the
            // fixed pool without recording an error.
            if (!string.IsNullOrWhiteSpace(gen))
            {
                // The line is remembered without the online tail, so duplicate checks compare the
                // core sentence only.
                Remember(gen);
                lock (Locker) _lastGenError = "";
                return WithOnline(gen, online);
            }
        }
        catch (Exception ex)
        {
            // Covers the 15-second timeout as well as AI failures; generation then falls back to
            // the fixed pool.
            lock (Locker) _lastGenError = ex.Message;
        }

        var text = TimeText(now);
        Remember(text);
        return WithOnline(text, online);
    }

    private static void Remember(string text)
    {
        lock (Locker)
        {
            // Keeps at most SaidKeep (6) lines, dropping the oldest. These lines feed both the
            // prompt's do-not-repeat list and the duplicate check in CleanTimeText.
            _said.Enqueue(text);
            while (_said.Count > SaidKeep) _said.Dequeue();
        }
    }

    /// <summary>最近的弹幕 + 刚播出的那句（截 40 字），给 AI 当话头。</summary>
    private static string RecentContext(string channel, int n)
    {
        var lines = new List<string>();
        try
        {
            // n sets how many recent chat texts are requested; blank ones are skipped and each is
            // prefixed so the AI can tell chat apart from our own speech.
            foreach (var t in ConsoleService.RecentTexts(n))
            {
                if (!string.IsNullOrWhiteSpace(t)) lines.Add("弹幕：" + t.Trim());
            }
        }
        catch { }
        try
        {
            var last = LiveReplyService.LastSaid;
            if (!string.IsNullOrWhiteSpace(last))
            {
                var s = last.Trim();
                // Cuts the last spoken reply to 40 characters plus an ellipsis, enough for a
                // lead-in without handing over product details.
                if (s.Length > 40) s = s[..40] + "…";
                lines.Add("我们刚说的（只当话头，⛔ 不许复述、不许接商品内容）：" + s);
            }
        }
        catch { }
        // With no chat and no previous reply, the AI gets a warm-up note instead of an empty
        // context block.
        if (lines.Count == 0) return "（还没有上下文：直播间刚开，先暖场）";
        return string.Join("\n", lines);
    }

    private static async Task<string> GenTimeTextAsync(DateTime now, string ctx, string said)
    {
        // The shared base rules come first and the time-check rules are appended, together forming
        // the system prompt.
        var system = SkillService.RedlineBase() + "\n" + TimeToneRules;
        var user = BuildTimeUser(now, ctx, said);
        var task = AiScriptService.ChatAsync(system, user, 1.0, 120, null, null, true);
        // If the chat task has not finished within 15 s, a TimeoutException is thrown;
        // TimeTextAsync catches it and stores the message in _lastGenError.
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(15))).ConfigureAwait(false) != task)
            throw new TimeoutException("AI 生成超时（15 秒）");
        return CleanTimeText(await task.ConfigureAwait(false), now);
    }

    private static string BuildTimeUser(DateTime now, string ctx, string said)
    {
        var sb = new StringBuilder();
        // The date is sent only so the model can tell whether today is a holiday; HasDateForm
        // later rejects any spoken non-festival date.
        sb.Append("今天是 ").Append(now.Month).Append("月").Append(now.Day)
          .Append("号（**只给你判断今天有没有节日用**；⛔ 不许把「今天的日期」念出来 —— 但可以说节日的固定日期说法，像「十月一号」「十一」）\n");
        // The exact slot and clock phrase are repeated in the example wording, backing rule 7 that
        // the minute must match exactly.
        sb.Append("现在时间：").Append(SlotWord(now.Hour)).Append(Oclock(now))
          .Append("（就按口语念，像「都").Append(SlotWord(now.Hour)).Append(Oclock(now))
          .Append("了」这种；⛔ 分钟必须跟上面给的一模一样 —— 不许取整、不许改数字、不许往前或往后凑；⛔ 不许念「今天的日期」、⛔ 不许念到秒）\n");
        sb.Append("直播间刚在聊的事（越靠后越新；**只当话头/语气参考**，⛔ 不许复述里面的商品、卖点、口感、价格、营业时间）：\n")
          .Append(ctx).Append("\n");
        // The do-not-repeat list is included only when something has been said before.
        if (!string.IsNullOrWhiteSpace(said))
            sb.Append("⛔ 我们最近说过的报时（不许重复这些说法）：").Append(said).Append("\n");
        sb.Append("请写一句新的报时：**只讲现在几点 + 最多半句轻承接**；")
          .Append("⛔ 一个字都不许提商品名、口感、价格、产地、下单/链接/拍单；⛔ 不许把上一句问答的内容搬进来。");
        return sb.ToString();
    }

    private static string Oclock(DateTime now) => ClockGuard.Oclock(now);

    /// <summary>清洗 AI 的输出：只留第一行、去引号和编号、校正时间；
    /// 太短太长、没报时、说下播、笼统假期词、数天数、念日期、念秒、带卖货内容、和最近说过的重复 → 返回空串。</summary>
    private static string CleanTimeText(string raw, DateTime now)
    {
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return "";
        var nl = s.IndexOf('\n');
        // Keeps only the text before the first line break, because the rules ask for a single
        // line.
        if (nl > 0) s = s[..nl].Trim();
        s = s.Trim('"', '\'', '“', '”', '「', '」', '`', ' ');
        // Strips leading list numbering, so "1. 晚上八点…" and "2、都…" both lose their numeral and
        // punctuation.
        while (s.Length > 0 && (char.IsDigit(s[0]) || s[0] == '.' || s[0] == '、' || s[0] == ')' || s[0] == '）'))
            s = s[1..].TrimStart(' ', '.', '、', ')', '）');
        s = EmotionMarkup.Normalize(s, 1);
        // ClockGuard corrects the time against now before the checks below, so the length and
        // content checks see the final text.
        s = ClockGuard.Fix(s, now);
        if (s.Length == 0) return "";
        // Anything shorter than 12 or longer than 90 characters is treated as unusable.
        if (s.Length < 12 || s.Length > 90) return "";
        // The line must mention 点 or the current slot word, otherwise it does not actually state
        // the time.
        if (!s.Contains("点") && !s.Contains(SlotWord(now.Hour))) return "";
        // Sign-off phrases are rejected so a time check never sounds like the stream is ending.
        if (s.Contains("下播") || s.Contains("再见") || s.Contains("明天见")) return "";
        if (ContainsLooseHolidayWord(s)) return "";
        if (HasOrdinalDay(s)) return "";
        if (HasDateForm(s)) return "";
        if (HasSecondForm(s)) return "";
        if (ContainsSaleContent(s)) return "";
        lock (Locker)
        {
            // Rejects a repeat of the last pushed text or of any of the remembered lines, which
            // sends TimeTextAsync to the fixed pool.
            if (s == _lastText) return "";
            foreach (var old in _said)
            {
                if (old == s) return "";
            }
        }
        return s;
    }

    private static bool ContainsSaleContent(string t)
    {
        if (string.IsNullOrEmpty(t)) return false;
        foreach (var word in AnnounceBanned)
        {
            // Any banned selling word found by ordinal substring match rejects the line.
            if (t.IndexOf(word, StringComparison.Ordinal) >= 0) return true;
        }
        try
        {
            // Also rejects a line that LiveProductScope finds a product name in. An exception
            // there is ignored and counts as no product.
            if (!string.IsNullOrWhiteSpace(LiveProductScope.MentionedProduct(t))) return true;
        }
        catch { }
        return false;
    }

    private static bool ContainsLooseHolidayWord(string t)
    {
        foreach (var word in LooseHolidayWords)
        {
            if (t.Contains(word)) return true;
        }
        return false;
    }

    /// <summary>「X月Y」形式的日期，且不是节日的固定日期。</summary>
    private static bool HasDateForm(string t)
    {
        // For every 月 with a numeral before it, the numeral right after it is read as the day.
        // "10月4号" gives 10-4, which is not a festival, so it is rejected. "十月一号" gives 10-1, which
        // is allowed. "这个月" has no month number and is skipped, and "五月" without a day passes.
        if (!t.Contains('月')) return false;
        for (var i = 0; i < t.Length; i++)
        {
            if (t[i] != '月') continue;
            var month = NumBefore(t, i);
            if (month <= 0) continue;
            var j = i + 1;
            var day = NumAt(t, ref j);
            if (day > 0 && Array.IndexOf(FestivalDates, $"{month}-{day}") < 0) return true;
        }
        return false;
    }

    private static int NumBefore(string t, int idx)
    {
        var sb = new StringBuilder();
        // Walks backwards over contiguous numeral characters, so in "国庆十月" the month is read as
        // "十".
        for (var i = idx - 1; i >= 0 && IsNumChar(t[i]); i--) sb.Insert(0, t[i]);
        return sb.Length == 0 ? 0 : ToNum(sb.ToString());
    }

    /// <summary>
    /// j is advanced past the digits read, though HasDateForm does not use the new position.
    /// </summary>
    private static int NumAt(string t, ref int j)
    {
        var sb = new StringBuilder();
        while (j < t.Length && IsNumChar(t[j]))
        {
            sb.Append(t[j]);
            j++;
        }
        return sb.Length == 0 ? 0 : ToNum(sb.ToString());
    }

    /// <summary>
    /// Accepts ASCII digits and the Chinese numerals 一 through 十; other characters end a number.
    /// </summary>
    private static bool IsNumChar(char c) => c is >= '0' and <= '9' || "一二三四五六七八九十".IndexOf(c) >= 0;

    /// <summary>阿拉伯数字或「一」~「九十九」式的中文数字 → int；认不出 → 0。</summary>
    private static int ToNum(string s)
    {
        if (s.Length == 0) return 0;
        // A string starting with an ASCII digit must parse entirely as an integer, so a mix like
        // "1十" gives 0.
        if (s[0] is >= '0' and <= '9') return int.TryParse(s, out var n) ? n : 0;
        int total = 0, digit = 0;
        var any = false;
        foreach (var c in s)
        {
            if (c == '十')
            {
                // A 十 multiplies the pending digit by ten, or counts as ten on its own. "二十三"
                // works out as 2, then 20, then 23; "十五" gives 15 and a lone "十" gives 10.
                total += (digit == 0 ? 1 : digit) * 10;
                digit = 0;
                any = true;
            }
            else
            {
                var d = "一二三四五六七八九".IndexOf(c) + 1;
                // Any character other than 一–九 or 十 makes the whole value 0, which callers treat
                // as no number.
                if (d <= 0) return 0;
                digit = d;
                any = true;
            }
        }
        return any ? total + digit : 0;
    }

    /// <summary>「第X天」这种数天数的说法。</summary>
    private static bool HasOrdinalDay(string t)
    {
        for (var i = 0; i < t.Length; i++)
        {
            if (t[i] != '第') continue;
            // Looks at most four characters past 第 and allows only numeral characters before 天.
            // "第四天" matches, while "第一次" stops at 次.
            for (var j = i + 1; j < t.Length && j <= i + 4; j++)
            {
                if (t[j] == '天') return true;
                if (!IsNumChar(t[j])) break;
            }
        }
        return false;
    }

    /// <summary>数字后面紧跟「秒」。</summary>
    private static bool HasSecondForm(string t)
    {
        for (var i = 1; i < t.Length; i++)
        {
            // Only an ASCII digit directly before 秒 counts, as in "30秒".
            if (t[i] == '秒' && t[i - 1] is >= '0' and <= '9') return true;
        }
        return false;
    }

    private static string SlotWord(int hour) => ClockGuard.Slot(hour);

    public static object AnnounceOnce(string channel = "", string device = "")
    {
        try
        {
            // Blocks on the async version with no notBefore, so the audio is pushed as soon as it
            // is synthesized. An exception is recorded together with a fallback line built for the
            // current time.
            return AnnounceOnceAsync(channel, device).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            return Fail("报时异常：" + ex.Message, TimeText(DateTime.Now), channel);
        }
    }

    /// <summary>生成 → 合成 → 等到 notBefore（最多 60 秒）→ 推到手机。</summary>
    public static async Task<object> AnnounceOnceAsync(string channel = "", string device = "", DateTime? notBefore = null)
    {
        // Without notBefore the line is written for the current time and there is no waiting
        // before the push.
        var at = notBefore ?? DateTime.Now;
        var text = await TimeTextAsync(channel, at);
        // The line, tail included, goes through EmotionMarkup.EnsureTag before synthesis.
        text = EmotionMarkup.EnsureTag(text);

        TtsEngine.PartsResult pr;
        try
        {
            var dir = Path.Combine(AppDb.DataDir, "studio_tmp_audio");
            Directory.CreateDirectory(dir);
            // The file name carries the time down to milliseconds, so back-to-back announcements
            // write separate files.
            var file = Path.Combine(dir, "announce_" + DateTime.Now.ToString("HHmmssfff") + ".mp3");
            var spk = CloneService.ResolveSpkForRole(Role);
            pr = await TtsEngine.SynthesizePartsAsync(text, file, "clone", spk, FallbackVoice, channel, 30, null);
            foreach (var line in AudioProbe.AlignAll(pr.Files))
                LogService.Info("[落盘格式] announce：" + line);
            // No output files counts as a synthesis failure, recorded through Fail with the text
            // that was meant to be spoken.
            if (pr.Files.Count == 0) return Fail("语音合成失败（检查音色设置 / 网络）", text, channel);
        }
        catch (Exception ex)
        {
            return Fail("语音合成异常：" + ex.Message, text, channel);
        }

        if (notBefore.HasValue)
        {
            var wait = (notBefore.Value - DateTime.Now).TotalMilliseconds;
            // Waits until the target moment, capped at 60 s. For example, synthesis done at
            // 20:08:52 for a 20:09:00 target waits 8 s. A target already in the past does not
            // wait.
            if (wait > 1) await Task.Delay((int)Math.Min(wait, 60000)).ConfigureAwait(false);
        }

        try
        {
            dynamic r = null!;
            // Each part is pushed in order, and the first failure returns at once, so parts pushed
            // before it stay pushed. r keeps the last push result, which supplies id and url
            // below; it is always set because an empty file list returned earlier.
            foreach (var file in pr.Files)
            {
                r = StudioServer.PushAudioFile(file, channel ?? "", device ?? "", "", "control", "", "", "", 0);
                if (r.ok != true) return Fail((string)(r.error ?? "推送失败"), text, channel);
                // hit == false means the push went through but no phone matched the channel or
                // device.
                if (r.hit == false) return Fail("认不出这台手机（没连上工作台 / 心跳断了）", text, channel);
            }
            // Only reached after every part was pushed successfully.
            LiveReplyService.MarkRealtime("报时", text);
            lock (Locker)
            {
                // Success clears the error, and _lastText holds the full spoken text with its
                // tail, which CleanTimeText later compares against.
                _lastError = "";
                _lastAt = DateTime.Now;
                _lastChannel = channel ?? "";
                _lastText = text;
            }
            return new
            {
                ok = true,
                text,
                channel = channel ?? "",
                id = (string)r.id,
                url = (string)r.url,
                phones = r.phones,
                parts = pr.Files.Count,
                segments = pr.Segments,
                concatenated = pr.Concatenated,
            };
        }
        catch (Exception ex)
        {
            return Fail("推送异常：" + ex.Message, text, channel);
        }
    }

    public static object OnlineOnce(string channel = "", string device = "")
    {
        try
        {
            // Same blocking wrapper as AnnounceOnce, but for the online-count line.
            return OnlineOnceAsync(channel, device).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            return Fail("点人数异常：" + ex.Message, "", channel);
        }
    }

    /// <summary>单独念一句在线人数。</summary>
    public static async Task<object> OnlineOnceAsync(string channel = "", string device = "")
    {
        var online = OnlineCount(channel);
        lock (Locker) _lastOnline = online;
        // This early return, like the one for an empty line below, does not go through Fail, so it
        // leaves the last-result fields untouched.
        if (online <= 0)
            return new { ok = false, error = "这台手机还没上报在线人数（先让它连上工作台并上报一次）", text = "", online = 0, channel = channel ?? "" };

        // The line comes from OnlineText, which avoids repeating the previous count line, and is
        // tagged the same way as time checks.
        var text = EmotionMarkup.EnsureTag(OnlineText(online));
        if (string.IsNullOrWhiteSpace(text))
            return new { ok = false, error = "没有可用的人数话术", text = "", online, channel = channel ?? "" };

        TtsEngine.PartsResult pr;
        try
        {
            var dir = Path.Combine(AppDb.DataDir, "studio_tmp_audio");
            Directory.CreateDirectory(dir);
            // Uses a "count_" prefix so these files are kept apart from time-check audio in the
            // same folder.
            var file = Path.Combine(dir, "count_" + DateTime.Now.ToString("HHmmssfff") + ".mp3");
            var spk = CloneService.ResolveSpkForRole(Role);
            pr = await TtsEngine.SynthesizePartsAsync(text, file, "clone", spk, FallbackVoice, channel, 30, null);
            foreach (var line in AudioProbe.AlignAll(pr.Files))
                LogService.Info("[落盘格式] count：" + line);
            if (pr.Files.Count == 0) return Fail("语音合成失败（检查音色设置 / 网络）", text, channel);
        }
        catch (Exception ex)
        {
            return Fail("语音合成异常：" + ex.Message, text, channel);
        }

        try
        {
            dynamic r = null!;
            foreach (var file in pr.Files)
            {
                // Same push loop and stop-on-first-failure behaviour as AnnounceOnceAsync.
                r = StudioServer.PushAudioFile(file, channel ?? "", device ?? "", "", "control", "", "", "", 0);
                if (r.ok != true) return Fail((string)(r.error ?? "推送失败"), text, channel);
                if (r.hit == false) return Fail("认不出这台手机（没连上工作台 / 心跳断了）", text, channel);
            }
            LiveReplyService.MarkRealtime("人数", text);
            lock (Locker)
            {
                _lastError = "";
                _lastAt = DateTime.Now;
                _lastChannel = channel ?? "";
                _lastText = text;
            }
            return new
            {
                ok = true,
                text,
                online,
                channel = channel ?? "",
                id = (string)r.id,
                url = (string)r.url,
                phones = r.phones,
                parts = pr.Files.Count,
                segments = pr.Segments,
                concatenated = pr.Concatenated,
            };
        }
        catch (Exception ex)
        {
            return Fail("推送异常：" + ex.Message, text, channel);
        }
    }

    private static object Fail(string error, string text, string channel)
    {
        lock (Locker)
        {
            // Records the failure for Status and returns the same ok=false shape that the web page
            // reads.
            _lastError = error;
            _lastAt = DateTime.Now;
            _lastChannel = channel ?? "";
            _lastText = text;
        }
        return new { ok = false, error, text, channel = channel ?? "" };
    }

    private static void Note(string error, string channel)
    {
        lock (Locker)
        {
            // Like Fail but returns nothing and leaves _lastText as it was, for errors that happen
            // before any text exists.
            _lastError = error;
            _lastAt = DateTime.Now;
            _lastChannel = channel ?? "";
        }
    }

    public static object SetOn(bool on)
    {
        // Persists the flag through the workspace settings by building a JSON element from a
        // one-entry dictionary.
        var json = JsonSerializer.Serialize(new Dictionary<string, string> { ["db_time_on"] = on ? "1" : "0" });
        using var doc = JsonDocument.Parse(json);
        WorkspaceService.SettingsSet(doc.RootElement);
        _on = on;
        lock (Locker)
        {
            // Clears all schedules, so turning the feature back on restaggers channels from that
            // moment.
            NextAt.Clear();
            Offsets.Clear();
            TargetAt.Clear();
        }
        return new { ok = true, on = _on };
    }

    public static object SetConfig(int sec, string mode = "", string channel = "")
    {
        // Out-of-range values are rejected here rather than clamped as in Reload, and any mode
        // other than "hourly" is stored as interval.
        if (sec < 5 || sec > 600) return new { ok = false, error = "间隔需 5~600 秒" };
        var m = mode == "hourly" ? "hourly" : "interval";
        var json = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["db_time_sec"] = sec.ToString(),
            ["db_time_mode"] = m,
            ["db_time_channel"] = channel ?? "",
        });
        using var doc = JsonDocument.Parse(json);
        WorkspaceService.SettingsSet(doc.RootElement);
        _sec = sec;
        _mode = m;
        // The channel is saved untrimmed but trimmed in memory, and Reload trims it again when it
        // is read back.
        _channel = (channel ?? "").Trim();
        lock (Locker)
        {
            // A changed interval, mode or channel makes the old offsets invalid, so every channel
            // is rescheduled on the next tick.
            NextAt.Clear();
            Offsets.Clear();
            TargetAt.Clear();
        }
        return new { ok = true, sec = _sec, mode = _mode, channel = _channel };
    }

    public static object Status()
    {
        var channels = ActiveChannels();
        Dictionary<string, string> next;
        lock (Locker)
        {
            // Shows the play-time targets when there are any and falls back to the fire times
            // otherwise; the empty broadcast key is displayed as (广播).
            next = (TargetAt.Count > 0 ? TargetAt : NextAt).ToDictionary(
                kv => kv.Key.Length == 0 ? "(广播)" : kv.Key,
                kv => kv.Value.ToString("HH:mm:ss"));
        }
        return new
        {
            ok = true,
            on = _on,
            live = LiveNow(),
            liveFlag = _liveFlag,
            sec = _sec,
            mode = _mode,
            channel = _channel,
            channels,
            broadcast = channels.Count == 1 && channels[0].Length == 0,
            next,
            busy = _announcing == 1,
            lastAt = _lastAt == default ? "" : _lastAt.ToString("HH:mm:ss"),
            lastChannel = _lastChannel,
            lastText = _lastText,
            lastError = _lastError,
            lastGenError = _lastGenError,
            lastOnline = _lastOnline,
            clockFixed = ClockGuard.LastFixed,
            clockFixedCount = ClockGuard.FixedCount,
            role = Role,
            voice = TtsEngine.BuiltinVoiceForRole(Role),
            said = _said.ToArray(),
        };
    }
}
