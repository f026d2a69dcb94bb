/*
 * These tests call WorkspaceService and DataService methods directly, with the same JsonElement
 * argument shapes, across scripts and categories, devices, knowledge, reports, logs, audio assets,
 * backups, settings and cards. A builds arguments, Id reads "id" from a result, and S serializes a
 * result so that text can be found in it. Each test makes its own rows and then checks them by id
 * or by a distinctive text, usually in the order create, change, verify, delete.
 */
using System.Text.Json;
using DallaTec.Data;
using Xunit;

namespace DallaTec.Tests;

// 桥接方法（DataService.Invoke 的各个 case）按同样的参数映射直接调用其服务方法
public class WorkspaceBridgeTests
{
    static JsonElement A(object o) => JsonSerializer.SerializeToElement(o);
    static string S(object o) => JsonSerializer.Serialize(o, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    /// <summary>
    /// Reads the "id" property of a result as a long.
    /// </summary>
    static long Id(object r) => TestEnv.J(r).GetProperty("id").GetInt64();

    public WorkspaceBridgeTests() => TestEnv.Init();

    [Fact] // 10 话术与分类
    public void ScriptsAndCategoriesRoundTrip()
    {
        var ds = new DataService();
        long cat = Id(WorkspaceService.CategoryAdd(A(new { name = "测试分类A", grp = "测试组" })));
        long sid = Id(ds.AddScript(A(new { categoryId = cat, name = "开场", text = "欢迎来到直播间" })));
        ds.UpdateScript(A(new { id = sid, name = "开场", text = "欢迎大家" }));
        var list = TestEnv.J(ds.ListScripts(cat));
        Assert.Equal("欢迎大家", list[0].GetProperty("text").GetString());
        Assert.Contains("测试分类A", S(ds.GetCategoryTree()));
        WorkspaceService.CategoryRename(A(new { id = cat, name = "测试分类B" }));
        Assert.Contains("测试分类B", S(ds.GetCategoryTree()));
        ds.DeleteScript(A(new { id = sid }));
        // After deleting the only script, the category lists empty.
        Assert.Equal(0, TestEnv.J(ds.ListScripts(cat)).GetArrayLength());
        ds.AddScript(A(new { categoryId = cat, name = "x", text = "y" }));
        // ClearCategory must empty the category again after a new script is added.
        ds.ClearCategory(A(new { categoryId = cat }));
        Assert.Equal(0, TestEnv.J(ds.ListScripts(cat)).GetArrayLength());
    }

    [Fact] // 删分类不删话术：话术转为未归类
    public void DeletingACategoryKeepsItsScripts()
    {
        var ds = new DataService();
        long cat = Id(WorkspaceService.CategoryAdd(A(new { name = "临时分类" })));
        long sid = Id(ds.AddScript(A(new { categoryId = cat, name = "留下", text = "留下的话术" })));
        WorkspaceService.CategoryDelete(A(new { id = cat }));
        // Category id 0 lists uncategorized scripts, which is where the orphaned script must show
        // up.
        Assert.Contains(TestEnv.J(ds.ListScripts(0)).EnumerateArray(), s => s.GetProperty("id").GetInt64() == sid);
        // A whitespace-only category name returns ok false.
        Assert.False(TestEnv.J(WorkspaceService.CategoryAdd(A(new { name = " " }))).GetProperty("ok").GetBoolean());
    }

    [Fact] // 11 设备与概览
    public void DevicesSyncAndOverview()
    {
        var ds = new DataService();
        long dev = Id(WorkspaceService.DeviceAdd(A(new { name = "手机1", platform = "抖音" })));
        WorkspaceService.DeviceSync(A(new { id = dev }));
        var d = TestEnv.J(ds.GetDevices()).EnumerateArray().First(x => x.GetProperty("id").GetInt64() == dev);
        // After DeviceSync the device reads online, and the sync log records the manual trigger.
        Assert.Equal("online", d.GetProperty("status").GetString());
        Assert.Contains("手动触发同步", S(WorkspaceService.SyncLogs()));
        WorkspaceService.DeviceRename(A(new { id = dev, name = "手机改名" }));
        Assert.Contains("手机改名", S(ds.GetDevices()));
        // Adding a knowledge row guarantees the stats count is above zero whatever else the
        // database holds.
        ds.AddKnowledge(A(new { title = "统计用", content = "一条" }));
        Assert.True(TestEnv.J(ds.Stats()).GetProperty("knowledge").GetInt64() > 0);
        WorkspaceService.DeviceDelete(A(new { id = dev }));
        Assert.DoesNotContain("手机改名", S(ds.GetDevices()));
        var tele = TestEnv.J(ds.GetTelemetry());
        Assert.True(tele.GetProperty("cpu").GetDouble() >= 0);
    }

    [Fact] // 12 知识库与复盘报告
    public void KnowledgeSearchImportAndReports()
    {
        var ds = new DataService();
        long kid = Id(ds.AddKnowledge(A(new { title = "核销规则", content = "到店出示券码核销", kind = "doc" })));
        // Searching by a word found only in the content must still return the row's title.
        Assert.Contains("核销规则", S(WorkspaceService.KnowledgeSearch("券码", "")));
        WorkspaceService.UpdateKnowledge(A(new { id = kid, title = "核销规则2", content = "到店核销", kind = "doc" }));
        Assert.Contains("核销规则2", S(ds.GetKnowledge()));
        WorkspaceService.DeleteKnowledge(kid);
        Assert.DoesNotContain("核销规则2", S(ds.GetKnowledge()));

        var csv = Path.Combine(TestEnv.DataDir, "kb.csv");
        // Each CSV row is title, content, kind; two rows should give a count of 2.
        File.WriteAllText(csv, "营业时间,每天十点到晚上十点,doc\n停车,门口可免费停车,quick\n");
        Assert.Equal(2, TestEnv.J(WorkspaceService.KnowledgeImport(csv)).GetProperty("count").GetInt32());
        // The same path with a .pdf extension returns ok false.
        Assert.False(TestEnv.J(WorkspaceService.KnowledgeImport(Path.ChangeExtension(csv, ".pdf"))).GetProperty("ok").GetBoolean());

        long rid = Id(WorkspaceService.GenerateReport());
        Assert.Contains(TestEnv.J(ds.ListReports()).EnumerateArray(), r => r.GetProperty("id").GetInt64() == rid);
        WorkspaceService.DeleteReport(rid);
        Assert.DoesNotContain(TestEnv.J(ds.ListReports()).EnumerateArray(), r => r.GetProperty("id").GetInt64() == rid);
    }

    [Fact] // 16 日志
    public void LogRecentAndClear()
    {
        LogService.Info("日志测试一条");
        // Recent(50) reads the latest entries, and Clear must remove the one just written.
        Assert.Contains("日志测试一条", S(LogService.Recent(50)));
        LogService.Clear();
        Assert.DoesNotContain("日志测试一条", S(LogService.Recent(50)));
    }

    [Fact] // 25 音频素材：保存、归档成话术、退回、删除
    public void AudioSaveArchiveUnarchiveDelete()
    {
        var ds = new DataService();
        // 400 zero bytes in base64, enough to make a non-empty audio file.
        var data = Convert.ToBase64String(new byte[400]);
        var saved = TestEnv.J(WorkspaceService.SaveAudioFile(A(new { name = "cut1.wav", data })));
        Assert.True(File.Exists(saved.GetProperty("path").GetString()));
        long cat = Id(WorkspaceService.CategoryAdd(A(new { name = "剪辑" })));
        var arc = TestEnv.J(WorkspaceService.ArchiveAudio(A(new { name = "cut2.wav", data, scriptName = "剪辑二", categoryId = cat })));
        Assert.Contains("剪辑二", S(ds.ListScripts(cat)));
        // An archived clip becomes a script and leaves the asset list.
        Assert.DoesNotContain("cut2.wav", S(WorkspaceService.ListAudioAssets()));
        WorkspaceService.UnarchiveAudio(A(new { path = arc.GetProperty("path").GetString() }));
        // Unarchiving removes the script and puts the file back among the assets.
        Assert.Equal(0, TestEnv.J(ds.ListScripts(cat)).GetArrayLength());
        Assert.Contains("cut2.wav", S(WorkspaceService.ListAudioAssets()));
        // A path outside the app's audio files is refused, while the saved file can be deleted.
        Assert.False(TestEnv.J(WorkspaceService.DeleteAudio(A(new { path = "/etc/hostname" }))).GetProperty("ok").GetBoolean());
        Assert.True(TestEnv.J(WorkspaceService.DeleteAudio(A(new { path = saved.GetProperty("path").GetString() }))).GetProperty("ok").GetBoolean());
        // Empty data is refused.
        Assert.False(TestEnv.J(WorkspaceService.SaveAudioFile(A(new { name = "x.wav", data = "" }))).GetProperty("ok").GetBoolean());
    }

    [Fact] // 25 备份包导出后导入能把数据带回来
    public void ExportBackupThenImportRestoresData()
    {
        var ds = new DataService();
        long kid = Id(ds.AddKnowledge(A(new { title = "备份前的知识", content = "内容" })));
        // The zip goes into a bk subfolder under the test data directory.
        var zip = Path.Combine(TestEnv.DataDir, "bk", "b.zip");
        Assert.StartsWith("ok:", WorkspaceService.ExportBackup(zip));
        WorkspaceService.DeleteKnowledge(kid);
        Assert.True(TestEnv.J(WorkspaceService.ImportBackup(zip)).GetProperty("ok").GetBoolean());
        Assert.Contains("备份前的知识", S(ds.GetKnowledge()));
        // Importing from a missing file returns ok false.
        Assert.False(TestEnv.J(WorkspaceService.ImportBackup(zip + ".missing")).GetProperty("ok").GetBoolean());
    }

    [Fact] // 29 设置：密钥类设置落库加密、读回明文
    public void SettingsSetAndGet()
    {
        // Sets a plain setting and a key-type setting in one call.
        WorkspaceService.SettingsSet(A(new { hw_accel = "1", deepseek_api_key = "sk-test-123" }));
        var all = TestEnv.J(WorkspaceService.SettingsGet());
        Assert.Equal("1", all.GetProperty("hw_accel").GetString());
        Assert.Equal("sk-test-123", all.GetProperty("deepseek_api_key").GetString());
        Assert.Equal("sk-test-123", WorkspaceService.GetSetting("deepseek_api_key"));
    }

    [Fact] // 37 用户与卡密
    public void CardsCreateAndList()
    {
        var r = TestEnv.J(WorkspaceService.CardsCreate(A(new { plan = "月卡", count = 3, remark = "测试批次" })));
        var codes = r.GetProperty("codes").EnumerateArray().Select(c => c.GetString()).ToList();
        // Three codes are requested, and all three must differ.
        Assert.Equal(3, codes.Distinct().Count());
        var listed = S(WorkspaceService.CardsList());
        Assert.All(codes, c => Assert.Contains(c!, listed));
        // UsersList must return a JSON array, even if it is empty.
        Assert.Equal(JsonValueKind.Array, TestEnv.J(WorkspaceService.UsersList()).ValueKind);
    }
}
