/*
 * Rewrites reply text so it fits the live-stream scene. CategoryOf maps a scene id to a category,
 * and Replace applies that category's phrase map and then the generic map, with group-buy text
 * handled by ComplianceWords.Fix. Safe then splits the result into clauses and drops any clause
 * whose stripped text matches Risky, or HealthPromise when the question matches HealthAsk.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DallaTec.Data;

/// <summary>
/// 事实卡守卫：把当前直播场景撑不住的说法换掉或删掉。
/// 团购：发货/快递类 → 到店核销；电商：到店/核销类 → 下单收货；娱乐：不做卖货承诺；通用：去掉绝对化、无法兑现的承诺。
/// </summary>
public static class FactGuard
{
    public enum GuardCategory { Generic, Tuangou, Ecommerce, Entertainment }

    /// <summary>场景 id（含中文别名）→ 守卫类别；认不出来的按通用。</summary>
    public static GuardCategory CategoryOf(string? sceneId)
    {
        // Matching is on the trimmed, lower-cased id, so null or unknown ids fall to Generic.
        var s = (sceneId ?? "").Trim().ToLowerInvariant();
        return s switch
        {
            "douyin" or "tuangou" or "groupbuy" or "group_buy" or "local" or "团购" or "本地生活" or "抖音团购" => GuardCategory.Tuangou,
            "ecommerce" or "shop" or "mall" or "电商" or "带货" => GuardCategory.Ecommerce,
            "entertainment" or "ent" or "yule" or "娱乐" or "秀场" => GuardCategory.Entertainment,
            _ => GuardCategory.Generic,
        };
    }

    // 通用：绝对化 / 兜不住的承诺
    private static readonly (string bad, string good)[] GenericMap =
    {
        ("全网最低价", "很实惠的价"), ("全网最低", "很实惠"), ("史上最低", "很实惠"), ("最低价", "实惠价"),
        ("全网第一", "很受欢迎"), ("销量第一", "卖得很好"), ("全国第一", "很受欢迎"),
        ("百分之百", "真的"), ("100%", "真的"), ("绝对正品", "正品"), ("假一赔十", "正品有保障"), ("假一赔三", "正品有保障"),
        ("永久有效", "长期有效"), ("永不涨价", "这个价很实在"), ("零风险", "很放心"), ("无效退款", "有售后"),
        ("国家级", "正规"), ("最好的", "很好的"), ("最便宜", "很划算"),
    };

    // 团购场景的电商说法在 ComplianceWords 里（发货→到店提货等）
    private static readonly (string bad, string good)[] EcommerceMap =
    {
        ("到店不满意就不核销", "收到不满意可以申请售后"), ("到店不满意不核销", "收到不满意可以申请售后"),
        ("不满意不核销", "不满意可以申请售后"), ("不满意就不核销", "不满意可以申请售后"),
        ("到店核销", "下单收货"), ("到店自提", "下单收货"), ("到店提货", "收货"),
        ("先买券", "先下单"), ("买券", "下单"), ("团购券", "商品"), ("核销", "收货"),
    };

    /// <summary>
    /// Order matters: longer phrases come before their parts, so 先买券 becomes 先点关注 before 买券 is
    /// tried. An empty replacement deletes the phrase, and ApplyMap collapses the doubled comma
    /// this can leave.
    /// </summary>
    private static readonly (string bad, string good)[] EntertainmentMap =
    {
        ("不满意不核销", ""), ("不满意就不核销", ""), ("赶紧下单", "点点关注"), ("抓紧下单", "点点关注"),
        ("先买券", "先点关注"), ("买券", "点关注"), ("下单", "点关注"), ("小黄车", "直播间"), ("链接", "直播间"),
    };

    // 编不出来也兜不住的事实：疗效、编造的苦情/倒计时、冒充的资质
    private static readonly Regex Risky = new(
        "治疗|治病|治愈|根治|抗癌|防癌|降血压|降血糖|降血脂|药到病除|包治|减肥|" +
        "厂家倒闭|工厂倒闭|亏本清仓|清仓跑路|最后一天|最后一批|欠债|家里有人生病|嗓子哑了|熬夜没睡|" +
        "国家认证|央视推荐|明星同款|官方指定",
        RegexOptions.Compiled);

    // 问的是身体 / 特殊人群时，「放心吃」这类打包票不能说
    private static readonly Regex HealthAsk = new("孕妇|怀孕|糖尿病|血糖|血压|过敏|病人|生病|吃药|婴儿|宝宝能", RegexOptions.Compiled);
    private static readonly Regex HealthPromise = new("放心吃|随便吃|都能吃|可以吃|能吃|没问题|不影响", RegexOptions.Compiled);

    /// <summary>按类别换掉撑不住的说法（不删句）。</summary>
    public static string Replace(string text, GuardCategory cat)
    {
        var s = text ?? "";
        if (s.Length == 0) return s;
        switch (cat)
        {
            case GuardCategory.Tuangou: s = ComplianceWords.Fix(s); break;
            case GuardCategory.Ecommerce: s = ApplyMap(s, EcommerceMap); break;
            case GuardCategory.Entertainment: s = ApplyMap(s, EntertainmentMap); break;
        }
        return ApplyMap(s, GenericMap);
    }

    /// <summary>Replace 之后，再逐句删掉编造的事实（疗效、苦情、冒充资质；被问到身体情况时的打包票）。全删光返回空串。</summary>
    public static string Safe(string text, string? question = null, GuardCategory cat = GuardCategory.Generic)
    {
        var s = Replace(text ?? "", cat);
        if (s.Length == 0) return s;
        var healthAsk = !string.IsNullOrWhiteSpace(question) && HealthAsk.IsMatch(question);
        var kept = new StringBuilder();
        var dropped = 0;
        foreach (var clause in SplitClauses(s))
        {
            var plain = EmotionMarkup.Strip(clause);
            // Tags are stripped before matching so a tag inside a phrase cannot hide it, while the
            // kept clause keeps its tags.
            if (Risky.IsMatch(plain) || (healthAsk && HealthPromise.IsMatch(plain))) { dropped++; continue; }
            kept.Append(clause);
        }
        // With nothing dropped, the replaced text is returned as is, without trimming.
        if (dropped == 0) return s;
        var outText = kept.ToString().Trim().TrimStart('，', ',', '、', '；', ';');
        LogService.Info("[事实卡守卫] 删掉 " + dropped + " 句兜不住的说法");
        // If what remains is only tags, an empty string is returned.
        return EmotionMarkup.Strip(outText).Trim().Length == 0 ? "" : outText;
    }

    private static string ApplyMap(string s, (string bad, string good)[] map)
    {
        foreach (var (bad, good) in map)
            if (s.Contains(bad, StringComparison.Ordinal)) s = s.Replace(bad, good);
        // Collapsing is a single pass, so three commas in a row become two.
        return s.Replace("，，", "，");
    }

    // 按句末标点切（标点留在句尾）
    private static IEnumerable<string> SplitClauses(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in s)
        {
            sb.Append(ch);
            // The terminator stays with its clause, so joining kept clauses restores the original
            // punctuation; a trailing piece without one is still yielded.
            if ("。！？；!?;\n".IndexOf(ch) >= 0) { yield return sb.ToString(); sb.Clear(); }
        }
        if (sb.Length > 0) yield return sb.ToString();
    }
}
