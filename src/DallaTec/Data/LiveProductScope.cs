/*
 * Stores the product currently on air in the settings table, per voice channel, and checks
 * generated replies so they do not talk about a different product. Reads try the channel key first
 * and fall back to the main key. Writes pass a source priority check, and channel keys also record
 * their source, a timestamp and a generation counter. Get, Describe, Set and GuardReply each call
 * EnsureInit first, which runs a one-time cleanup of old c1–c4 values. GuardReply uses Get, the
 * cached product list from the knowledge table, FindMention, the taste-question regex and Filter,
 * and returns either the filtered reply or a fixed safe line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data;

/// <summary>
/// 播中在播商品。
///
/// 按频道分开存：live_product（主键）+ 频道键 live_product.&lt;频道&gt;（如 c1~c4）。
/// 读取时先读自己的频道键；频道键为空，或是没有来源的旧残留时，回退主键。
///
/// 写入带来源（source）优先级：manual（主播手填）最强，其次 card（卡片），最后 auto（口播 / 规格 / 在播 / bridge）。
/// 显式写入（explicitWrite）不看优先级。
/// 频道键另记来源 / 时间戳 / 代次到 settings（live_product_src.&lt;频道&gt; / live_product_at.&lt;频道&gt; / live_product_ver.&lt;频道&gt;）。
/// </summary>
public static class LiveProductScope
{
    // ── 主键 / key 规则（常量集中，不要散落魔法字符串）─────────────────
    public const string MainKey = "live_product";           // 主播手填（公屏主键）
    /// <summary>
    /// Source values are stored in the channel's src setting and ranked by Priority when Set
    /// decides whether to overwrite.
    /// </summary>
    public const string SrcManual = "manual";
    public const string SrcCard = "card";
    public const string SrcAuto = "auto";                   // 口播 / 规格 / 在播 / bridge
    private const string SrcPrefix = "live_product_src.";   // + 频道 = 上一次写入来源
    private const string AtPrefix = "live_product_at.";     // + 频道 = 上一次写入时间戳(ms)
    private const string VerPrefix = "live_product_ver.";   // + 频道 = 代次(每次成功写入 +1)
    /// <summary>
    /// The cleanup counts as done only when this setting reads exactly "1".
    /// </summary>
    private const string LegacyMarker = "live_product_legacy_cleaned_v1";  // 历史残留清理只跑一次
    private const string LegacyBackup = "live_product_legacy_backup_20261020"; // c1~c4 历史残留的备份 key

    // ── key / 规范化 ───────────────────────────────────────────

    /// <summary>频道名 → key（live_product.&lt;频道&gt;），空频道返回空串（由调用方决定回退主键）</summary>
    public static string ChannelKey(string? channel)
    {
        // A null or blank channel yields "", and callers then use the main key. For example, " C1
        // " becomes "c1" and then "live_product.c1", and "a b!" becomes "a_b_", then "a_b", then
        // "live_product.a_b".
        var ch = (channel ?? "").Trim().ToLowerInvariant();
        if (ch.Length == 0) return "";
        // 只保留 字母 / 数字 / 连字符 / 下划线；其他字符全部变下划线（保证 settings key 干净）
        var sb = new StringBuilder(ch.Length);
        foreach (var c in ch)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        // Edge underscores are trimmed, so a channel made only of symbols, such as "!!!",
        // collapses to "" rather than a key like "live_product.___".
        var k = sb.ToString().Trim('_');
        return k.Length == 0 ? "" : MainKey + "." + k;
    }

    /// <summary>
    /// Swaps the "live_product." prefix for the src prefix, so "live_product.c1" becomes
    /// "live_product_src.c1". The main key gets "" because it keeps no metadata. Callers must pass
    /// MainKey or a ChannelKey result, or Substring has nothing valid to cut.
    /// </summary>
    private static string SrcKey(string key)
    {
        return key == MainKey ? ""
            : SrcPrefix + key.Substring(MainKey.Length + 1);
    }

    /// <summary>
    /// Same mapping as SrcKey, but to the timestamp setting, for example "live_product_at.c1".
    /// </summary>
    private static string AtKey(string key)
    {
        return key == MainKey ? ""
            : AtPrefix + key.Substring(MainKey.Length + 1);
    }

    /// <summary>
    /// Same mapping as SrcKey, but to the generation setting, for example "live_product_ver.c1".
    /// </summary>
    private static string VerKey(string key)
    {
        return key == MainKey ? ""
            : VerPrefix + key.Substring(MainKey.Length + 1);
    }

    /// <summary>来源优先级：manual(3) > card(2) > auto(1)。数值越大越不容易被覆盖。</summary>
    public static int Priority(string? source)
    {
        // Any source other than auto or card ranks 3, including empty or misspelled ones. An
        // unlabelled stored value therefore blocks every non-explicit card or auto write.
        var s = (source ?? "").Trim().ToLowerInvariant();
        return s switch
        {
            SrcAuto => 1,
            SrcCard => 2,
            _ => 3, // manual + “未标明来源”都按最高优先级挡住覆盖
        };
    }

    private static string NormSource(string? source, bool mainKey)
    {
        var s = (source ?? "").Trim().ToLowerInvariant();
        // Only the three known sources pass through unchanged; anything else is replaced by the
        // default for the target key.
        if (s == SrcManual || s == SrcCard || s == SrcAuto) return s;
        // 未标明：主键当主播手填（最安全）；频道键当卡片（不会反过来顶掉历史主播手填）
        return mainKey ? SrcManual : SrcCard;
    }

    // ── 历史残留清理（只跑一次）──────────────────────
    // live_product.c1~c4 里有值的频道键连同来源 / 时间戳 / 代次整体备份到 LegacyBackup，然后删除这些频道键的行。
    // 主键 live_product 不碰。
    private static void EnsureLegacyCleaned()
    {
        // Any exception skips the rest, including the marker, so the cleanup runs again on the
        // next process start. EnsureInit still marks itself done for the current run.
        try
        {
            // 一次性标记：已清理过就直接返回
            if ((WorkspaceService.GetSetting(LegacyMarker, "") ?? "").Trim() == "1") return;
            var legacy = new Dictionary<string, object?>();
            foreach (var k in new[] { "c1", "c2", "c3", "c4" })
            {
                var chKey = MainKey + "." + k;
                var v = (WorkspaceService.GetSetting(chKey, "") ?? "").Trim();
                if (v.Length == 0) continue;
                // Each backup entry keeps the value together with the src, at and ver settings as
                // read, keyed by the full channel key.
                legacy[chKey] = new { value = v, src = WorkspaceService.GetSetting(SrcKey(chKey), ""), at = WorkspaceService.GetSetting(AtKey(chKey), ""), ver = WorkspaceService.GetSetting(VerKey(chKey), "") };
            }
            // 有东西才备份；没东西也落标记，避免下次启动又进来查
            if (legacy.Count > 0)
            {
                // Produces JSON shaped like
                // {"live_product.c1":{"value":…,"src":…,"at":…,"ver":…}}.
                var backup = System.Text.Json.JsonSerializer.Serialize(legacy);
                WorkspaceService.SetSetting(LegacyBackup, backup);
            }
            // The marker is written before the deletes. If a delete fails, that value stays, but
            // ReadableScoped and Set still ignore it while it has no source.
            WorkspaceService.SetSetting(LegacyMarker, "1");
            // 备份过的频道键整行删除
            foreach (var key in legacy.Keys)
            {
                try
                {
                    // Each delete opens its own connection inside its own try, so one failure does
                    // not stop the remaining keys.
                    using var conn0 = AppDb.Open();
                    using var cmd0 = conn0.CreateCommand();
                    cmd0.CommandText = "DELETE FROM settings WHERE key=$k";
                    cmd0.Parameters.AddWithValue("$k", key);
                    cmd0.ExecuteNonQuery();
                }
                catch { /* 单条删除失败不影响其他 */ }
            }
            // Logs only when something was actually backed up.
            if (legacy.Count > 0) LogService.Info("[在播品] c1~c4 历史残留已备份并清理：" + legacy.Count + " 条 -> " + LegacyBackup);
        }
        catch (System.Exception ex)
        {
            // The warning call is wrapped so that a logging failure cannot escape EnsureInit.
            try { LogService.Warn("[在播品] 历史残留清理跳过：" + ex.Message); } catch { }
        }
    }

    private static readonly object InitLock = new();
    /// <summary>
    /// Volatile, so a thread that sees true also sees the completed cleanup. It is set only after
    /// EnsureLegacyCleaned returns, so concurrent callers wait in the lock until then.
    /// </summary>
    private static volatile bool _inited;
    private static void EnsureInit()
    {
        if (_inited) return;
        lock (InitLock)
        {
            if (_inited) return;
            // 任何读 / 写之前先清一次历史残留
            EnsureLegacyCleaned();
            _inited = true;
        }
    }

    // ── 读取（频道优先 + 不足回退主键）───────────────────

    // 频道键若是 live_product.c1 / c2 / c3 / c4 **且没有任何来源**，视作
    // 旧版残留 → 忽略它，回退主键。
    private static string Val(string key)   => (WorkspaceService.GetSetting(key, "") ?? "").Trim();

    private static bool IsLegacyChannelKey(string key)
    {
        // Only the exact channel names c1 to c4 count, so "live_product.c10" is a normal channel
        // key.
        if (!key.StartsWith(MainKey + ".", System.StringComparison.Ordinal)) return false;
        var k = key.Substring(MainKey.Length + 1);
        return k == "c1" || k == "c2" || k == "c3" || k == "c4";
    }

    // 判定频道键是否可读：有值，且不是无来源的 c1~c4 残留（只看来源 key）。
    private static bool ReadableScoped(string key)
    {
        var v = Val(key);
        if (v.Length == 0) return false;
        // A c1–c4 value that has a source was written by Set after the cleanup, so it is read
        // normally.
        if (IsLegacyChannelKey(key) && SrcOf(key).Length == 0) {
            try { LogService.Warn("[在播品] 忽略 c1~c4 无来源残留：" + key + "=" + v); } catch { }
            return false;
        }
        return true;
    }

    /// <summary>
    /// The main key has no metadata rows, so it always reports manual, 0 and 0. A missing or
    /// unparsable timestamp or generation also reads as 0.
    /// </summary>
    private static string SrcOf(string key) => key == MainKey ? SrcManual : (WorkspaceService.GetSetting(SrcKey(key), "") ?? "").Trim();
    private static long AtOf(string key)    => key == MainKey ? 0L : (long.TryParse(WorkspaceService.GetSetting(AtKey(key), "0"), out var t) ? t : 0);
    private static int  VerOf(string key)   => key == MainKey ? 0 : (int.TryParse(WorkspaceService.GetSetting(VerKey(key), "0"), out var v) ? v : 0);

    /// 读取当前这个频道该播的品（自己频道键优先；为空则回退主键）。
    public static string Get(string? channel = "")
    {
        EnsureInit();
        // 频道键若是旧 c1~c4 残留，这里判定为无值 → 直接掉到主键兜底
        var k = ChannelKey(channel);
        // The channel value wins only if ReadableScoped accepts it; otherwise the trimmed main
        // value is returned, which may be "".
        if (k.Length > 0 && ReadableScoped(k)) return Val(k);
        return Val(MainKey);
    }

    /// <summary>调试 / 图标提示：当前频道值从哪儿来 + 这个频道自己的来源 + 最近一次写入时间戳 + 代次。
    /// 频道键不可读（为空或是无来源残留）时返回主键的值，valueFrom 为 main / none。</summary>
    public static object Describe(string? channel = "")
    {
        EnsureInit();
        var k = ChannelKey(channel);
        if (k.Length > 0 && ReadableScoped(k))
            // 频道键能被读到 → 返回值 + 来源供 ui 做提示
            return new { ok = true, value = Val(k), hasChannelValue = true, valueFrom = "channel", source = SrcOf(k), lastAtMs = AtOf(k), ver = VerOf(k), scope = k, channel = channel ?? "" };
        var main = Val(MainKey);
        // The fallback always reports source manual, lastAtMs 0 and ver 0. valueFrom separates a
        // filled main key ("main") from nothing at all ("none").
        return new { ok = true, value = main, hasChannelValue = false, valueFrom = main.Length > 0 ? "main" : "none", source = SrcManual, lastAtMs = 0, ver = 0, scope = MainKey, channel = channel ?? "" };
    }

    // ── 写入（带来源优先级）───────

    /// <summary>写入当前在播品。返回 {ok, wrote, reason, prompt, source, scope, channel}，写入成功时另带 lastAtMs / ver。</summary>
    ///
    /// 参数：
    ///   name           — 本场在播品名
    ///   channel        — 口播频道名；不传 → 写主键
    ///   source         — manual（主播手填）/ card（卡片）/ auto（口播 / 规格 / 在播 / bridge）；未标明时主键按 manual、频道键按 card
    ///   explicitWrite  — true：一律覆盖；false：按下面的规则判定
    ///
    /// 覆盖判定（explicitWrite=false）：空品名不写；频道键上无来源的 c1~c4 残留不覆盖；已有值时 Priority(旧) 不得高于 Priority(新)。
    public static object Set(string? name, string? channel = "", string? source = "", bool explicitWrite = false)
    {
        EnsureInit();
        var k             = ChannelKey(channel);
        bool mainKey      = k.Length == 0;
        // With no usable channel, the write targets the main key, and NormSource then defaults to
        // manual instead of card.
        if (mainKey) k = MainKey;
        var name_s        = (name ?? "").Trim();
        var src_s         = NormSource(source, mainKey);
        var existing      = Val(k);
        var oldSrc        = SrcOf(k);
        // 频道键若是无来源的 c1~c4 残留
        bool scopedMismatch = IsLegacyChannelKey(k) && existing.Length > 0 && oldSrc.Length == 0;

        // An explicit write skips all three checks, even the empty-name one. An explicit empty
        // write on a channel stores "", and Get then falls back to the main key.
        if (!explicitWrite)
        {
            // ① 新品名为空 → 不写。
            // ② 频道键是无来源的历史残留 → 不写。
            // ③ 已有值且旧来源优先级高于新来源 → 不写。
            if (string.IsNullOrWhiteSpace(name_s))
                return new { ok = true, wrote = false, reason = "empty",    prompt = existing, source = oldSrc, scope = k, channel = channel ?? "" };
            // Only c1–c4 keys that have a value but no source end up here. Ordinary channel keys
            // without a source fall through to the priority check, where an empty source ranks 3.
            if (scopedMismatch)
                return new { ok = true, wrote = false, reason = "legacy", prompt = existing, source = oldSrc, scope = k, channel = channel ?? "" };
            // Equal priorities overwrite. For example, a stored card (2) rejects a new auto (1),
            // but accepts card or manual. On the main key, oldSrc is always manual, so once it has
            // a value only manual or unlabelled writes pass.
            if (existing.Length > 0 && Priority(oldSrc) > Priority(src_s))
                return new { ok = true, wrote = false, reason = "priority", prompt = existing, source = oldSrc, scope = k, channel = channel ?? "" };
        }

        // The timestamp is Unix milliseconds and does not depend on the local time zone.
        var nowMs = System.DateTimeOffset.Now.ToUnixTimeMilliseconds();
        // A generation that is missing or unparsable restarts at 1. For the main key, VerOf
        // returns 0, so the result shows ver 1 but nothing is stored.
        var ver   = VerOf(k) + 1;
        WorkspaceService.SetSetting(k, name_s);
        // The main key gets only its value; source, time and generation exist only for channel
        // keys.
        if (!mainKey)
        {
            // 频道键额外记三份：来源 / 时间 / 代次
            WorkspaceService.SetSetting(SrcKey(k), src_s);
            WorkspaceService.SetSetting(AtKey(k),  nowMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            WorkspaceService.SetSetting(VerKey(k), ver.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return new { ok = true, wrote = true, reason = "", prompt = name_s, source = src_s, lastAtMs = nowMs, ver, scope = k, channel = channel ?? "" };
    }

    // ── 产品名匹配 ──

    /// <summary>两个产品名是不是同一个产品（规范化匹配）。</summary>
    public static bool SameProduct(string? a, string? b) => ProductMatch.Same(a, b);

    /// <summary>从一段文本里找出属于已知货盘的产品名。没找到返回 ""。
    /// 规则：货盘名 / 别名在文里出现 → 取「最长」匹配（「富贵金堡字」不会被「金堡」截走）。
    /// 注意：这里只用来判断「文本里提到了谁」，不等于「该按谁讲」。</summary>
    public static string MentionedProduct(string? text)
    {
        // Any failure, for example from the database, results in "" and never an exception.
        try {
            if (string.IsNullOrWhiteSpace(text)) return "";
            return FindMention(text, KnownProducts()) ?? "";
        } catch { return ""; }
    }

    // 产品名归一
    private static string NormText(string? s) => ProductMatch.Canon(ProductMatch.Norm(s));

    // 扫知识库里启用的产品：产品名 = product 列；product 列为空且 kind=product 时用 title。结果缓存 30 秒。
    private static List<ProductToken> _known = new();
    private static System.DateTime _knownAt = System.DateTime.MinValue;
    private static readonly object KnownLock = new();
    private sealed class ProductToken { public string Name = ""; public string Alias = ""; }
    private static List<ProductToken> KnownProducts()
    {
        lock (KnownLock)
        {
            // Results are cached for 30 seconds, but only when non-empty. An empty knowledge table
            // is queried again on every call.
            if (_known.Count > 0 && (System.DateTime.UtcNow - _knownAt).TotalSeconds < 30) return _known;
            var list = new List<ProductToken>();
            try
            {
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                // A row with a NULL enabled column counts as enabled. A row qualifies if it has a
                // product, or if its kind is product.
                cmd.CommandText = @"SELECT COALESCE(product,''), title, kind
FROM knowledge WHERE COALESCE(enabled,1)=1 AND (COALESCE(product,'')<>'' OR kind='product')";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var pCol = r.IsDBNull(0) ? "" : r.GetString(0).Trim();
                    var tCol = r.IsDBNull(1) ? "" : r.GetString(1).Trim();
                    var kCol = r.IsDBNull(2) ? "" : r.GetString(2).Trim();
                    // The product column takes precedence. The title is used only for kind product
                    // rows, and rows whose name is "通用" are skipped.
                    var name = pCol.Length > 0 ? pCol
                              : (kCol == "product" ? tCol : "");
                    if (name.Length == 0 || name == "通用") continue;
                    AddToken(list, name, name);
                }
            }
            catch { }
            // After a database error, whatever was read so far is stored, and it is cached for 30
            // seconds if non-empty.
            _known = list;
            _knownAt = System.DateTime.UtcNow;
            return list;
        }
    }
    private static void AddToken(List<ProductToken> list, string alias, string name)
    {
        // Entries are deduplicated by the exact alias and name pair. Every call in this class
        // passes the same string for both.
        var a = alias.Trim(); var n = name.Trim();
        if (a.Length == 0 || n.Length == 0) return;
        foreach (var t in list)
            if (string.Equals(t.Alias, a, System.StringComparison.Ordinal)
                && string.Equals(t.Name, n, System.StringComparison.Ordinal)) return;
        list.Add(new ProductToken { Name = n, Alias = a });
    }
    // 从一段文本里找「已知品」（都先规范化）
    // 匹配方式：
    //   A. 已知品名 / 别名完整出现在文本里 → 取最长（「富贵金堡字图」→ 富贵金堡字，不会被「金堡」截走）
    //   B. 已知品名 / 别名去掉开头若干字后的后缀（≥3 字）出现在文本里 → 取最长
    private static string? FindMention(string? text, IReadOnlyList<ProductToken> known)
    {
        // Candidates and text are compared after the same normalization. The longest matching
        // length wins, and on a tie the first token found is kept.
        var norm = NormText(text);
        // A normalized text shorter than 2 characters can never produce a match.
        if (norm.Length < 2) return null;
        string? best = null;
        int bestLen = 0;
        foreach (var t in known)
        {
            foreach (var cand0 in new[] { t.Name, t.Alias })
            {
                var cand = NormText(cand0);
                if (cand.Length < 2) continue;
                if (norm.Contains(cand, System.StringComparison.Ordinal) && cand.Length > bestLen)
                { best = t.Name; bestLen = cand.Length; }
                // Trying suffixes lets a shortened mention still hit. For "富贵金堡字" (5 characters),
                // i runs 1 to 2 and tries "贵金堡字" and "金堡字", so text containing only "金堡字" matches
                // with length 3.
                for (var i = 1; i <= cand.Length - 3; i++)
                {
                    var body = cand.Substring(i);   // 去掉开头 i 个字后的后缀（≥3 才用，防止短串误命中）
                    if (body.Length < 3) continue;
                    if (norm.Contains(body, System.StringComparison.Ordinal) && body.Length > bestLen)
                    { best = t.Name; bestLen = body.Length; }
                }
            }
        }
        return best;
    }

    // 文本是不是在讲一个具体商品的事实（含产品资料维度词）。
    private static readonly string[] ProductFactMarks =
    {
        "活","死","产地","哪里产","哪产","规格","几两","几只","多重","多大","公母","公蟹","母蟹",
        "膏","黄","新鲜","甜","酸","辣","水分","口感","怎么吃","做法","保存","保质","净重","足秤",
        "缺斤少两","什么品种","品种","养殖","野生","冷冻","冰鲜","现捞","证书","防伪","蟹扣"
    };
    public static bool IsProductFact(string? text)
    {
        var t = text ?? "";
        // This is a plain substring scan, so single-character marks such as "活" or "黄" match
        // inside any word.
        foreach (var m in ProductFactMarks) if (t.IndexOf(m, System.StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    // 从问题里摘出「指名问某个品」的主体：结尾是 酸不酸/甜不甜/辣不辣/酸不酸啊/甜不甜呀/酸吗/甜吗/辣吗/好不好吃/好吃吗/新不新鲜/新鲜吗
    private static readonly Regex AskTasteSubject = new(
        @"(?<p>[\u4e00-\u9fa5]{2,6}?)(?:酸不酸|甜不甜|辣不辣|酸不酸啊|甜不甜呀|酸吗|甜吗|辣吗|好不好吃|好吃吗|新不新鲜|新鲜吗)", RegexOptions.Compiled);
    // 主体去掉代词 / 引子后不足 2 个字就不算品名（「这个酸不酸」问的就是当前品）
    private static string AskTasteName(string? question)
    {
        // Only the first match is used. The lazy group takes the shortest 2–6 Han characters
        // before a taste suffix: "这个蟹甜不甜" captures "这个蟹", the prefix "这个" is removed, and the
        // remaining "蟹" is too short, so the result is "".
        var m = AskTasteSubject.Match(question ?? "");
        if (!m.Success) return "";
        var p = m.Groups["p"].Value.Trim();
        // 常见代词 / 口播引子去掉（这些不是品名）
        p = Regex.Replace(p, @"^(这个|那个|咱家|你家|你们家|老板|主播|请问|我想问下|想问下)", "");
        if (p.Length < 2) return "";
        return p;
    }

    // 不跟问的品混讲的安全收尾。
    private static string SafeMismatch(string asked, string current)
    {
        if (current.Length == 0)
            return "您问的这个品，我这边还没对上号，先不跟您乱讲；把品名打在公屏上，我按品给您对准了讲。";
        return "您问的这个品，我这场没上；我这场只讲「" + current + "」，想看的扣个1，我按品给您讲清楚。";
    }
    private static string SafeCross(string current)
    {
        if (current.Length != 0)
            return "我这场只讲「" + current + "」，别的品我不混着讲；您把想看的品名打在公屏上，我按品给您说。";
        return "您问的这个品，我这边还没对上号，先不跟您乱讲；把品名打在公屏上，我按品给您对准了讲。";
    }

    // 回复里有没有「否认有货」的说法。
    private static bool DeniesStock(string reply)
    {
        var r = reply ?? "";
        return r.Contains("今天没有", System.StringComparison.Ordinal) || r.Contains("这场没有", System.StringComparison.Ordinal)
            || r.Contains("这边没有", System.StringComparison.Ordinal) || r.Contains("今天没卖", System.StringComparison.Ordinal)
            || r.Contains("这场没卖", System.StringComparison.Ordinal) || r.Contains("没卖这", System.StringComparison.Ordinal)
            || r.Contains("不卖这", System.StringComparison.Ordinal)   || r.Contains("没上这", System.StringComparison.Ordinal);
    }

    // ---- Generation-time grounding ----------------------------
    // After the model returns we check whether the reply discusses the *wrong product*:
    //   question / reply product ≠ live_product scope → rewrite to a safe line.
    public static string GuardReply(string? question, string? reply, string? channel = "")
    {
        EnsureInit();
        var r0 = (reply ?? "").Trim();
        // A blank reply comes back as an empty string, with no checks or filtering.
        if (r0.Length == 0) return r0;
        var scope    = Get(channel);
        var products = new List<ProductToken>(KnownProducts());
        // The current product is added as a token, so mentions of it count even when the knowledge
        // table lacks it.
        if (scope.Length > 0) AddToken(products, scope, scope);

        // ① 自相矛盾：否认有货，却又在讲商品事实 → 换安全口径
        if (DeniesStock(r0) && IsProductFact(r0))
        {
            try { LogService.Warn("[生成过滤] 自相矛盾（否认有货 + 商品事实）→ 换安全口径 · " + r0); } catch { }
            // With no product on air, SafeMismatch with an empty current returns the "not matched
            // yet" line.
            return scope.Length > 0 ? SafeCross(scope) : SafeMismatch("", scope);
        }

        // ② 问口感的品不是在播品 → 不答口感
        var askedName = AskTasteName(question);
        // This fires only when neither name contains the other and ProductMatch.Same also fails.
        // For example, an asked "大闸蟹" with scope "阳澄湖大闸蟹" is contained in the scope, so the reply
        // passes through.
        if (askedName.Length > 0 && scope.Length > 0 &&
            !ProductMatch.Same(askedName, scope) && scope.IndexOf(askedName, System.StringComparison.Ordinal) < 0
            && askedName.IndexOf(scope, System.StringComparison.Ordinal) < 0)
        {
            try { LogService.Warn("[生成过滤] 问的品不在货盘（" + askedName + " ≠ " + scope + "）→ 不答口感 · " + r0); } catch { }
            return SafeMismatch(askedName, scope);
        }

        // ③ 问题 / 回复里提到了别的已知品，或否认了正在播的那个品
        var qMention = FindMention(question, products);
        // Order matters: a question naming another product wins first. Next come a fact question
        // with nothing on air, then a reply naming another product, and finally a reply that
        // denies the product being asked about when it is on air.
        if (qMention != null && scope.Length > 0 && !ProductMatch.Same(qMention, scope)) return SafeMismatch(qMention, scope);
        if (qMention != null && scope.Length == 0 && IsProductFact(question)) return SafeMismatch(qMention, scope);
        var rMention = FindMention(r0, products);
        if (rMention != null && scope.Length > 0 && !ProductMatch.Same(rMention, scope)) return SafeCross(scope);
        if (qMention != null && scope.Length > 0 && ProductMatch.Same(qMention, scope) && Denies(r0, qMention)) return SafeConfirm(scope);

        // ④ 敏感词改写；改写后仍有残留则拦截
        var f = Filter(r0, out var hits, out var blocked);
        if (blocked)
        {
            var hitsTxt = string.Join("/", hits.Distinct());
            try { LogService.Warn("[生成过滤] 拦截：" + hitsTxt + " · " + r0); } catch { }
            // Blocked text never goes out; without a current product, a generic line is used
            // instead.
            return scope.Length > 0 ? SafeConfirm(scope) : "这个品我给您对准了讲，您把想问的打在公屏上。";
        }
        if (hits.Count > 0)
            try { LogService.Info("[生成过滤] 已重写：" + string.Join("/", hits.Distinct()) + " · " + f); } catch { }
        return f;
    }

    // 回复同时含否认词 + 被问的品 → 算否认被问的品。
    private static bool Denies(string reply, string asked)
    {
        // Needs one of the denial words plus a link to the asked product. An empty asked name
        // turns any denial into true.
        var r = NormText(reply);
        if (r.Length == 0) return false;
        var a = NormText(asked);
        var neg = r.Contains("不卖", System.StringComparison.Ordinal) || r.Contains("没卖", System.StringComparison.Ordinal)
               || r.Contains("没有这", System.StringComparison.Ordinal) || r.Contains("不是这个", System.StringComparison.Ordinal);
        return neg && (a.Length == 0 || r.Contains(a, System.StringComparison.Ordinal) || a.Contains(r, System.StringComparison.Ordinal));
    }

    // 被问的正是在播品时的安全口径。
    private static string SafeConfirm(string cur)
    {
        return "您问的这个品，我这场就在讲它；想了解哪一点，扣个1，我一条条给您说清楚。";
    }

    // 敏感词表：
    //   * 「可能 / 应该 / 差不多 / 为准 / 拿不准」含糊说法。
    //   * 「收到货 / 发货 / 快递 / 包邮 / 物流 / 运费险」商业承诺禁区。
    //   * 「刚上播 / 今天最后一段 / 马上下播」不符合当场实际的时间句式。
    private static readonly string[] ForbiddenTerms =
    {
        "可能", "应该", "差不多", "为准", "拿不准",
        "收到货", "发货", "快递", "包邮", "物流", "运费险",
        "刚上播", "今天最后一段", "马上下播"
    };

    /// <summary>
    /// 敏感词过滤：命中 ForbiddenTerms 时改写；改写后仍有残留则 blocked = true。hits 为命中的词。
    /// </summary>
    public static string Filter(string? text, out List<string> hits, out bool blocked)
    {
        var s = text ?? "";
        hits = new List<string>();
        blocked = false;
        if (s.Length == 0) return s;

        var preHits = ForbiddenTerms.Where(t => s.IndexOf(t, StringComparison.Ordinal) >= 0).ToList();
        if (preHits.Count == 0) return s;        // 没有残留 → 不动

        hits.AddRange(preHits);
        // "以…为准" with up to 12 non-punctuation characters between is rewritten first. For example,
        // "以实物为准" becomes "就按这个" instead of "以实物就按这个".
        s = System.Text.RegularExpressions.Regex.Replace(s, @"以[^，。；！？\s]{0,12}为准", "就按这个");
        // Longer phrases go before their shorter parts, so "可能是" becomes "就是" rather than "就是是".
        s = s.Replace("可能是", "就是").Replace("应该是", "就是").Replace("可能会", "就会")
             .Replace("应该会", "就会").Replace("可能", "就是").Replace("应该", "就是")
             .Replace("差不多", "就是").Replace("拿不准", "这个我给您说死").Replace("以这个为准", "就按这个")
             .Replace("为准", "就按这个")
             .Replace("收到货", "到店拿到").Replace("发货", "到店核销").Replace("快递", "到店自提")
             .Replace("包邮", "到店自提").Replace("物流", "到店自提").Replace("运费险", "到店不满意不核销")
             .Replace("刚上播", "").Replace("今天最后一段", "").Replace("马上下播", "");
        // 改写后收拾重复标点 / 空白
        s = System.Text.RegularExpressions.Regex.Replace(s, @"[，,]{2,}", "，");
        // A run such as "。。！" collapses to its first character, "。".
        s = System.Text.RegularExpressions.Regex.Replace(s, @"[。！？；]{2,}", m => m.Value[..1]);
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s{2,}", " ").Trim();
        // 删词后开头可能留下标点
        s = s.TrimStart('，', ',', '。', ' ', '、');

        // The rewritten text is scanned again. Any term still present sets blocked and is added to
        // hits without duplicates.
        var leftHits = ForbiddenTerms.Where(t => s.IndexOf(t, StringComparison.Ordinal) >= 0).ToList();
        if (leftHits.Count > 0)
        {
            blocked = true;
            foreach (var h in leftHits)
                if (!hits.Contains(h)) hits.Add(h);
        }
        return s;
    }

    /// <summary>
    /// Convenience overload that drops the hit list and the blocked flag, so callers always get
    /// rewritten text.
    /// </summary>
    public static string Filter(string? text)
    {
        return Filter(text, out _, out _);
    }
}
