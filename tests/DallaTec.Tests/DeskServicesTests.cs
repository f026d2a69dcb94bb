/*
 * Runs the desk services end to end by calling their methods with the JSON arguments they take and
 * reading each result back as JSON. It covers metric targets and their import, the script review
 * desk, QA cards and the QA node, schedule badges and virtual video focus, and the consistency and
 * panorama checks. Each test builds its own rows under names ending in Tag and asserts on the
 * returned fields. The QA node and headquarters tests put back the settings they change in finally
 * blocks, and the consistency test removes its fake file and script the same way.
 */
using System.Text.Json;
using DallaTec.Data;
using Xunit;

namespace DallaTec.Tests;

// 审核台、数据目标、问答卡、频道预告、自检：按 DataService.Invoke 的参数映射直接调服务方法
public class DeskServicesTests
{
    /// <summary>
    /// Six hex characters of a fresh Guid. Because the field is static, every test in one run
    /// shares the same suffix, while rows left by earlier runs carry different names.
    /// </summary>
    static readonly string Tag = Guid.NewGuid().ToString("N")[..6];
    /// <summary>
    /// Turns an anonymous object into a JsonElement, the argument shape the service methods take.
    /// </summary>
    static JsonElement A(object o) => JsonSerializer.SerializeToElement(o);
    /// <summary>
    /// Id, Ok and Err each read one field of a result after TestEnv.J turns it into JSON.
    /// GetProperty throws when the field is missing, which fails the test.
    /// </summary>
    static long Id(object r) => TestEnv.J(r).GetProperty("id").GetInt64();
    static bool Ok(object r) => TestEnv.J(r).GetProperty("ok").GetBoolean();
    static string Err(object r) => TestEnv.J(r).GetProperty("error").GetString() ?? "";

    /// <summary>
    /// xUnit builds a new instance for every test, so TestEnv.Init runs before each one.
    /// </summary>
    public DeskServicesTests() => TestEnv.Init();

    /// <summary>
    /// Makes a review category, then a review group filed under it, and returns the group id; the
    /// product name carries Tag as well.
    /// </summary>
    static long NewGroup()
    {
        long cat = Id(WorkspaceService.CategoryAdd(A(new { name = "审核分类" + Tag })));
        return Id(AuditGroupService.Save(A(new { name = "审核组" + Tag, categoryId = cat, product = "脐橙" + Tag })));
    }

    [Fact] // 34 直播数据目标：定目标、当日实际值来自手机上报的大屏数据、VP 配置存取
    public void MetricTargetsCompareWithTodaysMetrics()
    {
        var ch = "mt" + Tag;
        // The target is 40 orders, given by the Chinese display name; the listing below is
        // expected to report this metric as order_cnt.
        long id = Id(MetricTargetService.Save(A(new { channel = ch, metric = "成交订单数", target = 40 })));
        // The reported value arrives as the string "10", and the test expects it to surface as the
        // day's numeric actual.
        PlayLedger.RecordMetric(ch, JsonSerializer.Serialize(new { items = new[] { new { t = "成交订单数", v = "10" } } }));
        var row = TestEnv.J(MetricTargetService.List(A(new { channel = ch }))).GetProperty("rows")[0];
        Assert.Equal("order_cnt", row.GetProperty("metric").GetString());
        Assert.Equal(10, row.GetProperty("actual").GetDouble());
        // Progress is actual over target: 10 / 40 = 0.25.
        Assert.Equal(0.25, row.GetProperty("progress").GetDouble());
        Assert.True(Ok(MetricTargetService.Delete(id)));
        Assert.Equal(0, TestEnv.J(MetricTargetService.List(A(new { channel = ch }))).GetProperty("count").GetInt32());

        // VpSave and VpGet round-trip an arbitrary config object; lead is only a marker value to
        // find again.
        MetricTargetService.VpSave(A(new { config = new { lead = ch } }));
        Assert.Equal(ch, TestEnv.J(MetricTargetService.VpGet()).GetProperty("config").GetProperty("lead").GetString());
    }

