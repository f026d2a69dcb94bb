/*
 * Supplies the row types, loaders, time parsing and result building that `Groups` in the same
 * partial class relies on. `LoadPlays` and `LoadSamples` each open their own connection and read
 * filtered, time-ordered rows from `play_events` and `metric_samples`. The time helpers turn those
 * text timestamps into `DateTime` values so plays and minute samples can be matched by window.
 * `Agg` collects one group's totals, and `Build` turns them into an anonymous result with rates,
 * scores and a band. `ScoreMap` reads the names of that result back by reflection, so those names
 * act as a contract.
 */
namespace DallaTec.Data;

using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;

public static partial class ScoreService
{
    /// <summary>
    /// One `play_events` row, with its text columns kept as raw strings and a database null read as
    /// "".
    /// </summary>
    private sealed class Play
    {
        public long Id;
        public string Channel = "";
        public string GroupIds = "";
        public string ScriptIds = "";
        public string At = "";
        public string StartedAt = "";
        public string EndedAt = "";
        public string Source = "";
    }
    /// <summary>
    /// One `metric_samples` row for a single minute; `Groups` treats its counters as running totals
    /// and subtracts the first from the last within a window.
    /// </summary>
    private sealed class Sample
    {
        public long Id;
        public string Minute = "";
        public int Exposure;
        public int Enter;
        public int Stay;
        public int Interact;
        public int Orders;
        public double Gmv;
    }
    /// <summary>
    /// Totals for one group across all its matched plays; `Samples` minus `Plays` counts the
    /// non-first samples that `StaySum` is weighted over.
    /// </summary>
    private sealed class Agg
    {
        public int Plays;
        public int Samples;
        public int Exposure;
        public int Enter;
        public int Interact;
        public int Orders;
        public double StaySum;
        public double Gmv;
        public string GroupId = "";
        public readonly List<long> PlayIds = new();
        public readonly List<long> SampleIds = new();
        /// <summary>
        /// `FirstMinute` comes from the group's earliest matched play and `LastMinute` from its
        /// latest, because `Groups` visits plays in time order.
        /// </summary>
        public string FirstMinute = "";
        public string LastMinute = "";
    }

    /// <summary>
    /// Derives the rates and weighted scores from an `Agg` and shapes the output object; it does no
    /// I/O and depends only on its arguments.
    /// </summary>
    private static object Build(Agg a, int minSamples, int minPlays)
    {
        // This is a weighted stay mean over non-first samples; for example, plays with 4 and 3
        // samples give 3 + 2 = 5 weights, so the result is `StaySum` / 5.
        var stay = a.Samples - a.Plays > 0 ? a.StaySum / (a.Samples - a.Plays) : (a.Samples == 1 ? a.StaySum : 0);
        var eCtr = a.Exposure > 0 ? (double)a.Enter / a.Exposure : 0;
        var eAdr = a.Enter > 0 ? (double)a.Interact / a.Enter : 0;
        var eCvr1 = a.Enter > 0 ? (double)a.Orders / a.Enter : 0;
        // GMV per thousand exposures; for example, a GMV of 250 over 50000 exposures gives 5.
        var eGmv = a.Exposure > 0 ? a.Gmv / a.Exposure * 1000 : 0;
        // Below either minimum, all three scores stay null and the band gets a fixed label, and
        // `ScoreMap` then skips the group.
        var ok = a.Samples >= minSamples && a.Plays >= minPlays;
        double? rDiag = null, rTrade = null, conf = null;
        string band;
        if (!ok) band = "样本不足";
        else
        {
            // Each component saturates at 1; a CTR of 0.025, an interaction rate of 0.1 and a 30 s
            // stay each score 0.5, giving `rDiag` = 50.
            var ctrSc = Math.Min(1, eCtr / 0.05);
            var adrSc = Math.Min(1, eAdr / 0.2);
            var staySc = Math.Min(1, stay / 60.0);
            rDiag = Math.Round(100 * (0.5 * ctrSc + 0.3 * adrSc + 0.2 * staySc), 1);
            var cvrSc = Math.Min(1, eCvr1 / 0.05);
            var gmvSc = Math.Min(1, eGmv / 5000.0);
            rTrade = Math.Round(100 * (0.6 * cvrSc + 0.4 * gmvSc), 1);
            // Confidence grows linearly up to 20 samples and up to 3 plays; for example, 10
            // samples and 3 plays give 0.5 × 1 = 0.5.
            conf = Math.Round(Math.Min(1.0, a.Samples / 20.0) * Math.Min(1.0, a.Plays / 3.0), 2);
            var mid = (rDiag.Value + rTrade.Value) / 2.0;
            // The mean of the two scores picks one of three labels: at least 70, at least 45, or
            // below; for example, 50 and 40 give 45, which is the middle label.
            band = mid >= 70 ? "好" : (mid >= 45 ? "中" : "差");
        }
        // `ScoreMap` looks up `group_id`, `score`, `r_diag` and `r_trade` by name, so renaming
        // these properties silently empties its map.
        return new
        {
            group_id = a.GroupId, plays = a.Plays, samples = a.Samples,
            window = new { start = a.FirstMinute, end = a.LastMinute },
            cumulative = new { exposure = a.Exposure, enter = a.Enter, interact = a.Interact, stay_mean_sec = Math.Round(stay, 1), ctr_uv = Math.Round(eCtr, 4), ad_rate = Math.Round(eAdr, 4) },
            orders = new { orders = a.Orders, gmv = Math.Round(a.Gmv, 2), cvr1 = Math.Round(eCvr1, 4), gmv_exposure = Math.Round(eGmv, 2) },
            score = new { r_diag = rDiag, r_trade = rTrade, confidence = conf, band },
            trace = new { tables = new[] { "play_events", "metric_samples" }, play_event_ids = a.PlayIds, metric_sample_ids = a.SampleIds }
        };
    }

