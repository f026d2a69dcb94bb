/*
 * Runs voice training on remote compute nodes over HTTP. It picks a node from the peer list,
 * uploads a WAV sample there, starts a background training job, polls its status and log tail,
 * cancels it, lists the weights it produced and activates one. Static fields guarded by Gate
 * remember the last node, the remote sample path, the local file and the experiment name. Upload
 * is therefore expected before Start, and Status, Cancel, Weights and Activate fall back to the
 * remembered node when none is passed. All HTTP calls block (Send plus GetResult), and the
 * operations report failure as ok = false with an error string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace DallaTec.Data;

/// <summary>
/// 「训练音色」的重活在算力节点上（/node/upload、/node/train/*、/node/weights*）：
///
/// · 样本先传到某台节点，再在那台节点上开训；换了节点会把素材重传过去。
///
/// · 开跑是「后台」动作：节点立刻回；「进度」由 Status 查询拿（日志尾部 + 状态）。
///
/// · 节点密钥头随每个请求发给目标节点。
/// </summary>
public static class TrainService
{
    /// <summary>超时：/node/status 探测 4s；上传/训练等请求最长 10 分钟。</summary>
    private static readonly HttpClient Probe = RelayHttp.Create(TimeSpan.FromSeconds(4));
    /// <summary>
    /// Shared client for upload, training, status and weights calls; the long timeout leaves room
    /// for sending files of up to 200 MB in one request.
    /// </summary>
    private static readonly HttpClient Http = RelayHttp.Create(TimeSpan.FromMinutes(10));

    /// <summary>
    /// Guards the five state fields and NameCache. NodeNameOf releases it before its HTTP probe, so
    /// a slow node does not block readers of the state.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>url → node_name 缓存。</summary>
    private static readonly Dictionary<string, string> NameCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Base URL of the node last used, without a trailing slash; Status, Cancel, Weights and
    /// Activate use it when given no node.
    /// </summary>
    private static string _node = "";
    private static string _nodeName = "";
    /// <summary>
    /// Path of the uploaded sample as reported by that node; it is valid only on _node, which is
    /// why Start re-uploads when the node changes.
    /// </summary>
    private static string _remote = "";
    /// <summary>
    /// Local file last uploaded, kept so the same sample can be sent again to another node.
    /// </summary>
    private static string _local = "";
    /// <summary>
    /// Experiment name of the last started job; Upload clears it.
    /// </summary>
    private static string _exp = "";

    public static string LastNode
    {
        get { lock (Gate) return _node; }
    }

    public static string LastRemotePath
    {
        get { lock (Gate) return _remote; }
    }

    /// <summary>「节点密钥」头：取设置 voice_pool_key，非空时每个请求都带上。</summary>
    private static string NodeKey()
    {
        // Any failure while reading the setting yields an empty key, and then Req adds no header.
        try { return (WorkspaceService.GetSetting("voice_pool_key", "") ?? "").Trim(); }
        catch { return ""; }
    }

    private static HttpRequestMessage Req(HttpMethod m, string url)
    {
        var req = new HttpRequestMessage(m, url);
        var key = NodeKey();
        // TryAddWithoutValidation adds the value as given, so the header parser cannot reject an
        // unusual key format.
        if (key.Length > 0) req.Headers.TryAddWithoutValidation("X-Node-Key", key);
        return req;
    }

    private static string Trim(string s, int n)
    {
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // Turns line breaks into spaces and cuts to n characters plus an ellipsis; with n = 180, a
        // 300-character body becomes 180 characters followed by "…".
        return s.Length <= n ? s : s[..n] + "…";
    }

    /// <summary>最佳节点地址（出错 → 空串）。</summary>
    private static string SafeBest()
    {
        try { return ComputePeers.BestNodeUrl(); } catch { return ""; }
    }

    /// <summary>候选节点 url（去尾斜杠、保序去重）：best 优先，再加其余节点。空表 = 没有可用节点。</summary>
    public static List<string> Candidates()
    {
        var list = new List<string>();
        // Each source has its own try, so a failure to get the best node still lets the full node
        // list through, and the reverse.
        try { Add(ComputePeers.BestNodeUrl()); } catch { }
        try { foreach (var u in ComputePeers.NodeUrls()) Add(u); } catch { }
        return list;

        void Add(string u)
        {
            u = (u ?? "").Trim().TrimEnd('/');
            if (u.Length == 0 || !Uri.TryCreate(u, UriKind.Absolute, out _)
                || list.Contains(u, StringComparer.OrdinalIgnoreCase)) return;
            list.Add(u);
        }
    }

    /// <summary>要用哪台节点 —— 候选里的第一台（best 优先）；没有则空串。</summary>
    private static string FirstNode()
    {
        // Rebuilds the candidate list from ComputePeers on every call; nothing is cached here.
        var xs = Candidates();
        return xs.Count > 0 ? xs[0] : "";
    }

    private static string NodeNameOf(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "";
        // Only a non-empty cached name counts as a hit. Names are cached per URL with no expiry in
        // this class, so a node's display name is looked up at most once per process after it is
        // stored.
        lock (Gate)
            if (NameCache.TryGetValue(url, out var hit) && hit.Length > 0) return hit;

        var name = "";
        try
        {
            using var probe = Req(HttpMethod.Get, url + "/node/status");
            using var resp = Probe.Send(probe);
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Name lookup order: cfg.node_name, then top-level node_name, then name.
            if (resp.IsSuccessStatusCode && Parse(body, out _) is { } el)
            {
                if (el.TryGetProperty("cfg", out var cfg) && cfg.ValueKind == JsonValueKind.Object)
                    name = JStr(cfg, "node_name");
                if (name.Length == 0) name = JStr(el, "node_name");
                if (name.Length == 0) name = JStr(el, "name");
            }
        }
        catch { }
        if (name.Length == 0)
        {
            try { name = new Uri(url).Authority; }
            catch { name = url; }
        }
        lock (Gate) NameCache[url] = name;
        return name;
    }

    private static string JStr(JsonElement e, string k)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    private static int JInt(JsonElement e, string k)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v)) return 0;
        // Accepts a JSON number or a numeric string; fractions, out-of-range values, other kinds
        // or a missing key give 0, e.g. "12" → 12 but 12.5 → 0.
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i
             : v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var j) ? j : 0;
    }

    private static long JLong(JsonElement e, string k)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v)) return 0;
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var i) ? i
             : v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var j) ? j : 0;
    }

    /// <summary>
    /// True only for JSON true or a non-zero number; the string "true" reads as false.
    /// </summary>
    private static bool JBool(JsonElement e, string k)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v)
           && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0));

    private static JsonElement? Parse(string body, out string err)
    {
        err = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                err = "节点回的不是 JSON 对象";
                return null;
            }
            // Clone copies the root out of the document, which is disposed when the using block
            // ends; the returned element would be unusable without it.
            return doc.RootElement.Clone();
        }
        catch (Exception e)
        {
            err = "节点回的 JSON 解析失败：" + e.Message;
            return null;
        }
    }

    private static string ErrorOf(string body, HttpResponseMessage resp)
    {
        try
        {
            // Prefers the node's own "error" text. Otherwise it falls back to status code plus the
            // trimmed body, e.g. "HTTP 502 Bad gateway…".
            using var doc = JsonDocument.Parse(body);
            var msg = JStr(doc.RootElement, "error");
            if (msg.Length > 0) return msg;
        }
        catch { }
        return "HTTP " + (int)resp.StatusCode + " " + Trim(body, 180);
    }


    /// <summary>
    /// For each candidate this can probe /node/status twice: once inside NodeNameOf on a cache
    /// miss, then again here for engine data.
    /// </summary>
    public static object Nodes()
    {
        var best = SafeBest();
        var list = new List<object>();
        foreach (var u in Candidates())
        {
            var name = NodeNameOf(u);
            var engine = "";
            var up = false;
            try
            {
                using var probe = Req(HttpMethod.Get, u + "/node/status");
                using var resp = Probe.Send(probe);
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (resp.IsSuccessStatusCode && Parse(body, out _) is { } el)
                {
                    // engine_now is preferred over engine. An unreachable node still appears in
                    // the list, with an empty engine and engineUp false.
                    engine = JStr(el, "engine_now");
                    if (engine.Length == 0) engine = JStr(el, "engine");
                    up = JBool(el, "engine_up");
                }
            }
            catch { }
            list.Add(new { url = u, name, engine, engineUp = up, promoted = string.Equals(u, best, StringComparison.OrdinalIgnoreCase) });
        }
        // ok means at least one candidate URL exists, not that any node answered.
        return new { ok = list.Count > 0, promoted = best, promotedName = best.Length > 0 ? NodeNameOf(best) : "", nodes = list, error = list.Count == 0 ? "没找到算力节点 —— 先把「算力节点」开起来（或点算力页「重新自动发现」）" : "" };
    }

    public static object State()
    {
        // Snapshot of the remembered state. SafeBest is called while Gate is held, so promoted
        // reflects the peer list at the same moment.
        lock (Gate)
            return new
            {
                ok = true,
                node = _node,
                nodeName = _nodeName,
                remote = _remote,
                local = _local,
                file = _local.Length > 0 ? Path.GetFileName(_local) : "",
                exp = _exp,
                promoted = SafeBest(),
            };
    }


    /// <summary>传一个样本文件 → 成功返回 (remote, error, name, size)；失败 remote 空。</summary>
    private static bool PostUpload(string path, string target, out string remote, out string error, out string name, out long size)
    {
        remote = "";
        error = "";
        name = Path.GetFileName(path);
        size = 0;
        try
        {
            // size starts as the local length and is replaced by the node's reported size on
            // success; it becomes 0 if the node omits "size".
            size = new FileInfo(path).Length;
            // The file name is URL-escaped into the query, and the whole file is read into memory
            // as the request body.
            using var req = Req(HttpMethod.Post, target + "/node/upload?name=" + Uri.EscapeDataString(name));
            req.Content = new ByteArrayContent(File.ReadAllBytes(path));
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            using var resp = Http.Send(req);
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Parsing comes first, so a non-JSON reply (even with status 200) is reported as a
            // parse error rather than by status code.
            if (Parse(body, out var perr) is not { } el) { error = perr; return false; }
            // Success needs both a 2xx status and "ok": true in the body.
            if (!resp.IsSuccessStatusCode || !JBool(el, "ok")) { error = ErrorOf(body, resp); return false; }
            remote = JStr(el, "path");
            if (remote.Length == 0) { error = "节点没回远端路径"; return false; }
            size = JLong(el, "size");
            return true;
        }
        catch (Exception e)
        {
            error = e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    /// <summary>上传素材（WAV）到算力节点，记下远端路径。</summary>
    public static object Upload(string path, string node = "")
    {
        path = (path ?? "").Trim();
        // Checks run in order: missing file, non-.wav extension (case-insensitive), unreadable
        // size, empty file, then more than 200 MiB.
        if (path.Length == 0 || !File.Exists(path)) return new { ok = false, error = "文件不存在：" + path };
        var ext = Path.GetExtension(path);
        if (!string.Equals(ext, ".wav", StringComparison.OrdinalIgnoreCase))
            return new { ok = false, error = "训练只收 WAV（现在选的是 " + ext + "）" };
        long sz;
        try { sz = new FileInfo(path).Length; } catch (Exception e) { return new { ok = false, error = "读不了文件：" + e.Message }; }
        if (sz <= 0) return new { ok = false, error = "空文件" };
        if (sz > 200L * 1024 * 1024) return new { ok = false, error = "文件太大（>200MB）" };

        // An explicit node is used as given after trimming, even if it is not among the
        // candidates; otherwise the first candidate is used.
        var want = (node ?? "").Trim().TrimEnd('/');
        var target = want.Length > 0 ? want : FirstNode();
        if (target.Length == 0) return new { ok = false, error = "没找到算力节点 —— 先把「算力节点」开起来" };

        if (!PostUpload(path, target, out var remote, out var serr, out var name, out var size))
            return new { ok = false, error = "传到 " + target + " 失败：" + serr, node = target, nodeName = NodeNameOf(target) };

        // All fields are replaced together, and _exp is cleared so the next Start without a name
        // builds a fresh one from this file.
        lock (Gate)
        {
            _node = target;
            _nodeName = NodeNameOf(target);
            _remote = remote;
            _local = path;
            _exp = "";
        }
        try { LogService.Info("训练素材已传到 " + target + "：" + remote); } catch { }
        return new { ok = true, node = target, nodeName = NodeNameOf(target), remote, name, size, promoted = string.Equals(target, SafeBest(), StringComparison.OrdinalIgnoreCase), at = DateTime.Now.ToString("HH:mm:ss") };
    }


    /// <summary>实验名收一下（字母数字下划线短横 + 截断）；空了给个带时间戳的默认名。</summary>
    private static string MakeExp(string exp, string local, string remote)
    {
        // Empty exp gets a default from the local file name (or the remote path), cut to 20
        // characters, plus "_MMdd_HHmmss". For example, "my voice sample recording.wav" gives "my
        // voice sample reco_" plus 11 timestamp characters, which is 32 characters and becomes
        // "my_voice_sample_reco_…" after sanitising.
        exp = (exp ?? "").Trim();
        if (exp.Length == 0)
        {
            var basis = Path.GetFileNameWithoutExtension(local.Length > 0 ? local : remote);
            if (basis.Length == 0) basis = "voice";
            if (basis.Length > 20) basis = basis[..20];
            exp = basis + "_" + DateTime.Now.ToString("MMdd_HHmmss");
        }
        var sb = new StringBuilder();
        // Any character that is not a letter, digit, underscore or hyphen becomes an underscore.
        // char.IsLetterOrDigit accepts Unicode letters, so Chinese names pass through.
        foreach (var ch in exp)
            sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
        var name = sb.ToString();
        if (name.Length > 32) name = name[..32];
        return name.Length == 0 ? "voice_" + DateTime.Now.ToString("MMdd_HHmmss") : name;
    }

    private static bool PostStart(string node, string exp, string src, int e1, int e2, out string error, out int pid)
    {
        error = "";
        pid = 0;
        try
        {
            using var req = Req(HttpMethod.Post, node + "/node/train/start");
            // Both epoch counts are clamped to 1..200 before sending, e.g. 0 → 1 and 500 → 200.
            var payload = JsonSerializer.Serialize(new
            {
                exp,
                src,
                epochs_s1 = Math.Max(1, Math.Min(200, e1)),
                epochs_s2 = Math.Max(1, Math.Min(200, e2)),
                override_busy = false,
            });
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var resp = Http.Send(req);
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (Parse(body, out var perr) is not { } el) { error = perr; return false; }
            if (!resp.IsSuccessStatusCode || !JBool(el, "ok")) { error = ErrorOf(body, resp); return false; }
            // pid is 0 if the node does not return one; success is judged only by status and the
            // ok flag.
            pid = JInt(el, "pid");
            return true;
        }
        catch (Exception e)
        {
            error = e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    /// <summary>这节点是不是没装训练环境（train_job 脚本叫不起来 / 没找到 venv-train）——换节点重传再训。</summary>
    private static bool LooksLikeNoTrainEnv(string error)
    {
        // Case-insensitive substring match on the error text; this alone decides whether Start
        // tries other nodes.
        var e = (error ?? "").ToLowerInvariant();
        return e.Contains("train_job") || e.Contains("venv-train") || e.Contains("训练环境");
    }

    /// <summary>开训练（后台）：src 空=用 state.remote；node 空=用 state.node/首个。换了节点会先把素材重传一次。</summary>
    public static object Start(string exp = "", string node = "", string src = "", int epochsS1 = 15, int epochsS2 = 8)
    {
        string lastLocal, lastRemote, lastNode;
        // State is read once under the lock; the rest of Start works from these copies.
        lock (Gate) { lastLocal = _local; lastRemote = _remote; lastNode = _node; }

        node = (node ?? "").Trim().TrimEnd('/');
        // Node priority: argument, then the remembered node, then the first candidate.
        if (node.Length == 0) node = lastNode.Length > 0 ? lastNode : FirstNode();
        if (node.Length == 0) return new { ok = false, error = "没找到算力节点" };

        src = (src ?? "").Trim();
        // Without an explicit src, the sample on the remembered node is used.
        if (src.Length == 0) src = lastRemote;
        if (src.Length == 0) return new { ok = false, error = "还没有远端样本 —— 先在上面的拖放区选一段录音（会自动传到算力节点）" };

        // 换了节点 → 素材在旧节点 → 先重传过去
        if (!string.Equals(node, lastNode, StringComparison.OrdinalIgnoreCase)
            && string.Equals(src, lastRemote, StringComparison.Ordinal)
            && lastLocal.Length > 0 && File.Exists(lastLocal))
        {
            // Re-upload happens only when the target differs from the remembered node, src is the
            // remembered remote path, and the local file still exists. A caller-supplied src is
            // sent unchanged.
            if (!PostUpload(lastLocal, node, out var r2, out var e2, out _, out _))
                return new { ok = false, error = "换节点时重传失败：" + e2, node, nodeName = NodeNameOf(node) };
            src = r2;
            // State moves to the new node right after the re-upload, so it points there even if
            // the start below fails.
            lock (Gate) { _node = node; _nodeName = NodeNameOf(node); _remote = r2; }
        }

        // The name is derived from the earlier local/remote paths, and the same name is reused on
        // any fallback node.
        var realExp = MakeExp(exp, lastLocal, lastRemote);
        if (PostStart(node, realExp, src, epochsS1, epochsS2, out var sErr, out var pid))
        {
            // Only a successful start records _exp; promoted is false on this direct path.
            lock (Gate) { _node = node; _nodeName = NodeNameOf(node); _remote = src; _exp = realExp; }
            try { LogService.Info("训练已下发：" + node + " · " + realExp); } catch { }
            return new { ok = true, node, nodeName = NodeNameOf(node), exp = realExp, pid, promoted = false, error = "已下发到 " + NodeNameOf(node), at = DateTime.Now.ToString("HH:mm:ss") };
        }

        // 这节点没装训练环境 → 依次换其他候选节点，重传样本再训。
        var oldNodeErr = node + "：" + sErr;
        // tried starts with the first node's failure, then collects one entry per fallback
        // attempt.
        var tried = new List<string> { oldNodeErr };
        // Fallback needs the local file, because each other node must receive its own copy of the
        // sample.
        if (lastLocal.Length > 0 && File.Exists(lastLocal) && LooksLikeNoTrainEnv(sErr))
        {
            // Candidates are tried best-first, skipping the failed node. The first node that both
            // accepts the upload and starts training wins, and its upload path is recorded as
            // _remote.
            foreach (var u in Candidates())
            {
                if (string.Equals(u, node, StringComparison.OrdinalIgnoreCase)) continue;
                if (!PostUpload(lastLocal, u, out var r2, out var uerr, out _, out _)) { tried.Add(u + " 上传失败：" + uerr); continue; }
                if (PostStart(u, realExp, r2, epochsS1, epochsS2, out var s2, out var pid2))
                {
                    lock (Gate) { _node = u; _nodeName = NodeNameOf(u); _remote = r2; _exp = realExp; }
                    try { LogService.Info("训练节点改派：" + node + " → " + u); } catch { }
                    // rerouted names the node that failed; error carries an explanatory message
                    // even though ok is true.
                    return new { ok = true, node = u, nodeName = NodeNameOf(u), exp = realExp, pid = pid2, promoted = true, rerouted = node, reroutedName = NodeNameOf(node), error = "原节点不能训练（" + sErr + "），已改派 " + NodeNameOf(u) + " 并重传样本", at = DateTime.Now.ToString("HH:mm:ss") };
                }
                tried.Add(u + "：" + s2);
            }
        }
        // hint is filled only for the missing-training-environment case.
        return new { ok = false, error = sErr, node, nodeName = NodeNameOf(node), exp = realExp, tried, hint = LooksLikeNoTrainEnv(sErr) ? "这台节点没装训练环境（train_job.py / venv-train）—— 换一台装过的节点，或先把训练环境补上" : "" };
    }


    public static object Status(string node = "", int tail = 60)
    {
        // The lock covers only the fallback read of _node; the HTTP call runs unlocked.
        lock (Gate) if ((node ?? "").Length == 0) node = _node;
        node = (node ?? "").Trim().TrimEnd('/');
        if (node.Length == 0) node = FirstNode();
        if (node.Length == 0) return new { ok = false, error = "没找到算力节点" };
        // tail is clamped to 0..500 lines before it goes into the query.
        tail = Math.Max(0, Math.Min(500, tail));

        try
        {
            using var req = Req(HttpMethod.Get, node + "/node/train/status?tail=" + tail);
            using var resp = Http.Send(req);
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var parsed = Parse(body, out var perr);
            // A JSON reply with a non-2xx status uses ErrorOf; an unparsable reply uses the parse
            // error.
            if (parsed is not { } el || !resp.IsSuccessStatusCode)
                return new { ok = false, error = parsed.HasValue ? ErrorOf(body, resp) : perr, node, nodeName = NodeNameOf(node) };

            var log = new List<string>();
            if (el.TryGetProperty("log", out var logEl) && logEl.ValueKind == JsonValueKind.Array)
                foreach (var it in logEl.EnumerateArray()) if (it.ValueKind == JsonValueKind.String) log.Add(it.GetString() ?? "");

            // Flattens the node's state object: numbers become double, booleans stay booleans,
            // strings stay strings, and objects, arrays and null become their raw JSON text, e.g.
            // {"epoch":3} → epoch = 3.0.
            var state = new Dictionary<string, object?>();
            if (el.TryGetProperty("state", out var st) && st.ValueKind == JsonValueKind.Object)
                foreach (var p in st.EnumerateObject())
                    state[p.Name] = p.Value.ValueKind switch
                    {
                        JsonValueKind.Number => p.Value.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.String => p.Value.GetString(),
                        _ => p.Value.GetRawText(),
                    };

            int? code = null;
            // code stays null unless the node sends a number; elapsed stays 0 unless it sends a
            // number.
            if (el.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.Number) code = codeEl.GetInt32();
            double elapsed = 0;
            if (el.TryGetProperty("elapsed", out var elEl) && elEl.ValueKind == JsonValueKind.Number) elapsed = elEl.GetDouble();

            return new
            {
                ok = true,
                node,
                nodeName = NodeNameOf(node),
                running = JBool(el, "running"),
                exp = JStr(el, "exp"),
                pid = JInt(el, "pid"),
                code,
                elapsed,
                src = JStr(el, "src"),
                state,
                log,
                at = DateTime.Now.ToString("HH:mm:ss"),
            };
        }
        catch (Exception e)
        {
            return new { ok = false, error = e.GetType().Name + ": " + e.Message, node, nodeName = NodeNameOf(node) };
        }
    }


    public static object Cancel(string node = "")
    {
        lock (Gate) if ((node ?? "").Length == 0) node = _node;
        node = (node ?? "").Trim().TrimEnd('/');
        if (node.Length == 0) node = FirstNode();
        if (node.Length == 0) return new { ok = false, error = "没找到算力节点" };
        try
        {
            using var req = Req(HttpMethod.Post, node + "/node/train/cancel");
            req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var resp = Http.Send(req);
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (Parse(body, out var perr) is not { } el) return new { ok = false, error = perr, node, nodeName = NodeNameOf(node) };
            // ok comes from the body's flag, while error is set only for a non-2xx status, so a
            // 2xx reply with ok false carries an empty error.
            return new { ok = JBool(el, "ok"), node, nodeName = NodeNameOf(node), error = resp.IsSuccessStatusCode ? "" : ErrorOf(body, resp) };
        }
        catch (Exception e)
        {
            return new { ok = false, error = e.GetType().Name + ": " + e.Message, node, nodeName = NodeNameOf(node) };
        }
    }


    public static object Weights(string node = "")
    {
        lock (Gate) if ((node ?? "").Length == 0) node = _node;
        node = (node ?? "").Trim().TrimEnd('/');
        if (node.Length == 0) node = FirstNode();
        if (node.Length == 0) return new { ok = false, error = "没找到算力节点" };
        try
        {
            using var req = Req(HttpMethod.Get, node + "/node/weights");
            using var resp = Http.Send(req);
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var parsed = Parse(body, out var perr);
            if (parsed is not { } el || !resp.IsSuccessStatusCode)
                return new { ok = false, error = parsed.HasValue ? ErrorOf(body, resp) : perr, node, nodeName = NodeNameOf(node) };

            var items = new List<object>();
            // Each weights item is copied field by field; missing fields become empty strings, 0
            // or false through the J* helpers.
            if (el.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var it in arr.EnumerateArray())
                    items.Add(new
                    {
                        exp = JStr(it, "exp"),
                        label = JStr(it, "label"),
                        note = JStr(it, "note"),
                        ok = JBool(it, "ok"),
                        n_sovits = JInt(it, "n_sovits"),
                        n_gpt = JInt(it, "n_gpt"),
                        epoch_sovits = JInt(it, "epoch_sovits"),
                        epoch_gpt = JInt(it, "epoch_gpt"),
                        time = JStr(it, "time"),
                        active = JBool(it, "active"),
                        sovits = JStr(it, "sovits"),
                        gpt = JStr(it, "gpt"),
                    });

            return new
            {
                ok = true,
                node,
                nodeName = NodeNameOf(node),
                current = JStr(el, "current"),
                busy = JBool(el, "busy"),
                exp = JStr(el, "exp"),
                dirSovits = JStr(el, "dir_sovits"),
                dirGpt = JStr(el, "dir_gpt"),
                items,
                at = DateTime.Now.ToString("HH:mm:ss"),
            };
        }
        catch (Exception e)
        {
            return new { ok = false, error = e.GetType().Name + ": " + e.Message, node, nodeName = NodeNameOf(node) };
        }
    }


    public static object Activate(string exp, string node = "")
    {
        exp = (exp ?? "").Trim();
        if (exp.Length == 0) return new { ok = false, error = "没给音色名" };
        lock (Gate) if ((node ?? "").Length == 0) node = _node;
        node = (node ?? "").Trim().TrimEnd('/');
        if (node.Length == 0) node = FirstNode();
        if (node.Length == 0) return new { ok = false, error = "没找到算力节点" };
        try
        {
            using var req = Req(HttpMethod.Post, node + "/node/weights/activate");
            req.Content = new StringContent(JsonSerializer.Serialize(new { exp }), Encoding.UTF8, "application/json");
            using var resp = Http.Send(req);
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var parsed = Parse(body, out var perr);
            // Activation counts as done only with parsable JSON, a 2xx status and "ok": true.
            if (parsed is not { } el
                || !resp.IsSuccessStatusCode
                || !JBool(el, "ok"))
            {
                var msg = parsed.HasValue ? ErrorOf(body, resp) : perr;
                return new { ok = false, error = msg, exp, node, nodeName = NodeNameOf(node) };
            }
            // 激活成功 → 顺手记一下节点当前产物（面板上要亮了）
            var cur = "";
            // A second GET reads the node's "current" value. Any failure here only leaves current
            // empty and does not change ok.
            try
            {
                using var rq = Req(HttpMethod.Get, node + "/node/weights");
                using var rs = Http.Send(rq);
                var rb = rs.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (Parse(rb, out _) is { } rel) cur = JStr(rel, "current");
            }
            catch { }
            try { LogService.Info("启用训练产物：" + node + " · " + exp); } catch { }
            return new
            {
                ok = true,
                exp,
                node,
                nodeName = NodeNameOf(node),
                current = cur,
                sovits = JStr(el, "sovits"),
                gpt = JStr(el, "gpt"),
                at = DateTime.Now.ToString("HH:mm:ss"),
            };
        }
        catch (Exception e)
        {
            // Transport or parse exceptions from the activate request end up here with the
            // requested exp echoed back.
            return new { ok = false, error = e.GetType().Name + ": " + e.Message, exp, node, nodeName = NodeNameOf(node) };
        }
    }
}
