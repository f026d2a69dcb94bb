/*
 * Moves drafts in audit_drafts along pending → approved/rejected → published. Put inserts drafts
 * with a ToneGate review note. Update edits text or status and deletes the voice take whenever the
 * text changes or the status is not approved. ApproveVoice synthesizes a cloned-voice WAV, only
 * for approved drafts. Publish inserts an approved draft into the group's script category inside
 * one transaction, then copies an accepted take beside the audio library. Each public method opens
 * its own connection and returns an anonymous object with ok plus data or an error.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data;

/// 话术审核台的稿子：pending → approved / rejected；审过的可配音（克隆声），再发布进话术库。
/// 改了文字就回到待审、配音作废；已发布的不能再改。
public static class AuditDraftService
{
    /// <summary>
    /// Only these statuses are accepted by Update, so it can never set "published"; only Publish
    /// writes that value.
    /// </summary>
    private static readonly string[] Statuses = { "pending", "approved", "rejected" };

    /// <summary>
    /// Folder for voice takes; ApproveVoice names each file d{id}.wav.
    /// </summary>
    private static string TakeDir => Path.Combine(WorkspaceService.AudioDir, "audit");

    /// <summary>
    /// VoiceOk is true only when the integer column voice_ok is exactly 1.
    /// </summary>
    private sealed record Draft(long Id, long GroupId, string Text, string Status, string AudioPath, bool VoiceOk, long ScriptId);

    private static Draft? Load(SqliteConnection conn, long id)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id,group_id,text,status,audio_path,voice_ok,script_id FROM audit_drafts WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // Returns null when no row has the id; every caller turns that into a "no such draft"
        // error.
        return r.Read() ? new Draft(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetInt64(5) == 1, r.GetInt64(6)) : null;
    }

    // 口播口径问题（旁白腔、推责、违规词…）作为审稿提示
    private static string Review(string text)
    {
        // Findings are joined with a Chinese semicolon. If the inspection throws, the note is
        // empty, so a failing check never blocks submitting or editing.
        try { return string.Join("；", ToneGate.Inspect(text)); } catch { return ""; }
    }

    private static void DropTake(string path)
    {
        // An empty path means no take. Delete errors are swallowed, so the row update that follows
        // still happens.
        try { if (path.Length > 0 && File.Exists(path)) File.Delete(path); } catch { }
    }

    public static object List(JsonElement args)
    {
        var gid = DeskArgs.Long(args, "groupId");
        var status = DeskArgs.Str(args, "status");
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        var where = new List<string>();
        // Filters apply only when given: groupId 0 or an empty status lists every draft. Values go
        // in as parameters; only the fixed clause text is concatenated.
        if (gid > 0) { where.Add("group_id=$g"); cmd.Parameters.AddWithValue("$g", gid); }
        if (status.Length > 0) { where.Add("status=$s"); cmd.Parameters.AddWithValue("$s", status); }
        cmd.CommandText = "SELECT id,group_id,text,status,audio_path,voice_ok,script_id,note,created_at,updated_at FROM audit_drafts"
            + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY id";
        var drafts = new List<object>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            drafts.Add(new
            {
                id = r.GetInt64(0), groupId = r.GetInt64(1), text = r.GetString(2), status = r.GetString(3),
                audioPath = r.GetString(4), voiceOk = r.GetInt64(5) == 1, scriptId = r.GetInt64(6), note = r.GetString(7),
                createdAt = r.GetString(8), updatedAt = r.GetString(9),
            });
        return new { ok = true, count = drafts.Count, drafts };
    }

    /// 投稿：args.groupId + text（一条）或 texts（多条），都进待审。
    public static object Put(JsonElement args)
    {
        var gid = DeskArgs.Long(args, "groupId");
        // Takes the string entries of texts (other kinds become empty), appends the single text
        // field, and drops empties. For example, texts ["a"," ",5] plus text "b" gives ["a","b"].
        var texts = DeskArgs.Arr(args, "texts").Select(x => x.ValueKind == JsonValueKind.String ? (x.GetString() ?? "").Trim() : "")
            .Append(DeskArgs.Str(args, "text")).Where(t => t.Length > 0).ToList();
        if (texts.Count == 0) return new { ok = false, error = "没有稿子内容" };
        using var conn = AppDb.Open();
        using (var chk = conn.CreateCommand())
        {
            chk.CommandText = "SELECT COUNT(*) FROM audit_groups WHERE id=$g";
            chk.Parameters.AddWithValue("$g", gid);
            // The group must exist before any insert, so a bad groupId adds nothing.
            if (Convert.ToInt64(chk.ExecuteScalar()) == 0) return new { ok = false, error = "没有这个审核组" };
        }
        var ids = new List<long>();
        foreach (var t in texts)
        {
            using var cmd = conn.CreateCommand();
            // Status is not written, so new rows take the column default. last_insert_rowid makes
            // ExecuteScalar return the new id.
            cmd.CommandText = "INSERT INTO audit_drafts(group_id,text,note,updated_at) VALUES($g,$t,$n,datetime('now','localtime')); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$g", gid);
            cmd.Parameters.AddWithValue("$t", t);
            cmd.Parameters.AddWithValue("$n", Review(t));
            ids.Add(Convert.ToInt64(cmd.ExecuteScalar()));
        }
        return new { ok = true, count = ids.Count, ids };
    }

    /// 改稿 / 审稿：args.id，text?（改文字 → 回待审、配音作废），status?（pending/approved/rejected），note?。
    public static object Update(JsonElement args)
    {
        using var conn = AppDb.Open();
        var d = Load(conn, DeskArgs.Long(args, "id"));
        if (d == null) return new { ok = false, error = "没有这条稿子" };
        if (d.Status == "published") return new { ok = false, error = "已发布的稿子不能再改" };
        // A missing status keeps the current one. Lowercasing means "Approved" is accepted as
        // "approved".
        var status = DeskArgs.Str(args, "status", d.Status).ToLowerInvariant();
        if (!Statuses.Contains(status)) return new { ok = false, error = "状态只能是 pending / approved / rejected" };
        var text = DeskArgs.Str(args, "text", d.Text);
        if (text.Length == 0) return new { ok = false, error = "稿子不能是空的" };
        var changed = text != d.Text;
        // Changed text without an explicit status sends the draft back to pending; an explicit
        // status wins even with new text.
        if (changed && !DeskArgs.Has(args, "status")) status = "pending";
        // The take is dropped when the text changed or the result is not approved. For example,
        // approved → rejected drops it, while approved with unchanged text keeps it.
        var dropVoice = changed || status != "approved";
        if (dropVoice) DropTake(d.AudioPath);
        // An explicit note, even an empty one, replaces the old one. Otherwise changed text gets a
        // fresh review. Otherwise null is sent, which COALESCE below turns into keeping the stored
        // note.
        var note = DeskArgs.Has(args, "note") ? DeskArgs.Str(args, "note") : changed ? Review(text) : null;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE audit_drafts SET text=$t, status=$s, note=COALESCE($n,note), updated_at=datetime('now','localtime')"
            + (dropVoice ? ", audio_path='', voice_ok=0" : "") + " WHERE id=$id";
        cmd.Parameters.AddWithValue("$t", text);
        cmd.Parameters.AddWithValue("$s", status);
        cmd.Parameters.AddWithValue("$n", (object?)note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", d.Id);
        cmd.ExecuteNonQuery();
        // voiceDropped is reported only when a take path actually existed.
        return new { ok = true, id = d.Id, status, voiceDropped = dropVoice && d.AudioPath.Length > 0 };
    }

    public static object Delete(long id)
    {
        using var conn = AppDb.Open();
        var d = Load(conn, id);
        if (d == null) return new { ok = false, error = "没有这条稿子" };
        // The take file is removed before the row, which would otherwise no longer hold its path.
        DropTake(d.AudioPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM audit_drafts WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        return new { ok = true };
    }

    /// 配音：args.id，role（主播/副播，挑克隆声），redo（重配），approve（默认 true；false = 配音不过，删掉这版）。
    /// 只有文字审过的稿子才配音。合成放到线程池里跑，桥是在界面线程上同步等的。
    public static object ApproveVoice(JsonElement args)
    {
        using var conn = AppDb.Open();
        var d = Load(conn, DeskArgs.Long(args, "id"));
        if (d == null) return new { ok = false, error = "没有这条稿子" };
        if (d.Status != "approved") return new { ok = false, error = "文字还没审过，先审文字再配音" };
        var approve = DeskArgs.Bool(args, "approve", true);
        var path = d.AudioPath;
        // Rejecting the voice deletes the file and stores an empty path with voice_ok 0.
        if (!approve)
        {
            DropTake(path);
            path = "";
        }
        else if (path.Length == 0 || !File.Exists(path) || DeskArgs.Bool(args, "redo", false))
        {
            Directory.CreateDirectory(TakeDir);
            var outPath = Path.Combine(TakeDir, "d" + d.Id + ".wav");
            // Role defaults to "host" when not given.
            var spk = CloneService.ResolveSpkForRole(DeskArgs.Str(args, "role", "host"));
            var text = d.Text;
            // Task.Run runs the async synthesis on the thread pool, so blocking here with
            // GetResult does not wait on the calling thread's own context. A null result becomes
            // an empty path.
            path = Task.Run(() => TtsEngine.SynthesizeAsync(text, outPath, TtsEngine.CloneVoice, spk, null, null)).GetAwaiter().GetResult() ?? "";
            // On failure the row is left as it was.
            if (path.Length == 0 || !File.Exists(path)) return new { ok = false, error = "配音没出来（克隆服务不可用），见日志" };
        }
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE audit_drafts SET audio_path=$a, voice_ok=$v, updated_at=datetime('now','localtime') WHERE id=$id";
        cmd.Parameters.AddWithValue("$a", path);
        cmd.Parameters.AddWithValue("$v", approve ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", d.Id);
        cmd.ExecuteNonQuery();
        return new { ok = true, id = d.Id, voiceOk = approve, audioPath = path };
    }

    /// 发布：审过的稿子写进审核组绑定的话术分类（配音过了就带上音频 audio/s{id}.*），分类标成待同步。
    public static object Publish(long id)
    {
        using var conn = AppDb.Open();
        var d = Load(conn, id);
        if (d == null) return new { ok = false, error = "没有这条稿子" };
        // A published draft reports its existing script id so the caller can locate it.
        if (d.Status == "published") return new { ok = false, error = "已经发布过了", scriptId = d.ScriptId };
        if (d.Status != "approved") return new { ok = false, error = "没审过的稿子不能发布" };
        long cat = 0;
        string product = "";
        using (var g = conn.CreateCommand())
        {
            g.CommandText = "SELECT category_id, product FROM audit_groups WHERE id=$g";
            g.Parameters.AddWithValue("$g", d.GroupId);
            using var r = g.ExecuteReader();
            // If the group row is gone, cat stays 0 and the next check reports no bound category.
            if (r.Read()) { cat = r.GetInt64(0); product = r.GetString(1); }
        }
        if (cat <= 0) return new { ok = false, error = "审核组没绑话术分类" };

        // Runs before the transaction, ahead of the statements that use sync_state and synced_at.
        DataService.EnsureSyncColumns();
        long sid;
        // Resetting the category, inserting the script and marking the draft published commit
        // together or not at all, so a draft never shows published without its script.
        using (var tx = conn.BeginTransaction())
        {
            using (var mark = conn.CreateCommand())
            {
                // 同 DataService.AddScript：分类有新话术就回到待同步
                mark.CommandText = "UPDATE scripts SET sync_state='draft', synced_at='' WHERE category_id=$c AND COALESCE(sync_state,'draft')<>'draft'";
                mark.Parameters.AddWithValue("$c", cat);
                mark.ExecuteNonQuery();
            }
            using (var ins = conn.CreateCommand())
            {
                ins.CommandText = "INSERT INTO scripts(category_id,name,text,tags,source) VALUES($c,$n,$t,$tag,'audit'); SELECT last_insert_rowid();";
                ins.Parameters.AddWithValue("$c", cat);
                // The name is the first 16 UTF-16 characters of the text; for example, a
                // 40-character text gets a 16-character name.
                ins.Parameters.AddWithValue("$n", d.Text.Length <= 16 ? d.Text : d.Text.Substring(0, 16));
                ins.Parameters.AddWithValue("$t", d.Text);
                ins.Parameters.AddWithValue("$tag", product);
                sid = Convert.ToInt64(ins.ExecuteScalar());
            }
            using (var up = conn.CreateCommand())
            {
                up.CommandText = "UPDATE audit_drafts SET status='published', script_id=$s, updated_at=datetime('now','localtime') WHERE id=$id";
                up.Parameters.AddWithValue("$s", sid);
                up.Parameters.AddWithValue("$id", d.Id);
                up.ExecuteNonQuery();
            }
            tx.Commit();
        }

        var audio = "";
        // Audio is attached only when the voice was approved and the file still exists. This runs
        // after the commit, outside the transaction.
        if (d.VoiceOk && d.AudioPath.Length > 0 && File.Exists(d.AudioPath))
        {
            // For example, script 57 with take d12.wav gives s57.wav. The stored path is relative
            // to the audio library.
            audio = "s" + sid + Path.GetExtension(d.AudioPath);
            // Overwrite replaces any earlier file with the same name.
            File.Copy(d.AudioPath, Path.Combine(WorkspaceService.AudioDir, audio), true);
            using var a = conn.CreateCommand();
            a.CommandText = "UPDATE scripts SET audio_path=$a WHERE id=$id";
            a.Parameters.AddWithValue("$a", audio);
            a.Parameters.AddWithValue("$id", sid);
            a.ExecuteNonQuery();
        }
        LogService.Info("话术审核台：稿子 #" + d.Id + " 发布为话术 #" + sid + (audio.Length > 0 ? "（带配音）" : ""));
        return new { ok = true, id = d.Id, scriptId = sid, categoryId = cat, audioPath = audio };
    }
}