    [Fact] // 导入：坏行跳过并说明，同键覆盖；清空导入只删导入的，手填的留着
    public void MetricImportSkipsBadRowsAndClearKeepsManual()
    {
        var ch = "mi" + Tag;
        // A hand-entered gmv target, which the import clear below is expected to keep.
        MetricTargetService.Save(A(new { channel = ch, metric = "gmv", target = 5000 }));
        var csv = Path.Combine(TestEnv.DataDir, "targets_" + Tag + ".csv");
        // There are four data rows: exposure 1000, a row dated 明天, a row with metric 心情, and
        // exposure 2000 under the same key as the first. The test expects the two odd rows to be
        // skipped and both exposure rows to count as added, with 2000 left because the later row
        // overwrites the earlier one.
        File.WriteAllText(csv, "直播间,日期,指标,目标\n" + ch + ",,曝光,1000\n" + ch + ",明天,曝光,1\n" + ch + ",,心情,3\n" + ch + ",,曝光,2000\n");
        var r = TestEnv.J(MetricTargetService.Import(A(new { path = csv })));
        Assert.Equal(2, r.GetProperty("added").GetInt32());
        Assert.Equal(2, r.GetProperty("skipped").GetInt32());
        var rows = TestEnv.J(MetricTargetService.List(A(new { channel = ch }))).GetProperty("rows");
        Assert.Equal(2000, rows.EnumerateArray().Single(x => x.GetProperty("metric").GetString() == "exposure").GetProperty("target").GetDouble());
        File.WriteAllText(csv, "直播间,日期,指标,目标\n" + ch + ",,曝光,\"3,000\"\n");   // 引号里的千分位逗号不拆列
        Assert.Equal(1, TestEnv.J(MetricTargetService.Import(A(new { path = csv }))).GetProperty("added").GetInt32());
        rows = TestEnv.J(MetricTargetService.List(A(new { channel = ch }))).GetProperty("rows");
        Assert.Equal(3000, rows.EnumerateArray().Single(x => x.GetProperty("metric").GetString() == "exposure").GetProperty("target").GetDouble());

        // ImportClear should drop the imported exposure row but not the manual gmv one.
        MetricTargetService.ImportClear();
        rows = TestEnv.J(MetricTargetService.List(A(new { channel = ch }))).GetProperty("rows");
        Assert.Equal("gmv", Assert.Single(rows.EnumerateArray()).GetProperty("metric").GetString());
        // Rows can also come inline instead of from a file; the test expects a row with target 0
        // to make the import fail.
        Assert.False(Ok(MetricTargetService.Import(A(new { rows = new[] { new { channel = ch, metric = "gmv", target = 0 } } }))));
    }

    [Fact] // 33 话术审核台：建组 → 投稿 → 审过 → 发布进分类（分类回到待同步）→ 组里计数
    public void AuditDraftIsReviewedAndPublished()
    {
        long gid = NewGroup();
        // Put takes several texts at once and returns their ids in the same order.
        var ids = TestEnv.J(AuditDraftService.Put(A(new { groupId = gid, texts = new[] { "家人们这款脐橙今天到店就能提", "第二条" + Tag } }))).GetProperty("ids");
        long did = ids[0].GetInt64();
        Assert.True(Ok(AuditDraftService.Update(A(new { id = did, status = "approved" }))));
        // Deleting the unapproved second draft leaves one publishable draft, which is why the
        // group's published count below is 1.
        Assert.True(Ok(AuditDraftService.Delete(ids[1].GetInt64())));

        // Publish returns the new script id and the category it landed in; the script is then read
        // back through DataService.ListScripts.
        var pub = TestEnv.J(AuditDraftService.Publish(did));
        long sid = pub.GetProperty("scriptId").GetInt64();
        var scripts = TestEnv.J(new DataService().ListScripts(pub.GetProperty("categoryId").GetInt64()));
        var s = scripts.EnumerateArray().Single(x => x.GetProperty("id").GetInt64() == sid);
        Assert.Equal("家人们这款脐橙今天到店就能提", s.GetProperty("text").GetString());
        Assert.Equal("draft", s.GetProperty("syncState").GetString());

        var g = TestEnv.J(AuditGroupService.List()).GetProperty("groups").EnumerateArray().Single(x => x.GetProperty("id").GetInt64() == gid);
        Assert.Equal(1, g.GetProperty("published").GetInt64());
        Assert.Equal("published", TestEnv.J(AuditDraftService.List(A(new { groupId = gid }))).GetProperty("drafts")[0].GetProperty("status").GetString());
        Assert.True(Ok(AuditGroupService.Delete(gid)));
    }

