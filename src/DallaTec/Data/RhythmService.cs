/*
 * Keeps a short rolling window of reported online-viewer counts and maps their rounded average
 * onto one of three tiers: low, mid or high. Hysteresis means the tier changes at most once per
 * recompute and leaves high only below a lower release point. ReportOnline and SetManualOnline
 * feed the queue, and Recompute reads it; all of them share the queue, the last automatic result
 * and the effective tier under one lock. A tier pinned in the rhythm_lock setting overrides
 * automatic results until SetLock clears it, and thresholds are re-read from settings on every
 * use.
 */
using System.Text.Json;

namespace DallaTec.Data;

public static class RhythmService
{
    private static readonly object Locker = new();
    /// <summary>
    /// Timestamped online counts. ReportOnline keeps only the last two minutes, and both entry
    /// points cap the queue at 60 entries.
    /// </summary>
    private static readonly Queue<(DateTime At, int Online)> Samples = new();
    private static string _tier = "mid"; // 当前生效档位
    /// <summary>
    /// Kept apart from _tier so that clearing a lock in SetLock can fall back to the last automatic
    /// result.
    /// </summary>
    private static string _lastAuto = "mid"; // 自动判定上一结果

    public static void Init()
    {
        if (_inited) return;
        _inited = true;
        var locked = WorkspaceService.GetSetting("rhythm_lock", "");
        // Any value other than the three tier names, including the empty default, starts in mid.
        _tier = (locked is "low" or "mid" or "high") ? locked : "mid";
        _lastAuto = _tier;
    }
    public static string Tier => _tier; // low=低 / mid=中 / high=高

    private static bool _inited = false;

    private static int LowThreshold => int.TryParse(WorkspaceService.GetSetting("rhythm_low", "30"), out var v) ? v : 30;
    private static int HighThreshold => int.TryParse(WorkspaceService.GetSetting("rhythm_high", "200"), out var v) ? v : 200;
    /// <summary>
    /// Leaving high requires dropping below 75% of the high threshold, floored at 10. With the
    /// default 200 that is 150, so averages from 150 to 199 keep an already-high tier in high.
    /// </summary>
    private static int HighRelease => Math.Max(10, (int)(HighThreshold * 0.75));
    private static bool Locked
    {
        get { var s = WorkspaceService.GetSetting("rhythm_lock", ""); return s is "low" or "mid" or "high"; }
    }

    public static void ReportOnline(string key, int online)
    {
        // Zero or negative counts are dropped so they never pull the average down.
        if (online <= 0) return;
        lock (Locker)
        {
            Samples.Enqueue((DateTime.Now, online));
            while (Samples.Count > 0 && (DateTime.Now - Samples.Peek().At).TotalMinutes > 2) Samples.Dequeue();
            // A single dequeue suffices because each call adds one sample and the queue never
            // exceeds 60 afterwards.
            if (Samples.Count > 60) Samples.Dequeue();
        }
        if (!Locked) Recompute();
    }

    public static void SetManualOnline(int online)
    {
        if (online <= 0) return;
        lock (Locker)
        {
            // No age pruning happens here. A manual value stays until a later ReportOnline finds
            // it older than two minutes or the 60-entry cap pushes it out.
            Samples.Enqueue((DateTime.Now, online));
            while (Samples.Count > 60) Samples.Dequeue();
        }
        if (!Locked) Recompute();
    }

    private static void Recompute()
    {
        lock (Locker)
        {
            if (Samples.Count == 0) return;
            // Rounded mean of the window. For example, samples 25 and 40 average 32.5, which
            // rounds to 32 because Math.Round rounds halves to even.
            var avg = (int)Math.Round(Samples.Average(s => s.Online));
            var tier = _lastAuto;
            // One transition per call, chosen from the previous automatic tier. With defaults
            // 30/200, low goes to high at 200 or more, or to mid at 30 or more. Mid goes to high
            // at 200 or to low under 30. High only drops to mid, never straight to low, and only
            // when under the release point.
            if (tier == "low" && avg >= HighThreshold) tier = "high";
            else if (tier == "low" && avg >= LowThreshold) tier = "mid";
            else if (tier == "mid" && avg >= HighThreshold) tier = "high";
            else if (tier == "mid" && avg < LowThreshold) tier = "low";
            else if (tier == "high" && avg < HighRelease) tier = "mid";
            _lastAuto = tier;
            // If a lock appears after the caller's check, _tier stays untouched while _lastAuto
            // still advances.
            if (!Locked) _tier = tier;
        }
    }

    public static object SetLock(string tier)
    {
        // An empty string is accepted and means unlock.
        if (tier is not ("low" or "mid" or "high" or ""))
            return new { ok = false, message = "档位不合法" };
        // The setting is persisted as a one-key JSON object, which SettingsSet receives as a
        // JsonElement.
        using var json = JsonDocument.Parse(JsonSerializer.Serialize(new Dictionary<string, string> { ["rhythm_lock"] = tier }));
        WorkspaceService.SettingsSet(json.RootElement);
        // Unlocking restores the last automatic tier at once rather than waiting for the next
        // report. _lastAuto has not moved while locked because callers skip Recompute.
        if (tier.Length > 0) _tier = tier; else _tier = _lastAuto;
        return new { ok = true };
    }

    public static object SetConfig(int low, int high)
    {
        // Both thresholds must be positive and strictly ordered. Nothing is recomputed here; the
        // threshold properties read settings on each access, so the new values apply from the next
        // report.
        if (low <= 0 || high <= low) return new { ok = false, message = "阈值不合法（需 0 < 低 < 高）" };
        using var json = JsonDocument.Parse(JsonSerializer.Serialize(new Dictionary<string, string>
            { ["rhythm_low"] = low.ToString(), ["rhythm_high"] = high.ToString() }));
        WorkspaceService.SettingsSet(json.RootElement);
        return new { ok = true };
    }

    public static object Status()
    {
        lock (Locker)
        {
            // Taken under the lock so avg and samples describe the same queue state. Weights
            // follow the effective tier, locked or not.
            return new
            {
                tier = _tier, locked = Locked, lock_value = WorkspaceService.GetSetting("rhythm_lock", ""),
                low_threshold = LowThreshold, high_threshold = HighThreshold,
                avg = Samples.Count > 0 ? (int)Math.Round(Samples.Average(s => s.Online)) : 0,
                samples = Samples.Count, weights = Weights(_tier),
                explain = new { low = "低档深讲", mid = "中档交替", high = "高档场景" },
            };
        }
    }

    /// <summary>档位 -> 内容类型权重（百分比合计100）：knowledge知识/interact互动/replay重播/ad垫音/manual手动/qa问答。</summary>
    public static object Weights(string tier) => tier switch
    {
        "low"  => new { knowledge = 60, interact = 20, replay = 0,  ad = 5,  manual = 0,  qa = 15 },
        "high" => new { knowledge = 0,  interact = 10, replay = 20, ad = 30, manual = 40, qa = 0  },
        _      => new { knowledge = 0,  interact = 30, replay = 40, ad = 20, manual = 0,  qa = 10 },
    };

    /// <summary>档位 -> 自动拉流间隔秒数（0=不自动拉流）。</summary>
    public static int PullIntervalSeconds(string tier) => tier switch
    {
        "low"  => 75,
        "mid"  => 240,
        _      => 0,
    };
}
