/*
 * Tests drive the batch synthesis task through TtsBatch's static API: start, pause, resume and
 * cancel, redoing a take and choosing the current take, plus the per-product script pool and
 * streamed chat. TtsBatch.Status reports one shared progress, so each batch test first waits for
 * it to go idle. Each test then polls Status or Drafts with Until until the expected state shows
 * up. Synthesis runs inside NoQc so the quality check is off. The cancel test also routes
 * synthesis HTTP through a local forwarder that can hold requests until the cancel has landed.
 */
using System.Text.Json;
using DallaTec.Data;
using Xunit;

namespace DallaTec.Tests;

// 批量合成任务（暂停/继续/取消、各版成音）与话术池：TTS 和大模型都走替身
public class TtsBatchTests
{
    /// <summary>
    /// Builds the JsonElement argument shape that the service methods take from an anonymous
    /// object.
    /// </summary>
    static JsonElement A(object o) => JsonSerializer.SerializeToElement(o);
    static JsonElement J(object o) => TestEnv.J(o);
    /// <summary>
    /// Takes the first 8 hex characters of a fresh GUID, so category and product names differ from
    /// those left by earlier runs.
    /// </summary>
    static string U() => Guid.NewGuid().ToString("N")[..8];

    public TtsBatchTests() => TestEnv.Init();

    /// <summary>
    /// Creates a fresh category and adds one script per text, all named the same. It returns the
    /// category id read from the "id" of the CategoryAdd result.
    /// </summary>
    static long NewCategory(params string[] texts)
    {
        var ds = new DataService();
        long cat = J(WorkspaceService.CategoryAdd(A(new { name = "合成测试" + U() }))).GetProperty("id").GetInt64();
        foreach (var t in texts) ds.AddScript(A(new { categoryId = cat, name = "条目", text = t }));
        return cat;
    }

    /// <summary>
    /// Polls get every 200 ms until ok holds or sec seconds pass (120 s by default, roughly 600
    /// polls). A timeout does not throw and still returns the last value, so the caller's
    /// assertions must catch a failure.
    /// </summary>
    static T Until<T>(Func<T> get, Func<T, bool> ok, int sec = 120)
    {
        var end = DateTime.UtcNow.AddSeconds(sec);
        T v;
        while (!ok(v = get()) && DateTime.UtcNow < end) Thread.Sleep(200);
        return v;
    }

    // 替身 espeak 的念法过不了气口质检；这里只看任务与各版本身
    static void NoQc(Action body)
    {
        // TtsQuality.Enabled is static, so finally restores it even when an assertion throws;
        // otherwise later tests would run with the check off.
        TtsQuality.Enabled = false;
        try { body(); } finally { TtsQuality.Enabled = true; }
    }

    static JsonElement Progress() => J(TtsBatch.Status()).GetProperty("progress");

    /// <summary>
    /// Returns the whole status once progress.running is false. Tests call it first so a batch left
    /// running by another test doesn't skew their counters.
    /// </summary>
    static JsonElement WaitIdle() => Until(() => J(TtsBatch.Status()), s => !s.GetProperty("progress").GetProperty("running").GetBoolean());

    /// <summary>
    /// Reads only the first item's drafts, which is enough because these tests build categories
    /// whose takes all belong to the one seeded script.
    /// </summary>
    static List<JsonElement> DraftsOf(long cat, string role) =>
        J(TtsBatch.Drafts(cat, role)).GetProperty("items")[0].GetProperty("drafts").EnumerateArray().ToList();

