using System.Text;
using System.Text.RegularExpressions;

namespace DallaTec.Data;

/// <summary>
/// Make the engine read digits aloud as Chinese words instead of spelling out digit-by-digit.
///
/// The speech engine can't tell a time, a phone number, an amount or a ratio apart from a plain
/// number, so this normalises the text on the speech path: "9:37" becomes 九点三十七, "2:00"
/// becomes 两点零零, "50%" becomes 百分之五十 and long numbers are read digit by digit.
///
/// Idempotent: the output is Chinese words, which have no ASCII digits to rematch on a second pass.
/// </summary>
public static class SpeechNumbers
{
    const string LiangUnits = "个只条斤罐瓶袋盒箱份张台杯碗把片支根颗位块包筐桶盘点天岁倍秒亩次遍趟场回年届套双对副排桌间栋层人";
    static readonly string[] Dig = { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九" };
    static readonly string[] UnitPos = { "", "十", "百", "千" };
    static readonly string[] GroupPos = { "", "万", "亿", "万亿" };

    public static string Apply(string? s)
    {
        // Null becomes an empty string, while an empty string is returned as it is.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        // This runs first so fullwidth digits, points and percent signs match the ASCII patterns
        // and the digit scan below.
        var t = FullWidth(s);

        // 二点 → 两点 only when it is genuinely a time, so point-decimals (二点五) and
        // "第二点" stay untouched.
        t = Regex.Replace(t, @"(?<!十)二点(?=[零一二三四五六七八九]{1,2}\s*分|[一二三四五六七八九十]{1,3}\s*分|了|半|多|整|钟)", "两点");
        // Dates must be rewritten before the range rule, or the hyphens in 2024-05-06 would turn
        // into 到.
        t = Regex.Replace(t, @"(?<!\d)(\d{4})-(\d{1,2})-(\d{1,2})(?!\d)", m =>
            Digits(m.Groups[1].Value) + "年" + Cardinal(m.Groups[2].Value) + "月" + Cardinal(m.Groups[3].Value) + "日");
        // A comma is dropped only when exactly three digits follow, so 1,000 is scanned as one
        // number while 1,2 keeps its comma.
        t = Regex.Replace(t, @"(?<=\d),(?=\d{3}(?!\d))", "");                 // currency commas
        t = Regex.Replace(t, @"(?<=\d)\s*[-~～—]\s*(?=\d)", "到");            // number ranges

        var o = new StringBuilder(t.Length + 24);
        for (var i = 0; i < t.Length;)
        {
            var ch = t[i];
            if (ch < '0' || ch > '9') { o.Append(ch); i++; continue; }
            var s0 = i;
            while (i < t.Length && char.IsAsciiDigit(t[i])) i++;
            var main = t[s0..i];
            var frac = "";
            var hasFrac = false;
            // A point counts as a decimal only when a digit follows it, so a trailing "3." keeps
            // its point.
            if (i + 1 < t.Length && t[i] == '.' && t[i + 1] >= '0' && t[i + 1] <= '9')
            {
                var f0 = i + 1;
                var j = f0;
                while (j < t.Length && char.IsAsciiDigit(t[j])) j++;
                frac = t[f0..j];
                i = j;
                hasFrac = true;
            }
            // This looks at most three characters ahead, which is enough for 块钱, 小时 and 分钟.
            var after = i < t.Length ? t[i..Math.Min(t.Length, i + 3)] : "";

            if (!hasFrac && main.Length == 4 && after.StartsWith('年'))
            {
                o.Append(Digits(main)).Append('年');                          // 2024年 → reads 二零二四年
                i += 1;
                continue;
            }
            // 9:37 → 九点三十七 ; 2:05 → 两点零五 ; 3:4 → 三比四
            if (!hasFrac && i < t.Length && t[i] == ':')
            {
                var ks = i + 1; var m = ks;
                while (m < t.Length && char.IsAsciiDigit(t[m])) m++;
                if (m > ks)
                {
                    var mins = t[ks..m];
                    var h = SafeInt(main); var mi = SafeInt(mins);
                    // These common ratios are read with 比 even when they would be valid times, so
                    // 16:9 becomes 十六比九.
                    var sep = (h, mi) is (1, 1) or (4, 3) or (3, 4) or (16, 9) or (9, 16) or (21, 9);
                    // An hour of 0 or above 24, or minutes above 59, fall through to a ratio, so
                    // 0:30 reads 零比三十.
                    if (!sep && h is >= 1 and <= 24 && mi <= 59)
                    {
                        o.Append(h == 2 ? "两" : Cardinal(main)).Append('点');
                        if (mins.Length == 2 && mins[0] == '0') o.Append('零').Append(Dig[mi % 10]);
                        else o.Append(Cardinal(mins));
                        i = m;
                        continue;
                    }
                    o.Append(Cardinal(main)).Append('比').Append(Cardinal(mins));
                    i = m;
                    continue;
                }
            }
            if (i < t.Length && (t[i] == '%' || t[i] == '％'))
            {
                o.Append("百分之").Append(Cardinal(main));
                if (hasFrac) { o.Append('点'); foreach (var fc in frac) o.Append(Dig[fc - '0']); }
                i += 1;
                continue;
            }
            if (after.StartsWith('元') || after.StartsWith('块'))
            {
                var u = after.StartsWith("块钱", StringComparison.Ordinal) ? 2 : 1;
                var curWord = after[..u];
                o.Append(main == "2" ? "两" : Cardinal(main));
                // Fractions that are all zeros are dropped, so 3.00元 reads 三元. Any nonzero
                // fraction is spoken with 块, even after 元, and the whole 块钱 is consumed.
                if (hasFrac && frac.Trim('0').Length > 0)                     // 3.50块 → 三块五
                {
                    o.Append('块');
                    foreach (var fc in frac.TrimEnd('0')) o.Append(Dig[fc - '0']);
                }
                else o.Append(curWord);
                i += u;
                continue;
            }
            if (hasFrac)                                                       // point-decimal 99.97 → 九十九点九七
            {
                o.Append(Cardinal(main)).Append('点');
                foreach (var fc in frac) o.Append(Dig[fc - '0']);
                // The index already sits past the fraction, so it needs no further advance.
                continue;
            }
            if (after.StartsWith('号')) { o.Append(Cardinal(main)).Append('号'); i += 1; continue; }
            if (main.Length >= 7) { o.Append(Digits(main)); continue; }           // 手机/工号/身份证 — read out
            if (main == "2" && (after.StartsWith("小时", StringComparison.Ordinal) || after.StartsWith("分钟", StringComparison.Ordinal) ||
                                (after.Length > 0 && LiangUnits.IndexOf(after[0]) >= 0)))
            { o.Append('两'); continue; }
            o.Append(Cardinal(main));
        }
        return o.ToString();
    }

    static string FullWidth(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (c is >= '０' and <= '９') sb.Append((char)('0' + (c - '０')));
            else if (c == '．') sb.Append('.');
            else if (c == '％') sb.Append('%');
            else sb.Append(c);
        }
        return sb.ToString();
    }

