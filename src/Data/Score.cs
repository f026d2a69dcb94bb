/*
 * Splits a channel's plays into time windows, gathers the minute samples in each window and sums
 * each play's counter deltas into one `Agg` per group. `Groups` loads both tables with the same
 * filters, walks the plays in time order, ranks the groups and builds each result via `Build`. It
 * also reports session totals taken from all samples for comparison. `ScoreMap` runs `Groups`
 * without time filters and reduces each scored group to a single value from 0 to 1, read through
 * reflection.
 */
namespace DallaTec.Data;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

public static partial class ScoreService
{
    // public minute samples belong to the nearest scripting play before the next public same-channel play.
    public static object Groups(string channel, string from, string to, int minSamples = 5, int minPlays = 3)
    {
        // Any failure, such as a database error, is returned as `ok = false` with its message
        // rather than thrown.
        try
        {
            var plays = LoadPlays(channel, from, to);
            var samples = LoadSamples(channel, from, to);
            var by = new Dictionary<string, Agg>(StringComparer.Ordinal);
            double gmv = 0, gmvDiag = 0;
            for (int i = 0; i < plays.Count; i++)
            {
                var p = plays[i];
                var t0 = PlayTime(p);
                // A window ends where the next play starts, or never for the last play.
                var next = i + 1 < plays.Count ? PlayTime(plays[i + 1]) : DateTime.MaxValue;
                if (!string.IsNullOrWhiteSpace(p.EndedAt))
                {
                    var end = ParseEnd(p.EndedAt);
                    // `ended_at` can only shorten a window, and it is ignored unless it falls
                    // strictly between the start and the next play.
                    if (end > t0 && end < next) next = end;
                }
                var cut1 = next == DateTime.MaxValue ? DateTime.MaxValue : TruncMinute(next);
                // Both bounds are inclusive on truncated minutes, so a sample on the boundary
                // minute falls in two adjacent windows.
                var take = samples.Where(s => { var mt = ParseMinute(s.Minute); return mt >= TruncMinute(t0) && mt <= cut1; }).ToList();
                // A play with no samples is not counted at all, not even in `Plays`.
                if (take.Count == 0) continue;
                var first = take[0];
                var last = take[take.Count - 1];
                // Deltas run from first to last; for example, exposure going from 1200 to 1500
                // gives 300, a single sample gives 0, and a drop is clamped to 0.
                var exposure = take.Count >= 2 ? Math.Max(0, last.Exposure - first.Exposure) : 0;
                var enter = take.Count >= 2 ? Math.Max(0, last.Enter - first.Enter) : 0;
                var interact = take.Count >= 2 ? Math.Max(0, last.Interact - first.Interact) : 0;
                var orders = take.Count >= 2 ? Math.Max(0, last.Orders - first.Orders) : 0;
                var dgmv = take.Count >= 2 ? Math.Max(0, last.Gmv - first.Gmv) : 0;
                // The first sample is skipped so that the weight used at the `StaySum` step,
                // `take.Count` − 1, matches.
                var stay = take.Count >= 2 ? take.Skip(1).Average(x => x.Stay) : take[0].Stay;
                // The first non-empty comma entry is used; for example, " ,g2,g3" gives "g2".
                var gid = (p.GroupIds ?? "").Split(',').Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0);
                if (string.IsNullOrWhiteSpace(gid)) gid = "(ungrouped)";
                if (!by.TryGetValue(gid, out var a)) { a = new Agg { GroupId = gid }; by[gid] = a; }
                a.Plays++;
                a.Samples += take.Count;
                a.Exposure += exposure;
                a.Enter += enter;
                a.Interact += interact;
                a.Orders += orders;
                a.StaySum += stay * Math.Max(0, take.Count - 1);
                a.Gmv += dgmv;
                a.PlayIds.Add(p.Id);
                foreach (var s in take) a.SampleIds.Add(s.Id);
                if (a.FirstMinute.Length == 0) a.FirstMinute = first.Minute;
                a.LastMinute = last.Minute;
                // `gmvDiag` sums order deltas, not amounts, and being a double keeps the later
                // percentage from using integer division.
                gmvDiag += orders;
                gmv += dgmv;
            }
            // Groups are ranked by play count, and ties are broken by GMV, both descending.
            var groups = by.Values.OrderByDescending(x => x.Plays).ThenByDescending(x => x.Gmv)
                .Select(x => Build(x, minSamples, minPlays)).ToList();
            // Batch uses one channel's public minute samples as the session timeline.
            var firstAll = samples.Count > 0 ? samples[0] : null;
            var lastAll = samples.Count > 0 ? samples[samples.Count - 1] : null;
            // Session totals use the first and last of all loaded samples, regardless of play
            // windows.
            var totalOrders = firstAll != null && lastAll != null && samples.Count >= 2 ? Math.Max(0, lastAll.Orders - firstAll.Orders) : 0;
            var totalGmv = firstAll != null && lastAll != null && samples.Count >= 2 ? Math.Max(0, lastAll.Gmv - firstAll.Gmv) : 0;
            // For example, 110 orders across plays against 100 for the session gives a difference
            // of 10 and a `diff_pct` of 10.
            return new
            {
                ok = true, available = true,
                channel = channel ?? "", from = from ?? "", to = to ?? "",
                play_count = plays.Count, sample_count = samples.Count,
                gmv = new { orders = gmvDiag, amount = Math.Round(gmv, 2) },
                session = new { orders = totalOrders, amount = Math.Round(totalGmv, 2) },
                gmv_diff = new { orders = gmvDiag - totalOrders, diff_pct = totalOrders > 0 ? Math.Round((gmvDiag - totalOrders) / totalOrders * 100, 2) : 0 },
                groups
            };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }
    // Compact group_id -> 0..1 map for CLI/product callers; groups without valid R stay omitted.
    public static Dictionary<string, double> ScoreMap(string channel, int minSamples = 5, int minPlays = 3)
    {
        // Keys are unique because `Groups` builds one entry per group id.
        var map = new Dictionary<string, double>(StringComparer.Ordinal);
        try
        {
            // Empty `from` and `to` mean no time filter, so every play and sample for the channel
            // is read.
            var data = Groups(channel, "", "", minSamples, minPlays);
            var t = data.GetType();
            var ok = t.GetProperty("ok")?.GetValue(data);
            // A failed `Groups` call yields an empty map.
            if (ok is bool b && !b) return map;
            var groups = t.GetProperty("groups")?.GetValue(data) as IEnumerable;
            if (groups == null) return map;
            foreach (var g in groups)
            {
                if (g == null) continue;
                var gt = g.GetType();
                var gid = gt.GetProperty("group_id")?.GetValue(g) as string;
                if (string.IsNullOrWhiteSpace(gid)) continue;
                var score = gt.GetProperty("score")?.GetValue(g);
                if (score == null) continue;
                var st = score.GetType();
                var rd = st.GetProperty("r_diag")?.GetValue(score) as double?;
                var rt = st.GetProperty("r_trade")?.GetValue(score) as double?;
                if (rd == null || rt == null) continue;
                // The two scores are averaged and scaled to 0..1; for example, 60 and 80 give 0.7.
                double v = ((rd.Value) + (rt.Value)) / 200.0;
                map[gid] = Math.Max(0, Math.Min(1, v));
            }
        }
        catch { }
        // Any exception during reflection is caught, so the caller gets whatever entries were
        // added before it.
        return map;
    }
}
