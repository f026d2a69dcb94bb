/*
 * Gives each script whose tags contain "beat=" a weight W that blends R, a per-group score from
 * ScoreService, Q, a quality taken from tags and audio, and P, a prior from the source. List,
 * Simulate and GroupWeights each load the items and apply the same R/Q/P rules. List also adds
 * play counts from play_events and a state label, Simulate makes n weighted draws with a per-item
 * cap, and GroupWeights averages W per group. Group scores are cached in static fields under a
 * lock for 30 seconds per channel.
 */
namespace DallaTec.Data;

using Microsoft.Data.Sqlite;

public static class WeightService
{
    /// <summary>
    /// Guards the three cache fields below, which ScoreMap reads and replaces together.
    /// </summary>
    private static readonly object _scoreLock = new();
    private static string _scoreCh = "";
    private static DateTime _scoreAt = DateTime.MinValue;
    private static Dictionary<string, double> _scoreCache = new(StringComparer.Ordinal);

    public sealed class Item
    {
        public long Id; public string Group = ""; public string Text = ""; public string Tags = ""; public string Source = ""; public string Audio = ""; public double Duration;
        /// <summary>
        /// R keeps 0.5 when the group has no positive score; Q, P and W are always overwritten by
        /// the callers.
        /// </summary>
        public double R = 0.5, Q = 0.4, P = 0.6, W = 0.5; public int Plays; public string State = "trial";
    }

    /// <summary>
    /// Only the exact value "1", after trimming, counts as on; List reports this flag but nothing
    /// here gates on it.
    /// </summary>
    public static bool On() => (WorkspaceService.GetSetting("script_weight_on", "0") ?? "").Trim() == "1";

