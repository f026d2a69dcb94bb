/*
 * Caches synthesized speech for segments keyed by role and text under the audio library's
 * conductor folder, served by URL through the studio server. EnsureCoreAsync is the one synthesis
 * path: it keeps one in-flight entry per file, so a second request only waits for the first
 * result. It writes to a temporary file, moved into place only when it holds more than a WAV
 * header. WarmPool runs one background pass per channel over missing segments, pausing while live
 * synthesis or the channel gate is busy. Durations come from NAudio and are cached by path and
 * write time.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace DallaTec.Data;

/// <summary>
/// 节拍器段落音频缓存：按 角色|文本 的哈希存在 音频库/conductor/ 下，手机端用 /api/studio/audio/ 地址拉。
/// 同一段同时只合成一次；整池预热在后台跑，给直播实时合成让路。
/// </summary>
public static class ConductorAudio
{
    private const string SubDir = "conductor";
    private static readonly object Lock = new();
    /// <summary>
    /// Maps a relative path to callbacks waiting on its synthesis; a present key means a synthesis
    /// for that file is running.
    /// </summary>
    private static readonly Dictionary<string, List<Action<bool>>> InFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Channels with a warm-up pass running, compared ignoring case.
    /// </summary>
    private static readonly HashSet<string> Warming = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A cached duration stays valid only while the file's write time matches.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime mtime, int ms)> DurCache = new(StringComparer.Ordinal);

    /// <summary>音频库里的相对路径（conductor/哈希.wav）。</summary>
    private static string RelOf(string text, string role)
    {
        // The role is normalized and the text trimmed, so " hi" and "hi" share a file.
        var key = TtsEngine.NormalizeRole(role) + "|" + (text ?? "").Trim();
        // The file name is the first 20 hex characters of the SHA-1 of the key.
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant()[..20];
        return SubDir + "/" + hash + ".wav";
    }

    private static string PathOf(string text, string role)
        => Path.Combine(WorkspaceService.AudioDir, SubDir, RelOf(text, role)[(SubDir.Length + 1)..]);

    /// <summary>这段音频已经合成好了吗。</summary>
    public static bool IsReady(string text, string role)
    {
        try
        {
            var fi = new FileInfo(PathOf(text, role));
            // Must exceed 44 bytes, so a file holding only a bare WAV header counts as not ready.
            return fi.Exists && fi.Length > 44;
        }
        catch { return false; }
    }

    /// <summary>手机可拉的地址；还没合成好返回空串。</summary>
    public static string UrlOf(string text, string role)
    {
        if (!IsReady(text, role)) return "";
        // The whole relative path is escaped, so its slash is sent as %2F.
        return "http://" + StudioServer.LocalIp() + ":" + StudioServer.Port + "/api/studio/audio/" + Uri.EscapeDataString(RelOf(text, role));
    }

    /// <summary>实际时长（毫秒）；读不出来返回 0。</summary>
    public static int DurationMs(string text, string role)
    {
        var path = PathOf(text, role);
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return 0;
            if (DurCache.TryGetValue(path, out var c) && c.mtime == fi.LastWriteTimeUtc) return c.ms;
            using var r = new NAudio.Wave.WaveFileReader(path);
            var ms = (int)Math.Round(r.TotalTime.TotalMilliseconds);
            DurCache[path] = (fi.LastWriteTimeUtc, ms);
            return ms;
        }
        catch { return 0; }
    }

    /// <summary>后台确保这段有音频，好了（或失败）回调 done(ok)。同一段正在合成就只排队等结果。</summary>
    public static void EnsureAsync(string text, string role, string channel, Action<bool> done)
    {
        _ = Task.Run(() => EnsureCoreAsync(text, role, channel, done));
    }

    /// <summary>该通道的整池预热还在跑吗。</summary>
    public static bool PoolWarming(string channel)
    {
        lock (Lock) return Warming.Contains(channel ?? "");
    }

    /// <summary>整池预热：把没合成的段在后台逐条合成；直播刚在合成或通道闸门占用时先让路。</summary>
    public static void WarmPool(string channel, List<(string text, string role)> items)
    {
        var ch = channel ?? "";
        // Drops blank texts, keeps one entry per target file and skips files already ready.
        var todo = (items ?? new()).Where(x => !string.IsNullOrWhiteSpace(x.text))
            .DistinctBy(x => RelOf(x.text, x.role)).Where(x => !IsReady(x.text, x.role)).ToList();
        if (todo.Count == 0) return;
        lock (Lock)
        {
            // Add fails when a pass for this channel is running; this call then returns and its
            // items are not merged in.
            if (!Warming.Add(ch)) return;
        }
        _ = Task.Run(async () =>
        {
            int ok = 0, fail = 0;
            try
            {
                foreach (var (text, role) in todo)
                {
                    // 让路：最多等 60 秒，之后照常合成
                    for (var i = 0; i < 120 && (TtsEngine.LiveRecent(8) || TtsEngine.ChannelGateBusy(ch)); i++)
                        await Task.Delay(500).ConfigureAwait(false);
                    if (await EnsureCoreAsync(text, role, ch, null).ConfigureAwait(false)) ok++; else fail++;
                }
            }
            catch (Exception ex) { LogService.Warn("[节拍器音频] 整池预热中断：" + ex.Message); }
            finally
            {
                // Removed in finally so an interrupted pass does not block later warm-ups of the
                // channel.
                lock (Lock) Warming.Remove(ch);
                LogService.Info("[节拍器音频] 通道 " + ch + " 整池预热完成：成功 " + ok + " 条，失败 " + fail + " 条");
            }
        });
    }

    private static async Task<bool> EnsureCoreAsync(string text, string role, string channel, Action<bool>? done)
    {
        if (IsReady(text, role)) { Notify(done, true); return true; }
        var rel = RelOf(text, role);
        TaskCompletionSource<bool>? wait = null;
        lock (Lock)
        {
            if (InFlight.TryGetValue(rel, out var waiters))
            {
                // 已在合成：挂上回调等结果
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                waiters.Add(ok => { Notify(done, ok); tcs.TrySetResult(ok); });
                wait = tcs;
            }
            else InFlight[rel] = new List<Action<bool>>();
        }
        if (wait != null) return await wait.Task.ConfigureAwait(false);
        var result = false;
        try
        {
            var final = PathOf(text, role);
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            // A random suffix keeps temp files from colliding.
            var tmp = final + "." + Guid.NewGuid().ToString("N")[..6] + ".tmp.wav";
            var got = await TtsEngine.SynthesizeOneFileAsync(text, tmp, TtsEngine.CloneVoice,
                CloneService.ResolveSpkForRole(role), null, channel).ConfigureAwait(false);
            // The returned path is the one checked and moved, which need not be tmp.
            if (!string.IsNullOrEmpty(got) && File.Exists(got) && new FileInfo(got).Length > 44)
            {
                File.Move(got, final, overwrite: true);
                result = true;
            }
            // Removes the temp file if synthesis left it behind or its result was rejected.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
        catch (Exception ex)
        {
            LogService.Warn("[节拍器音频] 合成失败：" + ex.Message);
        }
        List<Action<bool>> rest;
        lock (Lock)
        {
            // Taking and removing the waiters under the lock means a request arriving later starts
            // fresh or finds the file ready.
            rest = InFlight.TryGetValue(rel, out var w) ? w : new();
            InFlight.Remove(rel);
        }
        Notify(done, result);
        // Waiters run outside the lock; each goes through Notify, so a throwing callback is logged
        // and does not stop the rest.
        foreach (var w in rest) w(result);
        return result;
    }

    private static void Notify(Action<bool>? done, bool ok)
    {
        if (done == null) return;
        try { done(ok); } catch (Exception ex) { LogService.Warn("[节拍器音频] 回调出错：" + ex.Message); }
    }
}
