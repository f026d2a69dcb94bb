/*
 * Drives the studio server through real HTTP on loopback, plus a few direct calls to StudioServer.
 * Most tests first poll the control queue as a phone, which registers the channel and device and
 * returns the current seq. Later polls pass that seq as since, and then check whether a pushed id
 * shows up for that device. Tests end by polling with tag=offline, so the channel stops counting
 * as on air and doesn't change how later pushes resolve their target.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DallaTec.Data;
using Xunit;

namespace DallaTec.Tests;

// 工作台服务底座：基本路由、路号编排、控制队列、手机上行、问答台账、同步与下发、直播态与本机缓存
public class StudioServerCoreTests
{
    /// <summary>
    /// Each test instance gets the same shared server, because TestEnv.Server starts it only once.
    /// </summary>
    public StudioServerCoreTests() => TestEnv.Server();

    /// <summary>
    /// Six hex characters from a fresh Guid keep channel, device and file names unique across tests
    /// and runs.
    /// </summary>
    static string U() => Guid.NewGuid().ToString("N")[..6];
    /// <summary>
    /// Only the body is parsed. The HTTP status is ignored, so these helpers suit routes whose
    /// result is reported in the JSON.
    /// </summary>
    static JsonElement Get(string p) => TestEnv.Json(TestEnv.Get(p).body);
    static JsonElement Post(string p, object b) => TestEnv.Json(TestEnv.Post(p, b).body);

    // 手机轮询控制队列
    static JsonElement Poll(string ch, string dev, long since, string extra = "")
        => Get($"/api/studio/control?channel={ch}&device={dev}&since={since}{extra}");
    /// <summary>
    /// True if any entry in the poll's data array has the given id.
    /// </summary>
    static bool Has(JsonElement r, string id) => r.GetProperty("data").EnumerateArray().Any(x => x.GetProperty("id").GetString() == id);
    /// <summary>
    /// The queue position the server reports. Passing it back as since limits later polls to
    /// entries queued after it.
    /// </summary>
    static long Seq(JsonElement r) => r.GetProperty("seq").GetInt64();
    // 手机自报 offline：渠道不再算在播，别影响后面的测试
    static void Off(string ch, string dev) => Poll(ch, dev, 0, "&tag=offline");

    /// <summary>
    /// Sends the bytes as a raw body. The file name, tag and optional sha1 travel in the query
    /// string.
    /// </summary>
    static async Task<JsonElement> Upload(string query, byte[] bytes)
    {
        using var r = await TestEnv.Http.PostAsync(TestEnv.Url("/api/studio/audio/upload?" + query), new ByteArrayContent(bytes));
        return TestEnv.Json(await r.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Each call writes a new small file with a unique name, so every push uploads a fresh source
    /// file.
    /// </summary>
    static string TempAudio()
    {
        var f = Path.Combine(TestEnv.DataDir, "push_" + U() + ".wav");
        File.WriteAllBytes(f, new byte[] { 82, 73, 70, 70, 1, 2, 3, 4 });
        return f;
    }

    [Fact] // 43 ping / healthz / 配对页 / status / selfcheck / state / hello / OPTIONS
    public void ServerBasicsAnswer()
    {
        // Server() returns the already-running port, so it can be compared with the port the ping
        // reports.
        var port = TestEnv.Server();
        var ping = Get("/api/studio/ping");
        Assert.Equal(StudioServer.Name, ping.GetProperty("name").GetString());
        Assert.Equal(port, ping.GetProperty("port").GetInt32());
        // phonesOnline is at least one because the ping just before it counts as a phone contact.
        Assert.True(Get("/healthz").GetProperty("phonesOnline").GetInt32() >= 1);   // 刚 ping 过
        Assert.Contains(StudioServer.Name, TestEnv.Get("/pair").body);
        Assert.True(Get("/api/studio/status").GetProperty("listening").GetBoolean());
        var checks = Get("/api/studio/selfcheck").GetProperty("checks").EnumerateArray();
        // Checks that the selfcheck list contains an entry named db that reports ok.
        Assert.Contains(checks, c => c.GetProperty("name").GetString() == "db" && c.GetProperty("ok").GetBoolean());
        Assert.True(Get("/state?channel=C1").TryGetProperty("localDevice", out _));
        Assert.Equal(port, Get("/_zalmetix/hello").GetProperty("port").GetInt32());
        // A CORS preflight gets 204 with a wildcard Allow-Origin header, not the status payload.
        using var opt = TestEnv.Http.Send(new HttpRequestMessage(HttpMethod.Options, TestEnv.Url("/api/studio/status")));
        Assert.Equal(204, (int)opt.StatusCode);
        Assert.Equal("*", opt.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // Routes under /api/studio that don't exist return a real 404 status.
        Assert.Equal(404, TestEnv.Get("/api/studio/nope").status);
    }

    [Fact] // 44 路号编排：渠道 / 设备 → C1..C4，推给路号的音频到那一路的手机
    public void LaneAssignResolvesAndRoutes()
    {
        string ch = "lane" + U(), dev = "d" + U();
        // The lane value is normalised, so lowercase "c2" is stored and reported as "C2".
        Assert.Equal("C2", Post("/api/studio/channel/lane", new { channel = ch, lane = "c2" }).GetProperty("lane").GetString());
        Assert.Equal("C2", Get("/api/studio/channel/lane?channel=" + ch).GetProperty("lane").GetString());
        // The first poll ties the device to the channel. From then on the device's lane is found
        // through its channel.
        var since = Seq(Poll(ch, dev, 0));
        Assert.Equal("C2", Get("/api/studio/channel/lane?device=" + dev).GetProperty("lane").GetString());
        // Pushing to the lane name "C2" reaches the device polling on the channel assigned to C2.
        var id = TestEnv.J(StudioServer.PushAudioFile(TempAudio(), "C2")).GetProperty("id").GetString()!;
        Assert.True(Has(Poll(ch, dev, since), id));
        // A lane outside the known set is refused with ok false.
        Assert.False(Post("/api/studio/channel/lane", new { channel = ch, lane = "C9" }).GetProperty("ok").GetBoolean());
        // An empty lane clears the assignment, so later tests don't inherit it.
        Post("/api/studio/channel/lane", new { channel = ch, lane = "" });
        Assert.Equal("", Get("/api/studio/channel/lane?channel=" + ch).GetProperty("lane").GetString());
        Off(ch, dev);
    }

    [Fact] // 45 队列规则：按渠道投递；两个渠道在播时认不出目标就丢弃并计数
    public void QueueDeliversByChannelAndDropsUnresolved()
    {
        string a = "qa" + U(), b = "qb" + U(), da = "da" + U(), db = "db" + U();
        // Polling both channels puts two channels on air, which is the case where an untargeted
        // push can't be resolved.
        var since = Seq(Poll(a, da, 0));
        Poll(b, db, 0);
        var id = TestEnv.J(StudioServer.PushAudioFile(TempAudio(), a)).GetProperty("id").GetString()!;
        Assert.True(Has(Poll(a, da, since), id));
        Assert.False(Has(Poll(b, db, since), id));
        var before = Get("/api/studio/status").GetProperty("droppedPushes").GetInt64();
        // With two channels live and no target, the push is refused and droppedPushes rises by
        // exactly one.
        var r = TestEnv.J(StudioServer.PushAudioFile(TempAudio(), ""));
        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.Equal(before + 1, Get("/api/studio/status").GetProperty("droppedPushes").GetInt64());
        // 手机上行的 play 带着自己的渠道 / 设备：只给这一路；什么都没带就如实说丢了
        Assert.True(Post("/api/studio/play", new { id = "lib/welcome.wav", deviceId = da, channel = a }).GetProperty("ok").GetBoolean());
        Assert.True(Has(Poll(a, da, since), "lib/welcome.wav"));
        Assert.False(Has(Poll(b, db, since), "lib/welcome.wav"));
        // A play request without channel or device has nowhere to go, so it reports ok false.
        Assert.False(Post("/api/studio/play", new { id = "lib/welcome.wav" }).GetProperty("ok").GetBoolean());
        Off(a, da); Off(b, db);
    }

    [Fact] // 45 控制路由：play、音频托管、清缓存、缓存状态
    public async Task ControlRoutesServePlayAudioAndCacheClear()
    {
        string ch = "cr" + U(), dev = "d" + U();
        var since = Seq(Poll(ch, dev, 0));
        // The relative path includes a unique subdirectory, so the file can't clash with library
        // files under AudioDir.
        var rel = "t" + U() + "/x.mp3";
        var full = Path.Combine(WorkspaceService.AudioDir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, new byte[] { 1, 2, 3 });
        // A play naming only a channel is queued as a play entry whose id is the relative path.
        Assert.True(Post("/api/studio/play", new { id = rel, channel = ch }).GetProperty("ok").GetBoolean());
        // First throws if the entry is missing, which fails the test.
        var item = Poll(ch, dev, since).GetProperty("data").EnumerateArray().First(x => x.GetProperty("id").GetString() == rel);
        Assert.Equal("play", item.GetProperty("kind").GetString());
        using var audio = await TestEnv.Http.GetAsync(TestEnv.Url("/api/studio/audio/" + Uri.EscapeDataString(rel)));
        // The X-Sha1 header is the lowercase hex SHA-1 of the file on disk, so a phone can check
        // the bytes it downloaded.
        Assert.Equal(Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(full))).ToLowerInvariant(), audio.Headers.GetValues("X-Sha1").Single());
        // An encoded ../ path is answered with 404, so the audio route doesn't serve files outside
        // the audio directory.
        Assert.Equal(404, TestEnv.Get("/api/studio/audio/..%2F..%2Fapp.db").status);
        var pushed = TestEnv.J(StudioServer.PushAudioFile(TempAudio(), ch));
        // Only the path of the returned url is used, so the request goes to the test server
        // whatever host the url names.
        Assert.Equal(200, TestEnv.Get(new Uri(pushed.GetProperty("url").GetString()!).AbsolutePath).status);
        // The string body "" is sent as-is, not serialised. The device in the query decides which
        // phone gets the cache_clear entry.
        TestEnv.Post($"/api/studio/cache/clear?reason=test&device={dev}", "");
        Assert.Contains(Poll(ch, dev, since).GetProperty("data").EnumerateArray(),
            x => x.GetProperty("kind").GetString() == "cache_clear" && x.GetProperty("reason").GetString() == "test");
        // clearSent counts the cache-clear commands the server has queued.
        Assert.True(Get("/api/studio/cache/state").GetProperty("clearSent").GetInt64() >= 1);
        Off(ch, dev);
    }

    [Fact] // 26 桥接 StudioPushAudio / StudioNotifyPlay / StudioStatus：推送进队列，指定设备只给那一台
    public void BridgePushReachesQueue()
    {
        string ch = "br" + U(), d1 = "d1" + U(), d2 = "d2" + U();
        var since = Seq(Poll(ch, d1, 0));
        Poll(ch, d2, 0);
        // 同 DataService 的 case "StudioPushAudio" 参数映射
        var r = TestEnv.J(StudioServer.PushAudioFile(TempAudio(), "", d1, "", "product", "", "", "", 0));
        // hit reports that the push found a target.
        Assert.True(r.GetProperty("hit").GetBoolean());
        var id = r.GetProperty("id").GetString()!;
        Assert.True(Has(Poll(ch, d1, since), id));
        // d2 polls on the same channel but is not the targeted device, so it doesn't get the
        // entry.
        Assert.False(Has(Poll(ch, d2, since), id));
        // A path to a file that doesn't exist is refused with ok false.
        Assert.False(TestEnv.J(StudioServer.PushAudioFile(Path.Combine(TestEnv.DataDir, "none.wav"), ch)).GetProperty("ok").GetBoolean());
        Assert.False(TestEnv.J(StudioServer.NotifyPlay("")).GetProperty("ok").GetBoolean());
        // The push above moved the queue forward, so seq is at least one past the baseline.
        Assert.True(TestEnv.J(StudioServer.Status()).GetProperty("seq").GetInt64() >= since + 1);
        Off(ch, d1);
    }

    [Fact] // 46 手机上行：指标、复盘报告、音频进库（sha1 去重）、节奏帧缺 key
    public async Task PhoneUploadsLand()
    {
        var dev = "m" + U();
        // Metric snapshots are keyed by deviceId, so the latest snapshot can be read back under
        // this device.
        Post("/api/studio/metrics/upload", new { channel = "mx" + U(), deviceId = dev, online = 37 });
        Assert.Equal(37, Get("/api/studio/metrics/latest").GetProperty("snapshot").GetProperty(dev).GetProperty("online").GetInt32());
        Assert.True(Post("/api/studio/report/upload", new { title = "复盘" + U(), content = "正文" }).GetProperty("id").GetInt64() > 0);
        // Random bytes make the content new on every run, so the first upload can't match an
        // earlier run and must not be a dedup.
        var bytes = RandomNumberGenerator.GetBytes(64);
        var up = await Upload("name=a.wav&tag=up" + U(), bytes);
        Assert.False(up.GetProperty("dedup").GetBoolean());
        // The second upload has a different name but the same bytes and sha1. It is recognised as
        // a duplicate and points at the stored file.
        var again = await Upload("name=b.wav&sha1=" + up.GetProperty("sha1").GetString(), bytes);
        Assert.True(again.GetProperty("dedup").GetBoolean());
        Assert.Equal(up.GetProperty("audioPath").GetString(), again.GetProperty("audioPath").GetString());
        // A rhythm note without a key is refused.
        Assert.False(Post("/api/studio/rhythm/note", new { action = "reset" }).GetProperty("ok").GetBoolean());
    }

    [Fact] // 47 问答台账：上传、旧版本不覆盖、未覆盖高频、标已回答
    public void QaLedgerUploadListDone()
    {
        var ch = "qa" + U();
        var q = "几点开门" + U();
        // Sent as revision 10. The first two items are two phrasings of the same question, and the
        // third was answered by the store.
        Post("/api/studio/qa/upload", new { channel = ch, rev = 10, items = new object[] {
            new { t = q, n = "甲", a = 2, h = "none" }, new { t = q + "？", n = "乙", a = 1, h = "ai" }, new { t = "有停车位吗", n = "丙", a = 3, h = "store" } } });
        // An upload with a lower revision than the stored one, 5 against 10, is skipped and
        // doesn't replace the items.
        Assert.True(Post("/api/studio/qa/upload", new { channel = ch, rev = 5, items = new object[0] }).GetProperty("skipped").GetBoolean());
        var list = Get("/api/studio/qa/list?channel=" + ch);
        Assert.Equal(3, list.GetProperty("items").GetArrayLength());
        // The two phrasings of q are counted as one uncovered question with c=2. The store-covered
        // item is left out, so exactly one remains.
        var top = list.GetProperty("uncovered").EnumerateArray().Single();   // 已覆盖（store）的不算
        Assert.Equal(2, top.GetProperty("c").GetInt32());
        // Marking q done touches both phrasings, so touched is 2 and nothing stays uncovered.
        Assert.Equal(2, Post("/api/studio/qa/done", new { channel = ch, t = q }).GetProperty("touched").GetInt32());
        Assert.Equal(0, Get("/api/studio/qa/list?channel=" + ch).GetProperty("uncovered").GetArrayLength());
    }

    [Fact] // 48 同步与统一发放：rev 随数据变、发放本机带加密密钥、同步里剥掉密钥
    public void SyncAndIssue()
    {
        var rev0 = Get("/api/studio/sync/rev").GetProperty("rev").GetString();
        long cat = TestEnv.J(WorkspaceService.CategoryAdd(JsonSerializer.SerializeToElement(new { name = "同步" + U() }))).GetProperty("id").GetInt64();
        // rev follows the data: adding a category changes it.
        Assert.NotEqual(rev0, Get("/api/studio/sync/rev").GetProperty("rev").GetString());
        Assert.Equal(1, Post("/api/studio/sync/push", new { deleted = new[] { new { table = "categories", id = cat } } }).GetProperty("deleted").GetInt32());
        // After the deleted entry pushed through sync removes the category, rev is back to rev0.
        // So rev is derived from the current data, not a counter that only goes up.
        Assert.Equal(rev0, Get("/api/studio/sync/rev").GetProperty("rev").GetString());

        // A plain system key is stored first. The issue payload then has to carry it in encrypted
        // form.
        WorkspaceService.SetSetting("sys_fallback_api_key", "sk-plain-" + U());
        var kw = "kw" + U();
        Assert.True(Post("/api/studio/issue", new { data = new { cardKeywords = new[] { kw }, apiKey = "sk-x" } }).GetProperty("ok").GetBoolean());
        var data = Get("/api/studio/issue").GetProperty("data");
        Assert.Equal(kw, data.GetProperty("cardKeywords")[0].GetString());
        // The locally read issue includes sysKey.key with the enc1: prefix, not the plain value
        // stored above.
        Assert.StartsWith("enc1:", data.GetProperty("sysKey").GetProperty("key").GetString());
        var synced = Get("/api/studio/sync/pull").GetProperty("issue").GetProperty("data");
        Assert.Equal(kw, synced.GetProperty("cardKeywords")[0].GetString());
        // The sync pull carries the issued fields but drops both apiKey and sysKey.
        Assert.False(synced.TryGetProperty("apiKey", out _));
        Assert.False(synced.TryGetProperty("sysKey", out _));
    }

    [Fact] // 53 直播态（手机自报状态 / 商品 / 节拍）与本机缓存清理（进行中的句段不删）
    public void OnAirAndLocalCache()
    {
        string ch = "on" + U(), dev = "d" + U();
        // The poll reports the device as live and includes product, beat and time-left fields. The
        // product name is percent-encoded UTF-8, and the onair check expects it back decoded.
        Poll(ch, dev, 0, "&tag=live&product=%E9%B8%A1%E7%88%AA&beat=3&beat_left=12.5");
        // The lane is assigned by device, not by channel.
        Post("/api/studio/channel/lane", new { device = dev, lane = "c3" });
        var c = Get("/api/studio/onair").GetProperty("channels").EnumerateArray().Single(x => x.GetProperty("channel").GetString() == ch);
        Assert.Equal("鸡爪", c.GetProperty("product").GetString());
        Assert.Equal(3, c.GetProperty("beat").GetInt32());
        Assert.Equal(dev, c.GetProperty("devices")[0].GetString());
        // The channel reports the lane of the device on it.
        Assert.Equal("C3", c.GetProperty("lane").GetString());   // 路号编排在手机上，渠道跟着它走
        Post("/api/studio/channel/lane", new { device = dev, lane = "" });
        Off(ch, dev);
        // After the offline poll the channel no longer appears on air.
        Assert.DoesNotContain(Get("/api/studio/onair").GetProperty("channels").EnumerateArray(), x => x.GetProperty("channel").GetString() == ch);

        Assert.Contains(Get("/api/studio/cache/local").GetProperty("items").EnumerateArray(), x => x.GetProperty("name").GetString() == "seg");
        // Two single-byte files: one in the reply cache, one in the temporary segment directory.
        var old = Path.Combine(AppDb.DataDir, "reply_cache", "old" + U() + ".wav");
        var seg = Path.Combine(AppDb.DataDir, "studio_tmp_audio", "seg" + U() + ".wav");
        foreach (var f in new[] { old, seg }) { Directory.CreateDirectory(Path.GetDirectoryName(f)!); File.WriteAllBytes(f, new byte[] { 1 }); }
        // Backdating the reply-cache file by three hours makes it old enough to clear.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-3));
        // The segment file counts as in progress and is skipped, so skippedActive is at least one.
        // The old reply file is deleted and the segment file stays.
        Assert.True(Post("/api/studio/cache/local/clear?reason=test", new { }).GetProperty("skippedActive").GetInt32() >= 1);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(seg));
    }
}