    [Fact] // 审核规则：没审过不能配音、不能发布；改了文字回到待审、配音作废；审过配音后发布带上音频
    public void AuditRulesAndVoiceTravelWithThePublish()
    {
        TestEnv.Stubs();
        long gid = NewGroup();
        long did = TestEnv.J(AuditDraftService.Put(A(new { groupId = gid, text = "今天下单到店就能核销" }))).GetProperty("ids")[0].GetInt64();
        // Both publishing and voicing are refused while the draft text is still unreviewed.
        Assert.Contains("没审过", Err(AuditDraftService.Publish(did)));
        Assert.Contains("先审文字", Err(AuditDraftService.ApproveVoice(A(new { id = did }))));

        AuditDraftService.Update(A(new { id = did, status = "approved" }));
        // With the text approved, ApproveVoice records a take and returns its file path, which
        // must exist.
        var v = TestEnv.J(AuditDraftService.ApproveVoice(A(new { id = did, role = "host" })));
        var take = v.GetProperty("audioPath").GetString()!;
        Assert.True(File.Exists(take));

        // Editing the text of an approved draft sends it back to pending and deletes the recorded
        // take, so the old take does not outlive the words it was recorded for.
        var u = TestEnv.J(AuditDraftService.Update(A(new { id = did, text = "今天下单，到店就能核销" })));
        Assert.Equal("pending", u.GetProperty("status").GetString());
        Assert.False(File.Exists(take));

        AuditDraftService.Update(A(new { id = did, status = "approved" }));
        // Voices the draft again after re-approval, this time without a role.
        AuditDraftService.ApproveVoice(A(new { id = did }));
        var pub = TestEnv.J(AuditDraftService.Publish(did));
        // The published audioPath is relative to WorkspaceService.AudioDir, so the test joins the
        // two before checking the file.
        Assert.True(File.Exists(Path.Combine(WorkspaceService.AudioDir, pub.GetProperty("audioPath").GetString()!)));
        // Once published, a draft can be neither published again nor edited.
        Assert.Contains("已经发布", Err(AuditDraftService.Publish(did)));
        Assert.Contains("不能再改", Err(AuditDraftService.Update(A(new { id = did, status = "rejected" }))));
    }

    [Fact] // 19 问答卡：知识库快捷问答 + 大模型写的商品问答 → 写进问答库替身 → 试问命中
    public void QaCardsGeneratedSavedAndAnswered()
    {
        TestEnv.Stubs();
        // A product knowledge entry whose title carries Tag, so the generated model-written card
        // can be picked out by Tag below.
        new DataService().AddKnowledge(A(new { title = "赣南脐橙" + Tag, content = "果径七十五毫米，现摘现发", kind = "product" }));
        // Generate is expected to mix cards taken from the knowledge base with cards written by
        // the model.
        var gen = TestEnv.J(QaCardGen.Generate());
        Assert.True(gen.GetProperty("ok").GetBoolean());
        var items = gen.GetProperty("items");
        Assert.Contains(items.EnumerateArray(), x => x.GetProperty("source").GetString() == "knowledge");
        var card = items.EnumerateArray().First(x => x.GetProperty("source").GetString() == "llm" && x.GetProperty("q").GetString()!.Contains(Tag));

        // Saving the whole list should report one write per card.
        var saved = TestEnv.J(QaCardGen.Save(A(new { items })));
        Assert.True(saved.GetProperty("ok").GetBoolean());
        Assert.Equal(items.GetArrayLength(), saved.GetProperty("count").GetInt32());
        // Asking a card's question verbatim must return that card's answer.
        var t = TestEnv.J(NodeQaClient.TestAsync(card.GetProperty("q").GetString()!).GetAwaiter().GetResult());
        Assert.True(t.GetProperty("ok").GetBoolean());
        Assert.Equal(card.GetProperty("a").GetString(), t.GetProperty("answer").GetString());

        // A card with an empty answer leaves nothing to write; this failure comes back under err,
        // not error.
        Assert.Contains("没有可写入", TestEnv.J(QaCardGen.Save(A(new { items = new[] { new { q = "只有问题", a = "" } } }))).GetProperty("err").GetString());
    }

