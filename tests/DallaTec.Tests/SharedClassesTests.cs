/*
 * Covers small shared pieces: the phone-sync cloud ping, funnel metrics built from phone uploads,
 * conductor segment audio caching, the freshness plan, encryption of secret settings, the fact
 * guard and emotion markup. Tests that need a remote endpoint use LoopbackHttp. It is a local
 * HttpListener that answers through a supplied function and records each request's method, path,
 * body and relay header, so assertions can count calls. Settings changed by a test are put back in
 * finally blocks. Tone builds the WAV bytes returned by the fake TTS endpoint.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using DallaTec.Data;
using Xunit;

namespace DallaTec.Tests;

// 公用小类：手机同步探云端、官方漏斗、节拍器音频缓存、鲜度计划、敏感设置加密、事实卡守卫、情绪标记
public class SharedClassesTests
{
    public SharedClassesTests() => TestEnv.Init();

    static string U() => Guid.NewGuid().ToString("N")[..8];

    [Fact] // 40 WorkspaceCloudPing → PhoneSync.PingAsync：地址走设置 phone_sync_url，通 / 不通都给结果
    public async Task CloudPingReachesConfiguredUrl()
    {
        // Answers every request with status 204 and an empty body.
        using var srv = new LoopbackHttp(_ => (204, Array.Empty<byte>(), "text/plain"));
        try
        {
            WorkspaceService.SetSetting("phone_sync_url", srv.Url + "ping");
            var r = TestEnv.J(await PhoneSync.PingAsync());
            Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
            Assert.Equal(204, r.GetProperty("status").GetInt32());
            // The path of the configured URL reaches the server unchanged.
            Assert.Equal("/ping", srv.Requests.Single().path);

            // Points at a free port with nothing listening, so the ping must fail and carry an
            // error text.
            WorkspaceService.SetSetting("phone_sync_url", "http://127.0.0.1:" + TestEnv.FreePort() + "/");
            var down = TestEnv.J(await PhoneSync.PingAsync());
            Assert.False(down.GetProperty("ok").GetBoolean());
            Assert.False(string.IsNullOrEmpty(down.GetProperty("error").GetString()));
        }
        finally { WorkspaceService.SetSetting("phone_sync_url", ""); }
    }

    [Fact] // 46 手机 metrics 上报 → FunnelMonitor 官方漏斗（按 deviceId 记，累计值算增量）
    public void MetricsUploadFeedsFunnel()
    {
        string dev = "fd" + U(), ch = "funnel" + U();
        // Builds an upload whose panel items are cumulative values written as display strings.
        object Up(int orders) => new
        {
            channel = ch, deviceId = dev, online = 40, comment60 = 8, enter60 = 12,
            items = new[]
            {
                new { t = "累计曝光次数", v = "1.2万" }, new { t = "累计看播人数", v = "600" },
                new { t = "人均观看时长", v = "1分20秒" }, new { t = "成交订单数", v = orders.ToString() },
            },
        };
        // Two uploads from the same device carry cumulative order counts of 3 and then 7.
        Assert.Equal(200, TestEnv.Post("/api/studio/metrics/upload", Up(3)).status);
        Assert.Equal(200, TestEnv.Post("/api/studio/metrics/upload", Up(7)).status);

        var row = TestEnv.J(FunnelMonitor.Snapshot()).GetProperty("channels").EnumerateArray()
            .Single(x => x.GetProperty("key").GetString() == dev);
        Assert.Equal(ch, row.GetProperty("channel").GetString());
        // "1.2万" is read as 1.2 × 10000 = 12000.
        Assert.Equal(12000, row.GetProperty("exposure").GetInt32());
        // "1分20秒" is read as 60 + 20 = 80 seconds.
        Assert.Equal(80, row.GetProperty("watchSec").GetInt32());
        Assert.Equal(5.0, row.GetProperty("exposureCvr").GetDouble());   // 600 / 12000 = 5%
        // Orders are cumulative, so the minute's count is the difference 7 − 3 = 4.
        Assert.Equal(4, row.GetProperty("ordersThisMinute").GetInt32());
        Assert.Equal(40, row.GetProperty("viewersMin").GetInt32());
        Assert.True(row.GetProperty("aged").GetInt32() <= 5);
    }

    [Fact] // 50 节拍器段落音频：合成一次进缓存，之后 IsReady / UrlOf 给手机可拉的 /api/studio/audio/ 地址
    public async Task ConductorAudioCachesAndServes()
    {
        var port = TestEnv.Server();
        // The fake TTS server returns a 600 ms tone for every request.
        using var tts = new LoopbackHttp(_ => (200, Tone(600), "audio/wav"));
        var oldUrl = TtsEngine.CloneUrl;
        try
        {
            // Points the clone engine at the local server. The old URL is restored in finally.
            TtsEngine.CloneUrl = tts.Url.TrimEnd('/');
            TtsEngine.MarkCloneUp();
            // U() in the text makes the segment new for this run, so nothing is cached yet.
            string text = "（价格）今天这箱橙子" + U() + "只要九块九", role = "host";
            Assert.False(ConductorAudio.IsReady(text, role));
            Assert.Equal("", ConductorAudio.UrlOf(text, role));

            var done = new TaskCompletionSource<bool>();
            // EnsureAsync reports through a callback. The TaskCompletionSource turns that into an
            // awaitable result with a 30 s limit.
            ConductorAudio.EnsureAsync(text, role, "cond" + U(), ok => done.TrySetResult(ok));
            Assert.True(await done.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.Single(tts.Requests, r => r.path == "/tts");

            Assert.True(ConductorAudio.IsReady(text, role));
            // Tone(600) is 9600 samples at 16 kHz, which is 600 ms and inside 300–1000.
            Assert.InRange(ConductorAudio.DurationMs(text, role), 300, 1000);
            var url = new Uri(ConductorAudio.UrlOf(text, role));
            // The URL points at the studio server's port, so a phone can fetch the audio from it.
            Assert.Equal(StudioServer.Port, url.Port);
            Assert.StartsWith("/api/studio/audio/", url.AbsolutePath);
            var got = TestEnv.Get(url.PathAndQuery);
            Assert.Equal(200, got.status);

            // 再要同一段：直接命中缓存，不再合成
            var again = new TaskCompletionSource<bool>();
            // Uses the same text and role but a different third argument. A request count still at
            // one shows no second synthesis.
            ConductorAudio.EnsureAsync(text, role, "cond", ok => again.TrySetResult(ok));
            Assert.True(await again.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Single(tts.Requests);
        }
        finally { TtsEngine.CloneUrl = oldUrl; }
    }

    [Fact] // 59 GET /api/studio/freshness/plan：越老、播得越多的话术越先换
    public void FreshnessPlanRanksStaleFirst()
    {
        TestEnv.Server();
        string tag = "鲜度" + U();
        // Inserts a script row directly with an explicit created_at in category 0 and returns its
        // rowid.
        long Add(string name, string created)
        {
            using var c = AppDb.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "INSERT INTO scripts(category_id,name,text,created_at) VALUES(0,$n,'一条测试话术',$t); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$n", tag + name);
            cmd.Parameters.AddWithValue("$t", created);
            return (long)cmd.ExecuteScalar()!;
        }
        var now = DateTime.Now;
        // old is 60 days old, while played and fresh are created now.
        long old = Add("老", now.AddDays(-60).ToString("yyyy-MM-dd HH:mm:ss"));
        long played = Add("常播", now.ToString("yyyy-MM-dd HH:mm:ss"));
        long fresh = Add("新", now.ToString("yyyy-MM-dd HH:mm:ss"));
        // Writes three play events that list played's id in the "s3_" + id form. Each ack_key is
        // made distinct with tag + i.
        using (var c = AppDb.Open())
            for (var i = 0; i < 3; i++)
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = "INSERT INTO play_events(channel,script_ids,ack_key) VALUES('fr',$s,$k)";
                cmd.Parameters.AddWithValue("$s", "s3_" + played);
                cmd.Parameters.AddWithValue("$k", tag + i);
                cmd.ExecuteNonQuery();
            }

        // With ratio=1 the test expects the number of picks to equal total.
        var plan = TestEnv.Json(TestEnv.Get("/api/studio/freshness/plan?ratio=1").body);
        Assert.True(plan.GetProperty("ok").GetBoolean(), plan.ToString());
        var ids = plan.GetProperty("picks").EnumerateArray().Select(p => p.GetProperty("id").GetInt64()).ToList();
        Assert.Equal(plan.GetProperty("total").GetInt32(), ids.Count);
        // Both the old script and the often-played one must rank ahead of the new, unplayed one.
        Assert.True(ids.IndexOf(old) < ids.IndexOf(fresh) && ids.IndexOf(played) < ids.IndexOf(fresh));
        var why = plan.GetProperty("picks").EnumerateArray().First(p => p.GetProperty("id").GetInt64() == played);
        Assert.Contains("已播 3 次", why.GetProperty("reason").GetString());
    }

    [Fact] // 敏感设置：SettingsSet 落库是密文，GetSetting 读回明文；老的明文原样读；解不开的给空
    public void SecretSettingsAreEncryptedAtRest()
    {
        const string key = "sys_fallback_api_key";
        // Saves the current value so finally can restore it.
        var before = WorkspaceService.GetSetting(key, "");
        try
        {
            var secret = "sk-test-" + U();
            // Writes through SettingsSet, then reads the raw column directly to show the secret is
            // not stored as-is.
            WorkspaceService.SettingsSet(JsonSerializer.SerializeToElement(new Dictionary<string, string> { [key] = secret }));
            using (var c = AppDb.Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT value FROM settings WHERE key=$k";
                cmd.Parameters.AddWithValue("$k", key);
                var raw = (string)cmd.ExecuteScalar()!;
                Assert.DoesNotContain(secret, raw);
            }
            Assert.Equal(secret, WorkspaceService.GetSetting(key, ""));

            // SetSetting writes this value unencrypted. GetSetting is expected to return it
            // unchanged.
            WorkspaceService.SetSetting(key, "plain-" + secret);   // 直接写的明文
            Assert.Equal("plain-" + secret, WorkspaceService.GetSetting(key, ""));
            Assert.False(CryptoService.IsSecretKey("studio_port"));
            // Keeps the first four characters of real ciphertext and pads with filler. Unprotect
            // must return "" for it.
            Assert.Equal("", CryptoService.Unprotect(CryptoService.Protect(secret)[..4] + "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA"));
        }
        finally { WorkspaceService.SetSetting(key, before); }
    }

    [Fact] // 事实卡守卫：团购场景换掉发货说法，删掉疗效 / 对身体问题的打包票；场景 id 往返
    public void FactGuardRewritesAndDropsRiskyClaims()
    {
        // Scene aliases map to canonical ids, and an unknown name maps to an empty string.
        Assert.Equal("douyin", ChannelScene.CanonicalScene("团购"));
        Assert.Equal("ecommerce", ChannelScene.CanonicalScene("ecommerce"));
        Assert.Equal("", ChannelScene.CanonicalScene("随便什么"));

        // Under Tuangou the health claim is dropped, and the shipping and price phrases are
        // rewritten.
        var s = FactGuard.Safe("这瓜天天吃能降血压。今天全国包邮，全网最低价。", null, FactGuard.GuardCategory.Tuangou);
        Assert.Equal("今天到店自提，很实惠的价。", s);
        // Given a question about pregnancy, the reassuring sentence is removed and the plain one
        // kept.
        Assert.Equal("这瓜很甜。", FactGuard.Safe("这瓜很甜。孕妇放心吃。", "孕妇能吃吗？"));
        Assert.Equal("先下单，收到不满意可以申请售后", FactGuard.Replace("先买券，到店不满意就不核销", FactGuard.GuardCategory.Ecommerce));
    }

    [Fact] // 情绪标记：切段带情绪向量，剥干净给合成，归一化只留合法标记，没有就补头
    public void EmotionMarkupParsesStripsNormalizes()
    {
        // Both full-width and ASCII parentheses act as tags. Text before the first tag forms a
        // segment with no vector.
        var segs = EmotionMarkup.Parse("先看一眼（价格）今天只要九块九(开心)大家抢起来");
        Assert.Equal(3, segs.Count);
        Assert.Null(segs[0].EmoVector);
        Assert.Equal("今天只要九块九", segs[1].Text);
        Assert.Equal(8, segs[1].EmoVector!.Length);
        Assert.Equal("大家抢起来", segs[2].Text);
        // The (开心) tag shifts rate or volume away from zero.
        Assert.NotEqual(0, segs[2].Rate + segs[2].Volume);

        // Strip removes the known tags but keeps （500g）, which is not one.
        Assert.Equal("这箱（500g）真甜", EmotionMarkup.Strip("（冷笑）这箱（500g）（重点）真甜"));
        // With a limit of 1 only the leading tag survives, rewritten in full-width parentheses.
        // The later tags are removed.
        var n = EmotionMarkup.Normalize("(重点)这箱真甜（低声）（价格）才九块九（催）", 1);
        Assert.Equal("（重点）这箱真甜才九块九", n);
        Assert.Equal(1, EmotionMarkup.CountTags(n));
        // A text with no tag gets （重点） added at the front.
        Assert.Equal("（重点）这箱真甜", EmotionMarkup.EnsureTag("这箱真甜"));
    }

    // 0.x 秒 440Hz 单声道 16k WAV
    internal static byte[] Tone(int ms)
    {
        // n = 16000 × ms / 1000, so 600 ms gives 9600 samples. The amplitude is 8000 out of 32767.
        int rate = 16000, n = rate * ms / 1000;
        using var m = new MemoryStream();
        using var w = new BinaryWriter(m);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
        for (var i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / rate)));
        // Flushes the writer so all written bytes are in the stream before ToArray copies it.
        w.Flush();
        return m.ToArray();
    }
}

/// <summary>测试里用的 127.0.0.1 小服务：按请求给答复，记下收到的请求。</summary>
internal sealed class LoopbackHttp : IDisposable
{
    private readonly HttpListener _l = new();
    /// <summary>
    /// Maps each incoming request to a status, a body and a content type.
    /// </summary>
    private readonly Func<HttpListenerRequest, (int status, byte[] body, string type)> _answer;
    /// <summary>
    /// Appended from the listener loop under a lock on the list itself.
    /// </summary>
    public readonly List<(string method, string path, string body, string relayKey)> Requests = new();
    public string Url { get; }

    public LoopbackHttp(Func<HttpListenerRequest, (int status, byte[] body, string type)> answer)
    {
        _answer = answer;
        // A new free port is taken per instance, so several servers can run at once.
        Url = "http://127.0.0.1:" + TestEnv.FreePort() + "/";
        _l.Prefixes.Add(Url);
        _l.Start();
        // The accept loop runs in the background for the listener's lifetime.
        _ = Task.Run(Loop);
    }

    private async Task Loop()
    {
        while (_l.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is stopped, which ends the loop.
            try { ctx = await _l.GetContextAsync(); } catch { return; }
            // Reads the whole request body before answering, so it can be recorded.
            using var rd = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var body = rd.ReadToEnd();
            // A missing relay header is recorded as "".
            lock (Requests) Requests.Add((ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, body, ctx.Request.Headers[RelayHttp.Header] ?? ""));
            var (status, bytes, type) = _answer(ctx.Request);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            // An empty body is not written, so a 204 answer sends no content.
            if (bytes.Length > 0) ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        // Stopping and closing ignore any exception.
        try { _l.Stop(); _l.Close(); } catch { }
    }
}
