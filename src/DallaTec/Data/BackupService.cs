/*
 * Writes zip backups of workspace data into a configurable folder, on demand or from a timer, and
 * keeps only the newest few. The timer started by Init checks every ten minutes. It backs up when
 * auto backup is on, the license is valid and the interval since backup_last_at has passed.
 * BackupNow and Restore share one lock and clear SQLite pools first so the database file can be
 * read or replaced. Restore takes either one of these zips via WorkspaceService.ImportBackup, or a
 * .prewipe.bak copied over the database after saving the current one as .pre_import.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data;

/// <summary>
/// 定时备份：打包工作台数据（WorkspaceService.ExportBackup）到备份目录，按份数轮换；可列出、恢复。
/// 设置：backup_dir（缺省 DataDir\backups）、auto_cloud_backup（1=定时开）、backup_interval_h、backup_keep；
/// 结果记在 backup_last_at / backup_last_result。
/// </summary>
public static class BackupService
{
    /// <summary>
    /// Zips lists only files with this prefix, so other files in the folder are never rotated away.
    /// </summary>
    private const string Prefix = "zalmetix_backup_";
    /// <summary>
    /// Keeps a timer backup, a manual backup and a restore from overlapping.
    /// </summary>
    private static readonly object Busy = new();
    private static Timer? _timer;

    public static string Dir
    {
        get
        {
            var d = (WorkspaceService.GetSetting("backup_dir", "") ?? "").Trim();
            return d.Length > 0 ? d : Path.Combine(AppDb.DataDir, "backups");
        }
    }

    private static bool Enabled => WorkspaceService.GetSetting("auto_cloud_backup", "0") == "1";
    /// <summary>
    /// A missing or non-numeric value falls back to 24 hours, then is clamped to 1..720; for
    /// example "0" becomes 1 and "1000" becomes 720.
    /// </summary>
    private static int IntervalH => Math.Clamp(int.TryParse(WorkspaceService.GetSetting("backup_interval_h", "24"), out var h) ? h : 24, 1, 720);
    /// <summary>
    /// Same scheme: default 7, clamped to 1..100.
    /// </summary>
    private static int Keep => Math.Clamp(int.TryParse(WorkspaceService.GetSetting("backup_keep", "7"), out var k) ? k : 7, 1, 100);

    /// <summary>启动时调用：每 10 分钟看一眼，到点就备份一次。</summary>
    public static void Init()
    {
        // ??= creates the timer once; the first check is after one minute, then every ten.
        _timer ??= new Timer(_ => Tick(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10));
    }

    private static void Tick()
    {
        try
        {
            if (!Enabled) return;
            if (!LicenseService.Evaluate().licensed) return; // 未授权不自动备份（与手动备份同一道闸）
            var next = NextAt();
            // No last time, or an unparsable one, makes a backup due at once. For example, last at
            // 08:00 with a 24 h interval waits until 08:00 the next day.
            if (next != null && next > DateTime.Now) return;
            LogService.Info("定时备份：" + JsonSerializer.Serialize(BackupNow()));
        }
        catch (Exception e) { LogService.Warn("定时备份失败：" + e.Message); }
    }

    private static DateTime? NextAt()
    {
        var last = WorkspaceService.GetSetting("backup_last_at", "");
        return DateTime.TryParse(last, out var t) ? t.AddHours(IntervalH) : null;
    }

    public static object Status()
    {
        // When enabled but never backed up, next shows the current time.
        var next = Enabled ? (NextAt() ?? DateTime.Now) : (DateTime?)null;
        return new
        {
            ok = true,
            dir = Dir,
            enabled = Enabled,
            intervalH = IntervalH,
            keep = Keep,
            lastAt = WorkspaceService.GetSetting("backup_last_at", ""),
            lastResult = WorkspaceService.GetSetting("backup_last_result", ""),
            next = next?.ToString("yyyy-MM-dd HH:mm") ?? "",
            count = Zips().Count,
        };
    }

    /// <summary>args: dir / enabled / intervalH / keep，给了哪项改哪项。</summary>
    public static object SetConfig(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object) return new { ok = false, error = "参数为空" };
        if (args.TryGetProperty("dir", out var d) && d.ValueKind == JsonValueKind.String)
        {
            var dir = (d.GetString() ?? "").Trim();
            // An empty dir is still saved, which makes Dir fall back to DataDir\backups.
            if (dir.Length > 0)
            {
                try { Directory.CreateDirectory(dir); }
                catch (Exception e) { return new { ok = false, error = "备份目录不可用：" + e.Message }; }
            }
            WorkspaceService.SetSetting("backup_dir", dir);
        }
        if (args.TryGetProperty("enabled", out var en) && (en.ValueKind == JsonValueKind.True || en.ValueKind == JsonValueKind.False))
            WorkspaceService.SetSetting("auto_cloud_backup", en.GetBoolean() ? "1" : "0");
        if (args.TryGetProperty("intervalH", out var ih) && ih.TryGetInt32(out var h))
            WorkspaceService.SetSetting("backup_interval_h", Math.Clamp(h, 1, 720).ToString());
        if (args.TryGetProperty("keep", out var kp) && kp.TryGetInt32(out var k))
            WorkspaceService.SetSetting("backup_keep", Math.Clamp(k, 1, 100).ToString());
        return Status();
    }

    public static object BackupNow()
    {
        lock (Busy)
        {
            // The name has minute precision, so a second backup in the same minute targets the
            // same file name; name order also equals time order.
            var dest = Path.Combine(Dir, $"{Prefix}{DateTime.Now:yyyyMMdd_HHmm}.zip");
            SqliteConnection.ClearAllPools(); // 放掉连接池里的库文件句柄，打包时读得到库
            var r = WorkspaceService.ExportBackup(dest);
            var ok = r.StartsWith("ok:");
            // The time is recorded even on failure, so the timer waits a full interval before
            // trying again.
            WorkspaceService.SetSetting("backup_last_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            WorkspaceService.SetSetting("backup_last_result", ok ? "ok" : r);
            if (!ok)
            {
                LogService.Warn("备份失败：" + r);
                return new { ok = false, error = r.StartsWith("err:") ? r[4..] : r };
            }
            // 按份数轮换，最旧的先删
            var removed = 0;
            // Zips is newest first, so skipping Keep spares the newest files, including the one
            // just written. For example, keep 7 with 9 zips deletes the two oldest; failed deletes
            // are not counted.
            foreach (var old in Zips().Skip(Keep))
            {
                try { File.Delete(old.FullName); removed++; } catch { }
            }
            LogService.Info("已备份：" + dest);
            return new { ok = true, path = dest, size = new FileInfo(dest).Length, removed };
        }
    }

    /// <summary>备份目录里的 zip，加上换机清库前留下的 DataDir\backup\*.prewipe.bak。</summary>
    public static object ListBackups()
    {
        var items = Zips().Select(f => new { name = f.Name, path = f.FullName, size = f.Length, time = f.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"), kind = "zip" }).ToList();
        var pre = Path.Combine(AppDb.DataDir, "backup");
        if (Directory.Exists(pre))
            items.AddRange(new DirectoryInfo(pre).GetFiles("*.prewipe.bak").OrderByDescending(f => f.LastWriteTime)
                .Select(f => new { name = f.Name, path = f.FullName, size = f.Length, time = f.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"), kind = "prewipe" }));
        return new { ok = true, dir = Dir, items };
    }

    /// <summary>args: path（全路径）或 name（备份目录 / DataDir\backup 下的文件名）。</summary>
    public static object Restore(JsonElement args)
    {
        string S(string k) => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
        var path = S("path");
        // GetFileName drops any folder part of name, so a name can only resolve inside the two
        // known folders.
        var name = Path.GetFileName(S("name"));
        if (path.Length == 0 && name.Length > 0)
            path = new[] { Path.Combine(Dir, name), Path.Combine(AppDb.DataDir, "backup", name) }.FirstOrDefault(File.Exists) ?? "";
        if (path.Length == 0 || !File.Exists(path)) return new { ok = false, error = "备份文件不存在" };

        lock (Busy)
        {
            // Cleared again in finally so no connection opened during the restore keeps holding
            // the database file.
            SqliteConnection.ClearAllPools();
            try
            {
                if (path.EndsWith(".prewipe.bak", StringComparison.OrdinalIgnoreCase))
                {
                    // 换机前的整库备份：直接换回库文件，当前库留一份 .pre_import
                    File.Copy(AppDb.DbPath, AppDb.DbPath + ".pre_import", true);
                    File.Copy(path, AppDb.DbPath, true);
                    LogService.Info("已从换机前备份恢复：" + path);
                    return new { ok = true, path, backup = AppDb.DbPath + ".pre_import" };
                }
                var r = WorkspaceService.ImportBackup(path);
                // Serializing to JSON lets ok and message be read from whatever object
                // ImportBackup returns.
                var j = JsonSerializer.SerializeToElement(r);
                if (j.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    LogService.Info("已从备份恢复：" + path);
                    return new { ok = true, path, backup = AppDb.DbPath + ".pre_import" };
                }
                return new { ok = false, error = j.TryGetProperty("message", out var m) ? m.GetString() ?? "恢复失败" : "恢复失败" };
            }
            catch (Exception e) { return new { ok = false, error = e.Message }; }
            finally { SqliteConnection.ClearAllPools(); }
        }
    }

    /// <summary>选备份目录（WPF 对话框，界面线程调用）。取消返回空串。</summary>
    public static string PickFolder()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "选择备份目录", InitialDirectory = Directory.Exists(Dir) ? Dir : AppDb.DataDir };
        return dlg.ShowDialog() == true ? dlg.FolderName : "";
    }

    // 备份目录里本程序产出的 zip，新的在前
    private static List<FileInfo> Zips()
    {
        try
        {
            var d = new DirectoryInfo(Dir);
            if (!d.Exists) return new();
            // A descending ordinal name sort is newest first because of the yyyyMMdd_HHmm stamp.
            return d.GetFiles(Prefix + "*.zip").OrderByDescending(f => f.Name, StringComparer.Ordinal).ToList();
        }
        catch { return new(); }
    }
}
