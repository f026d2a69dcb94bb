/*
 * Stores text-to-speech quality-check data in SQLite: one baseline row of voice measurements per
 * voice_key, QC status columns on the scripts table, and key/value state in settings. Each public
 * method first calls Ensure, which creates the baseline table and adds missing QC columns once per
 * process. It then opens its own connection for a single command. Every public method catches all
 * exceptions, so reads return null and writes do nothing on failure; null strings are written as
 * empty strings.
 */
using Microsoft.Data.Sqlite;

namespace DallaTec.Data;

/// <summary>推理 QC 的 SQLite 持久化:voice 基线 + scripts 质检字段(列按需自动补齐)。</summary>
internal sealed class SqliteQcStore : TtsQuality.IQcStore
{
    /// <summary>
    /// Static, so the lock and the ready flag are shared by every instance of the store in the
    /// process.
    /// </summary>
    private static readonly object Locker = new();
    private static bool _ready;

    /// <summary>
    /// Uses double-checked locking. The outer check skips the lock after the first success, and the
    /// inner check stops a thread that waited on the lock from running the schema steps again.
    /// _ready is set only after every step succeeds, so if any statement throws, the next call
    /// retries the whole sequence.
    /// </summary>
    private static void Ensure()
    {
        if (_ready) return;
        lock (Locker)
        {
            if (_ready) return;
            using var conn = AppDb.Open();
            using (var cmd = conn.CreateCommand())
            {
                // 基线表(自包含,避免依赖其他 store 初始化顺序)
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS tts_voice_baseline(
  voice_key TEXT PRIMARY KEY,
  spk TEXT DEFAULT '',
  cpm REAL DEFAULT 0,
  f0 REAL DEFAULT 0,
  rms_db REAL DEFAULT 0,
  lead_sil REAL DEFAULT 0,
  tail_sil REAL DEFAULT 0,
  duration_factor REAL DEFAULT 1.0,
  samples TEXT DEFAULT '',
  sample_path TEXT DEFAULT '',
  created_at TEXT DEFAULT '',
  updated_at TEXT DEFAULT ''
);";
                cmd.ExecuteNonQuery();
            }
            // scripts 质检字段(补 QC 三列)
            EnsureColumn(conn, "scripts", "qc", "qc TEXT DEFAULT ''");
            EnsureColumn(conn, "scripts", "qc_detail", "qc_detail TEXT DEFAULT ''");
            EnsureColumn(conn, "scripts", "qc_at", "qc_at TEXT DEFAULT ''");
            // 老库的基线表可能无 duration_factor,补齐(读时视为 1.0)
            EnsureColumn(conn, "tts_voice_baseline", "duration_factor", "duration_factor REAL DEFAULT 1.0");
            _ready = true;
        }
    }

    private static void EnsureColumn(SqliteConnection conn, string table, string column, string ddl)
    {
        using (var ck = conn.CreateCommand())
        {
            ck.CommandText = $"PRAGMA table_info({table})";
            using var r = ck.ExecuteReader();
            while (r.Read()) if (Convert.ToString(r["name"]) == column) return;
        }
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {ddl}";
        cmd.ExecuteNonQuery();
    }

    public TtsQuality.Baseline? GetBaseline(string voiceKey)
    {
        try
        {
            Ensure();
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT voice_key,spk,cpm,f0,rms_db,lead_sil,tail_sil,samples,sample_path,created_at,updated_at,duration_factor FROM tts_voice_baseline WHERE voice_key=$k";
            cmd.Parameters.AddWithValue("$k", voiceKey ?? "");
            using var r = cmd.ExecuteReader();
            // A missing row returns null, the same result as any exception, so callers cannot tell
            // the two apart.
            if (!r.Read()) return null;
            // NULL columns map to "" or 0, but duration_factor maps to 1.0, matching its column
            // default.
            return new TtsQuality.Baseline
            {
                VoiceKey = r.GetString(0), Spk = r.IsDBNull(1) ? "" : r.GetString(1),
                Cpm = r.IsDBNull(2) ? 0 : r.GetDouble(2), F0 = r.IsDBNull(3) ? 0 : r.GetDouble(3),
                RmsDb = r.IsDBNull(4) ? 0 : r.GetDouble(4), LeadSilence = r.IsDBNull(5) ? 0 : r.GetDouble(5),
                TailSilence = r.IsDBNull(6) ? 0 : r.GetDouble(6), Samples = r.IsDBNull(7) ? "" : r.GetString(7),
                SamplePath = r.IsDBNull(8) ? "" : r.GetString(8), CreatedAt = r.IsDBNull(9) ? "" : r.GetString(9),
                UpdatedAt = r.IsDBNull(10) ? "" : r.GetString(10),
                DurationFactor = r.IsDBNull(11) ? 1.0 : r.GetDouble(11),
            };
        }
        catch { return null; }
    }

