/*
 * Runs the licence and network watchdogs, the compute peer registry, and live speech and
 * announcement delivery end to end against the server that TestEnv.Server() brings up in the
 * constructor. Several tests change shared static state, such as LicGate.Blocked, persisted
 * settings, TtsEngine.CloneUrl and an environment variable, and put it back in finally blocks so a
 * failed assertion does not carry into other tests in the same process. Delivery to a phone is
 * checked by polling the studio control route with a sequence cursor read before the action, so
 * only items queued after that point count.
 */
using System.Text.Json;
using DallaTec.Data;
using Xunit;

namespace DallaTec.Tests;

// 授权看门狗、算力节点、实时念稿 / 报时：都走程序自己的服务与真实 HTTP
public class GateAndLiveTests
{
    /// <summary>
    /// Six hex characters from a fresh GUID, used to give each run its own channel, device and node
    /// names so they do not collide with data already held by the shared server.
    /// </summary>
    static string U() => Guid.NewGuid().ToString("N")[..6];
    static JsonElement Get(string p) => TestEnv.Json(TestEnv.Get(p).body);
    /// <summary>
    /// Reads the control queue of one channel and device; since is the last seen sequence number,
    /// and the tests read seq from a since=0 poll as their baseline. extra is appended to the query
    /// as raw text, such as &amp;tag=offline.
    /// </summary>
    static JsonElement Poll(string ch, string dev, long since, string extra = "")
        => Get($"/api/studio/control?channel={ch}&device={dev}&since={since}{extra}");

    /// <summary>
    /// xUnit builds a new instance for every fact, so each test passes through TestEnv.Server()
    /// before it calls any route.
    /// </summary>
    public GateAndLiveTests() => TestEnv.Server();

    [Fact] // 3 授权熔断时工作台服务一律 403（预检照答）；断网超过宽限 NetGate 判离线，连上即解除
    public void WatchdogsStopServiceAndRecover()
    {
        // Blocked is static, so the finally below must clear it, or later route calls in this
        // process would keep seeing the blocked state.
        LicGate.Blocked = true;
        try
        {
            var r = TestEnv.Get("/api/studio/status");
            Assert.Equal(403, r.status);
            Assert.Equal("license_expired", TestEnv.Json(r.body).GetProperty("error").GetString());
            using var opt = TestEnv.Http.Send(new HttpRequestMessage(HttpMethod.Options, TestEnv.Url("/api/studio/status")));
            Assert.Equal(204, (int)opt.StatusCode);
        }
        finally { LicGate.Blocked = false; }
        // Once the flag is cleared, the same route must answer 200 again, so no restart is needed
        // to recover.
        Assert.Equal(200, TestEnv.Get("/api/studio/status").status);

        // The three URL settings are persisted and shared with other tests, so their old values
        // are saved here and written back afterwards.
        var keys = new[] { "framework_url", "wb_cloud_server", "netgate_hub_url" };
        var old = keys.Select(k => WorkspaceService.GetSetting(k)).ToArray();
        // A free local port, so requests sent to it find no listener and fail.
        var dead = "http://127.0.0.1:" + TestEnv.FreePort() + "/";
        // A grace of 0 makes the first failed tick count as offline at once; the variable is set
        // back to null, which unsets it, in the finally.
        Environment.SetEnvironmentVariable("ZALMETIX_OFFLINE_GRACE", "0");
        try
        {
            foreach (var k in keys) WorkspaceService.SetSetting(k, dead);
            // With every checked URL dead, TickAsync must return false and set Blind; after the
            // old URLs are restored, a second tick must return true and clear Blind.
            Assert.False(NetGate.TickAsync().GetAwaiter().GetResult());
            Assert.True(NetGate.Blind);
            for (int i = 0; i < keys.Length; i++) WorkspaceService.SetSetting(keys[i], old[i]);
            Assert.True(NetGate.TickAsync().GetAwaiter().GetResult());
            Assert.False(NetGate.Blind);
        }
        finally
        {
            // Written back a second time so that an assertion failing before the restore inside
            // the try still leaves the settings intact.
            for (int i = 0; i < keys.Length; i++) WorkspaceService.SetSetting(keys[i], old[i]);
            Environment.SetEnvironmentVariable("ZALMETIX_OFFLINE_GRACE", null);
        }
    }

