/*
 * Cleans spoken long-form script text segment by segment and then across segments, and records
 * every change in a Report. Apply trims each line, then runs nine passes on each segment in a
 * fixed order: noise, opening sighs, fake buyer identity, transitions, price, call names,
 * self-answer, rhythm and fragments. After each pass, Step logs the length change. The set of used
 * transition words is shared by all segments, so later segments see choices made earlier. When
 * every segment is done, DedupeFacts removes repeated fact sentences across the list, and the
 * total length is checked against the spec's target range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DallaTec.Data;

/// <summary>
/// 长稿闸门：逐段清洗长稿口播文本（断词、重复字、段首叹气、假采购身份、过渡词、报价、称呼、自答、节律、残片），
/// 再跨段删重复事实，最后核对总字数。
/// </summary>
public static class LongformGate
{
    /// <summary>
    /// Fixed holds readable notes on each edit, Steps holds per-pass length deltas and Warn holds
    /// problems found. Ok depends only on Warn.
    /// </summary>
    public sealed class Report
    {
        public readonly List<string> Fixed = new();
        public readonly List<string> Steps = new();   // 逐步计数 · 让人当面核
        public readonly List<string> Warn  = new();
        /// <summary>
        /// Segments is the input line count. Chars starts as the trimmed input length and is
        /// overwritten with the output length at the end of Apply.
        /// </summary>
        public int Segments, Chars;
        public bool Ok => Warn.Count == 0;

        /// <summary>
        /// Fixed and Warn are cut to 12 entries while Steps is returned whole; fixedCount still
        /// gives the true number of edits.
        /// </summary>
        public object ToObject() => new
        {
            ok       = Ok,
            segments = Segments,
            chars    = Chars,
            fixedCount = Fixed.Count,
            fixedSample = Fixed.Take(12).ToArray(),
            steps    = Steps.ToArray(),
            warn     = Warn.Take(12).ToArray()
        };
    }

    /// <summary>
    /// The comma is not a sentence end, so clauses joined by commas stay in one sentence for
    /// SplitSentences and BodyLen.
    /// </summary>
    static readonly char[] Enders = { '。', '！', '？', '!', '?' };

    /// <summary>就[是|的|有]，是|就|有|要 · 是[是]，就[是] · 第五个那是讲到要七个，回去就[是]，也就[是]。</summary>
    static readonly Regex AsrBreak = new(
        "([就在是的把给跟和对从往到有也都还才又不没要会能可让被比我咱])，([是的有在这那个儿里边就也都还才不没要会能的了着把给])",
        RegexOptions.Compiled);

    /// <summary>
    /// Each entry is two copies of one character, so d[..1] is that character; for example 就就是
    /// becomes 就是.
    /// </summary>
    static readonly string[] AsrDup = { "就就", "这这", "那那", "我我", "咱咱", "是是", "的的", "了了", "在在", "有有", "会会", "要要", "说说" };

    /// <summary>
    /// Entries overlap, so CountOf for 宝贝 also counts every 宝贝们.
    /// </summary>
    static readonly string[] CallNames =
        { "家人们", "宝贝们", "宝宝们", "宝贝", "宝宝", "宝妈们", "宝妈", "宝们", "兄弟们", "姐妹", "亲们", "老铁", "各位家人" };

    static readonly string[] LazyTransitions =
        { "接着往下说", "接着上面的话头", "接着往下讲", "接着上面说" };

    /// <summary>
    /// Only one-character bodies are looked up here, because DropDangling keeps longer bodies
    /// anyway.
    /// </summary>
    static readonly string[] KeepShort =
        { "是", "对", "好", "行", "不", "要", "够", "中", "嗯", "可以", "没错", "当然", "真的", "就是", "值", "香", "甜", "脆", "嫩", "鲜", "省", "稳" };

    /// <param name="lines">每段一行</param>
    public static List<string> Apply(IReadOnlyList<string> lines, out Report report)
    {
        // Null input becomes an empty list and null lines become empty strings, so every later
        // pass works on non-null trimmed text.
        var list = (lines ?? Array.Empty<string>()).Select(x => (x ?? "").Trim()).ToList();
        // The report is built before the spec check, so the out parameter is always assigned.
        report = new Report { Segments = list.Count, Chars = list.Sum(x => x.Length) };
        var lf = FrameworkService.Longform;
        // With no spec or no lines, the trimmed lines come back uncleaned and the report holds
        // only the input counts.
        if (lf == null || list.Count == 0) return list;

        var outList = new List<string>(list.Count);
        // One set for the whole script, so the transition quota counts across segments rather than
        // per segment.
        var usedTrans = new HashSet<string>(StringComparer.Ordinal);

        for (var i = 0; i < list.Count; i++)
        {
            // The label feeds messages and the per-segment price cap. It falls back to 第N段,
            // counting from 1, once the spec has fewer segments.
            var seg = i < lf.Segments.Count ? lf.Segments[i].Name : $"第{i + 1}段";
            var t = list[i];
            // Empty segments are kept so that output indexes line up with input indexes.
            if (t.Length == 0) { outList.Add(t); continue; }
            var before = t.Length;

            // Step returns the new length, which becomes the baseline for the next pass.
            // DropDangling runs last, so it also sees sentences cut short by earlier passes.
            t = CleanNoise(t, lf, report, seg);     before = Step(report, seg, "noise", before, t);
            t = StripOpening(t, lf, report, seg);   before = Step(report, seg, "opening", before, t);
            t = FixIdentity(t, lf, report, seg);    before = Step(report, seg, "identity", before, t);
            t = DedupeTransitions(t, lf, usedTrans, report, seg); before = Step(report, seg, "transition", before, t);
            t = TrimPrice(t, lf, seg, report);      before = Step(report, seg, "price", before, t);
            t = UnifyCallName(t, lf, report, seg);  before = Step(report, seg, "callname", before, t);
            t = AddSelfAnswer(t, lf, report, seg);  before = Step(report, seg, "selfanswer", before, t);
            t = FixRhythm(t, lf, report, seg);      before = Step(report, seg, "rhythm", before, t);
            t = DropDangling(t, report, seg);       before = Step(report, seg, "dangling", before, t);

            outList.Add(t);
        }

        // This runs only after every segment is cleaned, because it compares segments with each
        // other and edits the list in place.
        DedupeFacts(outList, lf, report);

        // Recomputed here so the count includes what DedupeFacts removed.
        report.Chars = outList.Sum(x => x.Length);
        var target = lf.TargetTotalChars;
        if (target > 0)
        {
            // Bounds are cut to int. For example, target 3000 with tolerance 0.1 gives lo 2700 and
            // hi 3300, and a result of 3350 chars gets the over-limit warning.
            var lo = (int)(target * (1 - lf.TotalTolerance));
            var hi = (int)(target * (1 + lf.TotalTolerance));
            if (report.Chars > hi)
                report.Warn.Add($"总字数 {report.Chars}，超过上限 {hi}（目标 {target}）");
            else if (report.Chars < lo)
                report.Warn.Add($"总字数 {report.Chars}，低于下限 {lo}（目标 {target}）");
        }
        return outList;
    }

    /// <summary>
    /// Logs a signed delta only when the length changed, such as seg/price -37 or seg/selfanswer
    /// +10.
    /// </summary>
    static int Step(Report r, string seg, string step, int before, string now)
    {
        var d = now.Length - before;
        if (d != 0) r.Steps.Add($"{seg}/{step} {(d > 0 ? "+" : "")}{d}");
        return now.Length;
    }

    /// <summary>去断词里多余的逗号 / 去重复字。只删不加。</summary>
    static string CleanNoise(string t, FrameworkService.LongformSpec lf, Report r, string seg)
    {
        var s = t;
        foreach (var bad in lf.NoiseBlacklist)
        {
            // Each entry is replaced by itself with its commas removed, so entries made only of
            // commas are skipped too.
            if (bad.Length < 2) continue;
            if (!s.Contains(bad, StringComparison.Ordinal)) continue;
            var good = bad.Replace("，", "").Replace(",", "");
            if (good.Length == 0) continue;
            s = s.Replace(bad, good, StringComparison.Ordinal);
            r.Fixed.Add($"{seg} · 断词 {bad}→{good}");
        }
        // Removes the comma inside a function-word pair, for example 就，是 becomes 就是. 对，就 and 对，这
        // are returned unchanged; the self-answer sentence 对，就是这么个事儿 starts with one of them.
        var t2 = AsrBreak.Replace(s, m =>
        {
            var a = m.Groups[1].Value;
            var b = m.Groups[2].Value;
            if (a == "对" && (b == "就" || b == "这")) return m.Value;
            return a + b;
        });
        // One note covers every merge the regex made in this segment.
        if (t2 != s) { s = t2; r.Fixed.Add($"{seg} · 断词（去掉多余逗号）"); }

        foreach (var d in AsrDup)
        {
            if (!s.Contains(d, StringComparison.Ordinal)) continue;
            s = s.Replace(d, d[..1], StringComparison.Ordinal);
            r.Fixed.Add($"{seg} · 重复字 {d}");
        }

        return s;
    }

    /// <summary>段首叹气词去掉（可反复出现），连带去掉其后的逗号、顿号和空格。</summary>
    static string StripOpening(string t, FrameworkService.LongformSpec lf, Report r, string seg)
    {
        // Leading whitespace is trimmed first so a banned opening can match at the very first
        // character.
        var s = t.TrimStart();
        foreach (var h in lf.OpeningBan)
        {
            if (h.Length == 0) continue;
            // Each entry is stripped again and again before the next entry is tried, so the order
            // of OpeningBan decides what goes when different sighs are stacked.
            while (s.StartsWith(h, StringComparison.Ordinal))
            {
                // Only commas, 、 and spaces after the sigh are dropped; any other punctuation
                // stays.
                s = s[h.Length..].TrimStart('，', '、', ' ');
                r.Fixed.Add($"{seg} · 去掉段首叹气「{h}」");
            }
        }
        return s;
    }

    /// <summary>假采购身份的说法换成「这批货」。</summary>
    static string FixIdentity(string t, FrameworkService.LongformSpec lf, Report r, string seg)
    {
        var s = t;
        foreach (var bad in lf.FakeIdentityBan)
        {
            // Entries under three characters are skipped, and each match anywhere in the segment
            // becomes 这批货.
            if (bad.Length < 3) continue;
            if (!s.Contains(bad, StringComparison.Ordinal)) continue;
            s = s.Replace(bad, "这批货", StringComparison.Ordinal);
            r.Fixed.Add($"{seg} · 假采购身份「{bad}」");
        }
        return s;
    }

    /// <summary>万能过渡词用满额度后换一条。换词取自过渡词池，池里用光就用「说回正事」。</summary>
    static string DedupeTransitions(string t, FrameworkService.LongformSpec lf,
        HashSet<string> used, Report r, string seg)
    {
        var s = t;
        // A negative quota counts as zero, so every occurrence is replaced.
        var max = Math.Max(0, lf.TransitionMaxPerScript);
        foreach (var w in LazyTransitions)
        {
            var idx = s.IndexOf(w, StringComparison.Ordinal);
            while (idx >= 0)
            {
                // used holds both kept phrases and inserted replacements, so replacements also
                // fill the quota. A phrase is kept only at its first sighting, and only while the
                // set is below max.
                if (used.Count < max && !used.Contains(w))
                {
                    used.Add(w);
                    idx = s.IndexOf(w, idx + w.Length, StringComparison.Ordinal);
                    continue;
                }
                // Takes the first pool word not yet used anywhere in the script; once the pool is
                // spent, 说回正事 is inserted each time.
                var next = lf.TransitionPool.FirstOrDefault(x => !used.Contains(x)) ?? "说回正事";
                used.Add(next);
                s = s.Remove(idx, w.Length).Insert(idx, next);
                r.Fixed.Add($"{seg} · 过渡词 {w}→{next}");
                // The search resumes after the inserted word, so a replacement is never matched
                // again.
                idx = s.IndexOf(w, idx + next.Length, StringComparison.Ordinal);
            }
        }
        return s;
    }

    /// <summary>报价超出本段上限时，从段尾往前删带报价的句子，删掉的字数不超过段长两成（至少 20 字）。</summary>
    static string TrimPrice(string t, FrameworkService.LongformSpec lf, string seg, Report r)
    {
        // A negative cap for this segment name turns the pass off.
        var cap = lf.MaxPriceIn(seg);
        if (cap < 0) return t;
        var parts = SplitSentences(t);
        var cnt = parts.Select(CountPriceMentions).ToArray();
        var total = cnt.Sum();
        if (total <= cap) return t;

        // The deletion budget is a fifth of the segment, with a floor of 20. For example, a
        // 300-char segment may lose up to 60 chars.
        var budget = Math.Max(20, (int)(t.Length * 0.2));
        var keep = Enumerable.Repeat(true, parts.Count).ToArray();
        var value = total;
        var removedChars = 0;
        var removed = 0;
        // The loop walks backwards from the last sentence. For example, with counts [1,0,2,1,1]
        // and cap 2, it drops the last three sentences (5 to 4 to 3 to 1) and then stops.
        for (var i = parts.Count - 1; i >= 0 && value > cap; i--)
        {
            // The budget is checked before a sentence is removed, so the last removal can push
            // removedChars past the budget. Sentences without a price are skipped, not treated as
            // a stopping point.
            if (cnt[i] == 0 || removedChars >= budget) continue;
            keep[i] = false;
            value -= cnt[i];
            removed++;
            removedChars += parts[i].Length;
        }
        if (removed == 0) return t;
        r.Fixed.Add($"{seg} · 报价 {total}→{value}（删 {removed} 句）");
        // Kept sentences are joined with nothing between them, since each carries its own end
        // mark.
        return string.Concat(Enumerable.Range(0, parts.Count).Where(i => keep[i]).Select(i => parts[i]));
    }

    /// <summary>报价计数：只数口播价（带单位 / 团购价这类词），不数「价格」文字本身。</summary>
    static int CountPriceMentions(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        // Counts number-plus-unit matches such as 39块 or 九十九元, in ASCII digits, full-width digits
        // or Chinese numerals.
        var n = Regex.Matches(s, "[0-9０-９一二三四五六七八九十百千两]+(块|元|毛)").Count;
        if (n > 0) return n;
        // Only when no unit price is found does 团购价 or 单买价 count, and then as one mention however
        // often it appears.
        return Regex.IsMatch(s, "(团购价|单买价)") ? 1 : 0;
        // 故意不数「价格」本身：那是定义话题，没有口播价就不是重复
    }

    /// <summary>称呼收拢：一段里具名称呼种类超过上限时，把出现次数少的换成主称呼。
    ///   低频称呼换主称呼的风险最小（几乎不出场），高频的不动。</summary>
    static string UnifyCallName(string t, FrameworkService.LongformSpec lf, Report r, string seg)
    {
        // An empty main name turns the pass off.
        if (lf.CallNameMain.Length == 0) return t;
        var s = t;
        // Unless the main form is 大家 itself, every 大家 becomes the main form before counting.
        if (lf.CallNameMain != "大家") s = s.Replace("大家们", lf.CallNameMain, StringComparison.Ordinal)
                                            .Replace("大家", lf.CallNameMain, StringComparison.Ordinal);
        // Collapses the plural of the main form; for example, with main 宝贝, 宝贝们 becomes 宝贝.
        s = s.Replace(lf.CallNameMain + "们", lf.CallNameMain, StringComparison.Ordinal);

        // Other names present, most frequent first. Ties keep CallNames order, because
        // OrderByDescending is stable.
        var hits = CallNames.Where(c => c != lf.CallNameMain && s.Contains(c, StringComparison.Ordinal))
            .Select(c => new { c, n = CountOf(s, c) })
            .Where(x => x.n > 0)
            .OrderByDescending(x => x.n)
            .ToList();
        if (hits.Count == 0) return s;

        // The first keep names stay and less frequent ones are replaced. For example, with limit
        // 1, 老铁×3 and 家人们×1, and main 宝贝, 家人们 becomes 宝贝.
        var keep = Math.Max(0, lf.CallNameMaxKindsPerSeg);
        foreach (var h in hits.Skip(keep))
        {
            if (h.c == "大家") s = s.Replace("大家们", lf.CallNameMain, StringComparison.Ordinal);
            s = s.Replace(h.c, lf.CallNameMain, StringComparison.Ordinal);
            r.Fixed.Add($"{seg} · 称呼「{h.c}」→「{lf.CallNameMain}」");
        }
        // Replacing a name found inside a longer one can leave the main form plus 们, which is
        // collapsed here.
        s = s.Replace(lf.CallNameMain + "们", lf.CallNameMain, StringComparison.Ordinal);
        return s;
    }

    static int CountOf(string s, string sub)
    {
        var n = 0;
        // Counts non-overlapping matches, jumping past each hit.
        for (int i = 0, j; (j = s.IndexOf(sub, i, StringComparison.Ordinal)) >= 0; i = j + sub.Length) n++;
        return n;
    }

    /// <summary>问句够多又没有自答词时，在第一个问句后补一句自答。问句不够就不补，不硬塞。</summary>
    static string AddSelfAnswer(string t, FrameworkService.LongformSpec lf, Report r, string seg)
    {
        if (lf.SelfAnswerPerQuestions <= 0 || lf.SelfAnswerWords.Count == 0) return t;
        // The segment needs at least SelfAnswerPerQuestions question marks, and must not already
        // contain any of the answer words.
        if (t.Count(c => c == '？' || c == '?') < lf.SelfAnswerPerQuestions) return t;
        if (lf.SelfAnswerWords.Any(w => w.Length > 0 && t.Contains(w, StringComparison.Ordinal))) return t;

        var parts = SplitSentences(t);
        for (var i = 0; i < parts.Count; i++)
        {
            if (!parts[i].EndsWith("？") && !parts[i].EndsWith("?")) continue;
            // The answer goes right after the first sentence ending in a question mark, and only
            // there.
            parts.Insert(i + 1, "对，就是这么个事儿。");
            r.Fixed.Add($"{seg} · 补一句自答");
            return string.Concat(parts);
        }
        return t;
    }

    /// <summary>节律：长句不够时，把相邻两句（各至少 6 字、合计不超过 32 字）并成一个长句。</summary>
    static string FixRhythm(string t, FrameworkService.LongformSpec lf, Report r, string seg)
    {
        // Both rates zero turns the pass off; only LongPer100 is acted on below.
        if (lf.ShortPer100 <= 0 && lf.LongPer100 <= 0) return t;
        var s = t;

        if (lf.LongPer100 > 0)
        {
            // Rounded up. For example, 250 chars at 2 per 100 wants 5 sentences with at least 15
            // body chars.
            var wantLong = (int)Math.Ceiling(s.Length / 100.0 * lf.LongPer100);
            var parts = SplitSentences(s);
            var have = parts.Count(x => BodyLen(x) >= 15);
            for (var i = 0; i + 1 < parts.Count && have < wantLong; i++)
            {
                var a = BodyLen(parts[i]);
                var b = BodyLen(parts[i + 1]);
                // The first sentence's end mark becomes a comma. i then moves past the merged
                // sentence, so it is not merged again in this pass.
                if (a < 6 || b < 6 || a + b > 32) continue;
                if (!parts[i].EndsWith("。") && !parts[i].EndsWith("！")) continue;
                parts[i] = parts[i][..^1] + "，" + parts[i + 1];
                parts.RemoveAt(i + 1);
                have++;
                r.Fixed.Add($"{seg} · 节律：并出长句");
            }
            s = string.Concat(parts);
        }

        return s;
    }

    /// <summary>去掉句末标点之后的字数。</summary>
    static int BodyLen(string sentence)
    {
        // Counts every character except end marks, commas included, wherever they appear.
        if (string.IsNullOrEmpty(sentence)) return 0;
        var n = 0;
        foreach (var ch in sentence)
            if (Array.IndexOf(Enders, ch) < 0) n++;
        return n;
    }

    /// <summary>同一事实在多个段落重复出现超过上限时，删重复的那一句（整句删，不留半句）。</summary>
    static void DedupeFacts(List<string> lines, FrameworkService.LongformSpec lf, Report r)
    {
        if (lf.FactRepeatMaxSegments <= 0 || lf.FactKeys.Count == 0) return;
        foreach (var kv in lf.FactKeys)
        {
            if (kv.Key == "价格" || kv.Key == "价") continue;   // 价格类走 TrimPrice，不在这删
            // Keys under two characters are ignored.
            var keys = kv.Value.Where(k => k.Length >= 2).ToArray();
            if (keys.Length == 0) continue;

            var hit = new List<int>();
            for (var i = 0; i < lines.Count; i++)
                if (keys.Any(k => lines[i].Contains(k, StringComparison.Ordinal))) hit.Add(i);
            // The first FactRepeatMaxSegments segments that mention the fact stay untouched.
            if (hit.Count <= lf.FactRepeatMaxSegments) continue;

            foreach (var idx in hit.Skip(lf.FactRepeatMaxSegments).ToList())
            {
                if (idx >= lines.Count - 1) continue;     // 结尾统一价那一段不删
                var parts = SplitSentences(lines[idx]);
                // The last segment, segments with fewer than 8 sentences and sentences over 45
                // chars are never trimmed.
                if (parts.Count < 8) continue;            // 段太短删了会空
                var drop = parts.Where(p => p.Length <= 45
                    && keys.Any(k => p.Contains(k, StringComparison.Ordinal))).ToList();
                if (drop.Count == 0) continue;
                var budget = Math.Max(20, (int)(lines[idx].Length * 0.15));
                int cutChars = 0;
                // Candidates are kept in order until the running length passes the budget. For
                // example, with budget 20 and candidates of 12 and 10 chars, only the first is
                // kept, since 22 > 20.
                drop = drop.TakeWhile(p => (cutChars += p.Length) <= budget).ToList();
                if (drop.Count == 0) continue;
                // Matching is by text, so identical copies of a dropped sentence all go.
                lines[idx] = string.Concat(parts.Where(p => !drop.Contains(p)));
                r.Fixed.Add($"第 {idx + 1} 段 · 删重复事实「{kv.Key}」{drop.Count} 句");
            }
        }
    }

    /// <summary>删半句残片（整句不到 2 字、又不在保留名单里）和句尾半截称呼。</summary>
    static string DropDangling(string t, Report r, string seg)
    {
        var parts = SplitSentences(t);
        if (parts.Count == 0) return t;
        var kept = new List<string>(parts.Count);
        int cleaned = 0, pronoun = 0;
        foreach (var p0 in parts)
        {
            var p = p0;
            // A trailing comma plus a lone pronoun before the end mark is cut; for example 好吃，我。
            // becomes 好吃。.
            var m = Regex.Match(p, @"[，,]\s*([我你他她它咱])\s*([。！？!?])$");
            if (m.Success) { p = p[..m.Index] + m.Groups[2].Value; pronoun++; }
            var bare = p.Trim().TrimEnd('。', '！', '？', '!', '?', '，', '、', ' ');
            if (bare.Length == 0) { cleaned++; continue; }
            // One-character leftovers go unless listed; for example 嗯。 stays while 啊。 is dropped.
            if (bare.Length == 1 && Array.IndexOf(KeepShort, bare) < 0) { cleaned++; continue; }
            kept.Add(p);
        }
        if (cleaned > 0) r.Fixed.Add($"{seg} · 删掉半句残片 {cleaned} 处");
        if (pronoun > 0) r.Fixed.Add($"{seg} · 去掉句尾半截 {pronoun} 处");
        return string.Concat(kept);
    }

    /// <summary>按句末标点切句，标点跟在句尾。</summary>
    static List<string> SplitSentences(string t)
    {
        var parts = new List<string>();
        if (string.IsNullOrEmpty(t)) return parts;
        var buf = new StringBuilder();
        foreach (var ch in t)
        {
            buf.Append(ch);
            // Text after the last end mark becomes a final part, so concatenating the parts
            // rebuilds the input exactly.
            if (Array.IndexOf(Enders, ch) >= 0) { parts.Add(buf.ToString()); buf.Clear(); }
        }
        if (buf.Length > 0) parts.Add(buf.ToString());
        return parts;
    }
}