    public static object List(string channel)
    {
        try
        {
            var items = LoadItems();
            var scores = ScoreMap(channel);
            var plays = PlayCounts(channel);
            foreach (var it in items)
            {
                // A missing group or a score of zero or below leaves the default R.
                if (scores.TryGetValue(it.Group, out var r) && r > 0) it.R = r;
                it.Plays = plays.TryGetValue(it.Id, out var n) ? n : 0;
                it.Q = Quality(it);
                it.P = string.Equals(it.Source, "manual", StringComparison.OrdinalIgnoreCase) ? 0.9 : 0.6;
                // Example: a manual item with audio and R=0.8 gives 0.48+0.175+0.135=0.79. W must
                // be set before StateOf, which tests thresholds on W.
                it.W = Math.Round(0.6 * it.R + 0.25 * it.Q + 0.15 * it.P, 3);
                it.State = StateOf(it);
            }
            // Items with equal W are ordered by play count.
            var ordered = items.OrderByDescending(x => x.W).ThenByDescending(x => x.Plays).ToList();
            return new
            {
                ok = true, readOnly = true, enabled = On(), count = ordered.Count, formula = "W = 0.60*R01 + 0.25*Q + 0.15*P",
                summary = ordered.GroupBy(x => x.State).ToDictionary(g => g.Key, g => g.Count()),
                items = ordered.Select(x => new { id = x.Id, group = x.Group, source = x.Source, plays = x.Plays, R = Math.Round(x.R, 3), Q = x.Q, P = x.P, W = x.W, state = x.State }).ToList()
            };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    public static object Simulate(int n, int seed, string channel, double explore = 0.2)
    {
        try
        {
            // An out-of-range n falls back to 1000 rather than being clamped.
            if (n <= 0 || n > 100000) n = 1000;
            if (explore < 0 || explore > 1) explore = 0.2;
            var items = LoadItems();
            if (items.Count == 0) return new { ok = false, error = "话术库没有带 beat 的条目" };
            var scores = ScoreMap(channel);
            foreach (var it in items)
            {
                if (scores.TryGetValue(it.Group, out var r) && r > 0) it.R = r;
                it.Q = Quality(it);
                it.P = string.Equals(it.Source, "manual", StringComparison.OrdinalIgnoreCase) ? 0.9 : 0.6;
                // The 0.01 floor keeps every item drawable; unlike List, W is not rounded here.
                it.W = Math.Max(0.01, 0.6 * it.R + 0.25 * it.Q + 0.15 * it.P);
            }
            var rng = new Random(seed);
            var hits = items.ToDictionary(x => x.Id, _ => 0);
            // Example: n=1000 with 7 items gives ceil(214.29)=215 draws at most per item.
            int cap = Math.Max(1, (int)Math.Ceiling(1.5 * n / items.Count));
            for (int i = 0; i < n; i++)
            {
                // Items that reached the cap leave the pool, so hits can pass the cap only through
                // the fallback to the full list.
                var pool = items.Where(x => hits[x.Id] < cap).ToList(); if (pool.Count == 0) pool = items;
                // Raising W to 1.5 sharpens the preference for high-weight items.
                double sum = pool.Sum(x => Math.Pow(x.W, 1.5));
                Item chosen;
                // With probability explore the pick is uniform. Otherwise it is a roulette walk: a
                // point in [0,sum) loses each weight in turn, and the last item is the default for
                // rounding leftovers.
                if (rng.NextDouble() < explore) chosen = pool[rng.Next(pool.Count)];
                else { double pick = rng.NextDouble() * sum; chosen = pool[pool.Count - 1]; foreach (var it in pool) { pick -= Math.Pow(it.W, 1.5); if (pick <= 0) { chosen = it; break; } } }
                hits[chosen.Id]++;
            }
            // Lists the items whose hits went past the cap, which the result reports as
            // uncappedConvergence.
            var capped = hits.Where(kv => kv.Value > cap).Select(kv => new { id = kv.Key, hits = kv.Value }).ToList();
            var obs = items.Select(x => new { id = x.Id, W = Math.Round(x.W, 3), hits = hits[x.Id] }).OrderByDescending(x => x.hits).ToList();
            return new
            {
                ok = true, readOnly = true, n, seed, explore, capPerItem = cap, expected = Math.Round((double)n / items.Count, 1),
                uncappedConvergence = capped.Count, topObserved = capped.Take(20).ToList(), alpha = obs.Take(10).ToList(),
                note = "W^1.5 加权 + 20% 探索；cap = ceil(1.5*n/组数)"
            };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    private static List<Item> LoadItems()
    {
        var list = new List<Item>();
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        // The filter is a plain substring match on "beat=", and nullable columns are coalesced in
        // SQL.
        cmd.CommandText = "SELECT s.id,s.tags,s.text,COALESCE(s.source,''),COALESCE(s.audio_path,''),COALESCE(s.duration,0)\nFROM scripts s WHERE s.tags LIKE '%beat=%'";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var tags = reader.IsDBNull(1) ? "" : reader.GetString(1);
            // Items without a group tag get their own "solo_<id>" group, so they are scored alone.
            var group = Tag(tags, "group");
            list.Add(new Item
            {
                Id = reader.GetInt64(0),
                Group = group.Length > 0 ? group : "solo_" + reader.GetInt64(0),
                Text = reader.IsDBNull(2) ? "" : reader.GetString(2), Tags = tags,
                Source = reader.IsDBNull(3) ? "" : reader.GetString(3), Audio = reader.IsDBNull(4) ? "" : reader.GetString(4),
                Duration = reader.IsDBNull(5) ? 0 : reader.GetDouble(5),
            });
        }
        return list;
    }

    private static Dictionary<string, double> ScoreMap(string channel)
    {
        var ch = (channel ?? "").Trim();
        lock (_scoreLock)
        {
            // A cache hit needs the same channel, ignoring case, and an age under 30 seconds. Any
            // other channel replaces the single cached map.
            if (string.Equals(_scoreCh, ch, StringComparison.OrdinalIgnoreCase) && (DateTime.UtcNow - _scoreAt).TotalSeconds < 30)
                return _scoreCache;
            // The values 5 and 3 are passed on to ScoreService unchanged.
            _scoreCache = ScoreService.ScoreMap(ch, 5, 3);
            _scoreCh = ch;
            _scoreAt = DateTime.UtcNow;
            return _scoreCache;
        }
    }

    public static Dictionary<string, double> GroupWeights(string channel)
    {
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        try
        {
            var items = LoadItems();
            var scores = ScoreMap(channel);
            var gs = new Dictionary<string, (double s, int n)>(StringComparer.Ordinal);
            foreach (var it in items)
            {
                if (scores.TryGetValue(it.Group, out var r) && r > 0) it.R = r;
                it.Q = Quality(it);
                it.P = string.Equals(it.Source, "manual", StringComparison.OrdinalIgnoreCase) ? 0.9 : 0.6;
                it.W = 0.6 * it.R + 0.25 * it.Q + 0.15 * it.P;
                // Keeps a running sum and count of W for each group.
                gs[it.Group] = gs.TryGetValue(it.Group, out var cur) ? (cur.s + it.W, cur.n + 1) : (it.W, 1);
            }
            // The group mean is floored at 0.01; for example, W values of 0.5 and 0.7 give 0.6.
            foreach (var kv in gs) result[kv.Key] = Math.Max(0.01, kv.Value.s / Math.Max(1, kv.Value.n));
        }
        catch { }
        return result;
    }

    private static Dictionary<long, int> PlayCounts(string channel)
    {
        var counts = new Dictionary<long, int>();
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            // With no channel, every event is counted; otherwise the trimmed, lowercased channel
            // must match.
            cmd.CommandText = "SELECT script_ids FROM play_events" + (string.IsNullOrWhiteSpace(channel) ? "" : " WHERE channel=$c");
            if (!string.IsNullOrWhiteSpace(channel)) cmd.Parameters.AddWithValue("$c", channel.Trim().ToLowerInvariant());
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                if (reader.IsDBNull(0)) continue;
                foreach (var part in reader.GetString(0).Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var t = part.Trim();
                    int us = t.LastIndexOf('_');
                    // The id is the text after the last underscore, so "x_42" gives 42. Entries
                    // with no underscore, a trailing underscore or a non-numeric tail are skipped,
                    // and repeats are counted each time.
                    if (us < 0 || us + 1 >= t.Length || !long.TryParse(t[(us + 1)..], out var id)) continue;
                    counts[id] = counts.TryGetValue(id, out var c) ? c + 1 : 1;
                }
            }
        }
        catch { }
        return counts;
    }

