/*
 * Scores each guarded channel for live risk by blending three signals: the channel's own light,
 * seconds since the last live reply, and the worst of script, video and audio repetition.
 * NoteSpoken and ReportRepeat put broadcast text and external repetition ratios into state shared
 * under one lock. Status reads that state and pulls reply stats from LiveReplyService and channel
 * items from GuardService by round-tripping their results through JSON. It returns per-channel
 * scores plus the highest connected one. Exceptions from those services are swallowed, so Status
 * still answers with whatever it gathered.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DallaTec.Data;

/// <summary>Live 风险分模型：通道状态 + 实时内容断档时长 + 重复率（话术/画面/声音）。
/// 画面重复率依赖视听编排器通过 ReportRepeat 上报。</summary>
public static class RiskScoreService
{
    /// <summary>
    /// Length of the recent-text history. Status also uses this constant, 40, as the yellow cutoff
    /// score.
    /// </summary>
    private const int SaidMax = 40;
    private static readonly object Lk = new();
    private static readonly Queue<string> Said = new();
    /// <summary>
    /// Ratios keyed by kind, ignoring case. Status reads only the video entry.
    /// </summary>
    private static readonly Dictionary<string, double> ExtRepeat = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>登记一次广播文本（供重复检测）。</summary>
    public static void NoteSpoken(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Trimming, lower-casing and removing all whitespace makes texts that differ only in
        // spacing or case count as the same line.
        var norm = Regex.Replace(text.Trim().ToLowerInvariant(), "\\s+", "");
        // Lines shorter than four characters after normalisation are not remembered.
        if (norm.Length < 4) return;
        lock (Lk)
        {
            Said.Enqueue(norm);
            while (Said.Count > SaidMax) Said.Dequeue();
        }
    }

    /// <summary>视听编排器上报自己的重复率（0~1）。</summary>
    public static void ReportRepeat(string kind /* "video"|"audio" */, double ratio)
    {
        if (string.IsNullOrWhiteSpace(kind)) return;
        if (double.IsNaN(ratio) || double.IsInfinity(ratio)) return;
        // Ratios outside 0..1 are clamped, and a later report for the same kind replaces the
        // earlier one.
        lock (Lk) ExtRepeat[kind] = Math.Clamp(ratio, 0, 1);
    }

    private static double ScriptRepeatRatio()
    {
        lock (Lk)
        {
            // Fewer than six remembered lines always yield 0.
            if (Said.Count < 6) return 0;
            // Reverse puts the newest first, so only the 20 most recent lines are examined.
            var arr = Said.Reverse().Take(20).ToArray();
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var s in arr) counts[s] = counts.TryGetValue(s, out var c) ? c + 1 : 1;
            // Counts distinct texts that occur more than once, not extra occurrences. For example,
            // 20 lines with three texts said twice each give 3/20 = 0.15, which Status scores as
            // yellow.
            var dup = counts.Values.Count(v => v > 1);
            return Math.Min(1.0, (double)dup / Math.Max(1, arr.Length));
        }
    }

    // 音频重复维度：启用且有两路以上混音时视为不重复，否则沿用话术重复率。
    private static double AudioRepeatRatio()
    {
        try
        {
            // An exception from VoiceMix falls through to the script ratio.
            if (VoiceMix.Enabled && VoiceMix.Items.Count(i => i.On) >= 2) return 0;
        }
        catch { }
        return ScriptRepeatRatio();
    }

    /// <summary>
    /// Maps a channel light to points; any other value, including null, scores 0.
    /// </summary>
    private static int ScoreOf(string?band) => band switch { "red" => 90, "yellow" => 55, _ => 0 };

    public static object Status()
    {
        int lastHour = 0; long idle = -1;
        try
        {
            // The stats object is serialised and re-parsed to read lastHour and secondsSinceLast.
            // On failure idle stays -1, meaning unknown.
            using var dd = JsonDocument.Parse(JsonSerializer.Serialize(LiveReplyService.Stats()));
            if (dd.RootElement.TryGetProperty("lastHour", out var lh)) lastHour = lh.GetInt32();
            if (dd.RootElement.TryGetProperty("secondsSinceLast", out var iv)) idle = iv.GetInt64();
        }
        catch { }

        var script = ScriptRepeatRatio();
        var audio = AudioRepeatRatio();
        double? video = null;
        lock (Lk)
        {
            // Null when no video ratio has been reported, which later scores 0.
            video = ExtRepeat.TryGetValue("video", out var x) ? x : null;
        }

        // 通道状态复用 GuardService.Status()。
        var items = new List<object>();
        int maxScore = 0; string maxReason = "";
        try
        {
            // Channel entries are read the same way; missing fields default to empty or false.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(GuardService.Status()));
            if (doc.RootElement.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in arr.EnumerateArray())
                {
                    var key = it.TryGetProperty("key", out var v1) ? v1.GetString() ?? "" : "";
                    var name = it.TryGetProperty("name", out var v2) ? v2.GetString() ?? "" : "";
                    var connected = it.TryGetProperty("connected", out var v3) && v3.GetBoolean();
                    var level = it.TryGetProperty("light", out var v4) ? v4.GetString() ?? "" : "";
                    var tip = it.TryGetProperty("reason", out var v5) ? v5.GetString() ?? "" : "";

                    var scoreReason = connected ? ScoreOf(level) : 0;   // 未 connected 的通道不积分
                    int idleScore; string idleBand;
                    // Unknown idle scores 0 as na. Up to 120 seconds is green, up to 180 is yellow
                    // at 55, and longer is red at 90. Idle and repetition are global, so every
                    // channel gets the same values for them.
                    if (idle < 0) { idleScore = 0; idleBand = "na"; }
                    else if (idle <= 120) { idleScore = 0; idleBand = "green"; }
                    else if (idle <= 180) { idleScore = 55; idleBand = "yellow"; }
                    else { idleScore = 90; idleBand = "red"; }
                    // A ratio of 0.35 or more scores 90, and 0.15 or more scores 55.
                    var repScore = script >= 0.35 ? 90 : script >= 0.15 ? 55 : 0;
                    var videoScore = video is double vR ? (vR >= 0.35 ? 90 : vR >= 0.15 ? 55 : 0) : 0;
                    var audioScore = audio >= 0.35 ? 90 : audio >= 0.15 ? 55 : 0;
                    var repAllScore = Math.Max(repScore, Math.Max(videoScore, audioScore));
                    // Weighted 35/35/30. A red light alone gives round(31.5) = 32, green. A red
                    // light plus yellow idle gives 50.75, rounded to 51, yellow. All three red
                    // give 90.
                    var rawScore = (int)Math.Round(scoreReason * 0.35 + idleScore * 0.35 + repAllScore * 0.30);

                    // Red from 70, yellow from 40.
                    var band = rawScore >= 70 ? "red" : rawScore >= SaidMax ? "yellow" : "green";
                    var reasons = new List<string>();
                    // Text is added for each sub-score of 55 or more, so the channel's own reason
                    // appears only when it is connected and lit yellow or red.
                    if (scoreReason >= 55) reasons.Add(tip);
                    if (idleScore >= 55) reasons.Add(idle > 180 ? "已超过 3 分钟没有实时内容，连续预录垫音过久，建议立即插入一句实时互动" : "实时内容断档超过 2 分钟，建议尽快插入互动/报时");
                    if (repScore >= 55) reasons.Add("话术重复率偏高，建议切换话术版本或换表达");
                    if (videoScore >= 55) reasons.Add("画面重复率偏高，建议检查 A/B 轨轮换和播放器消重");
                    if (audioScore >= 55) reasons.Add("声音重复率偏高，建议打开穿插克隆或更换表达");
                    // A disconnected channel with nothing flagged ends up with an empty reason.
                    if (reasons.Count == 0 && connected) reasons.Add("运行指标正常");
                    var reason = string.Join("；", reasons);
                    items.Add(new
                    {
                        key, name, connected, score = rawScore, band,
                        sub = new { reason = scoreReason, idle = idleScore, idleBand, repeatScript = repScore, videoRepeat = videoScore, audioRepeat = audioScore, repeat = repAllScore, idleSeconds = idle, lastHour },
                        reason,
                    });
                    // Only connected channels compete for the overall maximum, and ties keep the
                    // earlier channel.
                    if (connected && rawScore > maxScore) { maxScore = rawScore; maxReason = reason; }
                }
            }
        }
        catch { }

        var maxBand = maxScore >= 70 ? "red" : maxScore >= SaidMax ? "yellow" : "green";
        // No items, whether the list is empty or the call failed, gives na. Items that are all
        // disconnected leave the maximum at 0 and green, with the fallback reason text.
        if (items.Count == 0) maxBand = "na";
        // Script is rounded to three decimals while audio is raw; video stays null when
        // unreported.
        return new
        {
            ok = true,
            max = new { score = maxScore, band = maxBand, reason = string.IsNullOrWhiteSpace(maxReason) ? "暂无已接管通道" : maxReason },
            items,
            rep = new { script = Math.Round(script, 3), video, audio },
        };
    }
}
