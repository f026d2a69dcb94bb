/*
 * Connects the studio server to local player processes, and to the stored product shelf, card
 * slots and channel scenes. A player command runs through three steps: ResolvePlayerPort turns a
 * channel into a port, MediaPostJson rewrites the payload with MediaNormalize and POSTs it to
 * /cmd, and MediaSettle then polls /status until two reads agree. B-pool readiness comes from the
 * player's reported slots, the slot folder, or the on-disk config that MediaDiskCfg and
 * MediaDiskWrite share. Phone shelf uploads are kept per channel/device bucket in one workspace
 * setting, which ShelfFresh, HandleProductList, HandleProductSave and AlignmentForSync read
 * together with the twelve card slots and product categories. Channel scenes are pulled from a
 * headquarters node, written as manual entries, and reported back as badge data.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DallaTec.Data;

// 素材与原生播放器代理（127.0.0.1:7101-7108）、分块上传会话、商品货架/对齐、频道场景角标。
// 播放器协议：GET /status 读状态；POST /cmd 发指令（JSON，字段统一成 cmd 口径，见 MediaNormalize）；
// GET /ambience/now|pool|audio/{id} 待机音频。
public static partial class StudioServer
{
    // ==================================================================
    // 播放器进程与端口
    // ==================================================================

    /// <summary>本机拉起的播放器：端口 → 进程。</summary>
    private static readonly ConcurrentDictionary<int, Process> PlayerProcs = new();

    // 监听端口快照（150 毫秒内复用）
    private static readonly object _listenLock = new();
    private static DateTime _listenAt;
    private static HashSet<int>? _listenCache;

    // 播放器轮询 /state 时报上来的「频道 → 端口」
    private static readonly ConcurrentDictionary<string, (int port, DateTime at)> PlayerPortMemo = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Memo entries older than this many seconds (ten minutes) are skipped by ResolvePlayerPort but
    /// never removed here; a fresh /state report simply overwrites the entry for that channel.
    /// </summary>
    private const int PlayerPortMemoSec = 600;

    /// <summary>/state?port=7101&amp;channel=C1：记下这台播放器在哪个端口、服务哪个频道。</summary>
    private static void RememberPlayerPort(string query)
    {
        try
        {
            // The whole body sits inside a catch-all, so a malformed query string only means
            // nothing is recorded and never fails the /state request.
            var q = ParseQuery(query ?? "");
            // The three parameter spellings are tried in order and the first one present wins,
            // even if a later one holds a valid number.
            var raw = Q(q, "port") ?? Q(q, "player_port") ?? Q(q, "playerPort") ?? "";
            // Ports outside 1–65535, or text that isn't a number, are dropped without recording
            // anything.
            if (!int.TryParse(raw.Trim(), out var port) || port <= 0 || port > 65535) return;
            // The channel is upper-cased so the case-insensitive memo and the C1..C4 checks in
            // ResolvePlayerPort see one spelling; a report without a channel is still stored,
            // under the empty key.
            var ch = (Q(q, "channel") ?? Q(q, "ch") ?? "").Trim().ToUpperInvariant();
            // The timestamp is UTC, matching the DateTime.UtcNow comparisons in ResolvePlayerPort.
            PlayerPortMemo[ch] = (port, DateTime.UtcNow);
        }
        catch { }
    }

    /// <summary>频道 → 播放器端口；≤0 = 没有播放器。
    /// 顺序：/state 报过的端口（仍在听）→ C1..C4 的默认端口 7101..7104 → 扫 7101-7108 问 /status 的 channel →
    /// 没给频道且只有一台在跑 → 那一台。</summary>
    private static int ResolvePlayerPort(string channel)
    {
        // Normalising here means "c2 " and "C2" resolve the same way.
        var ch = (channel ?? "").Trim().ToUpperInvariant();
        var now = DateTime.UtcNow;
        // A memo hit is trusted only while it is fresh and the port is still listening, so a
        // player that exited or moved falls through to the later steps.
        if (ch.Length > 0 && PlayerPortMemo.TryGetValue(ch, out var m)
            && (now - m.at).TotalSeconds < PlayerPortMemoSec && PortListening(m.port))
            return m.port;
        if (ch.Length == 2 && ch[0] == 'C' && ch[1] >= '1' && ch[1] <= '4')
        {
            // Default port is 7100 plus the channel digit, e.g. "C3" → 7100 + 3 = 7103; only
            // C1..C4 get a default, so C5 and above must be found by memo or by scan.
            var def = 7100 + (ch[1] - '0');
            if (PortListening(def)) return def;
        }
        // Every port in 7101–7108 that is listening goes into this list; with a channel it is used
        // to ask each player which channel it serves, and without one it is counted.
        var alive = new List<int>();
        for (int p = 7101; p <= 7108; p++) if (PortListening(p)) alive.Add(p);
        if (ch.Length > 0)
        {
            // Each live player is asked for its channel in turn, in port order, and the first
            // match wins; this is the slowest step because it talks to every live port.
            foreach (var p in alive)
                if (string.Equals((TryGetPlayerChannel(p) ?? "").Trim(), ch, StringComparison.OrdinalIgnoreCase)) return p;
            // A named channel that no live player claims gives 0 instead of falling back to the
            // single-player rule below.
            return 0;
        }
        // With no channel given, fresh memo ports outside the scanned range are added too, so a
        // player on another port still counts toward "exactly one running".
        foreach (var kv in PlayerPortMemo)
            if ((now - kv.Value.at).TotalSeconds < PlayerPortMemoSec && !alive.Contains(kv.Value.port) && PortListening(kv.Value.port))
                alive.Add(kv.Value.port);
        // Two or more live players are ambiguous and give 0, as does having none.
        return alive.Count == 1 ? alive[0] : 0;
    }

    // ==================================================================
    // 和播放器说话
    // ==================================================================

    private const int MediaGetTimeoutMs = 2500;
    /// <summary>
    /// Commands get 10 s against 2.5 s for status reads, since a player may do real work before it
    /// replies to /cmd.
    /// </summary>
    private const int MediaCmdTimeoutMs = 10000;

    /// <summary>请求体 → JSON 对象；空/坏/非对象一律给 {}，调用方直接 TryGetProperty 不会炸。</summary>
    private static JsonElement MediaJson(byte[] body)
    {
        try
        {
            // Null or zero-length bodies skip parsing and go straight to the empty object below.
            if (body != null && body.Length > 0)
            {
                using var doc = JsonDocument.Parse(body);
                // Clone is required because the parsed document is disposed when this scope ends,
                // and an element of a disposed document can no longer be read; arrays and scalars
                // at the root fall through to {}.
                if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc.RootElement.Clone();
            }
        }
        catch { }
        // A real empty object, never a default JsonElement, is returned, so callers can call
        // TryGetProperty on the result without checking ValueKind first.
        using var empty = JsonDocument.Parse("{}");
        return empty.RootElement.Clone();
    }

    /// <summary>GET 127.0.0.1:{port}{path}（一般是 /status）；连不上、超时、不是 JSON 都回 null。</summary>
    private static JsonElement? MediaGetJson(int port, string path)
    {
        // Port 0 or below is the "no player" value from ResolvePlayerPort, so callers can pass its
        // result straight in.
        if (port <= 0) return null;
        try
        {
            // One token covers both the request and the body read, so 2500 ms is the total budget,
            // not a per-step budget.
            using var cts = new CancellationTokenSource(MediaGetTimeoutMs);
            // The async call is blocked on synchronously; callers run on a thread that may wait up
            // to the timeout.
            using var resp = ProxyHttp.GetAsync($"http://127.0.0.1:{port}{path}", cts.Token).GetAwaiter().GetResult();
            var text = resp.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult();
            // The HTTP status is not checked: an empty body gives null, a non-JSON body throws
            // into the catch and also gives null, and any JSON body is returned as is.
            if (string.IsNullOrWhiteSpace(text)) return null;
            using var doc = JsonDocument.Parse(text);
            // Clone keeps the element readable after the using-disposed document is gone.
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    /// <summary>给播放器发一条指令：POST 127.0.0.1:{port}/cmd。两种口径（cmd/action 等）在这里统一；
    /// 回包原样返回（失败时带 error），连不上/超时回 null。</summary>
    private static JsonElement? MediaPostJson(int port, object? payload)
    {
        if (port <= 0) return null;
        try
        {
            // A JsonObject is used directly, and anything else is serialised first; a payload that
            // serialises to an array, string or number is not an object and ends in null.
            var src = payload as JsonObject ?? JsonSerializer.SerializeToNode(payload ?? new { }) as JsonObject;
            if (src == null) return null;
            // MediaNormalize works on a deep copy, so the caller's JsonObject is left untouched by
            // the renames.
            var cmd = MediaNormalize(src);
            using var content = new StringContent(cmd.ToJsonString(), Encoding.UTF8, "application/json");
            // A separate token with the longer command timeout covers the POST and the reply read
            // together.
            using var cts = new CancellationTokenSource(MediaCmdTimeoutMs);
            using var resp = ProxyHttp.PostAsync($"http://127.0.0.1:{port}/cmd", content, cts.Token).GetAwaiter().GetResult();
            var text = resp.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult();
            // An empty reply is treated like no reply, so a player that answers /cmd with no body
            // looks the same to callers as one that cannot be reached.
            if (string.IsNullOrWhiteSpace(text)) return null;
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    /// <summary>指令统一成一种口径：
    /// action→cmd；ab 的 productId/src→track、b_dir/b_scan_dir/root→dir、files→b_explicit、ab_enable→enable；
    /// asset-add 的 paths→files；chroma 的 enabled/replace→active；sticker-add 的 src→path。</summary>
    private static JsonObject MediaNormalize(JsonObject src)
    {
        var o = new JsonObject();
        // Each value is deep-cloned because a JsonNode can have only one parent; attaching the
        // source's nodes to the new object would throw.
        foreach (var kv in src) o[kv.Key] = kv.Value?.DeepClone();
        // Renames one key to another; when the target key already exists, the target keeps its
        // value and the source key is only removed.
        void Move(string from, string to)
        {
            if (!o.ContainsKey(from)) return;
            var v = o[from];
            o.Remove(from);
            if (!o.ContainsKey(to)) o[to] = v;
        }
        // action and cmd share the same rule: if both are sent, cmd wins and action is dropped.
        Move("action", "cmd");
        var cmd = "";
        // A cmd that isn't a string (for example a number) makes GetValue throw, and the catch
        // leaves the command empty so no per-command renames apply.
        try { cmd = (o["cmd"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant(); } catch { }
        // The trimmed, lower-cased command is written back, so " AB " reaches the player as "ab".
        o["cmd"] = cmd;
        switch (cmd)
        {
            case "asset-add":
                Move("paths", "files");
                break;
            // Aliases are moved in this order, so the first one present wins; for example
            // {action:"ab", productId:"p1", src:"x", root:"d"} becomes {cmd:"ab", track:"p1",
            // dir:"d"}, and src is discarded because track was already taken.
            case "ab":
                Move("productId", "track");
                Move("src", "track");
                Move("b_dir", "dir");
                Move("b_scan_dir", "dir");
                Move("root", "dir");
                Move("files", "b_explicit");
                Move("ab_enable", "enable");
                // start is renamed to apply for ab, a rename that the summary above does not list.
                Move("start", "apply");
                break;
            // enabled comes before replace, so when both are sent, active takes the value of
            // enabled.
            case "chroma":
                Move("enabled", "active");
                Move("replace", "active");
                break;
            case "sticker-add":
                Move("src", "path");
                break;
            case "sticker":
                Move("enabled", "enable");
                break;
        }
        return o;
    }

    /// <summary>指令之后等播放器落定：连读两次 /status 一样就算稳；超时给最后一次读到的（一次都没读到给 default）。</summary>
    private static JsonElement MediaSettle(int port, int timeoutMs)
    {
        // The wait window is at least 200 ms; for example timeoutMs = 0 gives one read, one 200 ms
        // sleep, and then a return of that single read.
        var until = DateTime.UtcNow.AddMilliseconds(Math.Max(200, timeoutMs));
        string? lastRaw = null;
        JsonElement last = default;
        // The clock is checked before each read, so at least one /status attempt always happens.
        while (DateTime.UtcNow < until)
        {
            var s = MediaGetJson(port, "/status");
            // A failed read does not reset lastRaw, so a good read, then a failed read, then the
            // same good read still counts as stable.
            if (s.HasValue)
            {
                var raw = s.Value.GetRawText();
                // Stability is exact equality of the raw JSON text of two successful reads in a
                // row, so any field that changes on every read, such as a clock, keeps this loop
                // running to the deadline.
                if (raw == lastRaw) return s.Value;
                lastRaw = raw;
                last = s.Value;
            }
            Thread.Sleep(200);
        }
        // When no read succeeded this is a default JsonElement whose ValueKind is Undefined, which
        // callers have to check before reading properties.
        return last;
    }

    /// <summary>
    /// Trims whitespace, then surrounding double quotes, then whitespace again, so a pasted value
    /// like ` "a.mp4" ` becomes `a.mp4`.
    /// </summary>
    private static string MediaPathKey(string p) => (p ?? "").Trim().Trim('"').Trim();

    /// <summary>两组路径是否同一批（不计顺序、大小写、首尾空白与引号）。</summary>
    private static bool MediaSameSet(List<string> a, List<string> b)
    {
        // Keys that end up empty are dropped and duplicates collapse, so ["a.mp4", "A.MP4 ", ""]
        // and ["a.mp4"] compare equal.
        var sa = new HashSet<string>((a ?? new()).Select(MediaPathKey).Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);
        var sb = new HashSet<string>((b ?? new()).Select(MediaPathKey).Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);
        return sa.SetEquals(sb);
    }

    /// <summary>读 key 下的路径数组（也收单个字符串）：去空白、去引号、去空、去重。</summary>
    private static List<string> MediaPaths(JsonElement j, string key)
    {
        var o = new List<string>();
        // A non-object element or a missing key gives an empty list rather than null.
        if (j.ValueKind != JsonValueKind.Object || !j.TryGetProperty(key, out var v)) return o;
        void Take(JsonElement x)
        {
            if (x.ValueKind != JsonValueKind.String) return;
            var p = MediaPathKey(x.GetString() ?? "");
            // Duplicates are detected case-insensitively, and the first spelling seen is the one
            // kept.
            if (p.Length > 0 && !o.Contains(p, StringComparer.OrdinalIgnoreCase)) o.Add(p);
        }
        // A single string is accepted as a one-item list; numbers, objects and nulls, alone or
        // inside the array, are skipped.
        if (v.ValueKind == JsonValueKind.Array) foreach (var x in v.EnumerateArray()) Take(x);
        else Take(v);
        return o;
    }

    /// <summary>B 池槽位（离线形态同款字段）：播放器报了 ab.slots 就照抄；否则按 B 目录子文件夹数；
    /// 再不行按显式清单算一个槽。每槽满 3 条算就绪。</summary>
    private static object MediaSlots(string bDir, JsonElement st)
    {
        // Every slot reports need = 3 and ready = count ≥ 3, so a slot with 2 videos is listed but
        // not ready.
        const int need = 3;
        var slots = new List<object>();
        // ab becomes a default element when status has no ab object, and the checks below then
        // treat it as absent.
        JsonElement ab = st.ValueKind == JsonValueKind.Object && st.TryGetProperty("ab", out var a0) && a0.ValueKind == JsonValueKind.Object ? a0 : default;
        // When the player reports a slots array it is used as the only source, even if the array
        // is empty, and neither disk nor config is consulted.
        if (ab.ValueKind == JsonValueKind.Object && ab.TryGetProperty("slots", out var sl) && sl.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in sl.EnumerateArray())
            {
                if (s.ValueKind != JsonValueKind.Object) continue;
                var tag = JsStr(s, "tag").Trim();
                var cid = JsStr(s, "char_id").Trim();
                int cnt = s.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;
                // char_id falls back to the tag when the player leaves it blank, so every slot has
                // a non-empty id whenever it has a tag.
                slots.Add(new { tag, char_id = cid.Length > 0 ? cid : tag, count = cnt, need, ready = cnt >= need, pool_path = JsStr(s, "pool_path"), error = JsStr(s, "error") });
            }
            return slots;
        }
        var dir = (bDir ?? "").Trim();
        try
        {
            if (dir.Length > 0 && Directory.Exists(dir))
            {
                // Subfolders are sorted case-insensitively so slot order stays the same between
                // calls.
                var subs = Directory.GetDirectories(dir).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                // A B folder with no subfolders becomes one "detail" slot counting only its
                // top-level files; once subfolders exist, each becomes a slot counted recursively
                // and files directly in the B folder are not counted.
                if (subs.Count == 0)
                {
                    int cnt = Directory.EnumerateFiles(dir).Count(VideoProbe.IsVideoExt);
                    slots.Add(new { tag = "detail", char_id = "detail", count = cnt, need, ready = cnt >= need, pool_path = dir, error = cnt == 0 ? "目录里没有视频" : "" });
                }
                foreach (var d in subs)
                {
                    var tag = Path.GetFileName(d);
                    int cnt = Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories).Count(VideoProbe.IsVideoExt);
                    slots.Add(new { tag, char_id = tag, count = cnt, need, ready = cnt >= need, pool_path = d, error = cnt == 0 ? "槽位里没有视频" : "" });
                }
                return slots;
            }
        }
        catch (Exception ex) { slots.Add(new { tag = "", char_id = "", count = 0, need, ready = false, pool_path = dir, error = ex.Message }); return slots; }
        // Reached when no B folder is set or it does not exist; the explicit list comes from the
        // player's ab.b_explicit first, then from cfg.ab_b_files.
        var files = new List<string>();
        if (ab.ValueKind == JsonValueKind.Object) files = MediaPaths(ab, "b_explicit");
        if (files.Count == 0 && st.ValueKind == JsonValueKind.Object && st.TryGetProperty("cfg", out var cfg)) files = MediaPaths(cfg, "ab_b_files");
        if (files.Count > 0)
        {
            var tag = ab.ValueKind == JsonValueKind.Object ? JsStr(ab, "b_tag").Trim() : "";
            // A fixed fallback tag is used when the player reports no b_tag, so the slot still has
            // a name.
            if (tag.Length == 0) tag = "_兜底";
            // Only files that exist are counted; for example 4 listed with 1 missing gives count
            // 3, ready, plus an error noting the 1 missing file.
            int missing = files.Count(f => !File.Exists(f));
            int cnt = files.Count - missing;
            slots.Add(new { tag, char_id = tag, count = cnt, need, ready = cnt >= need, pool_path = "", error = missing > 0 ? missing + " 条找不到文件" : "" });
        }
        // With no slots, no folder and no explicit files the list is empty, not an error.
        return slots;
    }

    // 播放器启动时带的 --config：数据区 player/{port}/config.json
    private static string PlayerConfigFile(int port) => Path.Combine(PlayerDataDir(), port.ToString(), "config.json");

    /// <summary>读这台播放器盘上的 B 轨配置（ab_b_dir / ab_b_files / ab_b_tag）；文件读不出 ok=false。</summary>
    private static (string dir, List<string> exp, string tag, bool ok) MediaDiskCfg(int port)
    {
        try
        {
            var file = PlayerConfigFile(port);
            // A missing file and an unreadable file both give ok = false with empty values, so
            // callers cannot tell them apart.
            if (!File.Exists(file)) return ("", new List<string>(), "", false);
            using var doc = JsonDocument.Parse(File.ReadAllText(file, Encoding.UTF8));
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return ("", new List<string>(), "", false);
            // ab_b_files goes through MediaPaths, so it comes back trimmed, unquoted and
            // de-duplicated.
            return (JsStr(r, "ab_b_dir").Trim(), MediaPaths(r, "ab_b_files"), JsStr(r, "ab_b_tag").Trim(), true);
        }
        catch { return ("", new List<string>(), "", false); }
    }

    /// <summary>把 B 轨三项写回盘上配置：其他键原样保留，先写临时文件再替换。</summary>
    private static void MediaDiskWrite(int port, string dir, List<string> exp, string tag)
    {
        try
        {
            var file = PlayerConfigFile(port);
            // The player's config folder is created first, so the first write for a port that has
            // never run still works.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            JsonObject root = new();
            // Keys other than the three B-track ones are carried over; if the current file is not
            // a JSON object, writing starts from an empty object.
            try { if (File.Exists(file) && JsonNode.Parse(File.ReadAllText(file, Encoding.UTF8)) is JsonObject old) root = old; } catch { }
            root["ab_b_dir"] = dir ?? "";
            var arr = new JsonArray();
            // The explicit list is written as given, without the trimming or de-duplication that
            // MediaPaths applies on read.
            foreach (var p in exp ?? new()) arr.Add(p);
            root["ab_b_files"] = arr;
            root["ab_b_tag"] = tag ?? "";
            var tmp = file + ".tmp";
            // The file is UTF-8 without a byte-order mark and indented.
            File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            // Writing to a side file and then moving it over the target means an interrupted write
            // leaves the old config in place instead of a truncated one.
            File.Move(tmp, file, overwrite: true);
            LogService.Info("播放器 " + port + " 的 B 轨配置已写盘：" + (dir ?? "") + " · " + (exp?.Count ?? 0) + " 条 · " + (tag ?? ""));
        }
        catch (Exception ex) { try { LogService.Warn("播放器 " + port + " 的 B 轨配置写盘失败：" + ex.Message); } catch { } }
    }

    /// <summary>路径 → sha256（大小与修改时间都对上才复用）。</summary>
    private static readonly ConcurrentDictionary<string, (long size, DateTime mtime, string sha)> MediaHashCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>本机选文件/文件夹（网页拿不到真实路径）。要在界面线程上开对话框 —— 本类唯一碰界面的方法。
    /// body: { mode: "files"|"folder", track }。</summary>
    private static object MediaPick(byte[] body)
    {
        var j = MediaJson(body);
        var mode = JsStr(j, "mode").Trim().ToLowerInvariant();
        // "folder" and "dir" both pick a folder; any other mode, including none, picks files.
        var folder = mode is "folder" or "dir";
        // A track of "sticker" or "png" switches the file dialog to image filters; otherwise the
        // video filter from VideoProbe is used.
        var sticker = JsStr(j, "track").Trim().ToLowerInvariant() is "sticker" or "png";
        try
        {
            var app = System.Windows.Application.Current;
            // With no WPF Application, for example in a headless host, the call answers with an
            // error instead of trying to open a dialog.
            if (app == null) return new { ok = false, error = "没有界面，开不了选择框" };
            // The default reply is a cancel, so closing or dismissing the dialog comes back as ok
            // = false, cancel = true.
            object result = new { ok = false, cancel = true };
            // Dispatcher.Invoke blocks the calling request thread until the user closes the
            // dialog; the dialog has to be created on the UI thread.
            app.Dispatcher.Invoke(() =>
            {
                if (folder)
                {
                    var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "选择素材文件夹", Multiselect = false };
                    if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.FolderName))
                        result = new { ok = true, cancel = false, dir = dlg.FolderName, paths = new List<string> { dlg.FolderName } };
                }
                else
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog
                    {
                        Title = sticker ? "选择贴片图片" : "选择视频素材",
                        Filter = sticker ? "图片|*.png;*.jpg;*.jpeg;*.webp|所有文件|*.*" : VideoProbe.DialogFilter(),
                        Multiselect = true,
                    };
                    // Several files may be picked, and all are returned in the order the dialog
                    // gives them with dir left empty.
                    if (dlg.ShowDialog() == true && dlg.FileNames.Length > 0)
                        result = new { ok = true, cancel = false, dir = "", paths = dlg.FileNames.ToList() };
                }
            });
            return result;
        }
        catch (Exception ex) { return new { ok = false, error = "打不开选择框：" + ex.Message }; }
    }

    /// <summary>只体检不入池：body {files|paths:[...]} 或 {dir}，按文件头判真视频。</summary>
    private static object MediaProbePaths(byte[] body)
    {
        try
        {
            var j = MediaJson(body);
            // The folder path also has quotes stripped, so a pasted quoted path is found.
            var dir = JsStr(j, "dir").Trim().Trim('"');
            var files = MediaPaths(j, "files");
            // files is read first and paths only when files is empty; the two lists are never
            // merged.
            if (files.Count == 0) files = MediaPaths(j, "paths");
            if (dir.Length == 0 && files.Count == 0) return new { ok = false, error = "没给要检查的文件或文件夹" };
            // A dir, when given, takes precedence: files are ignored and a missing folder is an
            // error even if files were supplied.
            if (dir.Length > 0 && !Directory.Exists(dir)) return new { ok = false, error = "找不到这个文件夹：" + dir };
            var r = dir.Length > 0 ? VideoProbe.ScanFolder(dir) : VideoProbe.ScanFiles(files);
            var valid = r.Valid.Select(x => new { x.path, x.name, x.format, x.ext, x.extMismatch, x.size }).ToList();
            var invalid = r.Invalid.Select(x => new { x.path, x.name, x.reason }).ToList();
            // ok is true only when at least one valid video was found; invalid and ignored entries
            // are reported either way.
            return new
            {
                ok = valid.Count > 0,
                valid, invalid, ignored = r.IgnoredNonVideo,
                error = valid.Count > 0 ? "" : (dir.Length > 0 ? "这个文件夹里没有可播的视频" : "选的这些文件里没有可播的视频"),
            };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    private static readonly object _refLock = new();
    private static readonly object _libSrcLock = new();

    /// <summary>引用台账的一条（只记原始路径，不复制）。</summary>
    private sealed class MediaRef
    {
        /// <summary>
        /// With default System.Text.Json options, property names are written exactly as they
        /// appear, so these lower-case spellings are the JSON keys.
        /// </summary>
        public string path { get; set; } = "";
        public string name { get; set; } = "";
        public string track { get; set; } = "";
        public string tag { get; set; } = "";
        public string added { get; set; } = "";
    }

    /// <summary>素材库里的一项（要序列化，必须是属性）。</summary>
    private sealed class MediaItem
    {
        public string full { get; set; } = "";
        public string name { get; set; } = "";
        public long size { get; set; }
        public string mtime { get; set; } = "";
        public bool is_image { get; set; }
        public long dur_ms { get; set; }
        /// <summary>
        /// The @ prefix only lets the C# keyword serve as a name; the property serialises as "ref".
        /// </summary>
        public bool @ref { get; set; }
        public string src { get; set; } = "";
        public bool missing { get; set; }
    }

    // ==================================================================
    // 分块上传会话
    // ==================================================================

    private static readonly ConcurrentDictionary<string, MediaUploadJob> UploadJobs = new();

    private sealed class MediaUploadJob
    {
        public string Id = "", Channel = "", Device = "", ProductId = "", Track = "", Tag = "", Name = "", Sha256 = "", Temp = "";
        public long Size, Received;
        public DateTime At = DateTime.UtcNow;   // 建会话的时刻，超过 6 小时清掉
    }

    // ==================================================================
    // 商品：手机货架上传 / 工作台卡位保存 / 清单 / 对齐
    // ==================================================================

    private sealed class ShelfItem
    {
        /// <summary>
        /// In ShelfFresh, Price is filled from salePrice when present and from price otherwise, and
        /// At is the bucket's upload time in Unix milliseconds.
        /// </summary>
        public string Name = "", Price = "", ListPrice = "", Shop = "", Channel = "", GrouponId = "";
        public long At;
    }

    // 去重用：只留字母数字（小写）
    private static string ShelfKeyOf(string s)
    {
        var sb = new StringBuilder();
        // NFKC folds full-width forms into ordinary ones, and only letters and digits are kept, so
        // "Ａｂｃ １２!" and "abc12" give the same key.
        foreach (var ch in (s ?? "").Normalize(NormalizationForm.FormKC)) if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString();
    }

    private static string NodeStr(JsonNode? n)
    {
        // String values are returned trimmed; any other node falls back to its JSON text with
        // quotes trimmed, so 123 becomes "123" and true becomes "true"; a node that cannot be read
        // gives "".
        try { return n == null ? "" : (n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n.ToJsonString().Trim('"')).Trim(); }
        catch { return ""; }
    }

    /// <summary>新鲜货架（保鲜天数同商品对账）：去福袋、按名字去重，新的在前。</summary>
    private static List<ShelfItem> ShelfFresh()
    {
        var pool = new List<ShelfItem>();
        // The cutoff is in Unix milliseconds, matching the at value stored by HandleProductUpload.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-ProductReconcile.ShelfDays()).ToUnixTimeMilliseconds();
        foreach (var kv in LoadProductsRoot())
        {
            if (kv.Value is not JsonObject b) continue;
            // A bucket with a missing or non-numeric at parses to 0 and is skipped by the next
            // check.
            long.TryParse(NodeStr(b["at"]), out var at);
            if (at <= 0 || at < cutoff) continue;
            if (b["list"] is not JsonArray arr) continue;
            foreach (var it in arr)
            {
                if (it is not JsonObject o) continue;
                var nm = NodeStr(o["name"]);
                // Names shorter than two characters and lottery links are left out here, although
                // HandleProductUpload stores them.
                if (nm.Length < 2 || ProductReconcile.IsLotteryLink(nm)) continue;
                var sale = NodeStr(o["salePrice"]);
                pool.Add(new ShelfItem
                {
                    Name = nm, Price = sale.Length > 0 ? sale : NodeStr(o["price"]), ListPrice = NodeStr(o["listPrice"]),
                    Shop = NodeStr(b["shop"]), Channel = NodeStr(b["channel"]), GrouponId = NodeStr(o["grouponId"]), At = at,
                });
            }
        }
        var list = new List<ShelfItem>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Sorting newest first means the most recent bucket's entry wins for each key; the sort is
        // stable, so items from the same bucket keep their uploaded order.
        foreach (var s in pool.OrderByDescending(x => x.At))
            if (seen.Add(ShelfKeyOf(s.Name))) list.Add(s);
        return list;
    }

    /// <summary>POST /api/studio/product/upload：手机把货架推上来，按「渠道|设备」一桶存（带时间戳）；
    /// 空货架也存（对账据此断路）；noSide=false 时顺手触发一次商品对账。</summary>
    private static object HandleProductUpload(byte[] body, bool noSide)
    {
        try
        {
            var j = MediaJson(body);
            JsonElement list = default;
            // The first of list, products or items that holds an array is used, and later keys are
            // ignored.
            foreach (var k in new[] { "list", "products", "items" })
                if (j.TryGetProperty(k, out var l) && l.ValueKind == JsonValueKind.Array) { list = l; break; }
            if (list.ValueKind != JsonValueKind.Array) return new { ok = false, error = "没有商品列表（list）" };
            var channel = JsStr(j, "channel").Trim();
            if (channel.Length == 0) channel = "default";
            var device = JsStr(j, "deviceId").Trim();
            // deviceId is preferred and device is only a fallback.
            if (device.Length == 0) device = JsStr(j, "device").Trim();
            var shop = JsStr(j, "shop").Trim();
            var items = new JsonArray();
            int lottery = 0, bad = 0;
            foreach (var it in list.EnumerateArray())
            {
                if (it.ValueKind != JsonValueKind.Object) { bad++; continue; }
                // Each item is re-parsed into a mutable JsonObject so a missing name can be filled
                // in from title before storing.
                var o = JsonNode.Parse(it.GetRawText()) as JsonObject;
                if (o == null) { bad++; continue; }
                var nm = NodeStr(o["name"]);
                if (nm.Length == 0) { nm = NodeStr(o["title"]); if (nm.Length > 0) o["name"] = nm; }
                // Items whose name, after the title fallback, is shorter than two characters are
                // counted as skipped and not stored.
                if (nm.Length < 2) { bad++; continue; }
                // Lottery items are counted for the log and the reply but are still stored;
                // ShelfFresh filters them out on read.
                if (ProductReconcile.IsLotteryLink(nm)) lottery++;
                items.Add(o);
            }
            // The bucket key uses the device when given and the shop otherwise, so with neither
            // the key is "channel|" and every such phone on that channel shares one bucket.
            var key = channel + "|" + (device.Length > 0 ? device : shop);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var root = LoadProductsRoot();
            // The whole bucket is replaced, so a phone's new upload drops its previous list, even
            // when the new list is empty.
            root[key] = new JsonObject { ["at"] = now, ["channel"] = channel, ["device"] = device, ["shop"] = shop, ["list"] = items };
            // 90 天前的旧桶顺手清掉
            var old = now - 90L * 24 * 3600 * 1000;
            // The keys are collected into a list before removal because changing the object while
            // enumerating it would throw; buckets that are not objects or lack a readable at are
            // removed too.
            foreach (var k in root.Where(kv => kv.Value is not JsonObject b || !long.TryParse(NodeStr(b["at"]), out var a) || a < old).Select(kv => kv.Key).ToList())
                root.Remove(k);
            // The full product store is saved back as one setting string.
            WorkspaceService.SetSetting(ProductsKey, root.ToJsonString());
            if (!noSide) ProductReconcile.Kick("upload");
            LogService.Info("货架上传：" + key + " · " + items.Count + " 个商品" + (lottery > 0 ? "（含福袋 " + lottery + "）" : ""));
            return new { ok = true, channel, device, shop, bucket = key, count = items.Count, lottery, skipped = bad, kicked = !noSide };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    /// <summary>GET /api/studio/product/list：当前新鲜货架（去福袋、去重），最多 ProductsPerPhone 条。</summary>
    private static object HandleProductList()
    {
        try
        {
            var fresh = ShelfFresh();
            // Only the first ProductsPerPhone items are returned, newest first, while total
            // reports the count before that cap.
            var products = fresh.Take(ProductsPerPhone).Select(s => new
            {
                name = s.Name, price = s.Price, listPrice = s.ListPrice, shop = s.Shop, channel = s.Channel, grouponId = s.GrouponId,
                at = DateTimeOffset.FromUnixTimeMilliseconds(s.At).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
            }).ToList();
            return new { ok = true, count = products.Count, total = fresh.Count, limit = ProductsPerPhone, shelfDays = ProductReconcile.ShelfDays(), products };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    // 工作台卡位字段：请求里的名字 → c{slot}.{字段}
    private static readonly (string[] names, string field)[] CardFields =
    {
        (new[] { "name" }, "name"), (new[] { "price", "salePrice" }, "price"), (new[] { "listPrice" }, "listPrice"),
        (new[] { "origin" }, "origin"), (new[] { "sellingPoints", "sell" }, "sell"), (new[] { "who" }, "who"),
        (new[] { "use" }, "use"), (new[] { "brand" }, "brand"), (new[] { "sold" }, "sold"),
        (new[] { "taste" }, "ai.taste"), (new[] { "craft" }, "ai.craft"), (new[] { "gift" }, "ai.gift"), (new[] { "source" }, "source"),
    };

    private static string ValStr(JsonElement e, string k)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v)) return "";
        // Strings are trimmed and numbers keep their raw text (19.90 stays "19.90"); true, false,
        // null, arrays and objects all give "".
        return v.ValueKind switch
        {
            JsonValueKind.String => (v.GetString() ?? "").Trim(),
            JsonValueKind.Number => v.GetRawText(),
            _ => "",
        };
    }

    /// <summary>POST /api/studio/product/save：工作台把商品写进 12 个卡位（与 product/download 同字段）。
    /// body {products:[...]} 或单个商品；给了 slot 就写那一格，否则同名那格，再否则第一个空格。dry=true 只校验不落库。</summary>
    private static object HandleProductSave(byte[] body, bool dry)
    {
        try
        {
            var j = MediaJson(body);
            var rows = new List<JsonElement>();
            // Without a products array the whole body is treated as one product, and an empty body
            // object means nothing to save.
            if (j.TryGetProperty("products", out var arr) && arr.ValueKind == JsonValueKind.Array) rows.AddRange(arr.EnumerateArray());
            else if (j.EnumerateObject().Any()) rows.Add(j);
            if (rows.Count == 0) return new { ok = false, dry, error = "没有要保存的商品" };

            var raw = WorkspaceService.GetSetting(IcCardsKey, "") ?? "";
            JsonObject root;
            // Unreadable card data starts from an empty object, so a non-dry save would then
            // replace it with only the cards written here.
            try { root = !string.IsNullOrWhiteSpace(raw) && JsonNode.Parse(raw) is JsonObject o ? o : new JsonObject(); }
            catch { root = new JsonObject(); }

            var saved = new List<object>();
            var rejected = new List<object>();
            foreach (var r in rows)
            {
                var name = ValStr(r, "name");
                if (name.Length < 2) { rejected.Add(new { name, reason = "商品名至少 2 个字" }); continue; }
                var price = ValStr(r, "price"); if (price.Length == 0) price = ValStr(r, "salePrice");
                // The price is checked after stripping yen signs, using invariant culture with
                // thousands separators allowed ("¥1,299.00" passes); the card stores the price as
                // it was sent, sign included.
                if (price.Length > 0 && !decimal.TryParse(price.TrimStart('¥', '￥').Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _))
                { rejected.Add(new { name, reason = "到手价不是数字：" + price }); continue; }
                int slot = 0;
                // slot must be a JSON integer; a string like "3" is ignored and the product is
                // placed automatically.
                if (r.TryGetProperty("slot", out var se) && se.ValueKind == JsonValueKind.Number && se.TryGetInt32(out var s0)) slot = s0;
                if (slot != 0 && (slot < 1 || slot > 12)) { rejected.Add(new { name, reason = "卡位只有 1-12：" + slot }); continue; }
                var action = "update";
                // With no slot given, the first card whose name ProductMatch.Same considers equal
                // is updated; an explicit slot keeps action "update" even if that slot was empty.
                if (slot == 0)
                    for (int s = 1; s <= 12 && slot == 0; s++)
                    { var nm = IcFieldValue(root, s, "name"); if (nm.Length > 0 && ProductMatch.Same(nm, name)) slot = s; }
                if (slot == 0)
                {
                    // With no name match, the first slot with an empty name is used and the row
                    // counts as added.
                    for (int s = 1; s <= 12 && slot == 0; s++) if (IcFieldValue(root, s, "name").Length == 0) slot = s;
                    action = "add";
                }
                if (slot == 0) { rejected.Add(new { name, reason = "12 个卡位都满了，先清一格" }); continue; }
                // For each field the first non-empty alias wins; blank fields are not written, so
                // an update keeps that slot's existing values, and keys take the form c3.price or
                // c3.ai.taste.
                foreach (var (names, field) in CardFields)
                {
                    var v = "";
                    foreach (var n in names) { v = ValStr(r, n); if (v.Length > 0) break; }
                    if (field == "name") v = name;
                    if (field == "source" && v.Length == 0) v = "工作台";
                    if (v.Length > 0) root["c" + slot + "." + field] = v;
                }
                // root is updated in memory row by row, so a second row with the same name in one
                // request finds the slot the first row took and becomes an update.
                saved.Add(new { slot, name, action });
            }
            // A dry run still walks every row against the in-memory copy and returns the same
            // saved/rejected lists, but nothing is persisted or logged.
            if (!dry && saved.Count > 0)
            {
                WorkspaceService.SetSetting(IcCardsKey, root.ToJsonString());
                LogService.Info("工作台商品卡保存：" + saved.Count + " 个");
            }
            return new { ok = saved.Count > 0, dry, saved, rejected, error = saved.Count > 0 ? "" : "一个都没存上（原因见 rejected）" };
        }
        catch (Exception ex) { return new { ok = false, dry, error = ex.Message }; }
    }

    /// <summary>商品对齐：新鲜货架 × 12 个卡位 × 自动商品话术分类，逐个看对没对上（sync 下发 + product/check）。</summary>
    private static object AlignmentForSync()
    {
        try
        {
            var shelf = ShelfFresh();
            var cards = new List<(int slot, string name)>();
            try
            {
                var raw = WorkspaceService.GetSetting(IcCardsKey, "") ?? "";
                // Only slots whose name field is non-empty become cards; unreadable card data
                // leaves the list empty instead of failing the alignment.
                if (!string.IsNullOrWhiteSpace(raw) && JsonNode.Parse(raw) is JsonObject root)
                    for (int s = 1; s <= 12; s++) { var nm = IcFieldValue(root, s, "name"); if (nm.Length > 0) cards.Add((s, nm)); }
            }
            catch { }
            var cats = new List<(long id, string name, string key, bool enabled)>();
            try
            {
                using var con = AppDb.Open();
                using var cmd = con.CreateCommand();
                // Only categories with auto_kind 'product' are read, in sort then id order; a null
                // enabled counts as enabled.
                cmd.CommandText = "SELECT id,COALESCE(name,''),COALESCE(auto_key,''),COALESCE(enabled,1) FROM categories WHERE auto_kind='product' ORDER BY sort,id";
                using var r = cmd.ExecuteReader();
                while (r.Read()) cats.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3) != 0));
            }
            catch { }

            var items = new List<object>();
            var usedCards = new HashSet<int>();
            int aligned = 0;
            foreach (var s in shelf)
            {
                // A card is used by at most one shelf item, namely the first in newest-first order
                // that matches, so two similar shelf names cannot both claim it.
                var card = cards.FirstOrDefault(c => !usedCards.Contains(c.slot) && ProductMatch.Same(c.name, s.Name));
                if (card.slot > 0) usedCards.Add(card.slot);
                // A category matches on auto_key when set, otherwise on name, or on name directly;
                // unlike cards, one category can match several shelf items.
                var cat = cats.FirstOrDefault(c => ProductMatch.Same(c.key.Length > 0 ? c.key : c.name, s.Name) || ProductMatch.Same(c.name, s.Name));
                // An item is aligned only when all three hold: a card matched, a category matched,
                // and that category is enabled.
                var ok = card.slot > 0 && cat.id > 0 && cat.enabled;
                if (ok) aligned++;
                // When nothing matched, the tuple defaults give slot 0, id 0 and null names, which
                // is why names are coalesced to "".
                items.Add(new { name = s.Name, price = s.Price, channel = s.Channel, cardSlot = card.slot, cardName = card.name ?? "", categoryId = cat.id, category = cat.name ?? "", categoryEnabled = cat.id > 0 && cat.enabled, aligned = ok });
            }
            // cardOnly lists cards that no fresh shelf item claimed.
            var cardOnly = cards.Where(c => !usedCards.Contains(c.slot)).Select(c => new { slot = c.slot, name = c.name }).ToList();
            return new
            {
                ok = true,
                at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                shelfCount = shelf.Count, cardCount = cards.Count, categoryCount = cats.Count,
                aligned, missing = shelf.Count - aligned,
                items, cardOnly,
            };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    /// <summary>POST /api/studio/pipeline/run：商品排队进话术管线（逐个补满话术 + 合成，与 ProductAutoFill 同一条路）。
    /// body {products:[名字 或 {name}], product, role, count}。</summary>
    private static async Task<object> PipelineRunAsync(JsonElement req)
    {
        var names = new List<string>();
        void Take(string n)
        {
            n = (n ?? "").Trim();
            // Names under two characters are dropped, and duplicates are judged by
            // ProductMatch.Same, not by exact text, keeping the first spelling.
            if (n.Length >= 2 && !names.Any(x => ProductMatch.Same(x, n))) names.Add(n);
        }
        if (req.ValueKind != JsonValueKind.Object) return new { ok = false, error = "body 不是对象" };
        if (req.TryGetProperty("products", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var p in arr.EnumerateArray())
                Take(p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : ValStr(p, "name"));
        // The single product field is added after the list and is also subject to de-duplication.
        Take(ValStr(req, "product"));
        if (names.Count == 0) return new { ok = false, error = "没有要跑的商品（products 为空）" };
        const int maxRun = 12;
        // Products past the first 12 are not run, and their names are returned as notQueued.
        var over = names.Skip(maxRun).ToList();
        names = names.Take(maxRun).ToList();
        var role = ValStr(req, "role"); if (role.Length == 0) role = "主播";
        int count = 15;
        if (req.TryGetProperty("count", out var ce) && ce.ValueKind == JsonValueKind.Number && ce.TryGetInt32(out var c0)) count = c0;

        var results = new List<object>();
        // Products run one after another, each awaited before the next; one failure becomes that
        // product's error result without stopping the rest.
        foreach (var n in names)
        {
            object r;
            try { r = await TtsBatch.AutoFillProductAsync(n, role, count).ConfigureAwait(false); }
            catch (Exception ex) { r = new { ok = false, error = ex.Message }; }
            results.Add(new { product = n, result = r });
        }
        LogService.Info("话术管线：跑了 " + names.Count + " 个商品" + (over.Count > 0 ? "，超出 " + over.Count + " 个没排上" : ""));
        // ok is true once the queue ran, even if every product failed; per-product outcomes are in
        // results.
        return new { ok = true, role, count, ran = names.Count, notQueued = over, results };
    }

    // ==================================================================
    // 频道场景：从总部同步 / 角标
    // ==================================================================

    /// <summary>总部场景地址：设置 channel_scene_hq；没配就用算力中枢（总部）地址。</summary>
    private static string SceneHqBase()
    {
        // The trailing slash is trimmed so the path appended later has exactly one slash.
        var b = (WorkspaceService.GetSetting("channel_scene_hq", "") ?? "").Trim().TrimEnd('/');
        // A failure while looking up the compute node is swallowed and leaves the address empty,
        // which the caller reports as having no headquarters address.
        if (b.Length == 0) { try { b = (ComputePeers.BestNodeUrl() ?? "").Trim().TrimEnd('/'); } catch { } }
        return b;
    }

    /// <summary>桥 ChannelSceneSync：GET {总部}/node/channel/scenes，按频道写成「手动」场景。
    /// 回包收两种形：{channels:[{channel,scene}]} 或 {scenes:{C1:"douyin"}}（外面可再包一层 data）。</summary>
    public static async Task<object> SyncChannelSceneFromHqAsync()
    {
        var node = SceneHqBase();
        if (node.Length == 0) return new { ok = false, error = "没有总部地址（设置 channel_scene_hq）" };
        string text;
        try
        {
            // A fresh client with proxy use turned off and an 8 s timeout is created for each
            // sync.
            using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(8) };
            // The workbench id is URL-escaped so it can't break the query string.
            using var req = new HttpRequestMessage(HttpMethod.Get, node + "/node/channel/scenes?workbench=" + Uri.EscapeDataString(ComputePeers.WorkbenchId));
            RelayHttp.Apply(req);
            using var resp = await http.SendAsync(req).ConfigureAwait(false);
            text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The body is read before the status is checked; a non-success status returns only its
            // code.
            if (!resp.IsSuccessStatusCode) return new { ok = false, node, error = "总部回 " + (int)resp.StatusCode };
        }
        catch (Exception ex) { return new { ok = false, node, error = "连不上总部：" + ex.Message }; }

        var pairs = new List<(string ch, string scene)>();
        try
        {
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            // One outer data wrapper is unwrapped when it is an object, so both wrapped and bare
            // replies are accepted.
            if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object) r = d;
            // A channels array takes precedence; when it is present, a scenes object in the same
            // reply is ignored.
            if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("channels", out var chs) && chs.ValueKind == JsonValueKind.Array)
                foreach (var c in chs.EnumerateArray())
                {
                    // Entries without channel or ch are dropped; a missing scene becomes "".
                    var ch = ValStr(c, "channel"); if (ch.Length == 0) ch = ValStr(c, "ch");
                    if (ch.Length > 0) pairs.Add((ch, ValStr(c, "scene")));
                }
            else if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("scenes", out var sc) && sc.ValueKind == JsonValueKind.Object)
                foreach (var p in sc.EnumerateObject())
                    pairs.Add((p.Name, p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : ""));
            else return new { ok = false, node, error = "总部回的不是场景表" };
        }
        catch { return new { ok = false, node, error = "总部回的不是 JSON" }; }

        var channels = new List<object>();
        foreach (var (ch, scene) in pairs)
        {
            // Each pair is written as a manual scene before resolving, so the returned effective
            // and source fields show what Resolve reports after the write, next to the canonical
            // scene that was sent.
            ChannelScene.Set(ch, scene, "manual");
            var r = ChannelScene.Resolve(ch);
            channels.Add(new { channel = r.Channel, scene = ChannelScene.CanonicalScene(scene), sceneLabel = ChannelScene.SceneLabel(scene), effective = r.Scene, source = r.Source });
        }
        LogService.Info("频道场景：从总部同步了 " + channels.Count + " 个频道");
        return new { ok = true, node, applied = channels.Count, channels };
    }

    // 设备号 → 它最近轮询所在的频道
    private static string SceneChannelOf(string channel, string device)
    {
        var ch = (channel ?? "").Trim();
        var dev = (device ?? "").Trim();
        // An explicit channel always wins; the device's last recorded channel is used only when no
        // channel is given and that record has one.
        if (ch.Length == 0 && dev.Length > 0 && PhoneRecs.TryGetValue(dev, out var pr) && (pr.Ch ?? "").Length > 0) ch = pr.Ch;
        return ch;
    }

    /// <summary>桥 ChannelSceneBadge：页面角标（场景 + 来源）。channel 空时按 device 找频道。</summary>
    public static Task<object> CurrentChannelSceneBadgeAsync(string channel, string device)
    {
        var r = ChannelScene.Resolve(SceneChannelOf(channel, device));
        var label = ChannelScene.SceneLabel(r.Scene);
        var srcLabel = ChannelScene.SourceLabel(r.Source);
        // When Resolve has no value, text shows only the scene label, without the source label.
        return Task.FromResult<object>(new
        {
            ok = true, channel = r.Channel, device = (device ?? "").Trim(),
            scene = r.Scene, sceneLabel = label, source = r.Source, sourceLabel = srcLabel,
            hasValue = r.HasValue, text = r.HasValue ? label + " · " + srcLabel : label,
        });
    }

    /// <summary>桥 ChannelSceneBadgeState：一个频道的角标状态 —— phone（手机新报）/ manual（手动或总部）/ none；附是否在播。</summary>
    public static Task<object> CurrentChannelSceneBadgeStateAsync(string channel)
    {
        var r = ChannelScene.Resolve(channel);
        // A fresh phone report outranks any stored value, which outranks none.
        var state = r.IsPhoneFresh ? "phone" : r.HasValue ? "manual" : "none";
        bool live = false;
        // Live channel names are normalised before the case-insensitive compare; any failure
        // listing live channels leaves live false.
        try { live = LiveChannels().Any(x => string.Equals(ChannelScene.NormalizeChannel(x), r.Channel, StringComparison.OrdinalIgnoreCase)); } catch { }
        return Task.FromResult<object>(new
        {
            ok = true, channel = r.Channel, state, scene = r.Scene, sceneLabel = ChannelScene.SceneLabel(r.Scene),
            source = r.Source, sourceLabel = ChannelScene.SourceLabel(r.Source), phoneFresh = r.IsPhoneFresh, live,
        });
    }
}