    [Fact] // 14 批量合成：开跑 → 有一条出音就取消 → 任务记 cancelled，出音的那条留了当前版
    public void BatchSynthesizesThenCancels()
    {
        TestEnv.Stubs();
        WaitIdle();
        long cat = NewCategory("欢迎来到直播间，今天这批橙子是早上刚到的，个头匀称。");
        // 替身念得快，后面十几条一秒内就能做完，取消会落在整批跑完之后（任务已 done，取消不了）。
        // 合成先过一道本机转发：第一条照常转给替身；记过一条之后再来的合成先卡住，取消落下再放行
        var stand = TtsEngine.CloneUrl;
        // The gate starts closed; the forwarder blocks held /tts calls on it until the test opens
        // it.
        using var release = new ManualResetEventSlim(false);
        // Declared first as null! so the handler lambda can refer to hold.Requests.
        LoopbackHttp hold = null!;
        hold = new LoopbackHttp(q =>
        {
            string body; lock (hold.Requests) body = hold.Requests[^1].body;
            // Only /tts calls are held, and only once progress shows at least one item done. The
            // 60 s cap keeps a failed test from hanging the forwarder.
            if (q.Url!.AbsolutePath == "/tts" && Progress().GetProperty("done").GetInt32() >= 1) release.Wait(TimeSpan.FromSeconds(60));
            // Replays the request to the saved CloneUrl with the same method, path and query; for
            // POST it copies the body, and it copies any X-Lane header.
            using var fwd = new HttpRequestMessage(new HttpMethod(q.HttpMethod), stand + q.Url.PathAndQuery);
            if (q.HttpMethod == "POST") fwd.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            if (q.Headers["X-Lane"] is { } lane) fwd.Headers.TryAddWithoutValidation("X-Lane", lane);
            using var r = TestEnv.Http.Send(fwd);
            // Passes back status, body bytes and content type, falling back to
            // application/octet-stream when there is none.
            return ((int)r.StatusCode, r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult(), r.Content.Headers.ContentType?.ToString() ?? "application/octet-stream");
        });
        // The trailing slash is trimmed because PathAndQuery already starts with '/'.
        TtsEngine.CloneUrl = hold.Url.TrimEnd('/');
        try
        {
            NoQc(() =>
            {
                var start = J(TtsBatch.Start(cat, "主播"));
                Assert.True(start.GetProperty("ok").GetBoolean(), start.ToString());
                long tid = start.GetProperty("taskId").GetInt64();
                Until(Progress, p => p.GetProperty("done").GetInt32() >= 1);
                // The cancel is issued while the next synthesis is held, and the gate opens only
                // afterwards. This makes the task end as cancelled rather than finishing first.
                Assert.True(J(TtsBatch.Cancel(tid)).GetProperty("ok").GetBoolean());
                release.Set();
                var st = WaitIdle();
                Assert.Equal("cancelled", st.GetProperty("state").GetString());
                // done < total shows the cancel stopped the batch part way.
                Assert.True(st.GetProperty("progress").GetProperty("done").GetInt32() < st.GetProperty("progress").GetProperty("total").GetInt32());
                var d = DraftsOf(cat, "主播");
                Assert.NotEmpty(d);
                // The last take must be marked current, its file must exist, and it must carry the
                // cancelled task's id.
                Assert.True(d[^1].GetProperty("current").GetBoolean() && d[^1].GetProperty("exists").GetBoolean());
                Assert.Equal(tid, d[^1].GetProperty("taskId").GetInt64());
            });
        }
        finally { release.Set(); TtsEngine.CloneUrl = stand; hold.Dispose(); }
    }

    [Fact] // 14 灌满：缺的条数由 AI 补写，按顺序一条用一句，不是每条都用第一句
    public void BatchFillWritesDistinctAiScripts()
    {
        TestEnv.Stubs();
        WaitIdle();
        long cat = NewCategory("开场先说清楚，这批橙子今天早上刚到。");
        NoQc(() =>
        {
            // One seeded script goes in; the batch fills the category up on its own.
            Assert.True(J(TtsBatch.Start(cat, "主播")).GetProperty("ok").GetBoolean());
            WaitIdle();
        });
        var texts = J(new DataService().ListScripts(cat)).EnumerateArray().Select(x => x.GetProperty("text").GetString()).ToList();
        // More than two distinct texts shows that each filled script used its own line.
        Assert.True(texts.Distinct().Count() > 2, string.Join(" | ", texts));   // 不是每条都抄第一句 AI 话术
    }

    [Fact] // 暂停闸：暂停后不开新条，继续后接着做；取消后的任务不能再继续
    public void PauseHoldsUntilResume()
    {
        TestEnv.Stubs();
        WaitIdle();
        long cat = NewCategory("第一条话术，家人们先看看这批货。", "第二条话术，到店报手机号就能提。");
        // An empty role string is passed here, and Start still has to hand back a task id.
        long tid = J(TtsBatch.Start(cat, "")).GetProperty("taskId").GetInt64();
        Assert.True(J(TtsBatch.Pause(tid)).GetProperty("ok").GetBoolean());
        // The first wait lets any item already in flight finish. done is then sampled and must
        // stay the same over the next 1.5 s.
        Thread.Sleep(1500);
        int held = Progress().GetProperty("done").GetInt32();
        Thread.Sleep(1500);
        Assert.Equal(held, Progress().GetProperty("done").GetInt32());
        Assert.Equal("paused", J(TtsBatch.Status()).GetProperty("state").GetString());
        // Pausing an already paused task returns ok false.
        Assert.False(J(TtsBatch.Pause(tid)).GetProperty("ok").GetBoolean());
        Assert.True(J(TtsBatch.Resume(tid)).GetProperty("ok").GetBoolean());
        Until(Progress, p => p.GetProperty("done").GetInt32() > held);
        TtsBatch.Cancel(tid);
        WaitIdle();
        // A cancelled task cannot be resumed.
        Assert.False(J(TtsBatch.Resume(tid)).GetProperty("ok").GetBoolean());
    }

