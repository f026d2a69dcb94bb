// 替身：代替原生播放器 player\liveplayer.exe（工作台在 127.0.0.1:7101-7108 上控制它）。
// 不出画面、不出声：只答 GET /status、POST /cmd 指令和 /ambience/now|pool|audio/{id}，
// 素材池（A 资产、B 轨、绿幕、贴片）全放内存；按 --c-state-url 轮询工作台的 /state。
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DallaTec.Stubs;

public static class PlayerStandIn
{
    /// <summary>在 127.0.0.1:port 上起一台播放器替身；cStateUrl 非空就每 2 秒轮询一次。
    /// channel 不给时按端口推（7101-7104 → C1-C4）。Dispose 即停。</summary>
    public static IDisposable Start(int port, string? cStateUrl, string? channel = null)
    {
        var p = new PlayerHost(port, cStateUrl, channel);
        p.Start();
        return p;
    }
}

sealed class PlayerHost : IDisposable
{
    static readonly string[] VideoExts = { ".mp4", ".mov", ".m4v", ".3gp", ".mkv", ".webm", ".avi", ".flv", ".ts", ".m2ts", ".mpg", ".mpeg", ".wmv", ".asf", ".ogv", ".m3u8" };
    static readonly JsonSerializerOptions JsonOpt = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    readonly HttpListener _l = new();
    readonly int _port;
    readonly string _stateUrl;
    readonly string _channel;
    readonly object _lock = new();
    volatile bool _stop;

    // ---- 内存里的播放器状态 ----
    string _activeTag = "_兜底";
    readonly Dictionary<string, List<string>> _assets = new(StringComparer.OrdinalIgnoreCase);
    bool _abEnable = true;
    string _abTrack = "", _bDir = "", _bTag = "";
    List<string> _bExplicit = new();
    readonly Dictionary<string, string> _slotLabels = new(StringComparer.OrdinalIgnoreCase);
    List<string> _chroma = new();
    bool _chromaActive;
    bool _stickerOn = true;
    readonly List<string> _stickers = new();
    // 最近一次 /state 轮询的结果
    bool _cOk;
    string _cRoot = "", _cChannel = "";
    bool _cLive;

    public PlayerHost(int port, string? stateUrl, string? channel)
    {
        _port = port;
        _stateUrl = (stateUrl ?? "").Trim();
        var ch = (channel ?? "").Trim();
        _channel = ch.Length > 0 ? ch : (port >= 7101 && port <= 7104 ? "C" + (port - 7100) : "");
        _l.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    public void Start()
    {
        _l.Start();
        new Thread(Loop) { IsBackground = true, Name = "player-stand-in-" + _port }.Start();
        if (_stateUrl.Length > 0) new Thread(Poll) { IsBackground = true, Name = "player-c-state-" + _port }.Start();
    }

    public void Dispose()
    {
        _stop = true;
        try { _l.Stop(); _l.Close(); } catch { }
    }

    void Loop()
    {
        while (!_stop)
        {
            HttpListenerContext c;
            try { c = _l.GetContext(); }
            catch { if (_stop) return; continue; }
            ThreadPool.QueueUserWorkItem(_ => Serve(c));
        }
    }

    // 轮询工作台 /state，带上自己的端口和频道（工作台据此记住「哪个频道在哪个端口」）
    void Poll()
    {
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(3) };
        var url = _stateUrl + (_stateUrl.Contains('?') ? "&" : "?") + "port=" + _port + "&channel=" + Uri.EscapeDataString(_channel);
        while (!_stop)
        {
            try
            {
                var text = http.GetStringAsync(url).GetAwaiter().GetResult();
                using var doc = JsonDocument.Parse(text);
                var r = doc.RootElement;
                lock (_lock)
                {
                    _cOk = true;
                    _cRoot = Str(r, "root");
                    _cChannel = Str(r, "channel");
                    _cLive = r.TryGetProperty("live", out var lv) && lv.ValueKind == JsonValueKind.True;
                }
            }
            catch { lock (_lock) _cOk = false; }
            for (int i = 0; i < 20 && !_stop; i++) Thread.Sleep(100);
        }
    }

