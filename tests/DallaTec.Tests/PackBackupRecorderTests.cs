/*
 * Tests script-pack sync against the server started by TestEnv.Stubs, database backup and restore,
 * and the recorder's ingest paths. Each test calls service entry points with JSON arguments and
 * reads back JSON results. A builds argument elements, J turns results into readable elements, and
 * U adds a random suffix so names and texts from earlier runs stay distinct. Recorder tests write
 * their own WAV files with Wav and hand the paths to the service.
 */
using System.Text.Json;
using DallaTec.Data;
using Xunit;

namespace DallaTec.Tests;

// 话术包同步（经 NAS 替身）、备份恢复、录音台
public class PackBackupRecorderTests
{
    /// <summary>
    /// Serializes an anonymous object into the JsonElement form that the service methods take as
    /// arguments.
    /// </summary>
    static JsonElement A(object o) => JsonSerializer.SerializeToElement(o);
    static JsonElement J(object o) => TestEnv.J(o);
    /// <summary>
    /// Takes the first eight hex digits of a fresh GUID. The "N" format has no hyphens. The result
    /// is used as a per-run suffix.
    /// </summary>
    static string U() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// xUnit builds a new instance for each test, so TestEnv.Init runs before every test.
    /// </summary>
    public PackBackupRecorderTests() => TestEnv.Init();

    /// <summary>
    /// Creates a category with a random name in group 包组 and adds one script per text. With no
    /// texts it returns an empty category, which the E_EMPTY check depends on.
    /// </summary>
    static long NewCategory(params string[] texts)
    {
        var ds = new DataService();
        long cat = J(WorkspaceService.CategoryAdd(A(new { name = "包测试" + U(), grp = "包组" }))).GetProperty("id").GetInt64();
        foreach (var t in texts) ds.AddScript(A(new { categoryId = cat, name = "条目", text = t }));
        return cat;
    }

    // 写一段 16 位单声道 WAV：amp=0 为静音
    static string Wav(string path, double sec, double amp)
    {
        const int rate = 16000;
        // The sample count comes from the duration: 1.0 s gives 16000 samples and 32000 data
        // bytes.
        int n = (int)(rate * sec);
        using var w = new BinaryWriter(File.Create(path));
        // This is a 44-byte PCM header. The RIFF size counts the 36 header bytes after that field
        // plus the data. It is followed by a format chunk of length 16, format 1 (PCM) and one
        // channel.
        w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        // The byte rate is rate*2 and the block align is 2 because each mono sample takes two
        // bytes. The data chunk length is n*2.
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(n * 2);
        // Writes a 440 Hz sine scaled by amp into the 16-bit range. With amp 0 every sample is
        // zero.
        for (int i = 0; i < n; i++) w.Write((short)(amp * 32767 * Math.Sin(2 * Math.PI * 440 * i / rate)));
        return path;
    }

    [Fact] // 13 话术包：打包 → 提交 → 删掉一条 → 拉回
    public void PackBuildSubmitPullRoundTrip()
    {
        TestEnv.Stubs();
        var ds = new DataService();
        long cat = NewCategory("欢迎来到直播间" + U(), "今天福利多" + U());
        var built = J(PackSyncService.BuildPackFromArgs(A(new { categoryId = cat })));
        // The built pack holds exactly the two scripts added by NewCategory.
        Assert.Equal(2, built.GetProperty("count").GetInt32());

        var sub = J(PackSyncService.SubmitFromArgs(A(new { categoryId = cat })));
        Assert.True(sub.GetProperty("ok").GetBoolean(), sub.ToString());
        var list = J(ds.ListScripts(cat));
        // After a submit, every script in the category is expected to be in syncState "synced".
        Assert.All(list.EnumerateArray(), s => Assert.Equal("synced", s.GetProperty("syncState").GetString()));

        // Deleting one script leaves the pull exactly one row to restore. So inserted is 1, while
        // the category ends with 2 scripts, all stamped with the submitted version.
        ds.DeleteScript(A(new { id = list[0].GetProperty("id").GetInt64() }));
        var pull = J(PackSyncService.PullFromArgs(A(new { packId = sub.GetProperty("packId").GetString() })));
        Assert.True(pull.GetProperty("ok").GetBoolean(), pull.ToString());
        Assert.Equal(cat, pull.GetProperty("categoryId").GetInt64());
        Assert.Equal(1, pull.GetProperty("inserted").GetInt32());
        list = J(ds.ListScripts(cat));
        Assert.Equal(2, list.GetArrayLength());
        Assert.All(list.EnumerateArray(), s => Assert.Equal(sub.GetProperty("version").GetInt32(), s.GetProperty("packVersion").GetInt32()));
    }

