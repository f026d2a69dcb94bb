/*
 * Manages issue libraries and draws batches of scripts into numbered rounds stored in
 * issue_batches. Extract builds stage quotas from a preset and loads candidates from the pool
 * category, filtered by product, plus stage-mapped categories. It avoids scripts from the
 * library's latest round where a stage has enough others, prefers scripts with audio, and saves
 * the picks as the next round. LibList and BatchList report rounds and the latest round's
 * contents. Most readers swallow database errors and return empty results.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data;

/// <summary>下发库：库管理 + 本地抽取 + 批次记忆去重。</summary>
public static class IssueService
{
    /// <summary>
    /// Looks up the category with the fixed pool name. Absence or any error returns 0, which
    /// LoadCandidates treats as having no pool.
    /// </summary>
    public static long PoolCategory()
    {
        try
        {
            using var db = AppDb.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id FROM categories WHERE name='讲解版本池' LIMIT 1";
            var v = cmd.ExecuteScalar();
            return v == null ? 0 : System.Convert.ToInt64(v);
        }
        catch { return 0; }
    }

    public static object LibList()
    {
        var arr = new List<object>();
        try
        {
            using var db = AppDb.Open();
            using var cmd = db.CreateCommand();
            // The subqueries give roundCount as the highest round_no (0 when there are no batches)
            // and currentCount as the number of rows in that round.
            cmd.CommandText = "SELECT l.id,l.name,l.device_id,l.product_tag,l.ratio_preset,(SELECT COALESCE(MAX(round_no),0) FROM issue_batches WHERE lib_id=l.id),(SELECT COUNT(*) FROM issue_batches WHERE lib_id=l.id AND round_no=(SELECT COALESCE(MAX(round_no),0) FROM issue_batches WHERE lib_id=l.id)) FROM issue_libs l ORDER BY l.id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                long devId = r.GetInt64(2); string devName = "";
                // Each row with a device opens its own connection through GetDeviceName. An
                // unknown device gives an empty name.
                if (devId > 0) { devName = GetDeviceName(devId); }
                arr.Add(new { id = r.GetInt64(0), name = r.GetString(1), deviceId = devId, deviceName = devName, productTag = r.IsDBNull(3) ? "" : r.GetString(3), ratioPreset = r.IsDBNull(4) ? "default" : r.GetString(4), roundCount = r.GetInt64(5), currentCount = r.GetInt64(6) });
            }
        }
        catch { }
        var result = (object)new { ok = true, libs = arr };
        return result;
    }

    public static object LibSave(JsonElement args)
    {
        var id = GetLong(args, "id", 0);
        var name = GetString(args, "name", "").Trim();
        var tag = GetString(args, "productTag", "").Trim();
        var ratio = GetString(args, "ratioPreset", "default");
        var deviceId = GetLong(args, "deviceId", 0);
        if (string.IsNullOrWhiteSpace(name)) { var result = (object)new { ok = false, error = "下发库名称不能为空" }; return result; }
        try
        {
            using var db = AppDb.Open();
            // A positive id updates that row, and an id that matches no row changes nothing
            // without any error. Otherwise a new library is inserted.
            if (id > 0)
            {
                using var cmd = db.CreateCommand();
                cmd.CommandText = "UPDATE issue_libs SET name=$n, product_tag=$p, ratio_preset=$r, device_id=$d WHERE id=$id";
                cmd.Parameters.AddWithValue("$n", name); cmd.Parameters.AddWithValue("$p", tag); cmd.Parameters.AddWithValue("$r", ratio); cmd.Parameters.AddWithValue("$d", deviceId); cmd.Parameters.AddWithValue("$id", id);
                cmd.ExecuteNonQuery();
            }
            else
            {
                using var cmd = db.CreateCommand();
                cmd.CommandText = "INSERT INTO issue_libs(name,device_id,product_tag,ratio_preset) VALUES($n,$d,$p,$r)";
                cmd.Parameters.AddWithValue("$n", name);
                cmd.Parameters.AddWithValue("$d", deviceId);
                cmd.Parameters.AddWithValue("$p", tag); cmd.Parameters.AddWithValue("$r", ratio); cmd.ExecuteNonQuery();
            }
        }
        catch (System.Exception ex) { var result = (object)new { ok = false, error = ex.Message }; return result; }
        // On success the caller receives the refreshed library list, not just a flag.
        return LibList();
    }

    public static object LibDelete(long id)
    {
        try
        {
            using var db = AppDb.Open();
            // The library's batches are deleted before the library itself. Any error is swallowed
            // and the list is returned regardless.
            using (var cmd = db.CreateCommand()) { cmd.CommandText = "DELETE FROM issue_batches WHERE lib_id=$id"; cmd.Parameters.AddWithValue("$id", id); cmd.ExecuteNonQuery(); }
            using (var cmd = db.CreateCommand()) { cmd.CommandText = "DELETE FROM issue_libs WHERE id=$id"; cmd.Parameters.AddWithValue("$id", id); cmd.ExecuteNonQuery(); }
        }
        catch { }
        return LibList();
    }

    private static string GetDeviceName(long id)
    {
        try
        {
            using var db = AppDb.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT name FROM devices WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            object v = cmd.ExecuteScalar();
            return v != null ? (System.Convert.ToString(v) ?? "") : "";
        }
        catch
        {
            return "";
        }
    }

    public static object Extract(JsonElement args)
    {
        var libId = GetLong(args, "libId", 0);
        var product = GetString(args, "product", "").Trim();
        // A count that is missing or not an integer defaults to 15. Values of zero or below become
        // 15, and values above 50 are capped at 50.
        var count = (int)GetLong(args, "count", 15);
        var ratio = GetString(args, "ratioPreset", "default");
        if (libId <= 0) { var result = (object)new { ok = false, error = "请先选择下发库" }; return result; }
        if (count <= 0) count = 15;
        if (count > 50) count = 50;

        var quotas = Ratios(ratio, count);
        var candidates = LoadCandidates(product);
        // 有音频的话术优先
        candidates.Sort((a, b) => (string.IsNullOrEmpty(a.audioPath) ? 1 : 0) - (string.IsNullOrEmpty(b.audioPath) ? 1 : 0));
        // Holds the script ids of the library's latest round, used to avoid immediate repeats.
        var prevIds = LastRoundIds(libId);
        var chosen = new List<(long id, string stage, string text, string audioPath)>();
        var rnd = new System.Random();
        foreach (var kv in quotas)
        {
            if (chosen.Count >= count) break;
            // Takes this stage's scripts that were not in the latest round, widening to the whole
            // stage when that is below the quota. Example: quota 3 with 5 stage scripts, 3 of them
            // used last round, leaves 2 fresh, so all 5 become eligible.
            var pool = candidates.FindAll(x => x.stage == kv.Key && !prevIds.Contains(x.id));
            if (pool.Count < kv.Value) pool = candidates.FindAll(x => x.stage == kv.Key);
            // Shuffling first randomizes the order, and the sort then moves scripts with audio to
            // the front.
            Shuffle(pool, rnd);
            pool.Sort((a, b) => (string.IsNullOrEmpty(a.audioPath) ? 1 : 0) - (string.IsNullOrEmpty(b.audioPath) ? 1 : 0));
            int taken = 0;
            foreach (var c in pool)
            {
                if (chosen.Count >= count) break;
                if (taken >= kv.Value) break;
                // The id check keeps any script from being chosen twice.
                if (!chosen.Exists(x => x.id == c.id)) { chosen.Add(c); taken++; }
            }
        }
        // When stages lack enough scripts, the shortfall is filled from all candidates in
        // audio-first order, ignoring stage and the previous round.
        if (chosen.Count < count)
        {
            foreach (var c in candidates)
            {
                if (chosen.Exists(x => x.id == c.id)) continue;
                if (chosen.Count >= count) break;
                chosen.Add(c);
            }
        }

        long roundNo;
        using (var db = AppDb.Open())
        {
            // The next round is the highest existing round_no plus 1, so a library's first round
            // is 1.
            using (var cmd = db.CreateCommand()) { cmd.CommandText = "SELECT COALESCE(MAX(round_no),0)+1 FROM issue_batches WHERE lib_id=$id"; cmd.Parameters.AddWithValue("$id", libId); roundNo = System.Convert.ToInt64(cmd.ExecuteScalar()); }
            for (int i = 0; i < chosen.Count; i++)
            {
                using var cmd = db.CreateCommand();
                cmd.CommandText = "INSERT INTO issue_batches(lib_id,round_no,seq,script_id,stage,text,audio_path) VALUES($l,$r,$s,$i,$g,$t,$a)";
                // seq is 1-based and records the selection order.
                cmd.Parameters.AddWithValue("$l", libId); cmd.Parameters.AddWithValue("$r", roundNo); cmd.Parameters.AddWithValue("$s", i + 1); cmd.Parameters.AddWithValue("$i", chosen[i].id); cmd.Parameters.AddWithValue("$g", chosen[i].stage); cmd.Parameters.AddWithValue("$t", chosen[i].text); cmd.Parameters.AddWithValue("$a", chosen[i].audioPath);
                cmd.ExecuteNonQuery();
            }
        }
        var list = new List<object>();
        for (int i = 0; i < chosen.Count; i++) list.Add(new { seq = i + 1, id = chosen[i].id, stage = chosen[i].stage, text = chosen[i].text, audioPath = chosen[i].audioPath });
        var out3 = (object)new { ok = true, roundNo, total = chosen.Count, items = list };
        return out3;
    }

    public static object BatchList(long libId)
    {
        var rounds = new List<object>();
        try
        {
            using var db = AppDb.Open();
            using var cmd = db.CreateCommand();
            // Returns the six newest rounds with their row counts. issuedAt is empty when null.
            cmd.CommandText = "SELECT round_no, COUNT(*), MAX(issued_at) FROM issue_batches WHERE lib_id=$id GROUP BY round_no ORDER BY round_no DESC LIMIT 6";
            cmd.Parameters.AddWithValue("$id", libId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) rounds.Add(new { roundNo = r.GetInt64(0), count = r.GetInt64(1), issuedAt = r.IsDBNull(2) ? "" : r.GetString(2) });
        }
        catch { }
        var current = new List<object>();
        try
        {
            using var db = AppDb.Open();
            using var cmd = db.CreateCommand();
            // Selects the latest round. With no batches the subquery yields 0, which matches no
            // row because rounds start at 1.
            cmd.CommandText = "SELECT seq,stage,text,audio_path FROM issue_batches WHERE lib_id=$id AND round_no=(SELECT COALESCE(MAX(round_no),0) FROM issue_batches WHERE lib_id=$id) ORDER BY seq";
            cmd.Parameters.AddWithValue("$id", libId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) current.Add(new { seq = r.GetInt64(0), stage = r.GetString(1), text = r.GetString(2), audioPath = r.IsDBNull(3) ? "" : r.GetString(3) });
        }
        catch { }
        var out4 = (object)new { ok = true, current, rounds };
        return out4;
    }

    private static List<long> LastRoundIds(long libId)
    {
        var ids = new List<long>();
        try
        {
            using var db = AppDb.Open();
            using var cmd = db.CreateCommand();
            // Uses the same latest-round rule as BatchList, so an empty library gives an empty
            // list.
            cmd.CommandText = "SELECT script_id FROM issue_batches WHERE lib_id=$id AND round_no=(SELECT COALESCE(MAX(round_no),0) FROM issue_batches WHERE lib_id=$id)";
            cmd.Parameters.AddWithValue("$id", libId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
        }
        catch { }
        return ids;
    }

    static List<(long id, string stage, string text, string audioPath)> LoadCandidates(string product)
    {
        var arr = new List<(long id, string stage, string text, string audioPath)>();
        try
        {
            long pool = PoolCategory();
            using var db = AppDb.Open();
            if (pool > 0)
            {
                var tag = SanitizeTag(product);
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = "SELECT id,text,audio_path,tags FROM scripts WHERE category_id=$c";
                    cmd.Parameters.AddWithValue("$c", pool);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        // An empty product applies no filter. Otherwise only pool scripts whose
                        // product= tag matches the product under ProductMatch.Same are kept.
                        if (tag.Length > 0)
                        {
                            var scriptProduct = ProductTagOf(r.IsDBNull(3) ? "" : r.GetString(3));
                            if (!ProductMatch.Same(scriptProduct, tag)) continue;
                        }
                        // Every pool script goes into the 讲解 stage. Audio paths are normalized
                        // through WorkspaceService.
                        arr.Add((r.GetInt64(0), "讲解", r.IsDBNull(1) ? "" : r.GetString(1), r.IsDBNull(2) ? "" : WorkspaceService.NormalizeAudioRel(r.GetString(2))));
                    }
                }
            }
            using (var cmd = db.CreateCommand())
            {
                // The inner join drops scripts with no matching category row. When pool is 0, the
                // <> filter excludes only category id 0.
                cmd.CommandText = "SELECT s.id,s.text,s.audio_path,c.name FROM scripts s JOIN categories c ON s.category_id=c.id WHERE s.category_id<>$pool ORDER BY s.id";
                cmd.Parameters.AddWithValue("$pool", pool);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // The stage is derived from the category name.
                    var stage = StageOf(r.IsDBNull(3) ? "" : r.GetString(3));
                    if (stage == "其他") continue;  // 非流程品类不进下发库
                    arr.Add((r.GetInt64(0), stage, r.IsDBNull(1) ? "" : r.GetString(1), r.IsDBNull(2) ? "" : WorkspaceService.NormalizeAudioRel(r.GetString(2))));
                }
            }
        }
        catch { }
        return arr;
    }

    // 竖线与换行会破坏标签串解析 → 替换为空格
    static string SanitizeTag(string s)
    {
        return (s ?? "").Replace("|", " ").Replace("\r", " ").Replace("\n", " ").Trim();
    }

    static string ProductTagOf(string tags)
    {
        if (string.IsNullOrEmpty(tags)) return "";
        // Captures the text after the first "product=" up to the next "|". For example,
        // "a|product= Tea |b" gives "Tea".
        var m = Regex.Match(tags, @"product=([^|]*)");
        if (!m.Success) return "";
        return m.Groups[1].Value.Trim();
    }

    internal static string StageOf(string catName)
    {
        // The first match wins, so a name containing both 讲解 and 逼单 maps to 讲解.
        if (catName.Contains("讲解") || catName.Contains("链接")) return "讲解";
        if (catName.Contains("逼单")) return "逼单";
        if (catName.Contains("售后")) return "售后";
        if (catName.Contains("欢迎") || catName.Contains("暖场") || catName.Contains("互动") || catName.Contains("催付") || catName.Contains("答疑")) return "互动";
        return "其他";
    }

    // 配额：讲解54 / 互动20 / 逼单13 / 售后13（"互动多"等预设可偏移）
    static List<KeyValuePair<string, int>> Ratios(string preset, int count)
    {
        // Example with the default preset and count 15: 8.1 rounds to 8, 3 stays 3, and 1.95
        // rounds to 2 twice, for a total of 15. With count 10 the rounded quotas are 5, 2, 1 and
        // 1, totalling 9.
        double kj, hd, zd, sh;
        switch (preset) { case "讲解多": kj = 0.66; hd = 0.13; zd = 0.13; sh = 0.08; break; case "互动多": kj = 0.40; hd = 0.34; zd = 0.13; sh = 0.13; break; case "逼单多": kj = 0.47; hd = 0.13; zd = 0.27; sh = 0.13; break; default: kj = 0.54; hd = 0.20; zd = 0.13; sh = 0.13; break; }
        var list = new List<KeyValuePair<string, int>>();
        int sum = 0;
        foreach (var it in new[] { ("讲解", kj), ("互动", hd), ("逼单", zd), ("售后", sh) })
        {
            int q = (int)System.Math.Round(count * it.Item2);
            // The running total never exceeds count; a later stage gets only what is left.
            if (sum + q > count) q = count - sum;
            list.Add(new KeyValuePair<string, int>(it.Item1, q)); sum += q;
        }
        int idx = 0;
        // Any shortfall is handed out one at a time from the first stage onward. Continuing the
        // count 10 example, the missing 1 goes to 讲解, which ends with 6.
        while (sum < count && list.Count > 0)
        {
            var stage = list[idx % list.Count].Key;
            for (int i = 0; i < list.Count; i++) if (list[i].Key == stage) { list[i] = new KeyValuePair<string, int>(stage, list[i].Value + 1); break; }
            sum++; idx++;
        }
        return list;
    }

    static void Shuffle<T>(List<T> list, System.Random rnd)
    {
        // In-place Fisher–Yates shuffle: each position is swapped with a random index at or below
        // it.
        for (int i = list.Count - 1; i > 0; i--) { int j = rnd.Next(i + 1); var t = list[i]; list[i] = list[j]; list[j] = t; }
    }

    /// <summary>
    /// A missing property, a non-string value or a null string all return the default.
    /// </summary>
    static string GetString(JsonElement e, string key, string def) { if (!e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String) return def; return v.GetString() ?? def; }
    /// <summary>
    /// A missing property, a non-number, or a number that does not fit a 64-bit integer (such as
    /// 1.5) all return the default.
    /// </summary>
    static long GetLong(JsonElement e, string key, long def) { if (!e.TryGetProperty(key, out var v)) return def; if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n; return def; }
}
