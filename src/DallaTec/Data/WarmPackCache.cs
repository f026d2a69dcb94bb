/*
 * Keeps a local disk cache of WAV audio packs in two scopes, warm and product, synced per voice
 * from a NAS HTTP service. PrewarmAsync resolves the voice, base URL and scopes, then
 * SyncScopeAsync handles each scope in turn: it loads a JSON ledger, fetches a manifest
 * (incremental for warm using the ledger version, full for product), merges the two, and downloads
 * through DownloadItemAsync every item whose on-disk hash or size differs. It then saves the
 * ledger and, for product, prunes files that are not listed. Keys map to disk paths only through
 * ResolveLocalPath, which sanitizes each segment and keeps the result under CacheRoot, while
 * LocalCatalog goes the other way and rebuilds keys from files on disk. Failures become E_* codes
 * on result objects rather than exceptions, and QueuePrewarm runs at most one background pass at a
 * time, guarded by a shared flag.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DallaTec.Data;

/// <summary>
/// 录制间 / 成片预览 — 暖场包与产品话术包本地缓存（NAS 版 + 版本/哈希校验）。
/// 返回结构向调用方保留 ok/errors/downloaded/failed/total/scope/voice，并统一使用 E_* 错误码。
/// 磁盘根：AppDb.DataDir\warm_packs\（缺省 %LOCALAPPDATA%\YuanyiWorkbench\warm_packs\）
///   {voice}/{key}.wav
///   product/{voice}/{eid}/{key}.wav
///   .ledger/{scope}_{voice}.json
/// </summary>
public static class WarmPackCache
{
    /// <summary>
    /// Relative path of the manifest endpoint; BuildUrl joins it to the base URL and drops a
    /// leading api or api/audio segment that the base already ends with.
    /// </summary>
    public const string ManifestPath = "/api/audio/pack/manifest";
    /// <summary>
    /// Relative path of the file endpoint, used by ResolveDownloadUrl only when a manifest item has
    /// no url of its own, with the item key passed as the key query parameter.
    /// </summary>
    public const string FilePath = "/api/audio/pack/file";
    /// <summary>
    /// Returned by ResolveNasBase when no override, environment variable or setting supplies a
    /// base, so prewarming targets it unless a setting of "-" disables the NAS.
    /// </summary>
    public const string DefaultNasBase = "http://pack-nas.example";

    /// <summary>
    /// These codes are placed on result objects instead of being thrown; E_CONFIG means the NAS
    /// base resolved to empty.
    /// </summary>
    public const string E_CONFIG = "E_CONFIG";
    public const string E_PARAM = "E_PARAM";
    /// <summary>
    /// E_TIMEOUT is used when the per-request deadline fires while the caller's token is still
    /// live; E_CANCELED is used when the caller's token itself was canceled.
    /// </summary>
    public const string E_TIMEOUT = "E_TIMEOUT";
    public const string E_NETWORK = "E_NETWORK";
    public const string E_HTTP = "E_HTTP";
    /// <summary>
    /// E_AUTH comes from HTTP 401 or 403 via ErrorCodeFromHttp; any other status of 400 or above
    /// maps to E_HTTP.
    /// </summary>
    public const string E_AUTH = "E_AUTH";
    public const string E_BAD_JSON = "E_BAD_JSON";
    public const string E_REMOTE = "E_REMOTE";
    /// <summary>
    /// E_SHA is set when the downloaded body's SHA-256 still differs from the manifest value on the
    /// last attempt.
    /// </summary>
    public const string E_SHA = "E_SHA";
    /// <summary>
    /// E_IO covers any other exception in a download attempt, the disk write included, once retries
    /// are used up.
    /// </summary>
    public const string E_IO = "E_IO";
    public const string E_CANCELED = "E_CANCELED";
    public const string E_UNKNOWN = "E_UNKNOWN";

    /// <summary>
    /// Default per-request timeout; FetchManifestAsync and DownloadItemAsync clamp any passed value
    /// to 500..60000 ms, so 100 becomes 500 and 120000 becomes 60000.
    /// </summary>
    private const int DefaultTimeoutMs = 15_000;
    /// <summary>
    /// Total tries per file, the first included, so a retryable failure gets exactly one more try
    /// after a 200 ms pause.
    /// </summary>
    private const int MaxDownloadAttempts = 2;

    /// <summary>
    /// ResolveNasBase checks these setting names in this order; the first non-blank one wins and
    /// later ones are not consulted.
    /// </summary>
    private static readonly string[] BaseKeys =
    [
        "nas_base_url",
        "nas_api_base",
        "asset_base_url",
        "audio_pack_base",
        "pack_nas_base",
        "pack_base_url"
    ];
    /// <summary>
    /// Category order for the warm scope; WarmRank turns a position here into a rank from 1 to 7,
    /// so "opening" is 1 and "coupon_hint" is 7.
    /// </summary>
    private static readonly string[] WarmOrder = ["opening", "warm", "push", "summon", "closing", "follow", "coupon_hint"];
    /// <summary>
    /// Shared options for ledger, manifest and hash JSON; the explicit JsonPropertyName attributes
    /// on the nested types take precedence, and the snake_case policy still shapes the anonymous
    /// objects hashed in ComputeManifestSha.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// A single client serves every request so connections are pooled; its built-in timeout is
    /// disabled, and each call sets its own deadline through a linked token.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();
    /// <summary>
    /// Holds 1 while a QueuePrewarm background pass runs and 0 otherwise; it is changed only
    /// through Interlocked.
    /// </summary>
    private static int _warmBusy;

    /// <summary>
    /// Recomputed on every read: AppDb.DataDir\warm_packs when that is set, otherwise a warm_packs
    /// folder under the per-user local application data folder.
    /// </summary>
    public static string CacheRoot
    {
        get
        {
            try
            {
                // A failure while reading or combining DataDir is swallowed, and the fallback path
                // below is used instead.
                if (!string.IsNullOrWhiteSpace(AppDb.DataDir))
                    return Path.GetFullPath(Path.Combine(AppDb.DataDir, "warm_packs"));
            }
            catch { }
            return Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DallaTec", "warm_packs"));
        }
    }

    /// <summary>
    /// Holds one JSON ledger per scope and voice; EnumerateDiskKeys skips this folder so ledgers
    /// are never mistaken for voices.
    /// </summary>
    private static string LedgerDir => Path.Combine(CacheRoot, ".ledger");

    /// <summary>
    /// Uses settings only (pack_voice, then tts_voice, then current_voice) and returns "default"
    /// when all are blank, matching what PrewarmAsync picks when no override is given.
    /// </summary>
    public static string CurrentVoice()
    {
        var voice = (ResolveVoice(null) ?? "").Trim();
        if (voice.Length > 0) return voice;
        return "default";
    }

    /// <summary>
    /// 进入录制/预览页时静默触发；失败静默忽略，不弹窗。
    /// </summary>
    public static void QueuePrewarm(string? voice = null, string? scope = null)
    {
        // Only the caller that flips the flag from 0 to 1 starts a pass; calls made while a pass
        // runs return at once and are dropped, not queued.
        if (Interlocked.CompareExchange(ref _warmBusy, 1, 0) != 0) return;
        // Runs on the thread pool so the caller does not wait; the flag is reset in finally even
        // when PrewarmAsync throws, so one failure does not lock out later passes.
        _ = Task.Run(async () =>
        {
            try { await PrewarmAsync(voice, scope).ConfigureAwait(false); }
            catch { /* swallow */ }
            finally { Interlocked.Exchange(ref _warmBusy, 0); }
        });
    }

    /// <summary>
    /// Syncs each requested scope one after another for a single voice and folds the results
    /// together; exceptions inside the try become E_CANCELED or E_UNKNOWN on the returned result,
    /// and ElapsedMs is set on every return path.
    /// </summary>
    public static async Task<WarmPrewarmResult> PrewarmAsync(
        string? voice = null,
        string? scope = null,
        string? baseUrlOverride = null,
        int timeoutMs = DefaultTimeoutMs,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        // A blank override falls back to settings and then to "default", so every ledger name and
        // manifest query has a non-empty voice.
        var resolvedVoice = ResolveVoice(voice);
        if (resolvedVoice.Length == 0) resolvedVoice = "default";
        var result = new WarmPrewarmResult { Voice = resolvedVoice };

        try
        {
            // The source label is discarded here; an empty base means nothing usable was
            // configured or a "-" setting disabled the NAS.
            var baseUrl = ResolveNasBase(baseUrlOverride, out _);
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                result.ErrorCode = E_CONFIG;
                result.Error = "NAS 地址未配置（settings: nas_base_url）";
                result.Ok = false;
                return result;
            }

            // A missing or unknown scope means both scopes, warm first.
            var scopes = ResolveScopes(scope);
            foreach (var s in scopes)
            {
                // After cancellation, the remaining scopes are still listed with E_CANCELED so the
                // caller can see which ones were skipped.
                if (ct.IsCancellationRequested)
                {
                    result.Scopes.Add(new WarmScopeResult
                    {
                        Scope = s,
                        Voice = result.Voice,
                        ErrorCode = E_CANCELED,
                        Error = "已取消"
                    });
                    continue;
                }
                result.Scopes.Add(await SyncScopeAsync(s, result.Voice, baseUrl, timeoutMs, ct).ConfigureAwait(false));
            }

            // The top-level code is taken from the first scope that failed, e.g. warm succeeding
            // and product returning E_NETWORK gives E_NETWORK.
            result.ErrorCode = result.Scopes.Any(s => s.ErrorCode.Length > 0)
                ? result.Scopes.First(s => s.ErrorCode.Length > 0).ErrorCode
                : "";
            // The error text is picked on its own, from the first scope that carries any text, and
            // is not tied to the code chosen above.
            result.Error = result.Scopes.FirstOrDefault(s => s.Error.Length > 0)?.Error ?? "";
            // Ok needs both no scope-level code and zero failed items, because SyncScopeAsync
            // reports Ok true even when individual items failed.
            result.Ok = result.ErrorCode.Length == 0 && result.Failed == 0;
            return result;
        }
        catch (OperationCanceledException)
        {
            result.ErrorCode = E_CANCELED;
            result.Error = "已取消";
            result.Ok = false;
            return result;
        }
        catch (Exception ex)
        {
            result.ErrorCode = E_UNKNOWN;
            result.Error = ex.GetType().Name + "：" + ex.Message;
            result.Ok = false;
            return result;
        }
        finally
        {
            // finally runs after the return value is chosen, but result is a reference, so the
            // elapsed time still reaches the caller.
            sw.Stop();
            result.ElapsedMs = sw.ElapsedMilliseconds;
        }
    }

    /// <summary>
    /// Builds the list from files actually on disk rather than from ledgers, and rehashes every
    /// file; if enumeration throws, Ok becomes false and the items gathered so far are returned
    /// unsorted.
    /// </summary>
    public static WarmLocalCatalog LocalCatalog()
    {
        var root = CacheRoot;
        var catalog = new WarmLocalCatalog { Root = root };
        try
        {
            foreach (var key in EnumerateDiskKeys(root))
            {
                // Each rebuilt key is mapped back through ResolveLocalPath, and a file is listed
                // only when that mapping points to an existing file.
                var file = ResolveLocalFile(key);
                if (file != null)
                    catalog.Items.Add(new WarmLocalCatalogItem
                    {
                        Key = key,
                        Sha256 = file.Sha256,
                        Bytes = file.Bytes,
                        Url = "/api/studio/warm/file?key=" + Uri.EscapeDataString(key)
                    });
            }
            // Sorted case-insensitively by key so the order does not depend on directory
            // enumeration.
            catalog.Items = catalog.Items
                .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            catalog.Ok = false;
        }
        return catalog;
    }

    /// <summary>
    /// Returns null when the key maps to no path or the file is missing; otherwise it reads the
    /// size and hashes the whole file, so every call costs a full read. An unreadable file yields
    /// size 0 or an empty hash, which fails the comparisons in SyncScopeAsync and triggers a fresh
    /// download.
    /// </summary>
    public static WarmLocalFile? ResolveLocalFile(string key)
    {
        var path = ResolveLocalPath(key);
        if (path == null || !File.Exists(path)) return null;
        return new WarmLocalFile { Key = key, FullPath = path, Bytes = FileSize(path), Sha256 = Sha256File(path) };
    }

    // ═══════ 单维度同步 ═══════

    private static async Task<WarmScopeResult> SyncScopeAsync(
        string scope,
        string voice,
        string baseUrl,
        int timeoutMs,
        CancellationToken ct)
    {
        // Steps for one scope: load ledger, fetch manifest, merge, download what differs, save
        // ledger, prune product files. A failed fetch returns early with its code, while item
        // failures only add to Failed and Errors and the scope still ends with Ok true.
        var sr = new WarmScopeResult { Scope = scope, Voice = voice };
        var ledger = LoadLedger(scope, voice);
        // Product always asks for the full list (since=0) and replaces its ledger items; warm asks
        // only for changes after the stored version, which is 0 for a missing or unreadable
        // ledger.
        var requestSince = scope == "product" ? 0 : ledger.Version;

        var fetch = await FetchManifestAsync(scope, voice, baseUrl, requestSince, timeoutMs, ct).ConfigureAwait(false);
        if (!fetch.Ok)
        {
            sr.ErrorCode = fetch.ErrorCode;
            sr.Error = fetch.Error;
            return sr;
        }

        var manifest = fetch.Manifest;
        sr.Version = manifest.Version;

        // Shortcut for an incremental warm sync, taken when the server is not newer, sends no
        // items, and every ledger item matches on disk by hash and size. Nothing is then
        // downloaded or saved, and an empty ledger item list passes the All check.
        if (requestSince > 0 && manifest.Version <= ledger.Version && manifest.Items.Count == 0
            && ledger.Items.All(it => ResolveLocalFile(it.Key) is { } f
                && string.Equals(f.Sha256, it.Sha256, StringComparison.OrdinalIgnoreCase) && f.Bytes == it.Bytes))
        {
            sr.Ok = true;
            sr.Total = ledger.Items.Count;
            sr.UpToDate = ledger.Items.Count;
            return sr;
        }

        // Incremental merge keeps old entries and overwrites them by key; a full replace keeps
        // only the remote list.
        var merged = MergeManifest(scope, ledger.Items, manifest.Items, requestSince == 0);
        // Hashed before ordering and stored in the ledger; ComputeManifestSha sorts by key itself,
        // so the merge order does not change the hash.
        var manifestSha = ComputeManifestSha(merged);
        var ordered = OrderItems(scope, merged).ToList();
        sr.Total = ordered.Count;

        foreach (var item in ordered)
        {
            // After cancellation, each remaining item gets an E_CANCELED error without counting as
            // Failed, and the ledger below is still saved.
            if (ct.IsCancellationRequested)
            {
                sr.Errors.Add(new WarmItemError { Key = item.Key, ErrorCode = E_CANCELED, Error = "已取消" });
                continue;
            }
            var local = ResolveLocalFile(item.Key);
            // Skipped only when both the hash (hex compared case-insensitively) and the byte count
            // match; a size difference alone forces a download.
            if (local != null && string.Equals(local.Sha256, item.Sha256, StringComparison.OrdinalIgnoreCase) && local.Bytes == item.Bytes)
            {
                sr.UpToDate++;
                continue;
            }
            var dl = await DownloadItemAsync(item, baseUrl, timeoutMs, ct).ConfigureAwait(false);
            if (dl.Ok) sr.Downloaded++;
            else
            {
                sr.Failed++;
                sr.Errors.Add(new WarmItemError
                {
                    Key = item.Key,
                    ErrorCode = dl.ErrorCode,
                    Error = dl.Error,
                    Attempts = dl.Attempts,
                    HttpStatus = dl.HttpStatus
                });
            }
        }

        // Saved even when items failed; those items stay in Items, so on a later warm run with no
        // new manifest items the shortcut check fails on their missing or mismatched files, and
        // the loop retries them.
        ledger.Version = manifest.Version;
        ledger.Scope = scope;
        ledger.Voice = voice;
        ledger.ManifestSha = manifestSha;
        ledger.Items = merged;
        SaveLedger(ledger);

        // Only the product scope prunes, keeping exactly the merged keys.
        if (scope == "product")
            sr.OrphansRemoved = PruneProductDirectories(merged.Select(x => x.Key).ToList());

        sr.Ok = true;
        return sr;
    }

    /// <summary>
    /// Fetches the manifest for one scope and voice; timeouts, cancellation, network errors, bad
    /// JSON and any other exception are turned into codes on FetchResult rather than thrown.
    /// </summary>
    private static async Task<FetchResult> FetchManifestAsync(
        string scope,
        string voice,
        string baseUrl,
        int since,
        int timeoutMs,
        CancellationToken ct)
    {
        var r = new FetchResult();
        try
        {
            // The query carries voice, scope, since and the optional hw_fp and device pair;
            // JoinQuery drops an empty auth part so no trailing '&' appears.
            var query = JoinQuery(
                "voice=" + Uri.EscapeDataString(voice),
                "scope=" + Uri.EscapeDataString(scope),
                "since=" + since,
                AuthQuery());
            var url = BuildUrl(baseUrl, ManifestPath, query);

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            ApplyAuth(req);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires at the clamped deadline or when the caller cancels,
            // whichever comes first; this is the only timeout, since the client's own is infinite.
            cts.CancelAfter(Math.Clamp(timeoutMs, 500, 60_000));
            // Completes once headers arrive, but the body read below uses the same token, so a
            // slow body also runs into the deadline.
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            var status = (int)resp.StatusCode;
            var text = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // On a non-success status, a string error_code in the body wins; otherwise the
                // status decides, e.g. 403 gives E_AUTH and 404 gives E_HTTP.
                r.ErrorCode = FirstNonEmpty(JsonErrorCode(text), ErrorCodeFromHttp(status));
                r.Error = FirstNonEmpty(JsonError(text), "manifest 拉取失败（HTTP " + status + "）");
                return r;
            }

            // Parsing first makes malformed text raise JsonException, handled below as E_BAD_JSON;
            // a body that is the literal null deserializes to null and is reported as an empty
            // manifest.
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement.Clone();
            var manifest = JsonSerializer.Deserialize<WarmManifest>(root.GetRawText(), JsonOpts);
            if (manifest == null)
            {
                r.ErrorCode = E_BAD_JSON;
                r.Error = "manifest 为空";
                return r;
            }
            // A blank scope or voice in the response is filled from the request, so later code
            // always sees both.
            if (string.IsNullOrWhiteSpace(manifest.Scope)) manifest.Scope = scope;
            if (string.IsNullOrWhiteSpace(manifest.Voice)) manifest.Voice = voice;
            r.Manifest = manifest;
            r.Ok = true;
            return r;
        }
        catch (OperationCanceledException)
        {
            // The linked token also cancels on timeout, so the caller's own token tells the two
            // cases apart: if it is not canceled, the deadline fired.
            var timedOut = !ct.IsCancellationRequested;
            r.ErrorCode = timedOut ? E_TIMEOUT : E_CANCELED;
            r.Error = timedOut ? "manifest 超时（" + timeoutMs + "ms）" : "已取消";
            return r;
        }
        catch (HttpRequestException ex)
        {
            r.ErrorCode = E_NETWORK;
            r.Error = "连不上 NAS：" + ex.Message;
            return r;
        }
        catch (JsonException ex)
        {
            r.ErrorCode = E_BAD_JSON;
            r.Error = "manifest JSON 解析失败：" + ex.Message;
            return r;
        }
        catch (Exception ex)
        {
            r.ErrorCode = E_UNKNOWN;
            r.Error = ex.GetType().Name + "：" + ex.Message;
            return r;
        }
    }

    /// <summary>
    /// Downloads one item to its mapped path in at most MaxDownloadAttempts tries. The body must
    /// hash to item.Sha256 before anything is written, and the write goes through a temp file so
    /// the target is replaced whole.
    /// </summary>
    private static async Task<DownloadResult> DownloadItemAsync(
        WarmManifestItem item,
        string baseUrl,
        int timeoutMs,
        CancellationToken ct)
    {
        var result = new DownloadResult();
        // A key that does not map under CacheRoot fails with E_PARAM before any request is made.
        var target = ResolveLocalPath(item.Key);
        if (target == null)
        {
            result.ErrorCode = E_PARAM;
            result.Error = "非法 key：" + item.Key;
            return result;
        }

        var url = ResolveDownloadUrl(baseUrl, item);
        var lastStatus = 0;
        // Each attempt gets a fresh deadline; Attempts records how many were made, e.g. 2 after a
        // 503 followed by a 404.
        for (var attempt = 1; attempt <= MaxDownloadAttempts; attempt++)
        {
            result.Attempts = attempt;
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(Math.Clamp(timeoutMs, 500, 60_000));
                // ResponseContentRead buffers the whole body within this attempt's deadline.
                using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseContentRead, cts.Token)
                    .ConfigureAwait(false);
                lastStatus = (int)resp.StatusCode;
                result.HttpStatus = lastStatus;
                if (!resp.IsSuccessStatusCode)
                {
                    // 408, 429 and 5xx are retried once after 200 ms; any other status, or a
                    // retryable one on the last try, ends the download with a code from
                    // ErrorCodeFromHttp.
                    if (IsRetryableHttp(lastStatus) && attempt < MaxDownloadAttempts)
                    {
                        await Task.Delay(200, ct).ConfigureAwait(false);
                        continue;
                    }
                    result.ErrorCode = ErrorCodeFromHttp(lastStatus);
                    result.Error = "下载失败（HTTP " + lastStatus + "）";
                    return result;
                }

                var data = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                // Only the hash is checked here, not the byte count; sizes are compared on later
                // runs in SyncScopeAsync.
                var actual = Sha256Bytes(data);
                if (!string.Equals(actual, item.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // Any existing file at the target is removed on a hash mismatch, so the next
                    // sync sees the item as missing.
                    TryDelete(target);
                    if (attempt < MaxDownloadAttempts)
                    {
                        await Task.Delay(200, ct).ConfigureAwait(false);
                        continue;
                    }
                    result.ErrorCode = E_SHA;
                    result.Error = "sha256 校验失败：" + actual;
                    return result;
                }
                var dir = Path.GetDirectoryName(target);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                // A unique temp name in the target folder; File.Move with overwrite then swaps it
                // in by rename instead of writing the .wav in place.
                var tmp = target + ".tmp-" + Guid.NewGuid().ToString("N");
                await File.WriteAllBytesAsync(tmp, data, ct).ConfigureAwait(false);
                File.Move(tmp, target, true);
                result.Ok = true;
                result.ErrorCode = "";
                result.Error = "";
                return result;
            }
            catch (OperationCanceledException)
            {
                // As in FetchManifestAsync, a still-live caller token means this attempt's
                // deadline fired; timeouts are not retried.
                result.ErrorCode = ct.IsCancellationRequested ? E_CANCELED : E_TIMEOUT;
                result.Error = ct.IsCancellationRequested ? "已取消" : "下载超时（" + timeoutMs + "ms）";
                return result;
            }
            catch (HttpRequestException ex)
            {
                // A network error gets one retry after 200 ms, then ends with E_NETWORK.
                if (attempt < MaxDownloadAttempts)
                {
                    await Task.Delay(200, ct).ConfigureAwait(false);
                    continue;
                }
                result.ErrorCode = E_NETWORK;
                result.Error = "下载网络错误：" + ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                // Any other failure, disk writes included, gets one retry, then ends with E_IO
                // carrying the exception type and message.
                if (attempt < MaxDownloadAttempts)
                {
                    await Task.Delay(200, ct).ConfigureAwait(false);
                    continue;
                }
                result.ErrorCode = E_IO;
                result.Error = ex.GetType().Name + "：" + ex.Message;
                return result;
            }
        }

        result.ErrorCode = E_HTTP;
        result.Error = "下载失败（HTTP " + lastStatus + "）";
        return result;
    }

    // ═══════ Ledger + manifest ═══════

    private static WarmLedgerFile LoadLedger(string scope, string voice)
    {
        // A missing, unreadable or unparsable ledger becomes an empty ledger with version 0, which
        // turns the next warm sync into a full replace.
        try
        {
            var path = LedgerPath(scope, voice);
            if (!File.Exists(path))
                return new WarmLedgerFile { Scope = scope, Voice = voice };
            var ledger = JsonSerializer.Deserialize<WarmLedgerFile>(File.ReadAllText(path, Encoding.UTF8), JsonOpts);
            return ledger ?? new WarmLedgerFile { Scope = scope, Voice = voice };
        }
        catch
        {
            return new WarmLedgerFile { Scope = scope, Voice = voice };
        }
    }

    /// <summary>
    /// Writes through a temp file and an overwrite move; any failure is swallowed and leaves the
    /// previous ledger in place, so the next run repeats the work.
    /// </summary>
    private static void SaveLedger(WarmLedgerFile ledger)
    {
        try
        {
            Directory.CreateDirectory(LedgerDir);
            var path = LedgerPath(ledger.Scope, ledger.Voice);
            var json = JsonSerializer.Serialize(ledger, JsonOpts);
            var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            File.Move(tmp, path, true);
        }
        catch { }
    }

    /// <summary>
    /// Built from the sanitized scope and voice, e.g. warm and default give
    /// .ledger\warm_default.json.
    /// </summary>
    private static string LedgerPath(string scope, string voice)
        => Path.Combine(LedgerDir, SanitizeFileSegment(scope) + "_" + SanitizeFileSegment(voice) + ".json");

    /// <summary>
    /// Persisted state for one scope and voice: the last manifest version, the merged item list and
    /// a hash of that list.
    /// </summary>
    private sealed class WarmLedgerFile
    {
        [JsonPropertyName("version")] public int Version { get; set; }
        [JsonPropertyName("scope")] public string Scope { get; set; } = "";
        [JsonPropertyName("voice")] public string Voice { get; set; } = "";
        [JsonPropertyName("manifest_sha")] public string ManifestSha { get; set; } = "";
        [JsonPropertyName("items")] public List<WarmManifestItem> Items { get; set; } = [];
    }

    /// <summary>
    /// Items are merged into the ledger when since is above 0 and replace it when since is 0.
    /// </summary>
    public sealed class WarmManifest
    {
        [JsonPropertyName("version")] public int Version { get; set; }
        [JsonPropertyName("scope")] public string Scope { get; set; } = "";
        [JsonPropertyName("voice")] public string Voice { get; set; } = "";
        [JsonPropertyName("items")] public List<WarmManifestItem> Items { get; set; } = [];
    }

    /// <summary>
    /// One audio file: key maps to a disk path, sha256 and bytes decide whether the local copy is
    /// current, priority and category set download order, and a non-empty url overrides the default
    /// file endpoint.
    /// </summary>
    public sealed class WarmManifestItem
    {
        [JsonPropertyName("key")] public string Key { get; set; } = "";
        [JsonPropertyName("category")] public string Category { get; set; } = "";
        [JsonPropertyName("priority")] public int Priority { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("bytes")] public long Bytes { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; } = "";
    }

    /// <summary>
    /// Per-item failure listed in WarmScopeResult.Errors; Attempts and HttpStatus stay 0 when no
    /// request was made, as for E_PARAM or cancellation.
    /// </summary>
    public sealed class WarmItemError
    {
        [JsonPropertyName("key")] public string Key { get; set; } = "";
        [JsonPropertyName("error_code")] public string ErrorCode { get; set; } = "";
        [JsonPropertyName("error")] public string Error { get; set; } = "";
        [JsonPropertyName("attempts")] public int Attempts { get; set; }
        [JsonPropertyName("http_status")] public int HttpStatus { get; set; }
    }

    /// <summary>
    /// In the download loop every ordered item lands in exactly one of UpToDate, Downloaded or
    /// Failed, except items skipped by cancellation, which only add to Errors; the shortcut path
    /// sets Total and UpToDate to the ledger count.
    /// </summary>
    public sealed class WarmScopeResult
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("scope")] public string Scope { get; set; } = "";
        [JsonPropertyName("voice")] public string Voice { get; set; } = "";
        [JsonPropertyName("version")] public int Version { get; set; }
        [JsonPropertyName("total")] public int Total { get; set; }
        [JsonPropertyName("up_to_date")] public int UpToDate { get; set; }
        [JsonPropertyName("downloaded")] public int Downloaded { get; set; }
        [JsonPropertyName("failed")] public int Failed { get; set; }
        [JsonPropertyName("orphans_removed")] public int OrphansRemoved { get; set; }
        [JsonPropertyName("error_code")] public string ErrorCode { get; set; } = "";
        [JsonPropertyName("error")] public string Error { get; set; } = "";
        [JsonPropertyName("errors")] public List<WarmItemError> Errors { get; set; } = [];
    }

    /// <summary>
    /// The totals are summed from Scopes on every read, so they always agree with the per-scope
    /// entries.
    /// </summary>
    public sealed class WarmPrewarmResult
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("elapsed_ms")] public long ElapsedMs { get; set; }
        [JsonPropertyName("downloaded")] public int Downloaded => Scopes.Sum(s => s.Downloaded);
        [JsonPropertyName("failed")] public int Failed => Scopes.Sum(s => s.Failed);
        [JsonPropertyName("total")] public int Total => Scopes.Sum(s => s.Total);
        [JsonPropertyName("up_to_date")] public int UpToDate => Scopes.Sum(s => s.UpToDate);
        [JsonPropertyName("error_code")] public string ErrorCode { get; set; } = "";
        [JsonPropertyName("error")] public string Error { get; set; } = "";
        [JsonPropertyName("voice")] public string Voice { get; set; } = "";
        [JsonPropertyName("scopes")] public List<WarmScopeResult> Scopes { get; set; } = [];
    }

    /// <summary>
    /// Result of ResolveLocalFile; FullPath is serialized under the name path.
    /// </summary>
    public sealed class WarmLocalFile
    {
        [JsonPropertyName("key")] public string Key { get; set; } = "";
        [JsonPropertyName("path")] public string FullPath { get; set; } = "";
        [JsonPropertyName("bytes")] public long Bytes { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }

    public sealed class WarmLocalCatalogItem
    {
        [JsonPropertyName("key")] public string Key { get; set; } = "";
        [JsonPropertyName("bytes")] public long Bytes { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("url")] public string Url { get; set; } = "";
    }

    /// <summary>
    /// Ok starts true and becomes false only when enumeration throws.
    /// </summary>
    public sealed class WarmLocalCatalog
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; } = true;
        [JsonPropertyName("root")] public string Root { get; set; } = "";
        [JsonPropertyName("items")] public List<WarmLocalCatalogItem> Items { get; set; } = [];
    }

    /// <summary>
    /// Internal fetch outcome; Manifest is preset to an empty manifest so callers need no null
    /// check.
    /// </summary>
    private sealed class FetchResult
    {
        public bool Ok;
        public WarmManifest Manifest = new();
        public string ErrorCode = "";
        public string Error = "";
    }

    /// <summary>
    /// Internal download outcome; HttpStatus holds the last status seen across attempts.
    /// </summary>
    private sealed class DownloadResult
    {
        public bool Ok;
        public int Attempts;
        public int HttpStatus;
        public string ErrorCode = "";
        public string Error = "";
    }

    /// <summary>
    /// Sorts the items by key with ordinal comparison, serializes them with the shared options and
    /// hashes the UTF-8 text, so equal item sets give equal hashes whatever their order.
    /// </summary>
    private static string ComputeManifestSha(List<WarmManifestItem> items)
    {
        var bases = items.OrderBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => new { x.Key, x.Category, x.Priority, x.Sha256, x.Bytes, x.Url })
            .ToList();
        var json = JsonSerializer.Serialize(bases, JsonOpts);
        return Sha256Bytes(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Keys compare ordinally, so "A" and "a" are separate entries, and blank keys are dropped from
    /// both lists. Example: old {a, b} with remote {b2, c} gives {a, b2, c} incrementally and {b2,
    /// c} on full replace; an incremental merge cannot remove an entry.
    /// </summary>
    private static List<WarmManifestItem> MergeManifest(
        string scope,
        List<WarmManifestItem> oldItems,
        List<WarmManifestItem> remoteItems,
        bool fullReplace)
    {
        var map = new Dictionary<string, WarmManifestItem>(StringComparer.Ordinal);
        if (!fullReplace)
        {
            foreach (var it in oldItems)
                if (!string.IsNullOrWhiteSpace(it.Key)) map[it.Key] = it;
        }
        foreach (var it in remoteItems)
        {
            if (string.IsNullOrWhiteSpace(it.Key)) continue;
            map[it.Key] = it;
        }
        return map.Values.ToList();
    }

    /// <summary>
    /// Product: by priority, then the number in the last key segment, then key. Warm: a priority of
    /// 0 is replaced by the category rank, so priority 0 with category "push" (rank 3) sorts after
    /// priority 2 and before priority 4; ties go by rank, then key.
    /// </summary>
    private static IEnumerable<WarmManifestItem> OrderItems(string scope, List<WarmManifestItem> items)
    {
        if (scope == "product")
        {
            return items
                .OrderBy(x => x.Priority)
                .ThenBy(x => LinkNoOf(x.Key))
                .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase);
        }
        return items
            .OrderBy(x => x.Priority == 0 ? WarmRank(x.Category) : x.Priority)
            .ThenBy(x => WarmRank(x.Category))
            .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lookup ignores case and surrounding spaces; unlisted or blank categories get 99 and sort
    /// after every listed category among priority-0 items.
    /// </summary>
    private static int WarmRank(string? category)
    {
        var c = (category ?? "").Trim().ToLowerInvariant();
        var idx = Array.IndexOf(WarmOrder, c);
        return idx < 0 ? 99 : idx + 1;
    }

    /// <summary>
    /// e.g. "product/v/e/12" gives 12; the second parse uses the invariant culture with
    /// NumberStyles.Any, so a form like "1,000" gives 1000; anything else gives int.MaxValue, which
    /// puts named files after numbered ones.
    /// </summary>
    private static int LinkNoOf(string key)
    {
        var last = key.Replace('\\', '/').Trim('/').Split('/').LastOrDefault() ?? "";
        if (int.TryParse(last, out var n)) return n;
        if (int.TryParse(last, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out n)) return n;
        return int.MaxValue;
    }

    /// <summary>
    /// Removes product content that no key names. A top-level folder under product whose name is no
    /// key's second segment is deleted whole, and inside the remaining folders any .wav without an
    /// expected path is deleted. Returns folders plus files removed, or 0 on any exception even if
    /// some were already removed.
    /// </summary>
    private static int PruneProductDirectories(List<string> keys)
    {
        try
        {
            var root = Path.Combine(CacheRoot, "product");
            if (!Directory.Exists(root)) return 0;
            // The trailing separator keeps a sibling folder whose name merely starts with product
            // from passing the prefix checks.
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var expectedEids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var expectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in keys)
            {
                var parts = key.Replace('\\', '/').Trim('/').Split('/');
                // Only keys with at least four segments that start with "product" count, so
                // shorter keys protect nothing.
                if (parts.Length < 4 || parts[0] != "product") continue;
                expectedEids.Add(parts[1]);
                var local = ResolveLocalPath(key);
                if (local != null) expectedPaths.Add(Path.GetFullPath(local));
            }
            var removed = 0;
            foreach (var dir in Directory.GetDirectories(root))
            {
                var full = Path.GetFullPath(dir);
                if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) continue;
                var eid = Path.GetFileName(full);
                if (!expectedEids.Contains(eid))
                {
                    removed += DeleteDirectorySafe(full, rootFull);
                    continue;
                }
                removed += PruneProductFiles(full, rootFull, expectedPaths);
            }
            return removed;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Deletes every .wav below the folder whose full path is not expected, then removes empty
    /// subfolders; the folder itself is not among those enumerated and stays even when it ends up
    /// empty.
    /// </summary>
    private static int PruneProductFiles(string productDir, string rootFull, HashSet<string> expectedPaths)
    {
        var removed = 0;
        foreach (var file in Directory.EnumerateFiles(productDir, "*.wav", SearchOption.AllDirectories))
        {
            var full = Path.GetFullPath(file);
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) continue;
            if (expectedPaths.Contains(full)) continue;
            try { File.Delete(full); removed++; } catch { }
        }
        // Longest paths first, so children are emptied and removed before their parents are
        // checked.
        foreach (var dir in Directory.EnumerateDirectories(productDir, "*", SearchOption.AllDirectories)
                     .OrderByDescending(x => x.Length))
        {
            var full = Path.GetFullPath(dir);
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                if (!Directory.EnumerateFileSystemEntries(full).Any())
                    Directory.Delete(full);
            }
            catch { }
        }
        return removed;
    }

    /// <summary>
    /// Refuses the product root itself and anything outside it; returns 1 when the folder is
    /// removed recursively and 0 otherwise.
    /// </summary>
    private static int DeleteDirectorySafe(string dir, string rootFull)
    {
        var full = Path.GetFullPath(dir);
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
            || string.Equals(full.TrimEnd(Path.DirectorySeparatorChar), rootFull.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return 0;
        try
        {
            Directory.Delete(full, recursive: true);
            return 1;
        }
        catch
        {
            return 0;
        }
    }

    // ═══════ 磁盘路径 / key 解析 ═══════

    private static string? ResolveLocalPath(string key)
    {
        // Maps "warm/{voice}/{name}" to {root}/{voice}/{name}.wav and
        // "product/{voice}/{eid}/{name}" to {root}/product/{voice}/{eid}/{name}.wav, e.g.
        // "warm/default/opening.mp3" to {root}/default/opening.wav. Extra segments are ignored,
        // any extension is replaced by .wav, and other shapes, empty segments or exceptions give
        // null.
        if (string.IsNullOrWhiteSpace(key)) return null;
        var parts = key.Replace('\\', '/').Trim('/').Split('/');
        if (parts.Length == 0) return null;
        try
        {
            if (parts[0] == "warm" && parts.Length >= 3)
            {
                var voice = SanitizeFileSegment(parts[1]);
                var stem = SanitizeFileSegment(Path.GetFileNameWithoutExtension(parts[2]));
                if (voice.Length == 0 || stem.Length == 0) return null;
                return EnsureUnderRoot(voice, stem + ".wav");
            }
            if (parts[0] == "product" && parts.Length >= 4)
            {
                var voice = SanitizeFileSegment(parts[1]);
                var eid = SanitizeFileSegment(parts[2]);
                var stem = SanitizeFileSegment(Path.GetFileNameWithoutExtension(parts[3]));
                if (voice.Length == 0 || eid.Length == 0 || stem.Length == 0) return null;
                return EnsureUnderRoot("product", voice, eid, stem + ".wav");
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Joins the segments under CacheRoot and returns null unless the normalized result lies
    /// strictly inside it.
    /// </summary>
    private static string? EnsureUnderRoot(params string[] segments)
    {
        var root = Path.GetFullPath(CacheRoot);
        var full = Path.GetFullPath(Path.Combine(new[] { root }.Concat(segments).ToArray()));
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return null;
        return full;
    }

    /// <summary>
    /// Replaces invalid filename characters and ".." with '_'; a segment longer than 80 characters
    /// becomes the first 24 lowercase hex digits of its SHA-256, so it stays short but loses its
    /// readable name.
    /// </summary>
    private static string SanitizeFileSegment(string value)
    {
        var s = (value ?? "").Trim();
        foreach (var ch in Path.GetInvalidFileNameChars())
            s = s.Replace(ch, '_');
        s = s.Replace("..", "_");
        if (s.Length == 0) return "";
        if (s.Length > 80) return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant()[..24];
        return s;
    }

    /// <summary>
    /// Rebuilds keys from disk: each .wav directly inside a top-level folder other than .ledger and
    /// product becomes warm/{folder}/{stem}, and each .wav at least two folders deep under product
    /// becomes product/{first}/{second}/{stem}, ignoring any folders in between.
    /// </summary>
    private static IEnumerable<string> EnumerateDiskKeys(string root)
    {
        var list = new List<string>();
        if (!Directory.Exists(root)) return list;
        foreach (var voiceDir in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
        {
            var voice = Path.GetFileName(voiceDir);
            if (voice.Equals(".ledger", StringComparison.OrdinalIgnoreCase) || voice.Equals("product", StringComparison.OrdinalIgnoreCase))
                continue;
            foreach (var f in Directory.EnumerateFiles(voiceDir, "*.wav", SearchOption.TopDirectoryOnly))
            {
                var stem = Path.GetFileNameWithoutExtension(f);
                list.Add("warm/" + voice + "/" + stem);
            }
        }
        var productRoot = Path.Combine(root, "product");
        if (Directory.Exists(productRoot))
        {
            foreach (var f in Directory.EnumerateFiles(productRoot, "*.wav", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(productRoot, f).Replace('\\', '/');
                var bits = rel.Split('/');
                if (bits.Length >= 3)
                {
                    var voice = bits[0];
                    var eid = bits[1];
                    var stem = Path.GetFileNameWithoutExtension(bits[^1]);
                    list.Add("product/" + voice + "/" + eid + "/" + stem);
                }
            }
        }
        return list;
    }

    // ═══════ 配置 / HTTP 工具 ═══════

    private static HttpClient CreateHttpClient()
    {
        // Connection attempts give up after 4 s, pooled connections are recycled every 5 minutes,
        // and gzip and deflate responses are decompressed.
        var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(4),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        });
        http.Timeout = Timeout.InfiniteTimeSpan;
        return http;
    }

    /// <summary>
    /// Order: explicit override, then the environment variable, then the settings in BaseKeys, then
    /// DefaultNasBase, with source naming whichever applied. A setting value of "-" returns an
    /// empty base with source "disabled:{key}", which PrewarmAsync reports as E_CONFIG.
    /// </summary>
    internal static string ResolveNasBase(string? baseUrlOverride, out string source)
    {
        if (!string.IsNullOrWhiteSpace(baseUrlOverride))
        {
            source = "override";
            return NormalizeBase(baseUrlOverride);
        }
        var env = (Environment.GetEnvironmentVariable("ZALMETIX_NAS_BASE") ?? "").Trim();
        if (env.Length > 0)
        {
            source = "env:ZALMETIX_NAS_BASE";
            return NormalizeBase(env);
        }
        foreach (var key in BaseKeys)
        {
            var value = SettingAny(key);
            if (value.Length > 0)
            {
                if (value == "-")
                {
                    source = "disabled:" + key;
                    return "";
                }
                source = "setting:" + key;
                return NormalizeBase(value);
            }
        }
        source = "default";
        return DefaultNasBase;
    }

    /// <summary>
    /// A non-blank override wins; the settings value may be empty, and callers substitute
    /// "default".
    /// </summary>
    private static string ResolveVoice(string? voiceOverride)
    {
        if (!string.IsNullOrWhiteSpace(voiceOverride)) return voiceOverride.Trim();
        return SettingAny("pack_voice", "tts_voice", "current_voice").Trim();
    }

    /// <summary>
    /// Returns the first non-blank value among the keys, in order; a lookup that throws is skipped
    /// like a blank one.
    /// </summary>
    private static string SettingAny(params string[] keys)
    {
        foreach (var key in keys)
        {
            try
            {
                var value = (WorkspaceService.GetSetting(key, "") ?? "").Trim();
                if (value.Length > 0) return value;
            }
            catch { }
        }
        return "";
    }

    private static string NormalizeBase(string value)
    {
        var raw = (value ?? "").Trim();
        if (raw.Length == 0) return "";
        if (!raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            raw = "http://" + raw;
        return raw.TrimEnd('/');
    }

    /// <summary>
    /// Avoids a doubled api prefix: a base ending in /api or /api/audio combined with
    /// "/api/audio/pack/file" both give {base up to /api}/audio/pack/file. The query is appended
    /// with '?' or '&amp;', depending on whether the URL already has a '?'.
    /// </summary>
    private static string BuildUrl(string baseUrl, string path, string query = "")
    {
        var root = NormalizeBase(baseUrl);
        var p = (path ?? "").TrimStart('/');
        if (root.EndsWith("/api/audio", StringComparison.OrdinalIgnoreCase) &&
            p.StartsWith("api/audio/", StringComparison.OrdinalIgnoreCase))
            p = p["api/audio/".Length..];
        else if (root.EndsWith("/api", StringComparison.OrdinalIgnoreCase) &&
                 p.StartsWith("api/", StringComparison.OrdinalIgnoreCase))
            p = p["api/".Length..];
        var r = root + "/" + p;
        if (!string.IsNullOrWhiteSpace(query))
            r += (r.Contains('?') ? "&" : "?") + query.TrimStart('?', '&');
        return r;
    }

    /// <summary>
    /// An empty url uses the file endpoint with the key; an absolute http(s) url is used as given;
    /// a path starting with '/' is appended straight to the normalized base without prefix removal;
    /// any other relative path goes through BuildUrl.
    /// </summary>
    private static string ResolveDownloadUrl(string baseUrl, WarmManifestItem item)
    {
        var raw = (item.Url ?? "").Trim();
        if (raw.Length == 0)
            return BuildUrl(baseUrl, FilePath, "key=" + Uri.EscapeDataString(item.Key));
        if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return raw;
        if (raw.StartsWith("/", StringComparison.Ordinal))
            return NormalizeBase(baseUrl) + raw;
        return BuildUrl(baseUrl, raw, "");
    }

    /// <summary>
    /// Builds the hw_fp and device parameters, leaving out blank ones, and returns "" when neither
    /// is available.
    /// </summary>
    private static string AuthQuery()
    {
        var list = new List<string>();
        var hwFp = ResolveHwFp();
        if (hwFp.Length > 0) list.Add("hw_fp=" + Uri.EscapeDataString(hwFp));
        var deviceId = SettingAny("nas_device_id");
        if (deviceId.Length > 0) list.Add("device=" + Uri.EscapeDataString(deviceId));
        return string.Join("&", list);
    }

    /// <summary>
    /// A saved fingerprint setting wins; otherwise the hardware value is computed, giving "" on any
    /// exception.
    /// </summary>
    private static string ResolveHwFp()
    {
        var saved = SettingAny("nas_hw_fp", "hw_fp");
        if (saved.Length > 0) return saved;
        try { return HwFingerprint.HardwareFp(); }
        catch { return ""; }
    }

    /// <summary>
    /// Adds a Bearer Authorization header and an X-Device-Token header, each from the first
    /// non-blank setting in its list; values are not format-checked, and blank settings add
    /// nothing.
    /// </summary>
    internal static void ApplyAuth(HttpRequestMessage req)
    {
        var token = SettingAny("nas_token", "nas_bearer", "pack_token", "audio_token");
        if (token.Length > 0)
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        var deviceToken = SettingAny("nas_device_token", "pack_device_token");
        if (deviceToken.Length > 0)
            req.Headers.TryAddWithoutValidation("X-Device-Token", deviceToken);
    }

    /// <summary>
    /// Blank parts are skipped so no empty segments appear between the '&amp;' separators.
    /// </summary>
    private static string JoinQuery(params string[] parts)
        => string.Join("&", parts.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>
    /// Non-success statuses below 400 fall through to E_REMOTE.
    /// </summary>
    private static string ErrorCodeFromHttp(int status)
    {
        if (status == 401 || status == 403) return E_AUTH;
        if (status >= 400) return E_HTTP;
        return E_REMOTE;
    }

    /// <summary>
    /// Request timeout, rate limiting and every 5xx status are treated as transient.
    /// </summary>
    private static bool IsRetryableHttp(int status)
        => status == 408 || status == 429 || status >= 500;

    /// <summary>
    /// Reads a top-level string error_code from an error body; non-JSON text, a root that is not an
    /// object, or a value of another type gives "".
    /// </summary>
    private static string JsonErrorCode(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("error_code", out var code)
                && code.ValueKind == JsonValueKind.String)
                return code.GetString() ?? "";
            return "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Tries error, then msg, then message, and returns the first one that is a string; otherwise
    /// "".
    /// </summary>
    private static string JsonError(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                return err.GetString() ?? "";
            if (doc.RootElement.TryGetProperty("msg", out err) && err.ValueKind == JsonValueKind.String)
                return err.GetString() ?? "";
            if (doc.RootElement.TryGetProperty("message", out err) && err.ValueKind == JsonValueKind.String)
                return err.GetString() ?? "";
            return "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Only emptiness is checked, so a whitespace-only first value still wins.
    /// </summary>
    private static string FirstNonEmpty(string a, string b) => a.Length > 0 ? a : b;

    /// <summary>
    /// Returns 0 when the file cannot be read, which differs from any non-zero manifest size.
    /// </summary>
    private static long FileSize(string path)
    {
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }

    /// <summary>
    /// Lowercase hex; returns "" on failure, so the result cannot equal a non-empty manifest hash.
    /// </summary>
    private static string Sha256File(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Same lowercase hex format as Sha256File, so hashes from files and from bytes compare
    /// directly.
    /// </summary>
    private static string Sha256Bytes(byte[] bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Best effort: a missing file or a failed delete is ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Trims and lowercases, so " Product " selects product only; any other value, null included,
    /// yields both scopes.
    /// </summary>
    private static List<string> ResolveScopes(string? scope)
    {
        var s = (scope ?? "").Trim().ToLowerInvariant();
        if (s == "warm" || s == "product") return [s];
        return ["warm", "product"];
    }
}