    /// <summary>
    /// Each blank filter is left out of the WHERE clause, and its parameter is added under the same
    /// test so that placeholders and parameters always match.
    /// </summary>
    private static List<Play> LoadPlays(string channel, string from, string to)
    {
        var list = new List<Play>();
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        var w = new List<string>();
        if (!string.IsNullOrWhiteSpace(channel)) { w.Add("channel=$c"); }
        // `from` and `to` are compared as text against `at`, so the range is lexical; it matches
        // time order only for fixed-width timestamp strings.
        if (!string.IsNullOrWhiteSpace(from)) { w.Add("at >= $f"); }
        if (!string.IsNullOrWhiteSpace(to)) { w.Add("at <= $t"); }
        // Ordering by `at` and then `id` is what lets `Groups` treat the next list entry as the
        // next play.
        cmd.CommandText = "SELECT id,channel,group_ids,script_ids,at,started_at,ended_at,source FROM play_events"
            + (w.Count > 0 ? " WHERE " + string.Join(" AND ", w) : "") + " ORDER BY at,id";
        // The channel is trimmed and lowercased before an exact match, so only stored channels in
        // lowercase are found.
        if (!string.IsNullOrWhiteSpace(channel)) cmd.Parameters.AddWithValue("$c", (channel ?? "").Trim().ToLowerInvariant());
        if (!string.IsNullOrWhiteSpace(from)) cmd.Parameters.AddWithValue("$f", from.Trim());
        if (!string.IsNullOrWhiteSpace(to)) cmd.Parameters.AddWithValue("$t", to.Trim());
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Play
        {
            Id = r.GetInt64(0), Channel = r.IsDBNull(1) ? "" : r.GetString(1), GroupIds = r.IsDBNull(2) ? "" : r.GetString(2),
            ScriptIds = r.IsDBNull(3) ? "" : r.GetString(3), At = r.IsDBNull(4) ? "" : r.GetString(4),
            StartedAt = r.IsDBNull(5) ? "" : r.GetString(5), EndedAt = r.IsDBNull(6) ? "" : r.GetString(6), Source = r.IsDBNull(7) ? "" : r.GetString(7)
        });
        return list;
    }

    /// <summary>
    /// Uses the same filter building as `LoadPlays` but on `minute`; the ordering by `minute` and
    /// `id` makes the first and last entries the earliest and latest samples.
    /// </summary>
    private static List<Sample> LoadSamples(string channel, string from, string to)
    {
        var list = new List<Sample>();
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        var w = new List<string>();
        if (!string.IsNullOrWhiteSpace(channel)) { w.Add("channel=$c"); }
        if (!string.IsNullOrWhiteSpace(from)) { w.Add("minute >= $f"); }
        if (!string.IsNullOrWhiteSpace(to)) { w.Add("minute <= $t"); }
        cmd.CommandText = "SELECT id,minute,exposure,enter,stay,interact,order_cnt,gmv FROM metric_samples"
            + (w.Count > 0 ? " WHERE " + string.Join(" AND ", w) : "") + " ORDER BY minute,id";
        if (!string.IsNullOrWhiteSpace(channel)) cmd.Parameters.AddWithValue("$c", (channel ?? "").Trim().ToLowerInvariant());
        if (!string.IsNullOrWhiteSpace(from)) cmd.Parameters.AddWithValue("$f", from.Trim());
        if (!string.IsNullOrWhiteSpace(to)) cmd.Parameters.AddWithValue("$t", to.Trim());
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Sample
        {
            Id = r.GetInt64(0), Minute = r.IsDBNull(1) ? "" : r.GetString(1),
            Exposure = r.GetInt32(2), Enter = r.GetInt32(3), Stay = r.GetInt32(4), Interact = r.GetInt32(5),
            Orders = r.GetInt32(6), Gmv = r.GetDouble(7)
        });
        return list;
    }

    /// <summary>
    /// Tries the exact seconds format first, then a lenient invariant parse, and returns
    /// `DateTime.MinValue` as the result for blank or unparsable text.
    /// </summary>
    private static DateTime ParseTime(string s)
    {
        if (DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        if (DateTime.TryParse((s ?? "").Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
        return DateTime.MinValue;
    }
    private static DateTime ParseEnd(string s) => ParseTime(s);
    /// <summary>
    /// Prefers `started_at` when it parses, and otherwise falls back to `at`.
    /// </summary>
    private static DateTime PlayTime(Play p)
    {
        if (!string.IsNullOrWhiteSpace(p.StartedAt))
        { var t = ParseTime(p.StartedAt); if (t > DateTime.MinValue) return t; }
        return ParseTime(p.At);
    }
    /// <summary>
    /// Handles minute strings without seconds, then falls back to `ParseTime` for full timestamps.
    /// </summary>
    private static DateTime ParseMinute(string s)
    {
        if (DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        return ParseTime(s);
    }
    /// <summary>
    /// Drops seconds and fractions, so 10:05:42 becomes 10:05:00 and lines up with minute samples.
    /// </summary>
    private static DateTime TruncMinute(DateTime t) => new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0);
}
