/*
 * Reads typed values out of a JSON object argument. Str is the base: it returns trimmed strings or
 * the raw text of numbers and booleans, and Long, Num and Bool parse that text with invariant
 * culture and fall back on a default.
 */
using System.Globalization;
using System.Text.Json;

namespace DallaTec.Data;

/// 桥参数小工具：审核台、数据目标、问答卡、预告、话术包、录音台这几个服务共用，字符串和数字都认。
internal static class DeskArgs
{
    public static string Str(JsonElement e, string key, string def = "")
    {
        // A non-object element or a missing key gives the default, as do null, arrays and nested
        // objects.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(key, out var v)) return def;
        return v.ValueKind switch
        {
            JsonValueKind.String => (v.GetString() ?? def).Trim(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.ToString(),
            _ => def,
        };
    }

    public static long Long(JsonElement e, string key, long def = 0)
        => long.TryParse(Str(e, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : def;

    /// <summary>
    /// Commas are dropped first, so "1,234.5" parses as 1234.5; unparsable text gives null rather
    /// than a default.
    /// </summary>
    public static double? Num(JsonElement e, string key)
        => double.TryParse(Str(e, key).Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    public static bool Bool(JsonElement e, string key, bool def)
    {
        var s = Str(e, key).ToLowerInvariant();
        return s switch { "true" or "1" or "on" => true, "false" or "0" or "off" => false, _ => def };
    }

    public static bool Has(JsonElement e, string key)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);

    public static IEnumerable<JsonElement> Arr(JsonElement e, string key)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
}
