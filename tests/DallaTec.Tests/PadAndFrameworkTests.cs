/*
 * Checks that publishing pads pushes the pad pool into a device's control queue on the pad track.
 * It also checks that a framework fetched from the stub server is reported by
 * FrameworkService.Status. Both tests first write their inputs to disk: a short silent clip in
 * PadDir, and a JSON framework file in the stubs folder. They then call the service and read
 * results back over HTTP or as JSON.
 */
using DallaTec.Data;
using Xunit;

namespace DallaTec.Tests;

// 垫音发布（进工作台控制队列）与框架快照
public class PadAndFrameworkTests
{
    static string U() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// xUnit creates a fresh instance per test, so TestEnv.Init runs before each one.
    /// </summary>
    public PadAndFrameworkTests() => TestEnv.Init();

    [Fact] // 28 垫音发布：垫音池逐条进控制队列（pad 轨），autoplay 再立刻垫一条
    public void PadPublishReachesControlQueue()
    {
        // Starts the studio HTTP server that the control route is read from later.
        TestEnv.Server();
        Directory.CreateDirectory(PadService.PadDir);
        using (var w = new BinaryWriter(File.Create(Path.Combine(PadService.PadDir, "pad_0.mp3"))))
        {
            // The header declares 8000 Hz, mono, 16-bit, with a byte rate of 16000. The 8000 zero
            // data bytes are 4000 samples, which is half a second of silence, saved under an .mp3
            // name.
            w.Write("RIFF"u8); w.Write(36 + 8000); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(8000);
            w.Write(new byte[8000]);
        }
        // A fresh device id keeps items from other tests out of this device's queue.
        string dev = "pad-dev-" + U();
        var r = TestEnv.J(PadService.PublishOrchestration("", dev, "api.pad.publish", true));
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        Assert.True(r.GetProperty("played").GetProperty("ok").GetBoolean());

        var (code, body) = TestEnv.Get("/api/studio/control?device=" + dev);
        Assert.Equal(200, code);
        var items = TestEnv.Json(body).GetProperty("data").EnumerateArray().ToList();
        var pads = items.Where(i => i.GetProperty("track").GetString() == "pad").ToList();
        // The number of pad-track items in the queue must match the count that the publish
        // reported.
        Assert.Equal(r.GetProperty("count").GetInt32(), pads.Count);
        Assert.All(pads, i => Assert.StartsWith(PadService.IdPrefix, i.GetProperty("id").GetString()));
        // The queue is also expected to hold at least one interact-track item.
        Assert.Contains(items, i => i.GetProperty("track").GetString() == "interact");
    }

    [Fact] // 35 框架快照：从替身（设置 framework_url）拉一份框架后，FrameworkSnapshot 报地址、来源、版本、主线
    public void FrameworkSnapshotReportsFetchedFramework()
    {
        // Stubs returns the stub server's base URL, and files under StubsDir are served beneath
        // it.
        string url = TestEnv.Stubs() + "/framework/live_framework.json";
        WorkspaceService.SetSetting("framework_url", url);
        var dir = Path.Combine(TestEnv.StubsDir, "framework");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "live_framework.json"), """{"version":"t-9.1","updated":"2026-12-01","outline":{"segments":["开场","讲品","催单"]}}""");
        // Blocks on RefreshAsync synchronously. The test expects true once the file is fetched.
        Assert.True(FrameworkService.RefreshAsync().GetAwaiter().GetResult());
        // Status is wrapped in an anonymous object and passed through TestEnv.J to get a
        // JsonElement with readable properties.
        var snap = TestEnv.J(new { ok = true, data = FrameworkService.Status() }).GetProperty("data");
        Assert.Equal(url, snap.GetProperty("url").GetString());
        Assert.Equal("云端", snap.GetProperty("source").GetString());
        Assert.Equal("t-9.1", snap.GetProperty("version").GetString());
        // The outline written above lists three segments.
        Assert.Equal(3, snap.GetProperty("segments").GetArrayLength());
    }
}
