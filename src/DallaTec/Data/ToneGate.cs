/*
 * Rewrites and checks short spoken Chinese sales lines. Word lists are built once from defaults,
 * then overridden key by key from JSON files in a located lexicon directory, and kept as one
 * shared, read-only config. Polish is the main rewrite path: DeRobot strips sigh openers, template
 * phrases and bookish words; Breathe inserts commas into clauses that run too long; Weave adds one
 * short connector line after an anchor clause when none is present; Cleanup normalizes the
 * punctuation. PolishBatch runs Polish over a list, sharing a used-line set and rotating overused
 * openers. Inspect and StyleIssues only report problems, MechanicalFix rewrites flagged phrasing
 * before polishing, and RewriteAsk turns bad lines and their reasons into a rewrite request.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DallaTec.Data;

/// <summary>
/// 口播话术语音门。
///
/// 管两件事：
/// ① 气口 — 一口气超过 20 字标记为问题；
///   超过 12 字的分句补顿（切在前导语 / 起动词之前）。
/// ② 四类口播话术（讲品 / 报价 / 催单 / 答疑）— 在带槽位词的分句后面补一条短口播话术。
///
/// 词表可由 lexicon/coherence.json · robotisms.json · connectors.json 覆盖。
/// </summary>
public static class ToneGate
{
    // —— 词表（磁盘补丁优先，没有就用下面的兜底默认值）——

    /// <summary>从磁盘读：补丁优先，没有就用兜底默认值。</summary>
    private static CoherenceCfg Cfg => LazyCfg.Value;

    /// <summary>
    /// ExecutionAndPublication makes LoadCfg run at most once, even when first calls are
    /// concurrent. Every method then reads the same instance, so edits to the JSON files after
    /// first use are not seen by this process.
    /// </summary>
    private static readonly System.Lazy<CoherenceCfg> LazyCfg =
        new System.Lazy<CoherenceCfg>(LoadCfg, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

    // —— ① 气口 ————————————————————————————————

    private static bool IsPause(char c) => "，。；！？、：,:;!?".IndexOf(c) >= 0;

    /// <summary>
    /// Keeps the first n characters and appends an ellipsis. For example, a 15-character clause
    /// with n = 12 becomes 12 characters plus "…".
    /// </summary>
    private static string Trunc(string s, int n) => s.Length <= n ? s : s.Substring(0, n) + "…";

    /// <summary>lexicon 目录定位：环境变量 &gt; 输出目录 lexicon &gt; 向上找 (算力节点/lexicon)。</summary>
    public static string LexiconDir()
    {
        try
        {
            // The environment variable wins only if it names an existing directory. A blank or
            // missing path falls through to the next lookup.
            string? env = System.Environment.GetEnvironmentVariable("ZALMETIX_LEXICON_DIR");
            if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env)) return env;
            string baseDir = System.AppContext.BaseDirectory;
            string inOut = Path.Combine(baseDir, "lexicon");
            if (Directory.Exists(inOut)) return inOut;
            var dir = new DirectoryInfo(baseDir);
            // Checks the base directory itself (i = 0) and then up to seven parents, stopping
            // early when the filesystem root is passed.
            for (int i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
            {
                string cand = Path.Combine(dir.FullName, "算力节点", "lexicon");
                if (Directory.Exists(cand)) return cand;
            }
        }
        catch { }
        // An empty result means "no lexicon". TryRead treats it as a missing file, so the built-in
        // defaults stay in effect.
        return "";
    }

    /// <summary>
    /// Returns null for an empty directory, a missing file or a parse failure. The callers dispose
    /// the document through their using blocks.
    /// </summary>
    private static JsonDocument? TryRead(string dir, string name)
    {
        try
        {
            if (string.IsNullOrEmpty(dir)) return null;
            string p = Path.Combine(dir, name);
            if (!File.Exists(p)) return null;
            return JsonDocument.Parse(File.ReadAllText(p, Encoding.UTF8));
        }
        catch { return null; }
    }

    /// <summary>
    /// Keeps only non-empty string items. LoadCfg treats an empty result as "no override", so an
    /// empty JSON array cannot clear a default list.
    /// </summary>
    private static string[] StrArr(JsonElement root, string name)
    {
        var list = new List<string>();
        try
        {
            if (root.ValueKind != JsonValueKind.Object) return System.Array.Empty<string>();
            if (!root.TryGetProperty(name, out JsonElement a) || a.ValueKind != JsonValueKind.Array)
                return System.Array.Empty<string>();
            foreach (JsonElement e in a.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.String) continue;
                string? t = e.GetString();
                if (!string.IsNullOrEmpty(t)) list.Add(t!);
            }
        }
        catch { }
        return list.ToArray();
    }

    /// <summary>
    /// Returns the default for a missing key or a non-number. It also returns the default for a
    /// number that does not fit Int32, because GetInt32 throws and the exception is caught.
    /// </summary>
    private static int IntOf(JsonElement root, string name, int dft)
    {
        try
        {
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out JsonElement e)
                && e.ValueKind == JsonValueKind.Number) return e.GetInt32();
        }
        catch { }
        return dft;
    }

    /// <summary>磁盘没有补丁时兜底。</summary>
    private static CoherenceCfg BuildDefaults()
    {
        // Clause limits such as MaxClause come from CoherenceCfg's field initializers. Only the
        // word lists and slot rules are set here.
        var c = new CoherenceCfg
        {
            SplitBefore = new[] { "但是", "所以", "而且", "因为", "然后", "要是", "不过", "其实", "这一批", "这批", "今天", "平时", "到店", "现摘", "单果", "门店", "两个", "一个", "到手", "咱们" },
            SplitAfter = new[] { "你看", "说实话", "切开", "一摸", "尝一口", "算下来", "说白了", "你放心" },
            SighOpeners = new[] { "哎哟", "哎", "唉", "诶", "嗯", "呃", "啊" },
            TemplatePhrases = new[]
            {
                "你这个货是一样一样给你们过一遍",
                "这个货是一样一样给你们过一遍",
                "一样一样给你们过一遍",
                "给你一样一样过一遍",
                "货都是给你们挑好的",
                "这个货给你说清楚",
                "咱们这场一直播着",
                "你随时进来看都行",
            },
            Vocatives = new[] { "家人们", "宝宝们", "宝贝们", "姐妹们", "兄弟们", "宝妈们", "朋友们" },
            VocativeRotateMin = 3,
            RewriteFrom = new[] { "：", "；", "—", "~", "～", "…" },
            RewriteTo = new[] { "，", "，", "，", "，", "，", "。" },
        };

        // DeRobot applies these pairs with plain Replace in array order, so a key must come before
        // any shorter key it contains. "本品售价" precedes "本品", and "食用方法" precedes "食用"; otherwise
        // the shorter key would be rewritten first and break the longer phrase.
        c.Bookish = new[]
        {
            new KeyValuePair<string, string>("本品售价", "今天这个价"),
            new KeyValuePair<string, string>("产品售价", "今天这个价"),
            new KeyValuePair<string, string>("商品售价", "今天这个价"),
            new KeyValuePair<string, string>("即可享受", "就享受"),
            new KeyValuePair<string, string>("即可获得", "就有"),
            new KeyValuePair<string, string>("本品", "这个"),
            new KeyValuePair<string, string>("该产品", "这个"),
            new KeyValuePair<string, string>("该商品", "这个"),
            new KeyValuePair<string, string>("这款产品", "这个"),
            new KeyValuePair<string, string>("这款商品", "这个"),
            new KeyValuePair<string, string>("这款", "这个"),
            new KeyValuePair<string, string>("售价", "今天这个价"),
            new KeyValuePair<string, string>("购买", "拍"),
            new KeyValuePair<string, string>("食用方法", "吃法"),
            new KeyValuePair<string, string>("食用方式", "吃法"),
            new KeyValuePair<string, string>("使用方法", "怎么用"),
            new KeyValuePair<string, string>("食用", "吃"),
            new KeyValuePair<string, string>("品尝", "尝"),
            new KeyValuePair<string, string>("储存方式", "怎么放"),
            new KeyValuePair<string, string>("保存方式", "怎么放"),
            new KeyValuePair<string, string>("即可", "就行"),
            new KeyValuePair<string, string>("如需", "要"),
            new KeyValuePair<string, string>("此外", "还有"),
            new KeyValuePair<string, string>("因此", "所以"),
            new KeyValuePair<string, string>("然而", "可是"),
            new KeyValuePair<string, string>("目前", "现在"),
            new KeyValuePair<string, string>("以及", "还有"),
            new KeyValuePair<string, string>("并且", "而且"),
            new KeyValuePair<string, string>("若您", "你要是"),
            new KeyValuePair<string, string>("均为", "都是"),
            new KeyValuePair<string, string>("十分", "特别"),
            new KeyValuePair<string, string>("极为", "特别"),
            new KeyValuePair<string, string>("制作而成", "做出来的"),
            new KeyValuePair<string, string>("采用", "用"),
            new KeyValuePair<string, string>("规格", "分量"),
            new KeyValuePair<string, string>("净含量", "分量"),
            new KeyValuePair<string, string>("为您", "给你"),
            new KeyValuePair<string, string>("我们将", "我"),
        };

        // In each slot, Anchor words choose the clause after which Weave inserts a line. Any
        // AlreadyHas word means the text already carries this kind of talk, so Weave leaves it
        // unchanged. Lines are the candidates, tried in hash-rotated order.
        c.Slots["讲品"] = new SlotRule
        {
            Kind = "讲品",
            Anchor = new[] { "皮薄", "肉厚", "汁水", "甜度", "新鲜", "产区", "现摘", "当天到店", "口感", "个头", "单果", "成色", "一刀下去", "闻", "尝" },
            AlreadyHas = new[] { "你上手", "骗不了人", "眼见为实", "好货自己", "我挑货", "不玩虚" },
            Lines = new[] { "你上手一摸就知道。", "这个骗不了人。", "眼见为实，我不吹。", "好货自己会说话。", "我挑货就挑这个成色。" },
        };

        c.Slots["报价"] = new SlotRule
        {
            Kind = "报价",
            Anchor = new[] { "到手", "活动价", "零售", "块钱", "元", "划算", "实惠", "价格", "这个价", "账" },
            AlreadyHas = new[] { "划不划算", "这个账", "上哪儿找", "省下来", "回头客", "值不值", "算算" },
            Lines = new[] { "你说这个划不划算？", "这个账你算算？", "这个价你上哪儿找？", "省下来的都是你自己的。", "我赚的是回头客。" },
        };

        c.Slots["催单"] = new SlotRule
        {
            Kind = "催单",
            Anchor = new[] { "拍", "下单", "链接", "券", "福袋", "关注", "库存", "小黄车", "手速" },
            AlreadyHas = new[] { "拍大腿", "今天拍", "不亏", "先拍", "手快" },
            Lines = new[] { "错过就要拍大腿呀。", "想要就今天拍。", "拍了不亏，不拍才亏。", "先拍先得。", "手快的先拿到。" },
        };

        c.Slots["答疑"] = new SlotRule
        {
            Kind = "答疑",
            Anchor = new[] { "吗", "怎么办", "能不能", "会不会", "多久", "怎么保存", "怎么吃", "核销", "几点", "在哪", "放心" },
            AlreadyHas = new[] { "放心拍", "说死", "负责到底", "不核销", "给你讲明白" },
            Lines = new[] { "你放心拍。", "这话我给你说死。", "有啥问题到店找我，我负责到底。", "不满意不核销，你一分钱不损失。", "我给你讲明白。" },
        };
        return c;
    }

    private static CoherenceCfg LoadCfg()
    {
        // Starts from defaults, and each file overrides only keys that are present and non-empty.
        // If a file throws partway through, the fields already assigned from it stay.
        CoherenceCfg c = BuildDefaults();
        string dir = LexiconDir();

        using (JsonDocument? doc = TryRead(dir, "coherence.json"))
            if (doc != null)
            {
                try
                {
                    JsonElement root = doc.RootElement;
                    // Each number keeps its current value when the key is absent or not numeric.
                    c.MaxClause = IntOf(root, "max_clause", c.MaxClause);
                    c.FlagClause = IntOf(root, "flag_clause", c.FlagClause);
                    c.MinClause = IntOf(root, "min_clause", c.MinClause);
                    c.MinDensityFlag = IntOf(root, "min_density_flag", c.MinDensityFlag);
                    string[] sb = StrArr(root, "split_before");
                    if (sb.Length > 0) c.SplitBefore = sb;
                    string[] sa = StrArr(root, "split_after");
                    if (sa.Length > 0) c.SplitAfter = sa;
                    // A rewrite_marks object with at least one string value replaces both mark
                    // arrays wholesale; it does not merge with the defaults. The pairs follow the
                    // JSON property order.
                    if (root.ValueKind == JsonValueKind.Object
                        && root.TryGetProperty("rewrite_marks", out JsonElement rw)
                        && rw.ValueKind == JsonValueKind.Object)
                    {
                        var from = new List<string>();
                        var to = new List<string>();
                        foreach (JsonProperty kv in rw.EnumerateObject())
                        {
                            if (kv.Value.ValueKind != JsonValueKind.String) continue;
                            from.Add(kv.Name);
                            to.Add(kv.Value.GetString() ?? "");
                        }
                        if (from.Count > 0)
                        {
                            c.RewriteFrom = from.ToArray();
                            c.RewriteTo = to.ToArray();
                        }
                    }
                }
                catch { }
            }

        using (JsonDocument? doc = TryRead(dir, "robotisms.json"))
            if (doc != null)
            {
                try
                {
                    JsonElement root = doc.RootElement;
                    string[] sig = StrArr(root, "sigh_openers");
                    if (sig.Length > 0) c.SighOpeners = sig;
                    string[] tp = StrArr(root, "template_phrases");
                    if (tp.Length > 0) c.TemplatePhrases = tp;
                    string[] voc = StrArr(root, "vocatives");
                    if (voc.Length > 0) c.Vocatives = voc;
                    c.VocativeRotateMin = IntOf(root, "vocative_rotate_min", c.VocativeRotateMin);
                    if (root.ValueKind == JsonValueKind.Object
                        && root.TryGetProperty("bookish", out JsonElement b)
                        && b.ValueKind == JsonValueKind.Object)
                    {
                        var pairs = new List<KeyValuePair<string, string>>();
                        foreach (JsonProperty kv in b.EnumerateObject())
                        {
                            if (kv.Value.ValueKind == JsonValueKind.String)
                                pairs.Add(new KeyValuePair<string, string>(kv.Name, kv.Value.GetString() ?? ""));
                        }
                        // Longest key first, so a phrase is replaced before any shorter key it
                        // contains, since DeRobot replaces in array order.
                        pairs.Sort(static (x, y) => y.Key.Length.CompareTo(x.Key.Length));
                        if (pairs.Count > 0) c.Bookish = pairs.ToArray();
                    }
                }
                catch { }
            }

        using (JsonDocument? doc = TryRead(dir, "connectors.json"))
            if (doc != null)
            {
                try
                {
                    JsonElement root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Object
                        && root.TryGetProperty("rules", out JsonElement rules)
                        && rules.ValueKind == JsonValueKind.Object)
                    {
                        // Each named rule adds or replaces one slot, and slots not named keep
                        // their defaults. A rule without lines is ignored. Names other than the
                        // four kinds are never picked by Weave, but their lines still count in
                        // CountConnectors.
                        foreach (JsonProperty r in rules.EnumerateObject())
                        {
                            var rule = new SlotRule
                            {
                                Kind = r.Name,
                                Anchor = StrArr(r.Value, "anchor"),
                                AlreadyHas = StrArr(r.Value, "already_has"),
                                Lines = StrArr(r.Value, "lines"),
                            };
                            if (rule.Lines.Length > 0) c.Slots[r.Name] = rule;
                        }
                    }
                }
                catch { }
            }

        return c;
    }

    /// <summary>按标点切开、标点留在前一段（切回去能拼回原句）。</summary>
    private static List<string> SplitClauses(string s)
    {
        // The lookbehind split leaves each mark at the end of the piece before it, so joining the
        // pieces gives back the input. For example, "好吃，便宜。" becomes "好吃，" and "便宜。". ASCII marks
        // are not split points here.
        var clauses = new List<string>();
        if (string.IsNullOrEmpty(s)) return clauses;
        foreach (string part in Regex.Split(s, @"(?<=[，。！？；：、])"))
            if (part.Length > 0) clauses.Add(part);
        return clauses;
    }

    /// <summary>
    /// Together with TailOf, this splits a clause into its body and its trailing pause marks, so
    /// TrimTail(p) + TailOf(p) == p. For example, "便宜了！？" gives "便宜了" and "！？".
    /// </summary>
    private static string TrimTail(string p)
    {
        int n = p.Length;
        while (n > 0 && IsPause(p[n - 1])) n--;
        return p.Substring(0, n);
    }

    private static string TailOf(string p)
    {
        int n = p.Length;
        while (n > 0 && IsPause(p[n - 1])) n--;
        return p.Substring(n);
    }

    /// <summary>括号 / 「点」/ 数字 / 计量量词走不走得通。</summary>
    private static bool SafeCut(string body, int c)
    {
        // Cut positions are character indices into body; the cut goes between body[c-1] and
        // body[c]. Positions at either end never count as cuts.
        if (c <= 0 || c >= body.Length) return false;
        int opened = 0;
        for (int k = 0; k < c; k++)
        {
            char ch = body[k];
            if (ch == '（' || ch == '(' || ch == '【' || ch == '[') opened++;
            else if (ch == '）' || ch == ')' || ch == '】' || ch == ']') opened--;
        }
        // More opening than closing brackets before c means the cut would fall inside a bracketed
        // aside.
        if (opened > 0) return false;
        char a = body[c - 1], b = body[c];
        if (a == '点' || b == '点') return false;
        // This rejects cuts that touch a digit, a dot or "点", so numbers such as "9.9" or "3点"
        // stay whole.
        if (char.IsDigit(a) || a == '.' || char.IsDigit(b) || b == '.') return false;
        // 「500|克」「3|盒」(数|量)；「克|10」「盒|个」(量|数)
        if ("斤两元块克个盒箱袋包份支瓶天年月日%".IndexOf(a) >= 0 && char.IsDigit(b)) return false;
        if ("斤两元块克个盒箱袋包份支瓶".IndexOf(b) >= 0 && char.IsDigit(a)) return false;
        return true;
    }

    /// <summary>
    /// These are sentence-final particles after which a pause sounds natural. Only FindCut's last
    /// fallback uses this check.
    /// </summary>
    private static bool IsBreakTail(char c) => "的了着过们儿啊呢吧嘛呀哦哈".IndexOf(c) >= 0;

    /// <summary>
    /// These are pronoun and adverb starts before which a pause sounds natural. Like IsBreakTail,
    /// it is used only in the fallback.
    /// </summary>
    private static bool IsBreakHead(char c) => "我你他她它咱这那都也就还再又很太更可但而是".IndexOf(c) >= 0;

    private static bool IsNaturalCut(string body, int c)
        => c > 0 && c < body.Length && (IsBreakTail(body[c - 1]) || IsBreakHead(body[c]));

    /// <summary>往前挪 / 往后挪到最近的顿点，找不到返回 -1。</summary>
    private static int FindCut(string body, CoherenceCfg cfg)
    {
        // lo and hi keep at least MinClause characters on each side (a raw character count, not
        // spoken length). With MinClause = 3 and n = 7, only positions 3 and 4 are allowed; if n
        // is 6 or less, the result is -1.
        int n = body.Length;
        int lo = cfg.MinClause, hi = n - cfg.MinClause;
        if (hi <= lo) return -1;

        var cands = new List<int>();
        // A cut after a SplitAfter word lands at its end, and a cut before a SplitBefore word
        // lands at its start.
        foreach (string w in cfg.SplitAfter)
        {
            int i = body.IndexOf(w, System.StringComparison.Ordinal);
            while (i >= 0)
            {
                int c = i + w.Length;
                if (c >= lo && c <= hi) cands.Add(c);
                // Searching again from i + 1 also finds overlapping occurrences of the same word.
                i = body.IndexOf(w, i + 1, System.StringComparison.Ordinal);
            }
        }
        foreach (string w in cfg.SplitBefore)
        {
            int i = body.IndexOf(w, System.StringComparison.Ordinal);
            while (i >= 0)
            {
                int c = i;
                if (c >= lo && c <= hi) cands.Add(c);
                i = body.IndexOf(w, i + 1, System.StringComparison.Ordinal);
            }
        }
        // The same position can come from several words, so duplicates are removed before
        // filtering with SafeCut.
        cands = cands.Distinct().Where(c => SafeCut(body, c)).ToList();

        // 前半段 ≤ MaxClause、后半段 ≥ MinClause，再在合格的里挑最平衡的
        int best = -1; double bestG = double.MaxValue;
        // First pass: the head must fit within MaxClause and the tail must reach MinClause; among
        // those, the most balanced cut wins. For example, with an 18-character body and candidates
        // at 5 and 9, the gaps are 8 and 0, so 9 is chosen. Ties keep the earlier candidate.
        foreach (int c in cands)
        {
            int head = SpokenLen(body.Substring(0, c));
            int tail = SpokenLen(body.Substring(c));
            if (head <= cfg.MaxClause && tail >= cfg.MinClause)
            {
                double g = System.Math.Abs(head - tail);
                if (g < bestG) { bestG = g; best = c; }
            }
        }
        // SafeCut never lets c be 0, so best > 0 means the pass found a cut.
        if (best > 0) return best;

        // 两头都留得住，超 Max 一点也剪，但后半段至少穿得上气
        foreach (int c in cands)
        {
            if (SpokenLen(body.Substring(c)) < cfg.MinClause) continue;
            double g = System.Math.Abs(SpokenLen(body.Substring(0, c)) - SpokenLen(body.Substring(c)));
            if (g < bestG) { bestG = g; best = c; }
        }
        if (best > 0) return best;

        // Last fallback: scan outward from the middle, checking left before right, for any safe
        // cut next to a natural break character.
        int mid = n / 2;
        for (int r = 0; r < n; r++)
        {
            int left = mid - r, right = mid + r;
            if (left >= lo && left <= hi && SafeCut(body, left) && IsNaturalCut(body, left)) return left;
            if (right >= lo && right <= hi && SafeCut(body, right) && IsNaturalCut(body, right)) return right;
        }
        return -1;
    }

    /// <summary>把超过 MaxClause 的分句切短。每条话术独立跑。</summary>
    public static string Breathe(string line)
    {
        // Passes repeat because a cut half can still exceed MaxClause, and each pass re-splits on
        // the commas just inserted. The loop stops after the first pass with no cut, or after 8
        // passes.
        string t = (line ?? "").Trim();
        if (t.Length == 0) return t;
        CoherenceCfg cfg = Cfg;
        // 剪完会露出新缝还超长的再剪一刀——但别切出太短的碎段
        for (int pass = 0; pass < 8; pass++)
        {
            var out_ = new StringBuilder();
            bool cut_ = false;
            foreach (string p in SplitClauses(t))
            {
                string body = TrimTail(p);
                // Length is measured in spoken characters, so punctuation and spaces do not count
                // toward MaxClause (12 by default).
                if (SpokenLen(body) > cfg.MaxClause)
                {
                    int c = FindCut(body, cfg);
                    if (c > 0)
                    {
                        // Rebuilds the clause as head + "，" + rest, then puts back its original
                        // trailing marks so the sentence end is kept.
                        out_.Append(body.Substring(0, c)).Append('，').Append(body.Substring(c)).Append(TailOf(p));
                        cut_ = true;
                        continue;
                    }
                }
                // A clause that is short enough, or has no cut, is copied with its marks
                // unchanged.
                out_.Append(p);
            }
            t = out_.ToString();
            if (!cut_) break;
        }
        return t;
    }

    // —— ② 口播话术补缝 ——————————————————————

    /// <summary>确定性小整数哈希。GetHashCode(string) 每次进程启动都不同，轮换不可复现。</summary>
    private static int StableHash(string s)
    {
        // A multiply-by-31 rolling hash, masked to non-negative so the modulo in Weave never gives
        // a negative index. Empty text hashes to 17.
        int h = 17;
        foreach (char ch in s) h = unchecked(h * 31 + ch) & int.MaxValue;
        return h;
    }

    /// <summary>
    /// Matching drops each slot line's final 。 or ？, so the line still counts when it is followed
    /// by a comma, as Weave leaves it.
    /// </summary>
    private static bool HasAnyConnector(string s)
    {
        foreach (KeyValuePair<string, SlotRule> kv in Cfg.Slots)
            foreach (string l in kv.Value.Lines)
                if (s.Contains(l.TrimEnd('。', '？'), System.StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>这条话里已经带了几句口播话术——一句都没有才轮到机械补。</summary>
    private static int CountConnectors(string s)
    {
        // Counts matching slot lines, not occurrences. A text that contains two different
        // connector lines counts 2, which Polish uses to decide whether to weave again.
        int n = 0;
        foreach (KeyValuePair<string, SlotRule> kv in Cfg.Slots)
            foreach (string l in kv.Value.Lines)
                if (s.Contains(l.TrimEnd('。', '？'), System.StringComparison.Ordinal)) n++;
        return n;
    }

    /// <summary>粗分类只能是这四个名字，其它值全按关键词归一。</summary>
    private static string NormalizeKind(string kind, string s)
    {
        // The four exact names pass through. Other text is matched by substring in a fixed order,
        // so a value containing "价" always maps to 报价, even when it also contains "问".
        string k = (kind ?? "").Trim();
        if (k is "讲品" or "报价" or "催单" or "答疑") return k;
        if (k.Length > 0)
        {
            if (k.Contains("价")) return "报价";
            if (k.Contains("催") || k.Contains("逼单")) return "催单";
            if (k.Contains("答") || k.Contains("问")) return "答疑";
            if (k.Contains("讲") || k.Contains("品")) return "讲品";
        }
        // With no usable kind, 报价 anchors are checked before 催单 anchors, and the default is 讲品. 答疑
        // is never inferred from the text alone.
        CoherenceCfg cfg = Cfg;
        if (cfg.Slots.TryGetValue("报价", out SlotRule? n) && n.Anchor.Any(a => s.Contains(a, System.StringComparison.Ordinal)))
            return "报价";
        if (cfg.Slots.TryGetValue("催单", out SlotRule? u) && u.Anchor.Any(a => s.Contains(a, System.StringComparison.Ordinal)))
            return "催单";
        return "讲品";
    }

    /// <summary>原话自己会说「这个划不划算」——这种句子本来就带反问，再补一段只会顶坏节奏。</summary>
    private static readonly Regex ReversalRx = new Regex(@"([\u4e00-\u9fa5]{1,3})不\1[？?]?", RegexOptions.Compiled);

    /// <summary>
    /// A null input is treated as empty, so it never matches.
    /// </summary>
    private static bool HasReversal(string s) => ReversalRx.IsMatch(s ?? "");

    /// <summary>
    /// Only a full stop, an exclamation mark or a question mark counts as an end; a trailing comma
    /// does not.
    /// </summary>
    private static bool EndsSentence(string p)
    {
        string t = (p ?? "").TrimEnd();
        return t.Length > 0 && "。！？!?".IndexOf(t[t.Length - 1]) >= 0;
    }

    /// <summary>不能把缝落在助词、连词、介词上——「的|最好」「是|用的」读出来就惊了。</summary>
    private static bool MustContinue(char c) => "的是在有和跟为把被让对向从与或等就才还也都及以".IndexOf(c) >= 0;

    /// <summary>
    /// 在带槽位词的分句后面补一条口播话术；原话已经带过这一类就原样放行。
    /// 只做「在已有缝上插一句」这一件事，不换词。
    /// </summary>
    public static string Weave(string line, string kind = "", ISet<string>? used = null)
    {
        // Returns the text unchanged whenever it finds no rule, a rule hit, a reversal in price
        // talk, no usable spot or no free line.
        string t = (line ?? "").Trim();
        if (t.Length == 0) return t;
        CoherenceCfg cfg = Cfg;
        kind = NormalizeKind(kind, t);
        if (!cfg.Slots.TryGetValue(kind, out SlotRule? rule) || rule.Lines.Length == 0) return t;
        foreach (string hit in rule.AlreadyHas)
            if (t.Contains(hit, System.StringComparison.Ordinal)) return t;
        if (kind == "报价" && HasReversal(t)) return t;

        // acc adds up the raw clause lengths, so each spot's Pos is the index just after that
        // clause's trailing mark, and that is where the line is inserted.
        var clauses = SplitClauses(t).ToList();
        int acc = 0;
        var spots = new List<(int Pos, int Idx)>();
        for (int i = 0; i < clauses.Count; i++)
        {
            acc += clauses[i].Length;
            if (rule.Anchor.Any(a => clauses[i].Contains(a, System.StringComparison.Ordinal)))
                spots.Add((acc, i));
        }

        int cut = -1;
        // Walking back from the last anchor clause puts the line after the latest usable anchor.
        for (int k = spots.Count - 1; k >= 0; k--)
        {
            var (pos, idx) = spots[k];
            // For 催单, an anchor clause before the last two clauses must end a full sentence.
            // Anchor clauses among the last two may end with a comma.
            if (kind == "催单" && idx < clauses.Count - 2 && !EndsSentence(clauses[idx])) continue;
            // Trailing commas and spaces are dropped only to inspect the last real character. The
            // insertion point pos itself does not change.
            string head = t.Substring(0, pos).TrimEnd('，', '、', ',', ' ');
            if (head.Length == 0) continue;
            if (MustContinue(head[head.Length - 1])) continue;
            cut = pos;
            break;
        }
        if (cut < 0) return t;

        string? pick = null;
        // Tries lines starting at StableHash(t) mod n and wraps around, skipping lines already
        // used in the batch or already present. With 5 lines and a hash of 12, the order is 2, 3,
        // 4, 0, 1.
        int n2 = rule.Lines.Length, start = StableHash(t);
        for (int j = 0; j < n2; j++)
        {
            string cand = rule.Lines[(start + j) % n2];
            if (used != null && used.Contains(cand)) continue;
            if (t.Contains(cand.TrimEnd('。', '？'), System.StringComparison.Ordinal)) continue;
            pick = cand; break;
        }
        if (pick == null) return t;

        // Example: "到手九块九，就这一批。" as 报价 matches 到手 in the first clause, so the cut is 6. Picking
        // "这个账你算算？" gives "到手九块九，这个账你算算，就这一批。", because text remains after the cut.
        string head2 = t.Substring(0, cut);
        string tail = t.Substring(cut).TrimStart();
        string sentence = pick;
        if (tail.Length > 0)
        {
            if (sentence.EndsWith("？", System.StringComparison.Ordinal) || sentence.EndsWith("。", System.StringComparison.Ordinal))
                sentence = sentence.Substring(0, sentence.Length - 1) + "，";
            else if (!IsPause(sentence[sentence.Length - 1]))
                sentence += "，";
        }
        else if (!IsPause(sentence[sentence.Length - 1])) sentence += "。";

        // Recording the raw picked line keeps later lines in the same PolishBatch from reusing it.
        if (used != null) used.Add(pick);
        return head2 + sentence + tail;
    }

    /// <summary>去掉叹气开头、模板句、书面壳子，别在这里补顿（语音门在后段统一补）。</summary>
    public static string DeRobot(string line)
    {
        string s = (line ?? "").Trim();
        if (s.Length == 0) return s;
        CoherenceCfg cfg = Cfg;
        // Up to three passes, so stacked openers such as "哎，嗯，" are both removed. An opener counts
        // only when a separator follows it, so "啊" at the start of "啊这个" stays.
        for (int pass = 0; pass < 3; pass++)
        {
            bool stripped = false;
            foreach (string sigh in cfg.SighOpeners)
            {
                if (s.StartsWith(sigh, System.StringComparison.Ordinal) && s.Length > sigh.Length)
                {
                    char nextc = s[sigh.Length];
                    if (nextc == '，' || nextc == '、' || nextc == ',' || nextc == '。' || nextc == ' ')
                    {
                        s = s.Substring(sigh.Length + 1).TrimStart(' ', '，', '、', ',');
                        stripped = true;
                        break;
                    }
                }
            }
            if (!stripped) break;
        }
        // Each template phrase is removed wherever it occurs, along with the commas, enumeration
        // marks or spaces right after it. The inner loop repeats until none is left.
        foreach (string phrase in cfg.TemplatePhrases)
        {
            int i;
            while ((i = s.IndexOf(phrase, System.StringComparison.Ordinal)) >= 0)
            {
                int j = i + phrase.Length;
                while (j < s.Length && (s[j] == '，' || s[j] == '、' || s[j] == ' ')) j++;
                s = s.Remove(i, j - i);
            }
        }
        // An empty key is skipped because String.Replace throws on an empty search string.
        foreach (var kv in cfg.Bookish)
        {
            if (kv.Key.Length > 0) s = s.Replace(kv.Key, kv.Value);
        }
        return Cleanup(s);
    }

    private static string Cleanup(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        CoherenceCfg cfg = Cfg;
        // Marks are paired by index, and the shorter of the two arrays limits how many pairs
        // apply.
        for (int i = 0; i < cfg.RewriteFrom.Length && i < cfg.RewriteTo.Length; i++)
        {
            string f = cfg.RewriteFrom[i];
            if (f.Length > 0) s = s.Replace(f, cfg.RewriteTo[i]);
        }
        // Collapses repeated marks, folds a comma next to a full stop into the full stop, and
        // removes leading punctuation. For example, "，，好吃，。" becomes "好吃。".
        s = Regex.Replace(s, "，{2,}", "，");
        s = Regex.Replace(s, "。{2,}", "。");
        s = Regex.Replace(s, "、{2,}", "、");
        s = Regex.Replace(s, "，。", "。");
        s = Regex.Replace(s, "。，", "。");
        s = Regex.Replace(s, @"^[，。、；：？！\s]+", "");
        s = s.Trim();
        // Guarantees a final pause mark, so every polished line ends its breath.
        if (s.Length > 0 && !IsPause(s[s.Length - 1])) s += "。";
        return s;
    }

    /// <summary>语音门：去机械口 → 逐条断气 → 无话术时补缝 → 长段再补一条。</summary>
    public static string Polish(string line, int index = 0, ISet<string>? used = null, string kind = "")
    {
        // DeRobot runs first, so replacement words are in place before Breathe measures clause
        // lengths. Cleanup runs last, after every insertion.
        string t = DeRobot(line);
        if (t.Length == 0) return t;
        t = Breathe(t);
        // Weave runs only when the text has no connector yet. A line that already has one keeps it
        // as it is.
        if (CountConnectors(t) == 0) t = Weave(t, kind, used);
        // Long texts (150 or more spoken characters) that have exactly one connector get a second
        // 讲品 line, using the same used set.
        if (CountConnectors(t) == 1 && SpokenLen(t) >= 150) t = Weave(t, "讲品", used);
        return Cleanup(t);
    }

    /// <summary>
    /// Returns the first listed vocative that starts the text and is directly followed by a pause
    /// mark.
    /// </summary>
    private static string? LeadingVocative(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        foreach (string v in Cfg.Vocatives)
        {
            // 整词边界：呼语后面必须紧跟停顿标点才算。
            if (s.StartsWith(v, System.StringComparison.Ordinal) && s.Length > v.Length && IsPause(s[v.Length]))
                return v;
        }
        return null;
    }

    /// <summary>逐条过语音门；同一个呼语开头出现太多次就轮换。</summary>
    public static List<string> PolishBatch(IReadOnlyList<string> lines, string kind = "")
    {
        // First pass: count the leading vocatives in the raw lines. Any vocative reaching
        // VocativeRotateMin (3 by default) is marked for rotation.
        var outp = new List<string>();
        if (lines == null || lines.Count == 0) return outp;
        CoherenceCfg cfg = Cfg;
        var vocCount = new Dictionary<string, int>(System.StringComparer.Ordinal);
        foreach (string raw in lines)
        {
            string? v = LeadingVocative(raw);
            if (v != null)
            {
                vocCount.TryGetValue(v, out int n0);
                vocCount[v] = n0 + 1;
            }
        }
        var rotate = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (KeyValuePair<string, int> kv in vocCount)
            if (kv.Value >= cfg.VocativeRotateMin) rotate.Add(kv.Key);

        // One used set for the whole batch, so Weave does not repeat a connector line across
        // lines.
        var used = new HashSet<string>(System.StringComparer.Ordinal);
        int jStage = 0;
        foreach (string raw in lines)
        {
            string p = Polish(raw, jStage, used, kind);
            string? v = LeadingVocative(p);
            // The replacement is checked on the polished line. For example, with 7 vocatives and
            // line index 9, Vocatives[2] is used; if the line already starts with it, Vocatives[3]
            // is used instead.
            if (v != null && rotate.Contains(v) && cfg.Vocatives.Length > 1)
            {
                string next = cfg.Vocatives[jStage % cfg.Vocatives.Length];
                if (next == v) next = cfg.Vocatives[(jStage + 1) % cfg.Vocatives.Length];
                if (next != v) p = next + p.Substring(v.Length);
            }
            outp.Add(p);
            jStage++;
        }
        return outp;
    }

    /// <summary>
    /// This detects the same openers DeRobot strips, except that a space after the opener does not
    /// count here.
    /// </summary>
    private static bool HasRobotOpening(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        CoherenceCfg cfg = Cfg;
        foreach (string sigh in cfg.SighOpeners)
        {
            if (s.StartsWith(sigh, System.StringComparison.Ordinal) && s.Length > sigh.Length)
            {
                char nextc = s[sigh.Length];
                if (nextc == '，' || nextc == '、' || nextc == ',' || nextc == '。') return true;
            }
        }
        foreach (string phrase in cfg.TemplatePhrases)
            if (s.Contains(phrase, System.StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Counts every pause mark, ASCII and full-width, for the density check in StyleIssues.
    /// </summary>
    private static int CountPauseMarks(string s)
    {
        int n = 0;
        foreach (char ch in s)
            if (IsPause(ch)) n++;
        return n;
    }

    /// <summary>气口 / 念稿腔检查：一口气太长、叹气或模板开头、停顿太少。</summary>
    public static List<string> StyleIssues(string line)
    {
        var issues = new List<string>();
        string s = (line ?? "").Trim();
        // Text shorter than 8 characters is never checked.
        if (s.Length < 8) return issues;
        CoherenceCfg cfg = Cfg;
        foreach (string p in SplitClauses(s))
        {
            int len = SpokenLen(TrimTail(p));
            // Only the first clause over FlagClause (20 by default) is reported, with its first 12
            // characters.
            if (len > cfg.FlagClause)
            {
                issues.Add("一口气太长（" + len + " 字没换气）：" + Trunc(TrimTail(p), 12));
                break;
            }
        }
        if (HasRobotOpening(s)) issues.Add("模板腔/叹气开头（像念稿，不像在店里说话）");
        int total = SpokenLen(s);
        // Density applies only from 40 spoken characters up: pauses per 100 spoken characters must
        // reach MinDensityFlag. For example, 2 pauses in 50 characters is 4, which is below 6, so
        // it is flagged.
        if (total >= 40)
        {
            int pauses = CountPauseMarks(s);
            if (pauses * 100d / total < cfg.MinDensityFlag)
                issues.Add("气口太少（" + pauses + " 个停顿 / " + total + " 字）");
        }
        return issues;
    }

    // —— 检查：口播问题 ———————————————————

    private static readonly string[] FirstPerson =
    {
        "我家", "咱家", "我们家", "自己家", "我自己", "我亲自", "我敢", "我跟你说", "我跟你讲",
        "我给你", "我这儿", "我这边", "我这", "我盯着", "我收", "我进", "我挑", "我种", "我做",
        "我卖", "我尝", "我试", "我用", "我看过", "我保证", "我承诺", "我说到", "我问过", "我跑",
        "我去", "我守", "我天天", "我每天", "我拍胸脯", "我给你说死", "我拿", "我认", "我负责",
    };
    /// <summary>
    /// Inspect reports these as personal whereabouts or overreaching details.
    /// </summary>
    private static readonly string[] FakeIdentity =
    {
        "我盯着打包", "我盯着装箱", "我在新西兰", "看着牛羊肉", "我自己去收", "我去产地收",
        "我站在地头", "我下地", "我亲自去收", "我早上五点",
    };
    /// <summary>
    /// MechanicalFix rewrites each entry. "一般来说" and "通常情况下" are removed, "据…" phrases become
    /// "我跟你说", and the rest become "这批货".
    /// </summary>
    private static readonly string[] Narrator =
    {
        "这款产品", "这款商品", "该产品", "该商品", "本品", "产品采用", "产品主打",
        "据介绍", "据了解", "据悉", "厂家说", "厂家介绍", "官方介绍", "一般来说", "通常情况下",
    };
    /// <summary>
    /// Longer forms come before the shorter forms they contain ("以实际为准" before "为准", "应该是" before
    /// "应该"). This way Hit reports the fuller phrase, and MechanicalFix removes it whole.
    /// </summary>
    private static readonly string[] Vague =
    {
        "以实际为准", "以商品页为准", "以包装为准", "以门店为准", "以现场为准", "为准",
        "拿不准", "不确定", "说不准", "说不好", "不敢保证", "不敢说", "不敢承诺", "因人而异",
        "仅供参考", "自己参考", "看情况", "视情况", "不一定", "看个人", "每个人口味", "差不多",
        "应该是", "应该能", "应该吧", "大概是", "大概能", "大概", "应该", "可能", "也许", "或许",
        "好像", "似乎", "估计", "我猜", "按理说", "我觉得", "我个人认为", "我认为", "我感觉",
        "不替所有人下结论", "尝了才知道", "试了才知道", "不好说", "不敢打包票",
    };
    /// <summary>
    /// MechanicalFix drops every clause that contains one of these entries.
    /// </summary>
    private static readonly string[] TimeBound =
    {
        "刚上播", "刚开始播", "刚开播", "刚开张", "刚开门", "刚把货摆好", "刚把货理好",
        "今天最后一段", "今天就到这儿", "马上下播", "下播前", "今天最后一场", "今天最后",
        "这场一直播着", "一直播着", "随时都在", "随时进来都能听", "什么时候来都行", "永远有效",
    };
    /// <summary>
    /// Treated like TimeBound in MechanicalFix: any clause containing one of these is dropped.
    /// </summary>
    private static readonly string[] Dodge =
    {
        "按平台规则", "按平台规定", "平台规则来", "平台规定", "问客服", "问问客服", "问一下客服",
        "找客服", "联系客服", "咨询客服", "转人工", "人工客服", "让客服", "客服会处理", "客服帮您",
        "详情页有", "看商品页", "自己看详情", "商品页", "详情页", "看链接说明",
    };

    /// <summary>
    /// Returns the first mark in array order, not the earliest position in the text.
    /// </summary>
    private static string? Hit(string s, string[] marks)
    {
        foreach (string m in marks)
            if (s.Contains(m, System.StringComparison.Ordinal)) return m;
        return null;
    }

    /// <summary>
    /// Counts characters that are not punctuation, whitespace or symbols; digits and Han characters
    /// count. For example, "到手9.9元！" has 5.
    /// </summary>
    private static int SpokenLen(string s)
    {
        int n = 0;
        foreach (char ch in s)
            if (!char.IsPunctuation(ch) && !char.IsWhiteSpace(ch) && !char.IsSymbol(ch)) n++;
        return n;
    }

    /// <summary>
    /// Matches on substrings only, so any listed phrase anywhere in the line counts.
    /// </summary>
    public static bool HasFirstPerson(string line)
    {
        string s = line ?? "";
        foreach (string m in FirstPerson)
            if (s.Contains(m, System.StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>检查话术可读性问题（口播气口 + 口播话术口径）。</summary>
    public static List<string> Inspect(string line)
    {
        // Each category reports only its first hit, in the order checked here. Style issues come
        // last, and text under 2 characters returns nothing.
        var hits = new List<string>();
        string s = (line ?? "").Trim();
        if (s.Length < 2) return hits;
        string? h = Hit(s, Narrator);
        if (h != null) hits.Add("旁白腔（站在旁边解说）：" + h);
        h = Hit(s, Dodge);
        if (h != null) hits.Add("推责（把观众往外推）：" + h);
        h = Hit(s, TimeBound);
        if (h != null) hits.Add("只在某个时刻成立（整场轮播会重复）：" + h);
        h = Hit(s, Vague);
        if (h != null) hits.Add("模棱两可：" + h);
        h = ComplianceWords.Find(s);
        if (h != null) hits.Add("违规口径（同城团购不能说发货/快递）：" + h);
        string? fw = FrameworkService.Hit(s);
        if (fw != null) hits.Add("云端框架禁用词：" + fw);
        h = Hit(s, FakeIdentity);
        if (h != null) hits.Add("具体个人行踪 / 越权细节：" + h);
        hits.AddRange(StyleIssues(s));
        return hits;
    }

    /// <summary>
    /// True only when Inspect finds nothing, so a style issue alone also makes the line fail.
    /// </summary>
    public static bool IsGood(string line) => Inspect(line).Count == 0;

    /// <summary>
    /// 机械替换：把旁白 / 推责 / 含糊词换成门店口径：用「这批货」替掉「厂家 / 这款商品」。
    /// 只动语言（旁白→门店口径 / 推责→落到店），不动数字、盐度、国家、品牌（改事实交给模型）。
    /// </summary>
    public static string MechanicalFix(string line, int index = 0)
    {
        // If stripping framework hits empties the line, it falls back to the compliance fix alone.
        string s = FrameworkService.StripHits(ComplianceWords.Fix((line ?? "").Trim()));
        if (string.IsNullOrWhiteSpace(s)) s = ComplianceWords.Fix((line ?? "").Trim());
        if (s.Length == 0) return s;
        foreach (string w in Narrator)
            s = (w == "一般来说" || w == "通常情况下") ? s.Replace(w, "")
                : (w == "据介绍" || w == "据了解" || w == "据悉") ? s.Replace(w, "我跟你说")
                : (w == "厂家说" || w == "厂家介绍" || w == "官方介绍") ? s.Replace(w, "这批货")
                : s.Replace(w, "这批货");
        // "按平台规则来" is replaced before "按平台规则", so no stray "来" is left behind.
        s = s.Replace("按平台规则来", "店里给你兜着").Replace("按平台规则", "店里给你兜着")
             .Replace("按平台规定", "店里给你兜着").Replace("平台规定", "店里的规矩");
        foreach (string w in Vague) s = s.Replace(w, "");
        // Splits after ，。！？； with the marks kept, then drops every clause that contains a Dodge or
        // TimeBound mark. A clause broken only by "：" or "、" is kept or dropped as a whole.
        s = string.Concat(Regex.Split(s, "(?<=[，。！？；])")
            .Where(x => Hit(x, Dodge) == null && Hit(x, TimeBound) == null)).Trim();
        // Under 6 characters left, the whole line becomes a fixed store-responsibility line.
        if (s.Length < 6) s = "有啥问题到店找门店，店里负责到底。";
        // Removes a kinship title after "我", so "我大姐说" becomes "我说". The title is kept when the
        // next character would continue a kin word, such as "姐妹".
        s = Regex.Replace(s, @"我[一-龥](姐|哥|叔|姨|嫂|婶)(?![姐哥妹弟们夫])", "我");
        // Collapses the doubled pronouns that the earlier replacements can produce next to an
        // existing 我 or 咱.
        s = s.Replace("咱我给你", "我给你").Replace("咱我", "我").Replace("我我", "我");
        s = Regex.Replace(s, "，{2,}", "，");
        s = Regex.Replace(s, "。{2,}", "。");
        s = Regex.Replace(s, "、{2,}", "、");
        s = Regex.Replace(s, "^[，。、；：]+", "");
        s = s.Trim();
        // No used set is passed, so connector lines are not tracked across separate MechanicalFix
        // calls.
        s = Polish(s, index);
        return s;
    }

    /// <summary>打回 prompt：每条说清楚为什么坏，要求按要求重写。</summary>
    public static string RewriteAsk(List<string> badLines, List<List<string>> reasons)
    {
        // reasons[i] must line up with badLines[i], and reasons needs at least as many entries as
        // badLines, or indexing throws.
        var sb = new StringBuilder();
        sb.Append("下面 ").Append(badLines.Count).Append(" 条口播话术不合格。逐条改正后重新输出。\n");
        sb.Append("合格标准：① 少用第一人称，优先「咱们 / 这批货 / 到店」，不写个人行踪和越权细节；");
        sb.Append("② 笃定陈述，句末收住；③ 一个含糊词都不许有；④ 不推给别人、不念客服话术；");
        // The 12-character limit stated here matches the default MaxClause that Breathe enforces.
        sb.Append("⑤ 一句话不超过 12 个字，句与句之间用逗号留气口，别写一长串不停顿；");
        sb.Append("⑥ 不许用「哎 / 唉 / 诶」叹气开头，不许「这个货给你一样一样过一遍」这种念稿腔；");
        sb.Append("⑦ 讲完价可以接一句反问（你说这个划不划算），整段只许一处，不许句句都问。\n\n");
        for (int i = 0; i < badLines.Count; i++)
        {
            sb.Append("第").Append(i + 1).Append("条：").Append(badLines[i]).Append("\n");
            sb.Append("不合格原因：").Append(string.Join("；", reasons[i])).Append("\n");
        }
        sb.Append("\n要求：只重写上面这 ").Append(badLines.Count).Append(" 条，按原顺序输出；");
        sb.Append("事实、价格、规格、产地一个字不许改、不许编；每条一行，用 1. 2. 3. 编号，不要空行、不要解释。");
        return sb.ToString();
    }

    // —— 气口 / 口播话术的配置（可由 lexicon 覆盖）——

    private sealed class SlotRule
    {
        /// <summary>
        /// Kind only records the rule's name. Lookups in Weave go through the Slots key.
        /// </summary>
        public string Kind = "";
        public string[] Anchor = System.Array.Empty<string>();
        public string[] AlreadyHas = System.Array.Empty<string>();
        public string[] Lines = System.Array.Empty<string>();
    }

    private sealed class CoherenceCfg
    {
        /// <summary>
        /// Spoken length above which Breathe cuts a clause.
        /// </summary>
        public int MaxClause = 12;
        /// <summary>
        /// Spoken length of a clause above which StyleIssues reports it as too long for one breath.
        /// </summary>
        public int FlagClause = 20;
        /// <summary>
        /// Minimum size of each half in FindCut: raw characters for candidate range, spoken
        /// characters for the tail check.
        /// </summary>
        public int MinClause = 3;
        /// <summary>
        /// Minimum number of pauses per 100 spoken characters before StyleIssues flags too few
        /// pauses.
        /// </summary>
        public int MinDensityFlag = 6;
        public string[] SplitBefore = System.Array.Empty<string>();
        public string[] SplitAfter = System.Array.Empty<string>();
        public string[] SighOpeners = System.Array.Empty<string>();
        public string[] TemplatePhrases = System.Array.Empty<string>();
        public KeyValuePair<string, string>[] Bookish = System.Array.Empty<KeyValuePair<string, string>>();
        public string[] Vocatives = System.Array.Empty<string>();
        /// <summary>
        /// Number of lines a leading vocative must open in a batch before PolishBatch rotates it.
        /// </summary>
        public int VocativeRotateMin = 3;
        /// <summary>
        /// Paired by index with RewriteTo. Cleanup stops at the shorter of the two arrays.
        /// </summary>
        public string[] RewriteFrom = System.Array.Empty<string>();
        public string[] RewriteTo = System.Array.Empty<string>();
        /// <summary>
        /// Ordinal keys, so slot names match exactly as written in the defaults or connectors.json.
        /// </summary>
        public Dictionary<string, SlotRule> Slots = new Dictionary<string, SlotRule>(System.StringComparer.Ordinal);
    }
}
