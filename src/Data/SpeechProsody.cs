/*
 * Turns a line of Chinese broadcast text into a speakable plan, then reshapes the synthesized WAV.
 * Prepare normalizes punctuation, splits the text into clauses, merges tiny clauses and splits
 * long ones, may prefix short connectives, and checks banned phrases; it returns a Plan whose
 * Spoken string is what gets voiced. Polish then rewrites one 16-bit mono WAV in place: it
 * re-times inner silences against a character-rate budget, adds a low noise floor, and trims head
 * and tail with fades. NormalizeSpeed retimes the file through an external ffmpeg and Measure
 * reports pause statistics; all the audio paths share the same 10 ms frame-energy analysis.
 * Default, PolishEnabled, Log, the cached ffmpeg path and the VoiceBinding map are process-wide
 * static state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DallaTec.Data
{
    /// <summary>
    /// 受众卡要的"韵律"不是"情绪标签"。它是：会不会抢词、气口在不在、
    /// 句子完没完、整支抖不抖、语速稳不稳。这里把这几件事做成可调、
    /// 可测的代码。
    /// 三段式：文本侧（分句 / 承接语 / 合规）→ 发声 → 波形侧（气口 / 句尾 / 电平）。
    /// </summary>
    public static class SpeechProsody
    {
        /// <summary>
        /// Shared options instance that Prepare and Polish fall back to when they are passed null,
        /// so changing its properties changes every such call.
        /// </summary>
        public static Options Default { get; } = new Options();

        /// <summary>起点那层总开关。脚本层/关口都读它。</summary>
        public static bool PolishEnabled { get; set; } = true;

        /// <summary>调参日志去向（可接到工作台底栏）。</summary>
        public static Action<string> Log { get; set; } = delegate { };

        /// <summary>
        /// Tuning knobs for the text side and the waveform side; durations are in milliseconds
        /// unless the name ends in Sec.
        /// </summary>
        public sealed class Options
        {
            /// <summary>句首垫嗯/哎/你看——要可被关掉。</summary>
            public bool InsertConnectives { get; set; } = true;
            /// <summary>
            /// Upper bound on how many connectives InsertConnectives may add; zero or below
            /// disables insertion even when InsertConnectives is true.
            /// </summary>
            public int MaxConnectives { get; set; } = 2;

            /// <summary>短语块的长度上限，用于统计短语块占比。</summary>
            public int PreferredClauseMax { get; set; } = 12;

            /// <summary>超过这个长度才补逗（略严于上面）。</summary>
            public int SplitClauseOver { get; set; } = 18;

            /// <summary>团购违禁词命中即不可发。</summary>
            public bool StrictCompliance { get; set; } = true;

            /// <summary>写回前的静音后处理。</summary>
            public bool PolishAudio { get; set; } = true;

            /// <summary>句首长静音的压缩阈值（毫秒）。</summary>
            public double PauseCompressOverMs { get; set; } = 130;

            /// <summary>停顿的目标时长区间（毫秒）。</summary>
            public double PauseTargetMinMs { get; set; } = 150;
            /// <summary>
            /// Polish uses this range only when no character budget is available, that is when
            /// spokenChars is 0 or TargetCpm is 0.
            /// </summary>
            public double PauseTargetMaxMs { get; set; } = 260;

            /// <summary>真短气口的目标时长区间（毫秒）。</summary>
            public double BreathTargetMinMs { get; set; } = 100;
            /// <summary>
            /// Picked instead of the pause range for a gap whose quietest 10 ms frame is below -80
            /// dB.
            /// </summary>
            public double BreathTargetMaxMs { get; set; } = 230;

            /// <summary>
            /// 目标发声速（字/分），用来给句间停顿定预算。把它设成 0 就不按字数定预算。
            /// </summary>
            public double TargetCpm { get; set; } = 305;

            /// <summary>压到仓底这个电平附近（dB）。</summary>
            public double RoomToneDb { get; set; } = -45.0;

            /// <summary>低于 gate 才补仓底，别让它把有声的地方也糊平。</summary>
            public double RoomToneGateDb { get; set; } = -64.0;

            /// <summary>句首/句尾保留多少秒的自然余量。</summary>
            public double KeepHeadSec { get; set; } = 0.05;
            /// <summary>
            /// Both keep values also cap what the budget subtracts, so a file with shorter head or
            /// tail silence only gives up what it has.
            /// </summary>
            public double KeepTailSec { get; set; } = 0.07;

            /// <summary>切数字静音时的淡入淡出（毫秒），消除首/尾一帧的硬切点。</summary>
            public double FadeMs { get; set; } = 8;

            /// <summary>压缩去掉的总时长上限（占原时长的比例），到了就停。</summary>
            public double MaxShrinkRatio { get; set; } = 0.30;
        }

        /// <summary>
        /// One planned pause between clause ClauseIndex and the next one; BuildBoundaries makes
        /// exactly one per adjacent clause pair.
        /// </summary>
        public sealed class Boundary
        {
            /// <summary>这个停顿用来分开第几个语块（0 起）。</summary>
            public int ClauseIndex { get; set; }
            /// <summary>语块结尾的标点。</summary>
            public char Punct { get; set; }
            /// <summary>
            /// Set to "句" for 。？！ and to "逗/分" for every other terminator, including a missing one.
            /// </summary>
            public string Kind { get; set; } = "";    // 句、逗/分
            /// <summary>0~1，越大越该停得稳。</summary>
            public double Weight { get; set; }
            /// <summary>目标停顿（毫秒）。</summary>
            public double PauseMs { get; set; }
        }

        /// <summary>
        /// Result of Prepare; Ok stays false unless every check passes, and Reasons collects why it
        /// failed.
        /// </summary>
        public sealed class Plan
        {
            /// <summary>
            /// True only after the text is non-empty, passes compliance (or StrictCompliance is
            /// off) and has at least two counted characters.
            /// </summary>
            public bool Ok { get; set; }
            public string Original { get; set; } = "";
            /// <summary>
            /// Built by joining the processed clauses and running NormalizeForTts again, so it can
            /// differ from Original in punctuation, merges, added commas and connectives.
            /// </summary>
            public string Spoken { get; set; } = "";       // 最终送 TTS 的字符串
            /// <summary>
            /// Seed passed to Prepare; with the clause text it fixes which connective variants
            /// InsertConnectives picks, so the same input and seed reproduce the same Spoken
            /// string.
            /// </summary>
            public int Seed { get; set; }
            public List<string> Clauses { get; } = new List<string>();
            public List<Boundary> Boundaries { get; } = new List<Boundary>();
            /// <summary>
            /// Human-readable failure causes; compliance hits are still recorded here when
            /// StrictCompliance is off and Ok ends up true.
            /// </summary>
            public List<string> Reasons { get; } = new List<string>();
            /// <summary>
            /// Short labels for each text change Prepare made, shown by Summary.
            /// </summary>
            public List<string> Applied { get; } = new List<string>();

            /// <summary>
            /// Counts letters and digits via CountChars, so Chinese ideographs count and
            /// punctuation does not.
            /// </summary>
            public int Chars { get; set; }                 // 有效字数（不含标点）
            public double AvgClauseChars { get; set; }     // 语块平均长度
            /// <summary>
            /// Share of clauses whose body is at most PreferredClauseMax characters, in the range 0
            /// to 1.
            /// </summary>
            public double ShortClauseRatio { get; set; }   // 短语块占比

            public string Summary()
            {
                // Formatted with the invariant culture so the decimals always use a dot; the
                // "≤12字" label is literal text and does not follow PreferredClauseMax.
                return string.Format(CultureInfo.InvariantCulture,
                    "{0} 字 · {1} 个语块 · 平均 {2:0.0} 字 · ≤12字占比 {3:0}% · 停点 {4} 个 · {5}",
                    Chars, Clauses.Count, AvgClauseChars, ShortClauseRatio * 100, Boundaries.Count,
                    Applied.Count == 0 ? "无文本调整" : string.Join("；", Applied));
            }
        }

        // ------------------------------------------------------------------
        //  文本侧
        // ------------------------------------------------------------------

        /// <summary>受众卡"必避"的团购话术。命中即 Ok=false，不可发——这是品牌事，不是观感事。</summary>
        public static readonly string[] VagueWords = new[]
        {
            "拿不准", "不确定", "说不准", "说不好", "不敢保证", "不敢说", "不敢承诺",
            "差不多", "应该", "大概", "可能", "也许", "或许", "好像", "似乎", "估计", "我猜",
            "按理说", "一般来说", "以实际为准", "为准", "看情况", "不一定", "视情况", "因人而异", "仅供参考",
        };

        /// <summary>
        /// Deflecting phrases checked after VagueWords; both lists match as plain ordinal
        /// substrings, so a longer entry such as "问问客服" is already caught by the shorter "问客服"
        /// listed before it.
        /// </summary>
        public static readonly string[] DodgeWords = new[]
        {
            "问客服", "问问客服", "问一下客服", "问下客服", "联系客服", "咨询客服", "找客服",
            "转人工", "人工客服", "让客服", "商品页", "详情页", "看链接说明", "看链接",
            "按平台规则", "平台会处理", "平台会退", "打在公屏", "您是想问",
        };

        /// <summary>
        /// Text pipeline in a fixed order: normalize, split, merge tiny clauses, split long ones,
        /// add connectives, rebuild and re-normalize the string, compute stats and boundaries, then
        /// run compliance last on the final Spoken string, so inserted connectives are checked too.
        /// </summary>
        public static Plan Prepare(string text, int seed = 0, Options opt = null)
        {
            opt = opt ?? Default;
            // Ok starts false so every early return below leaves a failed plan.
            var p = new Plan { Original = text ?? "", Seed = seed, Ok = false };
            string raw = (text ?? "").Trim();
            // Empty or whitespace-only input fails at once and leaves Spoken empty.
            if (raw.Length == 0) { p.Reasons.Add("空文本"); return p; }

            // 1) 标点/换行归一：破折号、省略号、换行、混用逗号——都会让引擎在不该停的地方停。
            string norm = NormalizeForTts(raw);
            // Compares with the trimmed input, so the label also appears when only half-width
            // punctuation or a missing final 。 changed.
            if (!string.Equals(norm, raw, StringComparison.Ordinal)) p.Applied.Add("标点归一（破折号/省略号→逗号）");

            // 2) 分块：逗号 / 顿号 / 句号 / 问号 / 叹号 / 冒号 / 分号都算一次"停"。
            List<string> clauses = SplitClauses(norm);

            // 3) 过短的碎块往后并一句，免得拿一个"嗯。"当气口甚至单独成句。
            int before = clauses.Count;
            // Must run before SplitLongClauses so that a merged clause can still be cut if it ends
            // up too long.
            clauses = MergeTinyClauses(clauses);
            if (clauses.Count != before) p.Applied.Add("合并过短语块 " + (before - clauses.Count) + " 处");

            // 4) 太长的补逗——在长句里造一个不掉字的停点。
            int b2 = clauses.Count;
            // Receives SplitClauseOver, not PreferredClauseMax; SplitLongClauses raises any value
            // below 6 to 6.
            clauses = SplitLongClauses(clauses, opt.SplitClauseOver);
            if (clauses.Count != b2) p.Applied.Add("长语块补逗号 " + (clauses.Count - b2) + " 处");

            // 5) 承接语：只在转折/催促处垫一个短入口（嗯/哎/你看）。
            string spoken;
            if (opt.InsertConnectives)
            {
                // Rewrites entries of clauses in place, so the connectives become part of both
                // Spoken and Clauses.
                int n = InsertConnectives(clauses, seed, opt.MaxConnectives);
                if (n > 0) p.Applied.Add("安全承接语 " + n + " 处");
            }
            // The second normalization collapses doubled punctuation that joining or connective
            // insertion could leave behind and guarantees a final strong terminator.
            spoken = NormalizeForTts(JoinClauses(clauses));

            p.Spoken = spoken;
            p.Clauses.AddRange(clauses);
            p.Chars = CountChars(spoken);
            // Averages clause bodies without their trailing terminator and counts only letters and
            // digits.
            p.AvgClauseChars = clauses.Count == 0 ? 0 : clauses.Average(c => BodyLen(c));
            p.ShortClauseRatio = clauses.Count == 0
                ? 0 : (double)clauses.Count(c => BodyLen(c) <= opt.PreferredClauseMax) / clauses.Count;

            // Built from the processed clauses, so there is one boundary fewer than there are
            // clauses.
            BuildBoundaries(clauses, p.Boundaries);

            // 6) 合规放在最后：命中团购违禁词就不可发，绝不让下游 TTS 装作没看见。
            var bad = new List<string>();
            if (TryFindBanned(spoken, out string word, out string kind)) bad.Add(kind + "：「" + word + "」");
            // Any non-null result from the second word list is treated as a hit and reported with
            // its own label.
            string gw = ComplianceWords.Find(spoken);
            if (gw != null) bad.Add("团购违禁词：「" + gw + "」");
            if (bad.Count > 0)
            {
                p.Reasons.AddRange(bad);
                // In strict mode the plan fails with all hits listed; otherwise the hits stay in
                // Reasons and the remaining checks still decide Ok.
                if (opt.StrictCompliance) { p.Ok = false; return p; }
            }

            // A text left with fewer than two letters or digits fails even when it passed
            // compliance.
            if (p.Chars < 2) { p.Reasons.Add("有效字数不足（" + p.Chars + "）"); return p; }
            p.Ok = true;
            return p;
        }

        /// <summary>
        /// 语块线上承接：只在"这一处气口本来就该有"的地方补，
        /// 且补的是很短的入口，不是"我来跟大家解释解释"这种转向。
        /// </summary>
        private static readonly string[] ContrastWords = new[] { "不过说真的", "说真的", "但是", "不过", "其实", "可是", "然而", "反过来" };
        /// <summary>
        /// Clauses starting with one of these can get "哎，" or "嗯，"; together with ContrastWords
        /// they also keep a tiny clause from being merged forward.
        /// </summary>
        private static readonly string[] UrgencyWords = new[] { "最后", "抓紧", "赶紧", "现在就", "现在下单", "只要", "还有" };
        /// <summary>
        /// A clause whose body already starts with one of these gets no extra connective, and a
        /// clause that is exactly one of them is never merged away.
        /// </summary>
        private static readonly string[] ExistingFillers = new[] { "嗯", "哎", "诶", "你看", "就是说", "这个" };

        /// <summary>
        /// Every one of these closes a clause in SplitClauses, and BodyText strips one of them from
        /// the end of a clause.
        /// </summary>
        private static readonly char[] Terminators = new[] { '，', '。', '！', '？', '；', '：', '、' };
        /// <summary>
        /// Only these count as a finished sentence when NormalizeForTts and JoinClauses decide
        /// whether to append 。.
        /// </summary>
        private static readonly char[] TerminalStrong = new[] { '。', '！', '？' };

        /// <summary>
        /// 统一停顿与终止。省略号/破折号/换行都会让 TTS 在不该停的地方停。
        /// </summary>
        public static string NormalizeForTts(string s)
        {
            // Null and blank input both return an empty string rather than a lone 。.
            string t = (s ?? "").Trim();
            if (t.Length == 0) return "";
            // Line breaks become sentence stops; \r\n is replaced first so it yields one 。 and not
            // two.
            t = t.Replace("\r\n", "。").Replace("\n", "。").Replace("\r", "。");
            // Dashes, ellipses and tildes become a comma, so "好……走吧" turns into "好，走吧".
            t = t.Replace("——", "，").Replace("—", "，").Replace("–", "，")
                 .Replace("……", "，").Replace("…", "，").Replace("～", "，").Replace("~", "，");
            // 半角 → 全角，统一成"中文播报稿"的样子，免得按半角标点切出怪碎块。
            t = t.Replace(',', '，').Replace('.', '。').Replace('!', '！').Replace('?', '？')
                 .Replace(';', '；').Replace(':', '：');
            // 多个停顿连写压成一个
            var sb = new StringBuilder(t.Length + 2);
            // Holds the last character actually appended, so a skipped character does not change
            // what the next one is compared against.
            char prev = '\0';
            foreach (char ch in t)
            {
                // A comma or full stop right after ，。；or ：is dropped; "好，。走" becomes "好，走", and a
                // run of commas collapses to one.
                if ((ch == '，' && (prev == '，' || prev == '。' || prev == '；' || prev == '：')) ||
                    (ch == '。' && (prev == '，' || prev == '。' || prev == '；' || prev == '：'))) continue;
                // Whitespace after a CJK ideograph is removed, while spaces between Latin words or
                // digits are kept.
                if (char.IsWhiteSpace(ch) && sb.Length > 0 && IsCjk(sb[sb.Length - 1])) continue;
                sb.Append(ch); prev = ch;
            }
            // Strips leading and trailing pauses, stops and spaces, so a text that was only
            // punctuation comes back empty.
            string r = sb.ToString().Trim(new[] { '，', '；', '：', '。', '！', '？', ' ' });
            if (r.Length == 0) return "";
            // After that trim the end is never a strong terminator, so a 。 is appended and the
            // result always ends in one.
            if (Array.IndexOf(TerminalStrong, r[r.Length - 1]) < 0) r = r + "。";
            return r;
        }

        /// <summary>
        /// Cuts after each terminator and keeps the terminator on its clause, so "好，走吧。" gives "好，"
        /// and "走吧。"; pieces with no letters or digits, such as a lone comma, are dropped and text
        /// after the last terminator becomes a final clause without one.
        /// </summary>
        public static List<string> SplitClauses(string s)
        {
            var list = new List<string>();
            var cur = new StringBuilder();
            foreach (char ch in s ?? "")
            {
                cur.Append(ch);
                if (Array.IndexOf(Terminators, ch) >= 0)
                {
                    string c = cur.ToString().Trim();
                    if (BodyLen(c) > 0) list.Add(c);
                    cur.Clear();
                }
            }
            string tail = cur.ToString().Trim();
            if (BodyLen(tail) > 0) list.Add(tail);
            return list;
        }

        /// <summary>
        /// Folds a clause of at most two counted characters into the next clause when it ends
        /// softly (or has no terminator), is not a known filler, does not open a contrast or
        /// urgency phrase, and the next clause has at most eight characters; "好，我们开始吧。" becomes
        /// "好我们开始吧。" because the tiny clause loses its terminator.
        /// </summary>
        private static List<string> MergeTinyClauses(List<string> clauses)
        {
            // With fewer than two clauses there is nothing to merge into, so the same list
            // instance is returned.
            if (clauses.Count < 2) return clauses;
            var o = new List<string>();
            for (int k = 0; k < clauses.Count; k++)
            {
                string c = clauses[k];
                if (k + 1 < clauses.Count && BodyLen(c) <= 2 && !IsFillerClause(c)
                    && IsSoftTerminator(TerminatorOf(c))
                    && BodyLen(clauses[k + 1]) <= 8 && !StartsNewTopic(c))
                {
                    // The merged result is not checked again against the clause after it, because
                    // k++ skips past the consumed clause.
                    o.Add(BodyText(c) + clauses[k + 1]);
                    k++;
                }
                else o.Add(c);
            }
            return o;
        }

        /// <summary>
        /// Splits a clause body longer than the limit into comma-ended pieces, keeping the original
        /// terminator on the last piece; lengths here are string lengths including punctuation
        /// inside the body, not CountChars.
        /// </summary>
        private static List<string> SplitLongClauses(List<string> clauses, int over)
        {
            var o = new List<string>();
            // Floors the limit at 6; with the default 18 a 30-character body is cut, while an
            // 18-character body is left alone.
            int limit = Math.Max(6, over);
            foreach (string c in clauses)
            {
                string body = BodyText(c);
                char term = TerminatorOf(c);
                while (body.Length > limit)
                {
                    // 理想是 12 字附近或语义边界；补一个"逗"。
                    int hi = Math.Min(Math.Min(24, limit + 6), body.Length - 2);
                    int cut = FindSafeCut(body, 8, hi);
                    // When no acceptable cut point exists the rest of the body is kept whole, even
                    // if it is still over the limit.
                    if (cut <= 0) break;
                    o.Add(body.Substring(0, cut) + "，");
                    body = body.Substring(cut);
                }
                o.Add(body + term);
            }
            return o;
        }

        /// <summary>
        /// 切点白名单：只在这些字"前"切，或把"逗"放在这些字后面。
        /// </summary>
        private static readonly string[] CutBefore = new[]
        {
            "所以说", "所以", "但是", "不过", "其实", "因为", "如果", "只要", "还有", "然后",
            "就是", "现在", "今天", "咱们", "你看", "而且", "并且", "另外", "最后",
        };

        /// <summary>
        /// Returns the index at which body should be cut, or -1; it prefers a whitelisted discourse
        /// word starting between lo and hi closest to index 12, and otherwise the position just
        /// after a common function character.
        /// </summary>
        private static int FindSafeCut(string body, int lo, int hi)
        {
            // 先找"这段语气的下一个转折词之前"。
            int best = -1, bestScore = int.MaxValue;
            foreach (string w in CutBefore)
            {
                int idx = body.IndexOf(w, StringComparison.Ordinal);
                while (idx >= 0)
                {
                    if (idx >= lo && idx <= hi)
                    {
                        // Distance from 12 dominates and longer words win ties; "所以" at index 11
                        // scores 1×10-2 = 8, which beats "但是" at index 14 with 2×10-2 = 18.
                        int score = Math.Abs(idx - 12) * 10 - w.Length;
                        if (score < bestScore) { bestScore = score; best = idx; }
                    }
                    idx = body.IndexOf(w, idx + 1, StringComparison.Ordinal);
                }
            }
            // A discourse-word cut is returned as soon as one exists, so the fallback scores below
            // never compete with it.
            if (best >= 0) return best;

            // 否则退到"的/了/是/就/也/都/给/把/让/和/跟"后面一个字，且目标位置落在白名单窗口里。
            const string allow = "的了是就也都给把让和跟在有这那";
            for (int i = 0; i < allow.Length; i++)
            {
                // Searching starts at lo (clamped into the string), and the accepted cut window is
                // the fixed range 8 to min(18, length-2) instead of lo and hi.
                int idx = body.IndexOf(allow[i], Math.Min(lo, Math.Max(0, body.Length - 1)));
                while (idx >= 0 && idx < body.Length - 1)
                {
                    // Cutting after the character keeps it with the left piece; 的 at index 10
                    // gives cut 11 and score 1.
                    int cut = idx + 1;
                    if (cut >= 8 && cut <= Math.Min(18, body.Length - 2))
                    {
                        int score = Math.Abs(cut - 12);
                        if (score < bestScore) { bestScore = score; best = cut; }
                    }
                    idx = body.IndexOf(allow[i], idx + 1);
                }
            }
            return best;
        }

        /// <summary>
        /// Prefixes "嗯，", "你看，" or "哎，" to at most max clauses, starting from the second clause,
        /// and returns how many were added; the pick depends on seed and on the clause text.
        /// </summary>
        private static int InsertConnectives(List<string> clauses, int seed, int max)
        {
            if (clauses.Count < 2 || max <= 0) return 0;
            // StableSeed gives the same value for the same text in every run, so equal text and
            // seed always produce the same picks.
            var rnd = new Random(seed * 31 + StableSeed(string.Join("|", clauses)));
            // Remembers used connectives so the next insertion prefers the other entry of its
            // pool; when both are used it falls back to the pool's first entry.
            var used = new HashSet<string>(StringComparer.Ordinal);
            int n = 0;
            for (int i = 1; i < clauses.Count && n < max; i++)
            {
                string prev = clauses[i - 1];
                string cur = clauses[i];
                string body = BodyText(cur);
                // Bodies shorter than three characters and clauses already opening with a filler
                // are skipped without spending the budget.
                if (body.Length < 3 || StartsWithFiller(body)) continue;

                string[] pool = null;
                char term = TerminatorOf(prev);
                // A question in the previous clause takes priority over the current clause's
                // contrast or urgency opener.
                if (term == '？' || term == '?') pool = new[] { "嗯，" };        // 问句后来一个低调垫一下
                else if (StartsWithAny(body, ContrastWords)) pool = rnd.Next(2) == 0 ? new[] { "嗯，", "你看，" } : new[] { "你看，", "嗯，" };
                else if (StartsWithAny(body, UrgencyWords)) pool = rnd.Next(2) == 0 ? new[] { "哎，", "嗯，" } : new[] { "嗯，", "哎，" };
                // Clauses that follow neither a question nor open with a contrast or urgency word
                // get nothing.
                if (pool == null) continue;

                string pick = pool.FirstOrDefault(w => !used.Contains(w)) ?? pool[0];
                clauses[i] = pick + cur;
                used.Add(pick);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Concatenates clauses as-is, relying on each clause carrying its own terminator, and
        /// appends 。 only when the result does not already end strongly.
        /// </summary>
        private static string JoinClauses(List<string> clauses)
        {
            var sb = new StringBuilder();
            foreach (string c in clauses) sb.Append(c);
            string r = sb.ToString();
            if (r.Length > 0 && Array.IndexOf(TerminalStrong, r[r.Length - 1]) < 0) r += "。";
            return r;
        }

        /// <summary>
        /// Gives each clause boundary a weight from the terminator of the left clause and derives
        /// its pause as 120 + 140×weight ms, so a comma gives 197 ms, 。 gives 260 ms and a missing
        /// terminator 190 ms.
        /// </summary>
        private static void BuildBoundaries(List<string> clauses, List<Boundary> outp)
        {
            for (int i = 0; i < clauses.Count - 1; i++)
            {
                char t = TerminatorOf(clauses[i]);
                double w;
                switch (t)
                {
                    case '，': w = 0.55; break;
                    case '、': w = 0.40; break;
                    case '；': w = 0.75; break;
                    case '：': w = 0.60; break;
                    case '。': w = 1.00; break;
                    case '！': w = 0.90; break;
                    case '？': w = 0.90; break;
                    default: w = 0.50; break;
                }
                outp.Add(new Boundary
                {
                    ClauseIndex = i, Punct = t, Weight = w,
                    PauseMs = 120 + 140 * w,
                    Kind = (t == '。' || t == '？' || t == '！') ? "句" : "逗/分",
                });
            }
        }

        // ------------------------------------------------------------------
        //  合规（只管"这回合说的字"）
        // ------------------------------------------------------------------

        public static bool TryFindBanned(string text, out string word, out string kind)
        {
            // Returns on the first hit, checking every VagueWords entry before any DodgeWords
            // entry, so text with both reports the vague word; a null text never matches.
            string t = text ?? "";
            foreach (string w in VagueWords)
                if (t.Contains(w, StringComparison.Ordinal)) { word = w; kind = "模棱两可"; return true; }
            foreach (string w in DodgeWords)
                if (t.Contains(w, StringComparison.Ordinal)) { word = w; kind = "推诿"; return true; }
            word = ""; kind = ""; return false;
        }

        // ------------------------------------------------------------------
        //  工具
        // ------------------------------------------------------------------

        public static int CountChars(string s)
        {
            // Counts characters for which char.IsLetterOrDigit holds, which includes CJK
            // ideographs and Latin letters but excludes punctuation and spaces.
            if (string.IsNullOrEmpty(s)) return 0;
            int n = 0;
            foreach (char ch in s) if (char.IsLetterOrDigit(ch)) n++;
            return n;
        }

        /// <summary>
        /// Deterministic hash of a string that does not change between processes: each UTF-16 unit
        /// is XORed into a 32-bit value which is then multiplied, and the sign bit is cleared so
        /// the result is never negative.
        /// </summary>
        public static int StableSeed(string text)
        {
            unchecked
            {
                uint h = 2166136261;
                string t = text ?? "";
                for (int i = 0; i < t.Length; i++) { h ^= t[i]; h *= 16777619; }
                return (int)(h & 0x7fffffff);
            }
        }

        /// <summary>
        /// Clause length in counted characters without its trailing terminator; "好吧，" gives 2.
        /// </summary>
        private static int BodyLen(string clause) { return CountChars(BodyText(clause)); }
        /// <summary>
        /// Removes at most one trailing terminator after trimming, so "好，，" keeps one comma in its
        /// body.
        /// </summary>
        private static string BodyText(string clause)
        {
            string s = (clause ?? "").Trim();
            if (s.Length == 0) return "";
            int last = s.Length - 1;
            return Array.IndexOf(Terminators, s[last]) >= 0 ? s.Substring(0, last) : s;
        }
        /// <summary>
        /// Returns '\0' for an empty clause or one not ending in a terminator; IsSoftTerminator
        /// treats that as soft.
        /// </summary>
        private static char TerminatorOf(string clause)
        {
            string s = (clause ?? "").Trim();
            return s.Length > 0 && Array.IndexOf(Terminators, s[s.Length - 1]) >= 0 ? s[s.Length - 1] : '\0';
        }
        private static bool IsSoftTerminator(char c) { return c == '，' || c == '、' || c == '；' || c == '：' || c == '\0'; }
        private static bool IsFillerClause(string clause)
        {
            string b = BodyText(clause);
            // Exact match only: "嗯，" is a filler clause but "嗯嗯，" is not.
            return b.Length > 0 && ExistingFillers.Contains(b);
        }
        private static bool StartsNewTopic(string clause)
        {
            string b = BodyText(clause);
            return StartsWithAny(b, ContrastWords) || StartsWithAny(b, UrgencyWords);
        }
        private static bool StartsWithFiller(string s) { return StartsWithAny(s, ExistingFillers); }
        private static bool StartsWithAny(string s, string[] words) { foreach (string w in words) if (s.StartsWith(w, StringComparison.Ordinal)) return true; return false; }
        /// <summary>
        /// Covers only the basic CJK Unified Ideographs block; extension-block characters and CJK
        /// punctuation do not count.
        /// </summary>
        private static bool IsCjk(char c) { return c >= '\u4E00' && c <= '\u9FFF'; }

        // ==================================================================
        //  波形侧
        // ==================================================================

        public sealed class PolishResult
        {
            /// <summary>
            /// Set only after the rewritten file has been written back; every skip, failure or
            /// disabled path leaves it false.
            /// </summary>
            public bool Applied { get; set; }
            public string Detail { get; set; } = "";
            public double BeforeSec { get; set; }
            public double AfterSec { get; set; }
            public int PausesCompressed { get; set; }
            public double RemovedMs { get; set; }
            /// <summary>
            /// Milliseconds of frames with near-zero RMS before processing, compared with
            /// AfterZeroMs to show how much digital silence remains.
            /// </summary>
            public int BeforeZeroMs { get; set; }
            public int AfterZeroMs { get; set; }
            /// <summary>留给句间停顿的预算（毫秒）；-1=没给文本字数，只按目标区间调整。</summary>
            public double BudgetMs { get; set; }
            /// <summary>真正落在"句间"里的静音总量（毫秒）。</summary>
            public double InnerMs { get; set; }
            /// <summary>发声段的墙钟时长（秒）= 总长 - 句头静音 - 句尾静音 - 句间静音。</summary>
            public double VoicedSec { get; set; }
        }

        /// <summary>
        /// 静音后处理：把句间停顿按预算重排、补仓底，再把句头/句尾静音切到词前/字后并淡入淡出。
        /// 写回时重建 WAV 头。
        /// </summary>
        /// <param name="path">单句 WAV 的绝对路径。</param>
        /// <param name="opt">调参；为 null 用 Default。</param>
        /// <param name="seed">固定抖动用的种子，方便复现。</param>
        /// <param name="spokenChars">这句话的有效字数（不含标点）。>0 就按"发声段的时长"反推静音预算。</param>
        public static PolishResult Polish(string path, Options opt = null, int seed = 0, int spokenChars = 0)
        {
            opt = opt ?? Default;
            var r = new PolishResult();
            // Both the global switch and the per-call option must be on.
            if (!PolishEnabled || !opt.PolishAudio) { r.Detail = "后处理已关闭"; return r; }
            try
            {
                Wav16 w = ReadWav16(path);
                if (!w.Ok) { r.Detail = "跳过（" + w.Error + "）"; return r; }

                r.BeforeSec = Math.Round(w.Samples.Length / (double)w.SampleRate, 3);
                Frames before = AnalyzeFrames(w.Samples, w.SampleRate);
                r.BeforeZeroMs = before.ZeroMs;

                // Seeding from the caller's seed makes both the jitter and the no-budget random
                // durations repeatable for the same file and seed.
                var rnd = new Random(seed * 7919 + 20261020);
                short[] x = w.Samples;
                int sr = w.SampleRate;
                // Samples per 10 ms frame, used to turn the frame indices from AnalyzeFrames into
                // sample offsets; at 24000 Hz it is 240.
                int msPerFrame1 = Math.Max(1, sr / 100);
                double reduceTotal = 0;

                // 1) 找静音段：句头、句尾、句间（≥60ms 才算真停顿）。
                Frames fr = AnalyzeFrames(x, sr);
                // Uses a fixed -45 dBFS threshold, unlike Measure, which derives its threshold
                // from the voiced level.
                var runs = FindQuietRuns(fr, -45);
                var inner = new List<(int S, int LenF)>(); // 真·句间停顿
                double headMs = 0, tailMs = 0, innerMs = 0;

                foreach (var run in runs)
                {
                    // A run starting at frame 0 is head silence and one reaching the last or
                    // second-to-last frame is tail silence; neither is resized here, they are left
                    // to TrimWithFade.
                    if (run.S == 0) { headMs = run.LenF * 10.0; continue; }
                    if (run.S + run.LenF >= fr.Db.Length - 1) { tailMs = run.LenF * 10.0; continue; }
                    // Gaps under 60 ms are treated as part of speech and are neither resized nor
                    // subtracted from voiced time.
                    if (run.LenF * 10.0 < 60) continue;
                    inner.Add((run.S, run.LenF));
                    innerMs += run.LenF * 10.0;
                }

                double totalSec = x.Length / (double)sr;
                // Floored at 0.1 s so that rate calculations never divide by zero or go negative.
                double voicedSec = Math.Max(0.1, totalSec - (headMs + tailMs + innerMs) / 1000.0);
                double keepHeadMs = Math.Min(headMs, opt.KeepHeadSec * 1000);
                double keepTailMs = Math.Min(tailMs, opt.KeepTailSec * 1000);

                // 2) 按目标发声速定句间停顿的预算：目标总时长 - 发声段 - 首尾余量。
                double budget = -1;
                if (spokenChars > 0 && opt.TargetCpm > 0)
                    budget = spokenChars / opt.TargetCpm * 60 * 1000 - voicedSec * 1000 - keepHeadMs - keepTailMs;

                r.BudgetMs = Math.Round(budget, 0);
                r.InnerMs = Math.Round(innerMs, 0);
                r.VoicedSec = Math.Round(voicedSec, 2);

                if (inner.Count > 0)
                {
                    var wants = new double[inner.Count];
                    if (budget >= 0)
                    {
                        // 预算最多比原有停顿多 15%；分不开时只保留最长的几处，其余压到 4ms。
                        budget = Math.Min(budget, innerMs * 1.15);
                        int keepCount = inner.Count;
                        while (keepCount > 2 && budget < keepCount * 90.0) keepCount--;
                        // The longest original gaps are kept; the rest are shrunk to 4 ms below.
                        var order = Enumerable.Range(0, inner.Count).OrderByDescending(k => inner[k].LenF).ToArray();
                        HashSet<int> keepSet = new HashSet<int>();

                        for (int k = 0; k < keepCount; k++) keepSet.Add(order[k]);
                        // Kept gaps are listed in time order, so the alternating weights below
                        // alternate along the sentence rather than by gap length.
                        var keep = Enumerable.Range(0, inner.Count).Where(keepSet.Contains).ToList();

                        // 长短交替加固定种子的抖动，按权重分预算，免得停顿一样长显得机械。
                        var factor = new double[inner.Count];
                        double wsum = 0;
                        // A budget below 75% of the current inner silence uses a wider 0.40
                        // spread, giving weights near 0.6 and 1.4; otherwise 0.85 and 1.15.
                        double spread = budget < innerMs * 0.75 ? 0.40 : 0.15;
                        // Per-gap ceiling is 1.5 times the even share, clamped to 320–520 ms; 1282
                        // ms over five kept gaps gives about 385 ms.
                        double ceilMs = Math.Max(320, Math.Min(520, budget / Math.Max(1, keep.Count) * 1.50)); // 单停顿上限
                        for (int k = 0; k < keep.Count; k++)
                        {
                            int i = keep[k];
                            double baseWeight = (k % 2 == 0) ? 1 - spread : 1 + spread;
                            // Adds jitter of up to ±0.2×spread, about ±0.08 with the wide spread.
                            factor[i] = baseWeight + (rnd.NextDouble() - 0.5) * spread * 0.40;
                            wsum += factor[i];                                              // 归一化用
                        }
                        for (int i = 0; i < inner.Count; i++)
                        {
                            if (!keepSet.Contains(i)) { wants[i] = 4; continue; }
                            // Each kept gap gets its weighted share of the budget, clamped to
                            // between 90 ms and the ceiling, so the total can drift from the
                            // budget after clamping.
                            wants[i] = Math.Max(90, Math.Min(ceilMs, budget * factor[i] / wsum));
                        }
                    }
                    else
                    {
                        for (int k = 0; k < inner.Count; k++)
                        {
                            var (s, lenF) = inner[k];
                            // 短气口 vs 真·停顿：用"整段是否到 -80dB"做粗判。
                            bool breath = fr.MinDb(s, lenF) < -80;
                            wants[k] = breath
                                ? rnd.NextDouble() * (opt.BreathTargetMaxMs - opt.BreathTargetMinMs) + opt.BreathTargetMinMs
                                : rnd.NextDouble() * (opt.PauseTargetMaxMs - opt.PauseTargetMinMs) + opt.PauseTargetMinMs;
                        }
                    }

                    // Shrinking may remove at most MaxShrinkRatio of the original length and
                    // lengthening may add at most 15%; both are checked before each edit, so the
                    // final edit can push past the cap.
                    double allowedReduceMs = opt.MaxShrinkRatio * (r.BeforeSec * 1000);
                    double allowedInsertMs = 0.15 * (r.BeforeSec * 1000);
                    double insertTotal = 0;

                    // 倒序改写，前面的索引不受影响
                    for (int z = inner.Count - 1; z >= 0; z--)
                    {
                        var (s, lenF) = inner[z];
                        double origMs = lenF * 10.0;
                        double want = wants[z];

                        // Differences under 8 ms are not worth a splice.
                        if (Math.Abs(origMs - want) < 8) continue;

                        if (want < origMs)
                        {
                            // 防过度：去掉的总量到上限就停
                            if (reduceTotal * 1000 >= allowedReduceMs) break;
                        }
                        else if (insertTotal * 1000 >= allowedInsertMs) continue;

                        // The gap length is clamped to the end of the buffer, and a gap shorter
                        // than one frame after clamping is skipped.
                        int s2 = s * msPerFrame1, len = Math.Min(lenF * msPerFrame1, x.Length - s2);
                        if (len < msPerFrame1) continue;

                        // The new gap is at least one frame long, so even the 4 ms target becomes
                        // 10 ms.
                        int k = Math.Max(msPerFrame1, (int)Math.Round(want / 1000.0 * sr));
                        // The quiet audio is stretched or squeezed instead of cut, so the gap
                        // keeps its original texture at the new length.
                        var r2 = ResampleLinear(x, s2, len, k);
                        var nx = new short[x.Length - len + k];
                        Array.Copy(x, 0, nx, 0, s2);
                        Array.Copy(r2, 0, nx, s2, k);
                        Array.Copy(x, s2 + len, nx, s2 + k, x.Length - s2 - len);
                        x = nx;
                        double d = (len - k) / (double)sr;
                        // A positive difference counts as removed time and a negative one as
                        // inserted time, in seconds.
                        if (d >= 0) reduceTotal += d; else insertTotal += -d;
                        r.PausesCompressed++;
                    }
                }

                r.RemovedMs = Math.Round(reduceTotal * 1000, 0);

                // 3) 仓底（数字静音切完后，静音段本来非常干净，这个是改"风格"的放心放）
                x = AddRoomTone(x, sr, opt.RoomToneDb, opt.RoomToneGateDb, seed);

                // 4) 去首/尾静音 + 统一淡入淡出，免得每句话之间出现"清零刀"的啃感。
                x = TrimWithFade(x, sr, opt.KeepHeadSec, opt.KeepTailSec, opt.FadeMs);

                Frames after = AnalyzeFrames(x, sr);
                r.AfterZeroMs = after.ZeroMs;
                r.AfterSec = Math.Round(x.Length / (double)sr, 3);

                // The original fmt chunk bytes are written back unchanged, so the header keeps the
                // source sample rate and format.
                if (!WriteWav16(path, x, sr, w.FmtChunk))
                { r.Detail = "写回失败，保持原文件"; return r; }

                r.Applied = true;
                r.Detail = string.Format(CultureInfo.InvariantCulture,
                    "压缩 {0} 处 / 去掉 {1:0}ms · 纯静音 {2}→{3}ms · 时长 {4:0.00}→{5:0.00}s",
                    r.PausesCompressed, r.RemovedMs, r.BeforeZeroMs, r.AfterZeroMs, r.BeforeSec, r.AfterSec);
                return r;
            }
            catch (Exception ex)
            {
                r.Detail = "跳过（" + ex.GetType().Name + ": " + ex.Message + "）";
                return r;
            }
        }

        // ------------------------------------------------------------------
        //  时长归一（形状之外的第二握柄）
        //
        //  句间静音能做的有限；要把整句的实际语速拉到目标，
        //  得靠 ffmpeg atempo 整体变速。
        // ------------------------------------------------------------------

        public sealed class SpeedResult { public bool Applied { get; set; } public string Detail { get; set; } = "";
            /// <summary>
            /// Voiced-segment character rates before and after; AfterCpm equals BeforeCpm whenever
            /// no retiming happened.
            /// </summary>
            public double BeforeCpm { get; set; } public double AfterCpm { get; set; } public double Factor { get; set; } }

        /// <summary>
        /// 按"发声段"量语速（字/分）。
        /// 这是变速刀柄的分母；多处自己各写一份就会漂，所以集中在这里。
        /// </summary>
        public static double VoicedCpm(string path, int spokenChars)
        {
            // Zero or negative character counts return 0 without reading the file.
            if (spokenChars <= 0) return 0;
            try
            {
                Wav16 w = ReadWav16(path);
                if (!w.Ok) return 0;
                Frames fr = AnalyzeFrames(w.Samples, w.SampleRate);
                var runs = FindQuietRuns(fr, -45);
                double headMs = 0, tailMs = 0, innerMs = 0;
                for (int k = 0; k < runs.Count; k++)
                {
                    var (s, lenF) = runs[k];
                    // Head, tail and inner gaps are classified exactly as in Polish so that both
                    // agree on what counts as voiced time.
                    if (s == 0) { headMs = lenF * 10; continue; }
                    if (s + lenF >= fr.Db.Length - 1) { tailMs = lenF * 10; continue; }
                    if (lenF * 10 >= 60) innerMs += lenF * 10;
                }
                double total = w.Samples.Length / (double)w.SampleRate;
                double voiced = Math.Max(0.1, total - (headMs + tailMs + innerMs) / 1000.0);
                return spokenChars / voiced * 60.0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// 把这句拉到目标语速（按"发声段时长"量，不按总时长量）。
        /// 原因：发声段里有一长段静音会把总长撑大，但受众听到的只有有声的部分——
        /// 把总长压到目标会把词一起压扁。
        /// </summary>
        public static SpeedResult NormalizeSpeed(string path, int spokenChars, double targetCpm, double tolPct = 0.05,
                                                 Action<string> log = null)
        {
            var r = new SpeedResult();
            if (spokenChars <= 0 || targetCpm <= 0) { r.Detail = "跳过（没有字数或目标）"; return r; }
            string tmp = path + ".spd.tmp.wav";
            try
            {
                // 量一次发声段语速。
                Wav16 w0 = ReadWav16(path);
                if (!w0.Ok) { r.Detail = "跳过（" + w0.Error + "）"; return r; }
                int sr = w0.SampleRate;
                // Reads the channel count from bytes 2–3 of the fmt chunk (little-endian) so
                // ffmpeg keeps the same layout; ReadWav16 has already limited this to mono.
                int ch = w0.FmtChunk.Length >= 4 ? (w0.FmtChunk[2] | (w0.FmtChunk[3] << 8)) : 1;

                double before = VoicedCpm(path, spokenChars);
                r.BeforeCpm = Math.Round(before, 1);
                r.AfterCpm = r.BeforeCpm;
                // A rate of 1 or less means no usable voiced segment, so there is nothing to
                // scale.
                if (before <= 1) { r.Detail = "跳过（测不到发声段）"; return r; }
                double factor = targetCpm / before;              // >1 = 提速，<1 = 拉长
                // Within tolerance nothing is run; with the default 0.05, a factor from 0.95 to
                // 1.05 is left alone.
                if (Math.Abs(factor - 1) <= tolPct) { r.Detail = "已在目标区间（" + r.BeforeCpm.ToString("0.0") + "）"; return r; }

                string ff = FfmpegPath();
                if (ff.Length == 0) { r.Detail = "跳过（随包没有 ffmpeg）"; return r; }
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }

                // ffmpeg atempo 只给 0.5~2.0，链上乘起来拿到目标。写临时再覆盖。
                var parts = new List<string>();
                double f = factor;
                // Splits factors outside 0.5–2.0 into chained stages whose product equals the
                // factor: 0.3 becomes atempo=0.5 then atempo=0.6, and 4.5 becomes 2.0, 2.0, then
                // 1.125.
                while (f < 0.5 - 1e-9) { parts.Add("atempo=0.5000"); f /= 0.5; }
                while (f > 2.0 + 1e-9) { parts.Add("atempo=2.0000"); f /= 2.0; }
                parts.Add("atempo=" + f.ToString("0.0000", CultureInfo.InvariantCulture));
                string filter = string.Join(",", parts);

                var psi = new ProcessStartInfo
                {
                    FileName = ff, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardError = true, RedirectStandardOutput = true,
                };
                // Arguments are added one at a time through ArgumentList, so paths with spaces
                // need no manual quoting.
                psi.ArgumentList.Add("-hide_banner"); psi.ArgumentList.Add("-loglevel"); psi.ArgumentList.Add("error");
                psi.ArgumentList.Add("-y");
                psi.ArgumentList.Add("-i"); psi.ArgumentList.Add(path);
                psi.ArgumentList.Add("-filter:a"); psi.ArgumentList.Add(filter);
                // Forces the output to the source rate and 16-bit PCM so ReadWav16 can read the
                // result again.
                psi.ArgumentList.Add("-ar"); psi.ArgumentList.Add(sr.ToString(CultureInfo.InvariantCulture));
                psi.ArgumentList.Add("-ac"); psi.ArgumentList.Add(Math.Max(1, ch).ToString(CultureInfo.InvariantCulture));
                psi.ArgumentList.Add("-c:a"); psi.ArgumentList.Add("pcm_s16le");
                psi.ArgumentList.Add(tmp);

                string errText = "";
                using (var p = Process.Start(psi))
                {
                    if (p == null) { r.Detail = "跳过（起不了 ffmpeg）"; return r; }
                    // After 30 s the process tree is killed and the partial temp file is removed.
                    if (!p.WaitForExit(30000)) { try { p.Kill(true); } catch { } r.Detail = "跳过（ffmpeg 超时）"; try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } return r; }
                    try { errText = p.StandardError.ReadToEnd() ?? ""; } catch { }
                    if (p.ExitCode != 0) { r.Detail = "跳过（ffmpeg " + p.ExitCode + "：" + (errText.Length > 120 ? errText.Substring(0, 120) : errText) + "）"; try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } return r; }
                }

                // An output smaller than 1 KB is treated as a failed run.
                if (!File.Exists(tmp) || new FileInfo(tmp).Length < 1024) { r.Detail = "跳过（ffmpeg 没出文件）"; try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } return r; }
                File.Copy(tmp, path, true);
                try { File.Delete(tmp); } catch { }

                // Re-measures the replaced file so the reported rate reflects what ffmpeg actually
                // produced.
                r.AfterCpm = Math.Round(VoicedCpm(path, spokenChars), 1);
                r.Factor = Math.Round(before / targetCpm, 3);
                r.Applied = true;
                r.Detail = string.Format(CultureInfo.InvariantCulture,
                    "发声段 {0:0.0} -> {1:0.0} 字/分（目标 {2:0}，{3} ×{4:0.000}）",
                    r.BeforeCpm, r.AfterCpm, targetCpm, factor < 1 ? "拉长" : "提速", factor);
                try { if (log != null) log("[变速] " + r.Detail); } catch { }
                return r;
            }
            catch (Exception ex)
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                r.Detail = "跳过（" + ex.GetType().Name + ": " + ex.Message + "）";
                return r;
            }
        }

        /// <summary>
        /// Maps dstLen output samples linearly onto len input samples starting at start,
        /// interpolating between neighbours; i1 is clamped so no read goes past the source segment.
        /// </summary>
        private static short[] ResampleLinear(short[] x, int start, int len, int dstLen)
        {
            var o = new short[dstLen];
            double step = len / (double)dstLen;
            for (int i = 0; i < dstLen; i++)
            {
                double src = start + i * step;
                int i0 = (int)src;
                int i1 = Math.Min(start + len - 1, i0 + 1);
                double f = src - i0;
                o[i] = (short)Math.Round(x[i0] * (1 - f) + x[i1] * f);
            }
            return o;
        }

        private static short[] AddRoomTone(short[] x, int sr, double db, double gateDb, int seed)
        {
            // Converts dB to a 16-bit amplitude: -45 dB gives about 184 and the -64 dB gate about
            // 21, so only samples quieter than roughly ±21 receive noise.
            double amp = Math.Pow(10, db / 20) * 32768;
            double gate = Math.Pow(10, gateDb / 20) * 32768;
            var rnd = new Random(seed * 104729 + 7);
            var o = new short[x.Length];
            const double A = 0.3;   // 一阶平滑，让白噪声柔一点
            double y = 0;
            // The gate opens and closes over about 5 ms (sr/200 samples) instead of switching per
            // sample.
            int win = Math.Max(1, sr / 200);            // 门平滑窗，避免数字硬转
            double sl = 0;
            double phase = rnd.NextDouble() * Math.PI * 2;
            double step = Math.PI * 2 * 0.7 / sr;      // 0.7Hz 极慢呼吸感：让"仓底"有点自然感而不只是嘶声
            for (int i = 0; i < x.Length; i++)
            {
                double n = rnd.NextDouble() * 2 - 1;
                // One-pole smoothing of uniform noise with coefficient 0.3, which takes the edge
                // off the high frequencies.
                y = y * (1 - A) + n * A;
                double rt = y * amp * (1 + 0.15 * Math.Sin(phase));
                phase += step;
                double open = Math.Abs(x[i]) < gate ? 1 : 0;
                // sl follows the gate state gradually, so noise fades in and out around voiced
                // samples instead of cutting on and off.
                sl += (open - sl) / win;
                double v = x[i] + rt * sl;              // 只往静音段里加，绝不在原声上加噪
                // Clamped to the 16-bit range before the cast.
                o[i] = (short)Math.Max(-32768, Math.Min(32767, Math.Round(v)));
            }
            return o;
        }

        /// <summary>
        /// Finds the first and last samples with magnitude of at least 300, keeps head and tail
        /// seconds around them, and fades both ends linearly; audio that never reaches 300 is
        /// returned unchanged.
        /// </summary>
        private static short[] TrimWithFade(short[] x, int sr, double head, double tail, double fadeMs)
        {
            int thr = 300;                               // 大于这个才算"有声"
            int s = 0;
            while (s < x.Length && Math.Abs(x[s]) < thr) s++;
            int e = x.Length - 1;
            while (e >= 0 && Math.Abs(x[e]) < thr) e--;
            if (s > e) return x;

            int start = Math.Max(0, s - (int)(head * sr));
            // With 0.07 s at 24000 Hz the kept tail is 1680 samples past the last loud sample,
            // limited to the end of the buffer.
            int endIdx = Math.Min(x.Length, e + (int)(tail * sr));
            int len = endIdx - start;
            if (len <= 0) return x;

            var o = new short[len];
            Array.Copy(x, start, o, 0, len);

            // Fade length is FadeMs in samples but at most a quarter of the clip; 8 ms at 24000 Hz
            // is 192 samples, and FadeMs of 0 skips fading.
            int fade = Math.Min((int)(fadeMs / 1000.0 * sr), Math.Max(1, len / 4));
            for (int i = 0; i < fade; i++)
            {
                double k = i / (double)fade;
                o[i] = (short)Math.Round(o[i] * k);
                o[len - 1 - i] = (short)Math.Round(o[len - 1 - i] * k);
            }
            return o;
        }

        // ------------------------------------------------------------------
        //  韵律测量 / 检查（波形侧"校一下"）
        // ------------------------------------------------------------------

        public sealed class ProsodyMetrics
        {
            public bool Ok { get; set; }
            public string Error { get; set; } = "";

            public double Seconds { get; set; }
            public double PeakDb { get; set; }
            public double VoicedDb { get; set; }
            /// <summary>
            /// Counts only gaps of at least 120 ms that are more than 120 ms away from either end.
            /// </summary>
            public int PauseCount { get; set; }          // 句间停顿（≥120ms）次数
            public double PauseMeanMs { get; set; }
            public double PauseStdMs { get; set; }
            public double PauseMinMs { get; set; }
            public double PauseMaxMs { get; set; }
            public double PausePerMin { get; set; }
            /// <summary>
            /// Milliseconds between the first frame above -38 dB and the first frame near the
            /// voiced level.
            /// </summary>
            public double HeadDecayMs { get; set; }      // 句首升到正常电平的时长
            public double TailDecayMs { get; set; }      // 句尾跌回的时长
            public int DigitalZeroMs { get; set; }       // 纯数字 0 总时长
            public int QuietRunOverMaxMs { get; set; }   // 最长单段静音

            /// <summary>句间停顿的变异系数（越小越像机械停顿）。</summary>
            public double PauseCv { get { return PauseMeanMs > 0 ? PauseStdMs / PauseMeanMs : 0; } }

            public string Summary()
            {
                if (!Ok) return "韵律测量失败：" + Error;
                return string.Format(CultureInfo.InvariantCulture,
                    "句间气口 {0} 个（均 {1:0}ms / 标准差 {2:0}ms / {3:0}-{4:0}ms / 每分钟 {5:0.0}）· 首尾衰减 头{6:0}ms 尾{7:0}ms · 纯静音 {8}ms",
                    PauseCount, PauseMeanMs, PauseStdMs, PauseMinMs, PauseMaxMs, PausePerMin,
                    HeadDecayMs, TailDecayMs, DigitalZeroMs);
            }

            public string Detail()
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "pauses={0};pause_mean={1:0.0};pause_std={2:0.0};pause_min={3:0.0};pause_max={4:0.0};pause_per_min={5:0.0};head_decay={6:0};tail_decay={7:0};zero_ms={8};sec={9:0.00};voiced={10:0.0}",
                    PauseCount, PauseMeanMs, PauseStdMs, PauseMinMs, PauseMaxMs, PausePerMin, HeadDecayMs, TailDecayMs, DigitalZeroMs, Seconds, VoicedDb);
            }
        }

        /// <summary>支持的格式：PCM16 单声道 WAV（RIFF/WAVE）。</summary>
        public static ProsodyMetrics Measure(string path)
        {
            var m = new ProsodyMetrics();
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { m.Error = "文件不在"; return m; }
                Wav16 w = ReadWav16(path);
                if (!w.Ok) { m.Error = w.Error; return m; }
                m.Seconds = w.Samples.Length / (double)w.SampleRate;
                if (m.Seconds < 0.2) { m.Error = "音频太短"; return m; }

                Frames f = AnalyzeFrames(w.Samples, w.SampleRate);
                m.PeakDb = f.PeakDb;
                m.VoicedDb = f.VoicedDb;
                m.DigitalZeroMs = f.ZeroMs;

                // The pause threshold follows the voiced level but never drops below -45 dB:
                // voiced -20 dB gives -42, voiced -30 dB gives -45.
                double thr = Math.Max(-45, f.VoicedDb - 22);          // 比发声段电平低这么多算"停顿"
                var runs = FindQuietRuns(f, thr);
                var pauses = new List<double>();
                int edge = 12;                                        // 前后各 120ms 不算句间停顿
                foreach (var run in runs)
                {
                    // Runs touching the first or last 12 frames are head or tail silence, not
                    // pauses between phrases.
                    if (run.S <= edge || run.S + run.LenF >= f.Db.Length - edge) continue;
                    if (run.LenF * 10 < 120) continue;
                    pauses.Add(run.LenF * 10.0);
                }
                m.PauseCount = pauses.Count;
                if (pauses.Count > 0)
                {
                    m.PauseMeanMs = Math.Round(pauses.Average(), 0);
                    m.PauseMinMs = pauses.Min();
                    m.PauseMaxMs = pauses.Max();
                    // A single pause has no spread, so its standard deviation is reported as 0.
                    m.PauseStdMs = pauses.Count > 1 ? Math.Round(Std(pauses), 0) : 0;
                }
                m.PausePerMin = m.Seconds > 0 ? Math.Round(pauses.Count * 60.0 / m.Seconds, 1) : 0;
                // Despite its name, this holds the longest qualifying pause, not a count.
                m.QuietRunOverMaxMs = pauses.Count == 0 ? 0 : (int)pauses.Max();

                // Onset means reaching within 6 dB of the voiced median; with voiced at -20 dB the
                // onset threshold is -26, and if the -38 dB frame is 5 and the onset frame is 9
                // the head decay is 40 ms.
                double headThr = Math.Round(f.VoicedDb - 6);
                int headOnset = FirstAtLeast(f.Db, (int)headThr);   // 第一次升到接近发声段电平
                int tailOnset = LastAtLeast(f.Db, (int)headThr);
                int headRef = FirstAtLeast(f.Db, -38);
                int tailRef = LastAtLeast(f.Db, -38);
                if (headOnset >= 0 && headRef >= 0) m.HeadDecayMs = Math.Max(0, (headOnset - headRef) * 10);
                if (tailOnset >= 0 && tailRef >= 0) m.TailDecayMs = Math.Max(0, (tailRef - tailOnset) * 10);

                m.Ok = true;
                return m;
            }
            catch (Exception ex) { m.Error = ex.GetType().Name + ": " + ex.Message; return m; }
        }

        // ---------------- 内部：帧能量 / 静音段 ----------------

        private sealed class Frames
        {
            /// <summary>
            /// One entry per whole 10 ms frame; samples left over after the last whole frame are
            /// ignored.
            /// </summary>
            public double[] Db = Array.Empty<double>(); // 每 10ms 一个能量点（dBFS）
            public double PeakDb = -120;
            /// <summary>
            /// Stays at -30 when no frame is louder than -35 dB.
            /// </summary>
            public double VoicedDb = -30;               // 发声段电平的中位数
            public int ZeroMs;

            /// <summary>
            /// Quietest frame level in the range, never above 0 because it starts from 0; an empty
            /// range returns 0.
            /// </summary>
            public double MinDb(int start, int len)
            {
                double m = 0;
                for (int i = start; i < Math.Min(Db.Length, start + len); i++)
                    m = Math.Min(m, Db[i]);
                return m;
            }
        }

        /// <summary>
        /// Computes RMS per 10 ms frame as dBFS, the loudest frame, the digital-zero time and the
        /// median level of frames above -35 dB.
        /// </summary>
        private static Frames AnalyzeFrames(short[] x, int sr)
        {
            int msPerFrame = Math.Max(1, sr / 100);   // 10ms
            int n = x.Length / msPerFrame;
            // The array has at least one entry so callers can index it even for audio shorter than
            // a frame.
            var f = new Frames { Db = new double[Math.Max(1, n)] };
            double peak = 0;
            var voicedLevels = new List<double>();
            for (int i = 0; i < n; i++)
            {
                double s2 = 0;
                int o = i * msPerFrame;
                for (int j = 0; j < msPerFrame; j++)
                {
                    double s = x[o + j] / 32768.0;
                    s2 += s * s;
                }
                double rms = Math.Sqrt(s2 / msPerFrame);
                // Silent frames are floored at -120 dB rather than taking the log of zero.
                double db = rms > 1e-9 ? 20 * Math.Log10(rms) : -120;
                f.Db[i] = db;
                if (rms > peak) peak = rms;
                if (rms < 1e-6) f.ZeroMs += 10;
                if (db > -35) voicedLevels.Add(db);
            }
            f.PeakDb = peak > 0 ? 20 * Math.Log10(peak) : -120;
            if (voicedLevels.Count > 0)
            {
                voicedLevels.Sort();
                // For an even count this takes the upper of the two middle values.
                f.VoicedDb = voicedLevels[voicedLevels.Count / 2];
            }
            return f;
        }

        /// <summary>
        /// Returns maximal runs of consecutive frames below thrDb as start frame and length in
        /// frames; a run reaching the last frame ends there.
        /// </summary>
        private static List<(int S, int LenF)> FindQuietRuns(Frames fr, double thrDb)
        {
            var runs = new List<(int, int)>();
            int i = 0;
            while (i < fr.Db.Length)
            {
                if (fr.Db[i] < thrDb)
                {
                    int j = i;
                    while (j < fr.Db.Length && fr.Db[j] < thrDb) j++;
                    runs.Add((i, j - i));
                    i = j;
                }
                else i++;
            }
            return runs;
        }

        /// <summary>
        /// Both scans return -1 when no frame reaches the threshold, and Measure skips the decay
        /// values in that case.
        /// </summary>
        private static int FirstAtLeast(double[] db, int thr)
        {
            for (int i = 0; i < db.Length; i++) if (db[i] >= thr) return i;
            return -1;
        }
        private static int LastAtLeast(double[] db, int thr)
        {
            for (int i = db.Length - 1; i >= 0; i--) if (db[i] >= thr) return i;
            return -1;
        }

        /// <summary>
        /// Population standard deviation, dividing by the count instead of count-1.
        /// </summary>
        private static double Std(List<double> xs)
        {
            if (xs.Count < 2) return 0;
            double mean = xs.Average();
            double v = 0;
            foreach (var x in xs) v += (x - mean) * (x - mean);
            return Math.Sqrt(v / xs.Count);
        }

        // ---------------- 内部：WAV16 读写 ----------------

        private sealed class Wav16
        {
            public bool Ok;
            public string Error = "";
            public int SampleRate;
            public int Channels;
            public int Bits;
            public short[] Samples = Array.Empty<short>();
            public byte[] FmtChunk = Array.Empty<byte>();
        }

        /// <summary>
        /// Reads a RIFF file into 16-bit samples and accepts only PCM 16-bit mono; any other
        /// format, a short file or an exception returns Ok false with Error set instead of
        /// throwing.
        /// </summary>
        private static Wav16 ReadWav16(string path)
        {
            var w = new Wav16();
            try
            {
                byte[] b = File.ReadAllBytes(path);
                if (b.Length < 44) { w.Error = "文件太小"; return w; }
                if (b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') { w.Error = "不是 RIFF/WAV"; return w; }
                int off = 12;
                byte[] fmt = null; int dataOff = -1; int dataLen = 0;
                // Walks chunks from offset 12 and stops at the first data chunk; a chunk length
                // that is negative or runs past the end is clamped to the remaining bytes.
                while (off + 8 <= b.Length)
                {
                    string tag = Encoding.ASCII.GetString(b, off, 4);
                    int len = BitConverter.ToInt32(b, off + 4);
                    if (len < 0 || off + 8 + len > b.Length) len = b.Length - off - 8;
                    if (tag == "fmt ") fmt = Copy(b, off + 8, len);
                    else if (tag == "data") { dataOff = off + 8; dataLen = len; break; }
                    // Chunks are padded to even sizes, so an odd length skips one extra byte.
                    off += 8 + len + (len & 1);
                }
                if (fmt == null || dataOff < 0 || dataLen <= 0) { w.Error = "缺 fmt/data 段"; return w; }
                if (fmt.Length < 16) { w.Error = "fmt 段太短"; return w; }
                int fmtCode = BitConverter.ToInt16(fmt, 0);
                w.Channels = BitConverter.ToInt16(fmt, 2);
                w.SampleRate = BitConverter.ToInt32(fmt, 4);
                w.Bits = BitConverter.ToInt16(fmt, 14);
                if (fmtCode != 1 || w.Bits != 16) { w.Error = "只处理 PCM16（format=" + fmtCode + " bits=" + w.Bits + "）"; return w; }
                if (w.Channels != 1) { w.Error = "只处理单声道（ch=" + w.Channels + "）"; return w; }

                // An odd trailing data byte is ignored.
                int n = dataLen / 2;
                var s = new short[n];
                Buffer.BlockCopy(b, dataOff, s, 0, n * 2);
                w.Samples = s;
                w.FmtChunk = fmt;
                w.Ok = true;
                return w;
            }
            catch (Exception ex) { w.Error = ex.GetType().Name + ": " + ex.Message; return w; }
        }

        /// <summary>
        /// Writes a fresh header with only fmt and data chunks, so other chunks in the source are
        /// dropped; the file is written to a sibling temp file and moved over path, which leaves
        /// the original in place if writing fails.
        /// </summary>
        private static bool WriteWav16(string path, short[] samples, int sr, byte[] fmt)
        {
            try
            {
                string tmp = path + ".prosody";
                int dataLen = samples.Length * 2;
                int fmtLen = fmt.Length;
                int fmtPad = fmtLen & 1;
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.Read))
                using (var bw = new BinaryWriter(fs))
                {
                    bw.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
                    // The RIFF size counts "WAVE", both chunk headers, both payloads and their pad
                    // bytes; the file's first 8 bytes are not included.
                    bw.Write((uint)(4 + (8 + fmtLen + fmtPad) + 8 + dataLen + (dataLen & 1)));
                    bw.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E' });
                    bw.Write(new[] { (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
                    bw.Write((uint)fmtLen);
                    bw.Write(fmt);
                    if (fmtPad == 1) bw.Write((byte)0);
                    bw.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
                    bw.Write((uint)dataLen);
                    var bytes = new byte[dataLen];
                    Buffer.BlockCopy(samples, 0, bytes, 0, dataLen);
                    bw.Write(bytes);
                    if ((dataLen & 1) == 1) bw.Write((byte)0);
                }
                File.Move(tmp, path, true);
                return true;
            }
            catch (Exception ex)
            {
                Log("[韵律后处理] 写回失败：" + ex.Message);
                try { if (File.Exists(path + ".prosody")) File.Delete(path + ".prosody"); } catch { }
                return false;
            }
        }

        private static byte[] Copy(byte[] b, int off, int len) { var o = new byte[len]; Buffer.BlockCopy(b, off, o, 0, len); return o; }
        // ------------------------------------------------------------------
        //  ffmpeg —— 只有"变速"一件事用它。后处理原本零外部依赖，
        //  atempo 只有 ffmpeg 现成实现。
        // ------------------------------------------------------------------

        private static string _ffmpegPath;
        /// <summary>
        /// Lookup runs once per process; an empty result is cached too, so an ffmpeg added later is
        /// found only after a restart.
        /// </summary>
        private static bool _ffmpegTried;

        /// <summary>随包的 ffmpeg.exe；从程序目录往上找，取第一个存在的。</summary>
        public static string FfmpegPath()
        {
            if (_ffmpegTried) return _ffmpegPath ?? "";
            _ffmpegTried = true;
            var cand = new List<string>();
            try { cand.Add(Path.Combine(AppContext.BaseDirectory, "player", "ffmpeg", "ffmpeg.exe")); } catch { }
            try
            {
                var d = new DirectoryInfo(AppContext.BaseDirectory);
                // Checks the program directory and up to two parent directories, each under
                // player/ffmpeg.
                for (int i = 0; i < 3 && d != null; i++, d = d.Parent)
                    cand.Add(Path.Combine(d.FullName, "player", "ffmpeg", "ffmpeg.exe"));
            }
            catch { }
            foreach (string c in cand)
            {
                try { if (File.Exists(c)) { _ffmpegPath = c; return c; } } catch { }
            }
            _ffmpegPath = "";
            return "";
        }

        /// <summary>
        /// 一套主持音色（host/cohost）的参考音，同一次编辑里不会中途变主持人：
        /// 已绑定的参考音不会被另一次请求换掉。
        /// </summary>
        public static class VoiceBinding
        {
            /// <summary>
            /// Stored in the data directory as a flat JSON object mapping role to reference-audio
            /// path.
            /// </summary>
            private static string CfgFile { get { return Path.Combine(AppDb.DataDir, "tts_voice_binding.json"); } }
            private static readonly object Locker = new object();

            /// <summary>
            /// Null until the first Load; every access happens under Locker.
            /// </summary>
            private static Dictionary<string, string> _map; // role -> 已绑定的参考音绝对路径

            /// <summary>
            /// 给"目标角色"挑一个参考音。目标是 host/cohost 时，锁定它：
            /// 已有绑定且绑定仍在 → 永远用绑定那份；绑定丢了 → 重绑本次请求。
            /// 其他角色原样返回（它们没有跨次连贯性要求）。
            /// </summary>
            public static string Resolve(string role, string requested)
            {
                string k = TtsEngine.NormalizeRole(role);
                string want = (requested ?? "").Trim();
                if (want.Length == 0) return "";
                if (k != "host" && k != "cohost") return want;   // 其他角色不绑定，原样返回

                lock (Locker)
                {
                    Load();
                    string have;
                    if (_map.TryGetValue(k, out have) && have.Length > 0)
                    {
                        if (File.Exists(have) && SameFile(have, want)) return have;
                        if (File.Exists(have))
                        {
                            SpeechProsody.Log("[音色绑定] 角色 " + k + " 已绑定 " + Path.GetFileName(have) + "，忽略本次请求 " + Path.GetFileName(want));
                            return have;
                        }
                        SpeechProsody.Log("[音色绑定] 已绑定的参考音不在了，重新绑定：" + want);
                    }
                    _map[k] = want;
                    Save();
                    SpeechProsody.Log("[音色绑定] 角色 " + k + " → " + Path.GetFileName(want));
                    return want;
                }
            }

            /// <summary>换一轮编辑时清零。</summary>
            public static void Reset()
            {
                // Clears the map and writes the empty map to disk, so later requests bind afresh.
                lock (Locker) { _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); Save(); }
            }

            /// <summary>诊断用。</summary>
            public static string Describe()
            {
                lock (Locker) { Load(); return string.Join("；", _map.Select(kv => kv.Key + "=" + Path.GetFileName(kv.Value))); }
            }

            private static void Load()
            {
                // Loads once per process; changes made to the file afterwards are not seen until
                // restart.
                if (_map != null) return;
                _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (!File.Exists(CfgFile)) return;
                    using (var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(CfgFile)))
                        foreach (var el in doc.RootElement.EnumerateObject())
                            if (el.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                                _map[el.Name] = el.Value.GetString() ?? "";
                }
                catch { }
            }

            private static void Save()
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(CfgFile) ?? ".");
                    string tmp = CfgFile + ".tmp";
                    // Written to a temp file and moved into place so a reader never sees a
                    // half-written file; failures are ignored and the in-memory map stays
                    // authoritative.
                    File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(_map,
                        new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                    File.Move(tmp, CfgFile, true);
                }
                catch { }
            }

            /// <summary>
            /// Two paths count as the same reference if they match fully or just by file name,
            /// ignoring case.
            /// </summary>
            private static bool SameFile(string a, string b)
            {
                if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
                // 同名但目录不同也算同一套。
                return string.Equals(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
