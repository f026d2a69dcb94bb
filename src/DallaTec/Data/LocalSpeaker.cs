/*
 * Plays a list of audio files one after another on the default output device, and reports whether
 * the system output can be heard. Play filters the paths and probes the default render endpoint,
 * unmuting it if asked. It stores the result in the Last* properties, then opens the first file
 * synchronously so a device failure returns false at once. A background thread plays the remaining
 * files. A generation counter guarded by Lock lets Stop or a newer Play cancel an older thread,
 * which notices within about 60 ms.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace DallaTec.Data;

/// <summary>成片本机试听。
/// 用 NAudio WaveOutEvent 播放；可在播放前检查/解除系统输出 Mute，避免「有音频文件但本机没声」。</summary>
public static class LocalSpeaker
{
    /// <summary>
    /// The Last* properties hold a snapshot from the most recent Play call; each call overwrites
    /// them, without locking.
    /// </summary>
    public static bool LastAudible { get; private set; } = true;
    public static double LastVolume { get; private set; } = 1.0;
    public static string LastDevice { get; private set; } = "";
    public static bool LastMuted { get; private set; }
    public static string? LastWarning { get; private set; }
    public static bool LastAutoUnmuted { get; private set; }

    static readonly object Lock = new();
    static int _gen;   // 代数：stop/切换时递增，老线程发现过期就停
    static System.Threading.Thread? _th;

    public static bool Play(IEnumerable<string> paths, bool ensureAudible = false, bool trace = false, bool waitForEnd = false)
    {
        var list = new List<string>();
        // Null input, blank entries and missing files are dropped silently; only an empty result
        // counts as an error.
        if (paths != null) foreach (var p in paths) if (!string.IsNullOrWhiteSpace(p) && File.Exists(p)) list.Add(p);
        if (list.Count == 0) { LogService.Warn("[本机试听] 没有可播的音频文件"); return false; }
        if (trace) foreach (var p in list) LogService.Info("[本机试听] 播放 " + p);
        var (device, muted, volume, probeError) = ProbeDefault();
        LastAutoUnmuted = false;
        // A failed probe returns muted false and volume 1.0, so this branch runs only when the
        // device was actually read. The 0.001 threshold treats a near-zero scalar as silent.
        if (ensureAudible && string.IsNullOrWhiteSpace(probeError) && (muted || volume <= 0.001))
        {
            try { Unmute(0.1); } catch { /* 仅影响本机试听，不阻断转换 */ }
            (device, muted, volume, probeError) = ProbeDefault();
            // True only when the second probe confirms the output is now audible, not merely that
            // Unmute ran.
            LastAutoUnmuted = !muted && volume > 0.001;
        }
        LastDevice = device;
        LastMuted = muted;
        LastVolume = volume;
        LastAudible = !muted && volume > 0.001;
        // Null when audible; otherwise names the device, or a default label if the name is empty,
        // and says whether it is muted or at zero volume.
        LastWarning = LastAudible ? null : "系统输出设备「" + (string.IsNullOrWhiteSpace(device) ? "默认设备" : device) + "」" + (muted ? "已静音" : "音量为 0") + "，所以听不见";
        if (!string.IsNullOrWhiteSpace(probeError)) LogService.Warn("[本机试听] " + probeError);
        int my;
        // Bumping the generation before opening the device makes any earlier playback thread see a
        // stale value on its next poll and stop.
        lock (Lock) { _gen++; my = _gen; }   // 打断上一个

        // 先同步开设备：开不开得起来当场告诉调用方；别把播放放线程里、把失败吞了
        AudioFileReader? first = null;
        WaveOutEvent? dev = null;
        try
        {
            // If opening or starting fails, both objects are disposed and Play returns false
            // without starting a thread.
            first = new AudioFileReader(list[0]);
            dev = new WaveOutEvent();
            dev.Init(first);
            dev.Play();
        }
        catch (Exception e)
        {
            LogService.Warn("[本机试听] 打不开输出设备：" + e.Message);
            LastAudible = false;
            LastWarning = "打不开输出设备：" + e.Message;
            try { dev?.Dispose(); } catch { }
            try { first?.Dispose(); } catch { }
            return false;
        }

        System.Threading.Thread th;
        lock (Lock)
        {
            // Re-checked under the lock: if Stop or another Play changed the generation while the
            // device was opening, this playback is torn down and false is returned.
            if (my != _gen) { try { dev.Stop(); } catch { } try { dev.Dispose(); } catch { } try { first.Dispose(); } catch { } return false; }
            // A start value of 1 tells Run that index 0 is already playing on first/dev, so Run
            // only waits on it before opening index 1.
            th = new System.Threading.Thread(() => Run(list, 1, my, first, dev)) { IsBackground = true, Name = "local-preview" };
            _th = th;
            th.Start();
        }
        if (waitForEnd) th.Join();   // 调用方要等整段放完（被 stop 打断也会返回）
        return true;
    }

    /// <summary>真正能生效的是系统输出设备的静音 / 音量，而非应用内播放器是否开着。</summary>
    public static object Status()
    {
        var (device, muted, volume, error) = ProbeDefault();
        if (!string.IsNullOrWhiteSpace(error))
            return new { supported = false, device, muted = true, volume = 0.0, playing = false, error };
        return new
        {
            supported = true,
            device,
            muted,
            volume = Math.Round(volume, 3),
            playing = !muted && volume > 0.001,
        };
    }

    /// <summary>取消系统输出静音 + 抬到可听音量。故意作用在「默认输出设备」上，因为耳机/扬声器最终由它决定。</summary>
    public static object Unmute(double volume = 0.1)
    {
        try
        {
            using var en = new MMDeviceEnumerator();
            using var dev = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var v = dev.AudioEndpointVolume;
            v.Mute = false;
            // For example, a request of 0.1 stays 0.1, and 0 becomes 0.02.
            var target = (float)Math.Clamp(volume, 0.02, 1.0);
            // Volume is raised only when it is below 2%; a level such as 0.5 is left as is, so
            // only the mute is cleared.
            if (v.MasterVolumeLevelScalar < 0.02f) v.MasterVolumeLevelScalar = target;
            var pct = (int)Math.Round(v.MasterVolumeLevelScalar * 100f);
            LogService.Info("[本机试听] 已恢复系统输出：" + dev.FriendlyName + " · 音量 " + pct + "%");
            return new
            {
                supported = true,
                device = dev.FriendlyName,
                muted = v.Mute,
                volume = Math.Round(v.MasterVolumeLevelScalar, 3),
                playing = !v.Mute && v.MasterVolumeLevelScalar > 0.001f,
            };
        }
        catch (Exception e)
        {
            LogService.Warn("[本机试听] 恢复系统输出失败：" + e.Message);
            return new { supported = false, error = "恢复系统输出失败：" + e.Message };
        }
    }

    /// <summary>
    /// Any failure yields an empty name, not muted, volume 1.0 and an error message, so callers
    /// must check the error before trusting the other fields.
    /// </summary>
    static (string device, bool muted, double volume, string? error) ProbeDefault()
    {
        try
        {
            using var en = new MMDeviceEnumerator();
            using var dev = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var v = dev.AudioEndpointVolume;
            return (dev.FriendlyName, v.Mute, v.MasterVolumeLevelScalar, null);
        }
        catch (Exception e) { return ("", false, 1.0, "读不到系统输出设备：" + e.Message); }
    }

    public static void Stop()
    {
        // Stop only changes the generation; the playing thread stops itself on its next 60 ms
        // poll, so audio can continue briefly after this returns.
        lock (Lock) { _gen++; }
    }

    static void Run(List<string> files, int start, int my, AudioFileReader cur, WaveOutEvent dev)
    {
        try
        {
            // Starting at start-1 makes the loop wait on the file already playing; for i >= start,
            // the previous device and reader are disposed before the next file opens.
            for (var i = start - 1; i < files.Count; i++)
            {
                if (i >= start)
                {
                    try { dev?.Dispose(); } catch { }
                    try { cur?.Dispose(); } catch { }
                    cur = new AudioFileReader(files[i]);
                    dev = new WaveOutEvent();
                    dev.Init(cur);
                    dev.Play();
                }
                // 等这段放完（或被 stop）
                while (dev != null && dev.PlaybackState == PlaybackState.Playing)
                {
                    System.Threading.Thread.Sleep(60);
                    // On a stale generation the device is stopped, and the finally block disposes
                    // the current device and reader.
                    lock (Lock) { if (my != _gen) { try { dev.Stop(); } catch { } return; } }
                }
            }
        }
        catch (Exception e)
        {
            // A later file that cannot be opened ends the sequence here; files before it have
            // already played.
            LogService.Warn("[本机试听] 播放中断：" + e.Message);
        }
        finally
        {
            try { dev?.Dispose(); } catch { }
            try { cur?.Dispose(); } catch { }
        }
    }
}
