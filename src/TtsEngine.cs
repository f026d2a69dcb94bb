/*
 * Turns text into speech files through a voice-clone HTTP engine, either a remote relay or a
 * loopback service, then trims, speed-corrects and polishes the audio and can join segment files
 * into one. Public entry points first take a per-channel semaphore. They then run
 * SynthesizeAsyncInner or SynthesizePartsInner, which apply the compliance fixes and emotion
 * markup before CloneSynthesizeAsync builds the JSON payload. That payload is posted to CloneUrl +
 * "/tts", and the reply is either saved as audio or followed to a file download. All callers share
 * a lock-guarded circuit breaker: after a failure the engine is skipped for CloneProbeTtlSec
 * seconds, and the next success closes it again. Failures return an empty string rather than
 * throwing.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DallaTec.Data;
public static class TtsEngine
{
    /// <summary>
    /// Guards the breaker fields below (down-until, URL, last OK time, last error). The two
    /// counters are updated with Interlocked instead.
    /// </summary>
    static readonly object _cloneProbeLock = new();
    /// <summary>
    /// The breaker counts as open only while this time is in the future and _cloneDownUrl matches
    /// the current CloneUrl. Pointing CloneUrl elsewhere therefore lets calls through at once.
    /// </summary>
    static DateTime _cloneDownUntil = DateTime.MinValue;
    static string _cloneDownUrl = "";
    static long _cloneSkips, _cloneProbes;
    static DateTime _cloneLastOk = DateTime.MinValue;
    static string _cloneLastErr = "";
    /// <summary>
    /// Read once when the type initializes. The setting is trimmed and loses trailing slashes
    /// because "/tts" and "/file" are appended later. An empty setting falls back to the built-in
    /// relay address.
    /// </summary>
    public static string CloneUrl { get; set; } = (WorkspaceService.GetSetting("tts_relay_base", "") ?? "").Trim().TrimEnd('/') is { Length: > 0 } tr ? tr : "https://tts-relay.example/api/compute/relay";   // 设置 tts_relay_base 可改默认引擎地址
    public static string CloneSpk { get; set; } = "";
    /// <summary>
    /// Default characters-per-minute target, sent as target_cpm and reused by PostProcess when no
    /// options value is given.
    /// </summary>
    public static double CloneTargetCpm { get; set; } = 305;
    public static double ClonePauseScale { get; set; } = 0.8;
    public static double CloneCpmTol { get; set; } = 0.06;
    /// <summary>
    /// Sent as cpm_max_try only on slow calls that are not bulk and not in deterministic batch
    /// mode; every other path sends 1 unless options override it.
    /// </summary>
    public static int CloneCpmMaxTry { get; set; } = 3;
    public static double CloneTemperature { get; set; } = 0.65;
    /// <summary>
    /// Sent as "seed" only in deterministic batch mode, unless options supply a seed of their own.
    /// </summary>
    public static int CloneSeed { get; set; } = 20261020;
    /// <summary>
    /// When true, slow non-bulk calls send this fixed seed and use best_of and cpm_max_try of 1, so
    /// repeated batches get the same settings.
    /// </summary>
    public static bool CloneDeterministicBatch { get; set; } = true;
    /// <summary>
    /// Default hesitation_rate for live calls (timeoutSec &gt; 0). Slow calls send 0 unless options
    /// set it.
    /// </summary>
    public static double CloneHesitation { get; set; } = 0.07;
    /// <summary>
    /// When true, multi-segment text is first synthesized in one request even on slow calls, which
    /// drops the per-segment emotion.
    /// </summary>
    public static bool OneShotBatch { get; set; } = true;
    /// <summary>
    /// Length of the breaker window in seconds. MarkCloneDown uses at least 1 second even if this
    /// is zero or negative.
    /// </summary>
    public static int CloneProbeTtlSec { get; set; } = 20;
    public const string CloneVoice = "clone";
    public const string RoleHost = "host";
    public const string RoleCohost = "cohost";
    /// <summary>
    /// MPEG-1 Layer III bitrates in kbps, indexed by the 4-bit bitrate field. The zero entries are
    /// rejected by Mp3FrameLength.
    /// </summary>
    static readonly int[] Mp3BitrateV1L3 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
    /// <summary>
    /// Same lookup for MPEG-2 and 2.5 Layer III.
    /// </summary>
    static readonly int[] Mp3BitrateV2L3 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 };
    /// <summary>
    /// Base sample rates by 2-bit index. Mp3FrameLength divides them for MPEG-2 and 2.5, and the
    /// zero entry is rejected.
    /// </summary>
    static readonly int[] Mp3SampleRateIdx = { 44100, 48000, 32000, 0 };
    /// <summary>
    /// Environment.TickCount64 of the most recent live call. Zero means no live call has been seen
    /// yet.
    /// </summary>
    static long _liveTick;
    /// <summary>同一时刻只让一条语音合成在跑。</summary>
    public static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Per-channel semaphores created on demand and kept for the process lifetime. Keys are
    /// case-insensitive, so "Studio" and "studio" share one gate.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _chanGates = new(StringComparer.OrdinalIgnoreCase);

    static TtsEngine()
    {
        // Sends SpeechProsody's own log lines to LogService.
        SpeechProsody.Log = m => LogService.Info(m);
    }

    /// <summary>默认通道仍用全局 Gate；有 channel 名 → 按名独立门闸。</summary>
    static SemaphoreSlim GateFor(string? channel)
    {
        var ch = (channel ?? "").Trim();
        // null, blank and any casing of "default" all share the global Gate. A name such as
        // "room2" gets its own single-slot semaphore.
        if (ch.Length == 0 || string.Equals(ch, "default", StringComparison.OrdinalIgnoreCase)) return Gate;
        return _chanGates.GetOrAdd(ch, _ => new SemaphoreSlim(1, 1));
    }

    public static int ChannelGateCount => _chanGates.Count;

    /// <summary>
    /// A count of zero means some caller holds the gate. This is only a snapshot and can change
    /// right after it is read.
    /// </summary>
    public static bool ChannelGateBusy(string? channel) => GateFor(channel).CurrentCount == 0;
    /// <summary>
    /// When set, every request is single-try and unseeded, even on slow calls.
    /// </summary>
    public static bool BulkFast { get; set; }
    public static bool BulkNoFallback { get; set; }

    public static bool CloneKnownDown()
    {
        lock (_cloneProbeLock)
        {
            // Both checks are needed, so a breaker opened for an old URL does not block a newly
            // configured one.
            return _cloneDownUntil > DateTime.Now
                   && string.Equals(_cloneDownUrl, CloneUrl, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static void MarkCloneDown(string why)
    {
        lock (_cloneProbeLock)
        {
            // A failure is "fresh" when the breaker was closed or was open for another URL. Only
            // fresh failures are logged, while every failure pushes the window forward again.
            var fresh = _cloneDownUntil <= DateTime.Now
                        || !string.Equals(_cloneDownUrl, CloneUrl, StringComparison.OrdinalIgnoreCase);
            _cloneDownUrl = CloneUrl;
            _cloneDownUntil = DateTime.Now.AddSeconds(Math.Max(1, CloneProbeTtlSec));
            _cloneLastErr = why ?? "";
            if (fresh)
            {
                // A logging error is swallowed so that marking the breaker never throws from the
                // failure paths of CloneSynthesizeAsync.
                try
                {
                    LogService.Warn("[克隆] 引擎不可用：" + _cloneLastErr + " → " + CloneProbeTtlSec + " 秒内不再试");
                }
                catch { }
            }
        }
    }

    public static void MarkCloneUp()
    {
        lock (_cloneProbeLock)
        {
            // Closes the breaker and records the success time that CloneProbeState reports as
            // lastOk.
            _cloneDownUrl = "";
            _cloneDownUntil = DateTime.MinValue;
            _cloneLastErr = "";
            _cloneLastOk = DateTime.Now;
        }
    }

    public static object CloneProbeState()
    {
        lock (_cloneProbeLock)
        {
            // Remaining seconds are rounded up, so 2.1 seconds left reports 3. "down" is derived
            // from the same value.
            var retryIn = _cloneDownUntil > DateTime.Now
                ? (int)Math.Ceiling((_cloneDownUntil - DateTime.Now).TotalSeconds)
                : 0;
            // Status snapshot read under the lock. lastOk is only a time of day, or empty if no
            // call has succeeded yet.
            return new
            {
                url = CloneUrl,
                probes = _cloneProbes,
                skips = _cloneSkips,
                down = retryIn > 0,
                retryInSec = retryIn,
                ttlSec = CloneProbeTtlSec,
                lastOk = _cloneLastOk == DateTime.MinValue ? "" : _cloneLastOk.ToString("HH:mm:ss"),
                lastErr = _cloneLastErr,
            };
        }
    }

    public static string NormalizeRole(string? role)
    {
        var r = (role ?? "").Trim();
        // Blank roles default to host. Known Chinese aliases map to host or cohost, and any other
        // value is returned trimmed but otherwise unchanged.
        if (r.Length == 0) return RoleHost;
        if (r == RoleHost || r == "主播" || r == "主持" || r == "主播声") return RoleHost;
        if (r == RoleCohost || r == "副播" || r == "助播" || r == "小助理" || r == "助播声") return RoleCohost;
        return r;
    }

    /// <summary>
    /// The role is ignored: every role gets the clone voice.
    /// </summary>
    public static string BuiltinVoiceForRole(string? role) => CloneVoice;

    public static async Task<string> SynthesizeAsync(
        string text,
        string outputPath,
        string voice,
        string? cloneSpk = null,
        string? fallbackVoice = null,
        string? channel = null)
        => await SynthesizeAsync(text, outputPath, voice, cloneSpk, fallbackVoice, channel, null);

    public static async Task<string> SynthesizeAsync(
        string text,
        string outputPath,
        string voice,
        string? cloneSpk,
        string? fallbackVoice,
        string? channel,
        TtsQuality.TtsSynthOptions? options)
    {
        // The gate is held for the whole synthesis, including post-processing, so callers on the
        // same channel run one at a time.
        var gate = GateFor(channel);
        await gate.WaitAsync();
        try
        {
            // Rate, volume and timeout of 0 make this a slow-lane request with the 900-second
            // timeout.
            return await SynthesizeAsyncInner(text, outputPath, voice, cloneSpk, fallbackVoice, 0, 0, 0, options);
        }
        finally
        {
            gate.Release();
        }
    }

    static async Task<string> SynthesizeAsyncInner(
        string text,
        string outputPath,
        string voice,
        string? cloneSpk,
        string? fallbackVoice)
        => await SynthesizeAsyncInner(text, outputPath, voice, cloneSpk, fallbackVoice, 0, 0, timeoutSec: 0, options: null);

    static async Task<string> SynthesizeAsyncInner(
        string text,
        string outputPath,
        string voice,
        string? cloneSpk,
        string? fallbackVoice,
        int rate,
        int volume,
        int timeoutSec = 0,
        TtsQuality.TtsSynthOptions? options = null)
    {
        // Only live calls (positive timeout) update the timestamp that LiveRecent checks.
        if (timeoutSec > 0) NoteLive();

        // Compliance word fixes run before any voice check, so even refused calls log the
        // corrected text.
        text = ComplianceWords.Fix(text);
        if (string.IsNullOrWhiteSpace(voice)) voice = CloneVoice;
        // Only the clone voice is accepted. Any other voice returns "" without contacting the
        // engine.
        if (!string.Equals(voice, CloneVoice, StringComparison.OrdinalIgnoreCase))
        {
            LogService.Warn("[克隆] 拒绝非克隆音色 " + voice + "，本条不出声：" + Clip(text));
            return "";
        }

        // Emotion tags are stripped so they are not spoken, and no emotion vector is sent on this
        // path.
        var file = await CloneSynthesizeAsync(EmotionMarkup.Strip(text), outputPath, cloneSpk, null, timeoutSec, options);
        if (file.Length > 0) return file;
        LogService.Warn("[克隆] 不可用，本条不出声：" + Clip(text));
        return "";
    }

    static async Task<string> CloneSynthesizeAsync(string text, string outputPath, string? spkOverride)
        => await CloneSynthesizeAsync(text, outputPath, spkOverride, null, 0, null);

    static async Task<string> CloneSynthesizeAsync(
        string text,
        string outputPath,
        string? spkOverride,
        float[]? emoVector,
        int timeoutSec = 0,
        TtsQuality.TtsSynthOptions? options = null)
    {
        // Digits and similar tokens are rewritten into spoken form before the breaker check. A
        // change is logged with both versions clipped to 40 characters.
        var spoken = SpeechNumbers.Apply(text);
        if (!string.Equals(spoken, text, StringComparison.Ordinal))
            LogService.Info("[口语化] " + Clip(text) + " -> " + Clip(spoken));
        text = spoken;

        // While the breaker is open no request is made; the skip is counted for CloneProbeState.
        if (CloneKnownDown())
        {
            Interlocked.Increment(ref _cloneSkips);
            return "";
        }

        // Only live calls to a remote engine pay for the health check. A failed check opens the
        // breaker just like a failed request.
        if (timeoutSec > 0 && IsRemoteCloneUrl() && !CloneService.IsHealthy())
        {
            MarkCloneDown("中继健康检查：模型未就绪");
            return "";
        }

        try
        {
            var isRemoteClone = IsRemoteCloneUrl();
            // Connection timeout is 3 s for remote hosts and 600 ms for loopback. The overall
            // request timeout is timeoutSec, or 900 s when it is 0.
            using var handler = new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromMilliseconds(isRemoteClone ? 3000 : 600)
            };
            using var client = RelayHttp.Create(TimeSpan.FromSeconds(timeoutSec > 0 ? timeoutSec : 900), handler);
            Interlocked.Increment(ref _cloneProbes);
            // Deterministic batch mode applies only to slow (timeoutSec ≤ 0), non-bulk calls with
            // CloneDeterministicBatch on.
            var unifiedBatch = timeoutSec <= 0 && !BulkFast && CloneDeterministicBatch;
            var temperature = options?.Temperature ?? CloneTemperature;
            var pauseScale = options?.PauseScale ?? ClonePauseScale;
            var targetCpm = options?.TargetCpm ?? CloneTargetCpm;
            var tol = options?.CpmTol ?? CloneCpmTol;
            var durationFactor = options?.DurationFactor ?? 1.0;
            // Traced defaults: a live call gets bestOf 1, maxTry 1 and seed -1. A slow
            // deterministic call gets 1, 1 and CloneSeed. A slow call with deterministic mode off
            // gets 3, CloneCpmMaxTry and -1. Any non-null options field replaces its default.
            var bestOf = options?.BestOf ?? (timeoutSec > 0 || BulkFast ? 1 : (unifiedBatch ? 1 : 3));
            var maxTry = options?.CpmMaxTry ?? (timeoutSec > 0 || BulkFast ? 1 : (unifiedBatch ? 1 : CloneCpmMaxTry));
            var seed = options?.Seed ?? (unifiedBatch ? CloneSeed : -1);
            var pinSpk = options?.PinSpk == true;
            // A non-blank override wins over CloneSpk, and null becomes "".
            var spkPath = !string.IsNullOrWhiteSpace(spkOverride) ? (spkOverride ?? "") : (CloneSpk ?? "");
            spkPath = spkPath.Trim();
            if (spkPath.Length == 0 && isRemoteClone)
            {
                // If the remote default speaker cannot be fetched, the error is ignored and the
                // request goes out with an empty speaker.
                try { spkPath = (CloneService.RemoteDefaultSpk(false) ?? "").Trim(); } catch { }
            }
            // On remote engines, a relative speaker path whose file name (without extension) is
            // 8–64 lowercase hex characters is rewritten into the relay cache. For example,
            // "voices\ab12cd34.wav" becomes "/_nas_cache/ab12cd34.wav". Uppercase hex, paths
            // already in the cache, and rooted paths stay unchanged.
            if (isRemoteClone && spkPath.Length > 0 && !Path.IsPathRooted(spkPath))
            {
                var norm = spkPath.Replace('\\', '/');
                var fileName = norm.Substring(norm.LastIndexOf('/') + 1);
                var hid0 = Path.GetFileNameWithoutExtension(fileName);
                if (!norm.Contains("/_nas_cache/") && hid0.Length >= 8 && hid0.Length <= 64
                    && hid0.All(ch => (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f')))
                    spkPath = "/_nas_cache/" + fileName;
            }
            // With PinSpk the path is sent exactly as given. Otherwise VoiceMix.Resolve decides
            // the final speaker path.
            var resolvedSpk = pinSpk ? spkPath : VoiceMix.Resolve(spkPath);
            // filler_rate is always 0 and output always empty, so the engine picks its own output
            // location. emo_vector is serialized as null when absent.
            var payload = new Dictionary<string, object?>
            {
                ["text"] = text,
                ["lang"] = "ZH",
                ["duration_factor"] = durationFactor,
                ["filler_rate"] = 0.00,
                ["pause_scale"] = pauseScale,
                ["target_cpm"] = targetCpm,
                ["cpm_tol"] = tol,
                ["best_of"] = bestOf,
                ["cpm_max_try"] = maxTry,
                ["temperature"] = temperature,
                ["output"] = "",
                ["spk_audio"] = resolvedSpk,
                ["emo_vector"] = emoVector,
                ["natural_flow"] = options?.NaturalFlow ?? true,
                ["hesitation_rate"] = options?.HesitationRate
                                       ?? (timeoutSec > 0 ? CloneHesitation : 0.0),
            };
            // speed_factor is the inverse of the duration factor, clamped to [0.85, 1.5]. Duration
            // 1.25 gives 0.8, sent as 0.85; duration 0.5 gives 2.0, sent as 1.5. It is omitted
            // when the factor is effectively 1.
            if (Math.Abs(durationFactor - 1.0) > 1e-6)
                payload["speed_factor"] = Math.Clamp(1.0 / durationFactor, 0.85, 1.5);
            if (seed >= 0) payload["seed"] = seed;
            // voice_id is added only when the resolved speaker is an existing local file; see
            // VoiceIdOf.
            var voiceId = VoiceIdOf(resolvedSpk);
            if (voiceId.Length > 0) payload["voice_id"] = voiceId;
            var body = JsonSerializer.Serialize(payload);
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{CloneUrl}/tts");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            // Slow requests are tagged for the slow lane. Their idempotency key hashes the exact
            // JSON body, so an identical payload always produces the same key.
            if (timeoutSec <= 0)
            {
                req.Headers.TryAddWithoutValidation("X-Lane", "slow");
                req.Headers.TryAddWithoutValidation("X-Idempotency-Key", "wb_" + IdemKeyOf(body));
            }
            using var synthRes = await client.SendAsync(req);
            if (!synthRes.IsSuccessStatusCode)
            {
                // The error body is cut to 220 characters before it is stored as the breaker's
                // last error.
                var err = "HTTP " + (int)synthRes.StatusCode;
                try
                {
                    var errBody = await synthRes.Content.ReadAsStringAsync();
                    if (!string.IsNullOrWhiteSpace(errBody))
                        err += "：" + (errBody.Length > 220 ? errBody[..220] : errBody);
                }
                catch { }
                MarkCloneDown(err);
                return "";
            }
            var bytes = await synthRes.Content.ReadAsByteArrayAsync();
            var ct = synthRes.Content.Headers.ContentType?.MediaType ?? "";
            // The reply counts as audio by content type or by a RIFF or ID3 signature. Anything
            // else is parsed as JSON below.
            var looksAudio = ct.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
                           || ct.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase)
                           || (bytes.Length >= 4 && bytes[0] == 82 && bytes[1] == 73 && bytes[2] == 70 && bytes[3] == 70) // RIFF
                           || (bytes.Length >= 3 && bytes[0] == 'I' && bytes[1] == 'D' && bytes[2] == '3'); // MP3
            if (looksAudio)
            {
                // An audio reply with no bytes counts as an engine failure and opens the breaker.
                if (bytes.Length == 0)
                {
                    MarkCloneDown("云端算力回了空音频");
                    return "";
                }
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? "");
                await File.WriteAllBytesAsync(outputPath, bytes);
                // Post-processing runs on the saved file before the breaker is closed.
                PostProcess(outputPath, options, seed, text);
                MarkCloneUp();
                return outputPath;
            }

            // The JSON reply must carry ok:true and a string "output" path. That path is then
            // downloaded through the engine's /file endpoint. Malformed JSON throws and lands in
            // the catch below.
            var json = Encoding.UTF8.GetString(bytes);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                MarkCloneDown("引擎回 ok=false");
                return "";
            }
            var outPath = doc.RootElement.TryGetProperty("output", out var o) && o.ValueKind == JsonValueKind.String
                ? (o.GetString() ?? "")
                : "";
            if (string.IsNullOrWhiteSpace(outPath))
            {
                MarkCloneDown("引擎没给 output");
                return "";
            }

            // The engine-side path is URL-escaped as a single query value.
            using var fileRes = await client.GetAsync(CloneUrl.TrimEnd('/') + "/file?path=" + Uri.EscapeDataString(outPath));
            if (!fileRes.IsSuccessStatusCode)
            {
                MarkCloneDown("取文件 HTTP " + (int)fileRes.StatusCode);
                return "";
            }
            var fileBytes = await fileRes.Content.ReadAsByteArrayAsync();
            if (fileBytes.Length == 0)
            {
                MarkCloneDown("取到 0 字节");
                return "";
            }
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? "");
            await File.WriteAllBytesAsync(outputPath, fileBytes);
            PostProcess(outputPath, options, seed, text);
            MarkCloneUp();
            return outputPath;
        }
        catch (Exception ex)
        {
            // Every exception, such as a timeout, refused connection, bad JSON or file I/O error,
            // opens the breaker with its type name and message.
            MarkCloneDown(ex.GetType().Name + ": " + ex.Message);
            return "";
        }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters of SHA-256 over the UTF-8 payload. The GUID fallback
    /// makes the key unique per call instead of repeatable.
    /// </summary>
    static string IdemKeyOf(string? payload)
    {
        try
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(payload ?? "")))
                .Replace("-", "").ToLowerInvariant();
        }
        catch
        {
            return Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// Fingerprints a local speaker file as the first 12 lowercase hex characters of SHA-1 over at
    /// most its first 1 MiB. Missing files and any error give "".
    /// </summary>
    static string VoiceIdOf(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "";
            using var fs = File.OpenRead(path);
            var want = (int)Math.Min(fs.Length, 1048576L);
            var buf = new byte[want];
            var got = 0;
            // Loops because a single Read may return fewer bytes than asked.
            while (got < want)
            {
                var n = fs.Read(buf, got, want - got);
                if (n <= 0) break;
                got += n;
            }
            using var sha = SHA1.Create();
            return Convert.ToHexString(sha.ComputeHash(buf, 0, got)).ToLowerInvariant().Substring(0, 12);
        }
        catch
        {
            return "";
        }
    }

    public static async Task<PartsResult> SynthesizePartsAsync(
        string text,
        string outputPath,
        string voice,
        string? cloneSpk = null,
        string? fallbackVoice = null,
        string? channel = null,
        int timeoutSec = 0,
        TtsQuality.TtsSynthOptions? options = null)
    {
        // The gate covers every segment request and the concatenation, so segments of one call are
        // not interleaved with other work on the channel.
        var gate = GateFor(channel);
        await gate.WaitAsync();
        try
        {
            return await SynthesizePartsInner(text, outputPath, voice, cloneSpk, fallbackVoice, timeoutSec, options);
        }
        finally
        {
            gate.Release();
        }
    }

    static async Task<PartsResult> SynthesizePartsInner(
        string text,
        string outputPath,
        string voice,
        string? cloneSpk,
        string? fallbackVoice,
        int timeoutSec = 0,
        TtsQuality.TtsSynthOptions? options = null)
    {
        var ret = new PartsResult();
        text = ComplianceWords.Fix(text);
        var segs = EmotionMarkup.Parse(text);
        // With several segments and either a live call or OneShotBatch on, the whole stripped text
        // is sent once. It uses the emotion vector of the first non-blank segment that has one,
        // and per-segment rate and volume are dropped.
        if (segs.Count > 1 && (timeoutSec > 0 || OneShotBatch))
        {
            var emo = segs.Where(x => x.Text.Trim().Length > 0 && x.EmoVector != null)
                          .Select(x => x.EmoVector)
                          .FirstOrDefault();
            var one = await CloneSynthesizeAsync(EmotionMarkup.Strip(text), outputPath, cloneSpk, emo, timeoutSec, options);
            if (!string.IsNullOrEmpty(one))
            {
                ret.Files.Add(one);
                ret.Segments = 1;
                return ret;
            }
            // Fallback through SynthesizeAsyncInner, which sends the text without an emotion
            // vector. If the first attempt opened the breaker, this call is skipped by it.
            var whole = await SynthesizeAsyncInner(text, outputPath, voice, cloneSpk, fallbackVoice, 0, 0, timeoutSec, options);
            if (!string.IsNullOrEmpty(whole))
            {
                ret.Files.Add(whole);
                ret.Segments = 1;
            }
            return ret;
        }

        // With zero or one segment, a single segment carrying a rate or volume goes through
        // SynthesizeSegAsync so its emotion vector is kept. Otherwise the text is sent plainly.
        // Segments is 1 only when a file came back.
        if (segs.Count <= 1)
        {
            var only = segs.Count == 1 ? segs[0] : null;
            var file = only != null && (only.Rate != 0 || only.Volume != 0)
                ? await SynthesizeSegAsync(only, outputPath, voice, cloneSpk, fallbackVoice, timeoutSec, options)
                : await SynthesizeAsyncInner(text, outputPath, voice, cloneSpk, fallbackVoice, 0, 0, timeoutSec, options);
            if (!string.IsNullOrEmpty(file)) ret.Files.Add(file);
            ret.Segments = ret.Files.Count > 0 ? 1 : 0;
            return ret;
        }

        // Part files sit next to the output. For example, "out/a.wav" with segment 2 gives
        // "out/a_p2.wav". Indexes count blank segments too, so numbers can skip, and a missing
        // extension becomes ".mp3".
        var dir = Path.GetDirectoryName(outputPath) ?? "";
        if (dir.Length > 0) Directory.CreateDirectory(dir);
        var stem = Path.GetFileNameWithoutExtension(outputPath);
        var ext = Path.GetExtension(outputPath);
        if (ext.Length == 0) ext = ".mp3";

        var list = new List<string>();
        var attempted = 0;
        for (var i = 0; i < segs.Count; i++)
        {
            var s = segs[i];
            if (s.Text.Trim().Length == 0) continue;
            attempted++;
            var partPath = Path.Combine(dir, stem + "_p" + i + ext);
            var part = await SynthesizeSegAsync(s, partPath, voice, cloneSpk, fallbackVoice, timeoutSec, options);
            if (!string.IsNullOrEmpty(part))
                list.Add(part);
            else
                LogService.Warn("[重音分段] 第 " + i + " 段没合成出来，先跳过："
                                + (s.Text.Length > 24 ? s.Text.Substring(0, 24) + "..." : s.Text));
        }

        // If any non-blank segment failed, the whole text is resynthesized without options. On
        // success that single file replaces the partial parts in the result.
        if (list.Count < attempted)
        {
            var whole = await SynthesizeAsyncInner(text, outputPath, voice, cloneSpk, fallbackVoice, 0, 0, timeoutSec, null);
            if (!string.IsNullOrEmpty(whole))
            {
                LogService.Warn("[重音分段] 缺 " + (attempted - list.Count) + " 段，改为整条合成（本次没有重音）");
                ret.Files.Add(whole);
                ret.Segments = 1;
                return ret;
            }
            LogService.Warn("[重音分段] 整条重合成也失败，只保留已成的 " + list.Count + " 段");
        }

        // Only two or more parts are joined. After a successful join each part file is deleted
        // unless it is the output path itself.
        if (list.Count >= 2 && TryConcatAudio(list, outputPath))
        {
            LogService.Info("[重音分段] " + list.Count + " 段已拼成一条：" + Path.GetFileName(outputPath));
            foreach (var p in list)
            {
                try
                {
                    if (!string.Equals(p, outputPath, StringComparison.OrdinalIgnoreCase))
                        File.Delete(p);
                }
                catch { }
            }
            ret.Files.Add(outputPath);
            ret.Segments = list.Count;
            ret.Concatenated = true;
            return ret;
        }

        // Reached with one part or a failed join: the separate part files are returned and
        // Concatenated stays false.
        ret.Files.AddRange(list);
        ret.Segments = list.Count;
        return ret;
    }

    public static async Task<string> SynthesizeOneFileAsync(
        string text,
        string outputPath,
        string voice,
        string? cloneSpk = null,
        string? fallbackVoice = null,
        string? channel = null,
        TtsQuality.TtsSynthOptions? options = null)
    {
        // Slow path (timeout 0). This always ends with a single path or "".
        var parts = await SynthesizePartsAsync(text, outputPath, voice, cloneSpk, fallbackVoice, channel, 0, options);
        if (parts.Files.Count == 1) return parts.Files[0];
        // When the parts could not be joined, they are deleted and the whole text is synthesized
        // again via SynthesizeAsync. SynthesizeAsync takes the channel gate again, after
        // SynthesizePartsAsync has released it. An empty parts result also falls through to it.
        if (parts.Files.Count > 1)
        {
            LogService.Warn("[重音分段] 没拼成一条（" + parts.Files.Count + " 段），改为整条合成（本次没有重音）");
            foreach (var f in parts.Files)
            {
                try
                {
                    if (!string.Equals(f, outputPath, StringComparison.OrdinalIgnoreCase))
                        File.Delete(f);
                }
                catch { }
            }
        }
        return await SynthesizeAsync(text, outputPath, voice, cloneSpk, fallbackVoice, channel);
    }

    static async Task<string> SynthesizeSegAsync(
        EmotionMarkup.Seg s,
        string outputPath,
        string voice,
        string? cloneSpk,
        string? fallbackVoice,
        int timeoutSec = 0,
        TtsQuality.TtsSynthOptions? options = null)
    {
        // Non-clone voices go to SynthesizeAsyncInner, which refuses them and returns "".
        if (string.Equals(voice, CloneVoice, StringComparison.OrdinalIgnoreCase))
        {
            var file = await CloneSynthesizeAsync(s.Text, outputPath, cloneSpk, s.EmoVector, timeoutSec, options);
            if (file.Length > 0) return file;
            LogService.Warn("[克隆] 本段合成失败，不出声：" + Clip(s.Text));
            return "";
        }
        return await SynthesizeAsyncInner(s.Text, outputPath, voice, cloneSpk, fallbackVoice, s.Rate, s.Volume, timeoutSec, null);
    }

    /// <summary>
    /// The ID3v2 tag size is synchsafe: four bytes with 7 bits each. For example, size bytes 00 00
    /// 02 01 give 2&lt;&lt;7 | 1 = 257, so audio starts at 10 + 257 = 267. A tag claiming to reach
    /// past the buffer gives 0.
    /// </summary>
    static int SkipId3v2(byte[] b)
    {
        if (b.Length < 10) return 0;
        if (b[0] != 'I' || b[1] != 'D' || b[2] != '3') return 0;
        var size = (b[6] & 127) << 21 | (b[7] & 127) << 14 | (b[8] & 127) << 7 | b[9] & 127;
        var start = 10 + size;
        if (start >= b.Length) return 0;
        return start;
    }

    static bool IsMpegFrame(byte[] b, int off)
        => off >= 0 && off + 1 < b.Length && b[off] == 255 && (b[off + 1] & 224) == 224;

    static int Mp3FrameLength(byte[] b, int off)
    {
        if (!IsMpegFrame(b, off) || off + 2 >= b.Length) return -1;
        var h1 = b[off + 1];
        int h2 = b[off + 2];
        var version = h1 >> 3 & 3;
        // Only Layer III (layer bits 01) is accepted, and the reserved version value 1 is
        // rejected. Version 3 is MPEG-1; 2 and 0 use the second bitrate table.
        if ((h1 >> 1 & 3) != 1 || version == 1) return -1;
        var bitrateIdx = h2 >> 4 & 15;
        var rateIdx = h2 >> 2 & 3;
        var padding = h2 >> 1 & 1;
        var isV1 = version == 3;
        var bitrate = (isV1 ? Mp3BitrateV1L3[bitrateIdx] : Mp3BitrateV2L3[bitrateIdx]) * 1000;
        var sampleRate = Mp3SampleRateIdx[rateIdx];
        // MPEG-2 halves the base sample rate and MPEG-2.5 quarters it, so 44100 becomes 22050 or
        // 11025.
        if (!isV1) sampleRate /= version == 2 ? 2 : 4;
        if (bitrate <= 0 || sampleRate <= 0) return -1;
        // Example: MPEG-1, 128 kbps, 44100 Hz, no padding gives 144*128000/44100 = 417 bytes after
        // integer division. MPEG-2 and 2.5 use 72 instead of 144.
        return isV1 ? 144 * bitrate / sampleRate + padding : 72 * bitrate / sampleRate + padding;
    }

    /// <summary>
    /// Looks inside the first frame, past its 4-byte header, for a Xing or Info tag.
    /// </summary>
    static bool HasXingInfo(byte[] b, int off, int frameLen)
    {
        var last = Math.Min(off + frameLen, b.Length) - 3;
        for (var i = off + 4; i <= last; i++)
        {
            if (b[i] == 'X' && b[i + 1] == 'i' && b[i + 2] == 'n' && b[i + 3] == 'g') return true;
            if (b[i] == 'I' && b[i + 1] == 'n' && b[i + 2] == 'f' && b[i + 3] == 'o') return true;
        }
        return false;
    }

    static string Clip(string? s)
    {
        // Flattens line breaks and cuts to 40 characters plus an ellipsis so log lines stay
        // single-line.
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
        return s.Length <= 40 ? s : s.Substring(0, 40) + "…";
    }

    static void PostProcess(string path, TtsQuality.TtsSynthOptions? options, int seed, string? text = null)
    {
        // With polishing turned off by options or globally, the only step is silence trimming.
        if (options?.Polish == false || !SpeechProsody.PolishEnabled)
        {
            TrimEdges(path, 0.12, 0.15);
            return;
        }

        // Characters are counted on the spoken-form text, matching what CloneSynthesizeAsync sent
        // to the engine.
        var chars = string.IsNullOrWhiteSpace(text) ? 0 : SpeechProsody.CountChars(SpeechNumbers.Apply(text!));
        try
        {
            if (chars > 0)
            {
                var targetCpm = options?.TargetCpm ?? CloneTargetCpm;
                // A non-positive target falls back to SpeechProsody's default CPM. Speed is
                // normalized only if the count exceeds tolerance 0.05, and errors are only logged.
                if (targetCpm <= 0) targetCpm = SpeechProsody.Default.TargetCpm;
                var speed = SpeechProsody.NormalizeSpeed(path, chars, targetCpm, 0.05, m => LogService.Info(m));
                if (speed.Applied)
                    LogService.Info("[语音质检] 语速已校准：" + speed.Detail);
            }
        }
        catch (Exception ex)
        {
            LogService.Warn("[变速] 跳过：" + ex.Message);
        }

        // A negative seed, which live calls use, is replaced by the fixed default seed for
        // polishing. Trimming runs only when polishing reports it did nothing.
        if (!SpeechProsody.Polish(path, null, seed < 0 ? 20261020 : seed, chars).Applied)
            TrimEdges(path, 0.12, 0.15);
    }

    /// <summary>
    /// Works only on WAV files of at least 1024 bytes lasting over one second. From each end it
    /// scans frames whose first 16-bit sample has magnitude under 300, keeps keepHead and keepTail
    /// seconds of padding, and rewrites the file in place. Errors are logged, not thrown.
    /// </summary>
    public static void TrimEdges(string path, double keepHead = 0.12, double keepTail = 0.15)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length < 1024 || !LooksLikeWav(path)) return;
            if (!ReadWavChunks(bytes, out var fmt, out var dataOff, out var dataLen)) return;
            if (fmt == null || fmt.Length < 16) return;
            var channels = fmt[2] | fmt[3] << 8;
            var sampleRate = fmt[4] | fmt[5] << 8 | fmt[6] << 16 | fmt[7] << 24;
            var bits = fmt.Length >= 16 ? fmt[14] | fmt[15] << 8 : 16;
            var frame = channels * bits / 8;
            if (channels <= 0 || sampleRate <= 0 || frame <= 0) return;
            // Example: 16 kHz mono 16-bit has a 2-byte frame, so one second is 32000 bytes. Data
            // of 32000 bytes or less is left untouched.
            if ((double)dataLen / (sampleRate * frame) <= 1.0) return;

            // Example at 16 kHz mono 16-bit: 0.12*16000 = 1920 frames, or 3840 bytes kept before
            // the first loud frame.
            var headKeep = (int)(keepHead * sampleRate) * frame;
            var tailKeep = (int)(keepTail * sampleRate) * frame;
            const int threshold = 300;
            var start = 0;
            while (start + frame <= dataLen && Math.Abs(BitConverter.ToInt16(bytes, dataOff + start)) < threshold)
                start += frame;
            var end = dataLen;
            while (end - frame >= 0 && Math.Abs(BitConverter.ToInt16(bytes, dataOff + end - frame)) < threshold)
                end -= frame;

            var from = Math.Max(0, start - headKeep);
            var len = Math.Min(dataLen, end + tailKeep) - from;
            // A non-positive length covers clips that are silent throughout. Nothing is written
            // when no bytes would be cut.
            if (len <= 0 || len >= dataLen) return;

            using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            var kept = new byte[len];
            Buffer.BlockCopy(bytes, dataOff + from, kept, 0, len);
            // The kept audio is moved to the start of the data chunk and the file is cut right
            // after it.
            fs.Position = dataOff;
            fs.Write(kept, 0, len);
            fs.SetLength(dataOff + len);
            // The data chunk size sits 4 bytes before the audio, and the RIFF size at offset 4 is
            // the file length minus 8.
            fs.Position = dataOff - 4;
            fs.Write(BitConverter.GetBytes(len), 0, 4);
            fs.Position = 4;
            fs.Write(BitConverter.GetBytes(dataOff + len - 8), 0, 4);
        }
        catch (Exception ex)
        {
            LogService.Warn("[掐头去尾] 跳过：" + ex.Message);
        }
    }

    static bool TryConcatAudio(List<string> parts, string outputPath)
    {
        if (parts == null || parts.Count < 2) return false;
        var allWav = true;
        foreach (var p in parts)
        {
            if (!LooksLikeWav(p))
            {
                allWav = false;
                break;
            }
        }
        // Any part that is not RIFF/WAVE sends the whole list to the MP3 joiner.
        return allWav ? TryConcatWav(parts, outputPath) : TryConcatMp3(parts, outputPath);
    }

    /// <summary>
    /// Null, blank and missing paths are dropped. A single remaining file is copied over the
    /// output, and two or more are joined.
    /// </summary>
    public static bool TryConcatFiles(string[]? files, string outputPath)
    {
        var list = new List<string>();
        if (files != null)
        {
            foreach (var f in files)
            {
                if (!string.IsNullOrWhiteSpace(f) && File.Exists(f)) list.Add(f);
            }
        }
        if (list.Count == 0) return false;
        if (list.Count > 1) return TryConcatAudio(list, outputPath);
        try
        {
            File.Copy(list[0], outputPath, true);
            return File.Exists(outputPath);
        }
        catch
        {
            return false;
        }
    }

    static bool LooksLikeWav(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var head = new byte[12];
            var got = 0;
            while (got < 12)
            {
                var n = fs.Read(head, got, 12 - got);
                if (n <= 0) break;
                got += n;
            }
            if (got < 12) return false;
            // Checks only the 12-byte RIFF…WAVE header; an unreadable file counts as not WAV.
            return head[0] == 'R' && head[1] == 'I' && head[2] == 'F' && head[3] == 'F'
                   && head[8] == 'W' && head[9] == 'A' && head[10] == 'V' && head[11] == 'E';
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks RIFF chunks from offset 12 and stops as soon as both fmt and data are found. A data
    /// size of 0 or one larger than the remaining bytes is read as "rest of file". Chunks are
    /// padded to even length: a 17-byte chunk advances 8+17+1 = 26.
    /// </summary>
    static bool ReadWavChunks(byte[] b, out byte[]? fmt, out int dataOff, out int dataLen)
    {
        fmt = null;
        dataOff = 0;
        dataLen = 0;
        if (b == null || b.Length < 12) return false;
        if (b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F'
            || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E') return false;

        var pos = 12;
        while (pos + 8 <= b.Length)
        {
            var id = Encoding.ASCII.GetString(b, pos, 4);
            var size = b[pos + 4] | b[pos + 5] << 8 | b[pos + 6] << 16 | b[pos + 7] << 24;
            var body = pos + 8;
            var left = b.Length - body;
            if (left < 0) return false;
            if (id == "fmt ")
            {
                if (size <= 0 || size > left) return false;
                fmt = new byte[size];
                Buffer.BlockCopy(b, body, fmt, 0, size);
            }
            else if (id == "data")
            {
                dataOff = body;
                dataLen = size > 0 && size <= left ? size : left;
                if (dataLen <= 0) return false;
            }
            if (fmt != null && dataLen > 0) return true;
            // A size with the high bit set reads as negative and ends the walk as malformed.
            if (size < 0) return false;
            var step = 8 + size + (size & 1);
            if (step <= 8) return false;
            pos += step;
        }
        return fmt != null && dataLen > 0;
    }

    /// <summary>
    /// Every part must carry byte-identical fmt chunks. The audio bytes are joined under one fresh
    /// header in a temporary ".cat" file, which is then copied over the output; the finally block
    /// removes the temporary file.
    /// </summary>
    static bool TryConcatWav(List<string> parts, string outputPath)
    {
        var tmp = outputPath + ".cat";
        try
        {
            byte[]? fmt = null;
            var chunks = new List<byte[]>();
            long total = 0;
            for (var i = 0; i < parts.Count; i++)
            {
                var bytes = File.ReadAllBytes(parts[i]);
                if (!ReadWavChunks(bytes, out var partFmt, out var off, out var len))
                {
                    LogService.Warn("[重音分段] 第 " + i + " 段不是可识别的 WAV，拼接放弃");
                    return false;
                }
                if (fmt == null)
                    fmt = partFmt;
                else if (partFmt == null || partFmt.Length != fmt.Length || !SameBytes(partFmt, fmt))
                {
                    LogService.Warn("[重音分段] 各段 WAV 格式不一致（采样率/声道/位深），拼接放弃");
                    return false;
                }
                var data = new byte[len];
                Buffer.BlockCopy(bytes, off, data, 0, len);
                chunks.Add(data);
                total += len;
            }
            // Fewer than 1024 bytes of joined audio counts as failure.
            if (fmt == null || total < 1024) return false;

            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var w = new BinaryWriter(fs))
            {
                var fmtLen = fmt.Length;
                var fmtPad = fmtLen & 1;
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                // RIFF size = 4 ("WAVE") + fmt chunk with header and pad + 8 (data header) + audio
                // bytes.
                w.Write((int)(4 + (8 + fmtLen + fmtPad) + 8 + total));
                w.Write(Encoding.ASCII.GetBytes("WAVE"));
                w.Write(Encoding.ASCII.GetBytes("fmt "));
                w.Write(fmtLen);
                w.Write(fmt);
                if (fmtPad == 1) w.Write((byte)0);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write((int)total);
                foreach (var c in chunks) w.Write(c);
                if ((total & 1) == 1) w.Write((byte)0);
            }
            if (new FileInfo(tmp).Length < 1024) return false;
            File.Copy(tmp, outputPath, true);
            // The joined file is post-processed with the fixed default seed and no text, so no
            // speed normalization happens.
            PostProcess(outputPath, null, 20261020, null);
            return true;
        }
        catch (Exception ex)
        {
            LogService.Warn("[重音分段] WAV 拼接失败，改为多段推送：" + ex.Message);
            return false;
        }
        finally
        {
            try
            {
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            catch { }
        }
    }

    static bool SameBytes(byte[]? a, byte[]? b)
    {
        if (a == null || b == null || a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// Joins MP3 parts by dropping each part's ID3v2 tag and any leading Xing/Info frame, then
    /// appending the remaining frames. Any part that is not Layer III, has an invalid first frame,
    /// or leaves under 512 bytes aborts the join.
    /// </summary>
    static bool TryConcatMp3(List<string> parts, string outputPath)
    {
        if (parts == null || parts.Count < 2) return false;
        var tmp = outputPath + ".cat";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                for (var i = 0; i < parts.Count; i++)
                {
                    var bytes = File.ReadAllBytes(parts[i]);
                    var start = SkipId3v2(bytes);
                    if (!IsMpegFrame(bytes, start))
                    {
                        LogService.Warn("[重音分段] 第 " + i + " 段不是 MPEG 帧（真格式多半是 WAV），MP3 拼接放弃");
                        return false;
                    }
                    var frameLen = Mp3FrameLength(bytes, start);
                    if (frameLen <= 0 || start + frameLen > bytes.Length)
                    {
                        LogService.Warn("[重音分段] 第 " + i + " 段 MPEG 帧头无效，MP3 拼接放弃");
                        return false;
                    }
                    // The Xing/Info frame holds totals for a single part, so it is dropped rather
                    // than copied into the joined stream.
                    if (HasXingInfo(bytes, start, frameLen)) start += frameLen;
                    if (bytes.Length - start < 512)
                    {
                        LogService.Warn("[重音分段] 第 " + i + " 段有效载荷不足，MP3 拼接放弃");
                        return false;
                    }
                    fs.Write(bytes, start, bytes.Length - start);
                }
            }
            // As with WAV, the joined result must reach 1024 bytes before it replaces the output.
            if (new FileInfo(tmp).Length < 1024) return false;
            File.Copy(tmp, outputPath, true);
            return true;
        }
        catch (Exception ex)
        {
            LogService.Warn("[重音分段] 拼接失败，改为多段推送：" + ex.Message);
            return false;
        }
        finally
        {
            try
            {
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            catch { }
        }
    }

    static bool IsRemoteCloneUrl()
    {
        try
        {
            var host = new Uri(CloneUrl).Host.ToLowerInvariant();
            return host != "127.0.0.1" && host != "localhost";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Called by live synthesis. The value is a monotonic tick in milliseconds, not wall-clock
    /// time.
    /// </summary>
    public static void NoteLive() => Interlocked.Exchange(ref _liveTick, Environment.TickCount64);

    public static bool LiveRecent(int sec)
    {
        var tick = Interlocked.Read(ref _liveTick);
        // True only when a live call happened within sec seconds; sec 30 means under 30000 ms
        // since the last NoteLive.
        return tick != 0 && Environment.TickCount64 - tick < sec * 1000L;
    }

    /// <summary>
    /// Segments is how many pieces produced audio. Concatenated is true only when they were joined
    /// into the output path, and Files then holds just that path.
    /// </summary>
    public sealed class PartsResult
    {
        public int Segments { get; set; }
        public bool Concatenated { get; set; }
        public List<string> Files { get; } = new();
    }
}
