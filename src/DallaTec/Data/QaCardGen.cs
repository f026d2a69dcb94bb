using System.Text.Json;

namespace DallaTec.Data;

/// 问答卡：从本地知识库（快捷问答）、默认门店信息、商品资料攒出「问 → 答」候选，商品那部分交给大模型写；
/// 主播挑好后 Save 一次写进算力节点问答库（NodeQaClient.BatchUpsertAsync）。
public static class QaCardGen
{
    // 门店字段 → 顾客的问法
    private static readonly (string col, string q, string aliases)[] StoreQs =
    {
        ("address", "门店在哪里", "地址在哪|店在哪|怎么过去"),
        ("hours", "营业时间是几点", "几点开门|几点关门|今天营业吗"),
        ("verify_flow", "怎么核销", "怎么用券|到店怎么用"),
        ("pickup", "怎么取货", "在哪取|到店怎么拿"),
        ("coupon_validity", "券有效期多久", "什么时候过期|能用多久"),
        ("aftersale", "可以退款吗", "能退吗|售后怎么办"),
    };

    private const int MaxProducts = 20;

    public static object Generate()
    {
        var items = new List<Dictionary<string, string>>();
        void Add(string q, string a, string aliases, string scope, string source)
        {
            q = (q ?? "").Trim(); a = (a ?? "").Trim();
            if (q.Length == 0 || a.Length == 0 || items.Any(x => x["q"] == q)) return;
            items.Add(new() { ["q"] = q, ["a"] = a, ["aliases"] = aliases ?? "", ["scope"] = scope, ["source"] = source });
        }

        var products = new List<(string title, string content)>();
        using (var conn = AppDb.Open())
        {
            // 新录的商品优先
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT title, content, COALESCE(aliases,''), COALESCE(scope,''), kind FROM knowledge WHERE kind IN ('quick','product') AND COALESCE(enabled,1)=1 ORDER BY id DESC";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    if (r.GetString(4) == "quick") Add(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3).Length > 0 ? r.GetString(3) : "common", "knowledge");
                    else if (products.Count < MaxProducts) products.Add((r.GetString(0).Trim(), r.GetString(1).Trim()));
                }
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT " + string.Join(",", StoreQs.Select(x => x.col)) + " FROM stores WHERE status<>'off' ORDER BY is_default DESC, id DESC LIMIT 1";
                using var r = cmd.ExecuteReader();
                if (r.Read())
                    for (int i = 0; i < StoreQs.Length; i++)
                        Add(StoreQs[i].q, r.IsDBNull(i) ? "" : r.GetString(i), StoreQs[i].aliases, "store", "store");
            }
        }

        string llmError = "";
        if (products.Count > 0)
        {
            try
            {
                foreach (var c in AskLlm(products)) Add(c.q, c.a, c.aliases, "product", "llm");
            }
            catch (Exception e)
            {
                llmError = e.Message;
                LogService.Warn("[问答卡] 大模型没写出商品问答：" + e.Message);
            }
        }
        if (items.Count == 0)
            return new { ok = false, error = llmError.Length > 0 ? "商品问答没生成出来：" + llmError : "知识库、门店、商品都是空的，没有可生成的问答", items };
        return new { ok = true, count = items.Count, items, products = products.Count, llmError };
    }

    /// 每个商品让大模型写一条顾客最常问的问题和口语化短答，只许用给的资料。
    private static List<(string q, string a, string aliases)> AskLlm(List<(string title, string content)> products)
    {
        const string sys = "你是直播间客服，给每个商品写一条顾客最可能在弹幕里问的问题和一句口语化的回答（30 字以内），"
            + "只用给出的商品资料，不许编造价格和参数。只输出 JSON 数组，每个元素形如 "
            + "{\"pid\":\"P1\",\"q\":\"顾客会问的问题\",\"a\":\"30字以内的回答\",\"aliases\":\"另一种问法\"}，不要别的文字。";
        var user = string.Join("\n", products.Select((p, i) =>
            "P" + (i + 1) + ": " + p.title + (p.content.Length > 0 ? "：" + (p.content.Length > 200 ? p.content.Substring(0, 200) : p.content) : "")));
        var raw = Task.Run(() => AiScriptService.ChatAsync(sys, user, 0.4, 1500)).GetAwaiter().GetResult() ?? "";
        int s = raw.IndexOf('['), e = raw.LastIndexOf(']');
        if (s < 0 || e <= s) throw new InvalidOperationException("回的不是 JSON 数组");
        using var doc = JsonDocument.Parse(raw.Substring(s, e - s + 1));
        var list = new List<(string, string, string)>();
        foreach (var el in doc.RootElement.EnumerateArray())
            list.Add((DeskArgs.Str(el, "q"), DeskArgs.Str(el, "a"), DeskArgs.Str(el, "aliases")));
        return list;
    }

    /// 写入：args.items = [{q,a,aliases,scope,source}]；问或答空的跳过。
    public static object Save(JsonElement args)
    {
        var items = new List<object>();
        foreach (var el in DeskArgs.Arr(args, "items"))
        {
            string q = DeskArgs.Str(el, "q"), a = DeskArgs.Str(el, "a");
            if (q.Length == 0 || a.Length == 0) continue;
            var aliases = el.TryGetProperty("aliases", out var al) && al.ValueKind == JsonValueKind.Array
                ? string.Join("|", al.EnumerateArray().Select(x => x.ToString()))
                : DeskArgs.Str(el, "aliases");
            var scope = DeskArgs.Str(el, "scope", "store");
            items.Add(new { q, a, aliases, scope = scope.Length == 0 ? "store" : scope, source = DeskArgs.Str(el, "source", "qa_cards") });
        }
        // 桥在界面线程上同步等，放到线程池里跑免得卡死
        return Task.Run(() => NodeQaClient.BatchUpsertAsync(items)).GetAwaiter().GetResult();
    }
}
