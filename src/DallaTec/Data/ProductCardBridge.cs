/*
 * Gathers product data from JSON arguments, attribute dictionaries or "key: value" text into one
 * case-insensitive map with normalized keys. Build then picks each card field by synonym and lets
 * ProductKnowledge fill in taboo and scene data. BuildPromptBlock renders the card as a labelled
 * prompt section followed by fixed usage rules. ApplyOutput and PolishLongformBatch run generated
 * text through ToneGate inspection, polishing and mechanical fixes, and batches also go through
 * LongformGate. Exceptions from these gates are swallowed, so callers always get text back.
 * LastLongformReport is static state that each successful batch overwrites.
 */
using System.Text;
using System.Text.Json;

namespace DallaTec.Data;

public static class ProductCardBridge
{
    /// <summary>
    /// A value longer than this is cut to 1200 characters and a truncation notice is appended to
    /// it.
    /// </summary>
    private const int MaxFieldChars = 1200;

    /// <summary>
    /// ReadObject on the root flattens nested objects under dotted keys such as "card.name", which
    /// match no field. The explicit reads of card, productCard, attrs and fields with no prefix map
    /// their keys to the plain field names. Put keeps the first non-empty value, so a top-level key
    /// wins over the same key inside these objects. A non-object argument yields a card built from
    /// no data.
    /// </summary>
    public static ProductCardInfo FromJson(JsonElement args)
    {
        var flat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string product = "";
        if (args.ValueKind == JsonValueKind.Object)
        {
            ReadObject(args, flat, null);
            if (args.TryGetProperty("card", out var card) && card.ValueKind == JsonValueKind.Object) ReadObject(card, flat, null);
            if (args.TryGetProperty("productCard", out var pc) && pc.ValueKind == JsonValueKind.Object) ReadObject(pc, flat, null);
            if (args.TryGetProperty("attrs", out var ap) && ap.ValueKind == JsonValueKind.Object) ReadObject(ap, flat, null);
            if (args.TryGetProperty("fields", out var fp) && fp.ValueKind == JsonValueKind.Object) ReadObject(fp, flat, null);
            // The top-level "product" string is used only when no name key was found.
            product = Get(args, "product");
        }
        return Build(flat, product);
    }

    /// <summary>
    /// A null dictionary still yields a card, filled only from the product name and the knowledge
    /// rules.
    /// </summary>
    public static ProductCardInfo FromAttrs(IReadOnlyDictionary<string, string>? attrs, string product = "")
    {
        var flat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (attrs is not null)
            foreach (var kv in attrs) Put(flat, kv.Key, kv.Value);
        return Build(flat, product ?? "");
    }

    public static ProductCardInfo FromContent(string? title, string? content)
    {
        var flat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in (content ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Strips leading bullet marks such as "-", "·" or "*" before the colon search.
            var line = (raw ?? "").Trim().TrimStart('-', '·', '*').Trim();
            if (line.Length == 0) continue;
            // A full-width colon takes priority over an ASCII one anywhere in the line. "产地：云南"
            // gives key 产地 and value 云南.
            int colon = line.IndexOf('：');
            if (colon < 0) colon = line.IndexOf(':');
            // A colon at the start or the end of the line means there is no key or no value, so
            // the line is skipped.
            if (colon > 0 && colon < line.Length - 1) Put(flat, line[..colon].Trim(), line[(colon + 1)..].Trim());
        }
        return Build(flat, title ?? "");
    }

    /// <summary>
    /// Fields are emitted in a fixed order, and Add drops blank ones.
    /// </summary>
    public static string BuildPromptBlock(ProductCardInfo? card)
    {
        if (card is null || !card.HasCard) return "";
        var sb = new StringBuilder();
        sb.Append("【商品卡事实来源 · 唯一口径】\n");
        Add(sb, "品名", card.Name);
        Add(sb, "产地", card.Origin);
        Add(sb, "规格", card.Spec);
        Add(sb, "到手价", card.Price);
        Add(sb, "价签价", card.ListPrice);
        // The rule about the list price is added only when the card has a list price.
        if (!string.IsNullOrWhiteSpace(card.ListPrice))
            sb.Append("价签价只用来讲「别人家卖多少 / 这货值多少」，⛔ 绝不许说成今天到手价；⛔ 嘴上不说「划线 / 划线价 / 原价 / 门市价」。报价只认「到手价」。\n");
        Add(sb, "人群", card.Audience);
        Add(sb, "核心卖点", card.SellingPoints);
        Add(sb, "使用场景", card.Scene);
        Add(sb, "品牌资质", card.Brand);
        Add(sb, "口感", card.Taste);
        Add(sb, "工艺", card.Craft);
        Add(sb, "送礼场景", card.Gift);
        Add(sb, "禁忌", card.Taboo);
        if (!string.IsNullOrWhiteSpace(card.TabooSay))
            sb.Append("禁忌结论句（有人问谁能吃，照这句直接说，⛔ 不许说「我不替你做主 / 问医生 / 因人而异」）：").Append(card.TabooSay).Append('\n');

        if (card.Scenes.Count > 0)
        {
            sb.Append("【可用场景 · 每个都具体到时间+地点+动作】一轮里取 2~3 个，同一轮不许重复用同一个；⛔ 不许写成形容词（温馨 / 美好 / 品质生活）。\n");
            // Scenes are numbered from 1 in the order the card stores them.
            for (int i = 0; i < card.Scenes.Count; i++) sb.Append("  ").Append(i + 1).Append(". ").Append(card.Scenes[i]).Append('\n');
        }

        var missing = card.MissingFields();
        if (missing.Count > 0)
            sb.Append("【卡上没有的字段】").Append(string.Join("、", missing)).Append("：一个字都不许提、不许猜、不许用同类产品的常识补齐。\n");
        // The compliance line is always appended, whatever fields the card has.
        sb.Append("【合规硬线】输出里不许出现：可能 / 应该 / 大概 / 差不多 / 也许 / 或许 / 好像 / 估计 / 不一定 / 以…为准；")
          .Append("同城团购不许说发货 / 快递 / 包邮 / 物流 / 运费险。\n");
        return sb.ToString();
    }