    [Fact] // 后台提交：排队 → 状态轮询到完成；NAS 已有版本时版本号递增
    public void BackgroundSubmitReportsJobAndBumpsVersion()
    {
        TestEnv.Stubs();
        long cat = NewCategory("第一版" + U());
        int v1 = J(PackSyncService.SubmitFromArgs(A(new { categoryId = cat }))).GetProperty("version").GetInt32();
        // A version already exists on the NAS from the first submit, so the background job should
        // report v1 + 1.
        long job = J(PackSyncService.SubmitBackgroundFromArgs(A(new { categoryId = cat }))).GetProperty("jobId").GetInt64();
        JsonElement st = default;
        // Polls at most 100 times with 100 ms sleeps, which is about ten seconds, and stops early
        // on either terminal state. If the job never finishes, the last status read is the one
        // asserted.
        for (int i = 0; i < 100; i++)
        {
            st = J(PackSyncService.GetStatusFromArgs(A(new { jobId = job }))).GetProperty("job");
            if (st.GetProperty("state").GetString() is "done" or "failed") break;
            Thread.Sleep(100);
        }
        Assert.Equal("done", st.GetProperty("state").GetString());
        Assert.Equal(v1 + 1, st.GetProperty("version").GetInt32());
    }

    [Fact] // 拉一个 NAS 上没有的包；空分类不提交
    public void PullUnknownPackAndEmptySubmitFail()
    {
        TestEnv.Stubs();
        // Uses a random pack id that was never submitted.
        var pull = J(PackSyncService.PullFromArgs(A(new { packId = "cat_none" + U() })));
        Assert.Equal("E_NOT_FOUND", pull.GetProperty("code").GetString());
        var sub = J(PackSyncService.SubmitFromArgs(A(new { categoryId = NewCategory() })));
        Assert.Equal("E_EMPTY", sub.GetProperty("code").GetString());
    }

    [Fact] // 54 话术包路由：状态 + 手机提交
    public void PackRoutes()
    {
        TestEnv.Stubs();
        long cat = NewCategory("手机提交" + U());
        // Sends the same submit through the HTTP route the phone uses. The status route then lists
        // categories, and the test picks its own one by id.
        var (code, body) = TestEnv.Post("/api/studio/pack/submit", new { categoryId = cat });
        Assert.Equal(200, code);
        Assert.True(TestEnv.Json(body).GetProperty("ok").GetBoolean(), body);
        (code, body) = TestEnv.Get("/api/studio/pack/status");
        var mine = TestEnv.Json(body).GetProperty("categories").EnumerateArray().Single(c => c.GetProperty("id").GetInt64() == cat);
        Assert.Equal("synced", mine.GetProperty("state").GetString());
    }

    [Fact] // 42 备份：立即备份 → 列表 → 恢复把删掉的数据带回来
    public void BackupNowListRestore()
    {
        var ds = new DataService();
        var text = "备份标记" + U();
        long cat = NewCategory(text);
        var b = J(BackupService.BackupNow());
        Assert.True(b.GetProperty("ok").GetBoolean(), b.ToString());
        // Only the file name is compared, because the list items carry names while BackupNow
        // returns a full path.
        var name = Path.GetFileName(b.GetProperty("path").GetString()!);
        Assert.Contains(J(BackupService.ListBackups()).GetProperty("items").EnumerateArray(), i => i.GetProperty("name").GetString() == name);

        // Clearing the category empties it, so the restore has something observable to bring back.
        ds.ClearCategory(A(new { categoryId = cat }));
        Assert.Equal(0, J(ds.ListScripts(cat)).GetArrayLength());
        var r = J(BackupService.Restore(A(new { name })));
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        Assert.Equal(text, J(ds.ListScripts(cat))[0].GetProperty("text").GetString());
    }

