/*
 * Loads two optional JSON rule files once per process: taboo rules and scene packs, each with a
 * list of match keywords. Apply fills a card's blank taboo and empty scene list from the rule
 * whose keywords occur most often in the card's name, spec, selling points and taste. The config
 * directory comes from an environment variable, the base directory or one of its ancestors. A file
 * that is missing or fails to parse leaves its list empty, and Apply then does nothing for that
 * part.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace DallaTec.Data;

public static class ProductKnowledge
{
    /// <summary>
    /// The files are read on first use only. Edits to them after that are not seen until the
    /// process restarts.
    /// </summary>
    private static readonly Lazy<Book> Loaded = new(Load);

    private sealed class TabooRule
    {
        public string[] Match = Array.Empty<string>();
        public string Taboo = "";
        public string Say = "";
    }

    private sealed class ScenePack
    {
        public string[] Match = Array.Empty<string>();
        public string Name = "";
        public List<string> Scenes = new();
    }

    private sealed class Book
    {
        public List<TabooRule> Taboos = new();
        public List<ScenePack> Packs = new();
        public string Dir = "";
    }

    /// <summary>
    /// The environment variable wins only if it names an existing directory. Otherwise a "config"
    /// folder holding product_taboo.json is searched for.
    /// </summary>
    public static string ConfigDir()
    {
        string env = Environment.GetEnvironmentVariable("ZALMETIX_CONFIG_DIR") ?? "";
        if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env)) return env;
        string baseDir = AppContext.BaseDirectory;
        string near = Path.Combine(baseDir, "config");
        if (File.Exists(Path.Combine(near, "product_taboo.json"))) return near;
        var dir = new DirectoryInfo(baseDir);
        // Checks the base directory and up to five of its parents, stopping early at the root.
        for (int up = 0; up < 6 && dir != null; up++, dir = dir.Parent)
        {
            string cand = Path.Combine(dir.FullName, "config");
            if (File.Exists(Path.Combine(cand, "product_taboo.json"))) return cand;
        }
        // Falls back to the local config path even if it does not exist, and Load then finds no
        // files.
        return near;
    }

    private static Book Load()
    {
        var book = new Book { Dir = ConfigDir() };
        // Each file has its own try, so a bad taboo file does not block the scene packs. Rules
        // added before an exception are kept.
        try
        {
            string p = Path.Combine(book.Dir, "product_taboo.json");
            if (File.Exists(p))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(p, Encoding.UTF8));
                if (doc.RootElement.TryGetProperty("rules", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var e in arr.EnumerateArray())
                    {
                        var r = new TabooRule { Match = Strings(e, "match"), Taboo = Str(e, "taboo"), Say = Str(e, "say") };
                        // A rule is kept only if it has keywords and at least one of taboo or say
                        // text.
                        if (r.Match.Length > 0 && (r.Taboo.Length > 0 || r.Say.Length > 0)) book.Taboos.Add(r);
                    }
            }
        }
        catch { }
        try
        {
            string p = Path.Combine(book.Dir, "product_scenes.json");
            if (File.Exists(p))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(p, Encoding.UTF8));
                if (doc.RootElement.TryGetProperty("packs", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var e in arr.EnumerateArray())
                    {
                        var pack = new ScenePack { Match = Strings(e, "match"), Name = Str(e, "name") };
                        if (e.TryGetProperty("scenes", out var sc) && sc.ValueKind == JsonValueKind.Array)
                            foreach (var s in sc.EnumerateArray())
                            {
                                var sr = Str(s, "scene"); var ln = Str(s, "line");
                                // The optional line is appended to its scene as "scene -- line".
                                // Entries with no scene text are skipped.
                                if (sr.Length > 0) pack.Scenes.Add(ln.Length > 0 ? sr + " -- " + ln : sr);
                            }
                        // A pack is kept only if it has both keywords and at least one scene.
                        if (pack.Match.Length > 0 && pack.Scenes.Count > 0) book.Packs.Add(pack);
                    }
            }
        }
        catch { }
        return book;
    }

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";

    private static string[] Strings(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        // Non-string elements and blank strings are dropped.
        return v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => (x.GetString() ?? "").Trim()).Where(x => x.Length > 0).ToArray();
    }

    private static string KeyOf(ProductCardInfo card)
        => (card.Name + " " + card.Spec + " " + card.SellingPoints + " " + card.Taste).Trim();

    public static void Apply(ProductCardInfo? card)
    {
        if (card is null) return;
        var book = Loaded.Value;
        if (book.Taboos.Count == 0 && book.Packs.Count == 0) return;
        string key = KeyOf(card);
        if (key.Length == 0) return;

        // Runs only when both taboo fields are blank, so taboo data already on the card is never
        // overwritten.
        if (string.IsNullOrWhiteSpace(card.Taboo) && string.IsNullOrWhiteSpace(card.TabooSay))
        {
            // The score is the number of a rule's keywords found in the key by ordinal substring
            // match. The highest score wins, and ties go to the earlier rule in file order. For
            // the key "普洱茶 357g", a rule matching [茶, 普洱] scores 2 and beats one matching [茶] with
            // 1.
            var hit = book.Taboos
                .Select(r => new { r, n = r.Match.Count(k => key.Contains(k, StringComparison.Ordinal)) })
                .Where(x => x.n > 0).OrderByDescending(x => x.n).FirstOrDefault();
            if (hit is not null)
            {
                card.Taboo = hit.r.Taboo;
                card.TabooSay = hit.r.Say;
                card.TabooSource = "品类规则";
            }
        }

        if (card.Scenes is null || card.Scenes.Count == 0)
        {
            var hit = book.Packs
                .Select(p => new { p, n = p.Match.Count(k => key.Contains(k, StringComparison.Ordinal)) })
                .Where(x => x.n > 0).OrderByDescending(x => x.n).FirstOrDefault();
            if (hit is not null)
            {
                // Copies the scene list, so later edits to the card do not change the shared pack.
                card.Scenes = new List<string>(hit.p.Scenes);
                card.SceneSource = "品类规则（" + hit.p.Name + "）";
            }
        }
    }

    public static string Summary()
    {
        var b = Loaded.Value;
        // Reports the directory in use and the number of loaded rules of each kind, which is
        // useful for checking which config was picked up.
        return $"config={b.Dir}｜禁忌品类 {b.Taboos.Count} 条｜场景品类 {b.Packs.Count} 条";
    }
}