    public void SaveBaseline(TtsQuality.Baseline b)
    {
        if (b == null) return;
        try
        {
            Ensure();
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            // created_at is left out of the update list, so an existing row keeps its first
            // creation time. For example, saving with CreatedAt "A" and then "B" leaves created_at
            // as "A", while updated_at takes each new value.
            cmd.CommandText = @"
INSERT INTO tts_voice_baseline(voice_key,spk,cpm,f0,rms_db,lead_sil,tail_sil,duration_factor,samples,sample_path,created_at,updated_at)
VALUES($k,$s,$c,$f,$r,$l,$t,$df,$smp,$p,$ca,$ua)
ON CONFLICT(voice_key) DO UPDATE SET spk=excluded.spk, cpm=excluded.cpm, f0=excluded.f0,
  rms_db=excluded.rms_db, lead_sil=excluded.lead_sil, tail_sil=excluded.tail_sil,
  duration_factor=excluded.duration_factor, samples=excluded.samples,
  sample_path=excluded.sample_path, updated_at=excluded.updated_at";
            cmd.Parameters.AddWithValue("$k", b.VoiceKey ?? "");
            cmd.Parameters.AddWithValue("$s", b.Spk ?? "");
            cmd.Parameters.AddWithValue("$c", b.Cpm);
            cmd.Parameters.AddWithValue("$f", b.F0);
            cmd.Parameters.AddWithValue("$r", b.RmsDb);
            cmd.Parameters.AddWithValue("$l", b.LeadSilence);
            cmd.Parameters.AddWithValue("$t", b.TailSilence);
            // Zero or negative factors are stored as 1.0, for example 0 becomes 1.0 while 0.8 is
            // kept.
            cmd.Parameters.AddWithValue("$df", b.DurationFactor > 0 ? b.DurationFactor : 1.0);
            cmd.Parameters.AddWithValue("$smp", b.Samples ?? "");
            cmd.Parameters.AddWithValue("$p", b.SamplePath ?? "");
            cmd.Parameters.AddWithValue("$ca", b.CreatedAt ?? "");
            cmd.Parameters.AddWithValue("$ua", b.UpdatedAt ?? "");
            cmd.ExecuteNonQuery();
        }
        catch { /* 存储失败不中断 */ }
    }

    public void MarkScript(long scriptId, string status, string detail)
    {
        // Ids of zero or less return before Ensure runs or a connection opens.
        if (scriptId <= 0) return;
        try
        {
            Ensure();
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            // qc_at is filled by SQLite as local time in 'YYYY-MM-DD HH:MM:SS' form. An id with no
            // matching row updates nothing and raises no error.
            cmd.CommandText = "UPDATE scripts SET qc=$q, qc_detail=$d, qc_at=datetime('now','localtime') WHERE id=$id";
            cmd.Parameters.AddWithValue("$q", status ?? "");
            cmd.Parameters.AddWithValue("$d", detail ?? "");
            cmd.Parameters.AddWithValue("$id", scriptId);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    public string? GetState(string key)
    {
        try
        {
            Ensure();
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM settings WHERE key=$k";
            cmd.Parameters.AddWithValue("$k", key ?? "");
            var v = cmd.ExecuteScalar();
            // ExecuteScalar gives null when no row matches and DBNull when the stored value is
            // NULL; both cases become null.
            return v == null || v == DBNull.Value ? null : Convert.ToString(v);
        }
        catch { return null; }
    }

    public void SetState(string key, string value)
    {
        try
        {
            Ensure();
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            // $v appears in both the insert values and the update clause, so a new key and an
            // existing key end up with the same value. ON CONFLICT(key) needs a unique constraint
            // on settings.key.
            cmd.CommandText = "INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v";
            cmd.Parameters.AddWithValue("$k", key ?? "");
            cmd.Parameters.AddWithValue("$v", value ?? "");
            cmd.ExecuteNonQuery();
        }
        catch { }
    }
}
