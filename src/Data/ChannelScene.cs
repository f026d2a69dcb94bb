/*
 * Stores and resolves a scene category for each channel from two sources, phone and manual, kept
 * as JSON in workspace settings under hashed keys. Set writes or clears an entry and evicts the
 * cache. Load reads both entries into a Slot that is cached for five seconds. Resolve prefers a
 * phone entry no older than six hours, then a manual entry, and otherwise returns an empty result.
 * All reports the known channels plus any channel names recovered by scanning settings rows that
 * carry the key prefix.
 */
using System.Text.Json;
namespace DallaTec.Data;
public static class ChannelScene
{
    private const string KeyPrefix = "chanscene.";
    public static readonly string[] KnownChannels = { "C1", "C2", "C3", "C4", "default" };
    private static readonly TimeSpan PhoneTtl = TimeSpan.FromHours(6);
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(5);
    private static readonly object Locker = new();
    /// <summary>
    /// Holds one Slot per normalized channel, compared case-insensitively; it is only touched under
    /// Locker.
    /// </summary>
    private static readonly Dictionary<string, Slot> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Result of Resolve; HasValue is false and Scene is empty when neither source holds a usable
    /// entry.
    /// </summary>
    public sealed class Resolved
    {
        public string Channel { get; set; } = "";
        public string Scene { get; set; } = "";
        public string Source { get; set; } = "";
        public bool HasValue { get; set; }
        public bool IsPhoneFresh { get; set; }
    }
    private sealed class Entry
    {
        public string Scene { get; set; } = "";
        public string Source { get; set; } = "";
        public DateTime At { get; set; } = DateTime.UtcNow;
    }
    private sealed class Slot
    {
        public Entry? Phone;
        public Entry? Manual;
        public DateTime LoadedAt = DateTime.MinValue;
    }
    /// <summary>
    /// Null or blank gives "default". A "c" followed by up to two digits is upper-cased, e.g. "c2"
    /// becomes "C2". Everything else, including "c123", is returned trimmed but otherwise
    /// unchanged.
    /// </summary>
    public static string NormalizeChannel(string? channel)
    {
        var c = (channel ?? "").Trim();
        if (c.Length == 0) return "default";
        if (c.Length <= 3 && (c[0] == 'c' || c[0] == 'C') && c.Skip(1).All(char.IsDigit))
            return c.ToUpperInvariant();
        return c;
    }
    /// <summary>
    /// Lowercases the channel before hashing, so "C2" and "c2" share one key. The result is the
    /// prefix, the first 16 hex characters of the SHA-1 hash, a dot, and the source name.
    /// </summary>
    private static string KeyFor(string channel, string source)
    {
        var ch = NormalizeChannel(channel).ToLowerInvariant();
        using var sha = System.Security.Cryptography.SHA1.Create();
        var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(ch));
        var tag = string.Concat(hash.Select(b => b.ToString("x2"))).Substring(0, 16);
        return KeyPrefix + tag + "." + source;
    }
    /// <summary>
    /// Maps FactGuard's category to a stored scene id; any other category yields "", which callers
    /// treat as no scene.
    /// </summary>
    public static string CanonicalScene(string? sceneId)
        => FactGuard.CategoryOf(sceneId) switch
        {
            FactGuard.GuardCategory.Tuangou => "douyin",
            FactGuard.GuardCategory.Ecommerce => "ecommerce",
            FactGuard.GuardCategory.Entertainment => "entertainment",
            _ => "",
        };
    public static string SceneLabel(string? scene)
        => CanonicalScene(scene) switch
        {
            "douyin" => "团购",
            "ecommerce" => "电商",
            "entertainment" => "娱乐",
            _ => "默认",
        };
    public static string SourceLabel(string? source)
        => (source ?? "").Trim().ToLowerInvariant() switch
        {
            "phone" => "手机",
            "manual" => "手动",
            _ => "默认",
        };
    /// <summary>
    /// An unrecognized source is stored as manual. An empty canonical scene clears the key by
    /// writing "", which ReadOne later reads as no entry.
    /// </summary>
    public static object Set(string? channel, string? scene, string? source)
    {
        var ch = NormalizeChannel(channel);
        var src = (source ?? "").Trim().ToLowerInvariant();
        if (src != "phone" && src != "manual") src = "manual";
        var sceneId = CanonicalScene(scene);
        var key = KeyFor(ch, src);
        if (sceneId.Length == 0)
        {
            WorkspaceService.SetSetting(key, "");
        }
        else
        {
            var payload = new { ch, scene = sceneId, src, at = DateTime.UtcNow.ToString("o") };
            var json = JsonSerializer.Serialize(payload);
            WorkspaceService.SetSetting(key, json);
        }
        // The cache is evicted after the write, so the next Load rereads settings instead of
        // serving a stale Slot for up to five seconds.
        lock (Locker) Cache.Remove(ch);
        return new { ok = true, channel = ch, scene = sceneId, source = src, sceneLabel = SceneLabel(sceneId) };
    }
    /// <summary>
    /// The lock is released while settings are read, so concurrent callers may reload the same
    /// channel, and the last one to finish replaces the cached Slot.
    /// </summary>
    private static Slot Load(string? channel)
    {
        var ch = NormalizeChannel(channel);
        lock (Locker)
        {
            if (Cache.TryGetValue(ch, out var slot) && (DateTime.UtcNow - slot.LoadedAt) <= CacheTtl)
                return slot;
        }
        var fresh = new Slot { LoadedAt = DateTime.UtcNow };
        fresh.Phone = ReadOne(ch, "phone");
        fresh.Manual = ReadOne(ch, "manual");
        lock (Locker) Cache[ch] = fresh;
        return fresh;
    }
    private static Entry? ReadOne(string channel, string source)
    {
        try
        {
            var raw = WorkspaceService.GetSetting(KeyFor(channel, source), "");
            if (string.IsNullOrWhiteSpace(raw)) return null;
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var scene = root.TryGetProperty("scene", out var s) && s.ValueKind == JsonValueKind.String ? (s.GetString() ?? "") : "";
            var at = root.TryGetProperty("at", out var a) && a.ValueKind == JsonValueKind.String ? (a.GetString() ?? "") : "";
            // A missing or unparsable "at" becomes DateTime.MinValue, which Resolve treats as
            // never fresh for a phone entry.
            if (!DateTime.TryParse(at, null, System.Globalization.DateTimeStyles.RoundtripKind, out var when))
                when = DateTime.MinValue;
            if (when.Kind == DateTimeKind.Local) when = when.ToUniversalTime();
            return new Entry { Scene = CanonicalScene(scene), Source = source, At = when };
        }
        catch
        {
            return null;
        }
    }
    public static Resolved Resolve(string? channel)
    {
        var ch = NormalizeChannel(channel);
        var slot = Load(ch);
        var phone = slot.Phone;
        // A phone entry wins only if it has a scene, a valid time and an age of six hours or less;
        // e.g. a phone entry set seven hours ago falls through to the manual one.
        if (phone != null && phone.Scene.Length > 0 && phone.At != DateTime.MinValue && (DateTime.UtcNow - phone.At) <= PhoneTtl)
            return new Resolved { Channel = ch, Scene = phone.Scene, Source = "phone", HasValue = true, IsPhoneFresh = true };
        var manual = slot.Manual;
        if (manual != null && manual.Scene.Length > 0)
            return new Resolved { Channel = ch, Scene = manual.Scene, Source = "manual", HasValue = true, IsPhoneFresh = false };
        return new Resolved { Channel = ch, Scene = "", Source = "", HasValue = false, IsPhoneFresh = false };
    }
    public static FactGuard.GuardCategory CategoryFor(string? channel)
        => FactGuard.CategoryOf(Resolve(channel).Scene);
    public static object All()
    {
        var chs = new List<string>(KnownChannels);
        foreach (var k in ScanChannels())
        {
            if (!chs.Any(x => string.Equals(x, k, StringComparison.OrdinalIgnoreCase))) chs.Add(k);
        }
        var rows = chs.Select(ch =>
        {
            var r = Resolve(ch);
            // Load here normally returns the Slot that Resolve just cached, because the cache
            // lasts five seconds.
            var slot = Load(ch);
            return new
            {
                channel = r.Channel,
                scene = r.Scene,
                sceneLabel = SceneLabel(r.Scene),
                source = r.Source,
                sourceLabel = SourceLabel(r.Source),
                manualScene = slot.Manual?.Scene ?? "",
                manualSceneLabel = SceneLabel(slot.Manual?.Scene ?? ""),
                phoneScene = slot.Phone?.Scene ?? "",
                phoneSceneLabel = SceneLabel(slot.Phone?.Scene ?? ""),
                phoneFresh = r.IsPhoneFresh,
            };
        }).ToList();
        return new { ok = true, channels = rows };
    }
    /// <summary>
    /// Recovers channel names from the "ch" field of stored JSON; cleared keys, bad JSON and
    /// database errors are skipped silently, and names are de-duplicated case-insensitively.
    /// </summary>
    private static List<string> ScanChannels()
    {
        var outList = new List<string>();
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM settings WHERE key LIKE $p";
            cmd.Parameters.AddWithValue("$p", KeyPrefix + "%");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var raw = Convert.ToString(r.GetValue(0)) ?? "";
                if (raw.Length == 0) continue;
                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    if (doc.RootElement.TryGetProperty("ch", out var chEl) && chEl.ValueKind == JsonValueKind.String)
                    {
                        var ch = (chEl.GetString() ?? "").Trim();
                        if (ch.Length > 0 && !outList.Contains(ch, StringComparer.OrdinalIgnoreCase))
                            outList.Add(ch);
                    }
                }
                catch { }
            }
        }
        catch { }
        return outList;
    }
    /// <summary>
    /// Forces the next Load for every channel to reread settings.
    /// </summary>
    public static void ClearCache() { lock (Locker) Cache.Clear(); }
}
