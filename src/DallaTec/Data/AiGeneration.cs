/*
 * Tracks one AI line-generation run at a time, and fills price and text slots into stored script
 * lines. AiGenProgress keeps all its state in static fields guarded by one lock. Begin resets
 * arrays sized to the expected line count, Line and Partial fill those slots as text arrives, End
 * marks the run stopped, and Snapshot hands out a copy for polling. Updates tagged with any kind
 * other than the one given to the latest Begin are dropped. OfficialScriptLine.FilledText turns
 * stored cents and fields into display text when it is called.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DallaTec.Data;

/// <summary>
/// 首页话术生成进度。
/// </summary>
public static class AiGenProgress
{
    private static readonly object Lk = new();
    private static string _kind = "";
    private static int _done;
    private static int _total;
    private static bool _running;
    private static string _error = "";
    private static long _startTicks;
    private static long _firstLineTicks;
    private static string[] _lines = Array.Empty<string>();
    private static string[] _partial = Array.Empty<string>();

    public static void Begin(string kind, int total)
    {
        lock (Lk)
        {
            _kind = kind ?? "";
            _done = 0;
            // A zero or negative total still yields one slot, so the arrays always have at least
            // one entry.
            _total = Math.Max(1, total);
            _running = true;
            _error = "";
            _startTicks = Environment.TickCount64;
            _firstLineTicks = 0;
            _lines = new string[_total];
            _partial = new string[_total];
        }
    }

    public static void Line(string kind, int index, string text)
    {
        lock (Lk)
        {
            // Drops late calls from a previous run once Begin has switched to another kind, and
            // drops indexes outside the arrays.
            if (kind != _kind || index < 0 || index >= _total) return;
            if (string.IsNullOrWhiteSpace(text)) return;
            _lines[index] = text.Trim();
            _partial[index] = _lines[index]; // 模糊数据：直接显示，不再等后台组装
            // Recounts the non-blank lines instead of incrementing, so writing the same index
            // twice does not raise done.
            _done = CountDone();
            // Set only by the first Line or Partial after Begin, which zeroes it.
            if (_firstLineTicks == 0) _firstLineTicks = Environment.TickCount64;
        }
    }

    public static void Partial(string kind, int index, string text)
    {
        lock (Lk)
        {
            if (kind != _kind || index < 0 || index >= _total) return;
            if (string.IsNullOrEmpty(text)) return;
            _partial[index] = text;
            if (_firstLineTicks == 0) _firstLineTicks = Environment.TickCount64;
        }
    }

    public static void End(string error = "")
    {
        lock (Lk)
        {
            _running = false;
            _error = error ?? "";
        }
    }

    private static int CountDone()
    {
        var n = 0;
        for (var i = 0; i < _lines.Length; i++)
            if (!string.IsNullOrWhiteSpace(_lines[i])) n++;
        return n;
    }

    public static bool Running { get { lock (Lk) return _running; } }
    public static string Kind { get { lock (Lk) return _kind; } }

    public static object Snapshot()
    {
        lock (Lk)
        {
            var elapsed = _startTicks == 0 ? 0d : (Environment.TickCount64 - _startTicks) / 1000.0;
            // A value of -1 means no text has arrived yet.
            var first = _firstLineTicks == 0 || _startTicks == 0 ? -1d : (_firstLineTicks - _startTicks) / 1000.0;
            return new
            {
                ok = true,
                kind = _kind,
                running = _running,
                done = _done,
                total = _total,
                elapsedSec = Math.Round(elapsed, 1),
                firstLineSec = Math.Round(first, 1),
                error = _error,
                lines = (string[])_lines.Clone(),
                partials = (string[])_partial.Clone(),
            };
        }
    }
}

public class AiReply
{
    public bool ok { get; set; }
    public string reply { get; set; }
    public string error { get; set; }
}

/// <summary>正式话术：正文 + 抽取字段；运行时只替换槽位。</summary>
public class OfficialScriptLine
{
    public string componentId { get; set; } = "";
    /// <summary>金额分；[x] 为券后层，[y] 为折扣</summary>
    public int priceCents { get; set; }
    public int listPriceCents { get; set; }
    public string title { get; set; } = "";
    public string text { get; set; } = "";
    public string brand { get; set; } = "";
    public string storeName { get; set; } = "";
    public string spec { get; set; } = "";
    public string verifyFlow { get; set; } = "";

    public string FilledText()
    {
        // For example, 1990 cents becomes "19.9元"; a zero or negative price gives an empty string.
        var amt = priceCents > 0 ? ((decimal)priceCents / 100m).ToString("0.##") + "元" : "";
        var zk = "";
        // The discount is the price ratio in tenths: 1990 of 2990 cents is 6.655, formatted as
        // "6.7折", and 1500 of 3000 gives "5折". It stays empty when either price is zero or the
        // price is not below list.
        if (listPriceCents > 0 && priceCents > 0 && priceCents < listPriceCents)
            zk = ((decimal)priceCents / listPriceCents * 10m).ToString("0.#").TrimEnd('0').TrimEnd('.') + "折";
        var s = text ?? "";
        // The token and its following 元, with any spaces between them, are replaced together, so
        // an empty amount also removes the unit.
        s = Regex.Replace(s, @"\[x\]\s*元", amt, RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\[y\]\s*折", zk, RegexOptions.IgnoreCase);
        s = ReplaceSlot(s, "品牌", brand);
        s = ReplaceSlot(s, "门店", storeName);
        s = ReplaceSlot(s, "规格", spec);
        s = ReplaceSlot(s, "核销", verifyFlow);
        return s;
    }

    private static string ReplaceSlot(string s, string key, string v)
    {
        var tag = "[" + key + "]";
        // A blank value removes the tag rather than leaving the brackets in the text.
        return string.IsNullOrWhiteSpace(v) ? s.Replace(tag, "") : s.Replace(tag, v);
    }
}
