/*
 * Posts interactive chat lines through the console's first reply box at a randomized hourly rate,
 * and stays quiet while real viewers are talking. A 10-second timer drives Tick, which checks the
 * on switch, rolls the hourly quota, prunes the one-hour send window and yields after real viewer
 * messages. It then waits for the jittered target time from NextTarget before taking a line from
 * the pool and calling SendOne. TakeLine drains the pool, which RefillAsync refills in the
 * background from the model or SeedFallback fills from a fixed list. Shared lists are guarded by
 * Locker, and callers report real viewer messages through NoteRealDanmu, using IsSelfEcho to
 * filter out the engine's own echoes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DallaTec.Data
{
    /// <summary>
    /// 主动弹幕引擎。
    /// <para>每小时按额度（默认 20~50 条）在中控台回复框里发公屏互动弹幕，随机分布，插在真实观众讲话的空隙里。</para>
    ///
    /// <para><b>三个约束</b></para>
    /// <list type="number">
    /// <item>总量：每个整点重新摇本小时额度，额度按"小时"均匀摊开，并叠加 0.82~1.18 的随机抖动，
    ///   避免"每 X 分钟一条"的机械节拍。</item>
    /// <item>让位：真实观众说话后的 N 秒内引擎不发；见 <see cref="NoteRealDanmu"/>。
    ///   自己发出去的文案会回到公屏，用 <see cref="IsSelfEcho"/> 识别。</item>
    /// <item>不重复：文案池来自 DeepSeek 批量生成，池内去重 + 最近 24 句黑名单；
    ///   模型不可用时回退到不撞商品口径的通用互动池。</item>
    /// </list>
    ///
    /// <para><b>发送路径</b>：<see cref="ConsoleService.SendReply"/>，只发到中控台第一个回复框。</para>
    /// </summary>
    public static class ActiveDanmuService
    {
        // ---------------- 可调参数 ----------------
        private static readonly object Locker = new object();
        private static readonly Random Rnd = new Random();

        // 文案池：随机取、取走即删，保证不重复
        private static readonly List<string> Pool = new List<string>();
        /// <summary>
        /// Normalized forms of every line ever added; entries are never removed, so a model line
        /// matching any earlier line after Norm is rejected for the life of the process.
        /// </summary>
        private static readonly HashSet<string> PoolSeen = new HashSet<string>(StringComparer.Ordinal);

        // 已发送时间窗口（60 分钟）与最近发出的 24 句
        private static readonly LinkedList<DateTime> Window = new LinkedList<DateTime>();
        /// <summary>
        /// The last 24 sent lines in send order; TakeLine and SeedFallback skip any candidate whose
        /// normalized text matches one of these.
        /// </summary>
        private static readonly LinkedList<string> Recent = new LinkedList<string>();

        // 自己发出去的文案回声：我们自己的发言也会进公屏消息，不能算"真实观众"
        private static readonly List<(string text, DateTime at)> SelfEcho = new List<(string, DateTime)>();

        /// <summary>
        /// Top of the clock hour that the current quota belongs to; MinValue forces RollHour to
        /// re-roll on the next tick, which SetRate relies on.
        /// </summary>
        private static DateTime _hourStart = DateTime.MinValue;
        private static int _quota = 30;                 // 本小时目标条数
        /// <summary>
        /// Cached planned send time; NextTarget reuses it while it lies in the future, and MinValue
        /// (set by SetOn, SetRate and RollHour) forces a fresh calculation.
        /// </summary>
        private static DateTime _nextAt = DateTime.MinValue;
        /// <summary>
        /// MinValue means no real message has been seen yet; that disables the yield check and
        /// makes Status report quietIn as -1.
        /// </summary>
        private static DateTime _lastRealAt = DateTime.MinValue;
        private static DateTime _lastAt = DateTime.MinValue;
        private static string _lastText = "";
        private static string _lastError = "";
        private static string _lastSource = "";         // deepseek / local

        private static System.Threading.Timer _timer;
        /// <summary>
        /// 0/1 flag swapped with Interlocked.Exchange so a tick that outlasts the 10-second period
        /// is not overlapped by the next one.
        /// </summary>
        private static int _busy;                       // 防重入
        /// <summary>
        /// Same 0/1 scheme for RefillAsync, so only one refill runs at a time however often
        /// TakeLine asks for one.
        /// </summary>
        private static int _refilling;
        private static long _sent, _skippedReal, _skippedQuota, _failed;

        // ---------------- 开关与参数 ----------------
        private static bool On => !"0".Equals(WorkspaceService.GetSetting("active_danmu", "0"), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Non-numeric, zero or negative values fall back to 20, then clamp to 1..120; MaxPerHour
        /// clamps to at least MinPerHour, so min 30 with max 10 gives a 30..30 range.
        /// </summary>
        private static int MinPerHour =>
            Math.Clamp(int.TryParse(WorkspaceService.GetSetting("active_danmu_min", "20"), out var v) && v > 0 ? v : 20, 1, 120);

        private static int MaxPerHour =>
            Math.Clamp(int.TryParse(WorkspaceService.GetSetting("active_danmu_max", "50"), out var v) && v > 0 ? v : 50, MinPerHour, 240);

        /// <summary>
        /// Invalid values become 35, others clamp to 5..300, e.g. a stored 1000 is read as 300.
        /// </summary>
        private static int QuietSec =>
            Math.Clamp(int.TryParse(WorkspaceService.GetSetting("active_danmu_quiet", "35"), out var v) && v > 0 ? v : 35, 5, 300);

        // =====================================================================
        // 对外接口
        // =====================================================================

        /// <summary>启动后台调度。12 秒后开始监测，每 10 秒一轮；3 秒后先在后台补一次池。</summary>
        public static void Init()
        {
            // Double-checked under Locker so concurrent Init calls create a single timer.
            if (_timer != null) return;
            lock (Locker)
            {
                if (_timer != null) return;
                // 首个 tick 给 12 秒：让文案池先跑几条，第一条别在开机瞬间发
                _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(10));
            }
            try { LogService.Info($"[主动弹幕] 引擎已启动 · 目标 {MinPerHour}~{MaxPerHour} 条/小时 · 真实弹幕安静 {QuietSec} 秒"); } catch { }
            // Fills the pool in the background 3 seconds after start so lines can be ready before
            // the first tick at 12 seconds; failures are ignored because TakeLine starts another
            // refill when it finds nothing.
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(3000).ConfigureAwait(false); await RefillAsync().ConfigureAwait(false); } catch { }
            });
        }

        /// <summary>
        /// 通知引擎：刚来了一条真实观众的公屏消息。
        /// 由调用方判定是否为真实观众（可借助 <see cref="IsSelfEcho"/> 排除自己发出的回声），
        /// 引擎在之后 <c>QuietSec</c> 秒内让位不发。
        /// </summary>
        public static void NoteRealDanmu() => _lastRealAt = DateTime.Now;

        /// <summary>判断一条公屏消息是不是我们自己最近 150 秒内发出去的回声。</summary>
        public static bool IsSelfEcho(string text)
        {
            var n = Norm(text);
            // Texts with fewer than 4 letters or digits after Norm are never treated as echoes, so
            // a message like "666" always counts as real.
            if (n.Length < 4) return false;
            lock (Locker)
            {
                var cutoff = DateTime.Now.AddSeconds(-150);
                // Entries older than 150 seconds are dropped before comparing, so only recent
                // sends can match.
                SelfEcho.RemoveAll(x => x.at < cutoff);
                foreach (var echo in SelfEcho)
                {
                    var s = Norm(echo.text);
                    if (s.Length < 4) continue;
                    if (s == n) return true;
                    // Besides exact equality, a match also counts when both normalized texts have
                    // at least 8 characters and one contains the other, e.g. an echo with extra
                    // characters around the sent line.
                    if (Math.Min(s.Length, n.Length) >= 8 && (s.Contains(n) || n.Contains(s))) return true;
                }
            }
            return false;
        }

        /// <summary>给状态条用的快照。</summary>
        public static object Status()
        {
            lock (Locker)
            {
                // Pruned first so usedThisHour counts only sends from the last 60 minutes.
                PruneWindow(DateTime.Now);
                var now = DateTime.Now;
                // Seconds until the planned send, or 0 when the target has passed or is unset.
                var wait = _nextAt > now ? (int)Math.Round((_nextAt - now).TotalSeconds) : 0;
                var quiet = _lastRealAt == DateTime.MinValue ? -1 : (int)Math.Round((now - _lastRealAt).TotalSeconds);
                return new
                {
                    on = On,
                    min = MinPerHour,
                    max = MaxPerHour,
                    quota = _quota,
                    usedThisHour = Window.Count,
                    total = Interlocked.Read(ref _sent),
                    lastAt = _lastAt == DateTime.MinValue ? "" : _lastAt.ToString("HH:mm:ss"),
                    lastText = _lastText,
                    lastSource = _lastSource,
                    pool = Pool.Count,
                    preview = Pool.Take(3).ToArray(),
                    nextIn = wait,
                    quietSec = QuietSec,
                    quietIn = quiet,                      // 距上次真实弹幕多少秒（让位判断用）
                    skippedReal = Interlocked.Read(ref _skippedReal),
                    skippedQuota = Interlocked.Read(ref _skippedQuota),
                    failed = Interlocked.Read(ref _failed),
                    lastError = _lastError
                };
            }
        }

        /// <summary>控制台开关。</summary>
        public static object SetOn(bool on)
        {
            WorkspaceService.SetSetting("active_danmu", on ? "1" : "0");
            // Enabling clears _nextAt so the next tick computes a fresh target instead of waiting
            // on an old one; disabling only sets the status text, since TickCore checks On itself.
            lock (Locker) { if (on) { _lastError = ""; _nextAt = DateTime.MinValue; } else _lastError = "开关关着"; }
            try { LogService.Info("[主动弹幕] " + (on ? "已打开" : "已关闭")); } catch { }
            return Status();
        }

        /// <summary>调节每小时目标条数。</summary>
        public static object SetRate(int min, int max)
        {
            // SetRate(0, -5) stores 1 and 1; the readers still apply their own clamps, so a stored
            // min of 500 is read as 120.
            if (min < 1) min = 1;
            if (max < min) max = min;
            WorkspaceService.SetSetting("active_danmu_min", min.ToString());
            WorkspaceService.SetSetting("active_danmu_max", max.ToString());
            // Resetting _hourStart makes the next tick re-roll the quota with the new bounds, and
            // RollHour also clears Window, forgetting this hour's sends.
            lock (Locker) { _hourStart = DateTime.MinValue; _nextAt = DateTime.MinValue; }
            return Status();
        }

        /// <summary>手动发一条（控制台按钮 / 联调用）。不受配额拦截，但仍受"不重复"约束。</summary>
        public static object Once()
        {
            var key = ConsoleService.FirstReplyKey();
            if (string.IsNullOrEmpty(key)) return new { ok = false, error = "中控台没打开（或回复框没就绪）" };
            // Skips the On, quota and quiet checks, but TakeLine still removes the line and avoids
            // recent ones, and a successful send still counts in Window.
            var line = TakeLine();
            if (string.IsNullOrWhiteSpace(line)) return new { ok = false, error = "文案池还在生成，稍等 3 秒再点" };
            return SendOne(key, line);
        }

        // =====================================================================
        // 调度
        // =====================================================================

        private static void Tick()
        {
            // 防重入：上一轮还没跑完就跳过这一轮
            try
            {
                // Exchange returns the previous value; 1 means another tick is still running, so
                // this one exits without touching the flag.
                if (Interlocked.Exchange(ref _busy, 1) == 1) return;
                try { TickCore(); } finally { Interlocked.Exchange(ref _busy, 0); }
            }
            catch (Exception ex)
            {
                // Exceptions surface only as _lastError and a log line; the timer keeps firing.
                _lastError = ex.Message;
                try { LogService.Warn("[主动弹幕] 调度异常：" + ex.Message); } catch { }
            }
        }

        private static void TickCore()
        {
            if (!On)
            {
                _lastError = "开关关着";
                return;
            }

            var now = DateTime.Now;
            RollHour(now);
            PruneWindow(now);

            if (Window.Count >= _quota)
            {
                // Checked on every 10-second tick, so skippedQuota grows by about six per minute
                // while the hour is full.
                Interlocked.Increment(ref _skippedQuota);
                _lastError = $"本小时 {_quota} 条已发满";
                return;
            }

            var key = ConsoleService.FirstReplyKey();
            if (string.IsNullOrEmpty(key))
            {
                _lastError = "中控台未连接（没开播或没登录）";
                return;
            }

            // ---- 让位：离上一条真实弹幕太近就跳过一轮，不补发 ----
            if (_lastRealAt != DateTime.MinValue && (now - _lastRealAt).TotalSeconds < QuietSec)
            {
                Interlocked.Increment(ref _skippedReal);
                _lastError = "刚有真实弹幕，先让位";
                return;
            }

            var target = NextTarget(now);
            // Not yet due: NextTarget has already stored the target in _nextAt, so later ticks
            // reuse it.
            if (now < target) return;

            var line = TakeLine();
            if (string.IsNullOrWhiteSpace(line))
            {
                _lastError = "文案池空了，正在让 DeepSeek 补";
                // Backs off 15 seconds while the refill started by TakeLine runs.
                _nextAt = now.AddSeconds(15);
                return;
            }

            var res = SendOne(key, line);
            bool ok = false;
            // SendOne returns anonymous objects, so ok and error are read through dynamic; any
            // binding failure leaves ok false.
            try { ok = ((dynamic)res).ok == true; } catch { }
            if (!ok)
            {
                try { _lastError = (string)(((dynamic)res).error ?? "发送失败"); } catch { _lastError = "发送失败"; }
                // A failed send delays the next attempt by 30 seconds.
                _nextAt = now.AddSeconds(30);
            }
        }

        /// <summary>
        /// Success is detected by "sent" appearing anywhere in the reply, case-insensitive;
        /// exceptions become "err:" text and count as failures. On success the send is recorded in
        /// Window, SelfEcho and Recent under the lock.
        /// </summary>
        private static object SendOne(string key, string line)
        {
            string r = "";
            try { r = ConsoleService.SendReply(key, line) ?? ""; } catch (Exception ex) { r = "err:" + ex.Message; }
            if (r.IndexOf("sent", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var now = DateTime.Now;
                lock (Locker)
                {
                    Window.AddLast(now);
                    _lastAt = now;
                    _lastText = line;
                    _lastError = "";
                    SelfEcho.Add((line, now));
                    // Past 200 entries the oldest are dropped down to 160, e.g. at 201 the first
                    // 41 go.
                    if (SelfEcho.Count > 200) SelfEcho.RemoveRange(0, SelfEcho.Count - 160);
                    Recent.AddLast(line);
                    while (Recent.Count > 24) Recent.RemoveFirst();
                    // Recomputed from the updated Window count unless a previously set target
                    // still lies in the future.
                    _nextAt = NextTarget(now);
                }
                Interlocked.Increment(ref _sent);
                try { LogService.Info($"[主动弹幕] {key} → {line}"); } catch { }
                return new { ok = true, text = line, detail = r };
            }
            Interlocked.Increment(ref _failed);
            _lastError = r;
            try { LogService.Warn($"[主动弹幕] 发送失败：{key} {r}"); } catch { }
            return new { ok = false, text = line, error = r };
        }

        /// <summary>换到新的整小时：重新摇额度。</summary>
        private static void RollHour(DateTime now)
        {
            // Truncated to the clock hour, so 14:59:55 followed by 15:00:05 triggers a re-roll.
            var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            if (hour == _hourStart) return;
            lock (Locker)
            {
                if (hour == _hourStart) return;
                _hourStart = hour;
                int min = MinPerHour, max = MaxPerHour;
                // Uniform over min..max inclusive: with 20 and 50, Rnd.Next(31) gives 0..30, so
                // the quota is 20..50.
                _quota = min + Rnd.Next(Math.Max(1, max - min + 1));
                Window.Clear();     // 滚动清零：上一小时的配额不转入下一小时，避免立刻突发
                _nextAt = DateTime.MinValue;
            }
            try { LogService.Info("[主动弹幕] 本小时额度 " + _quota + " 条"); } catch { }
        }

        /// <summary>丢掉已滚出 60 分钟窗口的记录。</summary>
        private static void PruneWindow(DateTime now)
        {
            lock (Locker)
            {
                // Entries are appended in time order, so stopping at the first one younger than 60
                // minutes is enough.
                while (Window.Count > 0 && (now - Window.First.Value).TotalMinutes >= 60)
                    Window.RemoveFirst();
            }
        }

        /// <summary>
        /// 下一个计划发送时间。
        /// <para>以"小时为单位"均匀摊开：已发 n 条，下一条 ≈ 整点 + (n+1) × 间隔。
        /// 间隔 = 3600/额度，再乘 0.82~1.18 的随机抖动。</para>
        /// </summary>
        private static DateTime NextTarget(DateTime now)
        {
            if (_nextAt > now) return _nextAt;
            var baseGap = 3600.0 / Math.Max(1, _quota);
            var jitter = 0.82 + Rnd.NextDouble() * 0.36;
            // Slot n+1 of the hour, spread evenly: quota 30 gives a 120 s gap, so after 5 sends
            // with jitter 1.0 the target is 720 s past the hour. If the slot is over 60 s in the
            // past, the next send is instead 0.55..1.05 gaps from now (66..126 s here).
            var t = _hourStart.AddSeconds((Window.Count + 1) * baseGap * jitter);
            // 落后太多：往后摊，不追赶（追赶就是扎堆）
            if (t < now.AddSeconds(-60))
                t = now.AddSeconds(baseGap * (0.55 + Rnd.NextDouble() * 0.5));
            // A target less than 60 seconds in the past is pushed to 2 seconds from now.
            if (t < now) t = now.AddSeconds(2);
            _nextAt = t;
            return t;
        }

        /// <summary>
        /// 从池里取一句没在最近黑名单里的，取走即删。
        /// <para>池见底或全撞车时在后台异步补池，当次返回 null、等下一轮。</para>
        /// </summary>
        private static string TakeLine()
        {
            lock (Locker)
            {
                // 最多在池里扫 8 句，扫到没近发过的就用；全近发过就等下一轮补池
                for (int guard = 0; guard < 8 && Pool.Count > 0; guard++)
                {
                    // The pick is removed whether or not it is used, so a candidate rejected for
                    // matching Recent is discarded rather than returned to the pool.
                    var idx = Rnd.Next(Pool.Count);
                    var c = Pool[idx];
                    Pool.RemoveAt(idx);         // 取出即从池里删掉 → 天然唯一
                    if (!Recent.Any(x => Norm(x) == Norm(c))) return c;
                }
            }
            // 池见底/全撞车 → 异步补一轮（不阻塞调度）
            _ = Task.Run(RefillAsync);
            // Reached when the pool is empty or 8 picks all matched recent lines; the _refilling
            // guard turns repeated refill requests into no-ops.
            return null;
        }

        // =====================================================================
        // DeepSeek 批量补池 + 合规/事实兜底
        // =====================================================================

        private static async Task RefillAsync()
        {
            if (Interlocked.Exchange(ref _refilling, 1) == 1) return;
            try
            {
                var key = AiScriptService.GetKey();
                // Without a model key only the fixed fallback list is used.
                if (string.IsNullOrWhiteSpace(key)) { SeedFallback(); return; }

                string title = "";
                // Title and brand go into the prompt; a failed lookup leaves them empty, and the
                // prompt then asks for generic lines without product names.
                try { title = StoreService.GetLiveProduct("") ?? ""; } catch { }
                string brand = "";
                try { brand = BrandProvider.Current.BrandName ?? ""; } catch { }

                var sys =
@"你是抖音本地生活团购直播间的资深中控，最懂怎么让公屏不冷场。
只输出 12 行中文公屏互动文案，每行一句，不要编号、不要解释、不要引号。
四类混着来：① 欢迎（对新进来的观众，不编造昵称）② 点评（点评此刻在讲的这个品）③ 引述式提问（用「刚有家人问……」起头，问一个真实买家会问的问题）④ 互动引导（扣1 / 打666 / 点关注 / 想要的说一声）。
硬规则：
- 每句 8~26 个字，口语化，像人顺手打在公屏上的，不像客服通知；
- 讲货少用第一人称，笃定落地（优先「这批货 / 到店 / 咱们」），不许旁白腔；
- 问句必须是笃定型提问（对不对 / 划不划算 / 是不是），不许裸问甜不甜、新不新鲜；
- 不许出现：发货、快递、包邮、物流、运费险、原价、划线、刚上播、今天最后、马上下播、转人工、私信；
- 12 句开头不许重复，句式不许一样；不许出现「家人们」三个字；
- 不要承诺具体价格、库存、赠品数量。";

                var user = "本场商品："
                         + (string.IsNullOrWhiteSpace(title) ? "（还没填商品卡，就写通用互动，别编品名）" : title)
                         + "\n品牌：" + (string.IsNullOrWhiteSpace(brand) ? "（未填）" : brand)
                         + "\n现在的时间点：" + DateTime.Now.ToString("HH:mm") + "（只用来判断该说上午好 / 下午好 / 晚上好，别写具体钟点）\n直接给 12 行。";

                // Asks for 12 lines at temperature 1.05 with a 700-token limit; each line still
                // has to pass Clean.
                var text = await AiScriptService.ChatAsync(sys, user, 1.05, 700).ConfigureAwait(false);
                int added = 0;
                foreach (var raw in SplitLines(text))
                {
                    var line = Clean(raw);
                    if (line == null) continue;
                    lock (Locker)
                    {
                        // Deduplicated by normalized text against every line ever added, not just
                        // the current pool.
                        if (PoolSeen.Add(Norm(line))) { Pool.Add(line); added++; }
                    }
                }
                if (added > 0)
                {
                    lock (Locker) { _lastSource = "deepseek"; _lastError = ""; }
                    try { LogService.Info("[主动弹幕] DeepSeek 补池 +" + added + " 条"); } catch { }
                }
                else
                {
                    // When no usable line came back, the fixed list keeps the pool from running
                    // dry.
                    _lastError = "DeepSeek 这批没出可用句子，先用本地池";
                    SeedFallback();
                }
            }
            catch (Exception ex)
            {
                _lastError = "生成失败：" + ex.Message;
                try { LogService.Warn("[主动弹幕] DeepSeek 生成失败，回退本地池：" + ex.Message); } catch { }
                SeedFallback();   // 模型挂了也不能停发
            }
            finally { Interlocked.Exchange(ref _refilling, 0); }
        }

        private static IEnumerable<string> SplitLines(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) yield break;
            // Splits on runs of CR/LF and drops blank or whitespace-only parts.
            foreach (var part in Regex.Split(raw, @"[\r\n]+"))
            {
                var t = part.Trim();
                if (t.Length > 0) yield return t;
            }
        }

        /// <summary>清洗 + 合规 + 事实卡守卫；不合格返回 null（宁可少发也不放错话）。</summary>
        private static string Clean(string line)
        {
            // Strips surrounding quotes, bullet marks and spaces, then list numbering such as "1."
            // or "2、" and leading dashes.
            var t = (line ?? "").Trim().Trim('"', '\'', '“', '”', '‘', '’', '-', '*', '#', '·', ' ');
            t = Regex.Replace(t, @"^\d+\s*[\.、\)）]\s*", "");
            t = Regex.Replace(t, @"^[\-—•·]+\s*", "");
            t = t.Replace("家人们", "大家");
            // Lengths outside 7..40 characters are rejected.
            if (t.Length < 7 || t.Length > 40) return null;
            // 必须含中文，过滤纯英文/乱码
            if (!Regex.IsMatch(t, @"[\u4e00-\u9fa5]")) return null;
            // 违禁口径直接丢弃（不是替换——替换后问题还是假的）
            if (Regex.IsMatch(t, @"发货|快递|包邮|物流|运费险|原价|划线|刚上播|今天最后|马上下播|转人工|私信|微信|客服|商品详情页"))
                return null;
            try { t = ComplianceWords.Fix(t); } catch { }
            try { t = FactGuard.Replace(t, FactGuard.GuardCategory.Generic); } catch { }
            t = t.Trim();
            // Checked again because the compliance and fact filters can change the length.
            if (t.Length < 7 || t.Length > 40) return null;
            return t;
        }

        /// <summary>
        /// 模型不可用/全军覆没时的兜底池：完全不依赖本场商品口径。
        /// <para>故意写成"欢迎 / 点赞 / 轻互动 / 营销承接"这类不撞商品效用、不撞配置的句子。</para>
        /// </summary>
        private static readonly string[] Fallback = new[]
        {
            "新进来的家人先点个关注，我这边一直在讲",
            "刚进来的朋友，想要的扣个1，我看到就给你留一份",
            "这会儿人不多，正好给你们讲细一点",
            "这个品我自己盯着挑的，产地直供，放心拍",
            "刚有家人问，这个怎么保存，我一块儿说一下",
            "刚有家人问，到店怎么用，出示核销码就行",
            "刚有家人问，这个甜不甜，我说了不算，你到店尝了才算",
            "刚有家人问，一单够几个人，我按实际分量跟你说",
            "想要的家人别光看，先拍一张，到店不合适可以不核销",
            "你们觉得这个价位划不划算，公屏告诉我一声",
            "咱家做的是回头客生意，我不拿次货糊弄人",
            "到店不满意可以不核销，我说这话是有底气的",
            "这个品我给你们挑了挺久，不好的我不往直播间拿",
            "有想问的直接打公屏，我一条条给你回",
            "刚进来的家人，先别急着走，这个品马上讲到重点",
            "觉得划算的打个666，我看看有多少人跟我一个想法",
            "想吃又拿不准的，先拍一张囤着，反正到店才核销",
            "这个价位能给到，是我们品牌的底气，不是随口喊的",
            "我把话说明白，到店看到实物满意再核销，不满意不用",
            "新朋友点个关注，下次开播你就能直接找到我",
            "这会儿讲的是咱家卖得最好的一个品，别错过",
            "有家人问产地，我直接说，产地直供，链路短",
            "想要的先扣1，人数够了我给你们加一轮福利",
            "不着急拍的先听着，听明白了再决定，我这儿不催",
            "刚有家人问，能不能少买点，可以的，小份也有",
            "这个品我天天讲，讲错一句你到店就能看出来",
            "觉得我说得实在的，点个关注支持一下",
            "公屏上有问必答，我不知道的就说不知道，不瞎编",
            "到店核销这一步很简单，出示码，店员扫一下就行",
            "这个价位我对比过，咱家给的是实在价",
        };

        /// <summary>
        /// Tops the pool up to 24 lines in list order, skipping recently sent ones; marking them in
        /// PoolSeen makes later identical model lines rejected.
        /// </summary>
        private static void SeedFallback()
        {
            lock (Locker)
            {
                foreach (var b in Fallback)
                {
                    if (Pool.Count >= 24) break;
                    if (Recent.Any(x => Norm(x) == Norm(b))) continue;
                    PoolSeen.Add(Norm(b));
                    if (!Pool.Contains(b)) Pool.Add(b);
                }
                _lastSource = "local";
            }
        }

        /// <summary>
        /// Keeps only letters and digits (CJK characters count as letters) and lowercases them, so
        /// "扣1！" and "扣 1" both become "扣1" and punctuation or spacing cannot defeat the
        /// comparisons.
        /// </summary>
        private static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            return sb.ToString().ToLowerInvariant();
        }
    }
}
