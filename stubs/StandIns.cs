// 替身总入口：代替程序要连的外部服务器（授权云、机构后台、大模型、算力中转/TTS、问答节点、训练节点、
// 话术中转、更新源、NAS）。一个只绑 127.0.0.1 的 HttpListener，按路径分给各个替身；答案都按请求现算。
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DallaTec.Stubs;

public static class StandIns
{
    /// <summary>在 127.0.0.1:port 上起全部替身；dataDir 放音色、样片、NAS 包和各替身的存档。Dispose 即停。</summary>
    public static IDisposable Start(int port, string dataDir)
    {
        var h = new StandInHost(port, dataDir);
        h.Start();
        return h;
    }
}

sealed class StandInHost : IDisposable
{
    readonly HttpListener _l = new();
    readonly Ctx _ctx;
    volatile bool _stop;

    public StandInHost(int port, string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        _ctx = new Ctx(Path.GetFullPath(dataDir), "http://127.0.0.1:" + port);
        _l.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    public void Start()
    {
        _l.Start();
        new Thread(Loop) { IsBackground = true, Name = "stand-ins" }.Start();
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

    void Serve(HttpListenerContext c)
    {
        try
        {
            var r = Req.From(c.Request);
            Resp resp;
            try { resp = Route(r); }
            catch (Exception ex) { resp = Resp.Json(new { ok = false, error = ex.GetType().Name + ": " + ex.Message }, 500); }
            c.Response.KeepAlive = false;   // 空闲的长连接会被监听器掐掉，程序的共用 HttpClient 会偶发失败；每次答完就关
            resp.Write(c.Response);
        }
        catch { }
        finally { try { c.Response.Close(); } catch { } }
    }

    Resp Route(Req r)
    {
        var p = r.Path;
        if (p.StartsWith("/api/wb/")) return Licence.Wb(r);
        if (p.StartsWith("/api/org/")) return Licence.Org(r);
        if (p.EndsWith("/chat/completions")) return ChatModel.Handle(r);
        if (p.Contains("/script/")) { var s = ScriptRelay.Handle(r, _ctx); if (s != null) return s; }
        if (p.StartsWith("/update/")) return NasStore.UpdateFeed(r);
        if (p.EndsWith("/live_framework.json")) return NasStore.Framework(r, _ctx);
        if (p.StartsWith("/api/audio/pack/")) { var w = NasStore.WarmPack(r, _ctx); if (w != null) return w; }
        // 算力中转前缀 /api/compute/relay 之后的路径和直连节点一样
        var rp = p.StartsWith("/api/compute/relay") ? p["/api/compute/relay".Length..] : p;
        if (rp.Length == 0) rp = "/";
        if (rp.StartsWith("/node/learn/qa/")) return QaNode.Handle(r, rp, _ctx);
        var cr = ComputeRelay.Handle(r, rp, _ctx);
        if (cr != null) return cr;
        if (p == "/" && r.Method is "GET" or "HEAD")
            return Resp.Json(new { ok = true, name = "DallaTec stand-ins", @base = _ctx.Base, data = _ctx.Dir });
        return NasStore.Store(r, _ctx);
    }

    public void Dispose()
    {
        _stop = true;
        try { _l.Stop(); _l.Close(); } catch { }
    }
}

/// <summary>各替身共用：数据目录、对外地址。</summary>
sealed class Ctx(string dir, string @base)
{
    public string Dir { get; } = dir;
    public string Base { get; } = @base;
    public string Sub(string name) { var d = Path.Combine(Dir, name); Directory.CreateDirectory(d); return d; }
}

sealed class Req
{
    public string Method = "GET";
    public string Path = "/";
    public Dictionary<string, string> Query = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
    public byte[] Body = [];
    JsonElement? _json;

    public static Req From(HttpListenerRequest q)
    {
        var r = new Req { Method = q.HttpMethod.ToUpperInvariant(), Path = Uri.UnescapeDataString(q.Url?.AbsolutePath ?? "/") };
        foreach (var k in q.QueryString.AllKeys) if (k != null) r.Query[k] = q.QueryString[k] ?? "";
        foreach (var k in q.Headers.AllKeys) if (k != null) r.Headers[k] = q.Headers[k] ?? "";
        using var ms = new MemoryStream();
        if (q.HasEntityBody) q.InputStream.CopyTo(ms);
        r.Body = ms.ToArray();
        return r;
    }

    public string Q(string k) => Query.TryGetValue(k, out var v) ? v : "";
    public string H(string k) => Headers.TryGetValue(k, out var v) ? v : "";
    public string Text => Encoding.UTF8.GetString(Body);

    /// <summary>请求体按 JSON 读；不是 JSON 时是 Undefined。</summary>
    public JsonElement Json
    {
        get
        {
            if (_json.HasValue) return _json.Value;
            try { using var d = JsonDocument.Parse(Body); _json = d.RootElement.Clone(); }
            catch { _json = default(JsonElement); }
            return _json.Value;
        }
    }

    public string S(string k) => J.Str(Json, k);

    /// <summary>multipart/form-data 里名为 name 的那一段：(文件名, 字节)。</summary>
    public (string file, byte[] data)? Part(string name)
    {
        var ct = H("Content-Type");
        var bi = ct.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
        if (bi < 0) return null;
        var boundary = "--" + ct[(bi + 9)..].Split(';')[0].Trim().Trim('"');
        var bb = Encoding.ASCII.GetBytes(boundary);
        int pos = IndexOf(Body, bb, 0);
        while (pos >= 0)
        {
            int start = pos + bb.Length + 2;
            int next = IndexOf(Body, bb, start);
            if (next < 0 || start >= Body.Length) break;
            int headEnd = IndexOf(Body, "\r\n\r\n"u8.ToArray(), start);
            if (headEnd < 0 || headEnd > next) break;
            var head = Encoding.UTF8.GetString(Body, start, headEnd - start);
            if (head.Contains("name=\"" + name + "\"", StringComparison.OrdinalIgnoreCase) ||
                head.Contains("name=" + name + ";", StringComparison.OrdinalIgnoreCase) ||
                head.Contains("name=" + name + "\r", StringComparison.OrdinalIgnoreCase))
            {
                // .NET 的 MultipartFormDataContent 对非 ASCII 文件名发 filename="=?utf-8?B?…?=" 加 filename*=utf-8''…，取后者
                var fx = System.Text.RegularExpressions.Regex.Match(head, "filename\\*=utf-8''([^;\r\n]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var fm = System.Text.RegularExpressions.Regex.Match(head, "filename=\"?([^\";\r\n]+)\"?");
                int dataStart = headEnd + 4, dataEnd = next - 2;
                var data = Body[dataStart..Math.Max(dataStart, dataEnd)];
                return (fx.Success ? Uri.UnescapeDataString(fx.Groups[1].Value) : fm.Success ? fm.Groups[1].Value : name, data);
            }
            pos = next;
        }
        return null;
    }

    static int IndexOf(byte[] hay, byte[] needle, int from)
    {
        for (int i = Math.Max(0, from); i <= hay.Length - needle.Length; i++)
        {
            int k = 0;
            while (k < needle.Length && hay[i + k] == needle[k]) k++;
            if (k == needle.Length) return i;
        }
        return -1;
    }
}

sealed class Resp
{
    public int Status = 200;
    public string ContentType = "application/json; charset=utf-8";
    public byte[] Body = [];
    /// <summary>流式输出（SSE）：给了它就边写边发。</summary>
    public Action<Stream>? Stream;

    public static readonly JsonSerializerOptions Opts = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static Resp Json(object o, int status = 200) =>
        new() { Status = status, Body = JsonSerializer.SerializeToUtf8Bytes(o, Opts) };

    public static Resp Bytes(byte[] b, string ct, int status = 200) => new() { Status = status, ContentType = ct, Body = b };

    public void Write(HttpListenerResponse w)
    {
        w.StatusCode = Status;
        w.ContentType = ContentType;
        if (Stream != null)
        {
            w.SendChunked = true;
            Stream(w.OutputStream);
            return;
        }
        w.ContentLength64 = Body.Length;
        if (Body.Length > 0) w.OutputStream.Write(Body, 0, Body.Length);
    }
}

/// <summary>JSON 小工具。</summary>
static class J
{
    public static string Str(JsonElement e, string k)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v)) return "";
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
            _ => ""
        };
    }

    public static double Num(JsonElement e, string k, double def)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v)) return def;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        return v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), out var d) ? d : def;
    }

    public static bool Bool(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) &&
        (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && v.GetString() is "1" or "true"));

    public static JsonElement Obj(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Object ? v : default;

    public static IEnumerable<JsonElement> Arr(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray() : [];

    public static T Load<T>(string path, T def)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? def : def; }
        catch { return def; }
    }

    public static void Save(string path, object o) =>
        File.WriteAllText(path, JsonSerializer.Serialize(o, new JsonSerializerOptions(Resp.Opts) { WriteIndented = true }));

    public static string Sha256(byte[] b) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(b)).ToLowerInvariant();

    /// <summary>文件名里不安全的字符换成 _。</summary>
    public static string SafeName(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in (s ?? "").Trim()) sb.Append("\\/:*?\"<>|\0".IndexOf(ch) >= 0 || ch < ' ' ? '_' : ch);
        var t = sb.ToString().Trim().Trim('.');
        return t.Length == 0 ? "file" : t;
    }

    public static bool IsWav(byte[] b) =>
        b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'A' && b[10] == 'V' && b[11] == 'E';

    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
