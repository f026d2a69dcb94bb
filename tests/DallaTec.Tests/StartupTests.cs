/*
 * Covers the non-UI startup sequence and two background services. The first test runs branding,
 * the settings store, auto-start, directories, knowledge cleanup and the framework fetch in the
 * app's order, then restores the fetch address. The second waits for the state service to write a
 * dirty section to disk and for the relay outbox to resend a queued request. Both tests poll with
 * Until instead of fixed sleeps, because the work happens on background threads.
 */
using System.Text.Json;
using DallaTec.Data;
using Xunit;

namespace DallaTec.Tests;

// 程序启动：App.OnStartup 里不碰界面的几步，以及启动后在后台干活的状态落盘、中继补传
public class StartupTests
{
    /// <summary>
    /// Eight hex characters of a fresh Guid, used so each run's rows, keys and files don't collide
    /// with earlier ones in the shared data directory.
    /// </summary>
    static string U() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Polls every 100 ms until the condition holds or the deadline passes, then evaluates it once
    /// more, so a condition that becomes true right at the deadline still counts.
    /// </summary>
    static bool Until(Func<bool> ok, int sec)
    {
        var end = DateTime.UtcNow.AddSeconds(sec);
        while (!ok() && DateTime.UtcNow < end) Thread.Sleep(100);
        return ok();
    }

    [Fact] // 1 App.OnStartup 的非界面步骤，按程序的顺序：品牌 → 设置库 → 开机自启 → 目录 → 知识库自愈 → 框架服务
    public void StartupStepsRunInAppOrder()
    {
        BrandProvider.BootstrapForApp();
        Assert.False(string.IsNullOrWhiteSpace(BrandProvider.Current.AgentId));
        Assert.Equal("", BrandProvider.Current.LicensePublicKey);   // 验签只认内置公钥

        // AppDb.Init is called again on the directory TestEnv already set up, mirroring the app's
        // own startup call.
        TestEnv.Init();
        AppDb.Init(TestEnv.DataDir);
        // The default "1" applies only when the setting was never stored, so a fresh data
        // directory reads as enabled.
        var autoStart = WorkspaceService.GetSetting("auto_start", "1");
        Assert.Equal("1", autoStart);   // 默认开
        // Any value other than "0" counts as enabled.
        AutoStart.Apply(autoStart != "0");

        var made = WorkspaceService.EnsureDirs();
        Assert.NotNull(made);
        Assert.True(Directory.Exists(WorkspaceService.AudioDir));

        // The insert and last_insert_rowid run in one command on one connection, so the id
        // returned belongs to this row. SQLite returns it as a long.
        long kid;
        using (var c = AppDb.Open())
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO knowledge(title,content,kind) VALUES($t,'这个应该是甜的吧，可能要问问客服。','quick'); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$t", "甜不甜" + U());
            kid = (long)cmd.ExecuteScalar()!;
        }
        // Sanitize returns how many rows it rewrote. The row inserted above guarantees at least
        // one.
        Assert.True(KnowledgeGuard.Sanitize() >= 1);
        using (var c = AppDb.Open())
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT content FROM knowledge WHERE id=" + kid;
            var fixedText = (string)cmd.ExecuteScalar()!;
            Assert.DoesNotContain("问问客服", fixedText);
        }

        // 框架服务：拉取地址走设置 framework_url，启动后在后台拉一次（指向本机小服务）
        using var feed = new LoopbackHttp(_ => (404, Array.Empty<byte>(), "text/plain"));
        // The previous address is saved so the finally block can put it back.
        var before = WorkspaceService.GetSetting("framework_url", "");
        try
        {
            WorkspaceService.SetSetting("framework_url", feed.Url + "live_framework.json");
            FrameworkService.Start();
            // The fetch runs in the background after Start, so the test waits up to 10 s for the
            // loopback feed to see a request.
            Assert.True(Until(() => feed.Requests.Count > 0, 10));
            Assert.Equal("/live_framework.json", feed.Requests[0].path);
            // The feed answers every request with 404, and the service is expected to record that
            // status in LastNote.
            Assert.True(Until(() => FrameworkService.LastNote.Contains("404"), 5));
        }
        finally
        {
            // 还原（原来是默认外网地址就改指本机关闭的口，测试里不出 127.0.0.1）
            var keep = before.Length > 0 && before != FrameworkService.DefaultUrl;
            // For example, if the saved value was DefaultUrl or empty, keep is false and the
            // setting is pointed at port 9 on loopback, where nothing listens. Any other saved
            // value is restored as it was.
            WorkspaceService.SetSetting("framework_url", keep ? before : "http://127.0.0.1:9/live_framework.json");
        }
    }

    [Fact] // 60 启动后的后台服务：StudioState 把标脏的分区落盘；RelayOutbox 把积压的中继请求补发出去
    public void BackgroundServicesPersistAndResend()
    {
        TestEnv.Init();
        var key = "t_" + U();
        // Registration supplies a callback that produces the section's content when it is saved.
        // Writes is read before MarkDirty so the wait below sees only the write this test caused.
        StudioState.Init();
        StudioState.Register(key, () => new { n = 42, who = key });
        var writes = StudioState.Writes;
        StudioState.MarkDirty(key);
        Assert.True(Until(() => StudioState.Writes > writes, 10));
        var file = Path.Combine(TestEnv.DataDir, "studio_state.json");
        // The file on disk holds one property per registered key, so the section's n field is read
        // back under its key.
        using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
            Assert.Equal(42, doc.RootElement.GetProperty(key).GetProperty("n").GetInt32());
        Assert.Equal(key, StudioState.Get(key)!.Value.GetProperty("who").GetString());
        // An unregistered key gives null, not an empty element.
        Assert.Null(StudioState.Get("missing_" + key));

        using var relay = new LoopbackHttp(_ => (200, "{\"ok\":true}"u8.ToArray(), "application/json"));
        var box = Path.Combine(TestEnv.DataDir, "relay_outbox");
        Directory.CreateDirectory(box);
        var item = Path.Combine(box, "r_" + U() + ".json");
        // A queued item is a JSON file holding url, method and body. The url points at the
        // loopback relay.
        File.WriteAllText(item, JsonSerializer.Serialize(new { url = relay.Url + "relay/script/reference", method = "POST", body = "{\"a\":1}" }));
        RelayOutbox.Start();
        // The item file disappears once the outbox has sent it. The 20 s limit covers the
        // service's retry cycle.
        Assert.True(Until(() => !File.Exists(item), 20));
        // Single also proves the item was sent exactly once.
        var got = relay.Requests.Single();
        Assert.Equal(("POST", "/relay/script/reference", "{\"a\":1}"), (got.method, got.path, got.body));
        // The outbox attaches the stored relay_key setting to the resent request.
        Assert.Equal(WorkspaceService.GetSetting("relay_key", ""), got.relayKey);   // 带中转凭据
    }
}