    [Fact] // 19 问答节点：状态、设置维度、从稿子里学、导出漏答
    public void QaNodeSettingsLearnAndMissExport()
    {
        TestEnv.Stubs();
        // The current node status is kept so the finally block can put tenant and industry back.
        var old = TestEnv.J(NodeQaClient.Status());
        try
        {
            // Keeps the same node URL while changing tenant and industry; the returned status is
            // expected to show the new tenant and a configured node.
            var set = TestEnv.J(NodeQaClient.Save(A(new { node = WorkspaceService.GetSetting("qa_node_url", ""), tenant = "租户" + Tag, industry = "水果", store = "", anchor = "" })));
            Assert.Equal("租户" + Tag, set.GetProperty("status").GetProperty("tenant").GetString());
            Assert.True(set.GetProperty("status").GetProperty("configured").GetBoolean());

            // This text has the shape QaNode.Learn pairs. It splits after ？ into 脐橙甜不甜？ and the
            // statement after it; the first matches the question pattern and the second does not,
            // so they are stored as one question and answer.
            Assert.True(TestEnv.J(NodeQaClient.LearnTextAsync("脐橙甜不甜？甜度有十三度以上，不甜包退。", false).GetAwaiter().GetResult()).GetProperty("ok").GetBoolean());
            // Asked without the ？, the question still matches. QaNode's Norm keeps only letters
            // and digits, so both forms reduce to 脐橙甜不甜, an exact hit that scores 1000.
            Assert.Equal("qa", TestEnv.J(NodeQaClient.TestAsync("脐橙甜不甜").GetAwaiter().GetResult()).GetProperty("source").GetString());

            // No card answers this question; QaNode.Ask records unanswered text as a miss, and the
            // export is expected to contain it.
            NodeQaClient.AskAsync("能开发票吗" + Tag).GetAwaiter().GetResult();
            var ex = TestEnv.J(NodeQaClient.MissExportAsync().GetAwaiter().GetResult());
            var path = ex.GetProperty("path").GetString()!;
            Assert.Contains("能开发票吗" + Tag, File.ReadAllText(path));
            File.Delete(path);
        }
        finally
        {
            NodeQaClient.Save(A(new { node = WorkspaceService.GetSetting("qa_node_url", ""), tenant = old.GetProperty("tenant").GetString(), industry = old.GetProperty("industry").GetString(), store = "", anchor = "" }));
        }
    }

    [Fact] // 27 频道场景与预告：预告排期亮角标（已开始的最晚一场，否则下一场）、虚拟视频聚焦与关闭
    public void PrelaunchBadgesAndVirtualVideoFocus()
    {
        string c1 = "pa" + Tag, c2 = "pb" + Tag;
        // Start times are local now shifted by whole hours and written to the minute.
        var now = DateTime.Now;
        // For each channel, the badge goes to the latest show already started, otherwise the next
        // one. c1 has one show that started an hour ago (电商) and one an hour ahead, so 电商 wins. c2
        // has two future shows, so the one three hours ahead (团购) wins.
        var r = TestEnv.J(PrelaunchScheduleService.ApplyBadges(A(new
        {
            rows = new object[]
            {
                new { channel = c1, scene = "电商", start = now.AddHours(-1).ToString("yyyy-MM-dd HH:mm"), title = "早场" },
                new { channel = c1, scene = "娱乐", start = now.AddHours(1).ToString("yyyy-MM-dd HH:mm"), title = "晚场" },
                new { channel = c2, scene = "团购", start = now.AddHours(3).ToString("yyyy-MM-dd HH:mm"), title = "夜场" },
                new { channel = c2, scene = "娱乐", start = now.AddHours(5).ToString("yyyy-MM-dd HH:mm"), title = "深夜" },
                new { channel = c2, scene = "随便", start = "", title = "坏行" },
            },
        })).GetAwaiter().GetResult());
        // Two badges are applied, one per channel; the row with an empty start is the single
        // skipped entry.
        Assert.Equal(2, r.GetProperty("applied").GetInt32());
        Assert.Equal(1, r.GetProperty("skipped").GetArrayLength());
        var list = TestEnv.J(ChannelScene.All()).GetProperty("channels").EnumerateArray().ToList();
        Assert.Equal("ecommerce", list.Single(x => x.GetProperty("channel").GetString() == c1).GetProperty("manualScene").GetString());
        Assert.Equal("douyin", list.Single(x => x.GetProperty("channel").GetString() == c2).GetProperty("scene").GetString());

        // Sets a Tag product as the manual product for c1, which the focus call below is expected
        // to report.
        LiveProductScope.Set("脐橙" + Tag, c1, "manual", true);
        // Focusing c1 under the key douyin+Tag returns c1's scene and product; the same key is
        // used afterwards to turn the settings off.
        var f = TestEnv.J(VirtualVideoService.ApplyFocusAsync(c1, "douyin" + Tag).GetAwaiter().GetResult());
        Assert.Equal("ecommerce", f.GetProperty("scene").GetString());
        Assert.Equal("脐橙" + Tag, f.GetProperty("product").GetString());
        var d = TestEnv.J(VirtualVideoService.DisableCurrentSettingsAsync("douyin" + Tag, "平台提示疑似录播").GetAwaiter().GetResult());
        // wasOn confirms the earlier focus left settings on, and the reply names c1 as their
        // channel.
        Assert.True(d.GetProperty("wasOn").GetBoolean());
        Assert.Equal(c1, d.GetProperty("channel").GetString());
        // With an empty key, the call is expected to report failure rather than throw.
        Assert.False(TestEnv.J(VirtualVideoService.DisableCurrentSettingsAsync("", "").GetAwaiter().GetResult()).GetProperty("ok").GetBoolean());
    }