    private static double Quality(Item it)
    {
        // This is a substring test that ignores case, so "banned" anywhere in the tags gives the
        // lowest quality.
        if (it.Tags.IndexOf("qc=fail", StringComparison.OrdinalIgnoreCase) >= 0 || it.Tags.IndexOf("banned", StringComparison.OrdinalIgnoreCase) >= 0) return 0.1;
        // Both an audio path and a positive duration are needed for 0.7.
        if (it.Audio.Length > 0 && it.Duration > 0) return 0.7;
        return 0.4;
    }

    private static string StateOf(Item it)
    {
        bool manual = string.Equals(it.Source, "manual", StringComparison.OrdinalIgnoreCase);
        if (it.Tags.IndexOf("qc=fail", StringComparison.OrdinalIgnoreCase) >= 0 || it.Tags.IndexOf("banned", StringComparison.OrdinalIgnoreCase) >= 0) return "banned";
        // Manual items never become trial or cold.
        if (manual) return it.W < 0.3 ? "probation" : "active";
        if (it.Plays == 0) return "trial";
        // Example: W=0.25 with 3 plays gives probation, with 5 plays gives cold, and W of 0.5 or
        // more gives active.
        return it.W < 0.3 && it.Plays >= 5 ? "cold" : it.W < 0.5 ? "probation" : "active";
    }

    private static string Tag(string tags, string key)
    {
        if (string.IsNullOrWhiteSpace(tags)) return "";
        // Pairs may be split by ';', ',' or '|', and the first matching key wins, so
        // "beat=1;group=a" gives "a" for group.
        foreach (var pair in tags.Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = pair.Trim(); int eq = t.IndexOf('=');
            if (eq >= 0 && t[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return t[(eq + 1)..].Trim();
        }
        return "";
    }
}
