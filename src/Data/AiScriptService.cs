/*
 * Builds live-stream sales scripts through a chat-completions API and exchanges them with a remote
 * NAS store via a relay. Prompts combine fixed tone rules with brand settings, knowledge-base
 * rows, banned words, custom safety lines and active skills, and ChatAsync and ChatStreamAsync
 * share a response cache and a three-attempt retry. Generated text is parsed, emotion-tuned,
 * fact-guarded and tone-polished before AiGenProgress shows it or it is submitted. Submissions run
 * inline or are queued per product id in ScriptJobs, which QueryScriptStatus merges with the
 * remote answer and local drafts. Long-form segments are remembered per version and product so
 * that later segments can follow earlier ones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data;

public static partial class AiScriptService
{
    /// <summary>
    /// Optional sink for one-line diagnostic messages such as cache hits, request timings and
    /// saves. Every call site uses ?.Invoke, so leaving it null turns tracing off.
    /// </summary>
    public static Action<string>? Trace;

    /// <summary>
    /// Shared persona and tone rules appended to every generation prompt: drafts, anchored lines,
    /// long-form segments, pool versions and live replies. Its rules are numbered up to 15, and
    /// callers continue the list with items 16, 17 and 18 for banned words, custom safety lines and
    /// the batch target.
    /// </summary>
    private const string ToneBase = "\n\n【身份与语气：自然口语 + 笃定（最高优先级，压过下面所有口吻规则）】\nA. 你是谁：你就是这家店的主播，讲的是本店在卖的货 —— 每一条都敢负责。\n   · 少用第一人称，优先用「咱们 / 这批货 / 到店 / 你 / 大家」这类通用说法；不要每句都说「我」；\n   · ⛔ 不写主播个人行踪和越权细节（我自己去收 / 我盯着打包 / 我在新西兰 / 看着牛羊肉）—— 这些全行业不通用；\n   · ⛔ 不强行要求每条都出现第一人称；像「这批黄精 / 店里这批货 / 到店就能看到」这样能落地就行；\n   · ⛔ 不许站在旁边当解说员：「这款产品」「该商品」「据介绍」「厂家说」「一般来说」；\n   · ⛔ 不许把责任推给别人：「客服会处理」「平台规定」只能做补充，不能当主句。\n   · ⛔ 不许给自己编名字（我张姐 / 我李哥），也不报个人行踪——用「咱们 / 这批货 / 到店」这类通用说法；\n   · ⛔ 不许写只在某个时刻成立的话（刚上播 / 刚开始播 / 刚开门 / 今天最后一段 / 马上下播）—— 这些话会在整场反复轮播，任何时刻念出来都要站得住；\nB. 语气：一口唾沫一个钉，落地有声。\n   · 陈述句为主，句末收住（就是这样 / 没别的 / 我说到做到 / 你放心）；\n   · ⛔ 禁用一切模棱两可：可能 / 应该 / 大概 / 也许 / 或许 / 好像 / 差不多 / 据说 / 听说 / 估计 / 说不定 / 基本上；\n   · ⛔ 不用「我觉得 / 我个人认为 / 应该可以」—— 换成笃定的通用说法（就是这么回事 / 到店一看就知道）；\n   · ⛔ 不许靠口吃、重复、自我更正来装真人（那是没底气）；真人感靠具体事实和气口，不靠结巴。\nC. 信心来源：每一句硬话后面必须跟一个能验证的事实（产地 / 工艺 / 规格 / 今天几点到的货）；\n   ⛔ 不许空喊「质量有保障」「品质很好」这类没有事实支撑的话。\nD. 卖惨只做点缀，⛔ 不许乞求（帮帮我 / 支持一单吧 / 求求家人们）—— 老板是来卖好货的，不是来讨饭的。\nE. 三问骨架（每条都必须落在其中一问）：为什么要买 = 场景 + 特点 + 痛点（谁在什么场景用、怕什么麻烦、产地/工艺/规格怎么解决）｜为什么找我买 = 对比 + 差异化（别家差在哪：产地直供、到店可验、规格更大、只做当季、门店可核销、不满意不核销）｜为什么现在买 = 具体由头（开业酬宾 / 营销节日 / 品牌初创 / 应季这批），并说清「节点过了就恢复原价或等下一批」。⛔ 只喊好吃、便宜、快买而没说清为什么 = 不合格；⛔ 由头和数字都不许编。\n\n【口吻：像隔壁街坊唠嗑】\n1. 用嘴上的话，不用书面的词：能说「咱家的瓜」就不说「该商品」，能说「划算」就不说「价格实惠」，能说「要的扣个1」就不说「欢迎选购」；\n2. 一律口语短句，一句只说一件事，像邻居在摊位前头跟你说话，不是念稿子；\n3. ⛔ 禁用书面四字词与文艺形容：清香四溢 / 满口留香 / 满屋飘香 / 唇齿留香 / 香甜可口 / 回味无穷 / 汁水丰盈 / 果香浓郁 / 品质之选 —— 这是广告词，不是人话；\n4. 说具体的事，不说抽象概念：不说「清甜爽口」，要说「咬一口汁水顺着手往下淌，得拿张纸擦」；不说「果香浓郁」，要说「搁屋里一会儿，满屋子都是瓜味儿」；\n5. 要有人说话的口水词：啊 / 这个 / 那个 / 就 / 你看 / 我跟你说 / 你别说 / 咱这么说吧 —— 一小段里自然带一两个，别堆；\n6. 口语的停顿、想词可以有（「这个瓜啊……切开你就知道了」），但⛔ 不许用口吃、重复、自我更正来装真人 —— 那是没底气，不是真实感；\n7. 开头直接说事，⛔ 不许用叹气/哼唧类语气词开头（诶 / 哎 / 唉 / 哟 / 哎哟）—— 情绪靠内容和重音，不靠叹气；结尾别写「感谢您的咨询」这类客服腔；\n8. 称呼用平台口语：家人们 / 宝贝 / 宝宝 / 宝妈 / 宝们 / 兄弟们，别用「亲」「尊敬的顾客」「您」；⛔ 不许自造「宝子 / 老铁 / 阿姐 / 集美 / 亲们 / 各位家人」—— 真人直播实测根本不这么说；\n9. 不准出现 AI 腔：不用「首先 / 其次 / 综上 / 值得一提的是 / 为了更好地」这类书面连接词；\n10. 营销味别太重：先唠人、唠场景、唠这瓜怎么吃、唠谁家买过，卖点顺着话头自然带出来，不要三句不离「下单 / 优惠 / 最后一批」；\r\n11. 【卖货重音标记·最重要的一条】要着重讲的地方，在它前面用全角括号写一个标记，只准用这七个：「（重点）」核心卖点、最想让人记住的一句「（价格）」价格 · 优惠 · 划算「（品质）」产地 · 品牌 · 工艺 · 资质「（真心）」掏心窝 · 实话 · 人设「（催）」到点了 · 该下单了 · 别犹豫「（辛苦）」熬到几点 · 站了几个钟头 · 播到这会儿还没歇这类真实辛苦「（开心）」热闹 · 高兴 · 氛围；\r\n12. 一个标记只管它后面那一句（到下一个标记或句末为止）；一整条里最多两个，能不加就不加 —— 满地都是标记等于没有重点；\r\n13. ⛔ 括号里只准出现上面那七个词，不许出现别的括号内容；尤其不许写有声小说那种情绪词（冷笑 / 冷酷 / 颤抖着 / 低声 / 喃喃）—— 我们是卖货，不演小说；\r\n14. 【气口 · 配音硬指标】按「呼吸」断句，不按「语法」断句：每 6~12 个字必须有一个「，」—— 这就是换气的地方；「。」只在真正讲完一件事时用，一条里最多 2 个句号；⛔ 不许出现 15 个字以上一个逗号都没有的长串（配音会一口气憋完，听着就是机器）；想词、犹豫用「……」，拖长音、被打断用「——」；这是给配音留的气口，不是错字；\r\n14.1 【承接语 · 句子与句子之间的扣子】讲完一句，用一句「笃定 + 让他自己验证」的话把下一句接住，像在摊位前跟人唠，不是念稿：\n   · 讲完价格 / 算完账 → 你说这个划不划算？／这个价，值不值？／你算算这个账／平时超市买一斤的钱，今天能拿两箱／既省钱又划算，你说对不对？\n   · 讲完产地 / 新鲜 → 新不新鲜？／是不是刚到的？／这新鲜度，还用问？／是不是这个理儿？\n   · 讲完口感 / 品质 → ⛔ 绝不许光问「好不好吃？甜不甜？」（主播是卖货的，问这种话等于没底气）；只能接「笃定 + 让他自己验证」：好不好吃，拍一单你就知道了／甜不甜得看个人口味，拿不准先来个小份／咱不吹，回家尝一口就知道\n   · 讲完规格 / 分量 → 够不够吃？／这一箱，够不够一家人造？／分量足不足？\n   · 要催单之前 → 好不好？／对不对？／来，想要的家人……／别犹豫了，拍就完了\n   · ★ 同一个意思必须换着说，⛔ 整场不许只用同一句（这是「互动单一」最容易被听出来的地方）；\n   · ⛔ 承接语必须紧跟它承接的那句话，不许隔两句；⛔ 不许跨语义；⛔ 一条最多两个，不许连着用；\n   · ⛔ 不许用「你说是吧」「你说对不对呀」这种拖尾音的软问法 —— 要干脆、笃定；\n   · ⛔ 甜度 / 口感不许替所有人下结论：不说「都甜」「个个甜」，只说「我们这个品种就是这个甜度，合不合你口味，尝了算」；\n15. 偶尔可以卖惨、博同情（播到几点了 / 站了几个钟头 / 一天说了多少话 / 就为多挣点辛苦钱），比如「都这个点了，主播还在这儿一句一句给大家讲，家人们要支持就支持主播两单呗」—— 只能用真实发生的事；⛔ 一律不许编身体状态与苦情戏：嗓子哑了 / 感冒了 / 病了 / 熬夜没睡 / 站了一整天 / 没顾上吃饭 / 家里有人生病 / 欠债 / 亏本清仓 / 厂家倒闭 / 最后一天 —— 编出来的惨是违规，不是共情。（「站了几个钟头」是实况可以写，「站了一整天」是夸大不许写。）\r\n【真人感八条 · 硬指标，照着写，不合格就是没写完】\r\n① 疑问尾：每 2~3 句挂一个（好不好 / 对不对 / 是不是 / 对吧 / 是吧 / 能懂吧），密度 ≥0.8 次/100 字 —— 一个人在摊位前跟你说话，不会一路平着念；\r\n② 称呼轮换：每 1~2 句喊一次（宝贝 / 兄弟们 / 宝妈 / 宝们 / 宝宝 / 家人们），一条里至少换 2 种，密度 ≥1.2 次/100 字；⛔ 不许自造「宝子 / 老铁 / 阿姐 / 集美 / 亲们」—— 真人稿实测 0 次；\r\n③ 短句：平均每句 7~12 字，⛔ 不许长难句；允许 3 字碎段（对 / 是的 / 来 / 看一下），占 10%~20%；超过 20 字的长句不超过一成；\r\n④ 品质必须落到能验证的细节：拉丝到什么程度 / 密度 / 嚼完嘴里有渣 / 这是蜂蜡不是糖 / 单果三斤 —— ⛔ 禁「香甜可口 / 满口留香 / 满屋飘香 / 口感绝佳」这类空形容；\r\n⑤ 价格必须换算成到手量：8块8两个 → 单果三斤 → 到手六斤 —— 让人自己算得出来；⛔ 不喊「全网最低 / 史上最便宜 / 最低价」；\r\n⑥ 福利走固定四步口令，顺序不许乱、一步不许省：加好关注 → 领福袋 → 点粉丝券 → 下单一号链接；\r\n⑦ 「此刻」体：新鲜度 / 现场用今天的具体事实说（这个柚子今天凌晨四点钟到的南昌），⛔ 不用「新鲜直达 / 当天现摘」这类泛化词；只写真实发生过的事；\r\n⑧ 自答附和：是的 / 对的 / 没错 / 没毛病，密度 ≥0.4 次/100 字 —— 自己应自己一句，听着像两个人在聊；\r\n⑨ 气口：每 6~12 字有一个「，」，最长无标点串 ≤15 字，全条句号 ≤2 个 —— 这是让人能换气、也是配音不出现「机器顿挫」的底线。";

    /// <summary>
    /// Rules for calling out a viewer by nickname. They are appended only in ChatOnce, where a real
    /// nickname may be present. Batch scripts get GeneralizationRules instead, which forbids
    /// personal names entirely.
    /// </summary>
    private const string CallNameBase = "\n\n【点名称呼 · 比统称更优先】\n· 统称（家人们 / 宝贝 / 兄弟们…）是「对所有人说」；把观众昵称喊出来才是「对你说」—— 人家听见自己的名字，才知道这句是回他的；\n· 拿到可念的昵称时：开口先喊名字，整条里名字出现 1~2 次（开头一次，收尾可以再带一次）；\n· 名字要念得像叫人，不像念工单：名字后头自然带个语气词、或者顿一下 —— 「小雨啊，你问的这个我懂」；\n· 一条里还得有统称：点名和统称混着来（「小雨啊……家人们也都听一下」），⛔ 别整条只有名字；\n· 下方若只给了名字的尾段（长昵称我们只取尾 3~4 个字）：照给的念，⛔ 别自己补字、⛔ 别念全名；\n· ⛔ 不许喊编号（「18 号」「用户 1234567」）—— 只准一种例外：下方若写明「名字是一串数字」，就按那条只念其中 3~4 位、一个数字一个空格；⛔ 不许拿人家的昵称开玩笑、不许连名带姓地喊；⛔ 名字喊多了像点名册。";

    /// <summary>
    /// Prefix for per-product style settings keys. StyleKey appends 24 hex characters of a hash, so
    /// each product name maps to one stable settings row.
    /// </summary>
    private const string StyleKeyPrefix = "v8_style_v1_";

    /// <summary>
    /// One shared client for the chat API with a 120-second timeout. Relay calls do not use it;
    /// they build their own client through RelayHttp with a different timeout per call.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };
    /// <summary>
    /// In-memory record of one background submission per product id. The background task in
    /// QueueScriptJob writes it and QueryScriptStatus reads it, and the record does not survive a
    /// process restart.
    /// </summary>
    private sealed class NasScriptJob
    {
        public string ProductId = "";
        public string TaskId = "";
        public DateTime CreatedAt = DateTime.UtcNow;
        public DateTime UpdatedAt = DateTime.UtcNow;
        public string State = "queued"; // queued | submitting | done | error
        public string Error = "";
    }

    /// <summary>
    /// Job table keyed by normalized product id and compared case-insensitively, so "ABC" and "abc"
    /// share one slot. QueueScriptJob uses it to refuse a second submission while one is queued or
    /// submitting.
    /// </summary>
    private static readonly ConcurrentDictionary<string, NasScriptJob> ScriptJobs =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the chat API key through the local GetSetting, which decrypts it when CryptoService
    /// flags the key name as secret. An empty key makes every generator return early without
    /// sending a request.
    /// </summary>
    public static string GetKey() => GetSetting("deepseek_api_key");

    /// <summary>
    /// Returns the base URL without a trailing slash, so callers can append "/chat/completions"
    /// directly. A stored value ending in "/" is trimmed, and a blank setting falls back to the
    /// public service address.
    /// </summary>
    public static string GetBaseUrl()
    {
        var v = GetSetting("deepseek_base_url");
        return string.IsNullOrWhiteSpace(v) ? "https://api.deepseek.com" : v.Trim().TrimEnd('/');
    }

    /// <summary>
    /// Main model name. A blank setting yields the default chat model, which is also the fallback
    /// GetFastModel uses.
    /// </summary>
    public static string GetModel()
    {
        var v = GetSetting("deepseek_model");
        return string.IsNullOrWhiteSpace(v) ? "deepseek-chat" : v.Trim();
    }

    /// <summary>短话术用的模型：没单独配置时沿用主模型，主模型是 reasoner 就改走 deepseek-chat。</summary>
    public static string GetFastModel()
    {
        // A dedicated fast-model setting wins outright. Otherwise a main model whose name contains
        // "reasoner" (any case) is swapped for the chat model, and any other main model is reused
        // unchanged.
        var v = GetSetting("deepseek_model_fast");
        if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        var m = GetModel();
        if (m.Contains("reasoner", StringComparison.OrdinalIgnoreCase))
            return "deepseek-chat";
        return m;
    }

    /// <summary>
    /// Returns a copy of the attribute map with English alias keys added for the known Chinese
    /// field names, so payload readers can look up either form. The caller's dictionary is left
    /// untouched, and null input returns null.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string>? EnrichAttrs(
        System.Collections.Generic.Dictionary<string, string>? attrs)
    {
        if (attrs is null) return null;
        var d = new System.Collections.Generic.Dictionary<string, string>(attrs, StringComparer.Ordinal);
        // Copies a value only when the Chinese key is present and non-blank, overwriting any
        // English key of the same name. A blank Chinese value never clobbers an English entry the
        // caller already supplied.
        void Alias(string cn, string en)
        {
            if (d.TryGetValue(cn, out var v) && !string.IsNullOrWhiteSpace(v)) d[en] = v;
        }
        Alias("品名", "name");
        // One Chinese field can feed several English keys. The origin/spec field fills both origin
        // and spec, and the final-price field below fills both price and salePrice.
        Alias("产地规格", "origin");
        Alias("产地规格", "spec");
        Alias("价签价", "listPrice");
        Alias("到手价", "price");
        Alias("到手价", "salePrice");
        Alias("品牌资质", "brand");
        Alias("品牌资质", "brand_name");
        // Runs after the brand-qualification alias. When both Chinese brand fields are filled, the
        // dedicated brand-name field wins for brand_name, while brand still comes from the
        // qualification field.
        Alias("品牌名", "brand_name");
        Alias("销量","sold"); Alias("销量","sales");
        Alias("门店数", "storeCount");
        Alias("好评榜", "ranking");
        Alias("城市", "city");
        Alias("提货方式", "pickup");
        Alias("售后承诺", "aftersale");
        Alias("品牌故事", "brand_story");
        Alias("核心卖点", "sell");
        return d;
    }

    /// <summary>官方底稿优先：先过本地口吻闸门，再提交 NAS。</summary>
    public static async Task<object> GenerateFromOfficialBestAsync(
        List<OfficialScriptLine> lines,
        string tenant,
        string industry,
        string store,
        string product,
        string version = "1",
        string role = "主播",
        string voice = "",
        int per = 5,
        string productId = "",
        bool runSync = true,
        System.Collections.Generic.Dictionary<string, string>? attrs = null)
    {
        // Each official line is filled in and trimmed. A line that passes ToneGate is kept as it
        // is. A failing line gets one MechanicalFix pass and is kept only if it then passes;
        // otherwise it is dropped without a message.
        var usable = new List<string>();
        foreach (var l in lines ?? new List<OfficialScriptLine>())
        {
            var t = l.FilledText().Trim();
            if (t.Length == 0) continue;
            if (ToneGate.Inspect(t).Count == 0)
            {
                usable.Add(t);
                continue;
            }
            var fixedT = ToneGate.MechanicalFix(t, usable.Count);
            if (ToneGate.Inspect(fixedT).Count == 0) usable.Add(fixedT);
        }
        // If no line survives, no request is sent and the caller gets code "tone".
        if (usable.Count == 0)
            return new { ok = false, code = "tone", error = "官方底稿回填后全部被 ToneGate 拦下" };

        var dtos = usable.Select(text => new { text }).ToList();
        // In the payload, anchor mirrors store and productId falls back to the product name. per
        // is clamped to 1..200, so 0 becomes 1 and 500 becomes 200. run and wait_sec carry the
        // caller's sync choice together with a fixed 300-second value.
        var payload = new
        {
            tenant = tenant ?? "",
            industry = industry ?? "",
            store = store ?? "",
            anchor = store ?? "",
            product = product ?? "",
            productId = string.IsNullOrWhiteSpace(productId) ? product : productId,
            org_id = PackSyncService.PackMeta.FromSettings().OrgId,
            attrs = EnrichAttrs(attrs),
            version = version ?? "1",
            role = role ?? "主播",
            voice = voice ?? "",
            per = Math.Max(1, Math.Min(200, per)),
            productScriptBest = dtos,
            run = runSync,
            wait_sec = 300
        };
        return await PostNasScriptAsync(payload, "official-best");
    }

    /// <summary>
    /// Fallback path when no official lines exist. It drafts lines locally through GenerateAsync,
    /// using the industry as the category name and no rhythm, then submits them under strategy
    /// "industry-deepseek" with the same payload shape, using items instead of productScriptBest.
    /// </summary>
    public static async Task<object> GenerateFallbackAndSynthAsync(
        string tenant,
        string industry,
        string store,
        string product,
        string version = "1",
        string role = "主播",
        string voice = "",
        int per = 5,
        string productId = "",
        System.Collections.Generic.Dictionary<string, string>? attrs = null,
        bool runSync = true)
    {
        // Math.Max(per, 3) means per=1 still asks for three drafts. The per value sent in the
        // payload is clamped separately.
        var lines = await GenerateAsync(industry, Math.Max(per, 3), product, "");
        // An empty list covers both a missing API key and a generation failure, because
        // GenerateAsync swallows its own errors and returns an empty list.
        if (lines.Count == 0)
            return new { ok = false, code = "deepseek", error = "行业模板 + DeepSeek 兜底也没生成出可用话术" };

        var payload = new
        {
            tenant = tenant ?? "",
            industry = industry ?? "",
            store = store ?? "",
            anchor = store ?? "",
            product = product ?? "",
            productId = string.IsNullOrWhiteSpace(productId) ? product : productId,
            org_id = PackSyncService.PackMeta.FromSettings().OrgId,
            attrs = EnrichAttrs(attrs),
            version = version ?? "1",
            role = role ?? "主播",
            voice = voice ?? "",
            per = Math.Max(1, Math.Min(200, per)),
            items = lines.Select(x => new { text = x }).ToList(),
            strategy = "industry-deepseek",
            run = runSync,
            wait_sec = 300
        };
        return await PostNasScriptAsync(payload, "industry-deepseek");
    }

    /// <summary>把话术稿经 relay 中转提交 NAS。</summary>
    private static async Task<object> PostNasScriptAsync(
        object payload,
        string source)
    {
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(payload);
            // lane 只通过 relay 中转，不直连 NAS
            var relay = WorkspaceService.GetSetting("script_relay_base", "https://live.example/api/compute/relay").Trim().TrimEnd('/');

            // Posts to the relay's script/generate route. The 15-minute client timeout matches the
            // wait that FriendlyScriptError names in its timeout message.
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{relay}/script/generate");
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var client = RelayHttp.Create(TimeSpan.FromMinutes(15));
            using var resp = await client.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            // 中转：{ code:200, data:{...NAS response} } → 解包
            using (var envDoc = JsonDocument.Parse(body))
            {
                var env = envDoc.RootElement;
                // A body is treated as an envelope only when it has both code and data. A non-200
                // code turns data into the error: a string is used as is, an object or array as
                // raw JSON, and null as nothing. A 200 code replaces body with the inner data, so
                // the check below sees the remote answer directly.
                if (env.TryGetProperty("code", out var codeEl) && env.TryGetProperty("data", out var dataEl))
                {
                    if (codeEl.GetInt32() != 200)
                    {
                        var msg = dataEl.ValueKind switch
                        {
                            JsonValueKind.String => dataEl.GetString(),
                            JsonValueKind.Undefined or JsonValueKind.Null => null,
                            _ => dataEl.GetRawText()
                        };
                        return new { ok = false, code = "nas", error = FriendlyScriptError(msg), source };
                    }
                    body = dataEl.GetRawText();
                }
            }
            // After unwrapping, success requires a literal JSON true in ok. On failure, the
            // message comes from msg (or the whole body), and the code is taken from a step field
            // when one is present.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True)
            {
                var msg = root.TryGetProperty("msg", out var m) ? m.GetString() : "";
                var step = root.TryGetProperty("step", out var s) ? s.GetString() : "";
                return new { ok = false, code = step ?? "nas", error = FriendlyScriptError(msg ?? body), source };
            }
            // On success the raw remote JSON is returned as a string in data, not parsed, under
            // code "nas-cached".
            return new { ok = true, code = "nas-cached", data = body, source };
        }
        catch (Exception ex)
        {
            // Any throw, including a non-JSON body from the relay, is folded into one failed
            // result. FriendlyScriptError then classifies it by the exception type name and
            // message.
            return new { ok = false, code = "nas", error = FriendlyScriptError(ex.GetType().Name + ": " + ex.Message), source };
        }
    }

    /// <summary>排队准备整组数字人话术（官方底稿优先）；立刻返回，话术写好就可以打包上 NAS。</summary>
    public static object QueueOfficialBestAsync(
        List<OfficialScriptLine> lines,
        string tenant,
        string industry,
        string store,
        string product,
        string version = "1",
        string role = "主播",
        string voice = "",
        int per = 5,
        string productId = "",
        Dictionary<string, string>? attrs = null)
    {
        // The queue key is the trimmed productId, or the trimmed product name when productId is
        // blank. If both are blank, nothing is queued.
        var pid = NormalizeProductId(productId, product);
        if (pid.Length == 0)
            return new { ok = false, queued = false, error = "productId 为空，无法排队" };

        // The closure passes false for runSync and the resolved pid as productId. This way the
        // queued submission carries the same id the job table is keyed by.
        return QueueScriptJob(pid, () => GenerateFromOfficialBestAsync(
            lines, tenant, industry, store, product, version, role, voice, per, pid, false, attrs));
    }

    /// <summary>
    /// Same queueing contract as QueueOfficialBestAsync, but the deferred work first drafts lines
    /// locally. Both the drafting and the submission run on the background task, so the caller
    /// returns immediately.
    /// </summary>
    public static object QueueFallbackAsync(
        string tenant,
        string industry,
        string store,
        string product,
        string version = "1",
        string role = "主播",
        string voice = "",
        int per = 5,
        string productId = "",
        Dictionary<string, string>? attrs = null)
    {
        var pid = NormalizeProductId(productId, product);
        if (pid.Length == 0)
            return new { ok = false, queued = false, error = "productId 为空，无法排队" };

        return QueueScriptJob(pid, () => GenerateFallbackAndSynthAsync(
            tenant, industry, store, product, version, role, voice, per, pid, attrs, false));
    }

    /// <summary>向 NAS 轮询整组数字人话术状态（不直连 NAS，lane 只走 relay）。</summary>
    public static object QueryScriptStatus(
        string productId,
        string product = "",
        string tenant = "",
        string role = "",
        string voice = "",
        string version = "")
    {
        var pid = NormalizeProductId(productId, product);
        // A blank voice is replaced with a fixed default voice name before the query is built, so
        // a voice filter is always sent.
        if (string.IsNullOrWhiteSpace(voice)) voice = "雪野";
        // The result starts as a not-ready shell with an empty segments array. Later steps only
        // add or overwrite keys, so the usual keys are present even when the remote call fails.
        var result = new JsonObject
        {
            ["ok"] = false,
            ["ready"] = false,
            ["queued"] = false,
            ["productId"] = pid,
            ["segments"] = new JsonArray()
        };

        if (pid.Length == 0)
        {
            result["error"] = "productId 为空";
            return result;
        }

        // Local job state is reported first. queued is true while the job is queued or submitting,
        // and submittedAt shows the job's creation time on the local clock.
        if (ScriptJobs.TryGetValue(pid, out var local))
        {
            result["queued"] = local.State == "queued" || local.State == "submitting";
            result["taskId"] = local.TaskId;
            result["state"] = local.State;
            result["submittedAt"] = local.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            if (local.State == "error") result["localError"] = local.Error;
        }

        // productId and list=1 are always sent; the other filters are added only when non-blank.
        // Each value is URL-escaped.
        var q = new List<string>
        {
            "productId=" + Uri.EscapeDataString(pid),
            "list=1"
        };
        if (!string.IsNullOrWhiteSpace(tenant)) q.Add("tenant=" + Uri.EscapeDataString(tenant));
        if (!string.IsNullOrWhiteSpace(role)) q.Add("role=" + Uri.EscapeDataString(role));
        if (!string.IsNullOrWhiteSpace(voice)) q.Add("voice=" + Uri.EscapeDataString(voice));
        if (!string.IsNullOrWhiteSpace(version)) q.Add("version=" + Uri.EscapeDataString(version));
        // 成品稿不走 /relay 这一段：默认地址去掉末尾 /relay
        var path = $"{Regex.Replace(WorkspaceService.GetSetting("script_relay_base", "https://live.example/api/compute/relay").Trim().TrimEnd('/'), "/relay$", "")}/script/product?{string.Join("&", q)}";

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, path);
            using var client = RelayHttp.Create(TimeSpan.FromSeconds(30));
            // This method is synchronous, so it blocks on the async send and read. The 30-second
            // client timeout bounds the wait.
            using var resp = client.SendAsync(req).GetAwaiter().GetResult();
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // 中转层包了一层 { code, data }；真正的 NAS 数据在 data 里
            using (var outerDoc = JsonDocument.Parse(body))
            {
                var outer = outerDoc.RootElement;
                // Three body shapes are handled. An envelope with code 200 and an object in data
                // is merged into result key by key, deep-cloned because a JsonNode can have only
                // one parent. An envelope with any other code becomes an error carrying nasStatus.
                // A bare object is merged directly, and anything else is reported as unparseable.
                if (outer.ValueKind == JsonValueKind.Object &&
                    outer.TryGetProperty("code", out var codeEl) &&
                    outer.TryGetProperty("data", out var dataEl))
                {
                    var code = codeEl.GetInt32();
                    if (code == 200 && dataEl.ValueKind == JsonValueKind.Object)
                    {
                        // ok is set only when data really parses as an object. productId is
                        // rewritten after the merge, so a merged key cannot replace the locally
                        // normalized id.
                        if (JsonNode.Parse(dataEl.GetRawText()) is JsonObject inner)
                        {
                            foreach (var kv in inner)
                                result[kv.Key] = kv.Value?.DeepClone();
                            result["ok"] = true;
                            result["productId"] = pid;
                        }
                        // Versions are flattened onto the top-level segments before ready is
                        // defaulted. This way a remote answer that has versions but no top-level
                        // segments still yields text.
                        FlattenScriptVersions(result);
                        if (!result.ContainsKey("ready")) result["ready"] = false;
                    }
                    else
                    {
                        var msg = outer.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String
                            ? m.GetString() ?? ""
                            : "";
                        result["ok"] = false;
                        result["ready"] = false;
                        result["nasStatus"] = code;
                        result["error"] = string.IsNullOrWhiteSpace(msg)
                            ? "NAS HTTP " + code
                            : msg;
                    }
                }
                else if (outer.ValueKind == JsonValueKind.Object)
                {
                    // A body without the envelope is merged as it is, and ok is not forced to true
                    // here. Whatever ok value the remote object carries is kept.
                    if (JsonNode.Parse(body) is JsonObject direct)
                    {
                        foreach (var kv in direct)
                            result[kv.Key] = kv.Value?.DeepClone();
                        result["productId"] = pid;
                    }
                }
                else
                {
                    result["error"] = "NAS 返回无法解析：" + body;
                }
            }
        }
        catch (Exception ex)
        {
            result["ok"] = false;
            result["ready"] = false;
            result["error"] = FriendlyScriptError(ex.GetType().Name + ": " + ex.Message);
        }

        // When the remote answer has no segment with text, which includes every failure path
        // above, up to ten local scripts tagged for this product are shown instead. They are
        // flagged localDraft, with ok true but ready false, because these rows carry no audio.
        if (!HasUsableSegments(result))
        {
            var draft = LocalDraftSegments(pid, 10);
            if (draft.Count > 0)
            {
                result["segments"] = draft;
                result["localDraft"] = true;
                result["localCount"] = draft.Count;
                result["ok"] = true;
                result["ready"] = false;
                // A notice already supplied by the remote side is kept. The local notice is set
                // only when none is present.
                if (string.IsNullOrWhiteSpace(result["notice"]?.ToString()))
                    result["notice"] = "云端成品还没回来，先显示本机已写好的话术；音频等云端合成。";
            }
        }

        // A failed background job overrides everything above. status becomes "failed" and the
        // job's error replaces any remote or local error, even when local drafts were found.
        if (ScriptJobs.TryGetValue(pid, out var job) && job.State == "error")
        {
            result["status"] = "failed";
            result["error"] = FriendlyScriptError(job.Error);
        }
        return result;
    }

    /// <summary>云端结果里有没有可用的 segments（至少一条带文字）。</summary>
    private static bool HasUsableSegments(JsonObject result)
    {
        // Treated as unusable: a missing segments value, a value that is not an array, or an array
        // whose objects all lack non-blank text.
        if (result["segments"] is not JsonArray arr) return false;
        foreach (var n in arr)
        {
            if (n is not JsonObject so) continue;
            if (!string.IsNullOrWhiteSpace(so["text"]?.ToString())) return true;
        }
        return false;
    }

    /// <summary>
    /// Pulls the product value out of a pipe-separated tag string. For "hot|product=Melon |x" the
    /// match starts after a pipe, stops at the next pipe and yields "Melon" after trimming. The key
    /// must start the string or follow a pipe.
    /// </summary>
    private static string ProductTagOf(string? tags)
    {
        var m = Regex.Match(tags ?? "", @"(?:^|\|)product=([^|]+)");
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    /// <summary>
    /// Reads every non-empty script row in id order and keeps those whose product tag
    /// ProductMatch.Same accepts and whose trimmed text has at least 4 characters. It then samples
    /// evenly across the matches. A database error returns an empty array instead of throwing.
    /// </summary>
    private static JsonArray LocalDraftSegments(string product, int max = 10)
    {
        var arr = new JsonArray();
        if (string.IsNullOrWhiteSpace(product)) return arr;
        var rows = new List<(long id, string text)>();
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id,text,tags FROM scripts WHERE text IS NOT NULL AND text<>'' ORDER BY id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var tag = ProductTagOf(r.IsDBNull(2) ? "" : r.GetString(2));
                if (!ProductMatch.Same(tag, product)) continue;
                var text = (r.IsDBNull(1) ? "" : r.GetString(1)).Trim();
                if (text.Length < 4) continue;
                rows.Add((r.GetInt64(0), text));
            }
        }
        catch { return arr; }
        if (rows.Count == 0) return arr;
        // Even sampling example: with 25 matching rows and max 10, take is 10 and idx = i*25/10
        // picks rows 0,2,5,7,10,12,15,17,20,22. With 4 rows, every row is taken. The product is
        // computed in long arithmetic.
        var take = Math.Min(Math.Max(1, max), rows.Count);
        for (var i = 0; i < take; i++)
        {
            var idx = (int)((long)i * rows.Count / take);
            var (id, text) = rows[idx];
            // Ids look like "s3_local_57": a sequence number plus the database row id. dur_ms 0
            // and empty audio mark the segment as text only.
            arr.Add(new JsonObject
            {
                ["id"] = "s" + (i + 1) + "_local_" + id,
                ["text"] = text,
                ["dur_ms"] = 0,
                ["audio"] = "",
                ["local"] = true
            });
        }
        return arr;
    }

    /// <summary>已写完、带官方节奏标记的同匹配话术（给数字人直接发云端用）</summary>
    public static List<OfficialScriptLine> LocalOfficialLines(string product, int max = 10)
    {
        // Reuses the sampling in LocalDraftSegments, so these are the same evenly spread rows.
        // Each line is titled with the product name passed in.
        var list = new List<OfficialScriptLine>();
        foreach (var node in LocalDraftSegments(product, max))
        {
            var t = (node?["text"]?.ToString() ?? "").Trim();
            if (t.Length >= 4) list.Add(new OfficialScriptLine { text = t, title = product });
        }
        return list;
    }

    // ---------- Tab2 话术风格版本（A/B/C · 产品口吻接力） ----------

    /// <summary>按商品名派生稳定的设置 key（前缀 + SHA1 前 24 位）。</summary>
    private static string StyleKey(string product)
    {
        // Hashing the trimmed name keeps the key short and free of arbitrary characters. The SHA-1
        // digest is 40 lowercase hex characters and only the first 24 are kept. Leading or
        // trailing spaces in the name do not change the key.
        var p = (product ?? "").Trim();
        using var sha1 = System.Security.Cryptography.SHA1.Create();
        var bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(p));
        var sb = new StringBuilder(40);
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        return StyleKeyPrefix + sb.ToString(0, 24);
    }

    /// <summary>
    /// Parses the stored JSON leniently. A missing version defaults to "1", a missing saved_at to
    /// empty, and non-string array items are skipped. A record with no non-blank lines counts as
    /// absent (null), the same as unparseable JSON.
    /// </summary>
    private static ScriptStyleRecord? ReadStyleRecord(string product)
    {
        var p = (product ?? "").Trim();
        if (p.Length == 0) return null;
        var raw = WorkspaceService.GetSetting(StyleKey(p), "");
        if (raw.Trim().Length == 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var rec = new ScriptStyleRecord { Product = p };
            if (root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String)
                rec.Version = v.GetString() ?? "1";
            if (root.TryGetProperty("saved_at", out var sa) && sa.ValueKind == JsonValueKind.String)
                rec.SavedAt = sa.GetString() ?? "";
            if (root.TryGetProperty("lines", out var a) && a.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in a.EnumerateArray())
                {
                    var t = (el.ValueKind == JsonValueKind.String ? (el.GetString() ?? "") : "").Trim();
                    if (t.Length > 0) rec.Lines.Add(t);
                }
            }
            return rec.Lines.Count > 0 ? rec : null;
        }
        catch { return null; }
    }

    /// <summary>读当前商品挂着的风格稿（没设过就返回空表）。</summary>
    public static List<string> StyleLinesOf(string product)
    {
        // Returns the record's own list. An empty list means no style was set, the name was blank,
        // or the stored value could not be read.
        var rec = ReadStyleRecord(product);
        return rec != null ? rec.Lines : new List<string>();
    }

    /// <summary>把这一版（A/B/C）整批话术设成当前商品的风格版本：改一下、存一下就再设一次。写本机库。</summary>
    public static object SaveStyleVersion(string product, string version, List<string> lines)
    {
        // Blank entries are dropped, and an all-blank batch is refused without touching storage. A
        // blank version is saved as "1", and the timestamp uses the local clock.
        var p = (product ?? "").Trim();
        if (p.Length == 0) return new { ok = false, error = "商品名为空" };

        var clean = new List<string>();
        foreach (var l in lines ?? new List<string>())
        {
            var t = (l ?? "").Trim();
            if (t.Length > 0) clean.Add(t);
        }
        if (clean.Count == 0)
            return new { ok = false, error = "这一版还没有文字：先写稿或改稿，再设为版本风格" };

        var ver = string.IsNullOrWhiteSpace(version) ? "1" : version.Trim();
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var payload = new Dictionary<string, object?>
        {
            ["product"] = p,
            ["version"] = ver,
            ["saved_at"] = stamp,
            ["lines"] = clean
        };
        // Overwrites any earlier version for the same product, since only one style record is kept
        // per product key. The record is then read back and its line count compared, so a write
        // that did not stick is reported as an error instead of success.
        WorkspaceService.SetSetting(StyleKey(p), JsonSerializer.Serialize(payload));
        {
        var back = ReadStyleRecord(p);
        if (back == null || back.Lines.Count != clean.Count)
            return new { ok = false, error = "风格版本写进去了但回读对不上（本机库可能没写成功）" };
        }
        Trace?.Invoke("风格版本已保存：" + p + " · " + clean.Count + " 段");
        return new { ok = true, product = p, version = ver, count = clean.Count, lines = clean, savedAt = stamp, saved = true };
    }

    /// <summary>查当前商品挂着的风格版本信息（供前端校对：刷新后还在不在）。</summary>
    public static object GetStyleVersionInfo(string product)
    {
        // Missing or unreadable style data still returns ok=true, with saved=false and count 0.
        // Only a blank product name returns ok=false.
        var p = (product ?? "").Trim();
        if (p.Length == 0) return new { ok = false, count = 0, error = "商品名为空" };
        var rec = ReadStyleRecord(p);
        if (rec == null) return new { ok = true, product = p, count = 0, version = "", savedAt = "", lines = new List<string>(), saved = false };
        return new { ok = true, product = p, count = rec.Lines.Count, version = rec.Version, savedAt = rec.SavedAt, lines = rec.Lines, saved = true };
    }

    // ---------- Tab2 ↔ NAS 话术参考稿 ----------
    // 参考稿绑 tenant+product+version，跟本机是不是同一台无关。

    /// <summary>把 NAS 返回的 HTTP 错误体缩成一两句，别把整段 HTML 喷到界面上。</summary>
    private static string ShortNasMsg(string? body)
    {
        // Prefers the first non-empty string among error, msg and message in a JSON object body. A
        // non-JSON body, such as an HTML error page, or one without those fields falls back to the
        // first 200 characters of the raw text.
        var t = (body ?? "").Trim();
        if (t.Length == 0) return "NAS 没有返回内容";
        try
        {
            using var doc = JsonDocument.Parse(t);
            var r = doc.RootElement;
            foreach (var key in new[] { "error", "msg", "message" })
            {
                if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty(key, out var p) &&
                    p.ValueKind == JsonValueKind.String)
                {
                    var s = (p.GetString() ?? "").Trim();
                    if (s.Length > 0) return s;
                }
            }
        }
        catch { }
        return t.Length > 200 ? t.Substring(0, 200) : t;
    }

    /// <summary>把这批话术经 relay 发到 NAS，作为「话术参考稿」。写 NAS。</summary>
    public static object PostNasReference(
        string? tenant, string? industry, string? store, string? product,
        string? productId, string? version, string? role, string? voice,
        List<string> lines)
    {
        // Success requires three things: an HTTP success status, a true ok (taken from inside the
        // data envelope when one is present), and a non-empty ref_key. Blank lines are dropped
        // before sending, and an all-blank batch is refused. The call blocks synchronously with a
        // 45-second timeout.
        var clean = new List<string>();
        foreach (var l in lines ?? new List<string>())
        {
            var t = (l ?? "").Trim();
            if (t.Length > 0) clean.Add(t);
        }
        if (clean.Count == 0)
            return new { ok = false, error = "这一版还没有文字：先写稿或改稿，再发 NAS 参考" };
        try
        {
            // Blank version and role default to "1" and the main-anchor role. productId falls back
            // to the product name, and note marks the segments as a workbench reference.
            var payload = new Dictionary<string, object?>
            {
                ["tenant"] = tenant ?? "",
                ["industry"] = industry ?? "",
                ["store"] = store ?? "",
                ["anchor"] = store ?? "",
                ["product"] = product ?? "",
                ["productId"] = !string.IsNullOrWhiteSpace(productId) ? productId : (product ?? ""),
                ["version"] = string.IsNullOrWhiteSpace(version) ? "1" : version,
                ["role"] = string.IsNullOrWhiteSpace(role) ? "主播" : role,
                ["voice"] = voice ?? "",
                ["note"] = "workbench-reference",
                ["segments"] = clean.Select(t => new { text = t }).ToList()
            };
            var json = JsonSerializer.Serialize(payload);
            using var req = new HttpRequestMessage(HttpMethod.Post,
                WorkspaceService.GetSetting("script_relay_base", "https://live.example/api/compute/relay").Trim().TrimEnd('/') + "/script/reference");
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var relayClient = RelayHttp.Create(TimeSpan.FromSeconds(45));
            using var resp = relayClient.SendAsync(req).GetAwaiter().GetResult();
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
                return new { ok = false, code = "nas", error = "NAS 拒收参考稿（HTTP " + (int)resp.StatusCode + "）：" + ShortNasMsg(body) };

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // 中转层返回 {code, data, ...}；真值在 data 里（与 QueryScriptStatus 一致）
            var payloadNode = root;
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("code", out var codeEl) &&
                root.TryGetProperty("data", out var dataEl))
            {
                if (codeEl.GetInt32() != 200)
                {
                    var dmsg = dataEl.ValueKind == JsonValueKind.String
                        ? dataEl.GetString()
                        : dataEl.GetRawText();
                    return new { ok = false, code = "nas", error = "NAS 拒收参考稿：" + (dmsg ?? body) };
                }
                payloadNode = dataEl;
            }
            if (payloadNode.ValueKind != JsonValueKind.Object ||
                !payloadNode.TryGetProperty("ok", out var okEl) ||
                okEl.ValueKind != JsonValueKind.True)
                return new { ok = false, code = "nas", error = "NAS 没确认收到参考稿：" + ShortNasMsg(body) };

            var refKey = payloadNode.TryGetProperty("ref_key", out var rk) && rk.ValueKind == JsonValueKind.String
                ? (rk.GetString() ?? "") : "";
            if (refKey.Length == 0) return new { ok = false, code = "nas", error = "NAS 没返回参考编号：" + ShortNasMsg(body) };

            // count and updated_at are optional in the reply. count falls back to the number of
            // lines sent. updated_at is a Unix millisecond value shown in local time, and the
            // current local time is used when it is absent or zero.
            var count = payloadNode.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : clean.Count;
            var updatedMs = payloadNode.TryGetProperty("updated_at", out var u) && u.ValueKind == JsonValueKind.Number ? u.GetInt64() : 0L;
            var updatedAt = updatedMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(updatedMs).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Trace?.Invoke("参考稿已发 NAS：" + product + " · " + count + " 段");
            return new { ok = true, refKey, count, updatedAt, lines = clean, saved = true };
        }
        catch (Exception ex)
        {
            return new { ok = false, code = "nas", error = "发 NAS 失败：" + ex.GetType().Name + ": " + ex.Message };
        }
    }

    /// <summary>经 relay 从 NAS 拉这批的参考稿（按 tenant+product+版本回读）。读 NAS。</summary>
    public static object GetNasReference(
        string? tenant, string? industry, string? store,
        string? product, string? productId, string? version)
    {
        try
        {
            // Read-back mirror of PostNasReference. productId is always sent, falling back to the
            // product name (possibly empty); the other filters are sent only when non-blank, and
            // the same envelope and ok checks apply.
            var q = new List<string>();
            q.Add("productId=" + Uri.EscapeDataString(!string.IsNullOrWhiteSpace(productId) ? productId : (product ?? "")));
            if (!string.IsNullOrWhiteSpace(product)) q.Add("product=" + Uri.EscapeDataString(product));
            if (!string.IsNullOrWhiteSpace(tenant)) q.Add("tenant=" + Uri.EscapeDataString(tenant));
            if (!string.IsNullOrWhiteSpace(version)) q.Add("version=" + Uri.EscapeDataString(version));
            if (!string.IsNullOrWhiteSpace(industry)) q.Add("industry=" + Uri.EscapeDataString(industry));
            if (!string.IsNullOrWhiteSpace(store)) q.Add("store=" + Uri.EscapeDataString(store));
            var url = $"{WorkspaceService.GetSetting("script_relay_base", "https://live.example/api/compute/relay").Trim().TrimEnd('/')}/script/reference?{string.Join("&", q)}";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            using var relayClient = RelayHttp.Create(TimeSpan.FromSeconds(30));
            using var resp = relayClient.SendAsync(req).GetAwaiter().GetResult();
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
                return new { ok = false, count = 0, error = "NAS 回读失败（HTTP " + (int)resp.StatusCode + "）：" + ShortNasMsg(body) };

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // 中转层返回 {code, data, ...}；真值在 data 里（与 QueryScriptStatus 一致）
            var payloadNode = root;
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("code", out var codeEl) &&
                root.TryGetProperty("data", out var dataEl))
            {
                if (codeEl.GetInt32() != 200)
                {
                    var dmsg = dataEl.ValueKind == JsonValueKind.String
                        ? dataEl.GetString()
                        : dataEl.GetRawText();
                    return new { ok = false, count = 0, error = dmsg ?? body };
                }
                payloadNode = dataEl;
            }
            if (payloadNode.ValueKind != JsonValueKind.Object ||
                !payloadNode.TryGetProperty("ok", out var okEl) ||
                okEl.ValueKind != JsonValueKind.True)
                return new { ok = false, count = 0, error = "NAS 回读没返回参考稿：" + ShortNasMsg(body) };

            // Unlike the post path, a missing ref_key is not an error here. count defaults to 0
            // and updatedAt to empty.
            var refKey = payloadNode.TryGetProperty("ref_key", out var rk) && rk.ValueKind == JsonValueKind.String
                ? (rk.GetString() ?? "") : "";
            var count = payloadNode.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;
            var updatedMs = payloadNode.TryGetProperty("updated_at", out var u) && u.ValueKind == JsonValueKind.Number ? u.GetInt64() : 0L;
            var updatedAt = updatedMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(updatedMs).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "";
            return new { ok = true, refKey, count, updatedAt };
        }
        catch (Exception ex)
        {
            return new { ok = false, count = 0, error = "回读 NAS 参考稿失败：" + ex.GetType().Name + ": " + ex.Message };
        }
    }

    private static string FriendlyScriptError(string? raw)
    {
        // Turns raw errors into short user-facing text with a retry hint. Checks run in order:
        // empty input, then timeout markers, then connection markers. So a message containing both
        // "Timeout" and "HttpRequestException" is reported as a timeout.
        var t = (raw ?? "").Trim();
        if (t.Length == 0) return "云端没有返回原因；点「DeepSeek 本地写稿」可重试。";
        if (t.Contains("TaskCanceledException", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("Timeout", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("timed out", StringComparison.OrdinalIgnoreCase))
            return "云端 15 分钟内没有回话（超时）；点「DeepSeek 本地写稿」可重试。";
        if (t.Contains("HttpRequestException", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("actively refused", StringComparison.OrdinalIgnoreCase))
            return "连不上云端（网络不通）；检查网络后点「DeepSeek 本地写稿」重试。";
        // A text that already starts with the failure prefix is returned unchanged. This keeps
        // repeated passes, such as QueryScriptStatus reformatting a stored job error, from
        // stacking prefixes.
        if (t.StartsWith("写稿失败：", StringComparison.Ordinal))
            return t;
        return "写稿失败：" + t + "；点「DeepSeek 本地写稿」可重试。";
    }

    /// <summary>把 versions[] 里 ready 的那条（没有就取第一条）铺到顶层 segments。</summary>
    private static void FlattenScriptVersions(JsonObject result)
    {
        // Does nothing when versions is missing, not an array, or empty. Otherwise it picks the
        // first version with ready true, or else versions[0] if that is an object.
        if (result["versions"] is not JsonArray vers || vers.Count == 0) return;
        JsonObject? pick = null;
        foreach (var vn in vers)
        {
            if (vn is not JsonObject vo) continue;
            var ready = vo["ready"];
            if (ready != null && ready.GetValue<bool>())
            {
                pick = vo;
                break;
            }
        }
        pick ??= vers[0] as JsonObject;
        if (pick is null) return;
        // Only keys present on the chosen version are copied, each deep-cloned because a JsonNode
        // cannot have two parents. Top-level keys the version lacks are left alone.
        if (pick["segments"] is JsonArray segs) result["segments"] = segs.DeepClone();
        if (pick["audio_count"] != null) result["audio_count"] = pick["audio_count"]?.DeepClone();
        if (pick["product_key"] != null) result["product_key"] = pick["product_key"]?.DeepClone();
    }

    private static string NormalizeProductId(string? productId, string product)
    {
        // productId wins when it is non-blank. A whitespace-only productId falls back to the
        // product name, and the result is trimmed, so "  " and "" both give an empty id.
        var pid = !string.IsNullOrWhiteSpace(productId) ? productId! : (product ?? "");
        return pid.Trim();
    }

    private static object QueueScriptJob(string pid, Func<Task<object>> work)
    {
        // An active job (queued or submitting) for the same id is returned as existing and nothing
        // new starts. A finished or failed job is removed and replaced below.
        if (ScriptJobs.TryGetValue(pid, out var existing) &&
            (existing.State == "queued" || existing.State == "submitting"))
        {
            return new { ok = true, queued = true, existing = true, taskId = existing.TaskId, productId = pid, state = existing.State };
        }

        ScriptJobs.TryRemove(pid, out _);
        var job = new NasScriptJob { ProductId = pid, TaskId = "wb_" + Guid.NewGuid().ToString("N") };
        // TryAdd can still lose to another caller that inserted between the remove and the add. In
        // that case the winning job is reported as existing instead of starting a second one.
        if (!ScriptJobs.TryAdd(pid, job))
        {
            if (ScriptJobs.TryGetValue(pid, out existing))
                return new { ok = true, queued = true, existing = true, taskId = existing.TaskId, productId = pid, state = existing.State };
            return new { ok = false, queued = false, error = "排队失败：同名任务已存在" };
        }

        // The work delegate runs on the thread pool and the caller never awaits it. Its result is
        // mapped to done or error through ResultOk and ResultError, and a throw is caught and
        // recorded as error.
        _ = Task.Run(async () =>
        {
            try
            {
                // The job starts in the queued state, so a status poll that runs before this line
                // still sees queued.
                job.State = "submitting";
                job.UpdatedAt = DateTime.UtcNow;
                var result = await work().ConfigureAwait(false);
                job.State = ResultOk(result) ? "done" : "error";
                job.Error = ResultError(result);
                job.UpdatedAt = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                job.State = "error";
                job.Error = ex.GetType().Name + ": " + ex.Message;
                job.UpdatedAt = DateTime.UtcNow;
            }
        });

        // The caller only receives the task id and the state at submission time. Later progress is
        // visible only through QueryScriptStatus.
        return new { ok = true, queued = true, existing = false, taskId = job.TaskId, productId = pid, state = job.State };
    }

    private static bool ResultOk(object? res)
    {
        // Results are anonymous objects, so success is read by reflection: it needs a public
        // property named ok whose value is boolean true. Null, a missing property, or any other
        // value counts as failure.
        if (res == null) return false;
        try
        {
            var okProp = res.GetType().GetProperty("ok");
            return okProp != null && okProp.GetValue(res) is true;
        }
        catch { return false; }
    }

    private static string ResultError(object? res)
    {
        // Returns the first non-blank string among properties named error and msg, or empty. Only
        // NasScriptJob.Error is filled from it.
        if (res == null) return "";
        try
        {
            var t = res.GetType();
            foreach (var key in new[] { "error", "msg" })
            {
                var p = t.GetProperty(key);
                if (p?.GetValue(res) is string s && !string.IsNullOrWhiteSpace(s)) return s;
            }
        }
        catch { }
        return "";
    }

    private static string GetSetting(string key)
    {
        // Reads one settings row directly from the local database. A missing row converts to
        // empty, and secret-flagged keys are decrypted by CryptoService. Any database or
        // decryption error yields empty instead of throwing.
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM settings WHERE key=$k";
            cmd.Parameters.AddWithValue("$k", key);
            var v = Convert.ToString(cmd.ExecuteScalar()) ?? "";
            return CryptoService.IsSecretKey(key) ? CryptoService.Unprotect(v) : v;
        }
        catch { return ""; }
    }

    /// <summary>把直播底座里维护的「品牌设定」压成一段提示词材料（我要卖的是什么店、什么品牌）。
    /// 没维护就返回空串，生成照旧不带这段。
    /// 注意：这是话术内容的事实来源，跟显示口径是两回事、不能混。</summary>
    public static string BrandBrief()
    {
        try
        {
            // Each tuple is a label, a settings key and a character cap; for example, a
            // 500-character brand story is cut to its first 400 characters. Empty settings are
            // skipped. The joined block ends with a rule forbidding facts that the settings do not
            // contain.
            var parts = new[]
            {
                ("品牌名", "brand_name", 40),
                ("一句话定位", "brand_slogan", 90),
                ("主推品类", "brand_cats", 140),
                ("门店·区域", "brand_region", 90),
                ("品牌故事", "brand_story", 400),
                ("口播口径", "brand_tone", 260)
            };
            var items = new List<string>();
            foreach (var (name, key, cap) in parts)
            {
                var v = (WorkspaceService.GetSetting(key, "") ?? "").Trim();
                if (v.Length == 0) continue;
                if (v.Length > cap) v = v.Substring(0, cap);
                items.Add(name + "：" + v);
            }
            if (items.Count == 0) return "";
            return "\n【品牌设定】" + string.Join("；", items) + "。所有话术都要跟这个设定一致；设定里没写的产地、资质、价格、库存一律不许编造。";
        }
        catch { return ""; }
    }

    /// <summary>按分类生成一批口播话术，返回行列表。count 条。</summary>
    public static async Task<List<string>> GenerateAsync(string catName, int count, string product = "", string rhythm = "")
    {
        // A missing API key or a non-positive count returns an empty list without sending
        // anything.
        if (string.IsNullOrWhiteSpace(GetKey()) || count <= 0) return new List<string>();

        var productInfo = LoadProductByName(product);
        // The length target is chosen in layers. The default range is replaced by the product's
        // own tier text when the named product exists in the knowledge base, and replaced again by
        // a rhythm preset whenever rhythm is given, so rhythm wins.
        var productDuration = "每条话术 30~80 字，约 10~20 秒口播，口语化、有直播间节奏感。";
        if (productInfo.HasValue)
            productDuration = ProductDurationText(productInfo.Value.content);
        if (!string.IsNullOrWhiteSpace(rhythm))
            productDuration = RhythmPrompt(rhythm);

        var cardProductBlock = ProductCardBridge.BuildPromptBlock(
            productInfo.HasValue
                ? ProductCardBridge.FromContent(productInfo.Value.title, productInfo.Value.content)
                : null);

        // System prompt order: role line, platform redlines, ToneBase, brand brief, framework
        // append, then numbered items 16 (banned words), 17 (custom safety lines) and 18 (length
        // target plus facts). After those come recent review notes, active skills and
        // generalization rules. Items 16 and 17 are left out when their lists are empty.
        var sys = "你是直播带货行业的资深文案策划，服务对象是直播间运营者。你只输出口播话术正文，不解释、不客套、不加标题、不输出多余内容。硬性红线：\n"
            + SkillService.RedlineBase()
            + ToneBase + BrandBrief()
            + FrameworkService.PromptAppend();
        var banned = LoadBannedWords();
        if (banned.Count > 0)
            sys += "\n16. 以下词一律不得出现：" + string.Join("、", banned) + "。";
        var safety = LoadSafetyLines();
        if (safety.Count > 0)
            sys += "\n17. 额外红线（用户自定义，必须遵守）：" + string.Join("；", safety) + "。";
        // With a matched product, the fact block is the product card, or the raw title and content
        // when the card block is empty. Without a match, up to eight knowledge-base products serve
        // as facts.
        if (productInfo.HasValue)
        {
            sys += "\n18. 本批话术目标：" + productDuration
                + "\n商品事实来源（当前讲解商品，只准引用以下内容，不得编造规格、价格、库存等参数）：\n"
                + (cardProductBlock.Length > 0 ? cardProductBlock : "· " + productInfo.Value.title + "：" + productInfo.Value.content + "\n");
        }
        else
        {
            var products = LoadProducts(8);
            if (products.Count > 0)
            {
                var sb = new StringBuilder("\n18. 本批话术目标：" + productDuration + "\n商品事实来源（只准引用以下内容，不得编造规格、价格、库存等参数）：\n");
                foreach (var (title, content) in products)
                    sb.AppendLine("· " + title + "：" + content);
                sys += sb.ToString();
            }
            else
            {
                sys += "\n18. 本批话术目标：" + productDuration;
            }
        }
        // Up to three of the newest review documents are flattened to one line each, so they
        // appear in the prompt as lessons.
        var reviews = LoadReviews(3);
        if (reviews.Count > 0)
        {
            var rsb = new StringBuilder("\n\n历史复盘经验（生成话术时务必吸取以下教训，避免重复上次问题）：\n");
            foreach (var (title, content) in reviews)
                rsb.AppendLine("· " + title + "：" + (content ?? "").Replace("\r", " ").Replace("\n", " "));
            sys += rsb.ToString();
        }
        sys += SkillBlock("文案生成");
        sys += GeneralizationRules(productInfo.HasValue);

        var rhythmHint = rhythm.Length > 0 ? " · 节奏目标：" + RhythmLabel(rhythm) : "";
        try
        {
            // 分多路并发：各写本该分类的一部分，合并；任一路挂了只少那部分，不连累整批。
            var lanes = Math.Min(AiGenSpeed.PoolLanes, count);
            // Splits count across lanes with ceiling division. Count 10 over 4 lanes gives per 3,
            // so the lanes take 3, 3, 3 and 1. Count 5 over 4 lanes gives per 2, so the fourth
            // lane starts at 6 and is left empty.
            var per = (count + lanes - 1) / lanes;
            // Each lane gets a different angle by its index, wrapping after six. This is what
            // keeps lanes that cannot see each other from writing the same kind of line.
            var angleSets = new[]
            {
                "开场互动、中控氛围",
                "产品卖点、使用场景",
                "价格促销、逼单",
                "售后承诺、信任背书",
                "口感实测、吃法做法",
                "人群推荐、对比说明"
            };
            // Progress goes to the "drafts" channel. Partial posts streamed previews at absolute
            // positions start+k, Line posts the final polished lines, and End runs once after all
            // lanes finish.
            AiGenProgress.Begin("drafts", count);
            // One slot per lane, written only by that lane's task. Concatenating the slots after
            // WhenAll therefore keeps lane order, whichever lane finished first.
            var rows = new List<string>[lanes];
            var errors = new List<string>();
            var tasks = new List<Task>();
            for (var laneIndex = 0; laneIndex < lanes; laneIndex++)
            {
                var idx = laneIndex;
                var start = idx * per;
                var take = Math.Min(per, count - start);
                if (take <= 0) { rows[idx] = new List<string>(); continue; }
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        var lane = "当前话术分类：" + catName + rhythmHint + "。";
                        lane += productInfo.HasValue
                            ? "当前讲解商品：" + productInfo.Value.title + "。本次只写 " + take + " 条互不重复的口播话术。"
                            : "本次只写 " + take + " 条互不重复的口播话术。";
                        lane += "本路负责：" + angleSets[idx % angleSets.Length] + "，不要写成同一句。输出格式：每行一条，用 1. 2. 3. 编号，不要空行。";
                        var partialLines = 0; // 本路已上屏的完整行数
                        // Max tokens scale with the lane's share: take*260+300, clamped to
                        // 700..2400. For example, 3 lines give 1080 and 10 lines hit the 2400 cap.
                        // The fast model is used at temperature 1.0.
                        var txt = await ChatStreamAsync(
                            sys, lane, 1.0, Math.Clamp(take * 260 + 300, 700, 2400),
                            partial =>
                            {
                                // The streamed text is cumulative, so only the pieces before the
                                // last newline count as complete. The preview is republished only
                                // when the complete-line count grows, and at most take lines are
                                // shown, with numbering removed.
                                var pl = partial.Split('\n');
                                var complete = 0;
                                for (var k = 0; k < pl.Length - 1; k++) if (pl[k].Trim().Length >= 4) complete++;
                                if (complete <= partialLines) return;
                                partialLines = complete;
                                var printed = 0;
                                for (var k = 0; k < pl.Length - 1; k++)
                                {
                                    if (printed >= take) break;
                                    var t = Regex.Replace(pl[k].Trim(), @"^\s*\d+[\.、\)]\s*", "").Trim();
                                    if (t.Length >= 4) { AiGenProgress.Partial("drafts", start + printed, t); printed++; }
                                }
                            },
                            GetFastModel());
                        // Final lines are parsed and each is passed through EmoTune and FactGuard.
                        // ToneGate polishing follows, and it may rewrite failing lines with one
                        // more model call.
                        var arr = ParseLines(txt, take);
                        for (var idx2 = 0; idx2 < arr.Count; idx2++)
                            arr[idx2] = FactGuard.Safe(EmoTune(arr[idx2]));
                        arr = await PolishToneAsync(sys, arr, GetFastModel());
                        for (var idx3 = 0; idx3 < arr.Count && idx3 < take; idx3++)
                            AiGenProgress.Line("drafts", start + idx3, arr[idx3]);
                        rows[idx] = arr;
                    }
                    catch (Exception e)
                    {
                        // A failed lane records its message and contributes no lines. The other
                        // lanes still complete, so the batch can come back shorter than count.
                        lock (errors) errors.Add(e.Message);
                        rows[idx] = new List<string>();
                    }
                }));
            }
            await Task.WhenAll(tasks);
            var all = new List<string>();
            foreach (var r in rows) if (r != null) all.AddRange(r);
            // Only the first two lane errors appear in the progress end message.
            AiGenProgress.End(errors.Count > 0 ? string.Join("；", errors.Take(2)) : "");
            // Take(count) caps the merged list. The outer catch covers only failures outside the
            // lane tasks, and it also closes the progress channel.
            return all.Take(count).ToList();
        }
        catch
        {
            AiGenProgress.End("生成失败");
            return new List<string>();
        }
    }

    /// <summary>把一段文本粗算成会被朗读的字数：去掉情绪标记、标点与空白，只算「说出来的字」。</summary>
    private static int SpokenLen(string s)
    {
        // Only letters and digits that would be spoken are counted. For "来，三斤！" the comma and the
        // exclamation mark are Unicode punctuation, so the count is 3.
        if (string.IsNullOrEmpty(s)) return 0;
        var n = 0;
        var stripped = EmotionMarkup.Strip(s);
        foreach (var ch in stripped)
            if (!char.IsPunctuation(ch) && !char.IsWhiteSpace(ch) && !char.IsSymbol(ch)) n++;
        return n;
    }

    /// <summary>
    /// 按「播放时长」写一条口播。让 DeepSeek 直接写出刚好能在 N 秒内讲完的话术，
    /// 字数给到「时长 × 语速」，画面就能跟讲解对齐，不用临时压缩或掐段。
    /// </summary>
    public static async Task<string> GenerateAnchoredAsync(double seconds, int targetChars, string? product, string? stage,
        Dictionary<string, string>? attrs, ProductCardInfo? card = null)
    {
        // Returns empty when there is no key or when seconds or targetChars is not positive. A
        // missing card is built from attrs and the product name.
        if (string.IsNullOrWhiteSpace(GetKey()) || seconds <= 0 || targetChars <= 0) return "";
        card ??= ProductCardBridge.FromAttrs(attrs, product);
        var sys = new StringBuilder("你是直播带货行业的资深文案策划，服务对象是直播间运营者。你只输出口播话术正文，不解释、不客套、不加标题、不输出多余内容。硬性红线：\n"
            + SkillService.RedlineBase()
            + ToneBase + BrandBrief()
            + FrameworkService.PromptAppend());
        var banned = LoadBannedWords();
        if (banned.Count > 0) sys.Append("\n16. 以下词一律不得出现：").Append(string.Join("、", banned)).Append("。");
        var safety = LoadSafetyLines();
        if (safety.Count > 0) sys.Append("\n17. 额外红线（用户自定义，必须遵守）：").Append(string.Join("；", safety)).Append("。");
        var fp = ProductCardBridge.BuildPromptBlock(card);
        // Facts come from the product card when its block is non-empty, otherwise from up to eight
        // knowledge-base products. The skill block is appended only in these two cases, so with
        // neither a card nor products the prompt has no skills.
        if (fp.Length > 0)
        {
            sys.Append("\n10. ").Append(fp);
            sys.Append(SkillBlock("文案生成"));
        }
        else
        {
            var products = LoadProducts(8);
            if (products.Count > 0)
            {
                var sb = new StringBuilder("\n10. 商品事实来源（只准引用以下内容，不得编造规格、价格、库存等参数）：\n");
                foreach (var (title, content) in products) sb.AppendLine("· " + title + "：" + content);
                sys.Append(sb.ToString());
                sys.Append(SkillBlock("文案生成"));
            }
        }
        // 含标点的全文字数，以及疑问尾 / 称呼 / 自答附和的下限。
        var full = (int)Math.Round(targetChars * 1.25);
        var qMin = Math.Max(3, (int)Math.Ceiling(targetChars * 1.0 / 100.0));
        var cMin = Math.Max(3, (int)Math.Ceiling(targetChars * 1.5 / 100.0));
        var aMin = Math.Max(2, (int)Math.Ceiling(targetChars * 0.6 / 100.0));
        sys.Append("\n18. 【最后自检 · 逐条打勾，缺一条就重写】本段 ").Append(targetChars)
            .Append(" 个中文字（标点不算），必须同时满足：")
            .Append("① 疑问尾（好不好/对不对/是不是/对吧/是吧/能懂吧）≥").Append(qMin)
            .Append(" 次；")
            .Append("② 称呼（宝贝/宝宝/宝妈/宝们/兄弟们/家人们）≥").Append(cMin)
            .Append(" 次，且至少换 2 种；")
            .Append("③ 自答附和（是的/对的/没错/没毛病/对啊）≥").Append(aMin)
            .Append(" 次；")
            .Append("④ 平均每句 7~12 字，超过 20 字的长句最多 1 句；")
            .Append("⑤ 福利口令四步齐全且顺序不变：加好关注 → 领福袋 → 点粉丝券 → 下单一号链接；")
            .Append("⑥ 产地/规格/价格只准引用上面「商品事实来源」，一个字不许编。")
            .Append("⑦ 全文含标点约 ").Append(full).Append(" 字（说话字数才是 ").Append(targetChars)
            .Append("）；")
            .Append("⛔ 技能里与本条字数不一致的时长口径，一律以本条 ").Append(targetChars).Append(" 个说话字为准。");
        var user = new StringBuilder();
        user.Append("本段话术将配合一条时长 ").Append(Math.Round(seconds, 1))
            .Append(" 秒的素材画面播放，必须在 ").Append(Math.Round(seconds, 1))
            .Append(" 秒内口播完，超长就配不齐。");
        // For 120 characters over 30 seconds, the stated pace is 4.0 characters per second and the
        // allowed range is 112~128. The lower bound never drops below 8, and the pace divisor is
        // at least 1 second.
        user.Append("目标字数约 ").Append(targetChars).Append(" 个中文字（标点符号不算字数；按正常语速 ")
            .Append(Math.Round(targetChars / Math.Max(1d, seconds), 1)).Append(" 字/秒），请严格控制在 ")
            .Append(Math.Max(8, targetChars - 8)).Append("~").Append(targetChars + 8).Append(" 字之间，宁可略短不可超长。");
        if (!string.IsNullOrWhiteSpace(stage)) user.Append("话术阶段：").Append(stage).Append("。");
        if (!string.IsNullOrWhiteSpace(product)) user.Append("商品链接：").Append(product).Append("。");
        if (fp.Length > 0) user.Append("\n").Append(fp);
        else if (attrs != null && attrs.Count > 0)
            user.Append("商品属性：").Append(string.Join("、", attrs.Select(a => a.Key + "=" + a.Value))).Append("。");
        // The with-punctuation range is full ±30, for example 120~180 when full is 150.
        user.Append("换算成含标点的全文，大约 ").Append(full).Append(" 字，").Append(full - 30).Append("~").Append(full + 30).Append(" 字之间。");
        user.Append("请输出一条口语化、有直播间节奏感的口播文案，正文即可。");
        user.Append("写完自己数一遍：字数、疑问尾、称呼、自答附和、福利四步口令——缺哪条补哪条，缺一条就重写。");
        try
        {
            // Non-streaming call with the main model at temperature 0.8 and a 900-token ceiling.
            // Identical prompts are answered from the shared cache.
            var content = await ChatAsync(sys.ToString(), user.ToString(), 0.8, 900);
            var flat = FlattenOne(content);
            // 字数不够就续写补一轮，按字数补够，别靠中途截断收尾。
            for (var round = 0; round < 3 && flat.Length >= 4 && SpokenLen(flat) < targetChars * 0.96; round++)
            {
                // Up to three top-up rounds run while the spoken length is under 96% of the
                // target, for example below 115.2 when the target is 120. A rewrite is kept only
                // if it is longer and at most 60 characters over the target; otherwise the loop
                // stops. A failed request also ends it.
                try
                {
                    var more = user + "上面这条只写了 " + SpokenLen(flat) + " 个中文字，和目标还差 "
                        + (targetChars - SpokenLen(flat)) + " 字。请补上还没讲到的卖点、使用场景和福利口令，重新输出完整一段，不要重复已经说过的句子。";
                    var c2 = FlattenOne(await ChatAsync(sys.ToString(), more, 0.85, 900));
                    if (SpokenLen(c2) > SpokenLen(flat) && SpokenLen(c2) <= targetChars + 60) { flat = c2; continue; }
                    break;
                }
                catch { break; }
            }
            // Output under 4 characters returns empty. Otherwise the text goes through emotion
            // tuning, FactGuard and the card's output step.
            return flat.Length >= 4 ? ProductCardBridge.ApplyOutput(FactGuard.Safe(EmoTune(flat)), card) : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// The memo key is version then product, so versions A, B and C of one product keep separate
    /// segment sets. A null version is treated as "A".
    /// </summary>
    private static string LongKey(string version, string product) => (version ?? "A") + "|" + product;

    /// <summary>
    /// Returns a copy taken under the lock, or six empty slots when nothing is stored. Callers can
    /// index 0..5 without checks and cannot change the shared array.
    /// </summary>
    private static string[] LongMemoGet(string version, string product)
    {
        lock (_longSegLk)
        {
            return _longSegMemo.TryGetValue(LongKey(version, product), out var cur)
                ? (string[])cur.Clone()
                : new string[6];
        }
    }

    private static void LongMemoSet(string version, string product, int index, string text)
    {
        // Indexes outside 0..5 are ignored. Writing index 0 always starts a fresh six-slot array,
        // which discards the later segments stored under that key. Other indexes copy the current
        // array, set one slot and swap the copy in, so a reader holding an earlier copy never sees
        // it change.
        if (index < 0 || index >= 6) return;
        lock (_longSegLk)
        {
            var key = LongKey(version, product);
            if (index == 0 || !_longSegMemo.TryGetValue(key, out _) || _longSegMemo[key] == null)
                _longSegMemo[key] = new string[6];
            var cur = (string[])_longSegMemo[key].Clone();
            cur[index] = text ?? "";
            _longSegMemo[key] = cur;
        }
    }

    /// <summary>前面段已经用过的事实（按 FactKeys 的关键词命中），
    /// 给后续段一句「别再讲这些」，避免几段重复讲同一件事。</summary>
    private static string FactDigest(IReadOnlyList<string> prevSegs, FrameworkService.LongformSpec? lf)
    {
        // For each fact category, the first non-blank keyword found in any earlier segment
        // (ordinal, case-sensitive) is reported as "category（keyword）". At most six hits are
        // joined. Without a framework spec or fact keys, the digest is empty.
        if (lf == null || lf.FactKeys.Count == 0) return "";
        var done = new List<string>();
        foreach (var kv in lf.FactKeys)
        {
            var hit = kv.Value.FirstOrDefault(kw =>
                !string.IsNullOrWhiteSpace(kw) && prevSegs.Any(t => t?.Contains(kw, StringComparison.Ordinal) == true));
            if (hit != null) done.Add(kv.Key + "（" + hit + "）");
        }
        return string.Join("；", done.Take(6));
    }

    /// <summary>长稿第 N 段：逐段接力，每段前面给它「上一段讲过什么」。
    /// segTarget 按「剩余字数 / 剩余段数」重算，避免某一段写短了把整篇拖短。
    /// onPartial / parallel：供并行整批时逐段回显。</summary>
    public static async Task<string> GenerateLongSegAsync(
        int segIndex, string[] segNames, int segTarget,
        string version, string? product, string? stage,
        Dictionary<string, string>? attrs, string? prevTail,
        ProductCardInfo? card = null,
        bool parallel = false,
        Action<string>? onPartial = null)
    {
        // Returns empty when there is no key or the target is not positive. The segment name falls
        // back to a generic label when the index is out of range.
        if (string.IsNullOrWhiteSpace(GetKey()) || segTarget <= 0) return "";
        card ??= ProductCardBridge.FromAttrs(attrs, product);
        var segName = segIndex >= 0 && segIndex < segNames.Length ? segNames[segIndex] : "本段";
        var lf = FrameworkService.Longform;
        // The version picks the opening angle: B leads with who buys and how it is used, C with a
        // life scene, and any other value, including A, with the origin.
        var angle = version == "B" ? "从「谁在买、买回去怎么用」切入（人群切入）"
            : version == "C" ? "从具体生活场景切入（场景切入）"
            : "从产地 / 生长环境 / 采摘讲起（产地切入）";

        var sys = new StringBuilder(
            "你是直播带货行业的资深口播文案，正在写一整场直播的「长稿」（六段叙事主线）。"
            + "只输出这一段的口播正文，不解释、不客套、不加标题、不写小标题、不列点。硬性红线：\n"
            + SkillService.RedlineBase()
            + ToneBase + BrandBrief()
            + FrameworkService.PromptAppend());
        var banned = LoadBannedWords();
        if (banned.Count > 0) sys.Append("\n16. 以下词一律不得出现：").Append(string.Join("、", banned)).Append("。");
        var safety = LoadSafetyLines();
        if (safety.Count > 0) sys.Append("\n17. 额外红线（用户自定义，必须遵守）：").Append(string.Join("；", safety)).Append("。");
        sys.Append(SkillBlock("文案生成"));
        sys.Append("\n\n【长稿规则（必须执行）】\n")
            .Append("1. 这是一整场直播讲解的六段主线，顺序固定：").Append(string.Join(" → ", segNames)).Append("。\n")
            .Append("2. 每次只写被指定的那一段，讲清这一段该讲的事，不越界去讲别段。\n")
            .Append("3. ⛔ 不许说「刚才说了价格 / 前面提过品牌」这种还没发生的话；只允许承接「已经讲过的那一段主题」。\n")
            .Append("4. 全程口语短句、有直播间节奏，中间自然穿插互动（扣1 / 点点关注 / 扣个想要）。\n")
            .Append("5. ⛔ 产地 / 规格 / 价格 / 资质只准引用下面「商品事实来源」，一个字不许编。\n")
            .Append("6. 三问骨架：主题/产品力/场景 = 为什么要买；品牌 = 为什么找我买；价格锚点/行为指令 = 为什么现在买。缺一问这段就不合格。\n")
            .Append("7. ⛔ 不许假采购身份（我自己去收 / 我去产地收 / 我站在地头 / 我盯着打包 / 我在新西兰）—— 少用第一人称，优先用「咱们 / 这批货 / 到店」，不写个人行踪和越权细节。\n");

        // memo is a snapshot of earlier segments for this version and product. Both modes read it,
        // but only sequential mode uses it for length and context.
        var card2 = ProductCardBridge.BuildPromptBlock(card);
        var memo = LongMemoGet(version, product ?? "");

        // Sequential mode recomputes the target from what is left. totalTarget is 6% above the
        // framework total, or segTarget × segment count when there is none; the characters already
        // written are subtracted, the rest is divided over the remaining segments and padded by
        // 10%. Example with six segments, segTarget 300 and no framework total: totalTarget =
        // 1908; at segIndex 2 with 630 written, remain = 1278/4 = 319.5 and segLen = 351, inside
        // the 210..480 clamp.
        if (!parallel)
        {
            var totalTarget = (int)((lf != null && lf.TargetTotalChars > 0
                ? lf.TargetTotalChars
                : segTarget * Math.Max(1, segNames.Length)) * 1.06);
            var writtenSoFar = 0;
            for (var p = 0; p < segIndex && p < memo.Length; p++)
                writtenSoFar += (memo[p] ?? "").Length;
            var fp = segIndex >= segNames.Length - 1;
            var remainingSegs = Math.Max(1, segNames.Length - segIndex);
            var remain = (double)(totalTarget - writtenSoFar) / remainingSegs;
            int segLen;
            // The last segment takes everything still owed plus 10%, clamped to 400..1800. With
            // 1500 of 1908 written, it gets round(408×1.1) = 449.
            if (fp) { segLen = (int)Math.Round((totalTarget - writtenSoFar) * 1.1); segLen = Math.Clamp(segLen, 400, 1800); }
            else
            {
                segLen = (int)Math.Round(remain * 1.1);
                segLen = Math.Clamp(segLen, (int)(segTarget * 0.7), (int)(segTarget * 1.6));
                // Guard for tiny targets: if the clamped value is still under 120, use segTarget,
                // but never less than 120.
                if (segLen < 120) segLen = Math.Max(120, segTarget);
            }
            segTarget = segLen;
        }

        // totalLen and written are used only in the final-segment wording. written counts the raw
        // characters of stored segments, punctuation included.
        var totalLen = lf != null && lf.TargetTotalChars > 0 ? lf.TargetTotalChars : segTarget * Math.Max(1, segNames.Length);
        var isFinal = segIndex >= segNames.Length - 1;
        // Previous-segment context: parallel mode uses only prevTail. Sequential mode uses the
        // stored previous segment and falls back to prevTail when that slot is empty.
        var rawPrevSeg = parallel ? prevTail ?? "" : (segIndex > 0 ? memo[segIndex - 1] : "") ?? "";
        var prevSeg = rawPrevSeg;
        if (string.IsNullOrWhiteSpace(prevSeg)) prevSeg = prevTail ?? "";
        var prevName = segIndex > 0 && segIndex - 1 < segNames.Length ? segNames[segIndex - 1] : "";
        // Only the last sentence is quoted (up to 90 characters, then cut to 80 in the prompt).
        // The new segment can continue from it without the whole previous segment being copied
        // into the prompt.
        var prevLast = LastSentence(prevSeg);
        // 把「已经讲过的实体」告诉下一段，别几段都讲一遍产地/价格/规格。
        var factsUsed = parallel ? "" : FactDigest(memo.Take(Math.Max(0, segIndex)).ToArray(), lf);
        var written = 0;
        for (var w = 0; w < segIndex && w < memo.Length; w++) written += (memo[w] ?? "").Length;

        var user = new StringBuilder();
        user.Append("商品：").Append(string.IsNullOrWhiteSpace(product) ? "（按事实来源）" : product).Append("。");
        if (!string.IsNullOrWhiteSpace(stage)) user.Append("话术阶段：").Append(stage).Append("。");
        if (card2.Length > 0) user.Append("\n").Append(card2);
        else if (attrs != null && attrs.Count > 0)
            user.Append("\n商品属性（只准引用）：").Append(string.Join("；", attrs.Select(a => a.Key + "=" + a.Value))).Append("。");
        else user.Append("\n商品卡没有提供：只用主题和这一段的目标写，产地 / 规格 / 价格 / 资质一个字都不许提。\n");

        // The allowed range is 95% to 112% of the target, for example 285 to 336 characters for a
        // target of 300.
        user.Append("\n本次只写第 ").Append(segIndex + 1).Append(" 段「").Append(segName).Append("」。")
            .Append("整篇切入角度：").Append(angle).Append("。")
            .Append("本段目标 ").Append(segTarget).Append(" 个中文字（标点不算），不少于 ").Append((int)(segTarget * 0.95))
            .Append("、不超过 ").Append((int)(segTarget * 1.12)).Append(" 字。");

        user.Append("\n本段任务书：").Append(FrameworkService.SegmentTaskPrompt(segIndex));
        if (prevName.Length > 0)
            user.Append("\n上一段是「").Append(prevName).Append("」；下一段")
                .Append(segIndex + 1 < segNames.Length ? "是「" + segNames[segIndex + 1] + "」" : "没有（这是最后一段）")
                .Append("。");
        if (prevLast.Length > 0)
            user.Append("\n上一段").Append(prevName.Length > 0 ? "「" + prevName + "」" : "").Append("结尾这句：")
                .Append("「").Append(Truncate(prevLast, 80)).Append("」。本段开头要顺着他这句话往下接，别重复这句，也别套过渡词。");
        else if (parallel && segIndex > 0)
            user.Append("\n这是并行写的第 ").Append(segIndex + 1).Append(" 段：开头一句话点到上一段的主题即可，⛔ 不要复述它的具体句子，也不要套过渡词。");
        if (factsUsed.Length > 0)
            user.Append("\n已用事实（前面段落已经讲过，本段不要再展开讲一遍，最多一句带过）：").Append(factsUsed).Append("。");

        // In sequential mode the last segment is told the total for the whole piece and how much
        // is already written, so it does not stop short.
        if (isFinal && !parallel)
            user.Append("\n这是全篇最后一段：整篇要收在 ").Append(totalLen).Append(" 字左右，")
                .Append("前面已经写了 ").Append(written).Append(" 字，所以本段要写足 ").Append(segTarget)
                .Append(" 字左右，别草草收尾。");
        user.Append("\n直接输出第 ").Append(segIndex + 1).Append(" 段正文。");

        // The token ceiling is twice the target plus 400, clamped to 800..8192. A 300-character
        // target gets 1000.
        var maxTok = Math.Clamp(segTarget * 2 + 400, 800, 8192);

        try
        {
            // Streams only when a partial callback is supplied. Both paths use the same response
            // cache.
            var content = onPartial == null
                ? await ChatAsync(sys.ToString(), user.ToString(), 0.92, maxTok)
                : await ChatStreamAsync(sys.ToString(), user.ToString(), 0.92, maxTok, onPartial);
            var flat = FlattenOne(content);
            // 单段硬门：低于下限就续写补足，高于上限就压缩消重
            // ① 补字：低于下限时续写，轮数上限 2
            var round = 0;
            // The top-up runs at most twice while the spoken length is under 95% of the target. A
            // rewrite is kept only if it is longer, and each accepted rewrite is pushed to
            // onPartial so the preview shows the latest text.
            for (; round < 2 && flat.Length >= 4 && SpokenLen(flat) < segTarget * 0.95; round++)
            {
                try
                {
                    var more = user + "上面这段只写了 " + SpokenLen(flat) + " 个中文字，和目标还差 "
                        + (segTarget - SpokenLen(flat)) + " 字。请把还没讲到的（具体的事、场景、互动）补齐，重新输出完整一段，不要重复已经说过的句子。";
                    var c2 = FlattenOne(await ChatAsync(sys.ToString(), more, 0.9, maxTok));
                    if (SpokenLen(c2) > SpokenLen(flat)) { flat = c2; onPartial?.Invoke(flat); continue; }
                    break;
                }
                catch { break; }
            }
            // ② 硬上限决策：超过 segTarget*1.12 才压；压缩只删重、不加事实（轮数上限 4）
            var cap = (int)(segTarget * 1.12);
            // Trimming runs up to four times, at low temperature, while the text is over the cap.
            // Each request asks to remove at least n − segTarget characters, and a rewrite is kept
            // only if it is shorter. For example, 360 characters against a target of 300 asks to
            // delete 60, with a cap of 336.
            for (round = 0; round < 4 && flat.Length >= 4 && SpokenLen(flat) > cap; round++)
            {
                try
                {
                    var n = SpokenLen(flat);
                    var more2 = user + "上面这段写了 " + n + " 个字，超过上限 " + cap + " 字，至少要删掉 " + (n - segTarget)
                        + " 个字。\n只做减法：⛔ 不许新增任何内容、不许换角度、不许补充新事实；\n"
                        + "删法按顺序来：① 同一个意思说了两遍的，只留一句；② 连续举例的只留一个；③ 形容词和铺垫删掉，只留事实；④ 互动句最多留两处。\n"
                        + "直接输出压缩后的完整一段，" + segTarget + " 字左右（不许超过 " + cap + " 字）。";
                    var c2 = FlattenOne(await ChatAsync(sys.ToString(), more2, 0.45, maxTok));
                    if (SpokenLen(c2) < SpokenLen(flat)) { flat = c2; onPartial?.Invoke(flat); continue; }
                    break;
                }
                catch { break; }
            }
            // The final text is stored in the memo only when it has at least 4 characters. A
            // failed segment leaves its slot empty, and with it the next segment's context.
            var final = flat.Length >= 4
                ? ProductCardBridge.ApplyOutput(FactGuard.Safe(EmoTune(flat)), card, segIndex, false)
                : "";
            if (final.Length >= 4) LongMemoSet(version, product ?? "", segIndex, final);
            return final;
        }
        catch { return ""; }
    }

    /// <summary>长稿并行整批，但每段完成立刻回调（给界面逐段铺上去），且结果按段写进记忆。</summary>
    public static async Task<string[]> GenerateLongBatchAsync(
        string[] segNames, int[] targets,
        string version, string product, string? stage,
        Dictionary<string, string>? attrs, ProductCardInfo? card)
    {
        // 并发上限取 AiGenSpeed.LongLanes。
        var n = Math.Min(segNames.Length, targets.Length);
        // Works on the shorter of segNames and targets. Each slot in rows is written by exactly
        // one task.
        var rows = new string[n];
        AiGenProgress.Begin("long", n);
        // Concurrency is LongLanes clamped to 1..n, and at least 1 even when n is 0.
        var gate = new SemaphoreSlim(Math.Clamp(AiGenSpeed.LongLanes, 1, Math.Max(1, n)));
        var tasks = new List<Task>();
        for (var i = 0; i < n; i++)
        {
            var idx = i;
            tasks.Add(Task.Run(async () =>
            {
                await gate.WaitAsync();
                try
                {
                    // Parallel pass: every segment is written with no previous text
                    // (parallel=true, empty prevTail). Each streams its previews to the "long"
                    // progress channel at its own index.
                    rows[idx] = await GenerateLongSegAsync(idx, segNames, targets[idx],
                        version, product, stage, attrs, "", card, true,
                        partial => AiGenProgress.Partial("long", idx, partial));
                }
                catch { rows[idx] = ""; }
                finally { gate.Release(); }
            }));
        }
        await Task.WhenAll(tasks);

        // 并行整批回来若有空段，顺着已写好的上一段逐段补救（串行）。
        for (var i = 0; i < n; i++)
        {
            // The repair pass runs in order, so a repaired segment becomes the previous text for
            // the next empty one. It uses sequential mode, which recomputes the target from the
            // memo.
            if (!string.IsNullOrWhiteSpace(rows[i])) continue;
            try
            {
                var prev = i > 0 ? (rows[i - 1] ?? "") : "";
                rows[i] = await GenerateLongSegAsync(i, segNames, targets[i],
                    version, product, stage, attrs, prev, card);
            }
            catch { /* 留空 */ }
        }
        // Final lines are published only after repair, in segment order. Segments that are still
        // empty stay empty in the returned array.
        for (var i = 0; i < n; i++)
            if (!string.IsNullOrWhiteSpace(rows[i])) AiGenProgress.Line("long", i, rows[i]);
        AiGenProgress.End("");
        return rows;
    }

    /// <summary>取一段话的最后一句（结尾那个标点不算分界，按它之前最后一个句末标点切取末尾）。</summary>
    private static string LastSentence(string text)
    {
        // Scans from the end for a sentence-ending mark that is not the final character. For
        // "A。B！" the cut falls at 。 and the result is "B！". With no earlier mark the whole text is
        // used; leading commas are stripped and the result is capped at 90 characters.
        var t = (text ?? "").Trim();
        if (t.Length == 0) return "";
        var cut = -1;
        for (var i = t.Length - 1; i >= 0; i--)
        {
            if (t[i] is '。' or '？' or '！' or '?' or '!' && i != t.Length - 1) { cut = i; break; }
        }
        var s = (cut >= 0 ? t.Substring(cut + 1) : t).Trim();
        return Truncate(s.TrimStart('，', ',', '、'), 90);
    }

    /// <summary>讲解版本池：同一商品多版话术。角度要轮换，禁止同批雷同。</summary>
    public static async Task<List<string>> GenerateProductPoolAsync(string product, int count, List<string>? existing, string role)
    {
        // Needs a key, a positive count and a product found in the knowledge base. Otherwise it
        // returns an empty list before any request.
        if (string.IsNullOrWhiteSpace(GetKey()) || count <= 0) return new List<string>();
        var pInfo = LoadProductByName(product);
        if (pInfo == null) return new List<string>();
        AiGenSpeed.Sweep();

        var card = ProductCardBridge.FromContent(pInfo.Value.title, pInfo.Value.content);
        var fp = ProductCardBridge.BuildPromptBlock(card);
        var title = pInfo.Value.title;

        var roleName = string.IsNullOrWhiteSpace(role) ? "主播" : role.Trim();
        var sys = new StringBuilder(
            "你是直播带货行业的资深口播文案，只输出话术正文，不解释、不客套、不加标题。硬性红线：\n"
            + SkillService.RedlineBase()
            + ToneBase + BrandBrief()
            + FrameworkService.PromptAppend());
        var banned = LoadBannedWords();
        if (banned.Count > 0) sys.Append("\n16. 以下词一律不得出现：").Append(string.Join("、", banned)).Append("。");
        var safety = LoadSafetyLines();
        if (safety.Count > 0) sys.Append("\n17. 额外红线（用户自定义，必须遵守）：").Append(string.Join("；", safety)).Append("。");
        sys.Append("\n10. 商品事实来源（只准引用）：\n");
        if (fp.Length > 0) sys.Append(fp);
        else sys.Append("· ").Append(title).Append("：").Append(pInfo.Value.content).Append('\n');
        // A role containing either assistant-anchor marker gets a supporting-voice note. Every
        // other role, including the blank default, gets the main-anchor voice.
        sys.Append("【本批口吻】").Append(roleName)
            .Append(roleName.Contains("助播") || roleName.Contains("副播")
                ? "（配合主播，短句、接话、补氛围，不抢主讲）\n"
                : "（主讲口吻，笃定、少用第一人称、每句收得住）\n");
        sys.Append(SkillBlock("文案生成"));
        sys.Append("\n\n【讲解版本池规则（必须执行）】\n")
            .Append("1. 每版必须换讲解角度/结构：卖点引入、材质规格、价格对比、福利逼单、售后承诺、使用场景、人群推荐等侧重点轮换，禁止同批高度雷同；\n")
            .Append("2. 每版开头用不同开场方式（围绕商品自然开场，不套用泛化称呼池）；\n")
            .Append("3. 长短结合：完整讲解 30~40 秒口播（约 120~180 字），短平快版 20 秒内（约 60~90 字）；\n")
            .Append("4. 少用第一人称，优先用「咱们 / 这批货 / 到店」；句子收得住；⛔ 不许旁白腔、不许把责任推给客服。\n");

        var sysText = sys.ToString();
        // Only the last 12 existing versions, each cut to 80 characters, are listed as things not
        // to repeat. This bounds the prompt size for large pools.
        var existingDigest = new StringBuilder();
        if (existing != null && existing.Count > 0)
        {
            var recent = existing.Skip(Math.Max(0, existing.Count - 12)).ToList();
            for (var i = 0; i < recent.Count; i++)
                existingDigest.Append("· 已存在").Append(i + 1).Append("：").Append(Truncate(recent[i], 80)).Append('\n');
        }

        // 分路并发生成 — 结构同 GenerateAsync：每路背自己那份角度，互相看不见，角度更散
        var lanes = Math.Min(AiGenSpeed.PoolLanes, count);
        // Same ceiling-division split as GenerateAsync. A lane with more than five lines also gets
        // the angle three positions further on, so lane 0 covers angles 0 and 3.
        var per = (count + lanes - 1) / lanes;
        var angleSets = new[]
        {
            "卖点引入、材质规格", "使用场景、人群推荐", "价格对比、福利逼单", "售后承诺、信任背书",
            "口感实测、吃法做法", "中控氛围、互动接话"
        };
        AiGenProgress.Begin("pool", count);
        var results = new List<string>[lanes];
        var errors = new List<string>();
        var gate = new SemaphoreSlim(lanes, lanes);
        var tasks = new List<Task>();
        for (var li = 0; li < lanes; li++)
        {
            var idx = li;
            var start = idx * per;
            var take = Math.Min(per, count - start);
            if (take <= 0) { results[idx] = new List<string>(); continue; }
            tasks.Add(Task.Run(async () =>
            {
                await gate.WaitAsync();
                try
                {
                    var angle = angleSets[idx % angleSets.Length] + (take > 5 ? "、" + angleSets[(idx + 3) % angleSets.Length] : "");
                    var user = new StringBuilder();
                    user.Append("请为商品「").Append(title).Append("」写第 ")
                        .Append(start + 1).Append("~").Append(start + take).Append(" 版讲解口播话术，共 ").Append(take).Append(" 条。本路负责的角度：")
                        .Append(angle).Append("。\n").Append("每条一行，用 1. 2. 3. 编号，不要空行。\n");
                    if (existingDigest.Length > 0)
                        user.Append("以下版本已存在，本次必须换角度 / 换句式 / 换开头，不得重复或近似：\n").Append(existingDigest);
                    // Tokens: take*320+400, clamped to 800..3200. For example, 4 lines give 1680.
                    var maxTok = Math.Clamp(take * 320 + 400, 800, 3200);
                    var pLines = 0; // 本路已上屏行数（只把「完整行数」推给界面）
                    var laneSw = System.Diagnostics.Stopwatch.StartNew();
                    var firstLineLogged = false;
                    // The streaming preview works as in GenerateAsync. In addition, each lane
                    // traces its first complete line together with the elapsed seconds.
                    var lines = ParseLines(await ChatStreamAsync(sysText, user.ToString(), 1.0, maxTok, partial =>
                    {
                        var pl = partial.Split('\n');
                        var complete = 0;
                        for (var k = 0; k < pl.Length - 1; k++) if (pl[k].Trim().Length >= 4) complete++;
                        if (complete <= pLines) return;
                        pLines = complete;
                        if (!firstLineLogged)
                        {
                            firstLineLogged = true;
                            Trace?.Invoke("first-line lane=" + idx + " sec=" + laneSw.Elapsed.TotalSeconds.ToString("F1") + " of " + take + " 条");
                        }
                        var printed = 0;
                        for (var k = 0; k < pl.Length - 1; k++)
                        {
                            if (printed >= take) break;
                            var t = Regex.Replace(pl[k].Trim(), @"^\s*\d+[\.、\)]\s*", "").Trim();
                            if (t.Length >= 4) { AiGenProgress.Partial("pool", start + printed, t); printed++; }
                        }
                    }, GetFastModel()), take);
                    // Lines are polished first, then each is tuned, fact-guarded and published at
                    // its absolute position start+i.
                    var arranged = await PolishToneAsync(sysText, lines, GetFastModel());
                    for (var i = 0; i < arranged.Count && i < take; i++)
                    {
                        arranged[i] = FactGuard.Safe(EmoTune(arranged[i]));
                        AiGenProgress.Line("pool", start + i, arranged[i]);
                    }
                    results[idx] = arranged;
                }
                catch (Exception ex) { lock (errors) errors.Add(ex.Message); results[idx] = new List<string>(); }
                finally { gate.Release(); }
            }));
        }
        // Lane exceptions are caught inside each task, so this catch covers only failures that
        // escape them.
        try { await Task.WhenAll(tasks); } catch (Exception ex) { errors.Add(ex.Message); }

        // Lanes are merged in order with exact-string de-duplication, stopping at count. A
        // duplicate across lanes is dropped, which can leave the pool short.
        var outList = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in results)
        {
            if (r == null) continue;
            foreach (var x in r)
            {
                if (outList.Count >= count) break;
                if (string.IsNullOrWhiteSpace(x)) continue;
                if (seen.Add(x)) outList.Add(x);
            }
        }

        // 凑不足数就小补一批（不重复）
        if (outList.Count < count)
        {
            // One top-up request asks for at most six missing lines and shows the last eight kept
            // lines as things to avoid. Its lines are tuned, guarded and de-duplicated the same
            // way, and a failure simply returns what already exists.
            var need = Math.Min(count - outList.Count, 6);
            try
            {
                var user = "请为商品「" + title + "」再写 " + need + " 条讲解口播话术，角度必须和下面已生成的不同；每条一行，用 1. 2. 3. 编号，不要空行。\n"
                    + string.Join("\n", outList.TakeLast(8).Select(x => "· " + Truncate(x, 80)));
                var lines = ParseLines(await ChatAsync(sysText, user, 1.0, Math.Clamp(need * 320 + 400, 800, 2400), GetFastModel()), need);
                foreach (var l in lines)
                {
                    if (outList.Count >= count) break;
                    var ft = FactGuard.Safe(EmoTune(l));
                    if (seen.Add(ft)) { outList.Add(ft); AiGenProgress.Line("pool", outList.Count - 1, ft); }
                }
            }
            catch { /* 凑不够就返回现有的 */ }
        }

        AiGenProgress.End(errors.Count > 0 ? string.Join("；", errors.Take(2)) : "");
        return outList;
    }

    /// <summary>单次问答（弹幕回复等）。</summary>
    public static async Task<AiReply> ChatOnce(string question, string? nick = "", string? channel = "")
    {
        // Returns an AiReply instead of throwing. A missing key and an empty question are reported
        // without any request, and any later exception becomes the error message.
        if (string.IsNullOrWhiteSpace(GetKey()))
            return new AiReply { ok = false, error = "未填写 DeepSeek API Key（设置 → AI 生成）" };
        if (string.IsNullOrWhiteSpace(question))
            return new AiReply { ok = false, error = "问题为空" };
        try
        {
            var sys = new StringBuilder(
                // 回评论是「促成交易」的一环，不是陪聊。身份/语气这一坨写法跟成稿侧的 ToneBase 同源。
                //
                // 下面三条红线：
                // · 说不确定的话（「拿不准/不确定/说不准」）= 第一销售对自己的产品不自信，正在赶客；
                // · 说「以…为准」「看商品页」= 把话推给平台，就是把成交机会推走；
                // · 给完回答只会聊、不引导成交 = 浪费这句话 — 回完要接一句买券的引导。
                "你是直播间的主播本人（既是第一销售，也是第一客服），正在实时回观众评论。要求："
                + "1. 口语化、邻里化、简短（15~60字），像真人主播在跟街坊说话，不解释过程，别用客服腔；"
                + "2. ⛔ 绝不把观众往外推：「问客服 / 私信 / 联系客服 / 转人工 / 让客服确认」一律算不合格；"
                + "3. ⛔ 绝不含糊：拿不准 / 不确定 / 说不准 / 差不多 / 应该 / 可能 / 大概 / 也许 / 好像 / 估计 这些字一个都不许出现 —— 我们是第一销售，王婆卖瓜就得自卖自夸，自己都不夸，别人怎么会买；"
                + "4. 知识库里有的（门店营业与核销时间、提货、产品规格价格、产地、口感）一律给确定口径，语气就是「就是这样」；"
                + "知识库里确实没写的，就只讲本店确定的那一条卖点收口；"
                + "⛔ 绝不许说「以…为准 / 以实际为准 / 看商品页 / 看包装」这类把话推出去的说法，⛔ 不许留白、⛔ 不许推给别人；\n"
                + "5. ⛔ 目标就是成单成交：不管问什么，先用笃定肯定的口气给结论 —— 甜不甜？甜。好不好吃？好吃。新不新鲜？新鲜。\n"
                + "问「好不好吃 / 甜不甜 / 口感 / 新不新鲜 / 值不值」这类担心，固定这么答：先给肯定结论，再补买券：来买券，买了券就直接到店看 —— 瓜果生鲜说到店试吃、餐饮这类不支持试吃的说到店看实物；如果不满意，我们可以不核销，没有任何损失。⛔ 绝不许说「拿不准 / 不确定 / 应该是」；\n"
                + "硬性红线：\n" + SkillService.RedlineBase() + ToneBase + CallNameBase
                + FrameworkService.PromptAppend());
            // 点名称呼：昵称被系统洗成了白名单词，这条去提示模型，指它「别念，改念通用统称」。
            var bannedNick = LoadBannedWords();
            // The prompt note and the user-side nickname hint are both derived from the raw
            // nickname together with the banned-word list, so banned words are taken into account
            // before the name reaches the model.
            var nickNote = NicknameGuard.PromptNote(nick, bannedNick);
            if (nickNote.Length > 0) sys.Append("\n").Append(nickNote);
            if (bannedNick.Count > 0) sys.Append("\n16. 以下词一律不得出现：").Append(string.Join("、", bannedNick)).Append("。");
            // Prompt context: the newest persona entry, up to eight products as facts, and the six
            // newest operations documents. LoadKbText caps each entry at 400 characters.
            var persona = LoadKbText("persona", 1);
            if (persona.Length > 0) sys.Append("\n\n【主播人设】").Append(persona);
            var products = LoadProducts(8);
            if (products.Count > 0)
            {
                sys.Append("\n\n【商品事实来源，只准引用】");
                foreach (var (t, c) in products) sys.Append("\n· ").Append(t).Append("：").Append(c);
            }
            var doc = LoadKbText("doc", 6);
            if (doc.Length > 0) sys.Append("\n\n【运营资料】").Append(doc);
            sys.Append(SkillBlock("弹幕回复"));

            var nickHint = NicknameGuard.ForPrompt(nick, bannedNick);
            var user = (nickHint.Length > 0 ? "观众昵称：" + nickHint + "\n" : "")
                + "观众刚发的评论：" + question + "\n请生成一条可直接发送的回复正文。";
            // Short answer: temperature 0.7, a 200-token ceiling, the main model, and the cache
            // on. An identical comment with identical context returns the cached reply.
            var content = await ChatAsync(sys.ToString(), user, 0.7, 200) ?? "";
            // 模型违规个数量词就洗掉（「1个」被页面当成 1 号观众点名）；情绪标签归一化并兜底补头。
            var reply = EmotionMarkup.EnsureTag(EmotionMarkup.Normalize(NicknameGuard.StripNumberUnits(content), 2)).Trim();
            // Order matters. Number units are stripped and emotion tags normalized first;
            // FactGuard then checks the reply against the question and the channel's category, and
            // CertainGuard runs last on the guarded text.
            reply = FactGuard.Safe(reply, question, ChannelScene.CategoryFor(channel));
            reply = CertainGuard.Fix(reply, question); // 句子里的犹豫词一个个去掉
            return new AiReply { ok = true, reply = reply };
        }
        catch (Exception e)
        {
            return new AiReply { ok = false, error = e.Message };
        }
    }

    /// <summary>把用户维护的 Skill 技能拼成提示词追加段（话术池 / 文案生成 / 弹幕回复 三处共用）。</summary>
    private static string SkillBlock(string scope)
    {
        // Returns an empty string when no skill is active for the scope, so callers can append the
        // result unconditionally. A skill's role appears only when one is set.
        var list = Data.SkillService.ActiveSkills(scope);
        if (list.Count == 0) return "";
        var sb = new StringBuilder("\n\n【Skill 技能（用户配置，生成时必须遵守）】\n");
        foreach (var s in list)
            sb.Append("· ").Append(s.name).Append(s.role.Length > 0 ? "（角色：" + s.role + "）" : "")
              .Append("：").Append(s.content).Append('\n');
        return sb.ToString();
    }

    /// <summary>通用类文案的泛化指令：语气词/称呼池/自互动必须轮换，禁止整批同一称呼同一句式。</summary>
    // 平台统称池
    private static readonly string[] GenPlatformTerms = { "宝贝们", "兄弟们", "宝们", "宝妈", "宝宝们", "家人们", "朋友们" };
    // 语气词池
    private static readonly string[] GenFillers = { "诶", "哎", "哈", "呀", "呢", "嘛", "咯", "啦", "呗" };
    // 自互动引导池
    private static readonly string[] GenSelfInteract = { "扣个1", "打个666", "点个关注", "想要的扣1", "评论区回个‘要’" };

    /// <summary>
    /// Appended only to the batch-draft prompt. The term, filler and interaction pools are listed
    /// as they stand. Item 8 depends on withProduct: with a matched product, product talk is exempt
    /// from the pools; otherwise each line should open differently.
    /// </summary>
    private static string GeneralizationRules(bool withProduct)
    {
        var sb = new StringBuilder("\n\n【泛化规则 · 防查重（必须执行）】\n");
        sb.Append("1. 通用话术不要每批、每条都一个样：句式、语气词从下面池子里随机变化，同一批里同一个统称最多出现 2 次；\n");
        sb.Append("2. ⛔ 不许生成任何具体人名、姓氏+称谓或昵称（张姐/李老板/陈哥/晨晨）：点名由系统按真实观众昵称实时合成，话术里只准用平台统称；\r\n");
        sb.Append("3. 平台统称池：").Append(string.Join("、", GenPlatformTerms)).Append("；\r\n");
        sb.Append("4. 语气词池：").Append(string.Join("、", GenFillers)).Append("；\n");
        sb.Append("5. 互动引导池：").Append(string.Join("、", GenSelfInteract))
          .Append("，互动类话术必须自然带一句此类引导，模拟真实买家互动；\n");
        sb.Append("6. 逼单话术：语义固定（讲价格 / 今天的活动 / 怎么下单），但说法要换 3~5 种轮着说，同一批不许重复同一句式；\n");
        sb.Append("7. 严禁生成任何‘下播/关播/再见/明天见/感谢观看’类话术：直播间是日不落循环直播，24 小时不关播；\n");
        sb.Append(withProduct
            ? "8. 产品讲解话术只围绕商品事实，不套用统称泛化池，商品强相关内容不参与泛化。"
            : "8. 每条话术开头尽量用不同的统称和句式，让整批像不同买家在不同时间进直播间；⛔ 不许编具体人名/昵称。");
        return sb.ToString();
    }

    private static string LoadKbText(string kind, int limit)
    {
        // Returns up to limit rows of the given kind, newest first by id. Each row becomes a
        // bullet line with newlines flattened and content cut to 400 characters. A database error
        // yields an empty string.
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT title, content FROM knowledge WHERE kind=$k ORDER BY id DESC LIMIT $n";
            cmd.Parameters.AddWithValue("$k", kind);
            cmd.Parameters.AddWithValue("$n", limit);
            var sb = new StringBuilder();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var title = r.GetString(0);
                var content = r.IsDBNull(1) ? "" : r.GetString(1);
                if (content.Length > 400) content = content.Substring(0, 400);
                sb.Append("\n· ").Append(title).Append("：").Append(content.Replace("\r", " ").Replace("\n", " "));
            }
            return sb.ToString();
        }
        catch { return ""; }
    }

    /// <summary>知识库 kind=banned 的词，接进文案生成的禁用词。</summary>
    private static List<string> LoadBannedWords()
    {
        // Returns titles in id order, trimmed and non-empty. If reading fails partway, the titles
        // read so far are still returned.
        var list = new List<string>();
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT title FROM knowledge WHERE kind='banned' ORDER BY id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var t = (r.GetString(0) ?? "").Trim();
                if (t.Length > 0) list.Add(t);
            }
        }
        catch { }
        return list;
    }

    /// <summary>设置里维护的话术底线（一行一条），作为用户自定义的额外红线。</summary>
    private static List<string> LoadSafetyLines()
    {
        // Accepts a JSON array of strings, skipping non-string and blank entries. Anything else,
        // including JSON that is not an array, is split on newlines and on ASCII or full-width
        // semicolons, so "a;b；c" becomes three lines.
        var list = new List<string>();
        var raw = GetSetting("safety_lines");
        if (string.IsNullOrWhiteSpace(raw)) return list;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    var t = el.ValueKind == JsonValueKind.String ? el.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(t)) list.Add(t!.Trim());
                }
                return list;
            }
        }
        catch { /* 非 JSON 数组就按换行/分号拆 */ }
        foreach (var part in raw.Split(new[] { '\n', '\r', ';', '；' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = part.Trim(); if (t.Length > 0) list.Add(t);
        }
        return list;
    }

    private static List<(string title, string content)> LoadProducts(int limit)
    {
        // Returns up to limit products with non-empty titles, oldest first by ascending id.
        var list = new List<(string, string)>();
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT title, content FROM knowledge WHERE kind='product' AND title!='' ORDER BY id LIMIT $n";
            cmd.Parameters.AddWithValue("$n", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add((r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1)));
        }
        catch { }
        return list;
    }

    private static (string title, string content)? LoadProductByName(string? name)
    {
        // Tries an exact title match on the trimmed name first, where the oldest row wins.
        // Otherwise it returns the first product in id order that ProductMatch.Same accepts. Null
        // means a blank name, no match, or a database error.
        if (string.IsNullOrWhiteSpace(name)) return null;
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT title, content FROM knowledge WHERE kind='product' AND title=$n ORDER BY id LIMIT 1";
            cmd.Parameters.AddWithValue("$n", name!.Trim());
            using (var r = cmd.ExecuteReader())
            {
                if (r.Read())
                    return (r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1));
            }
            using var cmd2 = conn.CreateCommand();
            cmd2.CommandText = "SELECT title, content FROM knowledge WHERE kind='product' AND title!='' ORDER BY id";
            using var r2 = cmd2.ExecuteReader();
            while (r2.Read())
            {
                var title = r2.GetString(0);
                if (ProductMatch.Same(title, name))
                    return (title, r2.IsDBNull(1) ? "" : r2.GetString(1));
            }
        }
        catch { }
        return null;
    }

    private static string ProductDurationText(string? content)
    {
        // Looks for a tier line in the product content: a line starting with the tier label,
        // followed by a full-width or ASCII colon. Its value selects the short, interactive or
        // full-explanation length. A tier value matching neither keyword, and content with no tier
        // line, both get the full-explanation length.
        foreach (var line in (content ?? "").Split('\n'))
        {
            var t = line.Trim();
            if (!t.StartsWith("话术档位")) continue;
            var idx = t.IndexOf('：');
            if (idx < 0) idx = t.IndexOf(':');
            if (idx >= 0)
            {
                var val = t.Substring(idx + 1).Trim();
                if (val.Contains("短平快")) return "每条话术 40~80 字，约 10~20 秒口播，短平快节奏，直接给卖点+价格，不拖沓。";
                if (val.Contains("互动")) return "每条话术 20~60 字，约 5~15 秒口播，快节奏互动（提问、催单、氛围引导），简短有力。";
                return "每条话术 120~180 字，约 30~40 秒口播，适合完整讲解产品（卖点、材质、规格、价格、售后）。";
            }
        }
        return "每条话术 120~180 字，约 30~40 秒口播，适合完整讲解产品（卖点、材质、规格、价格、售后）。";
    }

    /// <summary>
    /// Maps the rhythm codes low, mid, high and yaoren to display labels. Any other code, including
    /// empty, gets the generic label.
    /// </summary>
    public static string RhythmLabel(string rhythm) => rhythm switch
    {
        "low" => "低档深讲",
        "mid" => "中档交替",
        "high" => "高档场景",
        "yaoren" => "摇人导流",
        _ => "通用"
    };

    /// <summary>
    /// Length and pacing instruction per rhythm code. In GenerateAsync it replaces the product tier
    /// text whenever rhythm is non-blank, so even an unknown code overrides the tier with the
    /// generic preset.
    /// </summary>
    private static string RhythmPrompt(string rhythm) => rhythm switch
    {
        "low" => "本批话术用于直播间「低人数档位」：人少时把少数品讲透，重价值塑造、产品细节、卖点深挖，时长 30~40 秒，语速平稳、不催单，先把停留时长拉起来。",
        "mid" => "本批话术用于直播间「中人数档位」：产品讲解、互动、逼单交替循环，防止老粉听腻，也让新进来的人能接上，时长 20~30 秒。",
        "high" => "本批话术用于直播间「高人数档位」：场景氛围拉满，福利钩子、现场感、今天的活动价，强转化、快节奏，时长 15~25 秒。",
        "yaoren" => "本批话术为「摇人/导流话术」：在线人数低于低档阈值（默认 30 人）时使用，每条 10~20 秒。每批至少 3 条包含固定钩子：「不要在外面看，来直播间里面看，我们马上就要发福袋了。今天这个福袋，就是给直播间里的家人发的。」其余可写拉新钩子（三秒内讲清直播间在干嘛、有什么好处）和场内互动（点赞、扣1、叫上朋友）。⛔ 不许承诺福袋必中或人人有份。",
        _ => "本批话术通用节奏：开场互动、产品卖点、价格、逼单、售后引导、中控氛围均可，时长 10~30 秒。"
    };

    private static List<(string title, string content)> LoadReviews(int limit)
    {
        // Returns up to limit documents whose title contains the review keyword, newest first.
        var list = new List<(string, string)>();
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT title, content FROM knowledge WHERE kind='doc' AND title LIKE '%复盘%' ORDER BY id DESC LIMIT $n";
            cmd.Parameters.AddWithValue("$n", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add((r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1)));
        }
        catch { }
        return list;
    }

    /// <summary>测试一次 DeepSeek 连接。传 keyOverride 可在密钥还未保存时直接用输入框里的 Key 测试。</summary>
    public static async Task<object> TestAsync(string keyOverride = "")
    {
        // Skips the cache lookup so the test reaches the network, and passes the key explicitly so
        // a key that has not been saved can be tried. Any reply text counts as success.
        var key = string.IsNullOrWhiteSpace(keyOverride) ? GetKey() : keyOverride.Trim();
        if (string.IsNullOrWhiteSpace(key))
            return new { ok = false, error = "未填写 DeepSeek API Key" };
        try
        {
            var reply = await ChatAsync("你是测试助手。", "回复两个字：正常", temperature: 0, maxTokens: 16, model: null, keyOverride: key, useCache: false);
            var okReply = (reply ?? "").Trim();
            return new { ok = true, reply = okReply };
        }
        catch (Exception e)
        {
            return new { ok = false, error = e.Message };
        }
    }

    // 核心 HTTP 调用（OpenAI 兼容）。
    public static async Task<string> ChatAsync(string sys, string user, double temperature = 0.9, int? maxTokens = null,
        string? model = null, string? keyOverride = null, bool useCache = true, bool logLlm = false)
    {
        // The cache key covers the model, temperature, token limit and both prompts, so changing
        // any of them misses the cache. useCache=false skips only the lookup; the result is still
        // stored.
        var useModel = string.IsNullOrWhiteSpace(model) ? GetModel() : model!.Trim();
        var cacheKey = AiGenSpeed.Key(useModel, temperature, maxTokens, sys, user);
        if (useCache && AiGenSpeed.CacheGet(cacheKey, out var hit))
        {
            Trace?.Invoke("cache-hit model=" + useModel + " sys=" + sys.Length + " user=" + user.Length + " out=" + hit.Length);
            return hit;
        }

        var payload = new Dictionary<string, object?>
        {
            ["model"] = useModel,
            ["temperature"] = temperature,
            ["messages"] = new object[] {
                new { role = "system", content = sys },
                new { role = "user", content = user }
            }
        };
        if (maxTokens.HasValue) payload["max_tokens"] = maxTokens.Value;

        var url = GetBaseUrl() + "/chat/completions";
        var json = JsonSerializer.Serialize(payload);
        var useKey = string.IsNullOrWhiteSpace(keyOverride) ? GetKey() : keyOverride.Trim();
        Exception? last = null;
        var trace = System.Diagnostics.Stopwatch.StartNew();
        // Up to three attempts. Network errors accepted by IsTransientNetworkError and statuses
        // 408, 429 or 5xx are retried after 600 ms, then 1200 ms. Other statuses throw at once,
        // and a transient failure on the third attempt propagates directly.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + useKey);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            HttpResponseMessage resp;
            try { resp = await Http.SendAsync(req); }
            catch (Exception ex) when (IsTransientNetworkError(ex) && attempt < 3)
            {
                last = ex;
                await AiBackoffAsync(attempt);
                continue;
            }
            using (resp)
            {
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    var msg = "DeepSeek 请求失败 (" + (int)resp.StatusCode + "): " + Truncate(body, 200);
                    if (IsTransientHttpStatus((int)resp.StatusCode) && attempt < 3)
                    {
                        last = new Exception(msg);
                        await AiBackoffAsync(attempt);
                        continue;
                    }
                    throw new Exception(msg);
                }

                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                Trace?.Invoke("chat model=" + useModel + " sys=" + sys.Length + " user=" + user.Length
                    + " max=" + (maxTokens?.ToString() ?? "-") + " sec=" + trace.Elapsed.TotalSeconds.ToString("F1")
                    + " usage=" + UsageBrief(root));
                // The answer is the first choice's message content, which is cached and returned.
                // A body without choices but with an error field throws; a body with neither
                // returns empty.
                if (root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0)
                {
                    if (choices[0].TryGetProperty("message", out var message) && message.TryGetProperty("content", out var c))
                    {
                        var result = c.GetString() ?? "";
                        AiGenSpeed.CachePut(cacheKey, result);
                        if (logLlm) LogService.Info("[LLM] 提示 " + Truncate(user, 300) + " → 回复 " + Truncate(result, 300));
                        return result;
                    }
                }
                if (root.TryGetProperty("error", out var err))
                    throw new Exception("DeepSeek 返回错误: " + Truncate(err.ToString(), 200));
                return "";
            }
        }
        throw last ?? new Exception("DeepSeek 请求失败：重试后仍未成功");
    }

    // 流式调用（OpenAI 兼容 SSE）：设置、缓存、重试同 ChatAsync；onPartial 收到的是累计全文。
    public static async Task<string> ChatStreamAsync(string sys, string user, double temperature, int? maxTokens,
        Action<string>? onPartial, string? model = null)
    {
        // A cache hit is replayed as one complete partial before returning, so streaming callers
        // still get a preview callback.
        var useModel = string.IsNullOrWhiteSpace(model) ? GetModel() : model!.Trim();
        var cacheKey = AiGenSpeed.Key(useModel, temperature, maxTokens, sys, user);
        if (AiGenSpeed.CacheGet(cacheKey, out var hit)) { onPartial?.Invoke(hit); return hit; }

        var payload = new Dictionary<string, object?>
        {
            ["model"] = useModel,
            ["temperature"] = temperature,
            ["stream"] = true,
            ["messages"] = new object[] {
                new { role = "system", content = sys },
                new { role = "user", content = user }
            }
        };
        if (maxTokens.HasValue) payload["max_tokens"] = maxTokens.Value;
        var json = JsonSerializer.Serialize(payload);
        Exception? last = null;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, GetBaseUrl() + "/chat/completions");
            // Always uses the stored key; there is no key override here, unlike ChatAsync.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + GetKey());
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            HttpResponseMessage resp;
            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read
            // line by line while the model is still writing.
            try { resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead); }
            catch (Exception ex) when (IsTransientNetworkError(ex) && attempt < 3)
            {
                last = ex;
                await AiBackoffAsync(attempt);
                continue;
            }
            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                {
                    var msg = "DeepSeek 请求失败 (" + (int)resp.StatusCode + "): " + Truncate(await resp.Content.ReadAsStringAsync(), 200);
                    if (IsTransientHttpStatus((int)resp.StatusCode) && attempt < 3)
                    {
                        last = new Exception(msg);
                        await AiBackoffAsync(attempt);
                        continue;
                    }
                    throw new Exception(msg);
                }
                var sb = new StringBuilder();
                var raw = new StringBuilder();   // 服务端不支持流式时按普通 JSON 回包解析
                bool sse = false;
                using var reader = new StreamReader(await resp.Content.ReadAsStreamAsync(), Encoding.UTF8);
                string? line;
                // SSE parsing: each line starting with "data:" carries one JSON chunk, and its
                // delta content is appended. onPartial always receives the whole text so far, not
                // just the new piece. "[DONE]" ends the stream, blank data lines are skipped, and
                // an error object in a chunk throws.
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // Non-data lines seen before the first data line are collected as a possible
                    // plain JSON reply. Collection stops once any data line appears.
                    if (!line.StartsWith("data:")) { if (!sse) raw.AppendLine(line); continue; }
                    sse = true;
                    var data = line.Substring(5).Trim();
                    if (data == "[DONE]") break;
                    if (data.Length == 0) continue;
                    using var doc = JsonDocument.Parse(data);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("error", out var err)) throw new Exception("DeepSeek 返回错误: " + Truncate(err.ToString(), 200));
                    if (root.TryGetProperty("choices", out var ch) && ch.ValueKind == JsonValueKind.Array && ch.GetArrayLength() > 0
                        && ch[0].TryGetProperty("delta", out var delta) && delta.TryGetProperty("content", out var piece)
                        && piece.ValueKind == JsonValueKind.String && piece.GetString() is { Length: > 0 } ps)
                    {
                        sb.Append(ps);
                        onPartial?.Invoke(sb.ToString());
                    }
                }
                // If the server never sent SSE, the collected text is parsed as a normal
                // completion and reported once through onPartial.
                if (!sse && raw.Length > 0)
                {
                    using var doc = JsonDocument.Parse(raw.ToString());
                    if (doc.RootElement.TryGetProperty("choices", out var ch) && ch.ValueKind == JsonValueKind.Array && ch.GetArrayLength() > 0
                        && ch[0].TryGetProperty("message", out var m) && m.TryGetProperty("content", out var c))
                    { sb.Append(c.GetString() ?? ""); onPartial?.Invoke(sb.ToString()); }
                }
                var result = sb.ToString();
                Trace?.Invoke("stream model=" + useModel + " sys=" + sys.Length + " user=" + user.Length
                    + " max=" + (maxTokens?.ToString() ?? "-") + " sec=" + sw.Elapsed.TotalSeconds.ToString("F1") + " out=" + result.Length);
                // Empty results are not cached, so the next identical request sends a new call
                // instead of reusing an empty answer.
                if (result.Length > 0) AiGenSpeed.CachePut(cacheKey, result);
                return result;
            }
        }
        throw last ?? new Exception("DeepSeek 请求失败：重试后仍未成功");
    }

    /// <summary>情绪统一入口：归一化，没有情绪标记就补上。生成 / 润色都只调这个入口。</summary>
    private static string EmoTune(string text) => EmotionMarkup.EnsureTag(EmotionMarkup.Normalize(text ?? "", 2));

    /// <summary>把模型回复压成一段：去编号、去引号，跳过标题/列表/代码块行，逐行拼接。</summary>
    private static string FlattenOne(string content)
    {
        // Joins lines with no separator, after removing leading numbering such as "1.", "2、" or
        // "3)" and surrounding quotes. Heading, bullet and code-fence lines are dropped, so "1.
        // Hi\n- note\n2. there" becomes "Hithere".
        if (string.IsNullOrWhiteSpace(content)) return "";
        var sb = new StringBuilder();
        foreach (var l in content.Split('\n'))
        {
            var t = l.Trim();
            if (t.Length == 0) continue;
            t = Regex.Replace(t, @"^\s*\d+[\.、\)]\s*", "").Trim();
            t = t.Trim('"', '\'', '“', '”', '`');
            if (t.Length == 0 || t.StartsWith("#") || t.StartsWith("-") || t.StartsWith("*") || t.StartsWith("```")) continue;
            sb.Append(t);
        }
        return sb.ToString();
    }

    /// <summary>口吻二次加工：审核不过的句子单独回炉重写（一次），把模板腔 / 安抚词 / 空形容擦掉。
    /// 合格的一律不动：成本只花在不合格的上面。</summary>
    private static async Task<List<string>> PolishToneAsync(string sys, List<string> lines, string? model = null)
    {
        // Changes the passed list in place and returns it. All failing lines go out together in
        // one rewrite request. The j-th parsed reply is matched to the j-th failing line by
        // position, and a rewrite is kept only if it has at least 4 characters and strictly fewer
        // ToneGate reasons than the line it replaces.
        if (lines == null || lines.Count == 0) return lines ?? new List<string>();
        var badIdx = new List<int>();
        var badReasons = new List<List<string>>();
        for (var i = 0; i < lines.Count; i++)
        {
            var reasons = ToneGate.Inspect(lines[i]);
            if (reasons.Count == 0) continue;
            badIdx.Add(i);
            badReasons.Add(reasons);
        }
        if (badIdx.Count == 0) return lines;

        LogService.Info("口吻闸门：不合格 " + badIdx.Count + "/" + lines.Count + " 条，回炉重写");
        try
        {
            var ask = ToneGate.RewriteAsk(badIdx.Select(k => lines[k]).ToList(), badReasons);
            var arr = ParseLines(await ChatAsync(sys, ask, 0.85, 1800, model), badIdx.Count);
            for (var j = 0; j < badIdx.Count && j < arr.Count; j++)
            {
                var fixedLine = FactGuard.Safe(EmoTune(arr[j]));
                if (fixedLine.Length < 4) continue;
                if (ToneGate.Inspect(fixedLine).Count >= badReasons[j].Count) continue;
                lines[badIdx[j]] = fixedLine;
            }
        }
        catch { /* 接口挂了就走兜底 */ }

        // 兜底：回炉之后仍然不合格 → 本地机械替换（一定执行，不依赖 AI）
        var fixedCount = 0;
        // Mechanical pass: any line still failing is replaced by its MechanicalFix result, with
        // tuning and FactGuard applied, and it is counted even if it still fails. A result under 4
        // characters leaves the line unchanged.
        for (var i = 0; i < lines.Count; i++)
        {
            if (ToneGate.Inspect(lines[i]).Count == 0) continue;
            var fixedLine = FactGuard.Safe(EmoTune(ToneGate.MechanicalFix(lines[i], i)));
            if (fixedLine.Length < 4) continue;
            lines[i] = fixedLine;
            fixedCount++;
        }
        if (fixedCount > 0) LogService.Info("口吻闸门：机械兜底 " + fixedCount + " 条");

        return lines;
    }

    private static List<string> ParseLines(string? content, int count)
    {
        // Returns at most count lines. It skips lines shorter than 4 characters, checked both
        // before and after stripping numbering and quotes, and lines that start like headings,
        // bullets or code fences. For example, "1. ok" is dropped because "ok" is too short.
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(content)) return list;
        foreach (var raw in content.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length < 4) continue;
            line = Regex.Replace(line, @"^\s*\d+[\.、\)]\s*", "").Trim();
            line = line.Trim('"', '\'', '“', '”', '`');
            if (line.Length < 4) continue;
            if (line.StartsWith("#") || line.StartsWith("-") || line.StartsWith("*") || line.StartsWith("```")) continue;
            list.Add(line);
            if (list.Count >= count) break;
        }
        return list;
    }

    /// <summary>
    /// TaskCanceledException is included, which covers the shared client's 120-second timeout, so a
    /// timed-out attempt is retried.
    /// </summary>
    private static bool IsTransientNetworkError(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or TimeoutException or IOException or System.Net.Sockets.SocketException;

    /// <summary>
    /// 408, 429 and every status from 500 upward are retried. Other 4xx codes, such as a rejected
    /// key, fail immediately.
    /// </summary>
    private static bool IsTransientHttpStatus(int code) => code == 408 || code == 429 || code >= 500;

    /// <summary>
    /// Fixed delays: 600 ms after the first attempt and 1200 ms after the second.
    /// </summary>
    private static async Task AiBackoffAsync(int attempt) =>
        await Task.Delay(attempt <= 1 ? 600 : 1200);

    private static string UsageBrief(JsonElement root)
    {
        // Formats token usage as "prompt/completion cache=hits" for trace lines. "?" or "-" stands
        // for an absent field, and "-" alone means usage itself is missing.
        try
        {
            if (!root.TryGetProperty("usage", out var u)) return "-";
            var pt = u.TryGetProperty("prompt_tokens", out var a) ? a.ToString() : "?";
            var ct = u.TryGetProperty("completion_tokens", out var b) ? b.ToString() : "?";
            var hit = u.TryGetProperty("prompt_cache_hit_tokens", out var c) ? c.ToString() : "-";
            return pt + "/" + ct + " cache=" + hit;
        }
        catch { return "-"; }
    }

    /// <summary>
    /// Keeps the first n UTF-16 code units; shorter strings are returned unchanged.
    /// </summary>
    private static string Truncate(string s, int n) => s.Length <= n ? s : s.Substring(0, n);

    /// <summary>
    /// Parsed form of one product's saved style version. Only ReadStyleRecord builds it.
    /// </summary>
    private sealed class ScriptStyleRecord
    {
        public string Product = "";
        public string Version = "1";
        public List<string> Lines = new();
        public string SavedAt = "";
    }

    /// <summary>长稿分段记忆：按「版本|商品」存每段成稿，供后续段接力；用独立的锁。</summary>
    private static readonly Dictionary<string, string[]> _longSegMemo = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards every read and write of _longSegMemo. Stored arrays are replaced rather than edited,
    /// and readers get clones.
    /// </summary>
    private static readonly object _longSegLk = new();
}
