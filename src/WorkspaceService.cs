/*
 * Backend operations for a desktop workbench, all working over one SQLite database reached through
 * AppDb.Open and over data folders under AppDb.DataDir. Each method opens and disposes its own
 * connection, and most return a plain object, usually an anonymous { ok, message } or a list, so
 * callers can serialize the result directly. JSON arguments are read leniently through Str, Lng
 * and Dbl, and adb work goes through FindAdb and Run. ExportBackup writes a zip layout that
 * ImportBackup reads back. ListAudioAssets hides any file whose path is stored in
 * scripts.audio_path, so ArchiveAudio and UnarchiveAudio control which clips it shows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data;

public static class WorkspaceService
{
    /// <summary>
    /// SeedVoiceDir uses this fixed absolute folder only when no seed_voice_dir setting is stored
    /// and the folder exists on this machine.
    /// </summary>
    public const string LegacySeedVoiceDir = @"F:\UserData\Desktop\直播AI工作台\voice_samples";

    public static string AudioDir => Path.Combine(AppDb.DataDir, "audio");
    /// <summary>
    /// Read from CloneService on every access, so the backup, listing and delete checks always use
    /// that service's current sample folder.
    /// </summary>
    public static string CloneDir =>  CloneService.SamplesDir;
    public static string BrowserDir => Path.Combine(AppDb.DataDir, "browser");
    /// <summary>
    /// Resolved on every read, in three steps: a non-blank stored seed_voice_dir setting, then the
    /// fixed folder if it exists, then DataDir\voice_samples.
    /// </summary>
    public static string SeedVoiceDir
    {
        get
        {
            // GetSetting already returns its default on failure; this guard also lets the property
            // still fall back if that call throws for any other reason.
            try
            {
                var v = GetSetting("seed_voice_dir", "").Trim();
                if (v.Length > 0) return v;
            }
            catch { }
            if (Directory.Exists(LegacySeedVoiceDir)) return LegacySeedVoiceDir; // 兼容旧版
            return Path.Combine(AppDb.DataDir, "voice_samples");
        }
    }

    // ---------- 通用 ----------
    public static string[] EnsureDirs()
    {
        // SeedVoiceDir and its clean subfolder are included, so this list also triggers the
        // settings lookup above, which opens the database.
        var list = new List<string> {
            AppDb.DataDir, AudioDir, Path.Combine(AudioDir,"edited"), Path.Combine(AudioDir,"from_phone"), Path.Combine(AudioDir,"rec"),
            CloneDir, BrowserDir, Path.Combine(AppDb.DataDir,"logs"), Path.Combine(AppDb.DataDir,"studio_pad"), Path.Combine(AppDb.DataDir,"studio_tmp_audio"), Path.Combine(AppDb.DataDir,"media"), SeedVoiceDir, Path.Combine(SeedVoiceDir,"clean"),
             };
        // Directories that already exist still count as made, because CreateDirectory does nothing
        // for them. Only paths whose creation threw are left out of the returned array.
        var made = new List<string>();
        foreach (var d in list) { try { Directory.CreateDirectory(d); made.Add(d); } catch { } }
        return made.ToArray();
    }

    /// <summary>
    /// Turns a stored audio path into the AudioDir-relative, forward-slash form kept in the
    /// database. For example, with AudioDir D:\data\audio, "D:/data/audio/rec/a.wav" becomes
    /// "rec/a.wav". A rooted path outside AudioDir, or a relative path, only has its backslashes
    /// switched to slashes. Null or blank input gives "".
    /// </summary>
    public static string NormalizeAudioRel(string? p)
    {
        if (string.IsNullOrWhiteSpace(p)) return "";
        var x = p.Replace('/', '\\');
        if (Path.IsPathRooted(x))
        {
            try
            {
                // The trailing separator makes the prefix test match whole folder names, so a
                // sibling such as D:\data\audio2 is not treated as inside AudioDir.
                var root = Path.GetFullPath(AudioDir).TrimEnd('\\') + "\\";
                var full = Path.GetFullPath(x);
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return full.Substring(root.Length).Replace('\\', '/');
            }
            catch { }
        }
        return x.Replace('\\', '/');
    }

    // ---------- 备份 ----------
    public static object GetDataInfo()
    {
        // Each size stays 0 when its file is missing or unreadable, because each read is wrapped
        // in its own try.
        long dbSize = 0, assetSize = 0, count = 0;
        try { dbSize = new FileInfo(AppDb.DbPath).Length; } catch { }
        // Only the audio and clone sample folders count toward assetSize and fileCount. Browser
        // profiles are reported by path only.
        foreach (var root in new[] { AudioDir, CloneDir })
        {
            if (!Directory.Exists(root)) continue;
            foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            { try { assetSize += new FileInfo(f).Length; count++; } catch { } }
        }
        return new
        {
            dataDir = AppDb.DataDir,
            dbPath = AppDb.DbPath,
            dbSize,
            assetSize,
            fileCount = count,
            browserProfilesDir = BrowserDir,
            platforms = (System.Collections.IEnumerable)ConsoleService.Platforms()
        };
    }

    // ---------- 外部打开 ----------
    public static string OpenFolder(string path)
    {
        // Returns a status string rather than throwing: "not-exists" for a blank or missing
        // folder, "ok" after launching Explorer, or "err:" plus the exception message.
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return "not-exists";
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            return "ok";
        }
        catch (Exception e) { return "err:" + e.Message; }
    }

    // ---------- 备份（ZIP）----------
    public static string ExportBackup(string destZip)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destZip) ?? AppDb.DataDir);
            // ZipArchiveMode.Create needs a fresh file, so any earlier archive at the same path is
            // removed first.
            if (File.Exists(destZip)) File.Delete(destZip);
            // Writes the archive layout that ImportBackup expects: the database and two JSON files
            // under data/, and the audio, clone and browser folders under audio/, clone_samples/
            // and browser/ with their subfolders kept.
            using (var zip = ZipFile.Open(destZip, ZipArchiveMode.Create))
            {
                // The database goes in once under data/. SafeFiles keeps any file with the same
                // name out of the folder entries below.
                AddToZip(zip, AppDb.DbPath, "data/zalmetix.db");
                // 保留子目录（audio/rec、audio/edited…），否则同名文件在包里重复、恢复后相对路径也对不上
                foreach (var f in SafeFiles(AudioDir)) AddToZip(zip, f, "audio/" + Path.GetRelativePath(AudioDir, f).Replace('\\', '/'));
                foreach (var f in SafeFiles(CloneDir)) AddToZip(zip, f, "clone_samples/" + Path.GetRelativePath(CloneDir, f).Replace('\\', '/'));
                foreach (var f in SafeFiles(BrowserDir)) AddToZip(zip, f, "browser/" + Path.GetRelativePath(BrowserDir, f).Replace('\\', '/'));
                foreach (var jf in new[] { "clone.json", "platforms.json" })
                {
                    var p = Path.Combine(AppDb.DataDir, jf);
                    if (File.Exists(p)) AddToZip(zip, p, "data/" + jf);
                }
                // Returning inside the using block disposes the archive first, which writes the
                // zip's central directory before the caller sees "ok:".
                return "ok:" + destZip;
            }
        }
        catch (Exception e) { return "err:" + e.Message; }
    }

    /// <summary>
    /// Restores an ExportBackup zip over the current data. Files present in the archive overwrite
    /// current ones, but current files missing from the archive are left in place.
    /// </summary>
    public static object ImportBackup(string zipPath)
    {
        try
        {
            if (!File.Exists(zipPath)) return new { ok = false, message = "备份文件不存在" };
            // A unique temp folder per call, so repeated or concurrent restores never extract over
            // each other.
            var tmp = Path.Combine(Path.GetTempPath(), "yt_restore_" + Guid.NewGuid().ToString("N"));
            ZipFile.ExtractToDirectory(zipPath, tmp);
            var dataDir = AppDb.DataDir;
            var dbBackup = Path.Combine(tmp, "data", "zalmetix.db");
            if (File.Exists(dbBackup))
            {
                // The current database is copied to a .pre_import file next to it before being
                // overwritten, so a restore can be undone by hand.
                var bak = AppDb.DbPath + ".pre_import";
                if (File.Exists(AppDb.DbPath)) File.Copy(AppDb.DbPath, bak, true);
                File.Copy(dbBackup, AppDb.DbPath, true);
            }
            foreach (var jf in new[] { "clone.json", "platforms.json" })
            {
                var src = Path.Combine(tmp, "data", jf);
                if (File.Exists(src)) File.Copy(src, Path.Combine(dataDir, jf), true);
            }
            // These folder names must match the entry prefixes ExportBackup writes. Each one is
            // merged into the same-named folder under DataDir, keeping its subfolders.
            foreach (var dir in new[] { "audio", "clone_samples", "browser" })
            {
                var src = Path.Combine(tmp, dir);
                if (!Directory.Exists(src)) continue;
                var dst = Path.Combine(dataDir, dir);
                Directory.CreateDirectory(dst);
                foreach (var f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(src, f);
                    var dest = Path.Combine(dst, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest) ?? dst);
                    File.Copy(f, dest, true);
                }
            }
            // Cleanup is best effort; a leftover temp folder does not turn a finished restore into
            // a failure.
            try { Directory.Delete(tmp, true); } catch { }
            return new { ok = true, backup = AppDb.DbPath + ".pre_import" };
        }
        catch (Exception e) { return new { ok = false, message = e.Message }; }
    }

    // ---------- 音频素材 ----------
    public static object ListAudioAssets()
    {
        // Holds every non-empty scripts.audio_path so that audio already registered as a script is
        // left out of the list. A database failure leaves the set empty, so every file is shown.
        var archived = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var con = AppDb.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT audio_path FROM scripts WHERE audio_path IS NOT NULL AND audio_path<>''";
            using var rr = cmd.ExecuteReader();
            while (rr.Read()) archived.Add(rr.GetString(0));
        }
        catch { }

        // Tuple fields are name, full path, path relative to the scanned root, group, size,
        // modified time and URL.
        var raw = new List<(string n, string p, string rp, string g, long sz, string t, string u)>();
        void Scan(string root, string group, string host)
        {
            if (!Directory.Exists(root)) return;
            foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext != ".mp3" && ext != ".wav" && ext != ".m4a" && ext != ".flac") continue;
                try
                {
                    // Matches both forms a script row may hold: the absolute path, or the
                    // AudioDir-relative forward-slash path that ArchiveAudio stores. A file per
                    // file failure is only skipped.
                    if (archived.Contains(f) || archived.Contains(Path.GetRelativePath(AudioDir, f).Replace('\\', '/'))) continue;
                    var fi = new FileInfo(f);
                    var rel = Path.GetRelativePath(root, f);
                    var url = host == "file" ? "file:///" + f.Replace('\\', '/') : $"https://{host}/" + rel.Replace('\\', '/');
                    raw.Add((Path.GetFileName(f), f, rel, group, fi.Length, fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"), url));
                }
                catch { }
            }
        }
        Scan(AudioDir, "话术音频", "appaudio");
        Scan(CloneDir, "克隆参考音", "appclone");
        var seed = SeedVoiceDir;
        if (Directory.Exists(seed)) Scan(seed, "真人素材包", "file");

        var list = new List<object>();
        foreach (var x in raw)
        {
            var realGroup = x.g;
            // Only files from AudioDir get a sub-group, taken from their first folder segment. For
            // example, "rec\a.wav" becomes 录制产出. Files at the AudioDir root and the other two
            // roots keep their scan group.
            if (x.g == "话术音频")
            {
                var head = x.rp.Split('\\', '/')[0];
                if (head == "edited") realGroup = "已剪辑";
                else if (head == "from_phone") realGroup = "手机拉取";
                else if (head == "rec") realGroup = "录制产出";
            }
            list.Add(new { name = x.n, path = x.p, rel = x.rp, group = x.g, realGroup, size = x.sz, time = x.t, url = x.u });
        }
        // Sorted by the scan group with ordinal comparison; realGroup plays no part in the order.
        list.Sort((a, b) => string.CompareOrdinal((string)((dynamic)a).group, (string)((dynamic)b).group));
        return list;
    }

    // ---------- 知识库 ----------
    public static object KnowledgeSearch(string? q, string? kind)
    {
        // Returns at most 200 rows, newest id first. A kind filter and a text filter can be
        // combined with AND, and each is applied only when non-blank.
        using var con = AppDb.Open();
        var arr = new List<object>();
        using (var cmd = con.CreateCommand())
        {
            string sql = "SELECT id, title, content, kind FROM knowledge";
            var where = new List<string>();
            if (!string.IsNullOrWhiteSpace(kind)) where.Add("kind=$k");
            if (!string.IsNullOrWhiteSpace(q)) where.Add("(title LIKE $q OR content LIKE $q)");
            if (where.Count > 0) sql += " WHERE " + string.Join(" AND ", where);
            sql += " ORDER BY id DESC LIMIT 200";
            cmd.CommandText = sql;
            if (!string.IsNullOrWhiteSpace(kind)) cmd.Parameters.AddWithValue("$k", kind);
            // The text filter is a substring match: q "tea" becomes the LIKE pattern "%tea%" and
            // is tested against both title and content.
            if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("$q", "%" + q + "%");
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                arr.Add(new
                {
                    id = rd.GetInt64(0),
                    title = rd.GetString(1),
                    content = rd.IsDBNull(2) ? "" : rd.GetString(2),
                    kind = rd.IsDBNull(3) ? "product" : rd.GetString(3)
                });
            return arr;
        }
    }

    /// <summary>
    /// title, content and kind are always overwritten, falling back to "", "" and "product" when
    /// they are absent or not strings. product, scope and aliases change only when sent as strings,
    /// and enabled only when sent as a number. Otherwise the DBNull makes COALESCE keep the stored
    /// value. For example, {id:5,title:"A"} clears content, sets kind to product and keeps the
    /// rest.
    /// </summary>
    public static object UpdateKnowledge(JsonElement args)
    {
        object Opt(string k) { if (!args.TryGetProperty(k, out var j) || j.ValueKind != JsonValueKind.String) return DBNull.Value; return j.GetString() ?? ""; }
        object OptNum(string k) { if (!args.TryGetProperty(k, out var j) || j.ValueKind != JsonValueKind.Number) return DBNull.Value; return j.GetInt64(); }
        using var con = AppDb.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE knowledge SET title=$t, content=$c, kind=$k, product=COALESCE($p,product), scope=COALESCE($s,scope), aliases=COALESCE($al,aliases), enabled=COALESCE($e,enabled) WHERE id=$id";
        cmd.Parameters.AddWithValue("$t", Str(args, "title", ""));
        cmd.Parameters.AddWithValue("$c", Str(args, "content", ""));
        cmd.Parameters.AddWithValue("$k", Str(args, "kind", "product"));
        cmd.Parameters.AddWithValue("$p", Opt("product"));
        cmd.Parameters.AddWithValue("$s", Opt("scope"));
        cmd.Parameters.AddWithValue("$al", Opt("aliases"));
        cmd.Parameters.AddWithValue("$e", OptNum("enabled"));
        // A missing or non-numeric id becomes 0, so the UPDATE then only touches a row whose id is
        // 0.
        cmd.Parameters.AddWithValue("$id", Lng(args, "id", 0));
        cmd.ExecuteNonQuery();
        return new { ok = true };
    }

    public static object DeleteKnowledge(long id)
    {
        using var con = AppDb.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM knowledge WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        return new { ok = true };
    }

    // ---------- 本场复盘 ----------
    public static object GenerateReport()
    {
        // Builds a text summary from four table counts, saves it as a report, and also copies it
        // into the knowledge base as a doc entry.
        using var con = AppDb.Open();
        long scripts = 0, cats = 0, dev = 0, audioCnt = 0;
        using (var cmd = con.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM scripts"; scripts = Convert.ToInt64(cmd.ExecuteScalar()); }
        using (var cmd = con.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM categories"; cats = Convert.ToInt64(cmd.ExecuteScalar()); }
        using (var cmd = con.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM devices"; dev = Convert.ToInt64(cmd.ExecuteScalar()); }
        // Rows whose audio_path is NULL are not counted either, because NULL<>'' is not true in
        // SQL.
        using (var cmd = con.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM scripts WHERE audio_path<>''"; audioCnt = Convert.ToInt64(cmd.ExecuteScalar()); }

        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        var title = "本场复盘 " + stamp;
        var body = new StringBuilder();
        body.AppendLine($"【本场复盘 · {stamp}】");
        body.AppendLine();
        body.AppendLine($"一、话术资产：共 {scripts} 条话术 / {cats} 个分类，已配音频 {audioCnt} 条。");
        body.AppendLine($"二、设备矩阵：已登记 {dev} 台设备（手机/工作台）。");
        body.AppendLine("三、平台中控：登录与接管状态见中控台平台看板，本报告基于本地数据自动生成。");
        // The threshold of 15 in this advice matches the weak-category count that OverviewStats
        // computes.
        body.AppendLine("四、建议：话术不足 15 条的分类优先补满；未配音频的优先 TTS 批量生成；多平台同一画面源横向矩阵推流。");

        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO reports(title, content) VALUES($t,$c); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$t", title);
            cmd.Parameters.AddWithValue("$c", body.ToString());
            // last_insert_rowid here is the new reports row, because the knowledge insert runs
            // only afterwards.
            var id = Convert.ToInt64(cmd.ExecuteScalar());
            try
            {
                using var kc = con.CreateCommand();
                kc.CommandText = "INSERT INTO knowledge(title, content, kind) VALUES($t,$c,'doc')";
                kc.Parameters.AddWithValue("$t", "复盘 " + stamp);
                kc.Parameters.AddWithValue("$c", body.ToString());
                kc.ExecuteNonQuery();
            }
            catch { /* 写入知识库失败不阻断 */ }
            // A failing report insert still throws to the caller; only the knowledge copy is
            // allowed to fail quietly.
            return new { ok = true, id, title, content = body.ToString() };
        }
    }

    public static object DeleteReport(long id)
    {
        using var con = AppDb.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM reports WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        return new { ok = true };
    }

    // ---------- 平台中控（轻量）----------
    public static object PlatformAuth() => ConsoleService.Platforms();

    /// <summary>
    /// Copies one file into a new zip entry, using the fastest compression and keeping the file's
    /// modified time.
    /// </summary>
    private static void AddToZip(ZipArchive zip, string file, string entry)
    {
        if (!File.Exists(file)) return;   // 列出后又被删掉的临时文件（浏览器缓存等）
        // ReadWrite and Delete sharing let the file be read while another process still has it
        // open for writing or deletion, as browser profile files can be.
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var ze = zip.CreateEntry(entry, CompressionLevel.Fastest);
        ze.LastWriteTime = File.GetLastWriteTime(file);
        using var es = ze.Open();
        fs.CopyTo(es);
    }

    /// <summary>
    /// Lists every file under dir, at any depth, except files carrying the database's file name.
    /// The result is made into an array inside the try, so an enumeration error becomes an empty
    /// list here instead of an exception in the middle of writing the zip.
    /// </summary>
    private static IEnumerable<string> SafeFiles(string dir)
    {
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        try
        {
            return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(f) != "zalmetix.db").ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Only a JSON string counts. A number, bool or null under the key gives the default, and so
    /// does a missing key.
    /// </summary>
    private static string Str(JsonElement e, string k, string d)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : d;
    /// <summary>
    /// Accepts a JSON number or a numeric string: 12 and "12" both give 12, while "x" gives the
    /// default. GetInt64 throws for a number with a fraction such as 12.5.
    /// </summary>
    private static long Lng(JsonElement e, string k, long d)
    {
        if (!e.TryGetProperty(k, out var v)) return d;
        if (v.ValueKind == JsonValueKind.Number) return v.GetInt64();
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var x)) return x;
        return d;
    }
    /// <summary>
    /// Same rules as Lng but for doubles, so both 2.5 and "2.5" are accepted.
    /// </summary>
    private static double Dbl(JsonElement e, string k, double d)
    {
        if (!e.TryGetProperty(k, out var v)) return d;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), out var x)) return x;
        return d;
    }

    // ==================== 设置（保存应用/音频/推流配置）====================
    public static object SettingsGet()
    {
        // Returns every stored setting as a key-to-string map. Values whose key
        // CryptoService.IsSecretKey flags pass through CryptoService.Unprotect, the reverse of the
        // Protect step in SettingsSet.
        using var con = AppDb.Open();
        var dict = new Dictionary<string, string>();
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = "SELECT key,value FROM settings";
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) {
                var k = rd.GetString(0);
                dict[k] = CryptoService.IsSecretKey(k) ? CryptoService.Unprotect(rd.GetString(1)) : rd.GetString(1);
            }
            return dict;
        }
    }

    /// <summary>
    /// Upserts each top-level property of args as a setting. Listed keys are written in the first
    /// loop and every other property in the second, so together every property is stored once.
    /// Non-string JSON is stored as its raw text, so true becomes "true" and 1 becomes "1".
    /// </summary>
    public static object SettingsSet(JsonElement args)
    {
        // 白名单
        string[] valid = { "output_device", "hw_accel", "auto_start",
            "auto_cloud_backup", "sync_bidirect", "cloud_trash", "conflict_phone_wins" };
        using var con = AppDb.Open();
        foreach (var k in valid)
        {
            if (!args.TryGetProperty(k, out var v)) continue;
            using var cmd = con.CreateCommand();
            cmd.CommandText = "INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v";
            cmd.Parameters.AddWithValue("$k", k);
            var val = v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
            // Keys flagged by CryptoService.IsSecretKey are stored through CryptoService.Protect;
            // null becomes "" before protecting.
            cmd.Parameters.AddWithValue("$v", CryptoService.IsSecretKey(k) ? CryptoService.Protect(val ?? "") : val);
            cmd.ExecuteNonQuery();
        }
        // infer* / 自定义键
        foreach (var p in args.EnumerateObject())
        {
            // Skips listed keys already written by the first loop, so no key is upserted twice.
            if (Array.IndexOf(valid, p.Name) >= 0) continue;
            using var cmd = con.CreateCommand();
            cmd.CommandText = "INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v";
            cmd.Parameters.AddWithValue("$k", p.Name);
            var val = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString();
            cmd.Parameters.AddWithValue("$v", CryptoService.IsSecretKey(p.Name) ? CryptoService.Protect(val ?? "") : val);
            cmd.ExecuteNonQuery();
        }
        // 开机自启：随保存立即生效
        if (args.TryGetProperty("auto_start", out var autoStart))
        {
            // Only the trimmed value "0" turns auto start off; any other value, such as "1" or
            // true, turns it on.
            var asv = autoStart.ValueKind == JsonValueKind.String ? (autoStart.GetString() ?? "") : autoStart.ToString();
            AutoStart.Apply(asv.Trim() != "0");
        }
        // The log line lists at most the first eight property names.
        LogService.Info("设置已保存：" + string.Join(", ", args.EnumerateObject().Select(x => x.Name).Take(8)));
        return new { ok = true };
    }

    /// <summary>读单个设置值。</summary>
    public static string GetSetting(string key, string def = "")
    {
        // A missing row gives def. For a secret key, def is also passed through
        // CryptoService.Unprotect. Any exception, including a failed open, returns def unchanged.
        try
        {
            using var con = AppDb.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT value FROM settings WHERE key=$k";
            cmd.Parameters.AddWithValue("$k", key);
            var val = cmd.ExecuteScalar()?.ToString() ?? def;
            return CryptoService.IsSecretKey(key) ? CryptoService.Unprotect(val) : val;
        }
        catch { return def; }
    }

    /// <summary>
    /// Writes value as given: unlike SettingsSet it does not call CryptoService.Protect for secret
    /// keys, and every error is swallowed.
    /// </summary>
    public static void SetSetting(string key, string value)
    {
        try
        {
            using var con = AppDb.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", value);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    // ==================== 音频素材：推送到手机 ====================
    public static object AudioPush(JsonElement args)
    {
        // Pushes one local audio file into the same Download folder on every phone that adb
        // reports as ready.
        var path = Str(args, "path", "");
        if (path.Length == 0) return new { ok = false, message = "音频文件不存在" };

        // 兼容：前端列表里的 path 可能是「相对 AudioDir 的相对路径」或旧版「完整绝对路径」
        if (!Path.IsPathRooted(path) && !File.Exists(path))
        {
            // Tried only when path is relative and not found from the working directory. The path
            // is then resolved against AudioDir, so "rec/a.wav" becomes AudioDir\rec\a.wav.
            var joined = Path.Combine(AudioDir, path);
            if (File.Exists(joined)) path = joined; // 相对路径 → 绝对路径
        }
        if (!File.Exists(path)) return new { ok = false, message = "音频文件不存在（" + path + "）" };
        var fileName = Path.GetFileName(path);

        var adb = FindAdb();
        if (adb == null) return new { ok = false, message = "未找到 adb（platform-tools）" };
        // adb prints a "List of devices attached" header and then one "serial<TAB>state" line per
        // device.
        var devOut = Run(adb, "devices");
        var serials = new List<string>();
        foreach (var ln in devOut.Split('\n'))
        {
            var t = ln.Trim();
            if (t.Length == 0 || t.StartsWith("List of")) continue;
            var p = t.Split('\t', StringSplitOptions.RemoveEmptyEntries);
            // A first field of three characters or fewer is not taken as a serial.
            if (p.Length < 1 || p[0].Length <= 3) continue; // 跳过错误文本误拼的「设备名」（如单词粘连）
            if (p.Length >= 2 && p[1] != "device") continue;   // 有第 2 列且非 device 态则跳过（offline/unauthorized）
            serials.Add(p[0]);
        }
        if (serials.Count == 0) return new { ok = false, message = "未检测到已连接的手机（请开启 USB 调试）" };

        var results = new List<string>();
        foreach (var s in serials)
        {
            // mkdir -p creates the target folder when needed and does nothing if it already
            // exists, so it can run before every push.
            Run(adb, $"-s {s} shell mkdir -p /sdcard/Download/ZalmetixAudio");
            var push = Run(adb, $"-s {s} push \"{path}\" /sdcard/Download/ZalmetixAudio");
            // A phone counts as failed only if the combined output contains "error" or "failed".
            // The method still returns ok:true; the per-phone results carry the outcome.
            results.Add(s + (push.Contains("error") || push.Contains("failed") ? "（失败）" : " ✓"));
        }
        return new { ok = true, results };
    }

    // ==================== 中控台：用户 / 卡密 ====================
    public static object UsersList()
    {
        // Lists all users by id. NULL expire and last_heartbeat become "", and a NULL status
        // becomes "normal".
        using var con = AppDb.Open();
        var list = new List<object>();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT id,name,plan,expire,status,device_count,last_heartbeat FROM users ORDER BY id";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            list.Add(new
            {
                id = rd.GetInt64(0),
                name = rd.GetString(1),
                plan = rd.GetString(2),
                expire = rd.IsDBNull(3) ? "" : rd.GetString(3),
                status = rd.IsDBNull(4) ? "normal" : rd.GetString(4),
                deviceCount = rd.GetInt64(5),
                lastHeartbeat = rd.IsDBNull(6) ? "" : rd.GetString(6)
            });
        return list;
    }

    public static object CardsList()
    {
        using var con = AppDb.Open();
        var list = new List<object>();
        using var cmd = con.CreateCommand();
        // The LEFT JOIN keeps cards with no matching user; their userName comes back as "". Only
        // the 200 newest cards by id are listed.
        cmd.CommandText = "SELECT c.id,c.code,c.plan,c.user_id,c.activated_at,c.expire,c.status,c.remark,u.name FROM cards c LEFT JOIN users u ON u.id=c.user_id ORDER BY c.id DESC LIMIT 200";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            list.Add(new
            {
                id = rd.GetInt64(0),
                code = rd.GetString(1),
                plan = rd.GetString(2),
                userId = rd.GetInt64(3),
                activatedAt = rd.IsDBNull(4) ? "" : rd.GetString(4),
                expire = rd.IsDBNull(5) ? "" : rd.GetString(5),
                status = rd.IsDBNull(6) ? "pending" : rd.GetString(6),
                remark = rd.IsDBNull(7) ? "" : rd.GetString(7),
                userName = rd.IsDBNull(8) ? "" : rd.GetString(8)
            });
        return list;
    }

    /// <summary>
    /// Creates count pending cards on one plan with one remark and returns their codes. Each card
    /// is its own INSERT, so an error part way leaves the cards already inserted.
    /// </summary>
    public static object CardsCreate(JsonElement args)
    {
        var plan = Str(args, "plan", "Pro 年卡");
        // Clamped to 1 through 100: 0 gives 1, 500 gives 100, and a missing count gives 10.
        var count = Math.Clamp(Lng(args, "count", 10), 1, 100);
        var remark = Str(args, "remark", "");
        var codes = new List<string>();
        using var con = AppDb.Open();
        for (var i = 0; i < count; i++)
        {
            var code = GenCardCode();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "INSERT INTO cards(code,plan,status,remark) VALUES($c,$p,'pending',$r)";
            cmd.Parameters.AddWithValue("$c", code);
            cmd.Parameters.AddWithValue("$p", plan);
            cmd.Parameters.AddWithValue("$r", remark);
            cmd.ExecuteNonQuery();
            codes.Add(code);
        }
        return new { ok = true, codes };
    }

    /// <summary>
    /// Builds the prefix followed by 20 random characters in five groups of four joined by dashes,
    /// 29 characters in all. The characters come from RandomNumberGenerator, which draws
    /// cryptographically strong values.
    /// </summary>
    private static string GenCardCode()
    {
        // The alphabet leaves out I, O, 0 and 1, which gives 32 symbols.
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var sb = new StringBuilder("YU1A-");
        for (var i = 0; i < 20; i++)
        {
            sb.Append(chars[RandomNumberGenerator.GetInt32(chars.Length)]);
            // A dash follows the 4th, 8th, 12th and 16th character but not the 20th, so the code
            // does not end with a dash.
            if ((i % 4) == 3 && i != 19) sb.Append('-');
        }
        return sb.ToString();
    }

    // ==================== 内容中台：分类重命名 / 节奏 ====================
    public static object CategoryAdd(JsonElement args)
    {
        // The default name is used only when the key is absent. A name that is blank after
        // trimming is rejected below.
        var name = Str(args, "name", "新分类").Trim();
        var grp = Str(args, "grp", "主播话术");
        var rhythm = Str(args, "rhythm", "");
        if (name.Length == 0) return new { ok = false, message = "分类名不能为空" };
        using var con = AppDb.Open();
        using var cmd = con.CreateCommand();
        // The new category is put last in its group: sort becomes the group's highest sort plus 1.
        // With sorts 1, 2 and 5 in the group it gets 6, and in an empty group it gets 1. The
        // statement also returns the new id.
        cmd.CommandText = "INSERT INTO categories(name,grp,sort,rhythm) VALUES($n,$g,(SELECT COALESCE(MAX(sort),0)+1 FROM categories WHERE grp=$g),$r); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$g", grp);
        cmd.Parameters.AddWithValue("$r", rhythm);
        var id = Convert.ToInt64(cmd.ExecuteScalar());
        return new { ok = true, id };
    }

    public static object CategoryRename(JsonElement args)
    {
        var id = Lng(args, "id", 0);
        var name = Str(args, "name", "").Trim();
        // rhythm is always written, so leaving it out of args clears it to "".
        var rhythm = Str(args, "rhythm", "");
        if (id <= 0) return new { ok = false, message = "分类不存在" };
        if (name.Length == 0) return new { ok = false, message = "分类名不能为空" };
        using var con = AppDb.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE categories SET name=$n, rhythm=$r WHERE id=$id";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$r", rhythm);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        return new { ok = true };
    }

    // 删除分类：将该分类下话术转为未归类（category_id=0），而非删除话术，防止数据意外丢失
    public static object CategoryDelete(JsonElement args)
    {
        var id = Lng(args, "id", 0);
        if (id <= 0) return new { ok = false, message = "分类不存在" };
        using var con = AppDb.Open();
        // The scripts are moved out first, so no script is left pointing at the deleted category
        // id.
        using (var cmd = con.CreateCommand()) { cmd.CommandText = "UPDATE scripts SET category_id=0 WHERE category_id=$id"; cmd.Parameters.AddWithValue("$id", id); cmd.ExecuteNonQuery(); }
        using (var cmd = con.CreateCommand()) { cmd.CommandText = "DELETE FROM categories WHERE id=$id"; cmd.Parameters.AddWithValue("$id", id); cmd.ExecuteNonQuery(); }
        return new { ok = true };
    }

    // ==================== 设备与同步：增删改与日志 ====================
    public static object DeviceAdd(JsonElement args)
    {
        // New devices start offline with a placeholder last-sync text, until DeviceSync updates
        // them.
        var name = Str(args, "name", "新设备");
        var plat = Str(args, "platform", "抖音");
        using var con = AppDb.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "INSERT INTO devices(name,platform,status,last_sync) VALUES($n,$p,'offline','未同步'); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$p", plat);
        var id = Convert.ToInt64(cmd.ExecuteScalar());
        return new { ok = true, id };
    }

    public static object DeviceSync(JsonElement args)
    {
        var id = Lng(args, "id", 0);
        // Only the time of day is stored, so last_sync does not record which day the sync
        // happened.
        var now = DateTime.Now.ToString("HH:mm:ss");
        using var con = AppDb.Open();
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = "UPDATE devices SET status='online', last_sync=$n WHERE id=$id";
            cmd.Parameters.AddWithValue("$n", now);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        // The log row is written even when no device has this id, and SyncLogs then shows it under
        // its fallback device name.
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO sync_logs(device_id,action,detail) VALUES($id,'sync','手动触发同步')";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        return new { ok = true, time = now };
    }

    // 重命名设备
    public static object DeviceRename(JsonElement args)
    {
        var id = Lng(args, "id", 0);
        var name = Str(args, "name", "").Trim();
        if (id <= 0) return new { ok = false, message = "设备不存在" };
        if (name.Length == 0) return new { ok = false, message = "设备名不能为空" };
        using var con = AppDb.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE devices SET name=$n WHERE id=$id";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        return new { ok = true };
    }

    // 删除设备（连带清理同步日志，防止数据残留）
    public static object DeviceDelete(JsonElement args)
    {
        var id = Lng(args, "id", 0);
        if (id <= 0) return new { ok = false, message = "设备不存在" };
        using var con = AppDb.Open();
        // The logs are removed before the device, matching the order used in CategoryDelete.
        using (var cmd = con.CreateCommand()) { cmd.CommandText = "DELETE FROM sync_logs WHERE device_id=$id"; cmd.Parameters.AddWithValue("$id", id); cmd.ExecuteNonQuery(); }
        using (var cmd = con.CreateCommand()) { cmd.CommandText = "DELETE FROM devices WHERE id=$id"; cmd.Parameters.AddWithValue("$id", id); cmd.ExecuteNonQuery(); }
        return new { ok = true };
    }

    public static object SyncLogs()
    {
        using var con = AppDb.Open();
        var list = new List<object>();
        using var cmd = con.CreateCommand();
        // Logs whose device row is missing, such as those written for id 0, show the fixed
        // fallback name through COALESCE. Only the 50 newest entries are returned.
        cmd.CommandText = "SELECT l.id,COALESCE(d.name,'工作台'),l.action,l.detail,l.created_at FROM sync_logs l LEFT JOIN devices d ON d.id=l.device_id ORDER BY l.id DESC LIMIT 50";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            list.Add(new { id = rd.GetInt64(0), device = rd.GetString(1), action = rd.GetString(2), detail = rd.GetString(3), time = rd.IsDBNull(4) ? "" : rd.GetString(4) });
        return list;
    }

    // ==================== 音频素材入库 ====================
    public static object SaveAudioFile(JsonElement args)
    {
        // Decodes base64 audio into AudioDir\edited and returns the absolute path. The file is not
        // registered as a script, so it stays visible in ListAudioAssets.
        var name = Str(args, "name", "clip.wav");
        var b64 = Str(args, "data", "");
        // Fewer than 100 base64 characters is treated as no audio.
        if (b64.Length < 100) return new { ok = false, message = "音频数据为空" };
        try
        {
            var bytes = Convert.FromBase64String(b64);
            var dir = Path.Combine(AudioDir, "edited");
            Directory.CreateDirectory(dir);
            // Backslash, slash and colon become "_", which keeps the name a single file in the
            // edited folder; a file with the same name there is overwritten.
            var safe = name.Replace("\\", "_").Replace("/", "_").Replace(":", "_");
            var path = Path.Combine(dir, safe);
            File.WriteAllBytes(path, bytes);
            return new { ok = true, path };
        }
        catch (Exception e) { return new { ok = false, message = e.Message }; }
    }

    /// <summary>将剪辑结果保存并登记为一条话术资产（可选择所属分类）。</summary>
    public static object ArchiveAudio(JsonElement args)
    {
        // Saves the clip like SaveAudioFile and also inserts a script row for it. The row's
        // audio_path is the AudioDir-relative forward-slash path, the form ListAudioAssets checks,
        // so the clip then drops out of that list.
        var name = Str(args, "name", "clip.wav");
        var b64 = Str(args, "data", "");
        var scriptName = Str(args, "scriptName", "");
        var categoryId = Lng(args, "categoryId", 0);
        var dur = Dbl(args, "duration", 0);
        if (b64.Length < 100) return new { ok = false, message = "音频数据为空" };
        try
        {
            var bytes = Convert.FromBase64String(b64);
            var dir = Path.Combine(AudioDir, "edited");
            Directory.CreateDirectory(dir);
            var safe = name.Replace("\\", "_").Replace("/", "_").Replace(":", "_");
            var path = Path.Combine(dir, safe);
            File.WriteAllBytes(path, bytes);
            // With no scriptName, the file name without extension becomes both the script name and
            // its text; for example "take1.wav" gives "take1".
            var nm = string.IsNullOrWhiteSpace(scriptName) ? Path.GetFileNameWithoutExtension(safe) : scriptName.Trim();
            using var con = AppDb.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "INSERT INTO scripts(category_id,name,text,tags,duration,source,audio_path) VALUES($c,$n,$t,'edited',$d,'edited',$a); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$c", categoryId);
            cmd.Parameters.AddWithValue("$n", nm);
            cmd.Parameters.AddWithValue("$t", nm);
            cmd.Parameters.AddWithValue("$d", dur);
            cmd.Parameters.AddWithValue("$a", Path.GetRelativePath(AudioDir, path).Replace('\\', '/'));
            var id = Convert.ToInt64(cmd.ExecuteScalar());
            return new { ok = true, path = Path.GetRelativePath(AudioDir, path).Replace('\\', '/'), id };
        }
        catch (Exception e) { return new { ok = false, message = e.Message }; }
    }

    // 将已归档音频从话术资产退回为未保存（解除本库绑定，不影响磁盘文件）
    public static object UnarchiveAudio(JsonElement args)
    {
        // Deletes script rows that point at this audio, matching either the relative path as given
        // or its absolute form under AudioDir. The file stays on disk and shows up again in
        // ListAudioAssets.
        var apath = Str(args, "path", "");
        if (apath.Length == 0) return new { ok = false, message = "路径为空" };
        try
        {
            using var con = AppDb.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM scripts WHERE audio_path=$p OR audio_path=$p2";
            cmd.Parameters.AddWithValue("$p", apath);
            cmd.Parameters.AddWithValue("$p2", Path.Combine(AudioDir, apath.Replace('/', '\\')));
            cmd.ExecuteNonQuery();
            return new { ok = true };
        }
        catch (Exception e) { return new { ok = false, message = e.Message }; }
    }

    public static object DeleteAudio(JsonElement args)
    {
        var path = Str(args, "path", "");
        if (path.Length == 0) return new { ok = false, message = "路径为空" };
        try
        {
            // GetFullPath resolves any ".." segments before the prefix check, so the check runs on
            // the final location.
            var full = Path.GetFullPath(path);
            // 只允许删除音频素材/克隆样本/种子音库内的文件
            var allowed = new[] { Path.GetFullPath(AudioDir), Path.GetFullPath(CloneDir), Path.GetFullPath(SeedVoiceDir) };
            // The appended separator means only files strictly inside one of the three roots pass;
            // the root folder itself and sibling folders with a longer name do not.
            if (!allowed.Any(a => full.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                return new { ok = false, message = "仅允许删除素材库内文件" };
            // A file that is already gone counts as success, with already:true.
            if (!File.Exists(full)) return new { ok = true, already = true };
            File.Delete(full);
            return new { ok = true };
        }
        catch (Exception e) { return new { ok = false, message = e.Message }; }
    }

    // ==================== 知识库导入（CSV/XLSX）====================
    public static object KnowledgeImport(string path)
    {
        // The extension picks the parser, and .txt files are read as CSV. Every parsed row is
        // inserted as a new knowledge entry, with no check for duplicates.
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            var rows = new List<(string title, string content, string kind)>();
            if (ext == ".csv" || ext == ".txt")
            {
                rows = ParseCsv(path);
            }
            else if (ext == ".xlsx")
            {
                rows = ParseXlsx(path);
            }
            else return new { ok = false, message = "仅支持 .csv / .xlsx" };

            if (rows.Count == 0) return new { ok = false, message = "未解析到有效行" };
            using var con = AppDb.Open();
            foreach (var (title, content, kind) in rows)
            {
                using var cmd = con.CreateCommand();
                cmd.CommandText = "INSERT INTO knowledge(title,content,kind) VALUES($t,$c,$k)";
                cmd.Parameters.AddWithValue("$t", title);
                cmd.Parameters.AddWithValue("$c", content);
                cmd.Parameters.AddWithValue("$k", kind);
                cmd.ExecuteNonQuery();
            }
            return new { ok = true, count = rows.Count };
        }
        catch (Exception e) { return new { ok = false, message = e.Message }; }
    }

    /// <summary>
    /// Unlike the .xlsx path, no header row is skipped. Each non-blank line needs at least two
    /// fields: title, content and an optional kind. An empty title drops the line, and a missing or
    /// unknown kind becomes "doc". For example, "Tea,Green tea,quick" gives ("Tea","Green
    /// tea","quick").
    /// </summary>
    private static List<(string title, string content, string kind)> ParseCsv(string path)
    {
        var rows = new List<(string, string, string)>();
        // Reading line by line means a quoted field cannot span more than one line.
        var lines = File.ReadAllLines(path, Encoding.UTF8);
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var parts = SplitCsvLine(line);
            if (parts.Count < 2) continue;
            var title = parts[0].Trim();
            var content = parts.Count > 1 ? parts[1].Trim() : "";
            var kind = parts.Count > 2 ? parts[2].Trim() : "doc";
            if (kind != "product" && kind != "quick" && kind != "doc" && kind != "persona") kind = "doc";
            if (title.Length == 0) continue;
            rows.Add((title, content, kind));
        }
        return rows;
    }

    /// <summary>
    /// Splits on commas outside double quotes. The quote characters are dropped, so a,"b,c",d gives
    /// a | b,c | d. A doubled quote inside a field adds nothing, and a trailing comma gives an
    /// empty last field.
    /// </summary>
    private static List<string> SplitCsvLine(string line)
    {
        var parts = new List<string>();
        var sb = new StringBuilder();
        var inQuote = false;
        foreach (var ch in line)
        {
            if (ch == '"') { inQuote = !inQuote; continue; }
            if (ch == ',' && !inQuote) { parts.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(ch);
        }
        parts.Add(sb.ToString());
        return parts;
    }

    /// <summary>
    /// Reads columns 1 to 3 of the first worksheet as title, content and kind. The first used row
    /// is skipped as the header, and kind follows the same fallback to "doc" as the CSV parser.
    /// </summary>
    private static List<(string title, string content, string kind)> ParseXlsx(string path)
    {
        var rows = new List<(string, string, string)>();
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.FirstOrDefault();
        if (ws == null) return rows;
        var first = true;
        foreach (var row in ws.RowsUsed())
        {
            if (first) { first = false; continue; } // 跳过表头行
            var title = row.Cell(1).GetString().Trim();
            if (title.Length == 0) continue;
            var content = row.Cell(2).GetString().Trim();
            var kind = row.Cell(3).GetString().Trim();
            if (kind != "product" && kind != "quick" && kind != "doc" && kind != "persona") kind = "doc";
            rows.Add((title, content, kind));
        }
        return rows;
    }

    /// <summary>产品话术表导入：每行 = 1 款商品；首行为表头，其余列拼成「规格」写入知识库(product)。</summary>
    public static object ImportProductSheet(string path)
    {
        // Every parsed product becomes a knowledge row of kind product, titled by its name, with
        // the spec text as content.
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            var rows = new List<(string name, string spec)>();
            if (ext == ".csv" || ext == ".txt") rows = ParseProductCsv(path);
            else if (ext == ".xlsx") rows = ParseProductXlsx(path);
            else return new { ok = false, message = "仅支持 .csv / .xlsx" };
            if (rows.Count == 0) return new { ok = false, message = "未解析到有效商品行（首行应为表头）" };
            using var con = AppDb.Open();
            foreach (var (name, spec) in rows)
            {
                using var cmd = con.CreateCommand();
                cmd.CommandText = "INSERT INTO knowledge(title,content,kind) VALUES($t,$c,'product')";
                cmd.Parameters.AddWithValue("$t", name);
                cmd.Parameters.AddWithValue("$c", spec);
                cmd.ExecuteNonQuery();
            }
            return new { ok = true, count = rows.Count };
        }
        catch (Exception e) { return new { ok = false, message = e.Message }; }
    }

    /// <summary>
    /// The first non-blank line gives the headers. Each later row becomes (first field, spec),
    /// where the spec has one "header：value" line for each non-empty field that has a header
    /// column. For example, headers name,color,size and row Cup,red, give ("Cup","color：red"). Rows
    /// with an empty spec are dropped.
    /// </summary>
    private static List<(string name, string spec)> ParseProductCsv(string path)
    {
        var lines = File.ReadAllLines(path, Encoding.UTF8).Where(x => x.Trim().Length > 0).ToList();
        if (lines.Count < 2) return new List<(string, string)>();
        var headers = SplitCsvLine(lines[0]).Select(x => x.Trim()).ToList();
        var list = new List<(string, string)>();
        for (var i = 1; i < lines.Count; i++)
        {
            var v = SplitCsvLine(lines[i]);
            if (v.Count < 2) continue;
            var name = v[0].Trim();
            if (name.Length == 0) continue;
            var sb = new StringBuilder();
            // Fields past the header count are ignored. A blank header is labelled 规格 plus the
            // 0-based field index, so the second field becomes 规格1.
            for (var k = 1; k < v.Count && k < headers.Count; k++)
            {
                var val = v[k].Trim(); if (val.Length == 0) continue;
                sb.AppendLine((headers[k].Length > 0 ? headers[k] : ("规格" + k)) + "：" + val);
            }
            if (sb.Length != 0) list.Add((name, sb.ToString().TrimEnd()));
        }
        return list;
    }

    /// <summary>
    /// Same rules as ParseProductCsv, using the first worksheet. The header cells run from column 1
    /// to the last used column of the first used row.
    /// </summary>
    private static List<(string name, string spec)> ParseProductXlsx(string path)
    {
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.FirstOrDefault();
        if (ws == null) return new List<(string, string)>();
        var rowsAll = ws.RowsUsed().ToList();
        if (rowsAll.Count < 2) return new List<(string, string)>();
        var headers = rowsAll[0].Cells(1, rowsAll[0].LastCellUsed()!.Address.ColumnNumber).Select(x => x.GetString().Trim()).ToList();
        var list = new List<(string, string)>();
        for (var i = 1; i < rowsAll.Count; i++)
        {
            var row = rowsAll[i];
            var name = row.Cell(1).GetString().Trim();
            if (name.Length == 0) continue;
            var sb = new StringBuilder();
            // Spec columns run from 2 to the header count. A blank header is labelled 规格 plus the
            // 1-based column number, so the second column becomes 规格2.
            for (var c = 2; c <= headers.Count; c++)
            {
                var val = row.Cell(c).GetString().Trim(); if (val.Length == 0) continue;
                sb.AppendLine((headers[c - 1].Length > 0 ? headers[c - 1] : ("规格" + c)) + "：" + val);
            }
            if (sb.Length != 0) list.Add((name, sb.ToString().TrimEnd()));
        }
        return list;
    }

    // ==================== 激活码（本机单席激活，无云端）====================
    public static object WorkbenchStatus() => LicenseService.Status();
    public static object WorkbenchActivate(JsonElement args) => LicenseService.Activate(args);

    /// <summary>
    /// Keeps at most the first n characters; for example, ("abcdef", 3) gives "abc".
    /// </summary>
    private static string Trunc(string s, int n) => s.Length > n ? s.Substring(0, n) : s;

    // ==================== 手机素材拉取 ====================
    public static object PhoneList()
    {
        // Lists every device line adb prints, whatever its state, and reports the adb path it
        // used.
        var adb = FindAdb();
        if (adb == null) return new { ok = false, message = "未找到 adb（platform-tools），请安装或放到常见路径" };
        var outp = Run(adb, "devices");
        var arr = new List<object>();
        foreach (var ln in outp.Split('\n'))
        {
            var t = ln.Trim();
            if (t.Length == 0 || t.StartsWith("List of")) continue;
            var parts = t.Split('\t', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 1 || parts[0].Length <= 3) continue; // 防御错误文本误拼
            var serial = parts[0];
            var state = parts.Length > 1 ? parts[1] : "";
            // A WLAN address is asked for only on devices in the "device" state; others get "".
            var ip = state == "device" ? WlanIp(adb, serial) : "";
            arr.Add(new { serial, state, ip });
        }
        return new { ok = true, adb, devices = arr };
    }

    public static object PhonePull(JsonElement args)
    {
        var serial = Str(args, "serial", "");
        var src = Str(args, "src", "/sdcard/Download/ZalmetixAudio");
        if (serial.Length == 0) return new { ok = false, message = "未选择设备" };
        // Serial and source path are placed inside one command-line string, so whitespace in the
        // serial and quotes in either would change how adb splits its arguments.
        if (serial.Any(char.IsWhiteSpace) || serial.Contains('"') || src.Contains('"')) return new { ok = false, message = "参数非法" };
        var adb = FindAdb();
        if (adb == null) return new { ok = false, message = "未找到 adb" };
        var dest = Path.Combine(AudioDir, "from_phone");
        Directory.CreateDirectory(dest);
        // Files land in AudioDir\from_phone, which ListAudioAssets labels 手机拉取. The method returns
        // ok:true with adb's raw output whether or not the pull succeeded.
        var outp = Run(adb, $"-s {serial} pull \"{src}\" \"{dest}\"");
        return new { ok = true, output = outp };
    }

    private static string WlanIp(string adb, string serial)
    {
        try
        {
            // Asks the phone for its wlan0 IPv4 address and takes the first "inet a.b.c.d" match,
            // or "" when there is none.
            var outp = Run(adb, $"-s {serial} shell ip -f inet addr show wlan0");
            var m = System.Text.RegularExpressions.Regex.Match(outp, @"inet\s+(\d+\.\d+\.\d+\.\d+)");
            if (m.Success) return m.Groups[1].Value;
        }
        catch { }
        return "";
    }

    private static string? FindAdb()
    {
        try
        {
            // A failed Run returns "err:..." text, which is not an existing file, so the search
            // moves on to the fixed places.
            var w = Run("where", "adb");
            if (!string.IsNullOrWhiteSpace(w))
            {
                // where may list several matches, one per line; only the first is used.
                var fp = w.Split('\n')[0].Trim();
                if (File.Exists(fp)) return fp;
            }
        }
        catch { }
        // Checked in order: two fixed folders, then the per-user Android SDK platform-tools
        // folder.
        var cand = new[]
        {
            @"C:\platform-tools\adb.exe", @"C:\adb\adb.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk", "platform-tools", "adb.exe"),
        };
        foreach (var c in cand) if (File.Exists(c)) return c;
        return null;
    }

    /// <summary>
    /// Runs a program with no window and returns its stdout followed by its stderr as one string,
    /// which callers search as text. If the process cannot be started, it returns "err:" plus the
    /// message instead of throwing.
    /// </summary>
    private static string Run(string exe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            var a = p.StandardOutput.ReadToEnd();
            var b = p.StandardError.ReadToEnd();
            // The wait is capped at 15 seconds and the result of the wait is not checked.
            p.WaitForExit(15000);
            return a + b;
        }
        catch (Exception e) { return "err:" + e.Message; }
    }

    // ==================== 概览统计（Dashboard 汇总）====================
    public static object OverviewStats()
    {
        using var con = AppDb.Open();
        long scripts = 0, cats = 0, dev = 0, audio = 0;
        using (var cmd = con.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM scripts"; scripts = Convert.ToInt64(cmd.ExecuteScalar()); }
        using (var cmd = con.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM categories"; cats = Convert.ToInt64(cmd.ExecuteScalar()); }
        using (var cmd = con.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM devices"; dev = Convert.ToInt64(cmd.ExecuteScalar()); }
        // Counts every file under AudioDir, of any extension and archived or not, so it can differ
        // from the number of entries ListAudioAssets shows.
        try { audio = Directory.EnumerateFiles(AudioDir, "*", SearchOption.AllDirectories).Count(); } catch { }
        var cons = (System.Collections.IEnumerable)ConsoleService.Platforms();
        int pOk = 0, pw = 0;
        foreach (var o in cons)
        {
            // Each platform object is turned into JSON so its hasProfile and open flags can be
            // read without knowing its type.
            var je = System.Text.Json.JsonSerializer.SerializeToElement(o);
            if (je.TryGetProperty("hasProfile", out var pe) && pe.GetBoolean()) pOk++;
            if (je.TryGetProperty("open", out var wo) && wo.GetBoolean()) pw++;
        }
        var cats2 = new List<object>();
        using (var cmd = con.CreateCommand())
        {
            // The LEFT JOIN keeps categories with no scripts, so they count 0. Results are ordered
            // by group and then by sort position.
            cmd.CommandText = "SELECT c.name,c.grp,COUNT(s.id) FROM categories c LEFT JOIN scripts s ON s.category_id=c.id GROUP BY c.id ORDER BY c.grp,c.sort";
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) cats2.Add(new { name = rd.GetString(0), grp = rd.GetString(1), count = rd.GetInt64(2) });
        }
        object? latest = null;
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = "SELECT title,created_at FROM reports ORDER BY id DESC LIMIT 1";
            using var rd = cmd.ExecuteReader();
            if (rd.Read()) latest = new { title = rd.GetString(0), time = rd.IsDBNull(1) ? "" : rd.GetString(1) };
        }
        return new
        {
            scripts, cats, devices = dev, audioFiles = audio,
            consolesProfileReady = pOk, consolesWindowOpen = pw,
            weak = cats2.Count(x => ((dynamic)x).count < 15),
            categories = cats2,
            latestReport = latest
        };
    }
}