    static int SafeInt(string s)
    {
        int v = 0;
        // The scan stops at the first non-digit and once the value passes 100000, which keeps int
        // from overflowing on long digit runs.
        foreach (var c in s) { if (c < '0' || c > '9') return v; v = v * 10 + (c - '0'); if (v > 100000) return v; }
        return v;
    }

    // ASCII-digit copy — a Unicode digit (e.g. fullwidth) would index out of range below,
    // so a char passes only after IsAsciiDigit AND range-fits the table.
    static string Digits(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s) if (char.IsAsciiDigit(c)) sb.Append(Dig[c - '0']);
        return sb.ToString();
    }

    public static string Cardinal(string digits)
    {
        if (string.IsNullOrEmpty(digits)) return "零";
        var n = digits.TrimStart('0');
        if (n.Length == 0) return "零";
        var groups = new List<string>();
        // Groups are stored lowest first, so 123456789 gives 6789, 2345 and 1.
        for (var p = n.Length; p > 0; p -= 4)   // split into groups of four digits from the right
            groups.Add(n[Math.Max(0, p - 4)..p]);
        var outp = new StringBuilder();
        for (var gi = groups.Count - 1; gi >= 0; gi--)
        {
            var g = groups[gi];
            if (SafeInt(g) == 0) continue;                    // an all-zero group gets neither digits nor 万/亿
            // A lower group starting with zero gets a 零, so 10005 reads 一万零五.
            if (outp.Length > 0 && g[0] == '0') outp.Append('零');
            outp.Append(Section(g));
            // Groups above 万亿 get no suffix.
            if (gi < GroupPos.Length) outp.Append(GroupPos[gi]);
        }
        var r = outp.ToString();
        // Only a leading 一十 is shortened, so 100010 reads 十万零一十.
        if (r.StartsWith("一十", StringComparison.Ordinal)) r = r[1..];  // 十五 not 一十五
        if (r.Length <= 0) return "零";
        return r;
    }

    static string Section(string g)
    {
        var o = new StringBuilder();
        var pending = false;
        for (var k = 0; k < g.Length; k++)
        {
            var n = g[k] - '0';
            var idx = g.Length - 1 - k;
            // A zero only marks a gap, and 零 is written just before the next nonzero digit, so
            // 1010 reads 一千零一十.
            if (n == 0) { pending = true; continue; }        // trailing zeros drop outright
            if (pending && o.Length > 0) o.Append('零');
            pending = false;
            o.Append(Dig[n]);
            if (idx < UnitPos.Length) o.Append(UnitPos[idx]);
        }
        return o.ToString();
    }
}
