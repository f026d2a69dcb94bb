// 替身：更新源（/update/*.json，报的就是正在跑的版本 → 没有更新）、框架配置（*/live_framework.json，从文件夹读）、
// NAS 暖场包（/api/audio/pack/manifest、/api/audio/pack/file：清单和文件来自数据目录 nas/，带 sha256），
// 以及 NAS 上的话术包存取：其余路径 PUT/POST 存下、GET 取回、对集合 GET 列出、DELETE 删掉。
//
// 存取规则（话术包同步照这个约定说话）：
//   路径末段是 submit/upload/push/save/put/pull/get/download/list/status 之类动作词时去掉它，剩下的是「集合」；
//   条目名取 query 的 id/key/pack_id/name，或 JSON 体里的 pack_id/id/key/name；
//   PUT /集合/条目 直接按末段做条目名。GET 集合（或 list 动作）列出 {ok, items[{id, bytes, sha256, version, updated_at}]}。
using System.Text;
using System.Text.Json;

namespace DallaTec.Stubs;

/// <summary>
/// UpdateFeed echoes the caller's version and packs major.minor.patch into versionCode (1.2.3 gives
/// 1002003), so it never reports anything newer. Framework returns framework/live_framework.json,
/// or 404 when that file is absent. WarmPack lists the .wav files under nas/scope/voice with their
/// sha256 hashes. Its version is the newest file write time, and items come back empty once since
/// reaches that version. Its file route refuses keys that resolve outside nas. For any other path
/// WarmPack returns null. Store keeps each body under store/ with a .meta sidecar whose version
/// rises by one per write, and all Store work runs under a single lock.
/// </summary>
static class NasStore
{
    static readonly object Lk = new();

    // ---------- 更新源 ----------