    [Fact] // 27 取排期：总部连不上时说清楚，不抛
    public void PrelaunchFetchReportsUnreachableHq()
    {
        var old = WorkspaceService.GetSetting("channel_scene_hq", "");
        // Points the headquarters address at a port from TestEnv.FreePort; the test relies on
        // nothing answering there, and the old address is restored in finally.
        WorkspaceService.SetSetting("channel_scene_hq", "http://127.0.0.1:" + TestEnv.FreePort());
        try
        {
            // Fetch must turn the failed connection into ok=false with a readable error instead of
            // throwing.
            var r = TestEnv.J(PrelaunchScheduleService.Fetch("C1").GetAwaiter().GetResult());
            Assert.False(r.GetProperty("ok").GetBoolean());
            Assert.Contains("连不上总部", r.GetProperty("error").GetString());
        }
        finally { WorkspaceService.SetSetting("channel_scene_hq", old); }
    }

    [Fact] // 35 一致性自检找出后缀不对的音频和丢了的话术音频；全景体检拢齐各服务状态
    public void ConsistencyAndPanoramaFindProblems()
    {
        TestEnv.Stubs();
        Directory.CreateDirectory(WorkspaceService.AudioDir);
        var wavAsMp3 = Path.Combine(WorkspaceService.AudioDir, "cx_" + Tag + ".mp3");
        // Writes sixteen header bytes, RIFF…WAVEfmt, plus 32 zero bytes. RIFF at offset 0 and WAVE
        // at offset 8 are what J.IsWav looks for, yet the file is named .mp3.
        File.WriteAllBytes(wavAsMp3, "RIFF\0\0\0\0WAVEfmt "u8.ToArray().Concat(new byte[32]).ToArray());
        var ds = new DataService();
        long cat = Id(WorkspaceService.CategoryAdd(A(new { name = "自检" + Tag })));
        long sid = Id(ds.AddScript(A(new { categoryId = cat, name = "n", text = "t" })));
        using (var conn = AppDb.Open())
        using (var cmd = conn.CreateCommand())
        {
            // Writes audio_path straight into the database, so the script refers to an audio file
            // that is not there.
            cmd.CommandText = "UPDATE scripts SET audio_path='gone_" + Tag + ".wav' WHERE id=" + sid;
            cmd.ExecuteNonQuery();
        }
        try
        {
            var checks = TestEnv.J(ConsistencyService.Run()).GetProperty("checks").EnumerateArray().ToDictionary(x => x.GetProperty("name").GetString()!);
            // The extension check is expected to quote the file's first bytes in hex; 52 49 46 46
            // is ASCII for RIFF.
            Assert.Contains(checks["audio_ext"].GetProperty("samples").EnumerateArray(), x => x.GetString()!.Contains("cx_" + Tag + ".mp3") && x.GetString()!.Contains("52 49 46 46"));
            Assert.Contains(checks["script_audio"].GetProperty("samples").EnumerateArray(), x => x.GetString()!.Contains("gone_" + Tag));
        }
        finally
        {
            // The fake file and the script are removed even when an assertion fails.
            File.Delete(wavAsMp3);
            ds.DeleteScript(A(new { id = sid }));
        }

        // Panorama reports each part by name; qa and license are expected to be ok, and the
        // consistency part to carry its checks.
        var parts = TestEnv.J(PanoramaService.Run()).GetProperty("parts").EnumerateArray().ToDictionary(x => x.GetProperty("name").GetString()!);
        Assert.True(parts["qa"].GetProperty("ok").GetBoolean());
        Assert.True(parts["license"].GetProperty("ok").GetBoolean());
        Assert.True(parts["consistency"].GetProperty("data").GetProperty("checks").GetArrayLength() > 0);
    }
}
