using System.Net.Http.Headers;
using System.Text.Json;
using DallaTec.Data;
using DallaTec.Stubs;
using Xunit;

namespace DallaTec.Tests;

// 工作台服务：原生播放器代理（经播放器替身）、商品货架与卡位、对齐、权重/鲜度/管线路由、频道场景角标
public class StudioServerMediaTests
{
    /// <summary>
    /// Every test class shares the one server started by TestEnv.
    /// </summary>
    public StudioServerMediaTests() => TestEnv.Server();

    static string U() => Guid.NewGuid().ToString("N")[..6];
    static JsonElement Get(string p) => TestEnv.Json(TestEnv.Get(p).body);
    static JsonElement Post(string p, object b) => TestEnv.Json(TestEnv.Post(p, b).body);

    // 一台播放器替身（服务 C3），轮询工作台 /state；等工作台记住它的端口
    static (IDisposable host, int port) Player(string channel)
    {
        int port = TestEnv.FreePort();
        var host = PlayerStandIn.Start(port, TestEnv.Url("/state"), channel);
        var until = DateTime.UtcNow.AddSeconds(10);
        // Waits up to 10 s for the pool response to include items, which shows the server has
        // recorded this player. The method returns after the timeout even if that never happens.
        while (DateTime.UtcNow < until && !Get("/api/studio/ambience/pool?channel=" + channel).TryGetProperty("items", out _))
            Thread.Sleep(100);
        return (host, port);
    }

    static string TempFile(string ext, int size = 64)
    {
        var f = Path.Combine(TestEnv.DataDir, "media_" + U() + ext);
        var b = new byte[size];
        // Random is seeded with the size, so files of the same size get the same bytes. Only the
        // unique name tells them apart.
        new Random(size).NextBytes(b);
        File.WriteAllBytes(f, b);
        return f;
    }

