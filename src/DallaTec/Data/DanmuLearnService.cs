/*
 * Stores incoming live-stream chat messages in the danmu_learn table, can answer them at once, and
 * on a timer turns pending rows into new quick replies in the knowledge table. Ingest filters and
 * deduplicates each message, saves it with status raw, and starts TryAutoReply on a pool thread.
 * That reply path tries LocalAnswer first (a store match, then QuickHit scoring over quick rows),
 * then a throttled fallback pool, then one throttled AI chat call. The timer from EnsureTimer runs
 * LearnOnceAsync, which builds a prompt, parses a JSON array from the reply, inserts quick replies
 * and marks each batch row skipped, empty or learned. Static flags and per-platform timestamps,
 * guarded by Interlocked and Locker, keep timer runs and AI replies from overlapping and space
 * replies out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data
{
    /// <summary>
    /// 弹幕学习：每条弹幕入库(raw) → AI 清洗出「观众问题」归类+生成标准回复 → 自动生成一条快捷回复（AI 已学习）。
    /// 后台 60 秒左右批量处理一次，失败不影响实时链路。
    /// </summary>
    public static class DanmuLearnService
    {
        /// <summary>
        /// Locker guards creation of the timer and both per-platform timestamp dictionaries, which
        /// are read and written from thread-pool tasks.
        /// </summary>
        static readonly object Locker = new object();
        /// <summary>
        /// Both busy flags hold 0 or 1 and change only through Interlocked.Exchange; a caller that
        /// gets 1 back skips the work instead of waiting.
        /// </summary>
        static Timer? _timer; static int _llmBusy, _learnBusy;
        /// <summary>
        /// Supplies the random reply delays and the index of the fallback line.
        /// </summary>
        static readonly Random Rnd = new Random();
        /// <summary>
        /// Maps a platform to the time of its last AI reply attempt, for the 25-second spacing in
        /// TryAutoReply; entries are never removed.
        /// </summary>
        static readonly Dictionary<string, DateTime> LastReply = new Dictionary<string, DateTime>();

        /// <summary>
        /// Checked against the normalized message, so only a message whose whole normalized text
        /// equals an entry is treated as filler.
        /// </summary>
        static readonly HashSet<string> Trivial = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "666","888","999","111","222","333","来了","主播","加油","哈哈","哈哈哈","hhhh","hhh",
            "赞","支持","关注","路过","顶","牛","厉害","好看","好听","棒","哇","哦","嗯"
        };
        // 商品事实类：库里没这条要退给通用兜底池（通用说法可复用），绝不回答别的品
        static readonly string[] ProductFactMarks = { "活", "死", "产地", "哪里产", "哪产", "规格", "几两", "几只", "多重", "多大", "公母", "公蟹", "母蟹", "膏", "黄", "新鲜", "甜", "水分", "口感", "怎么吃", "做法", "保存", "保质", "净重", "足秤", "缺斤少两", "什么品种", "品种", "养殖", "野生", "冷冻", "冰鲜", "现捞" };
        /// <summary>
        /// Maps a platform to the last time PickFallback handed out a line, for its 30-second
        /// spacing.
        /// </summary>
        static readonly Dictionary<string, DateTime> LastFallback = new Dictionary<string, DateTime>();
        /// <summary>
        /// Built-in product list: used as the catalog when the knowledge table has no product rows,
        /// and always accepted by ValidProduct.
        /// </summary>
        static readonly string[] ProductNames = { "阳澄湖大闸蟹", "新疆黄金瓜", "砀山酥梨", "柚子", "蜂蜜", "黄精", "辣椒酱", "通用" };

        /// <summary>
        /// Both switches default to on; only a stored value equal to "off", in any letter case,
        /// turns a feature off.
        /// </summary>
        public static bool LearnEnabled() => !"off".Equals(WorkspaceService.GetSetting("danmu_learn", "on"), StringComparison.OrdinalIgnoreCase);
        public static bool AutoReplyEnabled() => !"off".Equals(WorkspaceService.GetSetting("danmu_auto_reply", "on"), StringComparison.OrdinalIgnoreCase);

        /// <summary>启动后台补写定时器（静默）</summary>
        public static void EnsureTimer()
        {
            // Unlocked fast path; the second check inside the lock stops two racing callers from
            // creating two timers.
            if (_timer != null) return;
            // First tick after 40 s, then every 60 s. LearnEnabled is read at each tick, so the
            // setting works without a restart. A tick that finds _learnBusy already 1 is dropped,
            // and the finally clears the flag even when LearnOnceAsync throws.
            lock (Locker) { if (_timer != null) return; _timer = new Timer(_ => { if (LearnEnabled() && Interlocked.Exchange(ref _learnBusy, 1) == 0) _ = Task.Run(async () => { try { await LearnOnceAsync(); } finally { Interlocked.Exchange(ref _learnBusy, 0); } }); }, null, TimeSpan.FromSeconds(40), TimeSpan.FromSeconds(60)); }
        }

        /// <summary>实时收到一条弹幕：入库(raw)，触发后台学习 + 可选自动回复。</summary>
        public static void Ingest(string platform, string author, string text, string channel = "")
        {
            // Every message makes sure the timer exists, so background learning starts with the
            // first message.
            EnsureTimer();
            // The channel is used only for the live-product lookup and the scene category; it
            // falls back to the platform name.
            if (string.IsNullOrWhiteSpace(channel)) channel = platform;
            text = (text ?? "").Trim();
            if (text.Length == 0) return;
            // 自己发的话原样弹回：不学、不回（防把机器人污染进快捷回复库）
            if (ActiveDanmuService.IsSelfEcho(text)) return;
            // Normalize lowercases and strips whitespace, punctuation and symbols: "666!!!"
            // becomes "666" and is dropped as filler, and "好？" becomes one character and is
            // dropped as too short.
            var norm = Normalize(text);
            if (norm.Length < 2 || Trivial.Contains(norm)) return;   // 纯灌水不入库
            // The key joins platform and normalized text, so "价格？" and "价格" from one platform
            // collide, while the same words from two platforms are kept apart.
            var dedup = platform + "|" + norm;

            // Database errors are swallowed here, so the auto-reply step below still runs.
            try
            {
                using var db = AppDb.Open();
                var seen = false;
                using (var c = db.CreateCommand())
                {
                    // Counts rows with the same key inside the last day of local time; a repeat is
                    // not stored again but still reaches auto-reply.
                    c.CommandText = "SELECT COUNT(*) FROM danmu_learn WHERE dedup_key=$k AND created_at > datetime('now','localtime','-1 day')";
                    c.Parameters.AddWithValue("$k", dedup);
                    if (Convert.ToInt64(c.ExecuteScalar()) > 0) seen = true;     // 一天内重复话题不再入库
                }
                if (!seen) using (var c = db.CreateCommand())
                {
                    c.CommandText = "INSERT INTO danmu_learn(platform,author,text,dedup_key,status) VALUES($p,$a,$t,$k,'raw')";
                    // A null platform already became empty text in the key through string
                    // concatenation, and empty text is stored here as well.
                    c.Parameters.AddWithValue("$p", platform ?? ""); c.Parameters.AddWithValue("$a", author ?? ""); c.Parameters.AddWithValue("$t", text); c.Parameters.AddWithValue("$k", dedup);
                    c.ExecuteNonQuery();
                }
            }
            catch { /* swallow */ }

            // Fire-and-forget: Ingest returns at once, while the reply, with its deliberate
            // sleeps, runs on the thread pool.
            if (AutoReplyEnabled()) _ = Task.Run(() => TryAutoReply(platform ?? "", text, channel));
        }

        /// <summary>自动回复：本地知识/快捷回复命中就先回；没有相关答案则走兜底池或 AI 随机慢回（带节流）。</summary>
        static void TryAutoReply(string platform, string text, string channel)
        {
            // The outer catch swallows everything, so the background task never ends faulted.
            try
            {
                // 1) 本地快捷回复（含「弹幕速答」）命中就先回
                var reply = LocalAnswer(text, channel);
                // The delay happens even when no local answer was found, so the fallback and AI
                // steps start after it.
                Thread.Sleep(Rnd.Next(700, 1800));    // 随机 0.7~1.8s 思考后再回（本地答不等太久）
                if (reply != null) { ConsoleService.SendReply(platform, reply); return; }

                // 2) 没答出来：问题类弹幕先走兜底池，再交给 AI
                if (!LooksLikeQuestion(text)) return;   // 水弹幕不回
                // Null means the pool is empty or this platform got a fallback line within 30 s;
                // then the AI step is tried instead.
                var fb = PickFallback(platform);
                // The fallback line is filtered by FactGuard.Safe against the message and the
                // channel's category before it is sent.
                if (fb != null) { ConsoleService.SendReply(platform, FactGuard.Safe(fb, text, ChannelScene.CategoryFor(channel))); return; }
                // A previous value of 1 means another AI reply is running; this message is
                // dropped, not queued, and the flag stays with its owner.
                if (Interlocked.Exchange(ref _llmBusy, 1) == 1) return;     // 同一时刻只跑一次 AI 思考
                try
                {
                    lock (Locker)
                    {
                        // Returning here still runs the finally below, which releases _llmBusy.
                        // The timestamp is set before the AI call, so a failed call still uses up
                        // the 25-second slot.
                        if (LastReply.TryGetValue(platform, out var t) && (DateTime.Now - t).TotalSeconds < 25) return;
                        LastReply[platform] = DateTime.Now;   // 每平台最多每 25 秒触发一次 AI 思考
                    }
                    // Blocks a pool thread for 1.5–3.2 s, then waits on the async chat call
                    // synchronously; GetAwaiter().GetResult() rethrows the original exception into
                    // the catch.
                    Thread.Sleep(Rnd.Next(1500, 3200));
                    var r = AiScriptService.ChatOnce(text, "", channel).GetAwaiter().GetResult();
                    // Only a successful, non-blank reply is sent.
                    if (r.ok && !string.IsNullOrWhiteSpace(r.reply)) ConsoleService.SendReply(platform, r.reply);
                }
                catch { /* AI 思考兜底慢回失败不重试 */ }
                finally { Interlocked.Exchange(ref _llmBusy, 0); }
            }
            catch { }
        }

        /// <summary>只查知识库/快捷回复，不入库、不触发后台学习 —— 给 vMix 文案的【动态占位】用。
        /// 命中且安全 → 返回那条答案；没命中 → null（调用方留空，绝不回落到 AI 生成）。</summary>
        public static string? HitAnswer(string text, string channel)
        {
            // Runs only the local lookup, with no storing, learning or AI call; any exception
            // turns into null.
            try { return LocalAnswer(text ?? "", channel ?? ""); } catch { return null; }
        }

        /// <summary>本地答案：先用「弹幕速答」里的原话/别名精确命中，再查快捷回复。都没命中返回 null（交给 AI）。</summary>
        static string? LocalAnswer(string text, string channel)
        {
            // A store match wins outright and gets only FactGuard.Safe; errors from the store
            // lookup are swallowed so the quick-reply search still runs.
            try { var s = StoreService.MatchForDanmu(text); if (!string.IsNullOrWhiteSpace(s)) return FactGuard.Safe(s, text, ChannelScene.CategoryFor(channel)); } catch { }
            var hit = QuickHit(text, channel);
            // A quick-reply hit passes through FactGuard.Safe and then CertainGuard.Fix against
            // the message.
            if (hit != null) return CertainGuard.Fix(FactGuard.Safe(hit, text, ChannelScene.CategoryFor(channel)), text);
            return null;
        }

        /// <summary>
        /// Scans the 400 newest enabled quick rows that have a title, scores each against the
        /// message, and returns the content of the best row, or null if no row scores at least 2.
        /// </summary>
        static string? QuickHit(string text, string channel = "")
        {
            // bestLen breaks ties: at equal score, the row with the shorter normalized title wins.
            var best = ""; var bestScore = 0; var bestLen = int.MaxValue;
            // If the lookup fails, live stays empty, and every product-bound row is then rejected
            // below.
            string live = ""; try { live = StoreService.GetLiveProduct(channel); } catch { }
            bool factLike = IsProductFact(text);
            try
            {
                using var db = AppDb.Open();
                using (var c = db.CreateCommand())
                {
                    // COALESCE(enabled,1) counts rows with a null enabled column as enabled, which
                    // covers rows written by InsertQuick.
                    c.CommandText = "SELECT title,content,COALESCE(aliases,''),COALESCE(product,'') FROM knowledge WHERE kind='quick' AND title<>'' AND COALESCE(enabled,1)=1 ORDER BY id DESC LIMIT 400";
                    var rows = new List<(string T, string Cn, string A, string P)>();
                    using var r = c.ExecuteReader();
                    while (r.Read()) rows.Add((r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2), r.IsDBNull(3) ? "" : r.GetString(3)));
                    // 快捷回复（含弹幕速答）如果bind了【具体商品】，只在直播间主推是那个品时匹配 —— 防「闪亮亮」素材串进阳澄湖变成回答「活的吗」
                    var aliasCount = new Dictionary<string, int>(StringComparer.Ordinal);
                    // Counts how many loaded rows carry each normalized alias; only aliases that
                    // appear exactly once can score, so an alias shared by two rows matches
                    // neither.
                    foreach (var row in rows)
                        foreach (var al in SplitAliases(row.A))
                        {
                            aliasCount[al] = aliasCount.TryGetValue(al, out var cv) ? cv + 1 : 1;
                        }
                    foreach (var row in rows)
                    {
                        var title = row.T; var content = row.Cn; var productBound = row.P;
                        // Rows with empty content or stock-denial wording are skipped even when
                        // their title matches.
                        if (content.Length == 0) continue;
                        if (LooksLikeStockDenial(content)) continue;
                        // Titles shorter than two characters can only match through aliases.
                        var s = title.Length >= 2 ? MatchScore(title, text) : 0;
                        // Aliases are tried only when the title scored under 2; an alias found in
                        // the normalized message scores its length plus 4, so a three-character
                        // alias gives 7.
                        if (s < 2 && row.A.Length > 0)
                        {
                            var tnorm = Normalize(text);
                            foreach (var al in SplitAliases(row.A))
                            {
                                if (aliasCount.TryGetValue(al, out var cv) && cv == 1 && tnorm.Contains(al))
                                    s = Math.Max(s, al.Length + 4);
                            }
                        }
                        if (s < 2) continue;
                        // 有具体商品绑定 → 直播间主推必须是这个商品才答；直播间没主推时，问商品事实(性别/规格/产地...)宁缺毋滥
                        if (productBound.Length != 0 && productBound.Trim() != "通用")
                        {
                            // A product-bound row needs a live product that ProductMatch.Same
                            // accepts as the same product.
                            if (live.Length == 0 || !ProductMatch.Same(productBound, live)) continue;
                            // Worked bonus: a score of 9 becomes 13, 7 becomes 10, and 5 gets
                            // nothing.
                            s += s >= 8 ? 4 : (s >= 6 ? 3 : 0);   // 直播间主推对上的话，优先用它自己的话术
                        }
                        else if (factLike && live.Length > 0) continue;
                        var len = Normalize(title).Length;
                        // Rows come newest first, so when score and title length are both equal,
                        // the newest row keeps the win.
                        if (s > bestScore || (s == bestScore && len < bestLen)) { bestScore = s; best = content; bestLen = len; }
                    }
                }
            }
            catch { }
            return bestScore >= 2 ? best : null;
        }
        /// <summary>问商品事实类（性别/活死/规格/产地/口感）——直播间又没主推时宁缺毋滥，绝不拿别的品顶</summary>
        static bool IsProductFact(string text)
        {
            var t = text ?? "";
            // A plain substring test, so the one-character marks match any message containing that
            // character, for example "活动" counts as fact-like.
            return ProductFactMarks.Any(m => t.IndexOf(m, StringComparison.Ordinal) >= 0);
        }

        // ==================== 弹幕预设库（bulk add） ====================

        /// <summary>一键添加预设：每行 「触发词 | 回复 [| 别名1,别名2]」</summary>
        public static object PresetBatchAdd(JsonElement args)
        {
            // GetString returns the default unless the property exists and is a JSON string.
            var text = GetString(args, "text", "");
            var scope = GetString(args, "scope", "common");
            var product = GetString(args, "product", "");
            if (string.IsNullOrWhiteSpace(text)) return new { ok = false, error = "内容为空" };
            // Treats CRLF, CR and LF all as line breaks.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int added = 0, skipped = 0;
            // One connection and no transaction: rows inserted before an exception stay in the
            // table.
            using var db = AppDb.Open();
            foreach (var raw in lines)
            {
                var line = (raw ?? "").Trim();
                // Lines starting with # are treated as comments.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // "运费|包邮|邮费,快递费" gives trigger 运费, reply 包邮 and the alias text 邮费,快递费; any parts
                // after the third are ignored.
                var parts = SplitPresetLine(line);
                var trig = parts.Count > 0 ? parts[0].Trim() : "";
                var reply = parts.Count > 1 ? parts[1].Trim() : "";
                var aliases = parts.Count > 2 ? parts[2].Trim() : "";
                // A line with no separator yields only a trigger, so it is counted as skipped.
                if (trig.Length == 0 || reply.Length == 0) { skipped++; continue; }
                using var c = db.CreateCommand();
                // Rows are inserted with no duplicate check, so importing the same text twice
                // creates each entry twice.
                c.CommandText = "INSERT INTO knowledge(title,content,kind,product,scope,aliases,enabled) VALUES($t,$c,'quick',$p,$s,$al,1)";
                c.Parameters.AddWithValue("$t", trig); c.Parameters.AddWithValue("$c", reply);
                c.Parameters.AddWithValue("$p", product ?? ""); c.Parameters.AddWithValue("$s", scope ?? "common"); c.Parameters.AddWithValue("$al", aliases ?? "");
                c.ExecuteNonQuery(); added++;
            }
            return new { ok = true, added, skipped };
        }

        /// <summary>
        /// The first separator found, in the order ASCII pipe, full-width pipe, tab, "=&gt;", is
        /// the only one used: "a|b=&gt;c" splits into "a" and "b=&gt;c".
        /// </summary>
        static List<string> SplitPresetLine(string line)
        {
            if (line.Contains('|')) return line.Split('|').ToList();
            if (line.Contains('｜')) return line.Split('｜').ToList();
            if (line.Contains('\t')) return line.Split('\t').ToList();
            if (line.Contains("=>")) return line.Split(new[] { "=>" }, StringSplitOptions.None).ToList();
            return new List<string> { line };
        }

        // ==================== 兜底池（随机回复，防刷屏） ====================

        public static object FallbackGet()
        {
            // The pool is a single setting holding one reply per line.
            return new { ok = true, text = WorkspaceService.GetSetting("danmu_fallback", "") };
        }

        public static object FallbackSet(JsonElement args)
        {
            // Replaces the whole pool; a missing or non-string text clears it.
            WorkspaceService.SetSetting("danmu_fallback", GetString(args, "text", ""));
            return new { ok = true };
        }

        /// <summary>兜底池随机取一条，同平台 30 秒节流，池子为空返回 null</summary>
        static string? PickFallback(string platform)
        {
            try
            {
                var pool = WorkspaceService.GetSetting("danmu_fallback", "");
                if (string.IsNullOrWhiteSpace(pool)) return null;
                // Blank and whitespace-only lines are dropped before the pick.
                var lines = pool.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                                .Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).ToList();
                if (lines.Count == 0) return null;
                var key = platform ?? "";
                // The timestamp is set only once a non-empty pool exists, so an empty pool never
                // uses up the 30-second slot.
                lock (Locker)
                {
                    if (LastFallback.TryGetValue(key, out var t) && (DateTime.Now - t).TotalSeconds < 30) return null;
                    LastFallback[key] = DateTime.Now;
                }
                // Uniform random pick, so the same line can come up twice in a row.
                return lines[Rnd.Next(lines.Count)];
            }
            catch { return null; }
        }

        // ==================== 快捷回复匹配（无 AI） ====================

        static IEnumerable<string> SplitAliases(string? aliases)
        {
            // A lazy iterator: each piece is normalized, and pieces shorter than two characters
            // after normalization are dropped.
            if (string.IsNullOrWhiteSpace(aliases)) yield break;
            // 支持 | 、 / ， , ; ； 分隔；含中文顿号
            foreach (var a in aliases.Split(new[] { '|', '、', '/', '，', ',', ';', '；' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var n = Normalize(a);
                if (n.Length >= 2) yield return n;
            }
        }

        /// <summary>
        /// Scores a title against a message on the normalized forms: containment of the whole
        /// title, then the message inside the title, then segment hits, then a character-set
        /// fallback; 0 means no match.
        /// </summary>
        static int MatchScore(string title, string text)
        {
            var t = Normalize(title);
            var x = Normalize(text);
            if (t.Length >= 2 && x.Contains(t)) return t.Length + 5;        // 题目整段出现在弹幕里 → 最优
            // The message found inside the title scores the message length plus 5: "发货" inside
            // "什么时候发货" gives 7.
            if (x.Length >= 2 && t.Contains(x)) return x.Length + 5;
            // After normalization, segments differ from the whole title only when it holds
            // characters outside digits, ASCII letters and the basic CJK range.
            int score = 0;
            foreach (var seg in SplitSegments(t))
                if (seg.Length >= 2 && x.Contains(seg)) score += seg.Length;
            // 字符包含降级：title 的字符全部出现在弹幕里(长度≥2) → 算一次弱匹配，防「在哪里/品种」这类微变体
            if (score == 0 && t.Length >= 2 && t.Length <= x.Length + 2)
            {
                // Title "在哪里" against "哪里在卖": neither contains the other, but all three characters
                // occur and 3 ≤ 4 + 2, so the score is 4.
                bool allIn = true;
                foreach (var ch in t.Distinct())
                    if (x.IndexOf(ch) < 0) { allIn = false; break; }
                if (allIn) score = t.Length + 1;
            }
            return score;
        }

        static IEnumerable<string> SplitSegments(string s)
        {
            // Splits on runs of anything other than digits, ASCII letters and basic CJK
            // characters, and keeps pieces of at least two characters.
            foreach (var piece in System.Text.RegularExpressions.Regex.Split(s, @"[^0-9a-zA-Z\u4e00-\u9fa5]+"))
                if (piece.Length >= 2) yield return piece;
            // 连续中文长度≥4 的整段再单独给一次
            foreach (System.Text.RegularExpressions.Match mm in System.Text.RegularExpressions.Regex.Matches(s, @"[\u4e00-\u9fa5]{2,}"))
                if (mm.Value.Length >= 4) yield return mm.Value;
        }
        // ==================== AI 学习：内容高度相似的弹幕只生成一条快捷回复 ====================

        static bool LooksLikeQuestion(string text)
        {
            // A loose test: the keyword list includes common words such as 可以 and 几, so many short
            // remarks of three or more characters count as questions.
            var s = text.Trim();
            if (s.Length < 3) return false;
            if (s.Contains("?") || s.Contains("？")) return true;
            // 口语问句关键词
            return System.Text.RegularExpressions.Regex.IsMatch(s, "吗|么|多少|怎么|什么|哪|几|能不能|可不可以|可以|是不是|有没有|发不发货|多久|几天|质保|售后|退|换|多少钱|价格|优惠|有货|链接|多少米|什么时候|哪里|怎么样|如何");
        }

        /// <summary>批量让 AI 把积压的弹幕归类成「观众问题 + 标准回复」，写入快捷回复，与已有快捷回复重复的不再创建。</summary>
        public static async Task<object> LearnOnceAsync()
        {
            // Without a key, nothing is read or changed; the timer ignores the returned object.
            if (string.IsNullOrWhiteSpace(AiScriptService.GetKey()))
                return new { ok = false, error = "未配置 DeepSeek API Key（设置 → AI 生成）" };

            var batch = new List<(long Id, string Text)>();
            using (var db = AppDb.Open())
            {
                using var c = db.CreateCommand();
                // Takes the 25 oldest raw rows, so the backlog is handled in arrival order.
                c.CommandText = "SELECT id,text FROM danmu_learn WHERE status='raw' ORDER BY id LIMIT 25";
                using var r = c.ExecuteReader();
                while (r.Read()) batch.Add((r.GetInt64(0), r.GetString(1)));
            }
            if (batch.Count == 0) return new { ok = true, learned = 0, dup = 0, empty = 0 };

            // 已有快捷回复标题（避免重复生成）
            var existingQuick = LoadQuickTitles(40);            // [(title, content)]
            // These names fill the product choice list in the prompt, and their count appears in
            // rule 3.4.
            var catalogNames = CatalogNames();

            // The parsing below depends on the keys named here: no, duplicate, type, product,
            // question and answer.
            var sys = new StringBuilder();
            sys.Append("你是直播间运营数据分析助手，负责把观众弹幕沉淀成可复用的快捷回复。任务：\n")
               .Append("1. 把内容高度相似的弹幕合并为一类，只保留一条；\n")
               .Append("2. 剔除广告引流、站外导流（加微信/QQ/私聊）、辱骂、无意义灌水；\n")
               .Append("3. 对每个有效问题输出 JSON 数组，元素：{\"no\":\"D1\",\"type\":\"价格|发货|材质|售后|优惠|尺寸|互动|其他\",\"product\":\"" + string.Join("|", catalogNames) + "\",\"question\":\"观众原文\",\"answer\":\"给主播的标准回复，口语化15~60字，不编造商品参数，不使用广告法绝对化用语（最/第一/顶级/100%等）\"}；\n")
               .Append("3.1 ⛔ answer 里绝不许出现含糊话：拿不准 / 不确定 / 差不多 / 应该 / 可能 / 大概 / 因人而异 / 参考着来；也绝不许把观众推给别人：问客服 / 私信 / 联系客服 / 转人工 / 详情页 / 小黄车；\n")
               .Append("3.2 ⛔ 主播不可以替观众试吃；正确口径只有一句：来买券，到店看实物；不满意就不核销，没有任何损失；\n")
               .Append("3.3 问到口感 / 甜不甜 / 好不好吃 / 新不新鲜，直接给确定答案（甜 / 新鲜 / 好吃）+ 一句证据（产地 / 现摘 / 当天到店），再说「来买券，到店看实物，不满意不核销」；问到价格 / 规格 / 产地，有真实数据就直接报，没有就答「今天活动价就在券上，拍下就是券价」或「按份装好，到店当面称」，绝不许推给详情页或小黄车；\n")
               .Append("3.4 product 只能从上面 ").Append(catalogNames.Count).Append(" 个值里选一个；问题里看不出具体商品就选「通用」；\n")
               .Append("3.5 ⛔ 绝不许说「今天没有 / 这场没有 / 没卖 / 没上 / 不卖这 / 主推（别的品）」—— 库存只认商品卡；\n")
               .Append("    没把握就只答通用口径（来买券，到店看实物，不满意不核销），⛔ 不许拿别的品顶上来；\n")
               .Append("4. 与「已有快捷回复」重复或已有答案的问题：输出 {\"no\":\"D1\",\"duplicate\":true}；\n")
               .Append("5. 纯互动弹幕（666/欢迎/加油等）输出 {\"no\":\"D1\",\"type\":\"互动\",\"question\":\"原文\",\"answer\":\"\"}；\n")
               .Append("只输出 JSON 数组，不要解释、不要输出其它内容。");

            var user = new StringBuilder();
            if (existingQuick.Count > 0)
            {
                user.Append("已有快捷回复（避免重复沉淀）：\n");
                foreach (var (t, a) in existingQuick) user.Append("· ").Append(t).Append(" → ").Append(a.Replace("\r", " ").Replace("\n", " ")).Append("\n");
            }
            user.Append("弹幕列表：\n");
            // Labels D1…Dn map back to batch positions through ParseNo, so "D3" means batch[2].
            for (int i = 0; i < batch.Count; i++) user.Append($"D{i + 1}: ").Append(batch[i].Text).Append("\n");

            string content;
            // On an exception or a blank reply, the method returns before any status update, so
            // these rows stay raw and are sent again on the next tick.
            try { content = await AiScriptService.ChatAsync(sys.ToString(), user.ToString(), 0.3, 2200, logLlm: true); }
            catch { return new { ok = false, error = "AI 调用失败" }; }
            if (string.IsNullOrWhiteSpace(content)) return new { ok = false, error = "AI 返回为空" };

            int learned = 0, dup = 0, empty = 0;
            // Keyed by row id, so a repeated number in the reply overwrites the earlier decision
            // for that row.
            var decisions = new Dictionary<long, (string Type, string Answer)>();
            string? parseError = null;
            try
            {
                // Keeps only the text from the first '[' to the last ']', so prose or code fences
                // around the array are ignored.
                var root = JsonDocument.Parse(ExtractJsonArray(content)).RootElement;
                if (root.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in root.EnumerateArray())
                    {
                        // GetString throws on a non-string value, which stops the loop and records
                        // parseError; elements already handled keep their inserts.
                        var no = el.TryGetProperty("no", out var v0) ? v0.GetString() : "";
                        var dupFlag = el.TryGetProperty("duplicate", out var v1) && v1.ValueKind == JsonValueKind.True;
                        var ptype = el.TryGetProperty("type", out var v2) ? (v2.GetString() ?? "") : "";
                        var product = el.TryGetProperty("product", out var v4) ? (v4.GetString() ?? "") : "";
                        var q = el.TryGetProperty("question", out var v3) ? (v3.GetString() ?? "") : "";
                        var ans = el.TryGetProperty("answer", out var v) ? (v.GetString() ?? "") : "";
                        if (no == null) no = "";
                        var idx = ParseNo(no);
                        // Numbers that fail to parse or fall outside the batch are ignored.
                        if (idx >= 0 && idx < batch.Count)
                        {
                            // Duplicates are stored with the type "dup"; a blank answer keeps the
                            // model's type and the marker "empty" in place of an answer.
                            if (dupFlag) { decisions[batch[idx].Id] = ("dup", ""); dup++; }
                            else if (string.IsNullOrWhiteSpace(ans)) { decisions[batch[idx].Id] = (ptype, "empty"); empty++; }
                            else
                            {
                                decisions[batch[idx].Id] = (ptype, ans);
                                if (string.IsNullOrWhiteSpace(q)) q = batch[idx].Text;
                                // If the model's product is not valid, it is guessed by keyword
                                // from the question plus the answer.
                                InsertQuick(q, ans, ValidProduct(product) ? product : InferProduct(q + " " + ans));
                                learned++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { parseError = "AI 返回格式无法解析：" + ex.Message; }
            // Rows the model left out, including all rows after a parse failure, are marked as
            // duplicates and end up skipped, so none stays raw or is sent again.
            foreach (var b in batch) if (!decisions.ContainsKey(b.Id)) decisions[b.Id] = ("dup", "");

            using (var db = AppDb.Open())
            {
                foreach (var kv in decisions)
                {
                    using var c = db.CreateCommand();
                    c.CommandText = "UPDATE danmu_learn SET status=$s, type=$ty, answer=$a, learned_at=datetime('now','localtime') WHERE id=$id";
                    // "dup" type becomes skipped, the "empty" marker becomes empty, and anything
                    // else becomes learned; the answer column stays blank for the first two.
                    var st = kv.Value.Type == "dup" ? "skipped" : (kv.Value.Answer == "empty" ? "empty" : "learned");
                    c.Parameters.AddWithValue("$s", st); c.Parameters.AddWithValue("$ty", kv.Value.Type); c.Parameters.AddWithValue("$a", kv.Value.Answer == "dup" || kv.Value.Answer == "empty" ? "" : kv.Value.Answer);
                    c.Parameters.AddWithValue("$id", kv.Key); c.ExecuteNonQuery();
                }
            }
            // Statuses are written before the parse error is reported.
            if (parseError != null) return new { ok = false, error = parseError, learned, dup, empty, processed = batch.Count };
            return new { ok = true, learned, dup, empty, processed = batch.Count };
        }

        /// <summary>
        /// Accepts a trimmed value equal to the generic name, a built-in name, or a catalog name
        /// that matches exactly or through ProductMatch.Same; each call queries the catalog again.
        /// </summary>
        static bool ValidProduct(string? product)
        {
            var p = (product ?? "").Trim();
            if (p.Length == 0) return false;
            if (p == "通用") return true;
            if (Array.IndexOf(ProductNames, p) >= 0) return true;
            foreach (var n in CatalogNames())
            {
                if (string.Equals(n, p, StringComparison.Ordinal) || ProductMatch.Same(n, p)) return true;
            }
            return false;
        }

        /// <summary>AI 学习时的「主品」可选值：知识库里的商品最近 20 个 + 通用</summary>
        static List<string> CatalogNames()
        {
            var rows = new List<string>();
            try
            {
                using var db = AppDb.Open();
                using var c = db.CreateCommand();
                c.CommandText = "SELECT DISTINCT title FROM knowledge WHERE kind='product' AND COALESCE(enabled,1)=1 AND COALESCE(title,'')<>'' ORDER BY id DESC LIMIT 20";
                using var r = c.ExecuteReader();
                while (r.Read()) rows.Add(r.GetString(0).Trim());
            }
            catch { }
            // With no product rows, or a failed query, the built-in names serve as the catalog.
            if (rows.Count == 0)
            {
                foreach (var n in ProductNames) if (n != "通用") rows.Add(n);
            }
            // The generic name is always appended last, so the list is never empty.
            rows.Add("通用");
            return rows;
        }

        /// <summary>话术在否认库存（今天没有/没卖/主推别的）→ 不用来回复，也不入库</summary>
        static bool LooksLikeStockDenial(string answer)
        {
            // Plain substring checks; any text containing "主推" counts as a denial, even without a
            // negative.
            var a = answer ?? "";
            return a.Contains("今天没有", StringComparison.Ordinal) || a.Contains("这场没有", StringComparison.Ordinal) ||
                   a.Contains("这边没有", StringComparison.Ordinal) || a.Contains("今天没卖", StringComparison.Ordinal) ||
                   a.Contains("这场没卖", StringComparison.Ordinal) || a.Contains("没卖这", StringComparison.Ordinal) ||
                   a.Contains("没上这", StringComparison.Ordinal) || a.Contains("不卖这", StringComparison.Ordinal) ||
                   a.Contains("主推", StringComparison.Ordinal);
        }

        /// <summary>
        /// Checked in order and the first hit wins; the single character "梨" matches any text that
        /// contains it.
        /// </summary>
        static string InferProduct(string text)
        {
            var s = text ?? "";
            if (s.Contains("大闸蟹") || s.Contains("螃蟹") || s.Contains("阳澄湖")) return "阳澄湖大闸蟹";
            if (s.Contains("黄金瓜") || s.Contains("哈密瓜")) return "新疆黄金瓜";
            if (s.Contains("酥梨") || s.Contains("砀山梨") || s.Contains("梨")) return "砀山酥梨";
            if (s.Contains("柚子") || s.Contains("蜜柚")) return "柚子";
            if (s.Contains("蜂蜜") || s.Contains("蜂巢蜜")) return "蜂蜜";
            if (s.Contains("黄精")) return "黄精";
            if (s.Contains("辣椒酱") || s.Contains("辣酱")) return "辣椒酱";
            return "通用";
        }

        /// <summary>
        /// Rows written here have no aliases, scope or enabled value, and an invalid product is
        /// stored as the generic one.
        /// </summary>
        static void InsertQuick(string title, string content, string product = "通用")
        {
            try
            {
                using var db = AppDb.Open(); using var c = db.CreateCommand();
                c.CommandText = "INSERT INTO knowledge(title,content,kind,product) VALUES($t,$c,'quick',$p)";
                // Stock-denial content returns before the insert runs; other database errors are
                // swallowed.
                if (LooksLikeStockDenial(content)) return;   // 含「没有/主推」类情绪式话术不入库（防污染）
                c.Parameters.AddWithValue("$t", (title ?? "").Trim()); c.Parameters.AddWithValue("$c", (content ?? "").Trim()); c.Parameters.AddWithValue("$p", ValidProduct(product) ? product.Trim() : "通用"); c.ExecuteNonQuery();
            }
            catch { }
        }

        static List<KeyValuePair<string, string>> LoadQuickTitles(int limit)
        {
            var list = new List<KeyValuePair<string, string>>();
            try
            {
                using var db = AppDb.Open(); using var c = db.CreateCommand();
                // Newest first, with no enabled filter, so disabled quick replies also appear in
                // the prompt.
                c.CommandText = "SELECT title,content FROM knowledge WHERE kind='quick' ORDER BY id DESC LIMIT $n";
                c.Parameters.AddWithValue("$n", limit);
                using var r = c.ExecuteReader();
                while (r.Read()) list.Add(new KeyValuePair<string, string>(r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1)));
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Takes the first run of digits and turns the 1-based label into an index: "D0" gives -1
        /// and is rejected, and numbers too large for int also give -1.
        /// </summary>
        static int ParseNo(string? no)
        {
            if (string.IsNullOrWhiteSpace(no)) return -1;
            var m = System.Text.RegularExpressions.Regex.Match(no, @"(\d+)");
            if (!m.Success) return -1;
            return int.TryParse(m.Groups[1].Value, out var n) ? n - 1 : -1;
        }

        /// <summary>
        /// Returns "[]" when no bracket pair exists, so parsing succeeds and finds no elements.
        /// </summary>
        static string ExtractJsonArray(string content)
        {
            var i = content.IndexOf('['); var j = content.LastIndexOf(']');
            if (i < 0 || j <= i) return "[]";
            return content.Substring(i, j - i + 1);
        }

        /// <summary>
        /// Lowercases and removes whitespace, punctuation and symbols: " Hi, 主播！" becomes "hi主播".
        /// </summary>
        static string Normalize(string s) => System.Text.RegularExpressions.Regex.Replace((s ?? "").Trim().ToLowerInvariant(), @"[\s\p{P}\p{S}]+", "");

        // 页面查看

        public static object List(JsonElement args)
        {
            // Defaults to 30 when limit is missing or not an integer.
            var limit = (int)GetLong(args, "limit", 30);
            var status = GetString(args, "status", "");
            var list = new List<object>();
            try
            {
                using var db = AppDb.Open(); using var c = db.CreateCommand();
                var sb = "SELECT id,platform,author,text,type,answer,status,created_at FROM danmu_learn";
                // An empty status lists rows of every status.
                if (!string.IsNullOrWhiteSpace(status)) sb += " WHERE status=$s";
                sb += " ORDER BY id DESC LIMIT $n"; c.CommandText = sb;
                if (!string.IsNullOrWhiteSpace(status)) c.Parameters.AddWithValue("$s", status);
                c.Parameters.AddWithValue("$n", limit);
                using var r = c.ExecuteReader();
                while (r.Read()) list.Add(new { id = r.GetInt64(0), platform = r.GetString(1), author = r.GetString(2), text = r.GetString(3), type = r.IsDBNull(4) ? "" : r.GetString(4), answer = r.IsDBNull(5) ? "" : r.GetString(5), status = r.IsDBNull(6) ? "raw" : r.GetString(6), ts = r.IsDBNull(7) ? "" : r.GetString(7) });
            }
            catch { }
            return new { ok = true, list };
        }

        /// <summary>
        /// "today" counts rows created since local midnight; byType counts only learned rows and
        /// leaves out the "dup" and "empty" markers and blank types.
        /// </summary>
        public static object Stats()
        {
            long raw = 0, learned = 0, today = 0, quick = 0;
            var byType = new Dictionary<string, long>();
            try
            {
                using var db = AppDb.Open();
                using (var c = db.CreateCommand()) { c.CommandText = "SELECT COUNT(*) FROM danmu_learn WHERE status='raw'"; raw = Convert.ToInt64(c.ExecuteScalar()); }
                using (var c = db.CreateCommand()) { c.CommandText = "SELECT COUNT(*) FROM danmu_learn WHERE status='learned'"; learned = Convert.ToInt64(c.ExecuteScalar()); }
                using (var c = db.CreateCommand()) { c.CommandText = "SELECT COUNT(*) FROM danmu_learn WHERE created_at >= date('now','localtime')"; today = Convert.ToInt64(c.ExecuteScalar()); }
                using (var c = db.CreateCommand()) { c.CommandText = "SELECT COUNT(*) FROM knowledge WHERE kind='quick'"; quick = Convert.ToInt64(c.ExecuteScalar()); }
                using (var c = db.CreateCommand()) { c.CommandText = "SELECT type,COUNT(*) FROM danmu_learn WHERE type<>'' AND type<>'dup' AND type<>'empty' AND status='learned' GROUP BY type ORDER BY COUNT(*) DESC"; using var r = c.ExecuteReader(); while (r.Read()) byType[r.GetString(0)] = r.GetInt64(1); }
            }
            catch { }
            return new { ok = true, raw, learned, today, quick, byType };
        }

        /// <summary>
        /// Returns def when the key is missing or not a string, or when the value is null.
        /// </summary>
        static string GetString(JsonElement e, string key, string def) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? def) : def;
        /// <summary>
        /// Returns def when the key is missing, not a number, or not an integer that fits in a
        /// long.
        /// </summary>
        static long GetLong(JsonElement e, string key, long def) { if (!e.TryGetProperty(key, out var v)) return def; return v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l) ? l : def; }
    }

}
