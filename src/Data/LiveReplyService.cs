/*
 * Turns a viewer's chat question, or a given script, into synthesized audio and sends it either to
 * audience phones or to the host's local speaker, returning anonymous objects that carry ok plus
 * either result data or an error. ReplyOnceAsync plays a filler clip first, then tries the QA
 * store's prerecorded audio, and otherwise synthesizes a guarded answer taken from the QA text or
 * from an AI reply. SpeakTextAsync and PreviewSpeakAsync filter and trim a fixed text instead.
 * Phone-bound synthesis goes through a file cache keyed by voice and spoken text. Each successful
 * phone push is recorded by MarkRealtime, whose shared log and per-kind counters sit behind
 * StatLock and are read back by Stats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DallaTec.Data;

/// <summary>从弹幕到「观众手机响」的单动作。
///
/// SayButtonWindow 里这一套是绑在按钮上的，依赖按钮的输入框；
/// 红包大屏的弹幕问答也要复用同一条 生成→合成→推送，所以抽到这里做无 UI 版。</summary>
public static class LiveReplyService
{
    /// <summary>
    /// Guards RealtimeLog, KindCounts and _lastSaid together, so Stats sees a consistent snapshot
    /// of all three.
    /// </summary>
    private static readonly object StatLock = new();
    /// <summary>
    /// UTC timestamps of spoken items, appended in call order, so the last element is the newest;
    /// only MarkRealtime prunes it.
    /// </summary>
    private static readonly List<DateTime> RealtimeLog = [];
    /// <summary>
    /// Count per kind since the process started; nothing ever removes entries, unlike RealtimeLog.
    /// </summary>
    private static readonly Dictionary<string, int> KindCounts = new(StringComparer.Ordinal);
    private static string _lastSaid = "";
    public static string LastSaid { get { lock (StatLock) { return _lastSaid; } } }

    public static void MarkRealtime(string kind, string text = "")
    {
        kind = string.IsNullOrWhiteSpace(kind) ? "未分类" : kind.Trim();
        // A blank text leaves the previous LastSaid in place rather than clearing it.
        if (!string.IsNullOrWhiteSpace(text)) lock (StatLock) _lastSaid = text.Trim();
        // Risk scoring is best-effort: it gets the untrimmed text, even when empty, and any
        // exception it throws is swallowed so counting still happens.
        try { RiskScoreService.NoteSpoken(text); } catch { }
        lock (StatLock)
        {
            var now = DateTime.UtcNow;
            RealtimeLog.Add(now);
            // Prunes to a rolling 24-hour window on every mark, so the list stays bounded by a
            // day's traffic.
            RealtimeLog.RemoveAll(t => (now - t).TotalHours > 24);
            KindCounts[kind] = KindCounts.TryGetValue(kind, out var old) ? old + 1 : 1;
        }
    }

    public static object Stats()
    {
        lock (StatLock)
        {
            var now = DateTime.UtcNow;
            // Counts entries from the last 60 minutes; "today" below is the whole list, which
            // reflects the window as of the most recent MarkRealtime call.
            var lastHour = RealtimeLog.Count(t => (now - t).TotalMinutes <= 60);
            // -1 signals that nothing is logged yet; otherwise it is the whole seconds since the
            // newest entry, e.g. 95.7 s becomes 95.
            var secondsSinceLast = RealtimeLog.Count == 0 ? -1L : (long)(now - RealtimeLog[^1]).TotalSeconds;
            // Produces a copy ordered by descending count, so callers never hold the live
            // dictionary outside the lock.
            var byKind = KindCounts.OrderByDescending(kv => kv.Value).ToDictionary(kv => kv.Key, kv => kv.Value);
            return new { ok = true, lastHour, secondsSinceLast, today = RealtimeLog.Count, byKind };
        }
    }

    /// <summary>role → 内置音色名，由 TtsEngine 解析。</summary>
    private static string BuiltinVoiceForRole(string role) => TtsEngine.BuiltinVoiceForRole(role);

    /// <summary>生成回答 → 合成 → 推给点名的手机。返回 ok/reply/id/url/error。
    /// <paramref name="device"/> 为空由推送端自己选手机；不为空只推这一台。</summary>
    public static async Task<object> ReplyOnceAsync(string text, string channel = "", string role = "host", string device = "", string nick = "")
    {
        // A null text becomes empty, so it hits the same "empty" error as blank input.
        text = (text ?? "").Trim();
        if (text.Length == 0) return new { ok = false, error = "弹幕为空" };
        if (string.IsNullOrEmpty(role)) role = "host";

        // 昵称先过 NicknameGuard，得到可以念出来的称呼（可能为空）。
        var callName = NicknameGuard.ForPrompt(nick);
        // ── 正式回答之前先垫一句（抢答音）─────────────────────────────
        // 垫音失败就直接吞掉，不影响后面的回答。
        object? pad = null;
        // Awaited before the QA lookup, so the filler request is issued ahead of any answer; its
        // result is only echoed back in the response as pad.
        try { pad = await PadService.SayAsync(channel ?? "", device ?? "", "弹幕回答"); }
        catch (Exception ex) { LogService.Warn("[抢答垫音] 跳过：" + ex.Message); }

        // ── 算力秒答 ─────────────────────────────────────────────
        // 先查问答库：命中且有预生成音频就直接推，命不中再走下面的 LLM 兜底。
        Data.NodeQaClient.Hit? qa = null;
        var qaReply = "";
        try { qa = await Data.NodeQaClient.AskAsync(text, channel ?? ""); }
        catch (Exception ex) { LogService.Warn("[算力秒答] 跳过：" + ex.Message); }

        // Only answers whose source is "qa" (case-insensitive) are used; any other source, a
        // failed lookup or an exception leaves qaReply empty and falls through to AI generation.
        if (qa != null && qa.ok
            && string.Equals(qa.source, "qa", StringComparison.OrdinalIgnoreCase))
        {
            qaReply = (qa.answer ?? "").Trim();
            // 问答库的答案同样要过出口闸门；被改写就不能再用预生成音频。
            var fixedRaw = qaReply;
            var guarded = Data.LiveProductScope.GuardReply(text, qaReply, channel);
            // Ordinal comparison: any change made by GuardReply, even whitespace, means the
            // prerecorded audio no longer matches the text and is abandoned.
            if (!string.Equals(guarded, fixedRaw, StringComparison.Ordinal))
            {
                try { Data.LogService.Warn($"[算力秒答] 答案被出口闸门改写 → 弃用预生成音频 · {text} → {guarded}"); } catch { }
                qaReply = guarded;
                qa = null;   // 下面那行 if 要吃 qa.audioUrl，别让它用到改写前那条
            }

            // Requires a non-empty answer, an untouched qa and an audio URL; if any is missing,
            // the text-synthesis path below takes over with qaReply.
            if (qaReply.Length > 0 && qa != null && !string.IsNullOrEmpty(qa.audioUrl))
            {
                var downloaded = await Data.NodeQaClient.DownloadAsync(qa.audioUrl);
                if (!string.IsNullOrEmpty(downloaded))
                {
                    // Starts as the downloaded file; the finally block deletes outPath only when
                    // it differs, so the downloaded file itself is never removed here.
                    var outPath = downloaded;            // 点名拼接成功时换成合成件，下面才删得到
                    var nameComposed = false;
                    var segKind = "none";                // 写进日志，事后能对出这一条是拼的还是整句
                    if (callName.Length > 0)
                    {
                        // 有昵称就尝试把点名拼到答案前，拼不出就只推答案。
                        try
                        {
                            var dir = Path.GetDirectoryName(downloaded) ?? Data.AppDb.DataDir;
                            var composed = Path.Combine(dir, "named_" + DateTime.Now.ToString("HHmmssfff") + ".wav");
                            // On failure TryCompose still sets segKind through its out parameter,
                            // and outPath stays the plain answer audio.
                            if (NameBank.TryCompose(callName, downloaded, composed, out segKind))
                            { outPath = composed; nameComposed = true; }
                        }
                        catch (Exception nx) { LogService.Warn("[点名库] 拼接失败，只推答案：" + nx.Message); }
                    }
                    try
                    {
                        // 视角卡：按问题选一张，随音频一起推。
                        var cue = Data.VisualCueService.ForQuestion(text, channel ?? "");
                        dynamic pushed = StudioServer.PushAudioFile(outPath, channel ?? "", device ?? "",
                            track: "interact", nick: callName, question: text, visual: cue);
                        // A missing or null hit counts as success; only an explicit hit == false
                        // or a non-ok result falls through to local synthesis without returning.
                        if (pushed?.ok == true && pushed?.hit != false)
                        {
                            MarkRealtime("弹幕秒答", nameComposed ? $"{callName}·{qaReply}" : qaReply);
                            LogService.Info($"[算力秒答] 命中音频直推 · {qa.ms:0}ms · 点名={(nameComposed ? segKind : "无")} · {text}");
                            return new { ok = true, question = text, nickname = callName, reply = qaReply,
                                speak = qaReply, pad, channel = channel ?? "",
                                id = (string?)pushed.id, url = (string?)pushed.url, phones = pushed.phones,
                                parts = 1, segments = 1, concatenated = true, origin = "qa-audio",
                                qaPath = qa.path, qaMs = qa.ms, named = nameComposed, nameSegKind = segKind };
                        }
                    }
                    catch (Exception ex)
                    {
                        // 推送出错就回退到本地合成，不能把这条答案丢了。
                        LogService.Warn("[算力秒答] 音频直推失败，改本地合成：" + ex.Message);
                    }
                    finally
                    {
                        // 点名合成件只给这一次推送用，推完就删。
                        if (!string.Equals(outPath, downloaded, StringComparison.OrdinalIgnoreCase))
                        { try { File.Delete(outPath); } catch { } }
                    }
                }
            }
            // Reached when the prerecorded path was skipped or its push failed; the standard
            // answer text is then synthesized below.
            if (qaReply.Length > 0)
                LogService.Info("[算力秒答] 命中（无现成音频 / 直推失败）→ 用标准答案合成 · " + text);
        }

        string reply;
        // qaReply is non-empty only for a usable "qa" hit; an empty answer sends the question to
        // the AI instead.
        if (qaReply.Length > 0)
        {
            reply = Data.LiveProductScope.GuardReply(text, qaReply, channel);
        }
        else
        {
            Data.AiReply raw;
            try
            {
                // Passes the raw nick rather than the guarded callName.
                raw = await Data.AiScriptService.ChatOnce(text, nick ?? "", channel ?? "");
            }
            catch (Exception ex)
            {
                return new { ok = false, error = "生成异常：" + ex.Message, text };
            }
            if (!raw.ok) return new { ok = false, error = raw.error ?? "生成失败", text };
            reply = (raw.reply ?? "").Trim();
            // 生成的回答同样过一遍出口闸门
            reply = Data.LiveProductScope.GuardReply(text, reply, channel);
            // Checked after guarding, so a reply that GuardReply empties is reported as an empty
            // result.
            if (reply.Length == 0) return new { ok = false, error = "生成结果为空", text };
        }

        // 编排：有昵称 → 昵称 + 问题 + 回答；否则只念回答（见 SpokenText）
        var speak = string.IsNullOrWhiteSpace(nick) ? reply : Data.SpokenText.Build(callName, text, reply);

        // 先查回答缓存，没命中才合成，单段结果落 reply_cache。
        TtsEngine.PartsResult audio;
        try
        {
            var dir = Path.Combine(Data.AppDb.DataDir, "studio_tmp_audio");
            Directory.CreateDirectory(dir);
            var tmp = Path.Combine(dir, "reply_" + DateTime.Now.ToString("HHmmssfff") + ".mp3");
            var clone = CloneService.ResolveSpkForRole(role);
            // 灌满批次占用引擎时，等待时间缩短到 30 秒。
            var batchBusy = TtsBatch.Busy;
            // When TtsBatch is busy the wait is cut from 90 to 30 seconds; the result may come
            // straight from reply_cache without synthesis.
            audio = await SynthesizeWithCacheAsync(speak, tmp, clone, channel, timeoutSec: batchBusy ? 30 : 90);
            if (batchBusy) LogService.Info("[实时回答] 灌满占用引擎 → 本条排队等克隆（不再走机器音）");
            foreach (var rep in Data.AudioProbe.AlignAll(audio.Files)) LogService.Info("[落盘格式] reply：" + rep);
            // Zero files means synthesis produced nothing; the generated reply is still returned
            // so the caller can show it.
            if (audio.Files.Count == 0) return new { ok = false, error = "语音合成失败（检查音色设置 / 网络）", text, reply };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = "语音合成异常：" + ex.Message, text, reply };
        }

        try
        {
            // 逐段推送到手机
            dynamic? push = null;
            // Pushes segments in order and stops at the first failure, so earlier segments may
            // already be on the phone when an error is returned.
            foreach (var file in audio.Files)
            {
                // 视角卡：和句子同一条 cue 判，随音频推下去。
                var cue = Data.VisualCueService.ForQuestion(text, channel ?? "");
                push = StudioServer.PushAudioFile(file, channel ?? "", device ?? "",
                    track: "interact", nick: callName, question: text, visual: cue);
                if (push?.ok != true)
                    return new { ok = false, error = (string?)push?.error ?? "推送失败", text, reply };
                // hit == false means the push went through but no matching phone was found; null
                // hit is treated as found.
                if (push?.hit == false)
                    return new { ok = false, error = "认不出这台手机（没连上工作台 / 心跳断了）", text, reply };
            }
            MarkRealtime("弹幕回答", reply);
            // id, url and phones come from the last segment's push, since push is overwritten on
            // each iteration.
            return new { ok = true, question = text, nickname = callName, reply, speak = speak,
                pad, channel = channel ?? "",
                id = (string?)push?.id, url = (string?)push?.url, phones = push?.phones,
                parts = audio.Files.Count, segments = audio.Segments, concatenated = audio.Concatenated,
                // origin 区分问答库文本和 AI 生成
                origin = qaReply.Length > 0 ? "qa-text" : "ai" };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = "推送异常：" + ex.Message, text, reply };
        }
    }

    /// <summary>产品口播：直接按指定文案生成音频，再推送到观众手机端。
    /// 与 ReplyOnce 区别：这里不走弹幕问答。</summary>
    public static async Task<object> SpeakTextAsync(string text, string channel = "", string role = "host", string voice = "", string device = "", string track = "product", string nick = "", string question = "")
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return new { ok = false, error = "文案是空的" };
        if (string.IsNullOrEmpty(role)) role = "host";
        // Filter may rewrite the text as well as block it; hits lists the matched terms, which are
        // deduplicated in the error message.
        text = Data.LiveProductScope.Filter(text, out var hits, out var blocked);
        if (blocked) return new { ok = false, error = "生成侧过滤拦截：" + string.Join("/", hits.Distinct()) };

        var truncated = false;
        // Truncation happens after filtering, e.g. a 1500-character filtered text keeps its first
        // 1400 characters and reports truncated.
        if (text.Length > 1400) { text = text.Substring(0, 1400); truncated = true; }

        // 编排：有提问 → 昵称 + 问题 + 答案；计划口播(question 为空)保持原样
        var speak = string.IsNullOrWhiteSpace(question) ? text : Data.SpokenText.Build(nick, question, text);

        TtsEngine.PartsResult audio;
        try
        {
            var dir = Path.Combine(Data.AppDb.DataDir, "studio_tmp_audio");
            Directory.CreateDirectory(dir);
            var tmp = Path.Combine(dir, "say_" + DateTime.Now.ToString("HHmmssfff") + ".mp3");
            var clone = CloneService.ResolveSpkForRole(role);
            var batchBusy = TtsBatch.Busy;
            audio = await SynthesizeWithCacheAsync(speak, tmp, clone, channel, timeoutSec: batchBusy ? 30 : 90);
            if (batchBusy) LogService.Info("[话术出声] 灌满占用引擎 → 本条排队等克隆（不再走机器音）");
            foreach (var rep in Data.AudioProbe.AlignAll(audio.Files)) LogService.Info("[落盘格式] say：" + rep);
            if (audio.Files.Count == 0) return new { ok = false, error = "语音合成失败（检查音色设置 / 网络）", textLen = text.Length };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = "语音合成异常：" + ex.Message, textLen = text.Length };
        }

        try
        {
            dynamic? push = null;
            // 合成可能分多段，每段单独推送
            foreach (var file in audio.Files)
            {
                // 视角卡：有提问时按提问选一张图，随音频推到手机端。
                string cue = string.IsNullOrWhiteSpace(question)
                    ? "" : Data.VisualCueService.ForQuestion(question, channel ?? "");
                push = StudioServer.PushAudioFile(file, channel ?? "", device ?? "",
                    track: string.IsNullOrWhiteSpace(track) ? "product" : track.Trim(),
                    nick: nick, question: question, visual: cue);
                if (push?.ok != true) return new { ok = false, error = (string?)push?.error ?? "推送失败", textLen = text.Length };
            }
            // Logs the script text, not the composed speak; textLen below also switches from text
            // to speak length on success.
            MarkRealtime("话术出声", text);
            // The channel echoed back is whatever the last push reported, defaulting to empty.
            return new { ok = true, channel = (string?)(push?.channel ?? ""),
                id = (string?)push?.id, url = (string?)push?.url,
                phones = push?.phones, textLen = speak.Length, speak, truncated,
                parts = audio.Files.Count, segments = audio.Segments, concatenated = audio.Concatenated };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = "推送异常：" + ex.Message, textLen = text.Length };
        }
    }

    /// <summary>双击单句 / 独立试听按钮走这里：合成 + 本机播放器。
    ///
    /// 和 <see cref="SpeakTextAsync"/> 的区别只在最后一步 —— 后者推给观众手机，这里出到
    /// 主持人自己的扬声器。文案超过 1400 字截断。</summary>
    public static async Task<object> PreviewSpeakAsync(string text, string role = "host", string voice = "")
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return new { ok = false, error = "文案是空的" };
        if (string.IsNullOrEmpty(role)) role = "host";
        text = Data.LiveProductScope.Filter(text, out var hits, out var blocked);
        if (blocked) return new { ok = false, error = "生成侧过滤拦截：" + string.Join("/", hits.Distinct()) };

        var truncated = false;
        if (text.Length > 1400) { text = text.Substring(0, 1400); truncated = true; }

        TtsEngine.PartsResult audio;
        try
        {
            var dir = Path.Combine(Data.AppDb.DataDir, "studio_tmp_audio");
            Directory.CreateDirectory(dir);
            var tmp = Path.Combine(dir, "preview_" + DateTime.Now.ToString("HHmmssfff") + ".mp3");
            var clone = CloneService.ResolveSpkForRole(role);
            // An explicit voice wins; otherwise the role's built-in voice name is passed as the
            // preferred voice.
            var preferredVoice = string.IsNullOrWhiteSpace(voice) ? BuiltinVoiceForRole(role) : voice.Trim();
            // Calls the engine directly, so previews neither read nor fill reply_cache and have no
            // timeout argument here.
            audio = await TtsEngine.SynthesizePartsAsync(text, tmp, "clone", clone, preferredVoice);
            foreach (var rep in Data.AudioProbe.AlignAll(audio.Files)) LogService.Info("[落盘格式] preview：" + rep);
            if (audio.Files.Count == 0) return new { ok = false, error = "语音合成失败（检查音色设置 / 网络）", textLen = text.Length };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = "语音合成异常：" + ex.Message, textLen = text.Length };
        }

        var played = false;
        // A playback failure does not fail the call; the result stays ok with played false, so the
        // URL can still be replayed.
        try { played = LocalSpeaker.Play(audio.Files, waitForEnd: true); }
        catch (Exception ex) { played = false; LogService.Warn("[本机试听] 播放失败：" + ex.Message); }

        // 返回临时音频的静态路由，前端可以再放一遍
        var url = "/api/studio/audio/tmp/" + Uri.EscapeDataString(Path.GetFileName(audio.Files[0]));
        return new
        {
            ok = true,
            preview = true,
            played,
            url,
            textLen = text.Length,
            truncated,
            // 本机输出设备的状态一并回传，便于判断是否真的听得见
            audible = LocalSpeaker.LastAudible,
            muted = LocalSpeaker.LastMuted,
            volume = Math.Round(LocalSpeaker.LastVolume, 3),
            outputDevice = LocalSpeaker.LastDevice,
            warning = LocalSpeaker.LastWarning,
            autoUnmuted = LocalSpeaker.LastAutoUnmuted,
            parts = audio.Files.Count,
            segments = audio.Segments
        };
    }
    // ── live_reply_cache ──
    // reply_cache/rp_<sha1(音色 + speak) 前 20 位>.wav 持久化合成好的音频，超过 30 天视为过期。

    /// <summary>查回答缓存 + 没命中才调克隆。
    /// 命中时缓存文件直接交给下游推送。</summary>
    private static async Task<TtsEngine.PartsResult> SynthesizeWithCacheAsync(string speak, string tmp, string? spk, string channel, int timeoutSec)
    {
        var dir = Path.Combine(Data.AppDb.DataDir, "reply_cache");
        // Whitespace speak is kept as is, which both lookup and store reject, so it is never
        // cached; otherwise the voice id plus a newline separates entries for different voices.
        var key = string.IsNullOrWhiteSpace(speak) ? speak : (spk ?? "") + "\n" + speak;
        var hit = ReplyCacheLookup(dir, key);
        if (hit.Length > 0)
        {
            LogService.Info("[问答缓存] 命中，直接播");
            // A cache hit carries one file and PartsResult's default segment and concatenation
            // values.
            var res = new TtsEngine.PartsResult();
            res.Files.Add(hit);
            return res;
        }
        // Preferred voice is null here, unlike the preview path, and the caller's timeout applies.
        var audio = await TtsEngine.SynthesizePartsAsync(speak, tmp, "clone", spk, null, channel, timeoutSec);
        // 只有单个文件的结果才进缓存，多段散件不缓存。
        if (audio.Files.Count == 1) ReplyCacheStore(dir, key, audio.Files[0]);
        return audio;
    }

    /// <summary>
    /// The speak argument is actually the combined cache key built by SynthesizeWithCacheAsync.
    /// </summary>
    private static string ReplyCacheLookup(string dir, string speak)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(speak)) return "";
            var p = Path.Combine(dir, ReplyCacheName(speak));
            if (!File.Exists(p)) return "";
            var fi = new FileInfo(p);
            if (fi.Length <= 44) return "";                     // wav 头≥44 字节是最低判定
            // Age is measured against the file's local last-write time, e.g. a file written 31
            // days ago misses and gets overwritten by the next store.
            if ((DateTime.Now - fi.LastWriteTime).TotalDays > 30.0) return "";
            return p;
        }
        catch { return ""; }
    }

    /// <summary>把合成好的单段音频存进回答缓存。</summary>
    private static void ReplyCacheStore(string dir, string speak, string src)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(speak) || string.IsNullOrEmpty(src)) return;
            if (!File.Exists(src)) return;
            var fi = new FileInfo(src);
            if (fi.Length <= 44) return;
            Directory.CreateDirectory(dir);
            var dst = Path.Combine(dir, ReplyCacheName(speak));
            // 用 .tmp 中转 + Move 覆盖，半写文件不会被读到
            var tmp = dst + ".tmp";
            File.Copy(src, tmp, overwrite: true);
            // File.Move without overwrite throws if the target exists, so the old entry is deleted
            // first; a lookup between these two steps simply misses.
            if (File.Exists(dst)) File.Delete(dst);
            File.Move(tmp, dst);
        }
        catch { /* 缓存写入失败不影响主链路 */ }
    }

    private static string ReplyCacheName(string speak)
    {
        using var sha = System.Security.Cryptography.SHA1.Create();
        var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(speak ?? ""));
        var sb = new System.Text.StringBuilder();
        // Each byte becomes two lowercase hex digits, so 10 bytes give 20 characters and the final
        // name is 27 characters long.
        for (var i = 0; i < 10; i++) sb.Append(bytes[i].ToString("x2"));
        return "rp_" + sb + ".wav";
    }
}
