/*
 * Splits sales script text into segments at the seven allowed bracket tags and gives each segment
 * the emotion vector, rate and volume from Table. Every entry point first runs DropCues, which
 * removes other short bracketed words without digits or Latin letters but keeps the tags. Parse
 * then cuts at each tag match, Strip deletes the tags entirely, and Normalize rewrites tags to
 * full-width form and caps how many there are.
 */
using System.Text.RegularExpressions;

namespace DallaTec.Data;

/// <summary>
/// 卖货重音标记：只认七个全角标记（重点）（价格）（品质）（真心）（催）（辛苦）（开心），
/// 每个标记管到下一个标记为止。别的括号情绪词（冷笑 / 低声 …）一律不合法，归一化时删掉。
/// 合成时每段带一组情绪向量（8 维：喜 怒 哀 惧 厌 郁 惊 平）和语速 / 音量微调。
/// </summary>
public static class EmotionMarkup
{
    public sealed class Seg
    {
        public string Text = "";
        /// <summary>情绪向量；第一个标记之前的文字为 null（不带情绪）。</summary>
        public float[]? EmoVector;
        /// <summary>语速微调（-10..10，0 = 不变）。</summary>
        public int Rate;
        /// <summary>音量微调（百分点，0 = 不变）。</summary>
        public int Volume;
    }

    private const string DefaultTag = "重点";

    // 标记 → (情绪向量, 语速, 音量)
    private static readonly Dictionary<string, (float[] emo, int rate, int volume)> Table = new(StringComparer.Ordinal)
    {
        ["重点"] = (new[] { 0.2f, 0f, 0f, 0f, 0f, 0f, 0.2f, 0.4f }, 0, 10),
        ["价格"] = (new[] { 0.35f, 0f, 0f, 0f, 0f, 0f, 0.25f, 0.2f }, 1, 10),
        ["品质"] = (new[] { 0.15f, 0f, 0f, 0f, 0f, 0f, 0f, 0.6f }, -1, 5),
        ["真心"] = (new[] { 0.1f, 0f, 0f, 0f, 0f, 0.15f, 0f, 0.55f }, -1, 0),
        ["催"] = (new[] { 0.3f, 0.1f, 0f, 0f, 0f, 0f, 0.3f, 0f }, 2, 10),
        ["辛苦"] = (new[] { 0f, 0f, 0.2f, 0f, 0f, 0.25f, 0f, 0.35f }, -1, -5),
        ["开心"] = (new[] { 0.6f, 0f, 0f, 0f, 0f, 0f, 0.2f, 0f }, 1, 5),
    };

    // 合法标记（全角半角都认）
    private static readonly Regex TagRx = new(@"[（(]\s*(重点|价格|品质|真心|催|辛苦|开心)\s*[）)]", RegexOptions.Compiled);
    // 其他括号里的短中文词 = 不合法的情绪提示（带数字 / 字母的规格说明不动）
    private static readonly Regex CueRx = new(@"[（(]\s*([^（）()0-9０-９A-Za-z\s]{1,6})\s*[）)]", RegexOptions.Compiled);

    /// <summary>按标记切段。没有标记时整条一段（不带情绪）。</summary>
    public static List<Seg> Parse(string text)
    {
        var list = new List<Seg>();
        var s = DropCues(text ?? "");
        var pos = 0;
        string? tag = null;
        foreach (Match m in TagRx.Matches(s))
        {
            // Text before the first tag is added with a null tag, and Add skips empty pieces, so
            // two adjacent tags produce no segment for the first one.
            Add(list, s[pos..m.Index], tag);
            tag = m.Groups[1].Value;
            pos = m.Index + m.Length;
        }
        Add(list, s[pos..], tag);
        return list;
    }

    /// <summary>去掉所有标记和不合法的括号情绪词，给合成和数字数用。</summary>
    public static string Strip(string text)
        => TagRx.Replace(DropCues(text ?? ""), "").Trim();

    /// <summary>兜底补头：一个标记都没有就在开头补（重点）。</summary>
    public static string EnsureTag(string text)
    {
        var s = text ?? "";
        // Text that is blank after stripping comes back unchanged, so a tag is never added to
        // nothing.
        if (Strip(s).Length == 0 || CountTags(s) > 0) return s;
        return "（" + DefaultTag + "）" + s.TrimStart();
    }

    /// <summary>合法标记个数。</summary>
    public static int CountTags(string text) => TagRx.Matches(text ?? "").Count;

    /// <summary>归一化：半角标记改全角，删掉不合法的括号词，只留前 maxTags 个标记，去掉句尾空挂的标记。</summary>
    public static string Normalize(string text, int maxTags)
    {
        var s = DropCues(text ?? "");
        var n = 0;
        // n counts matches in order, so with maxTags 2 the third and later tags are deleted and
        // their text falls under the previous tag.
        s = TagRx.Replace(s, m => ++n <= maxTags ? "（" + m.Groups[1].Value + "）" : "");
        // 标记后面没有话了就不要它
        s = Regex.Replace(s, @"(（(?:重点|价格|品质|真心|催|辛苦|开心)）\s*)+$", "");
        return s.Trim();
    }

    private static string DropCues(string s)
        => CueRx.Replace(s, m => TagRx.IsMatch(m.Value) ? m.Value : "");

    private static void Add(List<Seg> list, string raw, string? tag)
    {
        var t = raw.Trim();
        if (t.Length == 0) return;
        // The vector is cloned so that changing a segment cannot alter the shared Table entry.
        if (tag != null && Table.TryGetValue(tag, out var v))
            list.Add(new Seg { Text = t, EmoVector = (float[])v.emo.Clone(), Rate = v.rate, Volume = v.volume });
        else
            list.Add(new Seg { Text = t });
    }
}