    /// <summary>
    /// The order is: mechanical fix if Inspect reports issues, an optional single-item polish, then
    /// a second inspect-and-fix pass. Blank text returns empty at once. If a step throws, the text
    /// from the last completed step is kept.
    /// </summary>
    public static string ApplyOutput(string? text, ProductCardInfo card, int index = 0, bool polish = true)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0) return t;
        try
        {
            if (ToneGate.Inspect(t).Count > 0) t = ToneGate.MechanicalFix(t, index);
            if (polish)
            {
                var polished = ToneGate.PolishBatch(new[] { t }, "讲品");
                // The polished text is used only when it is non-blank; otherwise the current text
                // stays.
                if (polished.Count > 0 && !string.IsNullOrWhiteSpace(polished[0])) t = polished[0];
            }
            if (ToneGate.Inspect(t).Count > 0)
            {
                var fixedOne = ToneGate.MechanicalFix(t, index);
                if (!string.IsNullOrWhiteSpace(fixedOne)) t = fixedOne;
            }
        }
        catch { }
        return t.Trim();
    }

    /// <summary>
    /// The output has the same length and order as the input. A missing or blank polished entry
    /// falls back to the input at that index, and the index is passed to MechanicalFix. If
    /// polishing throws, the trimmed input is returned, which skips LongformGate and leaves the
    /// report unchanged.
    /// </summary>
    public static List<string> PolishLongformBatch(IReadOnlyList<string>? lines)
    {
        var input = (lines ?? Array.Empty<string>()).Select(x => (x ?? "").Trim()).ToList();
        var output = new List<string>(input.Count);
        if (input.Count == 0) return output;
        try
        {
            var polished = ToneGate.PolishBatch(input, "讲品");
            for (int i = 0; i < input.Count; i++)
            {
                string t = i < polished.Count && !string.IsNullOrWhiteSpace(polished[i]) ? polished[i] : input[i];
                if (ToneGate.Inspect(t).Count > 0)
                {
                    var mechanical = ToneGate.MechanicalFix(t, i);
                    if (!string.IsNullOrWhiteSpace(mechanical)) t = mechanical;
                }
                output.Add((t ?? "").Trim());
            }
        }
        catch { return input; }
        try
        {
            // The report is stored even when the patch is rejected. The patch is accepted only if
            // the line count is unchanged, which keeps lines aligned with the input.
            var patched = LongformGate.Apply(output, out var report);
            LastLongformReport = report.ToObject();
            if (patched.Count == output.Count) output = patched;
        }
        catch { }
        return output;
    }

    /// <summary>
    /// Static, so it is shared by all callers and holds the report from the most recent
    /// LongformGate run that did not throw.
    /// </summary>
    public static object? LastLongformReport { get; private set; }

    public static object Meta(ProductCardInfo? card)
    {
        // A null card is replaced by an empty one, so Meta always returns an object.
        var c = card ?? new ProductCardInfo();
        return new { hasCard = c.HasCard, fieldsUsed = c.FieldsUsed(), missing = c.MissingFields() };
    }

    /// <summary>
    /// Pick tries synonyms in order, but many of them collapse to one normalized key. For example,
    /// "价格" and "price" both become "价格". "到手价" has no mapping, so Price prefers an explicit 到手价
    /// entry over 价格.
    /// </summary>
    private static ProductCardInfo Build(Dictionary<string, string> map, string product)
    {
        var card = new ProductCardInfo
        {
            Name     = Pick(map, "品名", "name", "product"),
            Price    = Pick(map, "到手价", "价格", "price", "saleprice"),
            ListPrice= Pick(map, "价签价", "划线价", "门市价", "listprice"),
            Audience = Pick(map, "人群", "audience", "who"),
            SellingPoints = Pick(map, "卖点", "核心卖点", "sellingpoints", "sell"),
            Scene    = Pick(map, "使用场景", "场景", "scene", "use"),
            Brand    = Pick(map, "品牌资质", "品牌", "brand"),
            Taste    = Pick(map, "口感", "taste", "ai.taste"),
            Craft    = Pick(map, "工艺", "craft", "ai.craft"),
            Gift     = Pick(map, "送礼场景", "送礼", "gift", "ai.gift"),
            Taboo    = Pick(map, "禁忌", "注意事项", "taboo", "caution"),
        };
        if (string.IsNullOrWhiteSpace(card.Name) && !string.IsNullOrWhiteSpace(product)) card.Name = product.Trim();
        var origin = Pick(map, "产地", "origin");
        var spec   = Pick(map, "规格", "spec");
        // A combined origin/spec value fills only the blank fields. "云南 · 500g · 礼盒" gives origin
        // 云南 and spec "500g · 礼盒".
        var both   = Pick(map, "产地规格", "originspec");
        if (!string.IsNullOrWhiteSpace(both))
        {
            var pieces = both.Split(OriginSpecSeps, StringSplitOptions.RemoveEmptyEntries)
                             .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            if (string.IsNullOrWhiteSpace(origin) && pieces.Count > 0) origin = pieces[0];
            if (string.IsNullOrWhiteSpace(spec) && pieces.Count > 1)   spec = string.Join(" · ", pieces.Skip(1));
        }
        card.Origin = origin;
        card.Spec = spec;
        // Runs last because the knowledge lookup key is built from Name, Spec, SellingPoints and
        // Taste.
        ProductKnowledge.Apply(card);
        return card;
    }

    /// <summary>
    /// Strings are stored as they are, and numbers and booleans as their JSON text. Nested objects
    /// are flattened with a dotted prefix, and arrays and nulls are ignored. {"ai":{"taste":"甜"}}
    /// becomes key "ai.taste", which normalizes to 口感.
    /// </summary>
    private static void ReadObject(JsonElement obj, Dictionary<string, string> map, string? prefix)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            string key = string.IsNullOrWhiteSpace(prefix) ? prop.Name : prefix + "." + prop.Name;
            if (prop.Value.ValueKind == JsonValueKind.String) Put(map, key, prop.Value.GetString());
            else if (prop.Value.ValueKind == JsonValueKind.Number || prop.Value.ValueKind == JsonValueKind.True || prop.Value.ValueKind == JsonValueKind.False)
                Put(map, key, prop.Value.ToString());
            else if (prop.Value.ValueKind == JsonValueKind.Object) ReadObject(prop.Value, map, key);
        }
    }

    private static void Put(Dictionary<string, string> map, string key, string? value)
    {
        string k = NormalizeKey(key);
        string v = (value ?? "").Trim();
        if (k.Length == 0 || v.Length == 0) return;
        if (v.Length > MaxFieldChars) v = v[..MaxFieldChars] + "（商品卡原文过长，已截断）";
        // The first non-empty value for a normalized key wins, and later duplicates are dropped.
        if (!map.TryGetValue(k, out var old) || string.IsNullOrWhiteSpace(old)) map[k] = v;
    }

    private static string Pick(Dictionary<string, string> map, params string[] keys)
    {
        foreach (var key in keys)
            if (map.TryGetValue(NormalizeKey(key), out var v) && !string.IsNullOrWhiteSpace(v)) return v.Trim();
        return "";
    }

    private static string NormalizeKey(string? key)
    {
        // Lowercases the key and removes spaces, underscores and hyphens before mapping synonyms.
        // "Selling_Points" becomes "sellingpoints" and then 卖点. Unmapped keys come back in this
        // stripped form, which is why Pick passes keys like "listprice".
        string k = (key ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
        return k switch
        {
            "品名" or "商品名" or "name" or "product" or "productname" => "品名",
            "产地" or "origin" or "place" => "产地",
            "规格" or "spec" or "size" => "规格",
            "产地规格" or "originspec" or "originandspec" => "产地规格",
            "价格" or "到店价" or "团购价" or "price" => "价格",
            "人群" or "who" or "target" or "audience" => "人群",
            "卖点" or "核心卖点" or "sell" or "sellingpoints" => "卖点",
            "场景" or "use" or "使用场景" or "scene" => "使用场景",
            "品牌" or "品牌资质" or "brand" or "qualification" => "品牌资质",
            "口感" or "taste" or "ai.taste" => "口感",
            "工艺" or "craft" or "ai.craft" => "工艺",
            "送礼" or "gift" or "送礼场景" or "ai.gift" => "送礼场景",
            "禁忌" or "注意事项" or "caution" or "taboo" => "禁忌",
            _ => k
        };
    }

    private static string Get(JsonElement args, string key)
    {
        return args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "").Trim()
            : "";
    }

    private static void Add(StringBuilder sb, string label, string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) sb.Append("· ").Append(label).Append('：').Append(value.Trim()).Append('\n');
    }

    /// <summary>
    /// " · " is listed before "·", so the spaced form is consumed whole. Empty pieces are removed
    /// and the rest trimmed.
    /// </summary>
    private static readonly string[] OriginSpecSeps = { " · ", "·", "｜", "|", "；", ";", "，", "," };
}
