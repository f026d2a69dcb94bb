/*
 * Keeps a ten-minute list of metric samples for each phone key, parsed from JSON reports, and
 * turns them into per-channel figures on request. OnMetrics parses a report and carries cumulative
 * fields forward from the previous sample when the report's items omit them. It then appends the
 * sample, prunes old samples and drops keys silent for six hours. Snapshot reads the latest sample
 * plus the samples from the last minute and the last five minutes. Both work under one lock over
 * Rows, with Clock as their time source.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DallaTec.Data;

/// <summary>
/// 官方漏斗：按手机 key（有 deviceId 用 deviceId，否则渠道）记手机每 ~3 秒上报的直播诊断指标，
/// 给节奏导演（RhythmDirector.ReadFunnel）一张表。字段名固定，别改。
/// 进房率 exposureCvr = 看播/曝光 ×100（%）；密度 density = 近 5 分钟每分钟成交单数。
/// </summary>
public static class FunnelMonitor
{
    /// <summary>时钟（测试可换）。</summary>
    public static Func<DateTime> Clock = () => DateTime.Now;

    private const int WindowSec = 600;        // 样本保留 10 分钟
    private const int DensitySec = 300;       // 密度看近 5 分钟
    private const int DropKeySec = 21600;     // 6 小时没报的 key 丢掉

    private sealed class Sample
    {
        public DateTime At;
        /// <summary>
        /// Online and the 60-second counts are set from each report; the other four are running
        /// totals read from the items list.
        /// </summary>
        public int Online, Comments60, Enters60, Exposure, Viewers, WatchSec, Orders;
    }

    private sealed class Row
    {
        public string Key = "", Channel = "", Device = "";
        public readonly List<Sample> Samples = new();
    }

    private static readonly object Lock = new();
    private static readonly Dictionary<string, Row> Rows = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>收一条手机 metrics 上报（kind=pad 的调用方已挡掉）。</summary>
    public static void OnMetrics(string key, string channel, string jsonText)
    {
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(jsonText)) return;
        try
        {
            using var doc = JsonDocument.Parse(jsonText);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            var now = Clock();
            lock (Lock)
            {
                // Keys compare case-insensitively, so different casings share one row.
                if (!Rows.TryGetValue(key, out var row)) { row = new Row { Key = key }; Rows[key] = row; }
                var prev = row.Samples.Count > 0 ? row.Samples[^1] : null;
                var s = new Sample
                {
                    At = now,
                    Online = Int(root, "online"),
                    Comments60 = Int(root, "comment60"),
                    Enters60 = Int(root, "enter60"),
                    // 这一拍没带的累计指标沿用上一拍
                    Exposure = prev?.Exposure ?? 0,
                    Viewers = prev?.Viewers ?? 0,
                    WatchSec = prev?.WatchSec ?? 0,
                    Orders = prev?.Orders ?? 0,
                };
                if (root.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var it in arr.EnumerateArray())
                    {
                        if (it.ValueKind != JsonValueKind.Object) continue;
                        var t = Str(it, "t");
                        var v = Str(it, "v");
                        // Items are matched by a substring of their title t, and the first
                        // matching branch wins for each item.
                        if (t.Contains("累计曝光次数")) s.Exposure = (int)Math.Round(Num(v));
                        else if (t.Contains("累计看播人数")) s.Viewers = (int)Math.Round(Num(v));
                        else if (t.Contains("人均观看时长")) s.WatchSec = Seconds(v);
                        else if (t.Contains("成交订单数")) s.Orders = (int)Math.Round(Num(v));
                    }
                }
                // A blank channel or deviceId keeps the value already stored on the row.
                row.Channel = string.IsNullOrWhiteSpace(channel) ? row.Channel : channel.Trim();
                var dev = Str(root, "deviceId").Trim();
                if (dev.Length > 0) row.Device = dev;
                row.Samples.Add(s);
                row.Samples.RemoveAll(x => (now - x.At).TotalSeconds > WindowSec);
                // Pruning runs on every report and sweeps all rows, not only the reporting one.
                foreach (var k in Rows.Where(kv => kv.Value.Samples.Count == 0
                             || (now - kv.Value.Samples[^1].At).TotalSeconds > DropKeySec).Select(kv => kv.Key).ToList())
                    Rows.Remove(k);
            }
        }
        catch { }
    }

    /// <summary>{ channels = [ {key, channel, device, aged, online, exposure, viewers, watchSec, comments60, enters60,
    /// viewersMin, samples, ordersThisMinute, exposureCvr, density} ] }</summary>
    public static object Snapshot()
    {
        var now = Clock();
        var list = new List<object>();
        lock (Lock)
        {
            foreach (var row in Rows.Values.OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (row.Samples.Count == 0) continue;
                var last = row.Samples[^1];
                // Windows are measured from the current clock, not from the last sample, so a key
                // that stopped reporting has shrinking minute and recent lists.
                var minute = row.Samples.Where(x => (now - x.At).TotalSeconds <= 60).ToList();
                var recent = row.Samples.Where(x => (now - x.At).TotalSeconds <= DensitySec).ToList();
                // samples counts distinct clock minutes among the kept samples. density divides
                // the order increase over the five-minute window by its span in minutes, with a
                // floor of 1, so 6 orders over 4.5 minutes give 1.33.
                list.Add(new
                {
                    key = row.Key,
                    channel = row.Channel,
                    device = row.Device,
                    aged = (int)Math.Max(0, (now - last.At).TotalSeconds),
                    online = last.Online,
                    exposure = last.Exposure,
                    viewers = last.Viewers,
                    watchSec = last.WatchSec,
                    comments60 = last.Comments60,
                    enters60 = last.Enters60,
                    // 近 1 分钟里在场人数的最低值（一直有人在场 > 0）
                    viewersMin = minute.Count > 0 ? minute.Min(x => x.Online) : 0,
                    // 官方分钟样本格数
                    samples = row.Samples.Select(x => x.At.ToString("yyyyMMddHHmm")).Distinct().Count(),
                    ordersThisMinute = Delta(minute, x => x.Orders),
                    exposureCvr = last.Exposure > 0 ? Math.Round(100.0 * last.Viewers / last.Exposure, 2) : 0,
                    density = recent.Count >= 2
                        ? Math.Round(Delta(recent, x => x.Orders) / Math.Max(1.0, (recent[^1].At - recent[0].At).TotalMinutes), 2)
                        : 0,
                });
            }
        }
        return new { channels = list };
    }

    // 累计值在一段样本里的增量；直播重开累计归零时按 0 起算
    private static int Delta(List<Sample> xs, Func<Sample, int> f)
    {
        // Fewer than two samples give zero, because an increase needs a pair.
        if (xs.Count < 2) return 0;
        var d = 0;
        for (var i = 1; i < xs.Count; i++)
        {
            var a = f(xs[i - 1]); var b = f(xs[i]);
            // A drop means the total restarted, so the new value counts as the increase: 40
            // followed by 5 adds 5.
            d += b >= a ? b - a : b;
        }
        return d;
    }

    /// <summary>
    /// Numbers come back as raw JSON text, and any other kind or a missing property gives an empty
    /// string, which Num turns into 0.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : ""
            : "";

    private static int Int(JsonElement e, string name) => (int)Math.Round(Num(Str(e, name)));

    // 「1.2万」「3,456」「12%」都认
    private static double Num(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        var t = s.Replace(",", "").Replace("%", "").Trim();
        var mul = 1.0;
        // "1.2万" becomes 1.2 × 10000 = 12000 and "12%" becomes 12; text that still fails to parse
        // gives 0.
        if (t.EndsWith("万")) { mul = 10000; t = t[..^1]; }
        else if (t.EndsWith("亿")) { mul = 100000000; t = t[..^1]; }
        return double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out var x) ? x * mul : 0;
    }

    // 「1分20秒」「80秒」「01:20」「80」→ 秒
    private static int Seconds(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        var t = s.Trim();
        // Minutes and seconds are each optional, but one must be present: "1分20秒" and "80秒" both
        // give 80.
        var m = Regex.Match(t, @"^(?:(\d+)\s*(?:分钟|分|min))?\s*(?:(\d+(?:\.\d+)?)\s*(?:秒|s))?$", RegexOptions.IgnoreCase);
        if (m.Success && (m.Groups[1].Success || m.Groups[2].Success))
            return (m.Groups[1].Success ? int.Parse(m.Groups[1].Value) * 60 : 0)
                   + (m.Groups[2].Success ? (int)Math.Round(double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)) : 0);
        var c = Regex.Match(t, @"^(\d+):(\d{1,2})$");
        // This is the mm:ss form, so "01:20" gives 80; anything else, such as a bare "80", goes
        // through Num.
        if (c.Success) return int.Parse(c.Groups[1].Value) * 60 + int.Parse(c.Groups[2].Value);
        return (int)Math.Round(Num(t));
    }
}
