/*
 * Ranks scripts with non-blank text by a staleness score and picks the top share given by ratio as
 * candidates for rewriting. Plan reads each script's category, its group from TagGroup and its
 * creation time. It combines age, the play count from PlayCounts and the group's score from
 * ScoreService, then sorts descending with id as tie-break. Unless dryRun is set it writes the
 * picks to freshness_plan.json, and any exception is returned as ok false with the message.
 */
using System.Globalization;
using System.Text.Json;

namespace DallaTec.Data;

/// <summary>
/// 鲜度计划：挑出该换新的那一部分话术（按比例）。
/// 越老、播得越多、所在组的成交评分越低，越该换。dryRun=false 时把计划存到数据目录 freshness_plan.json 给重写用。
/// </summary>
public static class FreshnessService
{
    public static object Plan(double ratio, bool dryRun)
    {
        try
        {
            // NaN falls back to 0.2, and any other value is clamped to 0..1.
            if (double.IsNaN(ratio)) ratio = 0.2;
            ratio = Math.Clamp(ratio, 0, 1);
            var rows = new List<(long id, string name, string category, string group, DateTime created)>();
            using (var conn = AppDb.Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT s.id, s.name, COALESCE(c.name,''), COALESCE(s.tags,''), COALESCE(s.created_at,'') " +
                                  "FROM scripts s LEFT JOIN categories c ON c.id = s.category_id WHERE TRIM(COALESCE(s.text,'')) <> ''";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // An unparsable created_at leaves the default DateTime.
                    DateTime.TryParse(r.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var at);
                    rows.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), TagGroup(r.GetString(3)), at));
                }
            }

            var plays = PlayCounts();
            var scores = ScoreService.ScoreMap("", 5, 3);
            var now = DateTime.Now;
            // This is at least 1, so an empty play log never divides by zero.
            var maxPlays = Math.Max(1, plays.Count > 0 ? plays.Values.Max() : 1);
            var ranked = rows.Select(x =>
            {
                // A default creation time counts as zero days. For the sum below, 15 days, 4 plays
                // against a maximum of 8 and a group score of 0.8 give 0.5 + 0.5 + 0.2 = 1.2; a
                // script without a group score adds 0.5.
                var days = x.created == default ? 0 : Math.Max(0, (now - x.created).TotalDays);
                var n = plays.TryGetValue(x.id, out var c) ? c : 0;
                double? score = x.group.Length > 0 && scores.TryGetValue(x.group, out var sc) ? sc : null;
                // 陈旧度 0..3：年龄（30 天封顶）+ 播放占比 + (1 - 组评分，没有评分按 0.5)
                var stale = Math.Min(days, 30) / 30.0 + (double)n / maxPlays + (1 - (score ?? 0.5));
                var reason = $"已播 {n} 次 · {Math.Round(days)} 天前写的" + (score.HasValue ? $" · 组「{x.group}」评分 {score.Value:0.00}" : "");
                return (x.id, x.name, x.category, stale, reason);
            })
            .OrderByDescending(x => x.stale).ThenBy(x => x.id).ToList();

            // The count is rounded up, so any positive ratio over a non-empty list picks at least
            // one; 11 scripts at 0.2 give 3.
            var take = (int)Math.Ceiling(ranked.Count * ratio);
            var picks = ranked.Take(take)
                .Select(x => new { id = x.id, name = x.name, category = x.category, reason = x.reason })
                .ToList();

            var saved = "";
            if (!dryRun)
            {
                saved = Path.Combine(AppDb.DataDir, "freshness_plan.json");
                File.WriteAllText(saved, JsonSerializer.Serialize(new { at = now.ToString("yyyy-MM-dd HH:mm:ss"), ratio, picks }));
                LogService.Info("[鲜度计划] 已存 " + picks.Count + " 条待换新话术");
            }
            return new { ok = true, ratio, dryRun, total = ranked.Count, picks, saved };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = ex.Message };
        }
    }

    // 播放流水里每条话术出现的次数（script_ids 形如 s3_12,s4_15）
    private static Dictionary<long, int> PlayCounts()
    {
        var map = new Dictionary<long, int>();
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(script_ids,'') FROM play_events";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            foreach (var part in r.GetString(0).Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var p = part.Trim();
                var us = p.LastIndexOf('_');
                // An entry like s3_12 counts for id 12, the part after the last underscore;
                // without an underscore the leading s is dropped, so s12 also counts for 12.
                if (long.TryParse(us >= 0 ? p[(us + 1)..] : p.TrimStart('s'), out var id))
                    map[id] = map.TryGetValue(id, out var n) ? n + 1 : 1;
            }
        }
        return map;
    }

    // 话术标签里的 group=xxx（与节拍器读法一致）
    private static string TagGroup(string tags)
    {
        foreach (var part in tags.Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Trim();
            var eq = kv.IndexOf('=');
            // The first group entry wins and the key matches case-insensitively, so
            // group=a;Group=b gives a.
            if (eq > 0 && kv[..eq].Trim().Equals("group", StringComparison.OrdinalIgnoreCase)) return kv[(eq + 1)..].Trim();
        }
        return "";
    }
}
