/*
 * Runs five read-only checks over the audio folder and the scripts, categories, audit_drafts and
 * settings tables, and Check turns each into a named result. Query opens a connection per
 * statement and keeps only the non-null strings its picker returns, so each picker returns null
 * for a healthy row. The sum of the five counts sets the overall ok flag and decides whether one
 * warning is logged.
 */
namespace DallaTec.Data;

/// 一致性自检（只读，不动盘不改库）：音频后缀和文件头对不上、话术指向的音频丢了、话术挂在不存在的分类下（0 = 未归类不算）、
/// 审核台稿子的配音丢了、加密设置在本机解不开。
public static class ConsistencyService
{
    private const int MaxSamples = 10;

    /// <summary>
    /// count covers every hit while samples keeps at most the first MaxSamples, so 25 hits give
    /// count 25 and ten sample strings.
    /// </summary>
    private static object Check(string name, string label, List<string> hits) => new
    {
        name, label, ok = hits.Count == 0, count = hits.Count, samples = hits.Take(MaxSamples).ToList(),
    };

    private static List<string> Query(string sql, Func<Microsoft.Data.Sqlite.SqliteDataReader, string?> pick)
    {
        var list = new List<string>();
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var s = pick(r);
            if (s != null) list.Add(s);
        }
        return list;
    }

    // 与 ListScripts 同样的解析：audio/ 下的相对名，老数据也可能是整条路径
    private static string AudioFile(string p)
        => Path.Combine(WorkspaceService.AudioDir, WorkspaceService.NormalizeAudioRel(p).Replace('/', Path.DirectorySeparatorChar));

    public static object Run()
    {
        var at = DateTime.Now;
        // 新的问题排前面
        var ext = AudioProbe.ScanMismatches(WorkspaceService.AudioDir)
            .OrderByDescending(h => File.GetLastWriteTime(h.Path))
            .Select(h => Path.GetFileName(h.Path) + "：后缀 " + h.OldExt + "，实为 " + h.Format + "（" + AudioProbe.HeadHex(h.Path, 12) + "）")
            .ToList();
        // The stored path goes through AudioFile, so relative names and older full paths both
        // resolve before File.Exists.
        var missing = Query("SELECT id, name, audio_path FROM scripts WHERE COALESCE(audio_path,'')<>'' ORDER BY id DESC",
            r => File.Exists(AudioFile(r.GetString(2))) ? null : "#" + r.GetInt64(0) + " " + r.GetString(1) + " → " + r.GetString(2));
        var orphan = Query("SELECT s.id, s.name, s.category_id FROM scripts s LEFT JOIN categories c ON c.id=s.category_id WHERE c.id IS NULL AND s.category_id<>0 ORDER BY s.id DESC",
            r => "#" + r.GetInt64(0) + " " + r.GetString(1) + "（分类 " + r.GetInt64(2) + "）");
        // Only voice-approved drafts that are not yet published are checked, and their audio_path
        // is tested exactly as stored.
        var takes = Query("SELECT id, audio_path FROM audit_drafts WHERE voice_ok=1 AND status<>'published'",
            r => File.Exists(r.GetString(1)) ? null : "稿子 #" + r.GetInt64(0) + " → " + r.GetString(1));
        // Unprotect returns an empty string when a prefixed value cannot be decrypted here, so
        // only such secret keys are reported; values without a prefix come back unchanged and
        // pass.
        var secrets = Query("SELECT key, value FROM settings WHERE COALESCE(value,'')<>''",
            r => CryptoService.IsSecretKey(r.GetString(0)) && CryptoService.Unprotect(r.GetString(1)).Length == 0 ? r.GetString(0) : null);

        var checks = new List<object>
        {
            Check("audio_ext", "音频后缀与文件头一致", ext),
            Check("script_audio", "话术音频文件都在", missing),
            Check("script_category", "话术都挂在存在的分类下", orphan),
            Check("audit_voice", "审核台已过的配音都在", takes),
            Check("secret_settings", "加密设置本机能解开", secrets),
        };
        var bad = ext.Count + missing.Count + orphan.Count + takes.Count + secrets.Count;
        if (bad > 0) LogService.Warn("一致性自检：发现 " + bad + " 处不一致");
        return new { ok = bad == 0, problems = bad, at = at.ToString("yyyy-MM-dd HH:mm:ss"), ms = (long)(DateTime.Now - at).TotalMilliseconds, checks };
    }
}