    [Fact]
    public void RestoreOfMissingFileFails()
    {
        // The name points to no existing backup file, so the restore must report ok false.
        var r = J(BackupService.Restore(A(new { name = "zalmetix_backup_none_" + U() + ".zip" })));
        Assert.False(r.GetProperty("ok").GetBoolean());
    }

    [Fact] // 38 录音台：配置可读（无声卡时设备为空）；收录一段 WAV 成话术，OpenInScripts 指回同一条
    public void RecorderConfigAndAutoIngest()
    {
        Assert.True(J(RecorderService.ConfigGet()).GetProperty("ok").GetBoolean());
        var src = Wav(Path.Combine(TestEnv.DataDir, "take_" + U() + ".mp3"), 1.0, 0.5);   // 其实是 WAV
        var r = J(RecorderService.AutoIngest(A(new { path = src, text = "录的开场白" })));
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        Assert.StartsWith("rec/", r.GetProperty("rel").GetString());
        Assert.EndsWith(".wav", r.GetProperty("rel").GetString());   // 收进来的那份改对扩展名
        Assert.True(File.Exists(src));                                // 用户的原文件不动
        // The clip lasts 1.0 s, so the reported duration must fall within 0.9–1.1 s.
        Assert.InRange(r.GetProperty("sec").GetDouble(), 0.9, 1.1);
        // OpenInScripts maps the stored relative path back to the script row that AutoIngest
        // created.
        var open = J(RecorderService.OpenInScripts(A(new { rel = r.GetProperty("rel").GetString() })));
        Assert.Equal(r.GetProperty("id").GetInt64(), open.GetProperty("id").GetInt64());

        // 录音台里已有同名 .wav：收录另一条起错扩展名的录音时不许盖掉它
        Directory.CreateDirectory(RecorderService.RecDir);
        // Places a 0.6 s stem.wav in RecDir and then ingests stem.mp3. Correcting the extension to
        // .wav would land on the same name, so the byte comparison shows the older file survives.
        var stem = Path.Combine(RecorderService.RecDir, "dup_" + U());
        var other = File.ReadAllBytes(Wav(stem + ".wav", 0.6, 0.3));
        Assert.True(J(RecorderService.AutoIngest(A(new { path = Wav(stem + ".mp3", 1.0, 0.5) }))).GetProperty("ok").GetBoolean());
        Assert.Equal(other, File.ReadAllBytes(stem + ".wav"));
    }

    [Fact] // 静音录音不收
    public void AutoIngestRejectsSilence()
    {
        // amp 0 produces one second of zero-valued samples.
        var src = Wav(Path.Combine(TestEnv.DataDir, "silent_" + U() + ".wav"), 1.0, 0);
        var r = J(RecorderService.AutoIngest(A(new { path = src })));
        Assert.False(r.GetProperty("ok").GetBoolean());
    }

    [Fact] // 真人素材包收进录音台，第二次跳过已收的
    public void DevpackAdoptSkipsAdopted()
    {
        // The seed file goes into the clean subfolder of SeedVoiceDir. The test names it by file
        // name only in the files argument.
        var dir = Path.Combine(WorkspaceService.SeedVoiceDir, "clean");
        Directory.CreateDirectory(dir);
        var fn = "seed_" + U() + ".wav";
        Wav(Path.Combine(dir, fn), 0.8, 0.4);
        var first = J(RecorderService.DevpackAdopt(A(new { files = new[] { fn } })));
        Assert.Equal(1, first.GetProperty("adopted").GetInt32());
        // A second adopt of the same name is counted as skipped instead of being adopted again.
        var second = J(RecorderService.DevpackAdopt(A(new { files = new[] { fn } })));
        Assert.Equal(1, second.GetProperty("skipped").GetInt32());
    }
}
