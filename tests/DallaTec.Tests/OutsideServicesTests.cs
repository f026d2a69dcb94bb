/*
 * Drives the features that call outside services through the program's own clients, with the
 * remote ends served by local stubs started through TestEnv.Stubs() or TestEnv.Server(). Wav
 * synthesizes test audio through the stub TTS relay and saves it under the data directory, and
 * WaitFor polls an asynchronous status until a condition holds or a deadline passes. Names,
 * questions and files get the shared Tag suffix, so data left in the stub stores by earlier runs
 * or other tests does not match. Tests that change persisted settings, such as the API key, put
 * them back in finally.
 */
using System.Text;
using System.Text.Json;
using DallaTec.Data;
using Xunit;

namespace DallaTec.Tests;

// 连外部服务的那些功能：走程序自己的服务代码，对面是 127.0.0.1 上的替身
public class OutsideServicesTests
{
    /// <summary>
    /// Initialised once when the class is first used, so every test here shares one six-character
    /// suffix.
    /// </summary>
    static readonly string Tag = Guid.NewGuid().ToString("N")[..6];

    /// <summary>让替身的 TTS 念一段，落成 wav 文件（测试素材）。</summary>
    static string Wav(string text, string name)
    {
        // Posts {text} to the stub relay's tts route and writes the returned bytes unchanged to
        // test_wav/name.wav, failing the test on a non-success status.
        var b = TestEnv.Stubs();
        using var c = new StringContent(JsonSerializer.Serialize(new { text }), Encoding.UTF8, "application/json");
        using var r = TestEnv.Http.PostAsync(b + "/api/compute/relay/tts", c).GetAwaiter().GetResult();
        Assert.True(r.IsSuccessStatusCode);
        var dir = Path.Combine(TestEnv.DataDir, "test_wav");
        Directory.CreateDirectory(dir);
        var f = Path.Combine(dir, name + ".wav");
        File.WriteAllBytes(f, r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
        return f;
    }

    /// <summary>
    /// Calls get once, then every 300 ms until done holds or sec seconds pass, and returns the last
    /// result either way, so callers must still assert the final state; the default 60 s allows
    /// about 200 retries.
    /// </summary>
    static JsonElement WaitFor(Func<JsonElement> get, Func<JsonElement, bool> done, int sec = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(sec);
        var last = get();
        while (!done(last) && DateTime.UtcNow < until) { Thread.Sleep(300); last = get(); }
        return last;
    }

    // 2 授权与激活：每条都被授权云替身拒绝，本机没有签证
    [Fact]
    public void Licence_bridge_methods_are_all_refused()
    {
        TestEnv.Stubs();
        // With no saved visa, Status reports no_visa; register, login and activate are each
        // refused, and Refresh(true) reports no_account.
        var status = TestEnv.J(WbLicense.Status());
        Assert.Equal("no_visa", status.GetProperty("code").GetString());
        var reg = TestEnv.J(WbLicense.Register("u" + Tag, "password123", ""));
        Assert.False(reg.GetProperty("ok").GetBoolean());
        // The register error comes from the stub, so its text must contain 替身.
        Assert.Contains("替身", reg.GetProperty("error").GetString());
        var login = TestEnv.J(WbLicense.Login("u" + Tag, "password123", ""));
        Assert.False(login.GetProperty("ok").GetBoolean());
        Assert.Equal("disabled", login.GetProperty("code").GetString());
        Assert.False(TestEnv.J(WbLicense.Activate("ABCD-EFGH", "")).GetProperty("ok").GetBoolean());
        Assert.Equal("no_account", TestEnv.J(WbLicense.Refresh(true)).GetProperty("code").GetString());

        var ws = TestEnv.J(LicenseService.Status());
        Assert.False(ws.GetProperty("licensed").GetBoolean());
        Assert.Equal("no_visa", ws.GetProperty("visaCode").GetString());
        // Activate takes a single JsonElement holding the username, password and code.
        var act = TestEnv.J(LicenseService.Activate(TestEnv.Json(JsonSerializer.Serialize(new { username = "u" + Tag, password = "password123", code = "ABCD" }))));
        Assert.False(act.GetProperty("ok").GetBoolean());
        Assert.False(TestEnv.J(LicenseService.Heartbeat(true)).GetProperty("ok").GetBoolean());
        // After all these refusals, nothing may have been stored in the wb_visa setting.
        Assert.Equal("", WorkspaceService.GetSetting("wb_visa", ""));
    }

    // 3 授权闸门：没有签证 → 未授权，受管的方法直接抛出
    [Fact]
    public void Gate_refuses_gated_method_without_visa()
    {
        TestEnv.Stubs();
        Assert.False(LicenseService.Evaluate().licensed);
        // AiTest is gated and must throw an Exception whose message contains 未激活, while
        // SettingsGet must pass without throwing.
        var ex = Assert.Throws<Exception>(() => LicenseService.Gate("AiTest"));
        Assert.Contains("未激活", ex.Message);
        LicenseService.Gate("SettingsGet");   // 不受管的放行
    }

    // 17 声音克隆：探测、状态、导入样片后试听合成（替身用 espeak-ng 念）
    [Fact]
    public void Clone_detect_status_and_test_synthesis()
    {
        var b = TestEnv.Stubs();
        // DetectNow must find the clone service under the stub base URL, and the status must show
        // it healthy with the model ready.
        var det = TestEnv.J(CloneService.DetectNow());
        Assert.True(det.GetProperty("ok").GetBoolean());
        Assert.StartsWith(b, det.GetProperty("cloneUrl").GetString());
        var st = TestEnv.J(CloneService.GetStatus());
        Assert.True(st.GetProperty("healthy").GetBoolean() && st.GetProperty("modelReady").GetBoolean());

        // ImportSample returns a path that must exist and be listed by its file name.
        var imported = CloneService.ImportSample(Wav("样片测试", "clone_" + Tag));
        Assert.True(File.Exists(imported));
        Assert.Contains(TestEnv.J(CloneService.ListSamples()).EnumerateArray(), s => s.GetProperty("file").GetString() == Path.GetFileName(imported));
        // StartTest runs in the background; WaitFor stops on done or error, and the test then
        // requires done with a result file.
        CloneService.StartTest("今天的橙子很新鲜", Path.GetFileName(imported));
        var ts = WaitFor(() => TestEnv.J(CloneService.GetTestStatus()), x => x.GetProperty("state").GetString() is "done" or "error");
        Assert.Equal("done", ts.GetProperty("state").GetString());
        Assert.True(ts.GetProperty("hasFile").GetBoolean());
    }

    // 17 样片改名：副播角色跟着改名后列出的名字（本机=带扩展名的新文件名）走
    [Fact]
    public void Clone_rename_keeps_voice_role()
    {
        TestEnv.Stubs();
        var imported = CloneService.ImportSample(Wav("改名样片", "role_" + Tag));
        // The role is keyed by the sample's file name; after the rename, the role map must be
        // keyed by the new name with .wav added, and 副播 must resolve to that file.
        Assert.True(TestEnv.J(CloneService.VoiceRoleSet(Path.GetFileName(imported), "cohost")).GetProperty("ok").GetBoolean());
        Assert.True(TestEnv.J(CloneService.RenameSample(imported, "role_" + Tag + "-晚场")).GetProperty("ok").GetBoolean());
        var renamed = "role_" + Tag + "-晚场.wav";
        Assert.Equal("cohost", TestEnv.J(CloneService.VoiceRolesGet()).GetProperty(renamed).GetString());
        Assert.Equal(renamed, Path.GetFileName(CloneService.ResolveSpkForRole("副播")));
    }

    // 20 训练音色：素材能传上去，开训被节点拒绝（没装训练环境），产物为空
    [Fact]
    public void Train_upload_then_start_reports_no_training_environment()
    {
        TestEnv.Stubs();
        // Nodes and Upload succeed, with upload returning a non-empty remote name; Start must then
        // fail with an error about the training environment and a non-empty hint.
        var nodes = TestEnv.J(TrainService.Nodes());
        Assert.True(nodes.GetProperty("ok").GetBoolean());
        var up = TestEnv.J(TrainService.Upload(Wav("训练素材", "train_" + Tag), ""));
        Assert.True(up.GetProperty("ok").GetBoolean());
        Assert.NotEqual("", up.GetProperty("remote").GetString());
        var start = TestEnv.J(TrainService.Start("exp" + Tag, "", "", 15, 8));
        Assert.False(start.GetProperty("ok").GetBoolean());
        Assert.Contains("训练环境", start.GetProperty("error").GetString());
        Assert.NotEqual("", start.GetProperty("hint").GetString());
        // With nothing trained, Weights lists no items and Status reports not running.
        var w = TestEnv.J(TrainService.Weights(""));
        Assert.True(w.GetProperty("ok").GetBoolean());
        Assert.Equal(0, w.GetProperty("items").GetArrayLength());
        Assert.False(TestEnv.J(TrainService.Status("", 60)).GetProperty("running").GetBoolean());
    }

    // 21 音色池：列出替身文件夹里的音色，改属性，拉回本机样片库
    [Fact]
    public void VoicePool_list_label_fetch()
    {
        TestEnv.Stubs();
        // Files copied into the stubs' voices folder are what List reports, named by file name
        // without extension.
        var voices = Path.Combine(TestEnv.StubsDir, "voices");
        Directory.CreateDirectory(voices);
        var stem = "pool_" + Tag;
        File.Copy(Wav("音色池", "src_" + Tag), Path.Combine(voices, stem + ".wav"), true);

        var list = TestEnv.J(VoicePoolService.List());
        Assert.True(list.GetProperty("ok").GetBoolean());
        Assert.Contains(list.GetProperty("voices").EnumerateArray(), v => v.GetProperty("name").GetString() == stem);
        // Label passes only a gender, and the voice listed again must show it.
        var lab = TestEnv.J(VoicePoolService.Label("", stem + ".wav", null, "女", null));
        Assert.True(lab.GetProperty("ok").GetBoolean());
        var again = TestEnv.J(VoicePoolService.List()).GetProperty("voices").EnumerateArray().First(v => v.GetProperty("name").GetString() == stem);
        Assert.Equal("女", again.GetProperty("gender").GetString());

        // The fetched file must lie under the clone samples directory, and fetching an unknown
        // name must fail.
        var f = TestEnv.J(VoicePoolService.Fetch("", stem, false));
        Assert.True(f.GetProperty("ok").GetBoolean());
        Assert.StartsWith(CloneService.SamplesDir, f.GetProperty("file").GetString());
        Assert.False(TestEnv.J(VoicePoolService.Fetch("", "no_such_" + Tag, false)).GetProperty("ok").GetBoolean());
    }

    // 22 声线穿插：两条参考音参与轮换，试一条能合成出来
    [Fact]
    public void VoiceMix_set_and_preview()
    {
        TestEnv.Stubs();
        var a = Wav("甲", "mix_a_" + Tag);
        var b = Wav("乙", "mix_b_" + Tag);
        // Two enabled references with equal weight, passed to Update as a JSON string.
        var items = JsonSerializer.Serialize(new[] { new { path = a, name = "甲", weight = 1, on = true }, new { path = b, name = "乙", weight = 1, on = true } });
        TestEnv.J(VoiceMix.Update(true, items));
        var p = TestEnv.J(VoiceMix.Preview("穿插试一条"));
        Assert.True(p.GetProperty("ok").GetBoolean());
        // The preview reports the reference it used, which must be one of the two, and its output
        // file must exist.
        Assert.Contains(p.GetProperty("reference").GetString(), new[] { a, b });
        Assert.True(File.Exists(p.GetProperty("file").GetString()));
        // Mixing is turned off with an empty list so the setting does not carry into other tests.
        VoiceMix.Update(false, "");
    }

    // 36 AI：连通测试回「正常」，弹幕回复从问题里来；没填 Key 时报错不发请求
    [Fact]
    public void Ai_test_and_reply_through_chat_stand_in()
    {
        TestEnv.Stubs();
        // The chat stub answers the connectivity test with 正常, and the reply to a question must
        // contain that question's Tag.
        var t = TestEnv.J(AiScriptService.TestAsync("").GetAwaiter().GetResult());
        Assert.True(t.GetProperty("ok").GetBoolean());
        Assert.Equal("正常", t.GetProperty("reply").GetString());
        var r = TestEnv.J(AiScriptService.ChatOnce("橙子甜不甜" + Tag, "", "").GetAwaiter().GetResult());
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.Contains(Tag, r.GetProperty("reply").GetString());
    }

    [Fact]
    public void Ai_without_key_is_refused_locally()
    {
        TestEnv.Stubs();
        // The key is a persisted setting, so it is saved here and written back in finally.
        var key = WorkspaceService.GetSetting("deepseek_api_key", "");
        WorkspaceService.SetSetting("deepseek_api_key", "");
        try
        {
            // With an empty key the test must fail locally with an error that mentions Key.
            var t = TestEnv.J(AiScriptService.TestAsync("").GetAwaiter().GetResult());
            Assert.False(t.GetProperty("ok").GetBoolean());
            Assert.Contains("Key", t.GetProperty("error").GetString());
        }
        finally { WorkspaceService.SetSetting("deepseek_api_key", key); }
    }

    // 19 问答库替身的规则：录入后能命中，没命中记漏答，标记处理完就不再列出
    [Fact]
    public void Qa_store_hit_miss_and_done()
    {
        TestEnv.Stubs();
        var q = "几点发货" + Tag;
        // After an upsert, asking the question with 呀？ added must hit with source qa and the
        // stored answer, and the audio URL must download to a non-empty result.
        Assert.True(TestEnv.J(NodeQaClient.UpsertAsync(q, "下午四点前下单当天发").GetAwaiter().GetResult()).GetProperty("ok").GetBoolean());
        var hit = NodeQaClient.AskAsync(q + "呀？").GetAwaiter().GetResult();
        Assert.Equal("qa", hit.source);
        Assert.Equal("下午四点前下单当天发", hit.answer);
        Assert.NotEqual("", NodeQaClient.DownloadAsync(hit.audioUrl).GetAwaiter().GetResult());

        // 漏答要问库里谁都不沾边的：替身按「存过的问题被问句包含」算命中，别的测试录的快捷问答「停车」推进问答库后会撞上「停车位」
        var miss = "有没有充电桩" + Tag;
        Assert.NotEqual("qa", NodeQaClient.AskAsync(miss).GetAwaiter().GetResult().source);
        // Miss lists up to 200 rows; the row for this question is marked done by its norm value
        // and must then drop out of the list.
        var rows = TestEnv.J(NodeQaClient.MissAsync(200).GetAwaiter().GetResult()).GetProperty("rows");
        var row = rows.EnumerateArray().First(x => x.GetProperty("text").GetString() == miss);
        Assert.True(TestEnv.J(NodeQaClient.MissDoneAsync([row.GetProperty("norm").GetString()!]).GetAwaiter().GetResult()).GetProperty("ok").GetBoolean());
        rows = TestEnv.J(NodeQaClient.MissAsync(200).GetAwaiter().GetResult()).GetProperty("rows");
        Assert.DoesNotContain(rows.EnumerateArray(), x => x.GetProperty("text").GetString() == miss);
    }

    // 52 更新：更新源报的就是正在跑的版本 → 已是最新
    [Fact]
    public void Update_check_route_says_latest()
    {
        TestEnv.Server();
        // The check route must return 200 with a status whose current and latest codes are equal
        // and available false, and the status route must then report latest.
        var (code, body) = TestEnv.Get("/api/studio/update/check");
        Assert.Equal(200, code);
        Assert.True(TestEnv.Json(body).TryGetProperty("status", out var st), body);
        Assert.False(st.GetProperty("available").GetBoolean());
        Assert.Equal(st.GetProperty("currentCode").GetInt32(), st.GetProperty("latestCode").GetInt32());
        var s2 = TestEnv.Json(TestEnv.Get("/api/studio/update/status").body);
        Assert.Equal("latest", s2.GetProperty("state").GetString());
    }

    // 55 暖场包：预热从 NAS 替身拉清单和文件（sha256 对得上），本机目录和取文件路由都看得到
    [Fact]
    public void Warm_prewarm_pulls_pack_from_nas()
    {
        TestEnv.Server();
        // The pack file is placed under nas/warm/<current voice> in the stubs folder, so a prewarm
        // for this voice finds it.
        var voice = WarmPackCache.CurrentVoice();
        var dir = Path.Combine(TestEnv.StubsDir, "nas", "warm", voice);
        Directory.CreateDirectory(dir);
        var stem = "opening_" + Tag;
        File.Copy(Wav("欢迎来到直播间", "warm_" + Tag), Path.Combine(dir, stem + ".wav"), true);
        var key = "warm/" + voice + "/" + stem;   // 本机目录里的 key 不带扩展名

        // Prewarm must answer 200; the catalog is then polled for up to 30 s until the key
        // appears.
        Assert.Equal(200, TestEnv.Post("/api/studio/warm/prewarm", new { }).status);
        var cat = WaitFor(() => TestEnv.Json(TestEnv.Get("/api/studio/warm/catalog").body),
            x => x.GetProperty("items").EnumerateArray().Any(i => i.GetProperty("key").GetString() == key), 30);
        Assert.Contains(cat.GetProperty("items").EnumerateArray(), i => i.GetProperty("key").GetString() == key);
        // The key holds slashes, so it is URL-escaped in the query.
        var (code, _) = TestEnv.Get("/api/studio/warm/file?key=" + Uri.EscapeDataString(key));
        Assert.Equal(200, code);

        // 本机那份丢了：清单没变的增量同步也要把它补回来
        File.Delete(WarmPackCache.ResolveLocalFile(key)!.FullPath);
        var until = DateTime.UtcNow.AddSeconds(30);
        while (WarmPackCache.ResolveLocalFile(key) == null && DateTime.UtcNow < until) { TestEnv.Post("/api/studio/warm/prewarm", new { }); Thread.Sleep(300); }
        Assert.Equal(200, TestEnv.Get("/api/studio/warm/file?key=" + Uri.EscapeDataString(key)).status);
    }

    // 49 话术系统：云端写稿排队 → 状态里读到中转存下的成品；参考稿发出去再读回
    [Fact]
    public void Script_generate_status_and_reference_routes()
    {
        TestEnv.Server();
        var product = "测试脐橙" + Tag;
        // per and attrs go in with the request; the status is polled for up to 90 s, then must be
        // ready with at least one segment.
        var g = TestEnv.Json(TestEnv.Post("/api/studio/script/generate", new { product, productId = product, per = 2, attrs = new { 产地 = "赣州" } }).body);
        Assert.True(g.GetProperty("ok").GetBoolean());
        // && binds tighter than ||, so the wait stops when ready is true or when any status field
        // appears; a status-only reply ends the wait and then fails the ready assertion.
        var st = WaitFor(() => TestEnv.Json(TestEnv.Get("/api/studio/script/status?productId=" + Uri.EscapeDataString(product)).body),
            x => x.TryGetProperty("ready", out var r) && r.ValueKind == JsonValueKind.True || x.TryGetProperty("status", out _), 90);
        Assert.True(st.GetProperty("ready").GetBoolean());
        Assert.True(st.GetProperty("segments").GetArrayLength() > 0);

        // Posting a version 1 reference returns a refKey, and reading it back by product id and
        // version must return the same key.
        var post = TestEnv.Json(TestEnv.Post("/api/studio/script/reference", new { product, productId = product, version = "1", segments = new[] { new { text = "第一段参考稿" } } }).body);
        Assert.True(post.GetProperty("ok").GetBoolean());
        var back = TestEnv.Json(TestEnv.Get("/api/studio/script/reference?productId=" + Uri.EscapeDataString(product) + "&version=1").body);
        Assert.True(back.GetProperty("ok").GetBoolean());
        Assert.Equal(post.GetProperty("refKey").GetString(), back.GetProperty("refKey").GetString());
        // An empty segments array must be refused.
        var empty = TestEnv.Json(TestEnv.Post("/api/studio/script/reference", new { product, segments = Array.Empty<object>() }).body);
        Assert.False(empty.GetProperty("ok").GetBoolean());
    }
}