    /// <summary>清单里的版本取自请求的 current / version / v 参数（即正在跑的版本），所以永远「没有更新」。</summary>
    public static Resp UpdateFeed(Req r)
    {
        var cur = r.Q("current");
        if (cur.Length == 0) cur = r.Q("version");
        if (cur.Length == 0) cur = r.Q("v");
        var parts = cur.Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).Concat([0, 0, 0]).ToArray();
        var code = parts[0] * 1000000 + parts[1] * 10000 + parts[2];
        return Resp.Json(new
        {
            version = cur.Length > 0 ? cur : "0.0.0", versionCode = code, force = false, minSupported = 0,
            url = "", mirror = "", sha256 = "", size = 0, notes = "没有新版本"
        });
    }

    // ---------- 框架配置 ----------

    public static Resp Framework(Req r, Ctx c)
    {
        var f = Path.Combine(c.Sub("framework"), "live_framework.json");
        if (!File.Exists(f)) return Resp.Json(new { ok = false, error = "替身的 framework 文件夹里没有 live_framework.json" }, 404);
        return Resp.Bytes(File.ReadAllBytes(f), "application/json; charset=utf-8");
    }

    // ---------- 暖场包 ----------

    /// <summary>nas/warm/&lt;voice&gt;/&lt;stem&gt;.wav → key warm/voice/stem.wav；nas/product/&lt;voice&gt;/&lt;eid&gt;/&lt;stem&gt;.wav → key product/voice/eid/stem.wav。</summary>
    public static Resp? WarmPack(Req r, Ctx c)
    {
        var root = c.Sub("nas");
        if (r.Path.EndsWith("/manifest"))
        {
            var scope = r.Q("scope").Length > 0 ? r.Q("scope") : "warm";
            var voice = J.SafeName(r.Q("voice").Length > 0 ? r.Q("voice") : "default");
            if (scope is not ("warm" or "product")) return Resp.Json(new { error_code = "E_PARAM", error = "scope 只能是 warm / product" }, 400);
            var dir = Path.Combine(root, scope, voice);
            var files = Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, "*.wav", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal).ToList()
                : [];
            // 版本号 = 最新文件的修改时间（秒）；请求的 since 不旧于它就回空清单
            var version = files.Count == 0 ? 0 : (int)files.Max(f => new DateTimeOffset(File.GetLastWriteTimeUtc(f)).ToUnixTimeSeconds());
            int.TryParse(r.Q("since"), out var since);
            var items = since > 0 && since >= version ? [] : files.Select(f =>
            {
                var key = Path.GetRelativePath(root, f).Replace('\\', '/');
                var b = File.ReadAllBytes(f);
                var stem = Path.GetFileNameWithoutExtension(f);
                var cat = stem.Contains('_') ? stem[..stem.IndexOf('_')] : stem;
                return new { key, category = cat, priority = 0, sha256 = J.Sha256(b), bytes = b.LongLength, url = "/api/audio/pack/file?key=" + Uri.EscapeDataString(key) };
            }).ToList();
            return Resp.Json(new { version, scope, voice, items });
        }
        if (r.Path.EndsWith("/file"))
        {
            var key = r.Q("key").Replace('\\', '/').Trim('/');
            var full = Path.GetFullPath(Path.Combine(root, key));
            if (key.Length == 0 || !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
                return Resp.Json(new { error_code = "E_NOT_FOUND", error = "NAS 上没有 " + key }, 404);
            return Resp.Bytes(File.ReadAllBytes(full), "audio/wav");
        }
        return null;
    }

    // ---------- 通用存取（话术包） ----------

    static readonly HashSet<string> Verbs = new(StringComparer.OrdinalIgnoreCase)
        { "submit", "upload", "push", "save", "put", "pull", "get", "download", "list", "status", "fetch", "sync" };

    sealed class Meta
    {
        public int version { get; set; }
        public long updated_at { get; set; }
        public string content_type { get; set; } = "";
    }

    public static Resp Store(Req r, Ctx c)
    {
        var segs = r.Path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Select(J.SafeName).ToList();
        if (segs.Count == 0) return Resp.Json(new { ok = false, error = "路径为空" }, 404);
        var verb = Verbs.Contains(segs[^1]) ? segs[^1].ToLowerInvariant() : "";
        if (verb.Length > 0) segs.RemoveAt(segs.Count - 1);
        var id = FirstOf(r.Q("id"), r.Q("key"), r.Q("pack_id"), r.Q("packId"), r.Q("name"),
                         J.Str(r.Json, "pack_id"), J.Str(r.Json, "packId"), J.Str(r.Json, "id"), J.Str(r.Json, "key"), J.Str(r.Json, "name"));
        var root = c.Sub("store");
        lock (Lk)
        {
            var colDir = Path.Combine(root, Path.Combine(segs.ToArray()));
            switch (r.Method)
            {
                case "PUT" or "POST":
                    if (id.Length == 0 && r.Method == "PUT" && verb.Length == 0 && segs.Count > 1) { id = segs[^1]; segs.RemoveAt(segs.Count - 1); colDir = Path.GetDirectoryName(colDir)!; }
                    if (id.Length == 0) id = J.Sha256(r.Body)[..12];
                    Directory.CreateDirectory(colDir);
                    var f = Path.Combine(colDir, J.SafeName(id));
                    var meta = J.Load(f + ".meta", new Meta());
                    File.WriteAllBytes(f, r.Body);
                    meta.version++;
                    meta.updated_at = J.NowMs;
                    meta.content_type = r.H("Content-Type");
                    J.Save(f + ".meta", meta);
                    return Resp.Json(new { ok = true, id, path = "/" + string.Join('/', segs) + "/" + J.SafeName(id), bytes = r.Body.Length, sha256 = J.Sha256(r.Body), meta.version, meta.updated_at });
                case "GET" or "HEAD":
                    if (id.Length > 0 && verb != "list")
                        return Item(Path.Combine(colDir, J.SafeName(id)), id);
                    if (verb.Length == 0 && File.Exists(colDir) && !colDir.EndsWith(".meta"))
                        return Item(colDir, segs[^1]);
                    if (Directory.Exists(colDir))
                        return Resp.Json(new { ok = true, items = List(colDir) });
                    return verb == "list" ? Resp.Json(new { ok = true, items = Array.Empty<object>() })
                                          : Resp.Json(new { ok = false, error_code = "E_NOT_FOUND", error = "没有 " + r.Path }, 404);
                case "DELETE":
                    var del = id.Length > 0 ? Path.Combine(colDir, J.SafeName(id)) : colDir;
                    if (!File.Exists(del)) return Resp.Json(new { ok = false, error_code = "E_NOT_FOUND", error = "没有 " + r.Path }, 404);
                    File.Delete(del);
                    File.Delete(del + ".meta");
                    return Resp.Json(new { ok = true, id = Path.GetFileName(del) });
            }
        }
        return Resp.Json(new { ok = false, error = "不支持 " + r.Method }, 405);
    }

    static Resp Item(string f, string id)
    {
        if (!File.Exists(f)) return Resp.Json(new { ok = false, error_code = "E_NOT_FOUND", error = "没有 " + id }, 404);
        var meta = J.Load(f + ".meta", new Meta());
        var b = File.ReadAllBytes(f);
        var ct = meta.content_type.Length > 0 ? meta.content_type
            : b.Length > 0 && (b[0] == '{' || b[0] == '[') ? "application/json; charset=utf-8" : "application/octet-stream";
        return Resp.Bytes(b, ct);
    }

    static List<object> List(string dir) =>
        Directory.EnumerateFiles(dir).Where(f => !f.EndsWith(".meta")).OrderBy(x => x, StringComparer.Ordinal).Select(f =>
        {
            var b = File.ReadAllBytes(f);
            var m = J.Load(f + ".meta", new Meta());
            return (object)new { id = Path.GetFileName(f), bytes = b.LongLength, sha256 = J.Sha256(b), m.version, m.updated_at };
        }).ToList();

    static string FirstOf(params string[] xs) => xs.Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0) ?? "";
}
