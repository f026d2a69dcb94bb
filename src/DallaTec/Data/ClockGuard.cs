/*
 * Checks and rewrites a text so that any clock time it states matches a given moment, written as a
 * Chinese 12-hour phrase with an optional time-of-day label. Fix accepts text that already
 * contains the expected phrase. It rejects text that names a different time-of-day slot. Otherwise
 * it replaces a minute-level time, preferring Arabic digits over Chinese numerals, and falls back
 * to an hour-only time, returning "" when nothing can be reconciled. LastFixed and FixedCount are
 * static state that Fix updates for every caller, with no locking.
 */
using System.Text.RegularExpressions;
namespace DallaTec.Data;
public static class ClockGuard
{
    public static readonly string[] Slots = { "凌晨", "清早", "上午", "中午", "下午", "傍晚", "晚上", "深夜" };
    public static bool LastFixed { get; private set; }
    public static int FixedCount { get; private set; }
    private static readonly string[] Cn0 = { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九" };
    private static readonly Regex RxMinute =
        new(@"(?<h>\d{1,2})\s*点\s*(?:零\s*)?(?<m>\d{1,2})\s*分?", RegexOptions.Compiled);
    private static readonly Regex RxHourOnly =
        new(@"(?<h>\d{1,2})\s*点", RegexOptions.Compiled);
    private static readonly Regex RxMinuteCn =
        new(@"(?<h>[零一二两三四五六七八九十]{1,3})\s*点\s*(?:零\s*)?(?<m>[零一二三四五六七八九十]{1,3})\s*分?", RegexOptions.Compiled);
    private static readonly Regex RxHourOnlyCn =
        new(@"(?<h>[一二两三四五六七八九十]{1,2})\s*点", RegexOptions.Compiled);
    /// <summary>
    /// Hour is 0–23; the checks run in ascending order, so each bound is exclusive, e.g. 12 gives
    /// the midday label and 23 falls through to the last one.
    /// </summary>
    public static string Slot(int hour)
    {
        if (hour < 5) return "凌晨";
        if (hour < 8) return "清早";
        if (hour < 11) return "上午";
        if (hour < 13) return "中午";
        if (hour < 17) return "下午";
        if (hour < 19) return "傍晚";
        if (hour < 23) return "晚上";
        return "深夜";
    }
    /// <summary>
    /// Covers 0–99, e.g. 15 gives "十五" with no leading one, and 30 gives "三十" with no trailing
    /// zero.
    /// </summary>
    private static string Cn2(int n)
    {
        if (n < 10) return Cn0[n];
        if (n < 20) return "十" + (n % 10 == 0 ? "" : Cn0[n % 10]);
        var tens = n / 10;
        var unit = n % 10;
        return Cn0[tens] + "十" + (unit == 0 ? "" : Cn0[unit]);
    }
    private static string HourWord(int h) => h == 2 ? "两" : Cn2(h);
    /// <summary>
    /// Converts to 12-hour time with 0 shown as 12, e.g. 14:05 gives "两点零五分", 00:00 gives "十二点",
    /// and 09:30 gives "九点三十分".
    /// </summary>
    public static string Oclock(DateTime now)
    {
        var h = now.Hour % 12;
        if (h == 0) h = 12;
        var hw = HourWord(h);
        if (now.Minute == 0) return hw + "点";
        if (now.Minute < 10) return hw + "点零" + Cn0[now.Minute] + "分";
        return hw + "点" + Cn2(now.Minute) + "分";
    }
    public static string Phrase(DateTime now) => Slot(now.Hour) + Oclock(now);
    /// <summary>
    /// Reads a Chinese numeral up to two digits, e.g. "十二": 十 adds 10 and resets pending to 0, then
    /// 二 sets pending 2, giving 12; "二十" gives 20. Any other character, or a result of 0 from
    /// anything but "零", yields -1.
    /// </summary>
    private static int ParseCn(string s)
    {
        if (string.IsNullOrEmpty(s)) return -1;
        int val = 0, pending = -1;
        foreach (var ch in s)
        {
            if (ch == '零') pending = 0;
            else if (ch == '一') pending = 1;
            else if (ch == '二' || ch == '两') pending = 2;
            else if (ch == '三') pending = 3;
            else if (ch == '四') pending = 4;
            else if (ch == '五') pending = 5;
            else if (ch == '六') pending = 6;
            else if (ch == '七') pending = 7;
            else if (ch == '八') pending = 8;
            else if (ch == '九') pending = 9;
            else if (ch == '十') { val += (pending < 0 ? 1 : pending) * 10; pending = 0; }
            else return -1;
        }
        if (pending > 0) val += pending;
        if (val <= 0 && s != "零") return -1;
        return val;
    }
    public static string Fix(string t) => Fix(t, DateTime.Now);
    public static string Fix(string t, DateTime now)
    {
        LastFixed = false;
        var s = (t ?? "").Trim();
        if (s.Length == 0) return "";
        var good = Oclock(now);
        var wholeHour = now.Minute == 0;
        // An early accept leaves LastFixed false and FixedCount unchanged.
        if (ContainsClock(s, good, wholeHour)) return s;
        var correctSlot = Slot(now.Hour);
        // A wrong slot label cannot be repaired, e.g. at 14:05 any text containing "上午" is
        // rejected.
        foreach (var o in Slots)
        {
            if (o != correctSlot && s.Contains(o)) return "";
        }
        var curH12 = now.Hour % 12;
        if (curH12 == 0) curH12 = 12;
        Match? m = null;
        // Keeps the first match as a fallback but switches to one whose hour already equals the
        // current hour, so the closest candidate is the one rewritten.
        foreach (Match cand in RxMinute.Matches(s))
        {
            if (m == null) m = cand;
            if (int.TryParse(cand.Groups["h"].Value, out var hh) && hh == curH12)
            {
                m = cand;
                break;
            }
        }
        if (m == null)
        {
            foreach (Match cand in RxMinuteCn.Matches(s))
            {
                if (m == null) m = cand;
                if (ParseCn(cand.Groups["h"].Value) == curH12)
                {
                    m = cand;
                    break;
                }
            }
        }
        string fixedText;
        bool usedHourOnly = false;
        if (m != null)
        {
            // Replaces the whole matched span, minutes included, with the expected phrase.
            fixedText = s.Substring(0, m.Index) + good + s.Substring(m.Index + m.Length);
        }
        else
        {
            usedHourOnly = true;
            var hm = RxHourOnly.Match(s);
            var hourCn = false;
            if (!hm.Success)
            {
                hm = RxHourOnlyCn.Match(s);
                hourCn = hm.Success;
            }
            if (!hm.Success) return "";
            var after = s.Substring(hm.Index + hm.Length).TrimStart();
            int claimed = hourCn
                ? ParseCn(hm.Groups["h"].Value)
                : (int.TryParse(hm.Groups["h"].Value, out var ch2) ? ch2 : -1);
            // A correct hour without "半" is returned unchanged and is not counted as a fix.
            if (claimed == curH12 && !after.StartsWith("半")) return s;
            if (after.StartsWith("半"))
            {
                // "N点半" becomes the full expected phrase, and the "半" is dropped from the
                // remaining text.
                fixedText = s.Substring(0, hm.Index) + good + after.Substring(1);
            }
            else
            {
                // Swaps only the hour numeral and keeps whatever follows "点".
                int digStart = hm.Groups["h"].Index;
                int digLength = hm.Groups["h"].Length;
                var hw = HourWord(curH12);
                fixedText = s.Substring(0, digStart) + hw + s.Substring(digStart + digLength);
            }
        }
        if (usedHourOnly)
        {
            // The hour-only path checks just the hour word plus "点", because the minutes were not
            // rewritten.
            if (!fixedText.Contains(HourWord(curH12) + "点")) return "";
        }
        else if (!ContainsClock(fixedText, good, wholeHour))
        {
            return "";
        }
        LastFixed = true;
        FixedCount++;
        return fixedText;
    }
    /// <summary>
    /// On a whole hour, "三点" must not be followed by a digit, "半", or Chinese minutes, so "三点十五分"
    /// does not count as matching "三点".
    /// </summary>
    private static bool ContainsClock(string text, string good, bool wholeHour)
    {
        var idx = text.IndexOf(good, StringComparison.Ordinal);
        if (idx < 0) return false;
        if (!wholeHour) return true;
        var after = idx + good.Length;
        if (after >= text.Length) return true;
        return !char.IsDigit(text[after]) && text[after] != '半'
            && !Regex.IsMatch(text.Substring(after), @"^[零一二两三四五六七八九十]+(?:分|[，。！？、\s]|$)");
    }
}