    [Fact] // 各版成音：合成一版 → 重合成一版（不改当前）→ 切到新版，话术的音频随之换掉
    public void RegenThenSetCurrentSwitchesAudio()
    {
        TestEnv.Stubs();
        WaitIdle();
        long cat = NewCategory("这一条要合成两版，挑一版上播。");
        long sid = J(new DataService().ListScripts(cat))[0].GetProperty("id").GetInt64();
        NoQc(() =>
        {
            long tid = J(TtsBatch.SynthScripts(new List<long> { sid }, "主播")).GetProperty("taskId").GetInt64();
            // Single also asserts that the first synthesis produced exactly one take.
            var d1 = Until(() => DraftsOf(cat, "主播"), l => l.Count >= 1).Single();

            Assert.True(J(TtsBatch.RegenDraft(tid, d1.GetProperty("id").GetInt64())).GetProperty("ok").GetBoolean());
            var all = Until(() => DraftsOf(cat, "主播"), l => l.Count >= 2);
            var d2 = all[1];
            Assert.True(all[0].GetProperty("current").GetBoolean());
            // A redone take is added without becoming current; the first take keeps current.
            Assert.False(d2.GetProperty("current").GetBoolean());

            long d2id = d2.GetProperty("id").GetInt64();
            // A task id that does not own the take (tid + 1000) is rejected.
            Assert.False(J(TtsBatch.SetCurrent(tid + 1000, d2id)).GetProperty("ok").GetBoolean());
            var set = J(TtsBatch.SetCurrent(tid, d2id));
            Assert.True(set.GetProperty("ok").GetBoolean(), set.ToString());
            var audio = Path.Combine(AppDb.DataDir, "audio", set.GetProperty("audio").GetString()!);
            // The file named by SetCurrent's "audio" under DataDir/audio must equal the take's
            // bytes under tts_takes, so the take is copied into place.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDb.DataDir, "tts_takes", d2.GetProperty("file").GetString()!)), File.ReadAllBytes(audio));
            Assert.Equal(set.GetProperty("audio").GetString(), J(new DataService().ListScripts(cat))[0].GetProperty("audioPath").GetString());
            var now = DraftsOf(cat, "主播");
            Assert.False(now[0].GetProperty("current").GetBoolean());
            // Switching moves the current flag from the first take to the second.
            Assert.True(now[1].GetProperty("current").GetBoolean());
        });
    }

    [Fact] // 15 话术池：按商品追加生成 → 列表按商品读回
    public void ProductPoolGenerateAndList()
    {
        TestEnv.Stubs();
        string product = "测试脐橙" + U();
        new DataService().AddKnowledge(A(new { kind = "product", title = product, content = "产地赣南，单果三两，现摘现发" }));
        // Asks for 3 drafts for the product in role 主播 with an empty list, waiting synchronously
        // on the async call.
        var gen = J(TtsBatch.GenPoolDraftsAsync(product, 3, "主播", new List<string>()).GetAwaiter().GetResult());
        Assert.True(gen.GetProperty("ok").GetBoolean(), gen.ToString());
        int n = gen.GetProperty("items").GetArrayLength();
        Assert.True(n > 0);
        var list = J(TtsBatch.PoolList(product));
        // The product name is unique, so the pool list should hold exactly the n items just
        // generated.
        Assert.Equal(n, list.GetProperty("count").GetInt32());
        Assert.All(list.GetProperty("items").EnumerateArray(), i => Assert.Equal("主播", i.GetProperty("role").GetString()));
    }

    [Fact] // 流式调用：onPartial 收到的是逐步变长的累计全文，最后一次就是返回值
    public void ChatStreamAccumulatesPartials()
    {
        TestEnv.Stubs();
        var parts = new List<string>();
        // The user prompt ends with a unique suffix, so each run sends a different prompt.
        var text = AiScriptService.ChatStreamAsync("你只输出口播话术。", "写三条：苹果 香蕉 橙子 " + U(), 0.5, 300, p => parts.Add(p)).GetAwaiter().GetResult();
        Assert.False(string.IsNullOrWhiteSpace(text));
        Assert.True(parts.Count > 1);
        Assert.Equal(text, parts[^1]);
        // Each partial must start with the one before it, which checks that callbacks carry the
        // growing full text rather than separate chunks.
        for (int i = 1; i < parts.Count; i++) Assert.StartsWith(parts[i - 1], parts[i]);
    }
}