    [Fact] // 18 算力节点：客户版引擎固定走中转（ComputeAuto），局域网地址不算中转；51 对端报到后进登记簿
    public void ComputeRelayAndPeerRegistry()
    {
        // The expected relay is the stub base URL plus /api/compute/relay; DebugState must report
        // exactly that URL, with hqDebug false.
        var relay = TestEnv.Stubs() + "/api/compute/relay";
        var st = TestEnv.J(ComputePeers.DebugState());
        Assert.False(st.GetProperty("hqDebug").GetBoolean());
        Assert.Equal(relay, st.GetProperty("relay").GetString());
        // ClearManual runs first, so the check below sees only the automatic choice made by
        // ApplyEngine(true); CloneUrl must then begin with the relay URL.
        ComputePeers.ClearManual(); ComputePeers.ApplyEngine(true);   // 同 case "ComputeAuto"
        Assert.StartsWith(relay, TtsEngine.CloneUrl);
        Assert.True(ComputePeers.IsRelayUrl(relay));
        // A private LAN address must not count as a relay, so IsRelayUrl tells the relay apart
        // from direct peers.
        Assert.False(ComputePeers.IsRelayUrl("http://10.0.0.8:8766"));

        // The stub server's port is sent as the peer port, so the registry entry can be found by
        // that port afterwards.
        int port = new Uri(TestEnv.Stubs()).Port;
        // The hello body carries a version, a role, a unique name and the port; the reply card
        // must report this side's role as workbench.
        var hello = TestEnv.Json(TestEnv.Post("/api/studio/compute/hello", new { v = 2, role = "compute", name = "测试节点" + U(), port }).body);
        Assert.True(hello.GetProperty("ok").GetBoolean());
        Assert.Equal("workbench", hello.GetProperty("card").GetProperty("role").GetString());
        var peers = Get("/api/studio/compute/list").GetProperty("peers").EnumerateArray();
        Assert.Contains(peers, p => p.GetProperty("port").GetInt32() == port);
        // An empty body must be answered with ok false instead of registering a blank peer.
        Assert.False(TestEnv.Json(TestEnv.Post("/api/studio/compute/hello", "").body).GetProperty("ok").GetBoolean());
        // Only checks that the active-danmu route returns a quota field.
        Assert.True(Get("/api/studio/active-danmu").TryGetProperty("quota", out _));
    }

    [Fact] // 26 文字念稿 / 弹幕回答：合成后推到这台手机的队列
    public void SpeakTextAndReplyReachThePhone()
    {
        // A fresh channel and device keep this queue free of items left by other tests.
        string ch = "sp" + U(), dev = "d" + U();
        long since = Poll(ch, dev, 0).GetProperty("seq").GetInt64();
        // Arguments are the text, the channel, the role host, an empty fourth argument and the
        // target device; the id returned must then appear among the queue items after since.
        var said = TestEnv.J(LiveReplyService.SpeakTextAsync("欢迎来到直播间，今天的橙子很甜", ch, "host", "", dev).GetAwaiter().GetResult());
        Assert.True(said.GetProperty("ok").GetBoolean(), said.ToString());
        var items = Poll(ch, dev, since).GetProperty("data").EnumerateArray().ToList();
        Assert.Contains(items, x => x.GetProperty("id").GetString() == said.GetProperty("id").GetString());

        // ReplyOnceAsync is given a viewer question and a viewer name; the reply must be
        // non-blank, and the hourly Stats counter must include at least this reply.
        var reply = TestEnv.J(LiveReplyService.ReplyOnceAsync("几点开门呀", ch, "host", dev, "小王").GetAwaiter().GetResult());
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        Assert.False(string.IsNullOrWhiteSpace(reply.GetProperty("reply").GetString()));
        Assert.True(TestEnv.J(LiveReplyService.Stats()).GetProperty("lastHour").GetInt32() >= 1);
        // Empty text is refused with ok false.
        Assert.False(TestEnv.J(LiveReplyService.SpeakTextAsync("", ch, "host", "", dev).GetAwaiter().GetResult()).GetProperty("ok").GetBoolean());
        // A last poll with tag=offline; its result is not checked.
        Poll(ch, dev, 0, "&tag=offline");
    }