    static JsonElement PlayerCmd(int port, object cmd)
    {
        using var r = TestEnv.Http.PostAsync("http://127.0.0.1:" + port + "/cmd",
            new StringContent(JsonSerializer.Serialize(cmd), System.Text.Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
        return TestEnv.Json(r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    [Fact] // 56 本机播放器进程表：7101-7108 逐个报登记与监听
    public void PlayerProcsListsAllPorts()
    {
        var r = Get("/api/studio/player/procs");
        Assert.True(r.GetProperty("ok").GetBoolean());
        var ports = r.GetProperty("procs").EnumerateArray().Select(p => p.GetProperty("port").GetInt32()).ToList();
        // The list covers exactly ports 7101 to 7108, in order, one entry per port.
        Assert.Equal(Enumerable.Range(7101, 8), ports);
        Assert.Equal("", r.GetProperty("exe").GetString());   // 这里没装 liveplayer.exe
    }

    [Fact] // 50 待机音频经播放器代理：地址改写成工作台的，音频按 Range 透传
    public void AmbienceProxiesThroughPlayer()
    {
        var (host, port) = Player("C3");
        using var _ = host;
        var audio = TempFile(".m4a", 300);
        Assert.Single(PlayerCmd(port, new { cmd = "asset-add", files = new[] { audio } }).GetProperty("asset_add").GetProperty("added").EnumerateArray());

        var now = Get("/api/studio/ambience/now?channel=C3");
        var id = now.GetProperty("asset_id").GetString()!;
        // The url returned points at the server's own port and audio route, not at the player's.
        Assert.Contains(":" + TestEnv.Server() + "/api/studio/ambience/audio/" + id, now.GetProperty("url").GetString());
        // a_speaking=1 makes the response silent.
        Assert.True(Get("/api/studio/ambience/now?channel=C3&a_speaking=1").GetProperty("silent").GetBoolean());

        using var req = new HttpRequestMessage(HttpMethod.Get, TestEnv.Url("/api/studio/ambience/audio/" + id + "?channel=C3"));
        // Range 10-19 is inclusive, so it asks for 10 bytes.
        req.Headers.Range = new RangeHeaderValue(10, 19);
        using var resp = TestEnv.Http.Send(req);
        Assert.Equal(206, (int)resp.StatusCode);
        // The 206 body must equal bytes 10 through 19 of the source file, which shows the server
        // passes the range through to the player.
        Assert.Equal(File.ReadAllBytes(audio).Skip(10).Take(10), resp.Content.ReadAsByteArrayAsync().Result);
    }

    [Fact] // 没有播放器的频道：静音回 no_player
    public void AmbienceWithoutPlayerIsSilent()
    {
        // A random channel name has no player, so the server doesn't try to proxy.
        var r = Get("/api/studio/ambience/now?channel=N" + U());
        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.Equal("no_player", r.GetProperty("haName").GetString());
    }

    [Fact] // action/src/ab_enable 口径（换 B 池）到播放器前统一成 cmd 口径
    public void MediaAbOtherDialectReachesPlayer()
    {
        var (host, port) = Player("C3");
        using var _ = host;
        // The request uses the other field names, ab_enable and a slot-label map. The server
        // converts them to the player's cmd form before forwarding.
        var r = Post("/api/studio/media/ab", new { channel = "C3", ab_enable = false, ab_slot_label_set = new Dictionary<string, string> { ["0"] = "特写" } });
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.False(r.GetProperty("state").GetProperty("ab").GetProperty("enable").GetBoolean());
        var st = TestEnv.Json(TestEnv.Http.GetStringAsync("http://127.0.0.1:" + port + "/status").Result);
        Assert.Equal("workbench", st.GetProperty("ab").GetProperty("track").GetString());
    }

    [Fact] // 播放器有 B 轨、盘上没有 → 写盘；再对一次就一致、不再写
    public void MediaEnsureWritesPlayerConfigOnce()
    {
        var (host, port) = Player("C3");
        using var _ = host;
        var clip = TempFile(".mp4");
        // Gives the player a B track that exists only in its memory, so the server finds the
        // player and the disk config out of step.
        PlayerCmd(port, new { cmd = "ab", b_explicit = new[] { clip }, b_tag = "t" + U() });

        var first = Post("/api/studio/media/ensure", new { channel = "C3" });
        Assert.Equal("to_disk", first.GetProperty("src").GetString());
        // The config is written under DataDir/player/<player port>/config.json, and its B file
        // list begins with the clip set above.
        var cfg = TestEnv.Json(File.ReadAllText(Path.Combine(TestEnv.DataDir, "player", port.ToString(), "config.json")));
        Assert.Equal(clip, cfg.GetProperty("ab_b_files")[0].GetString());

        // Once disk and player agree, the second call does not report to_disk, and the disk state
        // shows the B track present.
        var again = Post("/api/studio/media/ensure", new { channel = "C3" });
        Assert.Equal("", again.GetProperty("src").GetString());
        Assert.True(again.GetProperty("state").GetProperty("disk").GetProperty("ab").GetBoolean());
    }

    [Fact] // 58 手机货架上传 → 商品清单（福袋不算商品）
    public void ProductUploadShowsInList()
    {
        var name = "测试牛排" + U();
        // no_side=1 is set on the query string. The list mixes one real product with one lucky-bag
        // entry.
        var up = Post("/api/studio/product/upload?no_side=1", new
        {
            channel = "pc" + U(), shop = "门店", list = new object[] { new { name, salePrice = "99" }, new { name = "【直播福袋】" + U() } },
        });
        Assert.True(up.GetProperty("ok").GetBoolean());
        // The lucky-bag entry is counted as lottery, not as a product.
        Assert.Equal(1, up.GetProperty("lottery").GetInt32());

        var list = Get("/api/studio/product/list").GetProperty("products").EnumerateArray().ToList();
        // salePrice from the shelf upload appears as price in the product list.
        Assert.Contains(list, p => p.GetProperty("name").GetString() == name && p.GetProperty("price").GetString() == "99");
        Assert.DoesNotContain(list, p => p.GetProperty("name").GetString()!.Contains("直播福袋"));
    }

    [Fact] // 没有商品列表的上传被拒
    public void ProductUploadWithoutListIsRejected()
    {
        var r = Post("/api/studio/product/upload?no_side=1", new { channel = "x" });
        Assert.False(r.GetProperty("ok").GetBoolean());
    }

    [Fact] // 工作台商品卡：dry 只校验不落库；价格不是数字拒收；保存后 download 能看到
    public void ProductSaveDryThenReal()
    {
        var name = "测试腊肠" + U();
        // With dry=1 nothing is stored. Of the two cards, only the one with a non-numeric price is
        // rejected.
        var dry = Post("/api/studio/product/save?dry=1", new { products = new object[] { new { name, price = "39.9" }, new { name = "坏价" + U(), price = "便宜" } } });
        Assert.True(dry.GetProperty("dry").GetBoolean());
        Assert.Single(dry.GetProperty("rejected").EnumerateArray());
        bool InCards() => Get("/api/studio/product/download").GetProperty("products").EnumerateArray().Any(p => p.GetProperty("name").GetString() == name);
        Assert.False(InCards());

        // A single card object, not a products array, is also accepted, and a new name is saved
        // with action "add".
        var real = Post("/api/studio/product/save", new { name, price = "39.9" });
        Assert.Equal("add", real.GetProperty("saved")[0].GetProperty("action").GetString());
        Assert.True(InCards());
    }

    [Fact] // 48 同步下发里的商品对齐：货架品对上卡位；没有启用的话术分类就不算齐
    public void SyncAlignmentMatchesShelfToCard()
    {
        var name = "测试鸭脖" + U();
        Post("/api/studio/product/upload?no_side=1", new { channel = "al" + U(), list = new[] { new { name, price = "19" } } });
        // The card is saved with only a name, so it matches the shelf item by name.
        Post("/api/studio/product/save", new { name });

        var item = Get("/api/studio/sync/state").GetProperty("alignment").GetProperty("items").EnumerateArray()
            .Single(x => x.GetProperty("name").GetString() == name);
        // A card slot above zero means the shelf item found its card.
        Assert.True(item.GetProperty("cardSlot").GetInt32() > 0);
        // 卡位已对上：齐不齐只看有没有启用的话术分类（后台对账可能刚建了分类）
        Assert.Equal(item.GetProperty("categoryEnabled").GetBoolean(), item.GetProperty("aligned").GetBoolean());
        Assert.True(Get("/api/studio/product/check").GetProperty("shelfCount").GetInt32() >= 1);
    }

    [Fact] // 59 权重 / 评分分组 / 鲜度计划 / 管线
    public void WeightScoreFreshnessPipelineRoutesAnswer()
    {
        Assert.Equal(200, TestEnv.Get("/api/studio/weight/list?channel=C1").status);
        // The simulate route is given n and seed parameters, and only its 200 status is checked.
        Assert.Equal(200, TestEnv.Get("/api/studio/weight/simulate?n=50&seed=1").status);
        Assert.Equal(200, TestEnv.Get("/api/studio/score/groups").status);
        Assert.Equal(200, TestEnv.Get("/api/studio/freshness/plan?ratio=0.3").status);
        var name = "测试豆干" + U();
        // The same name is sent twice, but the pipeline runs once, for that one product.
        var run = Post("/api/studio/pipeline/run", new { products = new[] { name, name } });
        Assert.Equal(1, run.GetProperty("ran").GetInt32());   // 同名只排一次
        Assert.Equal(name, run.GetProperty("results")[0].GetProperty("product").GetString());
    }

    [Fact] // 管线：没有商品就不跑
    public void PipelineWithoutProductsIsRejected()
    {
        Assert.False(Post("/api/studio/pipeline/run", new { products = Array.Empty<string>() }).GetProperty("ok").GetBoolean());
    }

    [Fact] // 27 频道场景角标：手动 → manual，手机新报 → phone；只给设备时按它轮询的渠道找
    public void SceneBadgeFollowsChannelScene()
    {
        string ch = "scn" + U(), dev = "d" + U();
        // The scene is set with source manual, and the badge state reports that source.
        ChannelScene.Set(ch, "douyin", "manual");
        var badge = TestEnv.J(StudioServer.CurrentChannelSceneBadgeAsync(ch, "").GetAwaiter().GetResult());
        Assert.Equal("douyin", badge.GetProperty("scene").GetString());
        Assert.Equal("manual", TestEnv.J(StudioServer.CurrentChannelSceneBadgeStateAsync(ch).GetAwaiter().GetResult()).GetProperty("state").GetString());

        ChannelScene.Set(ch, "电商", "phone");
        Assert.Equal("phone", TestEnv.J(StudioServer.CurrentChannelSceneBadgeStateAsync(ch).GetAwaiter().GetResult()).GetProperty("state").GetString());

        // An offline poll still records which channel the device last polled on.
        Get($"/api/studio/control?channel={ch}&device={dev}&since=0&tag=offline");
        // With only the device given, the badge is found through that recorded channel.
        var byDev = TestEnv.J(StudioServer.CurrentChannelSceneBadgeAsync("", dev).GetAwaiter().GetResult());
        Assert.Equal(ch, byDev.GetProperty("channel").GetString());
        // The scene set earlier comes back in its normalised form "ecommerce".
        Assert.Equal("ecommerce", byDev.GetProperty("scene").GetString());
    }

    [Fact] // 27 从总部同步场景：总部连不上 → 如实报错，不动本地场景
    public void SceneSyncReportsUnreachableHq()
    {
        // A freshly freed port has no listener, so the connection to HQ fails.
        WorkspaceService.SetSetting("channel_scene_hq", "http://127.0.0.1:" + TestEnv.FreePort());
        var r = TestEnv.J(StudioServer.SyncChannelSceneFromHqAsync().GetAwaiter().GetResult());
        Assert.False(r.GetProperty("ok").GetBoolean());
        // The failure is reported as ok false with a fixed error prefix, not thrown.
        Assert.StartsWith("连不上总部", r.GetProperty("error").GetString());
    }
}
