/*
 * Routes named method calls with JSON arguments to handlers, and serves the script, category,
 * device, knowledge and report rows kept in the SQLite database that AppDb opens. Invoke passes
 * every method name to LicenseService.Gate first. A switch then maps each name to a handler in
 * this class or in another service, and several names share one handler. Arguments are read
 * through the GetString, GetLong, GetBool, GetDouble and GetStringArray helpers, which fall back
 * to a default instead of failing on missing or mistyped fields. The constructor adds the pack
 * sync columns to scripts through EnsureSyncColumns, and each script edit returns the affected
 * category's synced scripts to the draft state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;

namespace DallaTec.Data;

/// <summary>
/// Has no instance state of its own: both fields are static, so every instance shares the heartbeat
/// count and the column-setup flag.
/// </summary>
public class DataService
{
    // 遥测心跳计数（每次 GetTelemetry +1）
    private static long _heartbeatTick;
    /// <summary>
    /// Works as a 0/1 flag for EnsureSyncColumns. It is 1 once a caller has claimed the column
    /// setup, and it goes back to 0 if that setup throws, so the next call runs it again.
    /// </summary>
    private static int _syncColumnsReady;

    /// <summary>
    /// Each construction tries the sync column setup. The static flag makes every call after the
    /// first successful one return at once, so constructing many instances costs little.
    /// </summary>
    public DataService()
    {
        // Failures are swallowed so construction never throws. Because EnsureSyncColumns resets
        // its flag on error, the next instance tries again.
        try { EnsureSyncColumns(); } catch { }
    }

    /// <summary>
    /// Returns whatever the chosen handler returns: an anonymous object, a list, a plain string
    /// from a cancelled dialog, or a service result. Unknown names throw.
    /// </summary>
    public object Invoke(string method, JsonElement args)
    {
        // Runs before the switch for every name, unknown ones included. Whatever the gate does
        // with a name therefore happens before any handler or argument parsing.
        LicenseService.Gate(method);
        switch (method)
        {
            case "GetTelemetry": return GetTelemetry();
            case "GetCategoryTree": return GetCategoryTree();
            case "ListScripts": return ListScripts(GetLong(args, "categoryId", 0));
            case "AddScript": return AddScript(args);
            case "UpdateScript": return UpdateScript(args);
            case "DeleteScript": return DeleteScript(args);
            case "GetDevices": return GetDevices();
            case "GetKnowledge": return GetKnowledge();
            case "AddKnowledge": return AddKnowledge(args);
            case "ListReports": return ListReports();
            case "ClearCategory": return ClearCategory(args);
            // Several names lead to the same call with the same arguments. For example,
            // PackSubmit, ScriptPackSubmit and PackSyncSubmit all reach SubmitFromArgs, so
            // changing one of these handlers changes it for every name that shares it.
            case "PackBuild": return PackSyncService.BuildPackFromArgs(args);
            case "PackBuildFromLocal": return PackSyncService.BuildPackFromArgs(args);
            case "ScriptPackBuild": return PackSyncService.BuildPackFromArgs(args);
            case "PackSubmit": return PackSyncService.SubmitFromArgs(args);
            case "ScriptPackSubmit": return PackSyncService.SubmitFromArgs(args);
            case "PackSyncSubmit": return PackSyncService.SubmitFromArgs(args);
            case "PackSubmitBackground": return PackSyncService.SubmitBackgroundFromArgs(args);
            case "PackSubmitAsync": return PackSyncService.SubmitBackgroundFromArgs(args);
            case "ScriptPackSubmitAsync": return PackSyncService.SubmitBackgroundFromArgs(args);
            case "PackStatus": return PackSyncService.GetStatusFromArgs(args);
            case "ScriptPackStatus": return PackSyncService.GetStatusFromArgs(args);
            case "PackSyncStatus": return PackSyncService.GetStatusFromArgs(args);
            case "PackPull": return PackSyncService.PullFromArgs(args);
            case "ScriptPackPull": return PackSyncService.PullFromArgs(args);
            case "PackSyncPull": return PackSyncService.PullFromArgs(args);
            case "PackConfig": return PackSyncService.GetConfig();
            case "PackSyncConfig": return PackSyncService.GetConfig();
            case "PackLocalState": return PackSyncService.LocalStateSummary();
            case "ScriptPackState": return PackSyncService.LocalStateSummary();
            // Blocks the calling thread until the self test completes. GetAwaiter().GetResult()
            // rethrows the task's own exception rather than wrapping it in an AggregateException,
            // and the same holds for every other blocking call in this switch.
            case "PackSelftest": return PackSyncService.SelfTestAsync().GetAwaiter().GetResult();
            case "PackSelfTest": return PackSyncService.SelfTestAsync().GetAwaiter().GetResult();
            case "PackSyncSelftest": return PackSyncService.SelfTestAsync().GetAwaiter().GetResult();
            case "StartTtsBatch": return TtsBatch.Start(GetLong(args, "categoryId", 0), GetString(args, "role", ""));
            // —— 真批量合成工作台（多角色×多品类千条，进度会话化）——
            case "StartTtsBatchAll": return TtsBatch.StartAll(GetString(args, "role", "主播"), (int)GetLong(args, "per", 15), GetBool(args, "force", false));
            // Same call as StartTtsBatchAll, except that force is always true here, so no argument
            // can turn forced resynthesis off.
            case "StartTtsResynthAll": return TtsBatch.StartAll(GetString(args, "role", "主播"), (int)GetLong(args, "per", 15), true);
            case "TtsStatus": return TtsBatch.Status();
            case "TtsDrafts": return TtsBatch.Drafts(GetLong(args, "categoryId", 0), GetString(args, "role", ""));
            case "TtsSetCurrent": return TtsBatch.SetCurrent(GetLong(args, "taskId", 0), GetLong(args, "draftId", 0));
            case "TtsRegenDraft": return TtsBatch.RegenDraft(GetLong(args, "taskId", 0), GetLong(args, "draftId", 0));
            case "TtsPause": return TtsBatch.Pause(GetLong(args, "taskId", 0));
            case "TtsResume": return TtsBatch.Resume(GetLong(args, "taskId", 0));
            case "TtsCancel": return TtsBatch.Cancel(GetLong(args, "taskId", 0));
            case "TtsGenDrafts":
                // count defaults to 15. The long is cast to int, so an oversized value wraps
                // instead of failing, as in every (int)GetLong call below.
                return TtsBatch.GenDraftsAsync(GetLong(args, "categoryId", 0), GetString(args, "role", ""), (int)GetLong(args, "count", 15), GetString(args, "product", ""), GetString(args, "rhythm", "")).GetAwaiter().GetResult();
            case "TtsSynthDrafts":
                {
                    // Each element of indexes must be a JSON number that fits in an int, because
                    // GetInt32 throws otherwise. A missing or non-array indexes passes an empty
                    // list to SynthDrafts.
                    var idx = new List<int>();
                    if (args.TryGetProperty("indexes", out var a) && a.ValueKind == JsonValueKind.Array)
                        foreach (var x in a.EnumerateArray()) idx.Add(x.GetInt32());
                    return TtsBatch.SynthDrafts(idx);
                }
            // ===== 账号定位话术池：追加生成 + 后台合使用音频 =====
            case "ProductPoolGenerate":
                // existing comes from GetStringArray, which drops non-string entries, and is
                // copied into a new list. product defaults to an empty string, count to 15 and
                // role to 主播.
                return TtsBatch.GenPoolDraftsAsync(
                    GetString(args, "product", ""),
                    (int)GetLong(args, "count", 15),
                    GetString(args, "role", "主播"),
                    new List<string>(GetStringArray(args, "existing"))).GetAwaiter().GetResult();
            case "ProductPoolList":
                return TtsBatch.PoolList(GetString(args, "product", ""));
            case "ProductAutoFill":
                return TtsBatch.AutoFillProductAsync(GetString(args, "product", ""), GetString(args, "role", "主播"), (int)GetLong(args, "count", 15)).GetAwaiter().GetResult();
            case "ScriptsSynth":
                {
                    // Each element of ids is read with GetInt64, so a fractional or non-numeric
                    // element throws. A missing ids array gives an empty list.
                    var ids = new List<long>();
                    if (args.TryGetProperty("ids", out var a2) && a2.ValueKind == JsonValueKind.Array)
                        foreach (var x in a2.EnumerateArray()) ids.Add(x.GetInt64());
                    return TtsBatch.SynthScripts(ids, GetString(args, "role", "主播"));
                }
            // —— 运行日志 ——
            case "LogRecent": return LogService.Recent((int)GetLong(args, "count", 200));
            case "LogClear": LogService.Clear(); return new { ok = true };
            case "PoolSynthProgress": return TtsBatch.PoolSynthProgress();
            case "GetTtsProgress": return TtsBatch.GetProgress();
            case "NameBankStatus": return NameBank.Status();
            case "TtsBatchStartAll": return TtsBatch.StartAll(GetString(args, "role", "主播"), (int)GetLong(args, "per", 15), GetBool(args, "force", false));
            // 一键重新生成：整批强制重合成
            case "TtsBatchResynthAll": return TtsBatch.StartAll(GetString(args, "role", "主播"), (int)GetLong(args, "per", 15), true, GetLong(args, "fast", 1) != 0);
            // Shares the numeric fast rule above. scope defaults to "bad" when it is missing or
            // not a string.
            case "TtsBatchRepair": return TtsBatch.StartRepair(GetString(args, "role", "主播"), GetLong(args, "fast", 1) != 0, GetString(args, "scope", "bad"));

            // —— 声音克隆样本与测试 ——
            case "CloneListSamples": return CloneService.ListSamples();
            case "CloneStatus": return CloneService.GetStatus();
            case "CloneProbe": return TtsEngine.CloneProbeState();
            case "CloneDetect": return CloneService.DetectNow();
            // 客户版只允许 NAS 中转地址，总部调试模式下可直连
            case "CloneSetSettings":
                {
                    var url = GetString(args, "cloneUrl", "");
                    // Unless HqDebug is set, the URL must pass IsRelayUrl. A rejected URL returns
                    // ok=false before anything is written, so SetSettings and NoteManual run only
                    // for accepted URLs.
                    if (!ComputePeers.HqDebug && !ComputePeers.IsRelayUrl(url))
                        return new { ok = false, reason = "客户版算力固定走 NAS 中转（总部调试里才可直连）" };
                    CloneService.SetSettings(url, GetString(args, "cloneSpk", ""));
                    // Runs only after SetSettings has returned without throwing. If SetSettings
                    // throws, the URL is not recorded as a manual choice.
                    ComputePeers.NoteManual(url);
                    return new { ok = true };
                }

            // —— 算力节点 ——
            case "ComputeDebug": return ComputePeers.DebugState();
            case "ComputeDebugSet":
                return ComputePeers.SetDebug(GetBool(args, "on", false), GetString(args, "engine", ""), GetString(args, "relayKey", ""));
            case "ComputeStatus": return ComputePeers.Snapshot();
            case "ComputeScan": return ComputePeers.ScanStart();
            // Clears the manual choice before ApplyEngine(true), then builds a new Snapshot. The
            // reply therefore reflects the engine state after the automatic choice has been
            // applied.
            case "ComputeAuto": ComputePeers.ClearManual(); ComputePeers.ApplyEngine(true); return ComputePeers.Snapshot();

            // —— NAS 问答 ——
            case "QaStatus": return NodeQaClient.Status();
            case "QaSet": return NodeQaClient.Save(args);
            case "QaTest": return NodeQaClient.TestAsync(GetString(args, "text", "怎么核销")).GetAwaiter().GetResult();
            case "QaMiss": return NodeQaClient.MissAsync((int)GetLong(args, "limit", 50)).GetAwaiter().GetResult();
            case "QaMissDone": return NodeQaClient.MissDoneAsync(GetStringArray(args, "norms").ToArray()).GetAwaiter().GetResult();
            case "QaMissExport": return NodeQaClient.MissExportAsync().GetAwaiter().GetResult();
            case "QaUpsert": return NodeQaClient.UpsertAsync(GetString(args, "q", ""), GetString(args, "a", ""), GetString(args, "aliases", ""), GetString(args, "scope", "store")).GetAwaiter().GetResult();
            case "QaGenCards": return QaCardGen.Generate();
            case "QaSaveCandidates": return QaCardGen.Save(args);
            case "QaLearnText": return NodeQaClient.LearnTextAsync(GetString(args, "text", ""), GetBool(args, "registerMiss", false)).GetAwaiter().GetResult();
            case "CloneImportSample":
                {
                    // Cancelling or closing the dialog returns an empty string instead of an
                    // import result. The cast to object lets both branches of the conditional
                    // share one type.
                    var dlg = new OpenFileDialog { Title = "选择参考音频（真人录音片段 WAV）", Filter = "WAV 音频|*.wav" };
                    return dlg.ShowDialog() == true ? CloneService.ImportSample(dlg.FileName) : (object)"";
                }
            case "CloneStartTest":
                CloneService.StartTest(GetString(args, "text", ""), GetString(args, "spk", ""));
                return new { ok = true };
            case "CloneTestStatus": return CloneService.GetTestStatus();
            case "CloneReplayTest": return CloneService.ReplayTest();
            case "ClonePlaySample": return CloneService.PlaySample(GetString(args, "name", ""));
            case "CloneRenameSample": return CloneService.RenameSample(GetString(args, "path", ""), GetString(args, "name", ""));
            case "CloneDeleteSample": return CloneService.DeleteSample(GetString(args, "name", ""));
            case "CloneVoiceRolesGet": return CloneService.VoiceRolesGet();
            case "CloneVoiceRoleSet": return CloneService.VoiceRoleSet(GetString(args, "name", ""), GetString(args, "role", ""));

            // —— 训音（算力节点）——
            case "TrainNodes": return TrainService.Nodes();
            case "TrainState": return TrainService.State();
            case "TrainPickFile":
                {
                    var dlg = new OpenFileDialog { Title = "选择参考音频（一段主播干声 WAV）", Filter = "WAV 音频|*.wav" };
                    // Returns the chosen path itself, or an empty string on cancel. Nothing is
                    // uploaded here; TrainUpload takes its path as a separate argument.
                    return dlg.ShowDialog() == true ? dlg.FileName : "";
                }
            case "TrainUpload": return TrainService.Upload(GetString(args, "path", ""), GetString(args, "node", ""));
            case "TrainStart": return TrainService.Start(GetString(args, "exp", ""), GetString(args, "node", ""), GetString(args, "src", ""), (int)GetLong(args, "epochsS1", 15), (int)GetLong(args, "epochsS2", 8));
            case "TrainStatus": return TrainService.Status(GetString(args, "node", ""), (int)GetLong(args, "tail", 60));
            case "TrainCancel": return TrainService.Cancel(GetString(args, "node", ""));
            case "TrainWeights": return TrainService.Weights(GetString(args, "node", ""));
            case "TrainActivate": return TrainService.Activate(GetString(args, "exp", ""), GetString(args, "node", ""));

            // ===== 音色候选池 =====
            case "VoicePoolList": return VoicePoolService.List();
            case "VoicePoolPreview": return VoicePoolService.Preview(GetString(args, "fp", ""), GetString(args, "name", ""));
            case "LocalSpeakerStatus": return LocalSpeaker.Status();
            // volume defaults to 0.1. A numeric string such as "0.25" is accepted through the
            // invariant-culture parse in GetDouble.
            case "LocalSpeakerUnmute": return LocalSpeaker.Unmute(GetDouble(args, "volume", 0.1));
            case "VoicePoolFetch": return VoicePoolService.Fetch(GetString(args, "fp", ""), GetString(args, "name", ""), GetBool(args, "setHost", true));
            case "VoicePoolImport": return VoicePoolService.Import();
            // 多音色混播
            case "VoiceMixList": return VoiceMix.Snapshot();
            case "VoiceMixSet": return VoiceMix.Update(GetBool(args, "on", false), GetString(args, "itemsJson", ""));
            case "VoiceMixPreview": return VoiceMix.Preview(GetString(args, "text", ""));
            // name, gender and state default to null rather than an empty string. A field left out
            // of the arguments therefore reaches Label as null, which differs from an explicit
            // empty string.
            case "VoicePoolLabel": return VoicePoolService.Label(GetString(args, "fp", ""), GetString(args, "file", ""), GetString(args, "name", null), GetString(args, "gender", null), GetString(args, "state", null));

            // ===== 直播对话控制台 =====
            case "ConsoleList": return ConsoleService.List();
            case "ConsoleOpen": ConsoleService.Open(GetString(args, "key", "")); return new { ok = true };
            case "ConsoleClose": ConsoleService.Close(GetString(args, "key", "")); return new { ok = true };
            case "ConsoleReload": ConsoleService.Reload(GetString(args, "key", "")); return new { ok = true };
            case "ConsoleOpenExternal": ConsoleService.OpenExternal(GetString(args, "key", "")); return new { ok = true };
            case "ConsoleClearProfile": return new { ok = true, message = ConsoleService.ClearProfile(GetString(args, "key", "")) };
            case "ConsoleSetUrl": return new { ok = true, message = ConsoleService.SetUrl(GetString(args, "key", ""), GetString(args, "url", "")) };
            case "ConsoleAddPlatform": return new { ok = true, message = ConsoleService.AddPlatform(GetString(args, "key", ""), GetString(args, "name", ""), GetString(args, "url", ""), GetString(args, "logo", "")) };
            case "ConsoleState": return ConsoleService.State(GetString(args, "key", ""));
            case "ConsoleSendReply": return new { ok = true, message = ConsoleService.SendReply(GetString(args, "key", ""), GetString(args, "text", "")) };
            case "ConsoleClickComponent": return new { ok = true, message = ConsoleService.ClickComponent(GetString(args, "key", ""), GetString(args, "id", "")) };
            // —— 主动弹幕节奏控制 ——
            case "ActiveDanmuOn": return ActiveDanmuService.SetOn(GetBool(args, "on", true));
            case "ActiveDanmuStatus": return ActiveDanmuService.Status();
            case "ActiveDanmuOnce": return ActiveDanmuService.Once();
            case "ActiveDanmuRate": return ActiveDanmuService.SetRate((int)GetLong(args, "min", 20), (int)GetLong(args, "max", 50));
            case "ConsoleChatClear": ConsoleService.ClearChat(GetString(args, "key", "")); return new { ok = true };
            // —— 播出预览 ——
            case "ConsolePreview": return new { ok = true, message = ConsoleService.OpenPreview(GetString(args, "key", "")) };
            // 音频播放台
            case "PlayerList": return PlayerService.List();
            case "PlayerState": return PlayerService.State();
            case "PlayerScan": return PlayerService.Scan();
            case "PlayerProbeDurations": return PlayerService.ProbeDurations();
            case "PlayerDurStatus": return PlayerService.DurStatus();
            case "PlayerSetRoot": return PlayerService.SetRoot(GetString(args, "dir", ""));
            case "PlayerPickFolder": return PlayerService.PickFolder();
            case "PlayerPlay": return PlayerService.Play(GetString(args, "slot", "B"), GetString(args, "path", ""));
            case "PlayerPause": return PlayerService.Pause(GetString(args, "slot", "B"));
            case "PlayerStop": return PlayerService.Stop(GetString(args, "slot", "B"));
            case "PlayerMute": return PlayerService.Mute(GetString(args, "slot", "B"), GetBool(args, "on", false));
            case "PlayerOpen": return PlayerService.Open(GetString(args, "slot", "B"));
            // 防重复与画面调色
            case "PlayerAntiDup": return PlayerService.SetAntiDup(GetBool(args, "on", true), GetDouble(args, "lo", 0.9), GetDouble(args, "hi", 1.15),
                GetBool(args, "rotOn", true), GetDouble(args, "rotAmp", 1.0), GetBool(args, "camOn", true), GetDouble(args, "camAmp", 0.4),
                GetBool(args, "fltOn", false), GetDouble(args, "fltAmp", 1.0), GetBool(args, "faceOn", false), GetBool(args, "fitCover", true));
            case "PlayerColor": return PlayerService.SetColor(GetDouble(args, "contrast", 1.0), GetDouble(args, "saturation", 1.0));
            case "PlayerDisplays": return PlayerService.Displays();
            // 投屏：扫描 + 投送
            case "CastScan": return CastScanService.Scan();
            case "CastPush": return CastScanService.Push(GetString(args, "slot", "B"), GetString(args, "controlUrl", ""));
            case "CastWinK": return CastScanService.OpenCastPanel();
            case "CastPushChain": return CastScanService.PushChain(GetString(args, "slot", "B"), GetString(args, "chain", ""), GetString(args, "controlUrl", ""));
            case "CastChainStop": return CastScanService.StopChain(GetString(args, "slot", "B"), GetString(args, "controlUrl", ""));
            case "PlayerMoveTo": return PlayerService.MoveTo(GetString(args, "slot", "B"), GetString(args, "id", ""));
            case "PlayerRename": return PlayerService.RenameFile(GetString(args, "path", ""), GetString(args, "name", ""));
            case "PlayerDelete": return PlayerService.DeleteFile(GetString(args, "path", ""));
            case "PlayerNewCategory": return PlayerService.NewCategory(GetString(args, "name", ""));
            case "PlayerRenameCategory": return PlayerService.RenameCategory(GetString(args, "oldName", ""), GetString(args, "name", ""));
            case "PlayerDeleteCategory": return PlayerService.DeleteCategory(GetString(args, "name", ""));
            case "PlayerImport": return PlayerService.Import(GetString(args, "category", ""));
            case "PlayerPlaylistGet": return PlayerService.PlaylistGet(GetString(args, "slot", "B"));
            case "PlayerPlaylistSet": return PlayerService.PlaylistSet(GetString(args, "slot", "B"), GetString(args, "mode", "auto"), GetStringArray(args, "items"));
            case "PlayerPlaylistAdd": return PlayerService.PlaylistAdd(GetString(args, "slot", "B"), GetString(args, "path", ""));
            // index, from and to default to -1 when missing. The long is truncated by the int
            // cast, so 4294967297 arrives as 1.
            case "PlayerPlaylistRemove": return PlayerService.PlaylistRemove(GetString(args, "slot", "B"), (int)GetLong(args, "index", -1));
            case "PlayerPlaylistMove": return PlayerService.PlaylistMove(GetString(args, "slot", "B"), (int)GetLong(args, "from", -1), (int)GetLong(args, "to", -1));
            case "PlayerPlaylistClear": return PlayerService.PlaylistClear(GetString(args, "slot", "B"));
            case "PlayerPlaylistMode": return PlayerService.PlaylistMode(GetString(args, "slot", "B"), GetString(args, "mode", ""));
            case "PlayerPlayAt": return PlayerService.PlayAt(GetString(args, "slot", "B"), (int)GetLong(args, "index", -1));
            case "PlayerPlayNext": return PlayerService.PlayNext(GetString(args, "slot", "B"));
            case "PlayerPlayPrev": return PlayerService.PlayPrev(GetString(args, "slot", "B"));
            case "PlayerPlayFolder": return PlayerService.PlayFolder(GetString(args, "slot", "B"), GetString(args, "category", ""));
            // —— 素材撰稿台 ——
            case "MatMetaList": return PlayerService.MatMetaList();
            case "MatMetaSet": return PlayerService.MatMetaSet(args);
            case "MatMetaDelete": return PlayerService.MatMetaDelete(args);
            case "MatMetaBatchSet": return PlayerService.MatMetaBatchSet(args);
            case "MatAudioAdd": return PlayerService.MatAudioAdd(args);
            case "MatAudioRemove": return PlayerService.MatAudioRemove(args);
            case "MatScriptBind": return PlayerService.MatScriptBind(args);
            case "MatGenScript": return PlayerService.MatGenScript(args);
            case "MatGenLongSeg": return PlayerService.MatGenLongSeg(args);
            case "MatGenLongBatch": return PlayerService.MatGenLongBatch(args);
            case "AiGenProgress": return AiGenProgress.Snapshot();
            case "MatSynthAttach": return PlayerService.MatSynthAttach(args);
            case "MatAutoBind": return PlayerService.MatAutoBind(args);
            // —— 长视频分段合成进度 ——
            case "LongformState": return LongformRun.Get();
            // version defaults to "A" and total to 6 when missing.
            case "LongformStart": return LongformRun.Start(GetString(args, "version", "A"), (int)GetLong(args, "total", 6));
            case "LongformPause": return LongformRun.Pause();
            case "LongformResume": return LongformRun.Resume();
            case "LongformSegmentDone": return LongformRun.SegmentDone((int)GetLong(args, "index", 0), (int)GetLong(args, "chars", 0));
            case "LongformComplete": return LongformRun.Complete();
            case "LongformFail": return LongformRun.Fail(GetString(args, "error", ""));
            case "LongformReset": return LongformRun.Reset();
            // A null snapshot becomes { ok = false }. The object cast lets ?? combine the snapshot
            // with an anonymous type.
            case "LongformSpec": return FrameworkService.LongformSnapshot() ?? (object)new { ok = false };
            // —— 长口播润色（批量）——
            case "MatPolishLongform":
                {
                    // Only string elements of lines are kept, and a null from GetString is stored
                    // as an empty string. A missing lines array sends an empty list to
                    // PolishLongformBatch.
                    var lines = new List<string>();
                    if (args.TryGetProperty("lines", out var a3) && a3.ValueKind == JsonValueKind.Array)
                        foreach (var x in a3.EnumerateArray()) if (x.ValueKind == JsonValueKind.String) lines.Add(x.GetString() ?? "");
                    var outLines = ProductCardBridge.PolishLongformBatch(lines);
                    // chars is the total length of the polished lines: returned lines of 120 and
                    // 80 characters give 200. engine is always the literal "slow".
                    var total = outLines.Sum(x => x.Length);
                    return new { ok = true, engine = "slow", lines = outLines, chars = total };
                }
            // —— 播出编排链 ——
            case "PlayerChainList": return PlayerService.ChainList();
            case "PlayerChainSave": return PlayerService.ChainSave(args);
            case "PlayerChainDelete": return PlayerService.ChainDelete(args);
            case "PlayerChainLoad": return PlayerService.ChainLoad(args);
            case "PlayerChainGet": return PlayerService.ChainGet(args);
            case "PlayerChainAdd": return PlayerService.ChainAdd(args);
            // —— 工作台内 UI ——
            case "Stats": return Stats();
            case "OpenUrl":
                {
                    var u = GetString(args, "url", "");
                    // Opens the URL only if it is non-blank and, after trimming, parses as an
                    // absolute http or https URI. A relative path, a mailto: address or a file:
                    // URI is skipped without any error.
                    if (!string.IsNullOrWhiteSpace(u)
                        && Uri.TryCreate(u.Trim(), UriKind.Absolute, out var uri)
                        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                    // Returns ok=true whether or not anything was opened, so the caller cannot
                    // tell a skipped URL from an opened one.
                    return new { ok = true };
                }
            case "WorkspaceDataInfo": return WorkspaceService.GetDataInfo();
            case "WorkspaceOpenFolder": return new { ok = true, message = WorkspaceService.OpenFolder(GetString(args, "path", "")) };
            case "WorkspaceExportBackup":
                {
                    var outPath = GetString(args, "dest", "");
                    // A non-blank dest skips the dialog and is passed straight to ExportBackup.
                    if (string.IsNullOrWhiteSpace(outPath))
                    {
                        // The suggested file name embeds the local time in yyyyMMdd_HHmm form, so
                        // exports made within the same minute suggest the same name.
                        var dlg = new SaveFileDialog { Title = "导出工作台备份包", Filter = "ZIP 备份包|*.zip", FileName = $"zalmetix_backup_{DateTime.Now:yyyyMMdd_HHmm}.zip" };
                        // A cancelled save dialog returns an empty string instead of an ok object.
                        if (dlg.ShowDialog() != true) return "";
                        outPath = dlg.FileName;
                    }
                    return new { ok = true, message = WorkspaceService.ExportBackup(outPath) };
                }
            case "WorkspaceImportBackup":
                {
                    var path = GetString(args, "path", "");
                    // Same rule as export: a given path skips the dialog, and cancelling returns
                    // an empty string.
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        var dlg = new OpenFileDialog { Title = "选择工作台备份包（zip）", Filter = "ZIP 备份包|*.zip" };
                        if (dlg.ShowDialog() != true) return "";
                        path = dlg.FileName;
                    }
                    return WorkspaceService.ImportBackup(path);
                }
            case "WorkspaceListAudio": return WorkspaceService.ListAudioAssets();
            // —— 工作台知识库与报告 ——
            case "WorkspaceKnowledgeSearch": return WorkspaceService.KnowledgeSearch(GetString(args, "q", ""), GetString(args, "kind", ""));
            case "WorkspaceUpdateKnowledge": return WorkspaceService.UpdateKnowledge(args);
            case "WorkspaceDeleteKnowledge": return WorkspaceService.DeleteKnowledge(GetLong(args, "id", 0));
            case "WorkspaceGenerateReport": return WorkspaceService.GenerateReport();
            case "WorkspaceDeleteReport": return WorkspaceService.DeleteReport(GetLong(args, "id", 0));
            case "WorkspacePlatformAuth": return WorkspaceService.PlatformAuth();
            // —— 音频工作台联动 ——
            case "StudioStatus": return StudioServer.Status();
            case "StudioNotifyPlay": return StudioServer.NotifyPlay(GetString(args, "id", ""));
            // The eighth argument is always an empty string. beat defaults to 0 and goes through
            // the same int truncation as the other numeric fields.
            case "StudioPushAudio": return StudioServer.PushAudioFile(GetString(args, "path", ""), GetString(args, "channel", ""), GetString(args, "device", ""), GetString(args, "idPrefix", ""), GetString(args, "track", ""), GetString(args, "nick", ""), GetString(args, "question", ""), "", (int)GetLong(args, "beat", 0));
            // —— 文字主播：文本合成后推送播出 ——
            case "StudioSpeakText": return LiveReplyService.SpeakTextAsync(GetString(args, "text", ""), GetString(args, "channel", ""), GetString(args, "role", "host"), GetString(args, "voice", ""), GetString(args, "device", "")).GetAwaiter().GetResult();
            case "StudioPreviewText":
                {
                    var voice = GetString(args, "voice", "");
                    // A prewarm failure is swallowed so the preview still runs. The prewarm is
                    // only queued before the preview starts.
                    try { WarmPackCache.QueuePrewarm(voice); } catch { }
                    return LiveReplyService.PreviewSpeakAsync(GetString(args, "text", ""), GetString(args, "role", "host"), voice).GetAwaiter().GetResult();
                }
            case "LiveReplyOnce": return LiveReplyService.ReplyOnceAsync(GetString(args, "text", ""), GetString(args, "channel", ""), GetString(args, "role", "host"), GetString(args, "device", ""), GetString(args, "nick", "")).GetAwaiter().GetResult();
            case "LiveReplyStats": return LiveReplyService.Stats();
            // —— 频道场景与预告 ——
            case "ChannelSceneList": return ChannelScene.All();
            case "ChannelSceneSet": return ChannelScene.Set(GetString(args, "channel", ""), GetString(args, "scene", ""), GetString(args, "source", "manual"));
            case "ChannelSceneSync": return StudioServer.SyncChannelSceneFromHqAsync().GetAwaiter().GetResult();
            case "ChannelSceneBadge": return StudioServer.CurrentChannelSceneBadgeAsync(GetString(args, "channel", ""), GetString(args, "device", "")).GetAwaiter().GetResult();
            case "ChannelSceneBadgeState": return StudioServer.CurrentChannelSceneBadgeStateAsync(GetString(args, "channel", "")).GetAwaiter().GetResult();
            case "VvDisableSelf": return VirtualVideoService.DisableCurrentSettingsAsync(GetString(args, "key", ""), GetString(args, "hint", "")).GetAwaiter().GetResult();
            case "VvApplyFocus": return VirtualVideoService.ApplyFocusAsync(GetString(args, "channel", ""), GetString(args, "console", "")).GetAwaiter().GetResult();
            case "PrelaunchSchedule": return PrelaunchScheduleService.Fetch(GetString(args, "channel", "")).GetAwaiter().GetResult();
            case "PrelaunchApplyBadges": return PrelaunchScheduleService.ApplyBadges(args).GetAwaiter().GetResult();
            // —— 垫播旁白与播报 ——
            case "PadStatus": return PadService.Status();
            case "PadBuild": return PadService.StartBuild(GetBool(args, "force", false));
            // reason defaults to "手动" when no reason string is given.
            case "PadSay": return PadService.Say(GetString(args, "channel", ""), GetString(args, "device", ""), GetString(args, "reason", "手动"));
            case "PadPublish":
                return PadService.PublishOrchestration(
                    GetString(args, "channel", ""),
                    GetString(args, "device", ""),
                    GetString(args, "reason", "api.pad.publish"),
                    GetBool(args, "autoplay", true));
            case "AnnounceStatus": return AnnounceService.Status();
            // sec defaults to 300 and is truncated to int. mode and channel default to empty
            // strings.
            case "AnnounceConfig": return AnnounceService.SetConfig((int)GetLong(args, "sec", 300), GetString(args, "mode", ""), GetString(args, "channel", ""));
            case "AnnounceOnce": return AnnounceService.AnnounceOnce(GetString(args, "channel", ""), GetString(args, "device", ""));
            case "OnlineOnce": return AnnounceService.OnlineOnce(GetString(args, "channel", ""), GetString(args, "device", ""));
            case "AnnounceOn": return AnnounceService.SetOn(GetBool(args, "on", false));
            case "SettingsGet": return WorkspaceService.SettingsGet();
            case "SettingsSet": return WorkspaceService.SettingsSet(args);
            // —— 工作台设置 ——
            case "WorkspaceSettingsGet": return WorkspaceService.SettingsGet();
            case "WorkspaceSettingsSet": return WorkspaceService.SettingsSet(args);
            case "SkillList": return SkillService.List();
            case "SkillSave": return SkillService.Save(args);
            case "SkillReset": return SkillService.Reset();
            case "SkillDelete": return SkillService.Delete(GetString(args, "id", ""));
            case "IssueLibList": return IssueService.LibList();
            case "IssueLibSave": return IssueService.LibSave(args);
            case "IssueLibDelete": return IssueService.LibDelete(GetLong(args, "id", 0));
            case "IssueExtract": return IssueService.Extract(args);
            case "IssueBatchList": return IssueService.BatchList(GetLong(args, "libId", 0));
            case "DanmuLearnList": return DanmuLearnService.List(args);
            case "DanmuLearnStats": return DanmuLearnService.Stats();
            case "DanmuLearnNow": return DanmuLearnService.LearnOnceAsync().GetAwaiter().GetResult();
            // —— 话术审核台 ——
            case "AuditGroupList": return AuditGroupService.List();
            case "AuditGroupSave": return AuditGroupService.Save(args);
            case "AuditGroupDelete": return AuditGroupService.Delete(GetLong(args, "id", 0));
            case "AuditDraftList": return AuditDraftService.List(args);
            case "AuditDraftPut": return AuditDraftService.Put(args);
            case "AuditDraftUpdate": return AuditDraftService.Update(args);
            case "AuditDraftDelete": return AuditDraftService.Delete(GetLong(args, "id", 0));
            case "AuditDraftVoice": return AuditDraftService.ApproveVoice(args);
            case "AuditDraftPublish": return AuditDraftService.Publish(GetLong(args, "id", 0));
            // —— 直播数据目标 ——
            case "MetricTargetList": return MetricTargetService.List(args);
            case "MetricTargetSave": return MetricTargetService.Save(args);
            case "MetricTargetDelete": return MetricTargetService.Delete(GetLong(args, "id", 0));
            case "MetricTargetImport": return MetricTargetService.Import(args);
            case "MetricTargetImportClear": return MetricTargetService.ImportClear();
            case "VpConfigGet": return MetricTargetService.VpGet();
            case "VpConfigSave": return MetricTargetService.VpSave(args);
            // —— 一致性自检 ——
            case "ConsistencyRun": return new { ok = true, data = ConsistencyService.Run() };
            // —— 全景体检 ——
            case "PanoramaRun": return new { ok = true, data = PanoramaService.Run() };
            // —— 本地框架快照 ——
            case "FrameworkSnapshot": return new { ok = true, data = FrameworkService.Status() };
            case "FrameworkSelfcheck": return new { ok = true, data = FrameworkService.Status() };
            // —— AI 配置 ——
            case "AiTest": return AiScriptService.TestAsync("").GetAwaiter().GetResult();
            case "WorkspaceAiReply": return AiScriptService.ChatOnce(GetString(args, "q", ""), GetString(args, "nick", ""), "").GetAwaiter().GetResult();

            // —— 用户与卡密 ——
            case "WorkspaceUsersList": return WorkspaceService.UsersList();
            case "WorkspaceCardsList": return WorkspaceService.CardsList();
            case "WorkspaceCardsCreate": return WorkspaceService.CardsCreate(args);

            // —— 分类与设备 ——
            case "WorkspaceCategoryAdd": return WorkspaceService.CategoryAdd(args);
            case "WorkspaceCategoryRename": return WorkspaceService.CategoryRename(args);
            case "WorkspaceCategoryDelete": return WorkspaceService.CategoryDelete(args);
            case "WorkspaceDeviceAdd": return WorkspaceService.DeviceAdd(args);
            case "WorkspaceDeviceRename": return WorkspaceService.DeviceRename(args);
            case "WorkspaceDeviceDelete": return WorkspaceService.DeviceDelete(args);
            case "WorkspaceDeviceSync": return WorkspaceService.DeviceSync(args);
            case "WorkspaceSyncLogs": return WorkspaceService.SyncLogs();

            // —— 音频文件 ——
            case "WorkspaceSaveAudio": return WorkspaceService.SaveAudioFile(args);
            case "WorkspaceArchiveAudio": return WorkspaceService.ArchiveAudio(args);
            case "WorkspaceUnarchiveAudio": return WorkspaceService.UnarchiveAudio(args);

            // —— 声卡录音 ——
            case "RecDevices": return RecorderService.ListDevices();
            case "RecStart": return RecorderService.Start(args);
            case "RecLevel": return RecorderService.Level();
            case "RecStop": return RecorderService.Stop();
            // —— 录音台 ——
            case "RecConfigGet": return RecorderService.ConfigGet();
            case "RecDevpackAdopt": return RecorderService.DevpackAdopt(args);
            case "RecAutoIngest": return RecorderService.AutoIngest(args);
            case "RecOpenInScripts": return RecorderService.OpenInScripts(args);

            case "WorkspaceDeleteAudio": return WorkspaceService.DeleteAudio(args);
            case "WorkspaceAudioPush": return WorkspaceService.AudioPush(args);

            // —— 知识库导入 ——
            case "WorkspaceKnowledgeImport":
                {
                    var dlg = new OpenFileDialog { Title = "选择知识库导入文件（CSV / Excel）", Filter = "Excel/CSV|*.csv;*.xlsx;*.txt" };
                    // Unlike the clone and training pickers, a cancelled import returns an
                    // ok=false object with cancelled=true rather than an empty string. The store
                    // and product imports below follow the same rule.
                    return dlg.ShowDialog() == true ? WorkspaceService.KnowledgeImport(dlg.FileName) : new { ok = false, message = "已取消", cancelled = true };
                }

            // —— 门店管理 ——
            case "StoreList": return StoreService.List(args);
            case "StoreSave": return StoreService.Save(args);
            case "StoreDelete": return StoreService.Delete(args);
            case "StoreBatchAdd": return StoreService.BatchAdd(GetString(args, "text", ""));
            case "StoreSetDefault": return StoreService.SetDefault(GetLong(args, "id", 0));
            case "StoreMatchTest": return StoreService.MatchTest(GetString(args, "text", ""));
            // 门店表格导入/导出
            case "StoreImport":
                {
                    var dlg = new OpenFileDialog { Title = "选择门店表格（CSV / Excel，首行为表头）", Filter = "Excel/CSV|*.csv;*.xlsx;*.txt" };
                    return dlg.ShowDialog() == true ? StoreService.Import(dlg.FileName) : new { ok = false, message = "已取消", cancelled = true };
                }
            case "StoreExport": return StoreService.Export();
            // —— 预设话术批量录入 + 弹幕兜底 ——
            case "PresetBatchAdd": return DanmuLearnService.PresetBatchAdd(args);
            case "DanmuFallbackGet": return DanmuLearnService.FallbackGet();
            case "DanmuFallbackSet": return DanmuLearnService.FallbackSet(args);
            // —— 当前直播商品 ——
            case "LiveProductGet": return StoreService.LiveProductGet(GetString(args, "channel", ""));
            case "LiveProductSet": return StoreService.LiveProductSet(GetString(args, "product", ""), GetString(args, "channel", ""), GetString(args, "source", ""), GetBool(args, "explicit", false));
            case "WorkspaceKnowledgeImportProducts":
                {
                    var dlg = new OpenFileDialog { Title = "选择商品表格（CSV / Excel，首行为表头）", Filter = "Excel/CSV|*.csv;*.xlsx" };
                    return dlg.ShowDialog() == true ? WorkspaceService.ImportProductSheet(dlg.FileName) : new { ok = false, message = "已取消", cancelled = true };
                }

            // —— 工作台状态条与授权 ——
            case "WorkbenchStatus": return LicenseService.Status();
            case "WorkbenchActivate": return LicenseService.Activate(args);
            case "WorkbenchHeartbeat": return LicenseService.Heartbeat(true);

            // —— 账号与云端授权 ——
            case "WbStatus": return WbLicense.Status();
            case "WbRegister": return WbLicense.Register(GetString(args, "username", ""), GetString(args, "password", ""), GetString(args, "cloud", ""));
            case "WbLogin": return WbLicense.Login(GetString(args, "username", ""), GetString(args, "password", ""), GetString(args, "cloud", ""));
            case "WbActivate": return WbLicense.Activate(GetString(args, "code", ""), GetString(args, "cloud", ""));
            case "WbRefresh": return WbLicense.Refresh(true);
            // —— 手机同步 ——
            case "WorkspacePhoneList": return WorkspaceService.PhoneList();
            case "WorkspacePhonePull": return WorkspaceService.PhonePull(args);
            case "WorkspaceCloudPing": return PhoneSync.PingAsync().GetAwaiter().GetResult();

            // 工作台看板统计
            case "WorkspaceOverviewStats": return WorkspaceService.OverviewStats();

            // —— 控制台摘要、防护与节奏 ——
            case "ConsoleSummary": return ConsoleService.Summary();
            case "GuardStatus": return GuardService.Status();
            case "RiskScore": return RiskScoreService.Status();
            case "AutoActionStatus": return AutoActionService.Status();
            case "AutoActionConfig": return AutoActionService.SetConfig(args);
            case "GuardReset": return GuardService.Reset(GetString(args, "key", ""));
            case "RhythmStatus": return RhythmService.Status();
            case "RhythmLock": return RhythmService.SetLock(GetString(args, "tier", ""));
            // 上报在线人数
            case "RhythmOnline": RhythmService.ReportOnline(GetString(args, "key", ""), (int)GetLong(args, "online", 0)); return new { ok = true };
            // low defaults to 30 and high to 200.
            case "RhythmConfig": return RhythmService.SetConfig((int)GetLong(args, "low", 30), (int)GetLong(args, "high", 200));

            // 备份/恢复
            case "BackupStatus": return BackupService.Status();
            case "BackupSetConfig": return BackupService.SetConfig(args);
            case "BackupNow": return BackupService.BackupNow();
            case "BackupList": return BackupService.ListBackups();
            case "BackupRestore": return BackupService.Restore(args);
            case "BackupPickFolder": return new { ok = true, path = BackupService.PickFolder() };

            // 拉起新进程后退出当前进程
            case "AppRestart":
                {
                    // Starts a new instance from the current executable's path. If MainModule or
                    // its FileName is null, it falls back to DallaTec.exe in the base directory.
                    // The working directory is the base directory and the start goes through the
                    // shell.
                    Process.Start(new ProcessStartInfo(
                        Process.GetCurrentProcess().MainModule?.FileName ?? Path.Combine(AppContext.BaseDirectory, "DallaTec.exe"))
                    { WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = true });
                    // Shutdown is queued on the WPF dispatcher with BeginInvoke rather than run
                    // inline, so this method can return its ok reply first. It runs after the new
                    // process has been started.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
                    return new { ok = true };
                }

            default:
                // Reached only after Gate has already run on the name. The message carries the
                // unknown name.
                throw new Exception("未知方法: " + method);
        }
    }

    // —— GetTelemetry（CPU/内存/设备/心跳） ——
    public object GetTelemetry()
    {
        // Runs on every telemetry call, so each poll also reaches the license background check.
        LicenseService.EnsureBackgroundCheck();

        // The count grows once per call across all instances. The heartbeat string appends "s" to
        // it, so the tenth call reports "10s".
        _heartbeatTick++;
        // For example, 1,610,612,736 bytes gives 1.5, which is rounded to one decimal below.
        var memMb = Environment.WorkingSet / 1024.0 / 1024 / 1024; // 进程工作集，GB
        using var conn = AppDb.Open();
        long onlineDevices;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM devices WHERE status='online'";
            onlineDevices = Convert.ToInt64(cmd.ExecuteScalar());
        }
        // The phone field reports the value from StudioServer.ConnectedPhones().
        onlineDevices = StudioServer.ConnectedPhones();
        // CPU is rounded to a whole number, so 37.6 reports 38.
        double cpu = Math.Round(SystemCpu.Percent(), 0);
        double memUsed = Math.Round(memMb, 1);
        return new
        {
            cpu,
            memory = memUsed,
            heartbeat = _heartbeatTick + "s",
            workerFleet = "3/3",
            phone = onlineDevices,
            time = DateTime.Now.ToString("HH:mm:ss"),
        };
    }

    // —— GetCategoryTree（按分组列出品类） ——
    public object GetCategoryTree()
    {
        // Builds one entry per category group, each holding its categories with script counts. An
        // extra uncategorized entry is added when needed.
        using var conn = AppDb.Open();
        var groups = new List<object>();
        // 读分组
        using (var cmd = conn.CreateCommand())
        {
            // Groups are ordered by the smallest sort value among their categories. A group whose
            // categories have sorts 5 and 1 comes before one whose lowest sort is 3.
            cmd.CommandText = "SELECT grp FROM categories GROUP BY grp ORDER BY MIN(sort)";
            using var r = cmd.ExecuteReader();
            var groupNames = new List<string>();
            while (r.Read()) groupNames.Add(r.GetString(0));
            foreach (var g in groupNames)
            {
                var cats = new List<object>();
                using var cmd2 = conn.CreateCommand();
                // The LEFT JOIN keeps categories that have no scripts, and COUNT(s.id) gives 0 for
                // them because only non-null script ids are counted. The group name is bound as a
                // parameter, and one query runs per group.
                cmd2.CommandText = "SELECT c.id, c.name, c.rhythm, COUNT(s.id) AS n FROM categories c LEFT JOIN scripts s ON s.category_id=c.id WHERE c.grp=$g GROUP BY c.id ORDER BY c.sort";
                cmd2.Parameters.AddWithValue("$g", g);
                using var r2 = cmd2.ExecuteReader();
                while (r2.Read())
                {
                    cats.Add(new
                    {
                        id = r2.GetInt64(0),
                        name = r2.GetString(1),
                        rhythm = r2.IsDBNull(2) ? "" : r2.GetString(2),
                        scriptCount = r2.GetInt64(3),
                    });
                }
                groups.Add(new { group = g, categories = cats });
            }
        }
        // 未分类组
        using (var cmd = conn.CreateCommand())
        {
            // Scripts with category_id 0 belong to no category row, so they are counted
            // separately.
            cmd.CommandText = "SELECT COUNT(*) FROM scripts WHERE category_id=0";
            var cnt = Convert.ToInt64(cmd.ExecuteScalar());
            // The pseudo group is added last, and only when such scripts exist. Its single entry
            // has id 0 and carries no rhythm field, unlike the real categories.
            if (cnt > 0) groups.Add(new { group = "未分类", categories = new object[] { new { id = 0L, name = "未分类", scriptCount = cnt } } });
        }
        return groups;
    }

    // —— ListScripts（品类下的话术） ——
    public object ListScripts(long categoryId)
    {
        // Returns the category's scripts in id order. For each row it resolves the audio file on
        // disk, estimates a duration when needed and adds pack sync fields.
        using var conn = AppDb.Open();
        var list = new List<object>();
        using var cmd = conn.CreateCommand();
        // COALESCE turns NULL sync columns into '', 0, '' and 'draft', so the IsDBNull checks on
        // those fields below only act as a second guard.
        cmd.CommandText = "SELECT id, name, text, tags, duration, source, audio_path, COALESCE(pack_id,''), COALESCE(pack_version,0), COALESCE(synced_at,''), COALESCE(sync_state,'draft') FROM scripts WHERE category_id=$c ORDER BY id";
        cmd.Parameters.AddWithValue("$c", categoryId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // The stored audio_path is normalized by WorkspaceService.NormalizeAudioRel. A NULL
            // path becomes an empty string, which later means no audio and no URL.
            var apRel = WorkspaceService.NormalizeAudioRel(r.IsDBNull(6) ? "" : r.GetString(6));
            var src = r.IsDBNull(5) ? "local" : r.GetString(5);
            var text = r.IsDBNull(2) ? "" : r.GetString(2);
            // Converts the relative path's '/' separators to the local separator and roots it
            // under AudioDir, only so the existence check can find the file.
            var apFull = Path.Combine(WorkspaceService.AudioDir, apRel.Replace('/', Path.DirectorySeparatorChar));
            // 演示话术、缺音频或时长为 0 时按字数估算时长
            double duration = r.GetDouble(4);
            // Audio counts as present only if a path is stored and that file exists under AudioDir
            // right now. A file deleted from disk falls back to the estimate.
            bool audioExists = apRel.Length > 0 && File.Exists(apFull);
            // The estimate is text length divided by 4 with a floor of 1. A 30-character script
            // gives 7.5 and a 3-character one gives 1, since 0.75 is raised to 1. Otherwise the
            // stored duration is kept.
            if (src == "demo" || !audioExists || duration <= 0)
                duration = Math.Max(1, text.Length / 4.0);
            list.Add(new
            {
                id = r.GetInt64(0),
                name = r.GetString(1),
                text,
                tags = r.IsDBNull(3) ? "" : r.GetString(3),
                duration,
                source = src,
                audioPath = apRel,
                audioUrl = apRel.Length > 0 ? "https://appaudio/" + apRel : "",
                packId = r.IsDBNull(7) ? "" : r.GetString(7),
                packVersion = r.IsDBNull(8) ? 0 : r.GetInt32(8),
                syncedAt = r.IsDBNull(9) ? "" : r.GetString(9),
                syncState = r.IsDBNull(10) ? "draft" : r.GetString(10),
            });
        }
        return list;
    }

    /// <summary>
    /// Adds pack_id, pack_version, synced_at and sync_state to scripts when they are absent.
    /// ListScripts and the draft-marking code read these columns.
    /// </summary>
    public static void EnsureSyncColumns()
    {
        // Returns before claiming the flag when no database path is set, so a later call made
        // after the path is known still runs the setup.
        if (string.IsNullOrWhiteSpace(AppDb.DbPath)) return;
        // Exchange writes 1 and returns the old value, so only a caller that found 0 goes on.
        // Every caller after it returns at once.
        if (Interlocked.Exchange(ref _syncColumnsReady, 1) == 1) return;
        try
        {
            using var conn = AppDb.Open();
            EnsureColumn(conn, "scripts", "pack_id", "pack_id TEXT DEFAULT ''");
            EnsureColumn(conn, "scripts", "pack_version", "pack_version INTEGER DEFAULT 0");
            EnsureColumn(conn, "scripts", "synced_at", "synced_at TEXT DEFAULT ''");
            EnsureColumn(conn, "scripts", "sync_state", "sync_state TEXT DEFAULT 'draft'");
        }
        catch
        {
            // Any failure, whether opening the database or altering the table, resets the flag to
            // 0 so that the next caller retries. The exception itself is swallowed.
            Interlocked.Exchange(ref _syncColumnsReady, 0);
        }
    }

    private static void EnsureColumn(SqliteConnection conn, string table, string column, string ddl)
    {
        bool has = false;
        using (var cmd = conn.CreateCommand())
        {
            // table is interpolated because identifiers cannot be bound as parameters. The only
            // callers pass fixed strings.
            cmd.CommandText = $"PRAGMA table_info({table})";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Compares each column name exactly and case-sensitively with ==, and stops at the
                // first match.
                if (Convert.ToString(rd["name"]) == column)
                {
                    has = true;
                    break;
                }
            }
        }
        if (has) return;
        using var alter = conn.CreateCommand();
        // SQLite fills existing rows with the DEFAULT from ddl, so old scripts read as
        // pack_version 0 and sync_state 'draft'. ddl is a fixed string from EnsureSyncColumns.
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {ddl}";
        alter.ExecuteNonQuery();
    }

    // —— AddScript（新增话术：默认 source=local） ——
    public object AddScript(JsonElement args)
    {
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        // The INSERT and last_insert_rowid() run in one command. ExecuteScalar returns the
        // SELECT's value, which is the new row's id on this connection.
        cmd.CommandText = "INSERT INTO scripts(category_id, name, text, tags, source) VALUES($c,$n,$t,$tag,$src); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$c", GetLong(args, "categoryId", 0));
        cmd.Parameters.AddWithValue("$n", GetString(args, "name", "未命名话术"));
        cmd.Parameters.AddWithValue("$t", GetString(args, "text", ""));
        cmd.Parameters.AddWithValue("$tag", GetString(args, "tags", ""));
        // sync_state is not set here, so the new row takes the column default. The pack fields
        // stay at their defaults until a sync writes them.
        cmd.Parameters.AddWithValue("$src", GetString(args, "source", "local"));
        var id = Convert.ToInt64(cmd.ExecuteScalar());
        // categoryId is read again from the arguments. When it is 0, MarkCategoryDraft does
        // nothing.
        MarkCategoryDraft(conn, GetLong(args, "categoryId", 0));
        return new { ok = true, id };
    }

    /// <summary>
    /// Overwrites all four editable fields. A field missing from the arguments becomes an empty
    /// string, and a missing source becomes "local", unlike AddScript's "未命名话术" name default. The
    /// edited row itself is reset to draft with synced_at cleared.
    /// </summary>
    public object UpdateScript(JsonElement args)
    {
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE scripts SET name=$n, text=$t, tags=$tag, source=$src, sync_state='draft', synced_at='' WHERE id=$id";
        cmd.Parameters.AddWithValue("$n", GetString(args, "name", ""));
        cmd.Parameters.AddWithValue("$t", GetString(args, "text", ""));
        cmd.Parameters.AddWithValue("$tag", GetString(args, "tags", ""));
        cmd.Parameters.AddWithValue("$src", GetString(args, "source", "local"));
        cmd.Parameters.AddWithValue("$id", GetLong(args, "id", 0));
        cmd.ExecuteNonQuery();
        // The category is looked up after the update. Because the UPDATE never changes
        // category_id, this is still the script's category. An unknown or missing id yields 0,
        // which makes the marking a no-op.
        MarkCategoryDraft(conn, ScriptCategory(conn, GetLong(args, "id", 0)));
        return new { ok = true };
    }

    /// <summary>
    /// Removes one script by id, then returns the rest of its category to draft.
    /// </summary>
    public object DeleteScript(JsonElement args)
    {
        using var conn = AppDb.Open();
        // The category must be read before the DELETE: once the row is gone, ScriptCategory would
        // return 0 and no sibling would be reset.
        var old = ScriptCategory(conn, GetLong(args, "id", 0));
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM scripts WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", GetLong(args, "id", 0));
        cmd.ExecuteNonQuery();
        MarkCategoryDraft(conn, old);
        return new { ok = true };
    }

    // —— 一键清空分类：删除该分类下的全部话术 ——
    public object ClearCategory(JsonElement args)
    {
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM scripts WHERE category_id=$c";
        // Deletes every script in the category and leaves the category row itself in place. A
        // missing categoryId defaults to 0, which clears the uncategorized scripts.
        cmd.Parameters.AddWithValue("$c", GetLong(args, "categoryId", 0));
        cmd.ExecuteNonQuery();
        return new { ok = true };
    }

    /// <summary>
    /// Returns the script's category_id, or 0 for a non-positive id, a missing row or a NULL
    /// category.
    /// </summary>
    private static long ScriptCategory(SqliteConnection conn, long id)
    {
        if (id <= 0) return 0;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT category_id FROM scripts WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        var v = cmd.ExecuteScalar();
        // ExecuteScalar gives null when no row matches and DBNull when the column is NULL, and
        // both map to 0.
        return v == null || v == DBNull.Value ? 0 : Convert.ToInt64(v);
    }

    /// <summary>
    /// Once any script in a category changes, puts every synced script in that category back to
    /// draft with synced_at cleared.
    /// </summary>
    private static void MarkCategoryDraft(SqliteConnection conn, long categoryId)
    {
        // Category 0 and negative ids are skipped, so uncategorized scripts are never reset here.
        if (categoryId <= 0) return;
        // Errors are swallowed so a failed reset, for example before the sync columns exist, does
        // not fail an edit that has already been written.
        try
        {
            using var cmd = conn.CreateCommand();
            // Only rows not already in draft are updated, and a NULL sync_state counts as draft
            // through COALESCE.
            cmd.CommandText = "UPDATE scripts SET sync_state='draft', synced_at='' WHERE category_id=$c AND COALESCE(sync_state,'draft')<>'draft'";
            cmd.Parameters.AddWithValue("$c", categoryId);
            cmd.ExecuteNonQuery();
        }
        catch
        {
        }
    }

    // —— GetDevices（设备列表） ——
    public object GetDevices()
    {
        // Lists every device in id order.
        using var conn = AppDb.Open();
        var list = new List<object>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, name, platform, status, last_sync FROM devices ORDER BY id";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A NULL platform becomes an empty string, a NULL status becomes "offline" and a NULL
            // last_sync becomes an empty string.
            list.Add(new
            {
                id = r.GetInt64(0),
                name = r.GetString(1),
                platform = r.IsDBNull(2) ? "" : r.GetString(2),
                status = r.IsDBNull(3) ? "offline" : r.GetString(3),
                lastSync = r.IsDBNull(4) ? "" : r.GetString(4),
            });
        }
        return list;
    }

    // —— GetKnowledge（知识库） ——
    public object GetKnowledge()
    {
        using var conn = AppDb.Open();
        var list = new List<object>();
        using var cmd = conn.CreateCommand();
        // Returns at most the 200 newest entries by id, newest first.
        cmd.CommandText = "SELECT id, title, content, kind FROM knowledge ORDER BY id DESC LIMIT 200";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A NULL content becomes an empty string and a NULL kind becomes "product".
            list.Add(new { id = r.GetInt64(0), title = r.GetString(1), content = r.IsDBNull(2) ? "" : r.GetString(2), kind = r.IsDBNull(3) ? "product" : r.GetString(3) });
        }
        return list;
    }

    /// <summary>
    /// Inserts an entry and returns its new id. kind defaults to "product", and title and content
    /// default to empty strings.
    /// </summary>
    public object AddKnowledge(JsonElement args)
    {
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO knowledge(title, content, kind) VALUES($t,$c,$k); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$t", GetString(args, "title", ""));
        cmd.Parameters.AddWithValue("$c", GetString(args, "content", ""));
        cmd.Parameters.AddWithValue("$k", GetString(args, "kind", "product"));
        var id = Convert.ToInt64(cmd.ExecuteScalar());
        return new { ok = true, id };
    }

    /// <summary>
    /// Returns at most the 100 newest reports by id, newest first.
    /// </summary>
    public object ListReports()
    {
        using var conn = AppDb.Open();
        var list = new List<object>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, title, content, created_at FROM reports ORDER BY id DESC LIMIT 100";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // NULL content and created_at become empty strings, and the timestamp text is passed
            // through unchanged.
            list.Add(new { id = r.GetInt64(0), title = r.GetString(1), content = r.IsDBNull(2) ? "" : r.GetString(2), createdAt = r.IsDBNull(3) ? "" : r.GetString(3) });
        }
        return list;
    }

    // —— Stats（话术/品类/设备计数） ——
    public object Stats()
    {
        // Runs five separate COUNT(*) queries on one connection and returns the totals for
        // scripts, categories, devices, reports and knowledge.
        using var conn = AppDb.Open();
        long scripts = 0;
        long categories = 0;
        long devices = 0;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM scripts";
            scripts = Convert.ToInt64(cmd.ExecuteScalar());
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM categories";
            categories = Convert.ToInt64(cmd.ExecuteScalar());
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM devices";
            devices = Convert.ToInt64(cmd.ExecuteScalar());
        }
        long reports = 0;
        long knowledge = 0;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM reports";
            reports = Convert.ToInt64(cmd.ExecuteScalar());
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM knowledge";
            knowledge = Convert.ToInt64(cmd.ExecuteScalar());
        }
        return new { scripts, categories, devices, reports, knowledge };
    }

    /// <summary>
    /// Returns the default when the key is missing or its value is not a JSON string. Both
    /// {"name":5} and {"name":null} give the default, which may itself be null.
    /// </summary>
    private static string GetString(JsonElement e, string key, string def)
    {
        if (!e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String) return def;
        return v.GetString();
    }

    /// <summary>
    /// Accepts JSON true and false, or a string that bool.TryParse reads. Anything else, including
    /// missing keys, gives the default.
    /// </summary>
    private static bool GetBool(JsonElement e, string key, bool def)
    {
        if (!e.TryGetProperty(key, out var v)) return def;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        // bool.TryParse ignores case and surrounding whitespace, so " TRUE " parses. "yes" or "1"
        // fall back to the default.
        if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b)) return b;
        return def;
    }

    /// <summary>
    /// Reads a JSON number, or a numeric string parsed with the invariant culture. Anything else
    /// gives the default.
    /// </summary>
    private static double GetDouble(JsonElement e, string key, double def)
    {
        if (!e.TryGetProperty(key, out var v)) return def;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        // "1.5" parses as 1.5 whatever the machine's locale, while "1,5" is rejected and gives the
        // default.
        if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var s)) return s;
        return def;
    }

    /// <summary>
    /// Reads a JSON number, or a string that long.TryParse accepts. Missing keys and other kinds
    /// give the default.
    /// </summary>
    private static long GetLong(JsonElement e, string key, long def)
    {
        if (!e.TryGetProperty(key, out var v)) return def;
        // GetInt64 throws for numbers with a fraction or outside the long range, such as 2.5, so
        // such input fails the whole call instead of falling back.
        if (v.ValueKind == JsonValueKind.Number) return v.GetInt64();
        // "42" becomes 42, while "4.0" or "abc" give the default.
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var l)) return l;
        return def;
    }

    /// <summary>
    /// Returns the string elements of an array in order, and an empty array when the key is missing
    /// or is not an array.
    /// </summary>
    private static string[] GetStringArray(JsonElement e, string key)
    {
        // Non-string elements are dropped, so ["a", 1, null, "b"] gives ["a", "b"].
        if (e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array)
            return v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).ToArray();
        return Array.Empty<string>();
    }
}
