/*
 * Serves the studio's media endpoints: a channel|device|product registry of source folders kept as
 * a JSON file, a listing of one registered folder grouped by track, metadata, thumbnails made with
 * the bundled ffmpeg, byte-range preview streaming, and a chunked upload into the media pool.
 * MediaResolveAny is the single gate that meta, thumb and preview pass through. It admits files
 * under the pool root, known references or folders currently returned by MediaSrcDirs. MediaSrcSet
 * rewrites the registry under _libSrcLock, while MediaSrcAll re-reads the file on every call.
 * Uploads must run init, then chunks in order, then finish; finish drops the session whether or
 * not it succeeds.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace DallaTec.Data;
public static partial class StudioServer
{
    // ── 素材目录登记：通道|设备|产品 → 素材根目录，由展台把当前配置推过来 ──
    // 不靠猜测（猜“哪个文件夹最新”在选新文件夹、起名不一致时会取错盘）。

    private static Dictionary<string, string> MediaSrcAll()
    {
        // The registry is read from disk on every call, with no in-memory copy. A missing file,
        // unreadable JSON or a null result all give an empty case-insensitive dictionary.
        try
        {
            if (!File.Exists(MediaSrcFile)) return new(StringComparer.OrdinalIgnoreCase);
            var d = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(MediaSrcFile, Encoding.UTF8));
            // Re-wrapping with OrdinalIgnoreCase makes lookups ignore case. If the file holds two
            // keys that differ only in case, this constructor throws, and the catch turns the
            // whole registry into an empty one.
            return d == null ? new(StringComparer.OrdinalIgnoreCase) : new(d, StringComparer.OrdinalIgnoreCase);
        }
        catch { return new(StringComparer.OrdinalIgnoreCase); }
    }
    /// <summary>
    /// The key only matches when the parts have the same form MediaSrcSet stores: device and
    /// product passed through Sanitize, channel passed through ChKeyOf. An unregistered key gives
    /// "", never null.
    /// </summary>
    private static string MediaSrcGet(string chn, string dev, string pid)
    {
        var key = chn + "|" + dev + "|" + pid;
        return MediaSrcAll().TryGetValue(key, out var v) ? (v ?? "") : "";
    }
    // POST /api/studio/media/src   body: { channel, device, productId, dir }
    // 展台在选了素材库目录 / 创品 / 切槽位时调一次把路径推过来；dir 为空=清掉登记。
    private static object MediaSrcSet(byte[] body)
    {
        var j = MediaJson(body);
        // Defaults are applied after Sanitize, so a value that sanitizes to nothing also falls
        // back to "phone" or "default".
        var dev = Sanitize(JsStr(j, "device")); if (dev.Length == 0) dev = "phone";
        var pid = Sanitize(JsStr(j, "productId")); if (pid.Length == 0) pid = "default";
        var chn = ChKeyOf(JsStr(j, "channel"));
        // Surrounding quotes are stripped, so a pasted "D:\Media" with its quotes becomes
        // D:\Media.
        var dir = (JsStr(j, "dir") ?? "").Trim().Trim('"');
        if (dir.Length > 0)
        {
            // GetFullPath resolves a relative path against the process's current directory and
            // throws on malformed input, which is reported back instead of being stored.
            try { dir = Path.GetFullPath(dir); } catch { return new { ok = false, msg = "这个路径不合法：" + dir }; }
            if (!Directory.Exists(dir)) return new { ok = false, msg = "找不到这个文件夹：" + dir + "（可能被改名、移动或拔盘）" };
        }
        // The lock keeps two concurrent posts from each reading the old file and overwriting the
        // other's change; readers of the registry do not take it.
        lock (_libSrcLock)
        {
            var all = MediaSrcAll();
            var key = chn + "|" + dev + "|" + pid;
            // An empty dir clears the registration; removing a key that was never there is a
            // no-op.
            if (dir.Length == 0) all.Remove(key); else all[key] = dir;
            try
            {
                Directory.CreateDirectory(PlayerService.Root);
                File.WriteAllText(MediaSrcFile, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            }
            catch (Exception ex) { return new { ok = false, msg = "存不下来：" + ex.Message }; }
        }
        // The reply echoes the normalized key parts, so the caller sees exactly which registry
        // entry was written.
        return new { ok = true, channel = chn, device = dev, productId = pid, dir };
    }
    /// <summary>
    /// Folders that no longer exist, for example on an unplugged drive, are left out. The result is
    /// the allowlist MediaResolveAny checks external paths against.
    /// </summary>
    private static List<string> MediaSrcDirs()
    {
        var r = new List<string>();
        foreach (var v in MediaSrcAll().Values)
            try { if (!string.IsNullOrWhiteSpace(v) && Directory.Exists(v)) r.Add(Path.GetFullPath(v)); } catch { }
        return r;
    }

    // 子文件夹名 → 这一块素材该播的轨道。
    // 只看「含哪个关键词」，不看前缀编号——同一菜谱在多张盘上的子文件夹前缀可能不同（"01_Aroll_处理"/"1a_Aroll_拍摄"）。
    // 无法判定的归 ""（未分类）。
    private static string SrcTrackOf(string dirName)
    {
        // The tests run in order and the first match wins, so "01_Aroll_Broll" goes to "b", and
        // "broll_chroma" goes to "b" rather than "green". "1a_Aroll_拍摄" gives "a".
        var n = (dirName ?? "").ToLowerInvariant();
        if (n.Contains("broll") || n.Contains("b-roll") || n.Contains("b镜头")) return "b";
        if (n.Contains("aroll") || n.Contains("a-roll") || n.Contains("a镜头")) return "a";
        if (n.Contains("绿幕") || n.Contains("overlay") || n.Contains("chroma")) return "green";
        if (n.Contains("贴片") || n.Contains("sticker")) return "sticker";
        return "";
    }
    // 按根目录枚举可放的素材：子文件夹按名字分到各轨，直接放在根下的散文件归「未分类」。
    private static object MediaFilesFromDir(string dir, string dev, string pid, string chn)
    {
        // Directory.GetDirectories is not inside a try here, so a root that vanished after
        // registration throws to the caller.
        var root = Path.GetFullPath(dir);
        var g = new Dictionary<string, List<MediaItem>>(StringComparer.OrdinalIgnoreCase) {
            ["a"] = new(), ["b"] = new(), ["green"] = new(), ["sticker"] = new(), [""] = new() };
        var caption = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            ["a"] = "主画面 · Aroll", ["b"] = "切换面 · Broll", ["green"] = "绿幕 · 叠加", ["sticker"] = "贴片 · 浮层", [""] = "未分类（不能拖）" };
        // Subfolders whose name matches no keyword still get listed, under the "" (unclassified)
        // group.
        foreach (var d in Directory.GetDirectories(root).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            var trk = SrcTrackOf(Path.GetFileName(d));
            IEnumerable<string> files;
            // Only files directly inside each subfolder are listed. A subfolder that cannot be
            // enumerated is skipped without failing the whole listing.
            try { files = Directory.EnumerateFiles(d, "*", SearchOption.TopDirectoryOnly).Where(f => VideoProbe.IsVideoExt(f) || IsImageExt(f)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase); }
            catch { continue; }
            foreach (var f in files)
                try
                {
                    var fi = new FileInfo(f);
                    // dur_ms stays 0 here; the real duration comes later from MediaMeta, which
                    // probes one file on request.
                    g[trk].Add(new MediaItem { full = f, name = fi.Name, size = fi.Length,
                        mtime = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"), is_image = IsImageExt(f), dur_ms = 0, @ref = false });
                    // 时长不在这里探：逐个文件起探测进程太慢，会挡住整个图库。
                }
                catch { }
        }
        // 也保留直接放在根目录的散文件，归「未分类」
        try
        {
            // Loose files at the root always go to "", whatever their name; a failure here only
            // loses the loose files, not the grouped ones.
            foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly).Where(f => VideoProbe.IsVideoExt(f) || IsImageExt(f)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var fi = new FileInfo(f);
                g[""].Add(new MediaItem { full = f, name = fi.Name, size = fi.Length,
                    mtime = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"), is_image = IsImageExt(f), dur_ms = 0L });
            }
        }
        catch { }
        // 只列出盘上确有素材的轨道
        var groups = new List<object>();
        // Groups come out in the fixed order a, b, green, sticker, unclassified, and empty tracks
        // are dropped. Only "b" gets a non-empty track_label.
        foreach (var key in new[] { "a", "b", "green", "sticker", "" })
            if (g[key].Count > 0) groups.Add(new
            {
                track = key, track_label = key == "b" ? "Broll" : "",
                caption = caption[key], items = g[key]
            });
        // productId in the reply is the folder's own name. Trailing separators are trimmed first,
        // so "D:\Media\Dish\" yields "Dish" rather than "".
        var dirName = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return new
        {
            ok = true, device = dev, productId = dirName, channel = chn, dir = root, media_root = root,
            source_bound = true, count = g.Values.Sum(x => x.Count), roll = 0, groups
        };
    }
    /// <summary>收到一个路径⇒能解析到盘上那一份素材吗？（MediaThumb / 预览 / MediaMeta 三个入口共用）
    /// 池内相对路径、池根下的绝对路径、登记过的引用路径、登记过的素材目录下的绝对路径才放行；
    /// 给不出可信路径的一律不给（返回 null）。</summary>
    private static string? MediaResolveAny(string p)
    {
        // 时间线拖出来的卡片 file 本就是池内相对路径(media/...) —— 直接放行。
        var rel = MediaResolveRel(p);
        // A pool-relative path that resolves is accepted before any of the absolute-path rules
        // below are tried.
        if (rel != null) return rel;
        try
        {
            var s = (p ?? "").Trim();
            if (s.Length == 0 || !Path.IsPathRooted(s)) return null;                        // 这条入口只认绝对路径
            var full = Path.GetFullPath(s);
            if (!File.Exists(full)) return null;
            // 媒体池内的文件放行
            var poolRoot = Path.GetFullPath(PlayerService.Root);
            // The separator is appended before the prefix test, so a sibling like "C:\poolX\a.mp4"
            // is not taken as inside "C:\pool".
            if (full.StartsWith(poolRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return full;
            if (MediaRefKnown(full)) return full;                              // 登记簿里有这份引用路径
            // 登记过的素材目录——只认登记过的目录，没登记过的外部路径依旧拒掉。
            foreach (var d in MediaSrcDirs())
                if (full.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return full;
        }
        catch { }
        // Every rejection, including exceptions from malformed paths, ends here as null, which
        // callers turn into a not-found reply.
        return null;
    }
    /// <summary>
    /// 池内相对路径（如 media/X/A/a_001.mp4）→ 盘上原件绝对路径；拒绝越出池根。
    /// </summary>
    private static string? MediaResolveRel(string relRaw)
    {
        try
        {
            var poolRoot = Path.GetFullPath(PlayerService.Root);
            // Backslashes become slashes and leading slashes are dropped, so "/media\X\a.mp4" is
            // treated as the relative path media/X/a.mp4.
            var rel = (relRaw ?? "").Replace('\\', '/').TrimStart('/');
            if (rel.Length == 0) return null;
            // If rel still carries a drive, as in "C:/x.mp4", Combine returns that rooted path
            // unchanged, and the prefix check on the next line rejects it.
            var full = Path.GetFullPath(Path.Combine(poolRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
            // 拒绝越出池根（含 media/../x、绝对路径混入）
            if (!full.StartsWith(poolRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            if (!File.Exists(full)) return null;
            return full;
        }
        catch { return null; }
    }
    // GET /api/studio/media/meta?p=...   返回 { ok, p, name, size, dur_ms, item_ok, is_image, media_url }
    private static object MediaMeta(string p)
    {
        var full = MediaResolveAny(p);
        if (full == null) return new { ok = false, msg = "文件不存在：" + p };
        try
        {
            var fi = new FileInfo(full);
            // Duration is probed on every meta request. Multiplying by 1000 means DurationOf's
            // value is handled as seconds: 12.3456 becomes 12346 ms. item_ok is false for images
            // and for videos whose probe gives 0.
            var dur = VideoProbe.IsVideoExt(full) ? PlayerService.DurationOf(full) : 0.0;   // 只有视频才探时长，其余给 0
            var ext = Path.GetExtension(full);
            return new
            {
                ok = true, p = (p ?? "").TrimStart('/'), name = fi.Name, size = fi.Length,
                dur_ms = (long)Math.Round(dur * 1000), item_ok = dur > 0,
                is_image = IsImageExt(full),
                media_url = "/api/studio/media/thumb?p=" + Uri.EscapeDataString((p ?? "").TrimStart('/')),
            };
        }
        catch (Exception ex) { return new { ok = false, msg = ex.Message }; }
    }
    // GET /api/studio/media/thumb?p=...
    // 图片直接把原件返回；视频用随包 ffmpeg 抽一帧做缩略图，并缓存在数据区。
    private static void MediaThumb(NetworkStream stream, string p)
    {
        var full = MediaResolveAny(p);
        if (full == null) { WriteJson(stream, 404, "Not Found", new { ok = false, msg = "文件不存在" }); return; }
        try
        {
            // Images are sent whole, with their bytes read fully into memory, and are never cached
            // as thumbnails.
            if (IsImageExt(full)) { WriteBytes(stream, 200, "OK", File.ReadAllBytes(full), "image/" + ImageCt(full)); return; }
            var cache = Path.Combine(AppDb.DataDir, "thumbs");
            Directory.CreateDirectory(cache);
            var fi = new FileInfo(full);
            // 缓存键带路径、大小、修改时间和版本号 v2：文件一变就换键
            var key = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(full + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|v2"))).ToLowerInvariant();
            var jpg = Path.Combine(cache, key + ".jpg");
            // A cached jpg skips ffmpeg entirely. Two simultaneous requests for the same new file
            // can both start ffmpeg, and "-y" lets the later one overwrite.
            if (!File.Exists(jpg))
            {
                var ff = Path.Combine(AppContext.BaseDirectory, "player", "ffmpeg", "ffmpeg.exe");
                if (!File.Exists(ff)) { WriteJson(stream, 501, "Not Implemented", new { ok = false, msg = "没有随包 ffmpeg，出不了缩略图" }); return; }
                // 在 0.2s 处抽一帧，缩到 180 宽
                using var proc = Process.Start(new ProcessStartInfo { FileName = ff, UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true,
                    ArgumentList = { "-y", "-ss", "0.2", "-i", full, "-frames:v", "1", "-vf", "scale=180:-2", "-q:v", "7", jpg } });
                // stderr is drained so ffmpeg cannot stall on a full pipe. ReadToEnd returns only
                // when ffmpeg closes stderr, normally at exit, so the 20-second cap applies after
                // that. stdout is redirected but never read.
                if (proc != null) { try { proc.StandardError.ReadToEnd(); } catch { } proc.WaitForExit(20000); }
            }
            // Success is judged only by whether the jpg now exists, not by ffmpeg's exit code.
            if (File.Exists(jpg)) WriteBytes(stream, 200, "OK", File.ReadAllBytes(jpg), "image/jpeg", "Cache-Control: max-age=300\r\n");
            else WriteJson(stream, 500, "Error", new { ok = false, msg = "ffmpeg 没抽出帧（文件可能损坏）" });
        }
        catch (Exception ex) { WriteJson(stream, 500, "Error", new { ok = false, msg = ex.Message }); }
    }
    // GET /api/studio/media/preview?p=...
    // 粗剪台里点素材：把原件直接流过去给 <video> 播（支持 Range 拖进度）
    private static void MediaPreview(NetworkStream stream, string p, string? range)
    {
        var full = MediaResolveAny(p);
        if (full == null) { WriteJson(stream, 404, "Not Found", new { ok = false, msg = "文件不存在" }); return; }
        try
        {
            var fi = new FileInfo(full);
            // Without a Range header the whole file is sent with 200. For an empty file end is -1,
            // so len is 0 and only headers go out.
            long start = 0, end = fi.Length - 1;
            var partial = false;
            // For a 1000-byte file, "bytes=200-" gives start 200 and end 999: 206 with
            // Content-Range bytes 200-999/1000 and 800 bytes of body.
            if (!string.IsNullOrWhiteSpace(range) && Regex.Match(range, @"bytes=(\d*)-(\d*)") is { Success: true } m)
            {
                partial = true;
                if (m.Groups[1].Value.Length > 0 && long.TryParse(m.Groups[1].Value, out var s)) start = s;
                if (m.Groups[2].Value.Length > 0 && long.TryParse(m.Groups[2].Value, out var e)) end = e;
                // An end past the file is clamped: "bytes=0-5000" on 1000 bytes becomes 0-999.
                if (end >= fi.Length) end = fi.Length - 1;
                // An impossible range falls back to the whole file but still answers 206, with a
                // Content-Range covering every byte.
                if (start > end || start < 0) { start = 0; end = fi.Length - 1; }
            }
            var len = end - start + 1;
            // 手写响应头，再把原件按块流出去
            var head = new StringBuilder();
            head.Append(partial ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
            head.Append("Content-Type: ").Append(MediaPreviewCt(full)).Append("\r\n");
            head.Append("Content-Length: ").Append(len).Append("\r\n");
            head.Append("Accept-Ranges: bytes\r\n");
            if (partial) head.Append("Content-Range: bytes ").Append(start).Append('-').Append(end).Append('/').Append(fi.Length).Append("\r\n");
            head.Append("Cache-Control: private, max-age=60\r\n");
            // The connection is closed after each response, so each seek in the player opens a new
            // request.
            head.Append("Connection: close\r\n\r\n");
            var hb = Encoding.UTF8.GetBytes(head.ToString());
            stream.Write(hb, 0, hb.Length);
            // FileShare.ReadWrite lets the file be streamed while another process still has it
            // open for writing.
            using var fsrc = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            fsrc.Seek(start, SeekOrigin.Begin);
            var buf = new byte[262144]; long remain = len;
            while (remain > 0)
            {
                // Reads are capped at the remaining byte count, so at most len bytes follow the
                // header, matching Content-Length. The loop stops early if the file turns out
                // shorter.
                int n = fsrc.Read(buf, 0, (int)Math.Min(buf.Length, remain));
                if (n <= 0) break;
                stream.Write(buf, 0, n); remain -= n;
            }
            stream.Flush();
        }
        catch { /* 预览中断（换镜头/切视频）就忽略，不影响主流程 */ }
    }
    private static string MediaPreviewCt(string full)
    {
        var e = Path.GetExtension(full).ToLowerInvariant();
        // Unlisted extensions fall back to application/octet-stream.
        return e switch
        {
            ".mp4" or ".m4v" => "video/mp4", ".mov" => "video/quicktime", ".webm" => "video/webm", ".mkv" => "video/x-matroska",
            ".avi" => "video/x-msvideo", ".m2ts" or ".ts" => "video/mp2t", ".flv" => "video/x-flv", ".wmv" => "video/x-ms-wmv",
            ".mpg" or ".mpeg" => "video/mpeg", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp",
            ".gif" => "image/gif", ".bmp" => "image/bmp", _ => "application/octet-stream",
        };
    }
    // ---------- 大文件上传：分块 + 进度 + 校验 ----------
    // 临时分片放在数据区的 uploads 目录
    private static string UploadTempDir => Path.Combine(AppDb.DataDir, "uploads");
    // 按轨道决定落到素材池里的哪个子目录；返回 (素材池根, 目标目录)
    private static (string root, string target) MediaTargetDir(string channel, string device, string productId, string track, string tag)
    {
        // Device, product and tag are sanitized here, so upload init can store them raw. Example:
        // track "b" with an empty tag lands in root/B/default.
        var dev = Sanitize(string.IsNullOrWhiteSpace(device) ? "phone" : device);
        var pid = Sanitize(string.IsNullOrWhiteSpace(productId) ? "default" : productId);
        var root = MediaPoolRoot(channel, dev, pid);
        var safeTag = Sanitize(string.IsNullOrWhiteSpace(tag) ? "default" : tag);
        var trk = (track ?? "").ToLowerInvariant();
        // Any unrecognized track, including an empty one, goes to A.
        var sub = trk switch
        {
            "a" => "A",                                                            // A 轨
            "b" => Path.Combine("B", safeTag),                                    // B 轨按标签分子目录
            "green" or "overlay" or "overlays" => "overlays",                     // 绿幕进 overlays/
            "sticker" or "png" => "stickers",                                      // 贴片进 stickers/
            _ => "A",
        };
        return (root, Path.Combine(root, sub));
    }
    // POST /api/studio/media/upload/init  body: { channel, device, productId, track, tag, name, size, sha256 }
    // 开一个上传会话：建空的临时分片文件，返回 uploadId 和分片大小。
    private static object MediaUploadInit(byte[] body)
    {
        try
        {
            var j = MediaJson(body);
            // The Id is a GUID in "N" form, 32 hex digits with no dashes, which is also the temp
            // file name.
            var job = new MediaUploadJob
            {
                Id = Guid.NewGuid().ToString("N"),
                Channel = (JsStr(j, "channel").Trim().Length > 0 ? JsStr(j, "channel").Trim() : "C1"),
                Device = (JsStr(j, "device").Trim().Length > 0 ? JsStr(j, "device").Trim() : "phone"),
                ProductId = (JsStr(j, "productId").Trim().Length > 0 ? JsStr(j, "productId").Trim() : "default"),
                Track = (JsStr(j, "track").Trim().Length > 0 ? JsStr(j, "track").Trim().ToLowerInvariant() : "a"),  // 缺省=A轨
                Tag = JsStr(j, "tag").Trim(),
                Name = JsStr(j, "name").Trim(),
                Sha256 = JsStr(j, "sha256").Trim().ToLowerInvariant(),
            };
            // size is taken only when it is a JSON number; otherwise Size keeps its initial value.
            // A Size of 0 turns off the size checks in chunk and finish.
            if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty("size", out var szEl) && szEl.ValueKind == JsonValueKind.Number) job.Size = szEl.GetInt64();
            if (job.Name.Length == 0) job.Name = "upload_" + DateTime.UtcNow.Ticks + ".mp4";
            // The upper bound is 4 GiB, that is 4294967296 bytes; exactly that size is still
            // allowed.
            if (job.Size < 0 || job.Size > 4L * 1024 * 1024 * 1024) return new { ok = false, msg = "文件大小超出范围（0 ~ 4GB）" };
            Directory.CreateDirectory(UploadTempDir);
            job.Temp = Path.Combine(UploadTempDir, job.Id + ".part");
            // The empty file exists from the start, so the first chunk can append to it and finish
            // can find it even when no chunk ever arrived.
            using (new FileStream(job.Temp, FileMode.Create, FileAccess.Write)) { }          // 先建空文件
            // The new job is registered before the cleanup pass. Expired sessions are only swept
            // when someone starts a new upload.
            UploadJobs[job.Id] = job;
            // 顺手清掉过期会话（超过 6 小时的）
            foreach (var old in UploadJobs.Values.Where(x => (DateTime.UtcNow - x.At).TotalHours > 6).ToList())
            {
                UploadJobs.TryRemove(old.Id, out _);
                try { if (File.Exists(old.Temp)) File.Delete(old.Temp); } catch { }
            }
            // chunk is a suggested 8 MiB; chunk calls accept any non-empty size within the
            // declared total.
            return new { ok = true, uploadId = job.Id, chunk = 8 * 1024 * 1024, name = job.Name, size = job.Size };
        }
        catch (Exception ex) { return new { ok = false, msg = ex.Message }; }
    }
    // POST /api/studio/media/upload/chunk?uploadId=...    body = 原始分片字节（二进制，比 base64 省 33%），顺序追加进临时文件
    private static object MediaUploadChunk(string query, byte[] body)
    {
        try
        {
            var qq = ParseQuery(query);
            var id = (Q(qq, "uploadId") ?? "").Trim();
            // A session that finish has already removed, or that the cleanup pass has swept, lands
            // here.
            if (!UploadJobs.TryGetValue(id, out var job)) return new { ok = false, msg = "上传会话不存在（或已过期）" };
            if (body == null || body.Length == 0) return new { ok = false, msg = "分片是空的" };
            // With Size 10 MiB and 8 MiB received, a further 8 MiB chunk is refused and nothing is
            // written.
            if (job.Size > 0 && job.Received + body.Length > job.Size) return new { ok = false, msg = "分片超出声明大小（" + job.Received + "+" + body.Length + " > " + job.Size + "）" };
            // Chunks carry no offset and are simply appended in arrival order. The client must
            // send them one at a time, in order, and must not resend one that was accepted.
            using (var fs = new FileStream(job.Temp, FileMode.Append, FileAccess.Write, FileShare.Read))
                fs.Write(body, 0, body.Length);
            // Received grows only after a successful write, so a failed write leaves the count
            // matching the file.
            job.Received += body.Length;
            return new { ok = true, received = job.Received, size = job.Size };
        }
        catch (Exception ex) { return new { ok = false, msg = ex.Message }; }
    }
    // POST /api/studio/media/upload/finish?uploadId=...
    // 大小对齐 → sha256 校验 → 按轨道落到目标目录；素材池里已有内容相同的文件就复用它，不再多存一份。
    private static object MediaUploadFinish(string query)
    {
        var qq = ParseQuery(query);
        var id = (Q(qq, "uploadId") ?? "").Trim();
        // The session is removed first, so a retried finish fails, and any failure below means
        // starting over with init.
        if (!UploadJobs.TryRemove(id, out var job)) return new { ok = false, msg = "上传会话不存在（或已过期）" };
        try
        {
            if (!File.Exists(job.Temp)) return new { ok = false, msg = "临时文件不见了，请重传" };
            var got = new FileInfo(job.Temp).Length;
            if (job.Size > 0 && got != job.Size) return new { ok = false, msg = "大小不一致：收到 " + got + " / 声明 " + job.Size };
            var actualSha = Sha256File(job.Temp);
            // The hash is checked only when the client declared one; the computed hash is still
            // needed for deduplication.
            if (job.Sha256.Length > 0 && !string.Equals(actualSha, job.Sha256, StringComparison.OrdinalIgnoreCase))
                return new { ok = false, msg = "内容校验失败（传输中被改动过）" };
            var (root, target) = MediaTargetDir(job.Channel, job.Device, job.ProductId, job.Track, job.Tag);
            Directory.CreateDirectory(target);
            // 去重：素材池里已有同样内容的文件就直接用它
            if (Directory.Exists(root))
                foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                    if (VideoProbe.IsVideoExt(f) || IsImageExt(f))
                        if (string.Equals(Sha256Cached(f), actualSha, StringComparison.OrdinalIgnoreCase))
                        {
                            try { File.Delete(job.Temp); } catch { }
                            // Paths are reported relative to PlayerService.Root with forward
                            // slashes, the form MediaResolveRel accepts back.
                            var existRel = Path.GetRelativePath(PlayerService.Root, f).Replace(Path.DirectorySeparatorChar, '/');
                            return new { ok = true, dup = true, name = Path.GetFileName(f), p = existRel, msg = "库里已经有同一个文件（内容完全一致），没有重复存一份" };
                        }
            var safe = Sanitize(job.Name);
            var dest = Path.Combine(target, safe);
            int n = 1;
            // Name clashes get a counter before the extension: clip.mp4, then clip_1.mp4,
            // clip_2.mp4.
            while (File.Exists(dest)) { dest = Path.Combine(target, Path.GetFileNameWithoutExtension(safe) + "_" + n + Path.GetExtension(safe)); n++; }
            File.Move(job.Temp, dest, true);
            // 刚算过的 sha256 直接记进缓存，省掉下次再算一遍
            MediaHashCache[dest] = (new FileInfo(dest).Length, new FileInfo(dest).LastWriteTimeUtc, actualSha);
            var rel = Path.GetRelativePath(PlayerService.Root, dest).Replace(Path.DirectorySeparatorChar, '/');
            var dur = VideoProbe.IsVideoExt(dest) ? PlayerService.DurationOf(dest) : 0.0;
            return new { ok = true, dup = false, p = rel, name = Path.GetFileName(dest), size = (long)new FileInfo(dest).Length,
                         dur_ms = (long)Math.Round(dur * 1000), track = job.Track, tag = job.Tag };
        }
        catch (Exception ex)
        {
            // On an exception the partial file is removed; the session was already dropped, so
            // nothing of this upload is left.
            try { if (File.Exists(job.Temp)) File.Delete(job.Temp); } catch { }
            return new { ok = false, msg = ex.Message };
        }
    }
    // GET /api/studio/media/state：向该通道的播放器要状态，连不上就给离线形态
    private static object MediaState(string channel)
    {
        // A port of 0 or below means no player is known for the channel, and the offline shape is
        // returned without any network call.
        var port = ResolvePlayerPort(channel);
        if (port <= 0) return MediaStateOffline(channel);
        var st = MediaGetJson(port, "/status");
        // A player that is unreachable or gives no JSON also gets the offline shape rather than an
        // error.
        if (!st.HasValue) return MediaStateOffline(channel);
        return MediaStateShape(st.Value, port, channel);
    }
}
