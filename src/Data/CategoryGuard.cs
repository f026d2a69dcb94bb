/*
 * Screens product text for a live-sales script in two stages. CategoryGuard maps a product name to
 * a category by substring match against a keyword table. It then runs phrase rules over a script
 * and returns each hit, and Blocked reduces those hits to a yes/no. Its tables come from a JSON
 * profile when one is found and parses, otherwise from built-in lists, and are cached in shared
 * static state for 30 seconds. CertainGuard rewrites a reply clause by clause, drops hedging or
 * evasive clauses, and keeps what is left if enough survives, otherwise it substitutes a rotating
 * closing line. Either way the result is normalised for speech and may get a short affirmative
 * prefix matched to the viewer's question.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace DallaTec.Data;

/// <summary>
/// Each field starts as an empty string, so a fresh instance holds no nulls until a caller assigns
/// one.
/// </summary>
public sealed class CastDeviceInfo
{
    public string Key = "";

    public string Name = "";

    public string Kind = "";

    public string Ip = "";

    public string Model = "";

    public string ControlUrl = "";

    public string Source = "";
}

/// <summary>品类准入闸门。口径主源是 config/category_profiles.json（30 秒内复用，过期重读），内置词典兜底；关键词命中取最长，同长取优先级高的。</summary>
public static class CategoryGuard
{
    /// <summary>
    /// Lk guards loading only; Classify and Scan iterate the lists outside it, and the loader swaps
    /// in whole new lists instead of editing existing ones.
    /// </summary>
    private static readonly object Lk = new();
    private static List<Cat> _cats = new();
    private static List<Rule> _rules = new();
    private static string _fallbackKey = "unknown";
    private static string _fallbackName = "未识别品类";
    /// <summary>
    /// MinValue means "never loaded"; Reload sets it back to force a reread.
    /// </summary>
    private static DateTime _loadedAt = DateTime.MinValue;
    /// <summary>
    /// Holds either "builtin" or the full path of the profile that loaded without an exception.
    /// </summary>
    private static string _source = "builtin";

    public sealed class Hit
    {
        public string Word { get; set; } = "";
        public string Rule { get; set; } = "";
        /// <summary>
        /// Blocked compares this level case-insensitively against "block".
        /// </summary>
        public string Level { get; set; } = "block";
        public string Category { get; set; } = "";
        public string CategoryName { get; set; } = "";
    }

    private sealed class Cat { public string Key = ""; public string Name = ""; public int Priority; public string[] Match = Array.Empty<string>(); }
    /// <summary>
    /// Scan skips this rule for every category listed in Only; Words are matched as ordinal
    /// substrings.
    /// </summary>
    private sealed class Rule { public string Id = ""; public string Level = "block"; public HashSet<string> Only = new(StringComparer.OrdinalIgnoreCase); public string[] Words = Array.Empty<string>(); }

    public static string Source { get { return _source; } }

    private static void EnsureLoaded()
    {
        lock (Lk)
        {
            // Reuses the tables while they are non-empty and under 30 seconds old. Built-in
            // categories are never empty, so in practice only age triggers a reread.
            if (_cats.Count > 0 && (DateTime.UtcNow - _loadedAt).TotalSeconds < 30) return;
            // Every reload starts from the built-ins. A profile section that is missing, or a file
            // that fails, therefore falls back to built-in values rather than to an earlier load.
            _cats = BuiltinCats(); _rules = BuiltinRules(); _fallbackKey = "unknown"; _fallbackName = "未识别品类"; _source = "builtin";
            string? cfg = FindConfig();
            if (cfg != null)
            {
                try { LoadFile(cfg); _source = cfg; } catch { }
            }
            // Stamped even after a failed parse, so a broken file is retried only after another 30
            // seconds.
            _loadedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Clearing the timestamp makes the following EnsureLoaded reread; the lock is released and
    /// retaken between the two steps.
    /// </summary>
    public static void Reload() { lock (Lk) _loadedAt = DateTime.MinValue; EnsureLoaded(); }

    private static string? FindConfig()
    {
        try
        {
            DirectoryInfo? d = new DirectoryInfo(AppContext.BaseDirectory);
            // Checks the base directory and up to seven of its ancestors, taking the first
            // config/category_profiles.json found, before trying AppDb.DataDir.
            for (int i = 0; i < 8 && d != null; i++, d = d.Parent)
            {
                string p = Path.Combine(d.FullName, "config", "category_profiles.json");
                if (File.Exists(p)) return p;
            }
            string p2 = Path.Combine(AppDb.DataDir, "category_profiles.json");
            if (File.Exists(p2)) return p2;
        }
        catch { }
        // Any path or IO error ends the search here, which leaves the built-in tables in use.
        return null;
    }

    /// <summary>
    /// Reads the whole file as UTF-8. Malformed JSON throws out to EnsureLoaded's catch before any
    /// static field is changed.
    /// </summary>
    private static void LoadFile(string path)
    {
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8));
        JsonElement root = doc.RootElement;
        var cats = new List<Cat>();
        if (root.TryGetProperty("categories", out JsonElement cArr) && cArr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in cArr.EnumerateArray())
            {
                // A missing or non-string key or name becomes "", and a missing or non-integer
                // priority becomes 0.
                var c = new Cat { Key = Str(e, "key"), Name = Str(e, "name"), Priority = Int(e, "priority") };
                // Null and empty match words are dropped, and categories without a key are
                // discarded below.
                if (e.TryGetProperty("match", out JsonElement m) && m.ValueKind == JsonValueKind.Array)
                    c.Match = m.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray();
                if (c.Key.Length > 0) cats.Add(c);
            }
        }
        var rules = new List<Rule>();
        if (root.TryGetProperty("rules", out JsonElement rArr) && rArr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in rArr.EnumerateArray())
            {
                var r = new Rule { Id = Str(e, "id"), Level = Str(e, "level") };
                // A rule with no level string is treated as blocking.
                if (r.Level.Length == 0) r.Level = "block";
                // Whitespace-only entries are ignored, and the set compares keys
                // case-insensitively.
                if (e.TryGetProperty("only", out JsonElement o) && o.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement x in o.EnumerateArray()) if (!string.IsNullOrWhiteSpace(x.GetString())) r.Only.Add(x.GetString()!);
                if (e.TryGetProperty("words", out JsonElement w) && w.ValueKind == JsonValueKind.Array)
                    r.Words = w.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray();
                if (r.Id.Length > 0) rules.Add(r);
            }
        }
        if (root.TryGetProperty("fallback", out JsonElement fb) && fb.ValueKind == JsonValueKind.Object)
        {
            string k = Str(fb, "key"), n = Str(fb, "name");
            if (k.Length > 0) _fallbackKey = k;
            if (n.Length > 0) _fallbackName = n;
        }
        // A section with no valid entries keeps the built-in list; otherwise the file's list
        // replaces it entirely, with no merging.
        if (cats.Count > 0) _cats = cats;
        if (rules.Count > 0) _rules = rules;
    }

    /// <summary>
    /// Returns "" when the property is absent or not a string, so callers need only length checks.
    /// </summary>
    private static string Str(JsonElement e, string name) { return e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : ""; }
    /// <summary>
    /// Fractional numbers and numbers outside the int range read as 0.
    /// </summary>
    private static int Int(JsonElement e, string name) { return e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : 0; }

    /// <summary>
    /// Picks the category whose matching keyword is longest; on equal length the higher Priority
    /// wins, and on a full tie the earlier category stays. With built-ins, "贝贝南瓜" matches
    /// vegetable's "贝贝南瓜" (4) over fruit's "瓜" (1). "鱼丸" matches seafood "鱼" (1, 95) and
    /// frozen_meat "丸" (1, 94), giving seafood.
    /// </summary>
    public static (string key, string name) Classify(string? product)
    {
        EnsureLoaded();
        // Null or blank input returns the fallback pair without any matching.
        string p = (product ?? "").Trim(); if (p.Length == 0) return (_fallbackKey, _fallbackName);
        // The (-1, -1) start lets any real match of length 1 or more win.
        Cat? best = null; (int a, int b) best2 = (-1, -1);
        foreach (Cat c in _cats) foreach (string w in c.Match)
        {
            if (w.Length == 0) continue;
            if (!p.Contains(w, StringComparison.Ordinal)) continue;
            (int, int) sc = (w.Length, c.Priority);
            if (sc.Item1 > best2.Item1 || (sc.Item1 == best2.Item1 && sc.Item2 > best2.Item2)) { best2 = sc; best = c; }
        }
        if (best != null) return (best.Key, best.Name);
        return (_fallbackKey, _fallbackName);
    }

    /// <summary>
    /// Adds one Hit per matching word per applicable rule, all tagged with the product's category.
    /// With built-ins, text "甜度高" yields nothing for product "苹果" (fruit is in sweetness's Only)
    /// but one sweetness hit for "水饺".
    /// </summary>
    public static List<Hit> Scan(string? product, string? text)
    {
        var outl = new List<Hit>();
        // Blank text returns an empty list before any config is loaded.
        if (string.IsNullOrWhiteSpace(text)) return outl;
        EnsureLoaded();
        var (ck, cn) = Classify(product);
        foreach (Rule rule in _rules)
        {
            if (rule.Only.Contains(ck)) continue;
            foreach (string w in rule.Words)
            {
                if (w.Length == 0) continue;
                if (text.Contains(w, StringComparison.Ordinal)) outl.Add(new Hit { Word = w, Rule = rule.Id, Level = rule.Level, Category = ck, CategoryName = cn });
            }
        }
        return outl;
    }

    /// <summary>
    /// Hits with any level other than "block" are reported by Scan but do not block.
    /// </summary>
    public static bool Blocked(string? product, string? text)
    {
        return Scan(product, text).Any(h => string.Equals(h.Level, "block", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Short keywords such as "米", "鱼" and "券" match broadly; longer keywords in other categories
    /// override them through the length-first rule in Classify.
    /// </summary>
    private static List<Cat> BuiltinCats()
    {
        return new List<Cat>
        {
            new Cat { Key="pastry", Name="速冻面点（水饺/汤包/馄饨）", Priority=100, Match=new[]{"水饺","饺子","汤包","灌汤包","馄饨","包子","烧麦","春卷","汤圆"} },
            new Cat { Key="seafood", Name="水产海鲜（冻品）", Priority=95, Match=new[]{"带子","大黄鱼","鳕鱼","红鱼","虾滑","虾","蟹","蛤","海参","鲍","鱼"} },
            new Cat { Key="frozen_meat", Name="冻品肉类（肉卷/丸滑）", Priority=94, Match=new[]{"羊肉","肥牛","牛肉丸","牛筋丸","肉卷","牛肉","培根","香肠","丸"} },
            new Cat { Key="drink", Name="饮品", Priority=96, Match=new[]{"卡瓦斯","山泉","饮用水","原浆","饮料","蜂蜜水"} },
            new Cat { Key="bee", Name="蜂产品", Priority=88, Match=new[]{"蜂蜜","蜂巢","蜂王浆","蜂胶","蜂四汇","蜜"} },
            new Cat { Key="health", Name="保健食品", Priority=98, Match=new[]{"软胶囊","保健食品","蓝帽"} },
            new Cat { Key="herb", Name="药食同源", Priority=90, Match=new[]{"黄精","药材","膏方","九蒸九晒"} },
            new Cat { Key="coupon", Name="代金券 / 服务", Priority=99, Match=new[]{"代金券","优惠券","券"} },
            new Cat { Key="grain", Name="粮油米面（原粮）", Priority=70, Match=new[]{"米粉","大米","米","面粉","杂粮","豆"} },
            new Cat { Key="sauce", Name="酱料 / 熟食", Priority=66, Match=new[]{"辣椒酱","油蛤","酱","下饭"} },
            new Cat { Key="fruit", Name="鲜果", Priority=50, Match=new[]{"蜜柚","苹果","梨","黄金瓜","瓜","橙","柚","桃","葡萄","枣","柿","草莓","蓝莓","沙棘果","水果"} },
            new Cat { Key="vegetable", Name="蔬菜", Priority=49, Match=new[]{"贝贝南瓜","南瓜","辣椒","蔬菜","番茄","土豆","黄瓜","山药"} },
        };
    }

    /// <summary>
    /// Every built-in rule blocks; only a profile can introduce other levels.
    /// </summary>
    private static List<Rule> BuiltinRules()
    {
        return new List<Rule>
        {
            new Rule { Id="agronomy", Level="block", Only=new HashSet<string>(new[]{"fruit","vegetable","grain","herb"},StringComparer.OrdinalIgnoreCase), Words=new[]{"昼夜温差","日照","光照","糖分","沙土地","沙壤土","海拔","坡地","挂果","授粉","开花","老树","新树","采摘","现摘","现挖","刚出土","树上熟","一茬","下一茬","下市","产季","应季","当季","果蒂","果面","果霜","土壤"} },
            new Rule { Id="sweetness", Level="block", Only=new HashSet<string>(new[]{"fruit","bee"},StringComparer.OrdinalIgnoreCase), Words=new[]{"甜度","甜不甜","攒糖","上糖"} },
            new Rule { Id="origin_logistics", Level="block", Only=new HashSet<string>(new[]{"fruit","vegetable","grain","bee"},StringComparer.OrdinalIgnoreCase), Words=new[]{"基地直拉","整车","田间","地头","果园","大棚","产地直采","从基地拉","基地发","产地直供","产地拉"} },
            new Rule { Id="fresh_live", Level="block", Only=new HashSet<string>(new[]{"seafood"},StringComparer.OrdinalIgnoreCase), Words=new[]{"活鲜","现捞","活蹦乱跳","刚上岸","船冻"} },
            new Rule { Id="processed", Level="block", Only=new HashSet<string>(new[]{"pastry","frozen_meat"},StringComparer.OrdinalIgnoreCase), Words=new[]{"手工包制","锁汁","皮薄馅大","速冻","冷库直出"} },
            new Rule { Id="herb_medical", Level="block", Only=new HashSet<string>(new[]{"herb"},StringComparer.OrdinalIgnoreCase), Words=new[]{"九蒸九晒"} },
        };
    }
}

/// <summary>话术确定性护栏：逐句删掉推诿 / 含糊 / 自相矛盾的句子，删完还够长就保留剩余内容，
/// 删空或命中非答案句就换成确定的成交收口，不把含糊说法原样播出去。</summary>
public static class CertainGuard
{
    /// <summary>
    /// Every NonAnswer mark also appears here, which is why Fix checks NonAnswer only on clauses it
    /// has already removed.
    /// </summary>
    private static readonly string[] Dodge = new[]
    {
        "问客服", "问问客服", "问一下客服", "问下客服", "客服问问", "客服确认", "客服核实", "客服答复",
        "私信", "联系客服", "咨询客服", "找客服", "转人工", "人工客服", "找人工", "让客服", "客服帮您", "客服在线", "客服帮您参考", "帮您问下", "帮您问问",
        "商品页", "详情页", "看链接说明", "以商品页", "按平台规则", "平台规则", "按规则来", "平台会处理", "平台会退", "您是想问", "打在公屏上", "打在公屏", "主播帮您看", "帮您看哈",
    };

    /// <summary>
    /// A clause is dropped if any mark appears anywhere in it, even inside a longer word.
    /// </summary>
    private static readonly string[] Vague = new[]
    {
        "拿不准", "不确定", "说不准", "说不好", "不敢保证", "不敢说", "我也不敢", "不敢承诺",
        "差不多", "应是", "应该是", "应该能", "应该吧", "大概是", "大概能", "大概",
        "可能", "也许", "或许", "好像", "似乎", "估计", "我猜", "按理说", "一般来说",
        "以实际为准", "为准", "看情况", "不一定", "视情况", "因人而异", "因人而", "口味因人", "各人口味", "看个人", "每个人口味",
        "参考着来", "仅供参考", "自己参考", "试吃看看",
    };

    /// <summary>兜底收口（轮换使用，避免同场复读），都带「不满意不核销」的成交条款。</summary>
    private static readonly string[] Fallback = new[]
    {
        "好！您放心，咱家这个错不了；先买券，到店不满意就不核销，您没有任何损失。",
        "好！这个您放心拿，咱家的货我敢拍胸脯；买完直接到店，不满意就不核销，零损失。",
        "好！咱家做的就是回头客生意，放心拍；到店不满意不核销，您没有任何损失。",
        "好！这个我给您说死，咱家从来不拿次货充数；来买券，到店您自己看，不满意不核销。",
        "好！您就别犹豫了，先买券，到店觉得不合适就不核销，一分钱不损失。",
        "好！放心买，到店您说了算，不满意不核销，您没有任何损失。",
    };

    /// <summary>体验类关键词：被删掉的句子里含这些时，在剩余内容后补上到店试吃的成交条款。</summary>
    private static readonly string[] TasteKeys = new[]
    {
        "甜不甜", "甜吗", "甜度", "辣不辣", "辣度", "好不好吃", "好吃", "口感", "味道", "新鲜", "值不值",
    };

    /// <summary>含这些说法时补肯定开头会变成错话，不补。</summary>
    private static readonly string[] NoAffirm = new[] { "这场没上", "这场只讲", "没对上号", "不混着讲", "今天没有", "这场没有" };
    /// <summary>非答案句：命中则整段改走兜底收口。</summary>
    private static readonly string[] NonAnswer = new[] { "您是想问", "打在公屏上", "打在公屏", "主播帮您看", "帮您看哈" };

    /// <summary>
    /// Advanced atomically, so concurrent calls take successive Fallback lines; the first call uses
    /// index 1.
    /// </summary>
    private static int _turn;

    /// <summary>
    /// Appended before Tidy runs, so its "您" comes out as "你".
    /// </summary>
    public const string TasteLine = "来买券啊，买了券直接到店，能试吃的咱给您试吃、不能试吃的您看实物；如果不满意，咱就不核销，您没有任何损失";

    /// <summary>
    /// Example: "这款饺子皮薄馅足，口感可能偏软。" with question "好吃吗". The second clause holds "可能" and is
    /// dropped, and the 8-character remainder passes. Because the dropped clause held "口感",
    /// TasteLine is appended, and the result gets the prefix "好吃！".
    /// </summary>
    public static string Fix(string text, string question = "")
    {
        // ComplianceWords.Fix runs on the whole text first, and an empty result is returned
        // unchanged.
        string s = ComplianceWords.Fix((text ?? "").Trim());
        if (s.Length == 0) return s;

        // 逐句判：含推诿 / 含糊 / 自相矛盾就丢掉，含非答案句则整段改走兜底。
        // 必须逐句——整段命中会误删其余正常的介绍。
        var kept = new List<string>();
        bool hitVague = false;
        var removed = new System.Text.StringBuilder();
        bool hitNonAnswer = false;
        foreach (string raw in SplitClauses(s))
        {
            string c = raw;
            if (c.Trim().Length == 0) continue;
            // A removed clause is kept in removed for the taste check; a NonAnswer mark in it
            // sends the whole reply to Fallback.
            if (Hits(c, Dodge) || Hits(c, Vague) || SelfContradict(c)) { hitVague = true; removed.Append(c); if (Hits(c, NonAnswer)) hitNonAnswer = true; continue; }
            kept.Add(c);
        }

        // Clauses keep their own punctuation, so concatenation rebuilds the text minus the dropped
        // clauses.
        string joined = Speech(Tidy(string.Concat(kept)));
        // Under 6 characters goes to Fallback even when nothing was removed, so a bare "好的" is
        // replaced as well.
        if (joined.Length >= 6 && !hitNonAnswer)
        {
            // 被删的是体验类回答时，补上到店试吃的成交条款。
            if (Hits(removed.ToString(), TasteKeys))
                return Affirm(question, Speech(Tidy(joined + "；" + TasteLine)));
            return Affirm(question, joined);
        }
        int idx = Math.Abs(Interlocked.Increment(ref _turn)) % Fallback.Length;
        // Logs only when a clause was actually removed; short replies replaced without removal are
        // not logged.
        if (hitVague) LogService.Warn("[确定性闸门] 含含糊/推诿句，已换成确定收口：" + Clip(s));
        return Affirm(question, Speech(Fallback[idx]));
    }

    /// <summary>自相矛盾：同一句里含「主播」，又提到试吃 / 尝 / 替您 / 帮您吃。</summary>
    private static bool SelfContradict(string clause)
    {
        string s = clause ?? "";
        // A clause without "主播" never counts. With it, a bare "尝" also matches inside words such
        // as "尝试".
        if (s.IndexOf("主播", StringComparison.Ordinal) < 0) return false;
        if (s.IndexOf("试吃", StringComparison.Ordinal) >= 0 || s.IndexOf("尝", StringComparison.Ordinal) >= 0 ||
            s.IndexOf("替您", StringComparison.Ordinal) >= 0 || s.IndexOf("帮您吃", StringComparison.Ordinal) >= 0)
            return true;
        return false;
    }

    /// <summary>口播洗句：破折号 / 省略号 / 波浪号换成逗号，合并重复标点，再去掉句尾语气助词。</summary>
    public static string Speech(string s)
    { 
        // "——" is replaced before "—" so a double dash becomes one comma, not two.
        string a = s ?? "";
        if (a.Length == 0) return a;
        a = a.Replace("——", "，").Replace("—", "，").Replace("–", "，")
              .Replace("……", "，").Replace("…", "，").Replace("～", "，").Replace("~", "，")
              .Replace("，，", "，").Replace("。，", "。").Replace("，。", "。");
        // Runs after the replacements so clause splitting sees the new commas.
        a = TrimTailParticles(a);
        return a.Trim();
    }

    /// <summary>逐句去掉句尾的语气助词；问号结尾或以「吗 / 呢」结尾的疑问句不动。</summary>
    private static string TrimTailParticles(string t)
    {
        var sb = new System.Text.StringBuilder();
        foreach (string raw in SplitClauses(t))
        {
            // Only sentence-ending marks count as a tail. A clause ending in a comma or 、 keeps
            // that mark as its last body character, so a particle before it is not stripped.
            string tail = raw.Length > 0 && "。！？；.!?;".IndexOf(raw[raw.Length - 1]) >= 0 ? raw[raw.Length - 1].ToString() : "";
            string body = tail.Length > 0 ? raw.Substring(0, raw.Length - 1) : raw;
            // Questions keep their particles, judged by a question mark or a body ending in 吗 or
            // 呢.
            bool question = tail == "？" || tail == "?" || body.EndsWith("吗") || body.EndsWith("呢");
            if (!question && body.Length >= 2)
            {
                // Strips particles but always keeps at least one character: "好吃哈！" becomes "好吃！"
                // and "哈哈！" becomes "哈！".
                string x = body;
                while (x.Length >= 2 && TailParticles.IndexOf(x[x.Length - 1]) >= 0) x = x.Substring(0, x.Length - 1);
                if (x.Length != body.Length) x = x.TrimEnd('，', ',', '、');
                body = x;
            }
            sb.Append(body).Append(tail);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 吗 and 呢 are not in this set; they mark a clause as a question instead.
    /// </summary>
    private const string TailParticles = "哈呗嘛咯啦呀呐喔哦嗷喽咧";

    /// <summary>按问句在开头补肯定词（如「甜！」）；命中 NoAffirm、已带同一开头或问句无对应开头时不补。</summary>
    private static string Affirm(string question, string text)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0) return t;
        // NoAffirm is checked against the answer, not the question.
        if (Hits(t, NoAffirm)) return t;
        string head = AffirmHead(question ?? "");
        // Avoids doubling a prefix when the answer already opens with it, such as "甜！".
        if (head.Length == 0 || t.StartsWith(head, StringComparison.Ordinal)) return t;
        return head + t;
    }

    /// <summary>
    /// The first matching test wins, so a question containing both "甜不甜" and "好不好吃" gets "甜！".
    /// </summary>
    private static string AffirmHead(string q)
    {
        if (q.Length == 0) return "";
        if (q.Contains("甜不甜") || q.Contains("甜吗") || q.Contains("甜度")) return "甜！";
        if (q.Contains("酸不酸") || q.Contains("酸吗")) return "不酸！";
        if (q.Contains("辣不辣") || q.Contains("辣吗")) return "够味！";
        if (q.Contains("好不好吃") || q.Contains("好吃吗") || q.Contains("好吃")) return "好吃！";
        if (q.Contains("新不新鲜") || q.Contains("新鲜")) return "新鲜！";
        if (q.Contains("值不值") || q.Contains("划算")) return "值！";
        return "";
    }

    /// <summary>
    /// Ordinal substring test that stops at the first mark found; an empty marks array gives false.
    /// </summary>
    private static bool Hits(string s, string[] marks)
    {
        foreach (string m in marks) if (s.IndexOf(m, StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Each clause keeps its closing mark, so "甜，可能酸。" becomes "甜，" and "可能酸。". "\r\n" yields
    /// separate "\r" and "\n" pieces, which Fix skips as blank.
    /// </summary>
    private static List<string> SplitClauses(string s)
    {
        var list = new List<string>();
        var buf = new System.Text.StringBuilder();
        foreach (char ch in s)
        {
            buf.Append(ch);
            if (ch is '。' or '！' or '？' or '；' or '!' or '?' or ';' or ',' or '，' or '、' or '\n' or '\r')
            {
                list.Add(buf.ToString()); buf.Clear();
            }
        }
        if (buf.Length > 0) list.Add(buf.ToString());
        return list;
    }

    /// <summary>
    /// Turns every "您" into "你" and trims trailing separators so kept text never ends on a comma.
    /// </summary>
    private static string Tidy(string s)
    {
        return (s ?? "").Trim().Replace("（）", "").Replace("()", "")
            .Replace("，，", "，").Replace("。。", "。").Replace("您", "你").TrimEnd('，', '、', ',', '；', ';', ' ', '\r', '\n').Trim();
    }

    /// <summary>
    /// Shortens text for the log to 40 characters plus an ellipsis.
    /// </summary>
    private static string Clip(string s)
    {
        s = (s ?? "").Trim();
        return s.Length <= 40 ? s : s.Substring(0, 40) + "…";
    }
}