    void Serve(HttpListenerContext c)
    {
        try
        {
            c.Response.KeepAlive = false;   // 同总入口：空闲长连接会被掐掉，答完就关
            var path = c.Request.Url?.AbsolutePath ?? "/";
            var method = c.Request.HttpMethod.ToUpperInvariant();
            if (method == "GET" && path == "/status") { Json(c, 200, Status()); return; }
            if (method == "POST" && path == "/cmd")
            {
                string body;
                using (var sr = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
                JsonObject? cmd = null;
                try { cmd = JsonNode.Parse(body) as JsonObject; } catch { }
                if (cmd == null) { Json(c, 400, new Dictionary<string, object?> { ["error"] = "指令不是 JSON 对象" }); return; }
                var (code, reply) = Command(cmd);
                Json(c, code, reply);
                return;
            }
            if (method == "GET" && path == "/ambience/now") { Json(c, 200, AmbienceNow(c.Request.QueryString["a_speaking"] ?? "")); return; }
            if (method == "GET" && path == "/ambience/pool") { Json(c, 200, AmbiencePool()); return; }
            if (method == "GET" && path.StartsWith("/ambience/audio/", StringComparison.Ordinal))
            {
                AmbienceAudio(c, Uri.UnescapeDataString(path["/ambience/audio/".Length..]));
                return;
            }
            Json(c, 404, new Dictionary<string, object?> { ["error"] = "没有这个接口：" + method + " " + path });
        }
        catch (Exception ex)
        {
            try { Json(c, 500, new Dictionary<string, object?> { ["error"] = ex.Message }); } catch { }
        }
        finally { try { c.Response.Close(); } catch { } }
    }

    static void Json(HttpListenerContext c, int code, object body)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, JsonOpt));
        c.Response.StatusCode = code;
        c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.ContentLength64 = bytes.Length;
        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    static string Str(JsonElement e, string k)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";

    static string S(JsonObject o, string k)
    {
        try { return o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : ""; } catch { return ""; }
    }

    static bool? B(JsonObject o, string k)
    {
        try { return o[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null; } catch { return null; }
    }

    static List<string>? L(JsonObject o, string k)
    {
        if (!o.ContainsKey(k)) return null;
        var list = new List<string>();
        if (o[k] is JsonArray a)
        {
            foreach (var x in a)
                if (x is JsonValue v && v.TryGetValue<string>(out var s) && s.Trim().Trim('"').Length > 0 && !list.Contains(s.Trim().Trim('"'), StringComparer.OrdinalIgnoreCase))
                    list.Add(s.Trim().Trim('"'));
        }
        else { var s = S(o, k).Trim('"'); if (s.Length > 0) list.Add(s); }
        return list;
    }

    static bool IsVideo(string p) => VideoExts.Contains(Path.GetExtension(p).ToLowerInvariant());

    static string IdOf(string path)
        => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant()))).ToLowerInvariant()[..12];

    // ---- 状态 ----

    List<(string tag, string dir, List<string> files)> SlotsLocked()
    {
        var slots = new List<(string tag, string dir, List<string> files)>();
        if (_bDir.Length > 0 && Directory.Exists(_bDir))
        {
            var loose = Directory.EnumerateFiles(_bDir).Where(IsVideo).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            if (loose.Count > 0) slots.Add(("detail", _bDir, loose));
            foreach (var d in Directory.GetDirectories(_bDir).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                slots.Add((Path.GetFileName(d), d, Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories).Where(IsVideo).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList()));
        }
        if (_bExplicit.Count > 0)
            slots.Add((_bTag.Length > 0 ? _bTag : "_兜底", "", _bExplicit.Where(File.Exists).ToList()));
        return slots;
    }

    Dictionary<string, object?> Status()
    {
        lock (_lock)
        {
            _assets.TryGetValue(_activeTag, out var act);
            act ??= new List<string>();
            var cur = act.Count > 0 ? act[0] : "";
            var slots = SlotsLocked();
            var slotOut = slots.Select((s, i) => new
            {
                tag = s.tag,
                char_id = s.tag,
                label = _slotLabels.TryGetValue(i.ToString(), out var lb) ? lb : _slotLabels.TryGetValue(s.tag, out var lt) ? lt : s.tag,
                count = s.files.Count,
                pool_path = s.dir,
                error = s.files.Count == 0 ? "槽位里没有可播视频" : "",
            }).ToList();
            return new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["port"] = _port,
                ["channel"] = _channel,
                ["active_tag"] = _activeTag,
                ["asset"] = cur,
                ["asset_name"] = cur.Length > 0 ? Path.GetFileName(cur) : "",
                ["assets"] = new { tag = _activeTag, count = act.Count, items = act.Select(f => new { name = Path.GetFileName(f), path = f }).ToList() },
                ["ab"] = new { enable = _abEnable, track = _abTrack, b_dir = _bDir, b_tag = _bTag, b_explicit = _bExplicit.ToList(), pool = slots.Count, pool_restored = 0, slots = slotOut },
                ["chroma"] = new { files = _chroma.ToList(), selected = _chroma.Count > 0 ? _chroma[0] : "", active = _chromaActive },
                ["sticker"] = new { enable = _stickerOn },
                ["sticker_items"] = _stickers.Select(s => new { src = s }).ToList(),
                ["cfg"] = new { ab_b_files = slots.SelectMany(s => s.files).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), chroma_files = _chroma.ToList() },
                ["c_state"] = new { ok = _cOk, root = _cRoot, channel = _cChannel, live = _cLive },
            };
        }
    }

    // ---- 指令（工作台已统一成 cmd 口径）----

    (int code, Dictionary<string, object?> reply) Command(JsonObject o)
    {
        var cmd = S(o, "cmd").ToLowerInvariant();
        Dictionary<string, object?>? extra = null;
        string err = "";
        lock (_lock)
        {
            switch (cmd)
            {
                case "asset-add":
                {
                    var tag = S(o, "tag"); if (tag.Length == 0) tag = _activeTag;
                    if (!_assets.TryGetValue(tag, out var list)) { list = new List<string>(); _assets[tag] = list; }
                    var added = new List<string>(); var skipped = new List<object>(); var warns = new List<string>();
                    foreach (var f in L(o, "files") ?? new List<string>())
                    {
                        if (!File.Exists(f)) { skipped.Add(new { path = f, why = "文件不存在" }); continue; }
                        if (list.Contains(f, StringComparer.OrdinalIgnoreCase)) { skipped.Add(new { path = f, why = "已经在池里" }); continue; }
                        if (!IsVideo(f)) warns.Add(Path.GetFileName(f) + "：扩展名不像视频，照收");
                        list.Add(f); added.Add(Path.GetFileName(f));
                    }
                    if (added.Count > 0 && (!_assets.TryGetValue(_activeTag, out var a0) || a0.Count == 0)) _activeTag = tag;
                    extra = new() { ["asset_add"] = new { tag, added, skipped, warns } };
                    break;
                }
                case "asset-remove":
                {
                    var tag = S(o, "tag"); if (tag.Length == 0) tag = _activeTag;
                    var name = S(o, "name");
                    int n = _assets.TryGetValue(tag, out var list) ? list.RemoveAll(x => string.Equals(Path.GetFileName(x), name, StringComparison.OrdinalIgnoreCase) || string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) : 0;
                    extra = new() { ["asset_remove"] = new { tag, name, removed = n } };
                    break;
                }
                case "ab":
                {
                    if (B(o, "clear") == true) { _bDir = ""; _bExplicit = new(); _bTag = ""; }
                    var track = S(o, "track"); if (track.Length > 0) _abTrack = track;
                    if (o.ContainsKey("dir"))
                    {
                        var d = S(o, "dir");
                        if (d.Length > 0 && !Directory.Exists(d)) { err = "B 目录不存在：" + d; break; }
                        _bDir = d;
                    }
                    var exp = L(o, "b_explicit");
                    if (exp != null) _bExplicit = exp;
                    if (o.ContainsKey("b_tag")) _bTag = S(o, "b_tag");
                    else if (B(o, "once") == true && exp != null && _bTag.Length == 0) _bTag = "detail";
                    var en = B(o, "enable"); if (en.HasValue) _abEnable = en.Value;
                    if (B(o, "ab_slot_label_reset") == true) _slotLabels.Clear();
                    if (o["ab_slot_label_set"] is JsonObject labels)
                        foreach (var kv in labels) { var v = kv.Value is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : ""; _slotLabels[kv.Key] = v; }
                    break;
                }
                case "chroma":
                {
                    var files = L(o, "files"); if (files != null) _chroma = files;
                    var act = B(o, "active"); if (act.HasValue) _chromaActive = act.Value;
                    break;
                }
                case "sticker":
                {
                    var en = B(o, "enable"); if (en.HasValue) _stickerOn = en.Value;
                    break;
                }
                case "sticker-add":
                {
                    var p = S(o, "path");
                    if (p.Length == 0 || !File.Exists(p)) { err = "贴片文件不存在：" + p; break; }
                    if (!_stickers.Contains(p, StringComparer.OrdinalIgnoreCase)) _stickers.Add(p);
                    break;
                }
                case "sticker-clear":
                    _stickers.Clear();
                    break;
                default:
                    return (400, new Dictionary<string, object?> { ["error"] = "不认识的指令：" + cmd });
            }
        }
        if (err.Length > 0) return (200, new Dictionary<string, object?> { ["error"] = err });
        var st = Status();
        if (extra != null) foreach (var kv in extra) st[kv.Key] = kv.Value;
        return (200, st);
    }

    // ---- 待机音频：A 资产池里的素材轮着当「正在放」 ----

    List<string> PoolLocked() => _assets.Values.SelectMany(x => x).Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).ToList();

    object AmbienceNow(string aSpeaking)
    {
        var speaking = aSpeaking.Trim() is "1" or "true";
        lock (_lock)
        {
            var pool = PoolLocked();
            if (pool.Count == 0) return new { ok = true, silent = true, asset_id = "", name = "", url = "", haName = "no_asset", channel = _channel };
            var cur = pool[(int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 % pool.Count)];
            var id = IdOf(cur);
            return new
            {
                ok = true, silent = speaking, asset_id = id, name = Path.GetFileName(cur),
                url = "http://127.0.0.1:" + _port + "/ambience/audio/" + id,
                haName = speaking ? "a_speaking" : "ambience", channel = _channel,
            };
        }
    }

    object AmbiencePool()
    {
        lock (_lock)
        {
            var items = PoolLocked().Select(f => new { asset_id = IdOf(f), name = Path.GetFileName(f), size = new FileInfo(f).Length, url = "http://127.0.0.1:" + _port + "/ambience/audio/" + IdOf(f) }).ToList();
            return new { ok = true, channel = _channel, count = items.Count, items };
        }
    }

    void AmbienceAudio(HttpListenerContext c, string id)
    {
        string? file;
        lock (_lock) file = PoolLocked().FirstOrDefault(f => IdOf(f) == id);
        if (file == null) { Json(c, 404, new Dictionary<string, object?> { ["error"] = "没有这条待机音频：" + id }); return; }
        var bytes = File.ReadAllBytes(file);
        long start = 0, end = bytes.Length - 1;
        var range = c.Request.Headers["Range"] ?? "";
        var partial = false;
        if (range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) && bytes.Length > 0)
        {
            var parts = range[6..].Split('-');
            if (parts.Length == 2)
            {
                if (long.TryParse(parts[0], out var s)) start = s;
                if (long.TryParse(parts[1], out var e)) end = Math.Min(e, bytes.Length - 1);
                if (start <= end && start < bytes.Length) partial = true; else { start = 0; end = bytes.Length - 1; }
            }
        }
        var len = bytes.Length == 0 ? 0 : end - start + 1;
        var ext = Path.GetExtension(file).ToLowerInvariant();
        c.Response.StatusCode = partial ? 206 : 200;
        c.Response.ContentType = ext switch { ".mp3" => "audio/mpeg", ".wav" => "audio/wav", ".ogg" => "audio/ogg", ".aac" => "audio/aac", _ => "audio/mp4" };
        c.Response.Headers["Accept-Ranges"] = "bytes";
        c.Response.Headers["ETag"] = "\"" + id + "-" + bytes.Length + "\"";
        if (partial) c.Response.Headers["Content-Range"] = "bytes " + start + "-" + end + "/" + bytes.Length;
        c.Response.ContentLength64 = len;
        if (len > 0) c.Response.OutputStream.Write(bytes, (int)start, (int)len);
    }
}