    [Fact] // 26 带情绪标记的多段文字整句送合成时，送出去的也是过了违规词替换的文字
    public void SegmentedSpeechIsCompliant()
    {
        // The current CloneUrl is kept, both as the forwarding target and for the restore in
        // finally.
        var stand = TtsEngine.CloneUrl;
        // Declared before it is assigned, so the handler lambda can read fwd's own request log.
        LoopbackHttp fwd = null!;
        fwd = new LoopbackHttp(q =>
        {
            // The body is taken from the newest entry of fwd.Requests, under the same lock the
            // test holds when it reads that list later.
            string body; lock (fwd.Requests) body = fwd.Requests[^1].body;
            using var m = new HttpRequestMessage(new HttpMethod(q.HttpMethod), stand + q.Url!.PathAndQuery);
            // Only POST requests carry a body, which is sent on as UTF-8 JSON.
            if (q.HttpMethod == "POST") m.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using var r = TestEnv.Http.Send(m);
            // Status, body bytes and content type are handed back unchanged;
            // application/octet-stream is used when the engine gives no content type.
            return ((int)r.StatusCode, r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult(), r.Content.Headers.ContentType?.ToString() ?? "application/octet-stream");
        });
        // The trailing slash is trimmed because request paths are appended to CloneUrl.
        TtsEngine.CloneUrl = fwd.Url.TrimEnd('/');
        try
        {
            // The parenthesised emotion marker splits the text into segments, and 产地直发 in the text
            // must reach the engine rewritten as 产地直供.
            var said = TestEnv.J(LiveReplyService.SpeakTextAsync("这批橙子产地直发（开心）大家抢起来", "sc" + U()).GetAwaiter().GetResult());
            Assert.True(said.GetProperty("ok").GetBoolean(), said.ToString());
            List<string> texts;
            // Only /tts requests are inspected, reading the text field from each JSON body.
            lock (fwd.Requests) texts = fwd.Requests.Where(x => x.path == "/tts").Select(x => TestEnv.Json(x.body).GetProperty("text").GetString()!).ToList();
            Assert.Contains(texts, t => t.Contains("产地直供"));
            Assert.DoesNotContain(texts, t => t.Contains("直发"));
        }
        finally { TtsEngine.CloneUrl = stand; fwd.Dispose(); }
    }

    [Fact] // 28 报时与点人数：没上报人数先说清楚；手机报过指标后念一句推到手机
    public void AnnounceAndOnlineCount()
    {
        string ch = "an" + U(), dev = "d" + U();
        long since = Poll(ch, dev, 0).GetProperty("seq").GetInt64();
        // Before any metrics upload, OnlineOnce must fail with ok false.
        Assert.False(TestEnv.J(AnnounceService.OnlineOnce(ch, dev)).GetProperty("ok").GetBoolean());
        // Uploads an online count of 128 for this channel and device, after which the /online
        // route must answer ok.
        TestEnv.Post("/api/studio/metrics/upload", new { channel = ch, deviceId = dev, online = 128 });
        var on = TestEnv.Json(TestEnv.Post("/api/studio/online", new { channel = ch, deviceId = dev }).body);
        Assert.True(on.GetProperty("ok").GetBoolean(), on.ToString());
        var an = TestEnv.J(AnnounceService.AnnounceOnce(ch, dev));
        Assert.True(an.GetProperty("ok").GetBoolean(), an.ToString());
        // The announcement id must be among the items queued after since.
        var ids = Poll(ch, dev, since).GetProperty("data").EnumerateArray().Select(x => x.GetProperty("id").GetString()).ToList();
        Assert.Contains(an.GetProperty("id").GetString(), ids);
        Poll(ch, dev, 0, "&tag=offline");
    }
}
