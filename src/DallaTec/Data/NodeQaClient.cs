/*
 * Sends a host's text to a compute node's QA library and returns an instant answer. It also
 * manages that library's list of missed questions, its manual upserts and its bulk learning. Every
 * call first resolves the node address through BaseUrl() and builds the
 * tenant/industry/store/anchor dimensions from workspace settings, falling back to brand and store
 * data when those are blank. All requests share one HttpClient. AskAsync also maintains a static
 * down window: a 5xx reply or an exception blocks further asks for 20 seconds, and any parsed 2xx
 * reply clears it. The public endpoint wrappers catch their failures and report them as ok/err
 * result objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace DallaTec.Data;

/// 主机助手的「秒答」客户端：把主播的话交给算力节点问答库，秒回是否命中。
public static class NodeQaClient
{
    /// <summary>
    /// Connect attempts fail after 900 ms, so an unreachable node is detected quickly. Pooled
    /// connections are recycled every five minutes, which lets a changed node address or DNS entry
    /// take effect without a restart.
    /// </summary>
    private static readonly HttpClient Http = RelayHttp.Create(TimeSpan.FromSeconds(8), new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromMilliseconds(900),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    });
    /// <summary>
    /// AskAsync refuses to contact the node until this local time; MinValue means the node is
    /// considered up. It is set by MarkDown, cleared by MarkUp, and shared by all callers.
    /// </summary>
    private static DateTime _downUntil = DateTime.MinValue;
    /// <summary>
    /// Holds the error that last marked the node down; it is shown by Status() and repeated in the
    /// short-circuit message.
    /// </summary>
    private static string _lastErr = "";

    /// <summary>
    /// Result of one ask. err is filled on every failure path, and ok stays false there; ms is the
    /// measured request time.
    /// </summary>
    public sealed class Hit
    {
        public bool ok;
        public double ms;
        public string source = "";
        public string question = "";
        public string answer = "";
        public string path = "";
        public string audioUrl = "";
        public string err = "";
    }

    /// <summary>
    /// Reads a trimmed setting and substitutes the default for null. Any exception from the
    /// settings store also yields the default, so setting lookups here never throw.
    /// </summary>
    private static string S(string key, string def = "")
    {
        try { return (WorkspaceService.GetSetting(key, def) ?? def).Trim(); } catch { return def; }
    }

    /// 总开关：qa_center=off 或 0 时关闭。
    public static bool Enabled()
    {
        var v = S("qa_center", "on");
        // Only "off" (in any case) or "0" disables; any other value, including "false" or an empty
        // string, leaves the switch on.
        return !(string.Equals(v, "off", StringComparison.OrdinalIgnoreCase) || v == "0");
    }

    /// 非调试时走中继；调试时用配置的节点地址，没配、是回环或与最佳节点同主机时换成最佳节点。
    public static string BaseUrl()
    {
        // Outside HQ debug mode, qa_node_url and the best-node logic below are not consulted at
        // all.
        if (!ComputePeers.HqDebug) return S("qa_relay_base", "") is { Length: > 0 } qr ? qr.TrimEnd('/') : "https://live.relay-host.example/api/compute/relay";   // 设置 qa_relay_base 可改问答中转
        var url = S("qa_node_url", "");
        var dev = "";
        // A failure while picking the best node leaves dev empty, which keeps the configured URL
        // unchanged.
        try { dev = ComputePeers.BestNodeUrl(); } catch { }
        if (dev.Length > 0)
        {
            var stale = url.Length == 0;
            if (!stale)
            {
                try
                {
                    var host = new Uri(url).Host.ToLowerInvariant();
                    var devHost = new Uri(dev).Host.ToLowerInvariant();
                    // Example: a configured host of "localhost", or the same host as the best node
                    // even on another port, is replaced by the best node's URL. An unparsable
                    // configured URL is replaced as well.
                    stale = host is "127.0.0.1" or "localhost" or "::1" || host == devHost;
                }
                catch { stale = true; }
            }
            if (stale) url = dev;
        }
        if (url.Length == 0)
        {
            // Last fallback when neither setting nor best node gave an address. The result can
            // still be empty, and callers treat that as "not configured".
            try { url = (TtsEngine.CloneUrl ?? "").Trim(); } catch { }
        }
        // Trailing slashes are removed so callers can append paths that begin with "/".
        return (url ?? "").Trim().TrimEnd('/');
    }

    public static string Tenant()
    {
        // An empty qa_tenant falls back to brand_name, just as Industry() falls back to
        // brand_cats.
        var t = S("qa_tenant", "");
        return t.Length == 0 ? S("brand_name", "") : t;
    }

    public static string Industry()
    {
        var v = S("qa_industry", "");
        return v.Length == 0 ? S("brand_cats", "") : v;
    }

    /// 优先用配置的门店；否则按直播间查门店名，再退到默认门店。
    public static string Store(string channel = "")
    {
        var v = S("qa_store", "");
        if (v.Length > 0) return v;
        try
        {
            // A blank channel skips the room lookup; lookup exceptions are swallowed so the
            // default store can still be tried.
            if (!string.IsNullOrWhiteSpace(channel))
            {
                var row = StoreService.NameForRoom(channel);
                if (!string.IsNullOrWhiteSpace(row)) return row;
            }
        }
        catch { }
        try { return StoreService.DefaultName() ?? ""; } catch { return ""; }
    }

    public static string Anchor() => S("qa_anchor", "");

    /// 节点接口接的维度对象。
    public static object DimsObj(string channel = "") => new
    {
        tenant = Tenant(),
        industry = Industry(),
        store = Store(channel),
        anchor = Anchor(),
    };

    /// <summary>
    /// UI snapshot. Store() is called without a channel, so it shows the configured or default
    /// store, not a per-room one.
    /// </summary>
    public static object Status()
    {
        var url = BaseUrl();
        return new
        {
            configured = url.Length > 0,
            url,
            enabled = Enabled(),
            down = DateTime.Now < _downUntil,
            last_err = _lastErr,
            tenant = Tenant(),
            industry = Industry(),
            store = Store(),
            anchor = Anchor(),
        };
    }

    /// <summary>
    /// Returns "" for a non-object, a missing key or null. Strings come back unquoted, and other
    /// kinds come back as raw JSON text, e.g. {"n":5} gives "5".
    /// </summary>
    private static string JStr(JsonElement o, string k)
    {
        if (o.ValueKind != JsonValueKind.Object) return "";
        return o.TryGetProperty(k, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
              : v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? ""
              : v.ToString()
            : "";
    }

    public static object Save(JsonElement req)
    {
        var node = JStr(req, "node").Trim();
        if (node.Length > 0 && !node.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            node = "http://" + node;
        WorkspaceService.SetSetting("qa_node_url", node.TrimEnd('/'));
        WorkspaceService.SetSetting("qa_tenant", JStr(req, "tenant").Trim());
        WorkspaceService.SetSetting("qa_industry", JStr(req, "industry").Trim());
        WorkspaceService.SetSetting("qa_store", JStr(req, "store").Trim());
        WorkspaceService.SetSetting("qa_anchor", JStr(req, "anchor").Trim());
        return new { ok = true, status = Status() };
    }

    public static async Task<Hit> AskAsync(string text, string channel = "")
    {
        var h = new Hit();
        // Checks run in order: switch, then address, then down window. None of them touches the
        // network.
        if (!Enabled()) { h.err = "秒答已关"; return h; }
        var baseUrl = BaseUrl();
        if (baseUrl.Length == 0) { h.err = "没配算力节点地址"; return h; }
        if (DateTime.Now < _downUntil) { h.err = "节点暂时连不上（" + _lastErr + "）"; return h; }

        var sw = Stopwatch.StartNew();
        try
        {
            // A null text is sent as an empty string; the channel picks the store dimension
            // through Store(channel).
            var body = JsonSerializer.Serialize(new
            {
                text = (text ?? "").Trim(),
                dims = DimsObj(channel ?? ""),
                cache = true,
                precise_fallback = true,
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/node/learn/qa/ask")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            using var resp = await Http.SendAsync(req);
            var raw = await resp.Content.ReadAsStringAsync();
            sw.Stop();
            // ms covers sending and reading the body, not JSON parsing.
            h.ms = sw.Elapsed.TotalMilliseconds;
            if (!resp.IsSuccessStatusCode)
            {
                h.err = (int)resp.StatusCode + " " + Clip(raw, 160);
                // Only 5xx replies open the down window; a 4xx returns its error and leaves the
                // node marked up.
                if ((int)resp.StatusCode >= 500) MarkDown(h.err);
                return h;
            }
            // Malformed JSON throws here and falls into the catch below, which marks the node
            // down.
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // ok is true only for a JSON boolean true; a string "true" or the number 1 gives
            // false.
            h.ok = root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
            h.source = JStr(root, "source");
            h.question = JStr(root, "question");
            h.answer = JStr(root, "answer");
            if (root.TryGetProperty("hit", out var hit) && hit.ValueKind == JsonValueKind.Object)
                h.path = JStr(hit, "path");
            if (root.TryGetProperty("audio", out var au) && au.ValueKind == JsonValueKind.Object)
            {
                var u = JStr(au, "url");
                if (u.Length > 0)
                {
                    // A relative audio path is resolved against the node base, e.g. "/a.wav"
                    // becomes baseUrl + "/a.wav"; absolute URLs are kept.
                    if (u.StartsWith("/")) u = baseUrl + u;
                    h.audioUrl = u;
                }
            }
            // Any parsed 2xx reply clears the down window, even when the node answered ok=false.
            MarkUp();
            return h;
        }
        catch (Exception e)
        {
            sw.Stop();
            h.ms = sw.Elapsed.TotalMilliseconds;
            h.err = e.GetType().Name + ": " + Clip(e.Message, 120);
            // Timeouts, connection errors and parse errors all open the 20-second down window.
            MarkDown(h.err);
            return h;
        }
    }

    /// 把音频字节落到工作台临时区，把路径递给调用方。
    public static async Task<string> DownloadAsync(string url)
    {
        // A blank URL returns "" without a request; the empty path is the failure signal for every
        // branch.
        if (string.IsNullOrWhiteSpace(url)) return "";
        try
        {
            var bytes = await Http.GetByteArrayAsync(url);
            // Bodies shorter than 44 bytes are logged and treated as failure, and no file is
            // written.
            if (bytes == null || bytes.Length < 44)
            {
                LogService.Warn("[算力秒答] 音频太短，按失败处理");
                return "";
            }
            var dir = Path.Combine(AppDb.DataDir, "studio_tmp_audio");
            Directory.CreateDirectory(dir);
            // The time to the millisecond plus six hex characters of a new GUID keep names
            // distinct, e.g. "qa_142305123_a1b2c3.wav".
            var name = "qa_" + DateTime.Now.ToString("HHmmssfff") + "_" +
                       Guid.NewGuid().ToString("N").Substring(0, 6) + ".wav";
            var p = Path.Combine(dir, name);
            File.WriteAllBytes(p, bytes);
            return p;
        }
        catch (Exception e)
        {
            LogService.Warn("[算力秒答] 取音频失败：" + e.Message);
            return "";
        }
    }

    /// <summary>
    /// Numeric fields default to 0 when the node omits them or sends a non-number; lastAt is read
    /// as Unix seconds.
    /// </summary>
    public sealed class MissRow
    {
        public long id;
        public string text = "";
        public string norm = "";
        public long hits;
        public string level = "";
        public long lastAt;
    }

    /// <summary>
    /// Throws instead of returning an error object; MissAsync and MissExportAsync catch. The limit
    /// is clamped, so 0 becomes 1 and 500 becomes 200, and the store comes from Store() without a
    /// channel.
    /// </summary>
    private static async Task<List<MissRow>> FetchMissAsync(int limit)
    {
        var baseUrl = BaseUrl();
        if (baseUrl.Length == 0) throw new InvalidOperationException("没配算力节点地址");
        var qs = "?tenant=" + Uri.EscapeDataString(Tenant()) +
                 "&industry=" + Uri.EscapeDataString(Industry()) +
                 "&store=" + Uri.EscapeDataString(Store()) +
                 "&limit=" + Math.Clamp(limit, 1, 200);
        using var resp = await Http.GetAsync(baseUrl + "/node/learn/qa/miss" + qs);
        var raw = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException((int)resp.StatusCode + " " + Clip(raw, 160));
        var rows = new List<MissRow>();
        using var doc = JsonDocument.Parse(raw);
        // A reply without a "rows" array yields an empty list rather than an error.
        if (doc.RootElement.TryGetProperty("rows", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var it in arr.EnumerateArray())
            {
                rows.Add(new MissRow
                {
                    id = it.TryGetProperty("id", out var idv) && idv.ValueKind == JsonValueKind.Number ? idv.GetInt64() : 0,
                    text = JStr(it, "text"),
                    norm = JStr(it, "norm"),
                    hits = it.TryGetProperty("hits", out var hv) && hv.ValueKind == JsonValueKind.Number ? hv.GetInt64() : 0,
                    level = JStr(it, "level"),
                    lastAt = it.TryGetProperty("last_at", out var av) && av.ValueKind == JsonValueKind.Number ? av.GetInt64() : 0,
                });
            }
        return rows;
    }

    public static async Task<object> MissAsync(int limit = 50)
    {
        // When the switch is off, this returns the same shape as a failure, with an empty rows
        // array so the page can still render.
        if (!Enabled()) return new { ok = false, err = "秒答已关", rows = Array.Empty<object>() };
        try
        {
            var rows = (await FetchMissAsync(limit)).Select(r => new
            {
                id = r.id,
                text = r.text,
                norm = r.norm,
                hits = r.hits,
                level = r.level,
                last_at = r.lastAt,
                last_local = r.lastAt <= 0 ? "" :
                    DateTimeOffset.FromUnixTimeSeconds(r.lastAt).ToLocalTime().ToString("MM-dd HH:mm"),
            }).ToList<object>();
            return new { ok = true, rows, count = rows.Count, node = BaseUrl() };
        }
        catch (Exception e)
        {
            return new { ok = false, err = e.GetType().Name + ": " + Clip(e.Message, 120), rows = Array.Empty<object>() };
        }
    }

    public static async Task<object> MissDoneAsync(string[] norms)
    {
        var baseUrl = BaseUrl();
        if (baseUrl.Length == 0) return new { ok = false, err = "没配算力节点地址" };
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                dims = DimsObj(""),
                norms = (norms ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray(),
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/node/learn/qa/miss/done")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            using var resp = await Http.SendAsync(req);
            var raw = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return new { ok = false, err = (int)resp.StatusCode + " " + Clip(raw, 160) };
            return new { ok = true, detail = Clip(raw, 200) };
        }
        catch (Exception e)
        {
            return new { ok = false, err = e.GetType().Name + ": " + Clip(e.Message, 120) };
        }
    }

    /// 主播从漏答页手改了一条：录进节点问答库，再问一遍。
    public static async Task<object> UpsertAsync(string q, string a, string aliases = "", string scope = "store")
    {
        var baseUrl = BaseUrl();
        if (baseUrl.Length == 0) return new { ok = false, err = "没配算力节点地址" };
        // Both question and answer are trimmed and must be non-empty before any request is made.
        q = (q ?? "").Trim(); a = (a ?? "").Trim();
        if (q.Length == 0 || a.Length == 0) return new { ok = false, err = "问题和答案都要填" };
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                dims = DimsObj(""),
                @override = true,
                items = new object[] { new { q, a, aliases = aliases ?? "", scope = (scope ?? "store").Length == 0 ? "store" : scope, source = "workbench" } },
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/node/learn/qa/upsert")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            using var resp = await Http.SendAsync(req);
            var raw = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return new { ok = false, err = (int)resp.StatusCode + " " + Clip(raw, 160) };
            // Re-asks the saved question with no channel. Its result is discarded and any failure
            // is ignored, so a bad re-ask still reports the upsert as ok; the down window is
            // updated as in any ask.
            try { await AskAsync(q); } catch { }
            return new { ok = true, detail = Clip(raw, 200) };
        }
        catch (Exception e)
        {
            return new { ok = false, err = e.GetType().Name + ": " + Clip(e.Message, 120) };
        }
    }

    /// 仅写库，不回问。
    public static async Task<object> LearnTextAsync(string text, bool registerMiss = false)
    {
        var baseUrl = BaseUrl();
        if (baseUrl.Length == 0) return new { ok = false, err = "没配算力节点地址" };
        text = (text ?? "").Trim();
        // Texts shorter than 8 characters after trimming are rejected without a request.
        if (text.Length < 8) return new { ok = false, err = "稿子太短，先写几段再抽" };
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                dims = new { tenant = Tenant(), industry = Industry(), store = "", anchor = "" },
                text,
                scope = "longform",
                register_miss = registerMiss,
                dedup = true,
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/node/learn/qa/learn")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            using var resp = await Http.SendAsync(req);
            var raw = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return new { ok = false, err = (int)resp.StatusCode + " " + Clip(raw, 200) };
            // The raw reply is returned unclipped, unlike the other wrappers.
            return new { ok = true, detail = raw };
        }
        catch (Exception e)
        {
            return new { ok = false, err = e.GetType().Name + ": " + Clip(e.Message, 160) };
        }
    }

    public static async Task<object> BatchUpsertAsync(IEnumerable<object> items)
    {
        var baseUrl = BaseUrl();
        if (baseUrl.Length == 0) return new { ok = false, err = "没配算力节点地址" };
        // A null sequence becomes empty and is rejected below. Items are serialized by their
        // runtime type, so anonymous objects keep their fields.
        var list = new List<object>(items ?? Array.Empty<object>());
        if (list.Count == 0) return new { ok = false, err = "没有可写入的候选" };
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                dims = new { tenant = Tenant(), industry = Industry(), store = "", anchor = "" },
                @override = true,
                items = list.ToArray(),
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/node/learn/qa/upsert")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            using var resp = await Http.SendAsync(req);
            var raw = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return new { ok = false, err = (int)resp.StatusCode + " " + Clip(raw, 200) };
            // count is the number of items sent, not the number the node reports as stored.
            return new { ok = true, count = list.Count, detail = Clip(raw, 300) };
        }
        catch (Exception e)
        {
            return new { ok = false, err = e.GetType().Name + ": " + Clip(e.Message, 160) };
        }
    }

    /// 导出成 CSV 落到桌面。
    public static async Task<object> MissExportAsync()
    {
        try
        {
            // Errors from the fetch, such as a missing node address or an HTTP error, land in the
            // catch below.
            var rows = await FetchMissAsync(200);
            if (rows.Count == 0) return new { ok = true, count = 0, path = "", detail = "本场没有漏答，不用导出" };
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The name has minute precision, so a second export in the same minute overwrites the
            // first file.
            var p = Path.Combine(dir, "本场漏答_待补录_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv");
            var sb = new StringBuilder();
            sb.AppendLine("次数,弹幕原话,层级,最后出现");
            foreach (var r in rows)
                sb.AppendLine(r.hits + "," + Csv(r.text) + "," + Csv(r.level) + "," +
                    (r.lastAt <= 0 ? "" : DateTimeOffset.FromUnixTimeSeconds(r.lastAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm")));
            // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet apps read the
            // Chinese header as UTF-8.
            File.WriteAllText(p, sb.ToString(), new UTF8Encoding(true));
            return new { ok = true, count = rows.Count, path = p, detail = "已导出 " + rows.Count + " 条到桌面" };
        }
        catch (Exception e)
        {
            return new { ok = false, err = e.GetType().Name + ": " + Clip(e.Message, 120) };
        }
    }

    /// <summary>
    /// Always quotes the field and doubles inner quotes, e.g. say "hi" becomes "say ""hi""", so
    /// commas and line breaks stay inside one cell.
    /// </summary>
    private static string Csv(string s)
    {
        s = (s ?? "").Replace("\"", "\"\"");
        return "\"" + s + "\"";
    }

    /// 打一句试一试，看是不是真的走的节点问答库。
    public static async Task<object> TestAsync(string text)
    {
        // A blank input falls back to a fixed sample question.
        var q = string.IsNullOrWhiteSpace(text) ? "怎么核销" : text.Trim();
        var hit = await AskAsync(q);
        // Passes only if the node answered ok and reported source "qa" in any case; an answer from
        // any other source counts as a failed test.
        return new
        {
            ok = hit.ok && string.Equals(hit.source, "qa", StringComparison.OrdinalIgnoreCase),
            source = hit.source,
            text = q,
            answer = hit.answer,
            path = hit.path,
            audio_url = hit.audioUrl,
            ms = hit.ms,
            err = hit.err,
            node = BaseUrl(),
            dims = DimsObj(""),
        };
    }

    private static void MarkDown(string why)
    {
        _lastErr = why ?? "";
        // For 20 seconds after this, AskAsync returns the stored reason without contacting the
        // node.
        _downUntil = DateTime.Now.AddSeconds(20);
    }

    private static void MarkUp()
    {
        // Resets both fields, so Status() shows the node as up with no error.
        _downUntil = DateTime.MinValue;
        _lastErr = "";
    }

    private static string Clip(string s, int n)
    {
        // Line breaks become spaces before trimming; longer text is cut to n characters plus "…",
        // e.g. "abcdefg" with n=5 gives "abcde…".
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        return s.Length <= n ? s : s.Substring(0, n) + "…";
    }
}
