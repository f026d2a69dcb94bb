/*
 * Calls the live desk service methods directly rather than over HTTP, after TestEnv.Init() runs
 * for each test instance. Service results are turned into JsonElement by TestEnv.J or into text by
 * S, so assertions either read fields or search serialized strings, and A builds the JsonElement
 * arguments those methods take. Two tests use reflection on private static fields, the learning
 * timer and the guard state table, to force timing and idle conditions, then restore the timer
 * schedule and the model base-URL setting. Data persists across tests, so names are made unique or
 * removed at the end.
 */
using System.Reflection;
using System.Text.Json;
using DallaTec.Data;
using Xunit;

namespace DallaTec.Tests;

// 直播台的桥接方法：技能、下发库、门店、弹幕学习、防护节奏、长稿进度、主动弹幕
public class LiveDeskTests
{
    /// <summary>
    /// Turns an anonymous object into the JsonElement argument that the service methods accept.
    /// </summary>
    static JsonElement A(object o) => JsonSerializer.SerializeToElement(o);
    static string S(object o) => JsonSerializer.Serialize(o, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    /// <summary>
    /// Reads the ok flag of a service result; it throws when the result has no ok field.
    /// </summary>
    static bool Ok(object r) => TestEnv.J(r).GetProperty("ok").GetBoolean();

    public LiveDeskTests() => TestEnv.Init();

    [Fact] // 30 Skill
    public void SkillSaveUpdateDeleteReset()
    {
        // Saving without an id creates a skill; the new id is then looked up by name in the
        // returned skills list.
        var saved = TestEnv.J(SkillService.Save(A(new { name = "测试技能", role = "主播", content = "只讲到店自提" })));
        var id = saved.GetProperty("skills").EnumerateArray().First(s => s.GetProperty("name").GetString() == "测试技能").GetProperty("id").GetString();
        // Saving again with that id updates the same skill, so the new name must show up in the
        // list.
        SkillService.Save(A(new { id, name = "测试技能改", content = "改后内容" }));
        Assert.Contains("测试技能改", S(SkillService.List()));
        // Empty content is refused, and so is an id that matches no skill.
        Assert.False(Ok(SkillService.Save(A(new { name = "空内容", content = "" }))));
        Assert.False(Ok(SkillService.Save(A(new { id = "sk_none", name = "x", content = "y" }))));
        SkillService.Delete(id!);
        Assert.DoesNotContain("测试技能改", S(SkillService.List()));
        // Reset is called last and must report ok.
        Assert.True(Ok(SkillService.Reset()));
    }

    [Fact] // 31 下发库：抽取一轮话术并记成批次
    public void IssueLibraryExtractsARound()
    {
        var ds = new DataService();
        // A fresh category holds four scripts, more than the count of 3 requested below.
        long cat = TestEnv.J(WorkspaceService.CategoryAdd(A(new { name = "下发用" }))).GetProperty("id").GetInt64();
        for (int i = 0; i < 4; i++) ds.AddScript(A(new { categoryId = cat, name = "句" + i, text = "下发测试话术第" + i + "句" }));
        var libs = TestEnv.J(IssueService.LibSave(A(new { name = "测试下发库" })));
        // The test relies on the new library being the last entry of the returned list.
        long lib = libs.GetProperty("libs").EnumerateArray().Last().GetProperty("id").GetInt64();
        Assert.False(Ok(IssueService.LibSave(A(new { name = "" }))));
        // libId 0 names no library, so the extraction must fail.
        Assert.False(Ok(IssueService.Extract(A(new { libId = 0 }))));
        var r = TestEnv.J(IssueService.Extract(A(new { libId = lib, count = 3 })));
        Assert.True(r.GetProperty("ok").GetBoolean());
        // The first extraction from a new library is round 1, and BatchList must record it as a
        // batch.
        Assert.Equal(1, r.GetProperty("roundNo").GetInt64());
        // The compact text "roundNo":1 matches because S writes no whitespace.
        Assert.Contains("\"roundNo\":1", S(IssueService.BatchList(lib)));
        IssueService.LibDelete(lib);
        Assert.DoesNotContain("测试下发库", S(IssueService.LibList()));
    }

    [Fact] // 39 门店与当前讲解商品
    public void StoresMatchDanmuAndLiveProduct()
    {
        // Each line is one store with seven comma-separated fields; the second line has only empty
        // fields and is not added, so added is 1.
        var added = TestEnv.J(StoreService.BatchAdd("浙江,杭州,西湖区,文三路,测试文三店,文三路100号,10:00-22:00\n,,,,,"));
        Assert.Equal(1, added.GetProperty("added").GetInt32());
        // The q filter finds the store by name, and the first match supplies the id.
        var list = TestEnv.J(StoreService.List(A(new { q = "测试文三店" })));
        long id = list[0].GetProperty("id").GetInt64();
        StoreService.SetDefault(id);
        // A question naming the district must hit, with an answer that mentions the store.
        var hit = TestEnv.J(StoreService.MatchTest("西湖区有店吗"));
        Assert.True(hit.GetProperty("hit").GetBoolean());
        Assert.Contains("文三", hit.GetProperty("answer").GetString());
        Assert.False(Ok(StoreService.Save(A(new { name = "" }))));
        // Delete takes a JsonElement holding the id; after it, the same name filter must return an
        // empty array.
        StoreService.Delete(A(new { id }));
        Assert.Equal(0, TestEnv.J(StoreService.List(A(new { q = "测试文三店" }))).GetArrayLength());

        // Set with an empty second argument and source manual; a read with an empty key must then
        // return the same value.
        StoreService.LiveProductSet("测试套餐", "", "manual", true);
        Assert.Equal("测试套餐", TestEnv.J(StoreService.LiveProductGet("")).GetProperty("value").GetString());
    }

    [Fact] // 32 预设话术批量录入与兜底池
    public void PresetsAndFallback()
    {
        // Lines take the form trigger|answer, and only the one pair is added; the counts show that
        // one of the other two lines is reported as skipped and the other is not counted.
        var r = TestEnv.J(DanmuLearnService.PresetBatchAdd(A(new { text = "怎么核销|到店出示券码即可\n# 注释\n只有触发词" })));
        Assert.Equal(1, r.GetProperty("added").GetInt32());
        Assert.Equal(1, r.GetProperty("skipped").GetInt32());
        // The added pair must be searchable in the quick knowledge set.
        Assert.Contains("怎么核销", S(WorkspaceService.KnowledgeSearch("怎么核销", "quick")));
        DanmuLearnService.FallbackSet(A(new { text = "感谢支持\n欢迎新朋友" }));
        // The fallback text must come back with its newline intact.
        Assert.Equal("感谢支持\n欢迎新朋友", TestEnv.J(DanmuLearnService.FallbackGet()).GetProperty("text").GetString());
        Assert.True(TestEnv.J(DanmuLearnService.Stats()).GetProperty("quick").GetInt64() >= 1);
        Assert.True(Ok(DanmuLearnService.List(A(new { limit = 5 }))));
    }

    [Fact] // 32 弹幕学习（DanmuLearnNow）：入库的原始弹幕经大模型沉淀成快捷回复
    public void DanmuLearnTurnsRawDanmuIntoQuickReplies()
    {
        // A random suffix makes the raw danmu unique, so its row can be found by exact text.
        var q = "这个橙子甜不甜呀" + Guid.NewGuid().ToString("N")[..4];
        DanmuLearnService.Ingest("测试台", "小王", q);
        // Learning with the configured model must move the row to learned and make it findable as
        // a quick reply.
        var r = TestEnv.J(DanmuLearnService.LearnOnceAsync().GetAwaiter().GetResult());
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        var row = TestEnv.J(DanmuLearnService.List(A(new { limit = 50 }))).GetProperty("list").EnumerateArray().First(x => x.GetProperty("text").GetString() == q);
        Assert.Equal("learned", row.GetProperty("status").GetString());
        Assert.Contains(q, S(WorkspaceService.KnowledgeSearch(q, "quick")));

        // 模型回了解析不了的 JSON：报错，这批也不再留在待学里（否则每分钟把同一批再发一次）
        var bad = "这个能放几天" + Guid.NewGuid().ToString("N")[..4];
        DanmuLearnService.Ingest("测试台", "小李", bad);
        var baseUrl = WorkspaceService.GetSetting("deepseek_base_url", "");
        // A local model whose reply is valid HTTP JSON but whose message content is not valid
        // JSON.
        using var model = new LoopbackHttp(_ => (200, System.Text.Encoding.UTF8.GetBytes("{\"choices\":[{\"message\":{\"content\":\"[D1 问保质期]\"}}]}"), "application/json"));
        // The model base-URL setting is pointed at this server and restored in finally.
        WorkspaceService.SetSetting("deepseek_base_url", model.Url.TrimEnd('/'));
        try { Assert.False(Ok(DanmuLearnService.LearnOnceAsync().GetAwaiter().GetResult())); }
        finally { WorkspaceService.SetSetting("deepseek_base_url", baseUrl); }
        row = TestEnv.J(DanmuLearnService.List(A(new { limit = 50 }))).GetProperty("list").EnumerateArray().First(x => x.GetProperty("text").GetString() == bad);
        Assert.NotEqual("raw", row.GetProperty("status").GetString());

        // 模型比定时周期还慢：上一批没学完，定时器再到点也不把同一批再发一次
        var tag = Guid.NewGuid().ToString("N")[..6];
        DanmuLearnService.Ingest("测试台", "小张", "这个怎么保存" + tag);
        // sent signals that the model request has arrived; gate holds the response back until the
        // second timer fire has had its chance.
        using var sent = new ManualResetEventSlim();
        using var gate = new ManualResetEventSlim();
        // The slow model waits up to 5 seconds on gate, then answers that D1 is a duplicate.
        using var slow = new LoopbackHttp(_ => { sent.Set(); gate.Wait(5000); return (200, System.Text.Encoding.UTF8.GetBytes("{\"choices\":[{\"message\":{\"content\":\"[{\\\"no\\\":\\\"D1\\\",\\\"duplicate\\\":true}]\"}}]}"), "application/json"); });
        // The learning timer is a private static field, read by reflection so it can be fired on
        // demand.
        var timer = (Timer)typeof(DanmuLearnService).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        WorkspaceService.SetSetting("deepseek_base_url", slow.Url.TrimEnd('/'));
        // The finally below puts the timer back to a first fire after 40 s and a 60 s period, and
        // restores the model URL.
        try
        {
            // Change(0, Infinite) fires once now; waiting on sent confirms the first batch reached
            // the model before the timer fires again while that request is still held.
            timer.Change(0, Timeout.Infinite); Assert.True(sent.Wait(5000));
            timer.Change(0, Timeout.Infinite); Thread.Sleep(1000);
            // Releasing gate lets the first run finish; the sleeps give both callbacks time to
            // complete.
            gate.Set(); Thread.Sleep(1000);
        }
        finally { timer.Change(TimeSpan.FromSeconds(40), TimeSpan.FromSeconds(60)); WorkspaceService.SetSetting("deepseek_base_url", baseUrl); }
        // Exactly one model request may contain the tag, which shows the overlapping fire did not
        // resend the batch.
        lock (slow.Requests) Assert.Single(slow.Requests, x => x.body.Contains(tag));
    }

    [Fact] // 41 防护灯与节奏档位
    public void GuardLightsAndRhythmTiers()
    {
        // Registers key tk, marks it connected and records chat, which must yield a green light.
        GuardService.Ensure("tk", "测试号");
        GuardService.SetConnected("tk", true);
        GuardService.Ingest("tk");
        var item = TestEnv.J(GuardService.Status()).GetProperty("items").EnumerateArray().First(x => x.GetProperty("key").GetString() == "tk");
        Assert.Equal("green", item.GetProperty("light").GetString());
        // 11 分钟没弹幕 → 红灯；刚播过实时内容 → 断档档位有值。风险分两样都要算进去
        var st = ((System.Collections.IDictionary)typeof(GuardService).GetField("States", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)["tk"]!;
        st.GetType().GetField("LastChat")!.SetValue(st, DateTime.Now.AddMinutes(-11));
        // After MarkRealtime, the risk entry must carry a reason sub-score of 90 and idle band
        // green, and name the no-interaction reason.
        LiveReplyService.MarkRealtime("测试");
        var risk = TestEnv.J(RiskScoreService.Status()).GetProperty("items").EnumerateArray().First(x => x.GetProperty("key").GetString() == "tk");
        Assert.Equal(90, risk.GetProperty("sub").GetProperty("reason").GetInt32());
        Assert.Equal("green", risk.GetProperty("sub").GetProperty("idleBand").GetString());
        Assert.Contains("10 分钟无互动", risk.GetProperty("reason").GetString());
        // Reset removes the entry, so its display name must no longer appear.
        GuardService.Reset("tk");
        Assert.DoesNotContain("测试号", S(GuardService.Status()));

        // (50, 10) must be refused and (30, 200) accepted.
        Assert.False(Ok(RhythmService.SetConfig(50, 10)));
        Assert.True(Ok(RhythmService.SetConfig(30, 200)));
        // turbo is refused as a tier; locking to high makes Status report high, and an empty lock
        // clears locked.
        Assert.False(Ok(RhythmService.SetLock("turbo")));
        RhythmService.SetLock("high");
        Assert.Equal("high", TestEnv.J(RhythmService.Status()).GetProperty("tier").GetString());
        RhythmService.SetLock("");
        Assert.False(TestEnv.J(RhythmService.Status()).GetProperty("locked").GetBoolean());

        // The cooldown is given as the string 45 and must be reported back as the integer 45.
        AutoActionService.SetConfig(A(new { autoact_cooldown = "45" }));
        Assert.Equal(45, TestEnv.J(AutoActionService.Status()).GetProperty("cooldownSec").GetInt32());
    }

    [Fact] // 24 长稿进度：暂停时段落照收，完成后不再接受失败
    public void LongformRunStateMachine()
    {
        // Key A with 3 segments; a segment finished while paused still counts, so Done is 1 while
        // the status stays paused.
        LongformRun.Start("A", 3);
        LongformRun.Pause();
        var s = LongformRun.SegmentDone(0, 120);
        Assert.Equal(1, s.Done);
        Assert.Equal("paused", s.Status);
        Assert.Equal("running", LongformRun.Resume().Status);
        LongformRun.SegmentDone(1, 80);
        // Complete totals the characters of finished segments: 120 + 80 = 200.
        var done = LongformRun.Complete();
        Assert.Equal("done", done.Status);
        Assert.Equal(200, done.Chars);
        // Fail after Complete returns failed; after Reset the run is idle, and a further Fail
        // leaves it idle.
        Assert.Equal("failed", LongformRun.Fail("网络断了").Status);
        Assert.Equal("idle", LongformRun.Reset().Status);
        Assert.Equal("idle", LongformRun.Fail("x").Status);
    }

    [Fact] // 24 长口播润色（MatPolishLongform 调的批量润色）：逐行对应，违规说法改掉
    public void PolishLongformKeepsLinesAndFixesWording()
    {
        var lines = new List<string> { "家人们，这款橙子今天包邮到家，赶紧拍", "果肉饱满，汁水很足，到店就能提" };
        // The batch returns one line per input line; every line must be non-blank, and
        // ComplianceWords.Find must find nothing in it.
        var outLines = ProductCardBridge.PolishLongformBatch(lines);
        Assert.Equal(2, outLines.Count);
        Assert.All(outLines, l => Assert.False(string.IsNullOrWhiteSpace(l)));
        Assert.All(outLines, l => Assert.Null(ComplianceWords.Find(l)));
    }

    [Fact] // 23 主动弹幕：开关与每小时条数
    public void ActiveDanmuSwitchAndRate()
    {
        // With a max below the min, 30 and 10 are reported back as min 30 and max 30.
        var st = TestEnv.J(ActiveDanmuService.SetRate(30, 10));
        Assert.Equal(30, st.GetProperty("min").GetInt32());
        Assert.Equal(30, st.GetProperty("max").GetInt32());
        Assert.True(TestEnv.J(ActiveDanmuService.SetOn(true)).GetProperty("on").GetBoolean());
        Assert.False(TestEnv.J(ActiveDanmuService.SetOn(false)).GetProperty("on").GetBoolean());
    }
}
