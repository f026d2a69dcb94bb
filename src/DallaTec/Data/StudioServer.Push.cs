/*
 * Pushes audio and vibration commands to phones and proxies the local player, as part of the
 * studio HTTP server. Push methods build a ControlItem and append it to the shared ControlQueue,
 * which is trimmed to two minutes after each append; pushed audio is first copied into a temporary
 * folder that ServeTempAudio then serves by URL. The ambience proxies pick a player port from the
 * request's channel and forward over loopback, rewriting or passing through what comes back. The
 * remaining helpers report and clear on-disk caches and hash the category and script tables into a
 * revision string.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DallaTec.Data;

public static partial class StudioServer
{
    // 向本机播放端 /status 查询当前 channel；查询失败返回 null。
    private static string? TryGetPlayerChannel(int port)
    {
        try
        {
            // Any network or JSON failure is caught below and yields null, while a reply that has
            // no channel property yields an empty string, so callers can tell "player unreachable"
            // apart from "player has no channel".
            string j = ProbeHttp.GetStringAsync($"http://127.0.0.1:{port}/status").GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(j);
            return doc.RootElement.TryGetProperty("channel", out var c) ? (c.GetString() ?? "") : "";
        }
        catch { return null; }
    }

    // /console 的「本机缓存」面板——统计各缓存目录的文件数与大小，附数据盘剩余/总空间。
    private static object LocalCacheStat()
    {
        var items = new List<object>();
        long total = 0;
        int count = 0;
        // The fourth tuple flag is not used for counting here and is only passed through to the
        // panel as bad.
        foreach (var (name, kind, rel, bad) in LocalCacheDirs)
        {
            string dir = Path.Combine(AppDb.DataDir, rel);
            long sz = 0;
            int n = 0;
            try
            {
                if (Directory.Exists(dir))
                    foreach (var fp in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        // A file that vanishes or cannot be read between enumeration and FileInfo
                        // is skipped, so the totals count only the files that could be measured.
                        try { sz += new FileInfo(fp).Length; n++; } catch { }
                    }
            }
            catch { }
            total += sz;
            count += n;
            items.Add(new { name, kind, path = dir, bytes = sz, files = n, bad });
        }
        long free = 0, cap = 0;
        try
        {
            // If the data directory has no root, C: is tried instead; any failure leaves both disk
            // figures at 0 rather than failing the whole report.
            var di = new DriveInfo(Path.GetPathRoot(AppDb.DataDir) ?? "C:\\");
            free = di.AvailableFreeSpace;
            cap = di.TotalSize;
        }
        catch { }
        return new { ok = true, at = DateTime.Now.ToString("HH:mm:ss"), totalBytes = total, totalFiles = count, diskFree = free, diskTotal = cap, items };
    }

    // 只清允许清理的目录；seg 目录里 60 分钟内写过的文件视为正在使用，跳过不删。
    // 删不掉的文件记下前 8 个文件名作样本，最后附上清理后的快照。
    private static object LocalCacheClear(string reason)
    {
        long freed = 0;
        int n = 0, skipped = 0;
        var sample = new List<string>();
        foreach (var (name, kind, rel, keep) in LocalCacheDirs)
        {
            // The fourth tuple flag decides deletability, so entries with it false are listed by
            // LocalCacheStat but never touched.
            if (!keep) continue;                                           // 只显示，不删
            string dir = Path.Combine(AppDb.DataDir, rel);
            if (!Directory.Exists(dir)) continue;
            List<string> files;
            // The list is materialised before any deletion so that removing files does not disturb
            // a live directory enumeration.
            try { files = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).ToList(); }
            catch { continue; }
            foreach (var fp in files)
            {
                try
                {
                    if (name == "seg")                                     // 进行中的句子不删
                    {
                        var mt = new FileInfo(fp).LastWriteTimeUtc;
                        // For example, a seg file last written 59 minutes ago is counted in
                        // skippedActive and kept, while one written 61 minutes ago is deleted.
                        if ((DateTime.UtcNow - mt).TotalMinutes < 60) { skipped++; continue; }
                    }
                    // The size is read before deleting so freed only grows for files that were
                    // actually removed; a failed delete falls into the catch and adds nothing.
                    long sz = new FileInfo(fp).Length;
                    File.Delete(fp);
                    freed += sz;
                    n++;
                }
                catch
                {
                    if (sample.Count < 8)
                        try { sample.Add(Path.GetFileName(fp)); } catch { }
                }
            }
        }
        // The stat snapshot is taken after deletion, so its totals show what remains on disk.
        return new { ok = true, at = DateTime.Now.ToString("HH:mm:ss"), reason, freedBytes = freed, deleted = n, skippedActive = skipped, sample, stat = LocalCacheStat() };
    }

    // 把 /ambience/* 的 JSON 请求代理到本机播放端，原样返回。
    // 没找到播放端或请求失败时回 ok=false，前端据此静音。
    private static void ProxyAmbienceJson(NetworkStream stream, string playerPath, string query)
    {
        var qs = ParseQuery(query);
        string ch = (Q(qs, "channel") ?? "").Trim();
        int port = ResolvePlayerPort(ch);
        // Even with no player the reply is HTTP 200 with ok=false, so the client reads the body
        // rather than treating it as a transport error.
        if (port <= 0) { WriteJson(stream, 200, "OK", new { ok = false, silent = true, url = "", haName = "no_player" }); return; }
        string url = $"http://127.0.0.1:{port}{playerPath}{(ch.Length > 0 ? "?channel=" + Uri.EscapeDataString(ch) : "")}";
        // The first parameter decides the separator; when the channel is empty, a_speaking starts
        // the query with a question mark instead.
        if (qs.TryGetValue("a_speaking", out var sp) && sp.Trim().Length > 0)   // first-speak 回灌给播放端
            url += (url.Contains('?') ? "&" : "?") + "a_speaking=" + Uri.EscapeDataString(sp.Trim());
        try
        {
            string j = ProxyHttp.GetStringAsync(url).GetAwaiter().GetResult();
            if (playerPath == "/ambience/now")
            {
                // 播放端给的音频地址只在它自己的 loopback 上有效，改写成本服务的局域网地址，设备才能直接拉取。
                var node = System.Text.Json.Nodes.JsonNode.Parse(j);
                // Only an object reply that has a non-empty asset_id gets its url replaced; any
                // other shape passes through unchanged.
                if (node is System.Text.Json.Nodes.JsonObject jo)
                {
                    var aid = jo["asset_id"]?.GetValue<string>() ?? "";
                    if (aid.Length > 0)
                        jo["url"] = $"http://{LocalIp()}:{_port}/api/studio/ambience/audio/{Uri.EscapeDataString(aid)}?channel={Uri.EscapeDataString(ch)}";
                }
                // The serialised node replaces the raw text only when parsing produced a node;
                // otherwise the player's original text is sent.
                j = node?.ToJsonString() ?? j;
            }
            WriteBytes(stream, 200, "OK", Encoding.UTF8.GetBytes(j), "application/json");
        }
        catch (Exception ex) { WriteJson(stream, 200, "OK", new { ok = false, silent = true, url = "", haName = "player_unreachable", note = ex.Message }); }
    }

    // 待机正文音频（/ambience/audio/<asset_id>）的纯字节代理：透传 Range，
    // Content-Type、Content-Range 与 ETag 原样带回。
    private static void ProxyAmbienceAudio(NetworkStream stream, string id, string query, string? range)
    {
        var qs = ParseQuery(query);
        int port = ResolvePlayerPort((Q(qs, "channel") ?? "").Trim());
        // Unlike the JSON proxy, a missing player here returns a real 404, and an upstream failure
        // returns 502.
        if (port <= 0) { WriteJson(stream, 404, "Not Found", new { ok = false, haName = "no_player" }); return; }
        string url = $"http://127.0.0.1:{port}/ambience/audio/{Uri.EscapeDataString(id)}";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // Forwarding the client's Range lets the player answer with 206 and a partial body,
            // which is relayed as is.
            if (!string.IsNullOrWhiteSpace(range)) req.Headers.TryAddWithoutValidation("Range", range);
            using var resp = ProxyHttp.Send(req, HttpCompletionOption.ResponseHeadersRead);
            // The whole upstream body is read into memory before any bytes are written back to the
            // device.
            var bytes = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            int code = (int)resp.StatusCode;
            // When the player sends no content type, audio/mp4 is assumed.
            var ct = resp.Content.Headers.ContentType?.MediaType ?? "audio/mp4";
            var extra = new StringBuilder();
            extra.Append("Accept-Ranges: bytes\r\n");
            if (resp.Content.Headers.ContentRange is not null) extra.Append($"Content-Range: {resp.Content.Headers.ContentRange}\r\n");
            if (resp.Headers.ETag is not null) extra.Append($"ETag: {resp.Headers.ETag.Tag}\r\n");
            // The player's status code is relayed; only 206 gets the reason Partial Content and
            // every other code is sent with OK.
            WriteBytes(stream, code, code == 206 ? "Partial Content" : "OK", bytes, ct, extra.ToString());
        }
        catch (Exception ex) { WriteJson(stream, 502, "Bad Gateway", new { ok = false, haName = "player_unreachable", note = ex.Message }); }
    }

    private static void PruneControlQueue()
    {
        // Removal stops at the first head item newer than 120 seconds, so later items are never
        // inspected; this relies on items being appended in roughly increasing At order.
        var floor = DateTime.UtcNow.AddSeconds(-120);
        while (ControlQueue.TryPeek(out var head) && head.At < floor)
            ControlQueue.TryDequeue(out _);
    }

    /// <summary>
    /// Reads the beat number from ids shaped like s, digits, underscore: "s12_intro" gives 12,
    /// while "s_x", "s5" and "s123_a" give 0, the last because the running value passes 99.
    /// </summary>
    private static int BeatOfId(string id)
    {
        if (string.IsNullOrEmpty(id) || id[0] != 's') return 0;
        int i = 1, beat = 0;
        while (i < id.Length && char.IsDigit(id[i]))
        {
            beat = beat * 10 + (id[i] - '0');
            i++;
            if (beat > 99) return 0;
        }
        if (i == 1 || i >= id.Length || id[i] != '_') return 0;
        // A parsed beat still counts only when it lies between 1 and QaUncoveredMax inclusive.
        if (beat < 1 || beat > QaUncoveredMax) return 0;
        return beat;
    }

    private static bool Enqueue(string kind, string id)
        => Enqueue(kind, id, null, "");

    private static bool Enqueue(string kind, string id, string? url, string channel, string targetDev = "", string track = "", string nick = "", string question = "")
    {
        // Dropping happens only when the target resolves to Miss and ShouldDropUnresolved agrees;
        // in that case nothing is queued and false tells the caller.
        if (ResolveTarget(channel, targetDev).Item1 == ResolveKind.Miss && ShouldDropUnresolved())
            return false;                  // 认不出目标：不造孤儿播放
        // With no explicit url, the item points at this server's /api/studio/audio route for the
        // id, and only play items carry a beat taken from the id.
        var item = new ControlItem
        {
            Seq = Interlocked.Increment(ref _seq),
            At = DateTime.UtcNow,
            Kind = kind,
            Id = id,
            Url = url ?? $"http://{LocalIp()}:{_port}/api/studio/audio/{Uri.EscapeDataString(id)}",
            Channel = ResolveChannel(channel),
            TargetDev = (targetDev ?? "").Trim(),   // 支持指定设备
            Track = (track ?? "").Trim(),
            Nick = SpokenNick(nick),                // 候选人点名
            Question = (question ?? "").Trim(),     // 题干原文
            Beat = kind == "play" ? BeatOfId(id) : 0,
        };
        ControlQueue.Enqueue(item);
        // Pruning runs after each append, so the queue never holds items older than two minutes
        // beyond the next push.
        PruneControlQueue();
        return true;
    }

    // 台词里的候选人名先经 NicknameGuard.ForPrompt 转成可读形式；为空或出错时用原输入。
    public static string SpokenNick(string nick)
    {
        var raw = (nick ?? "").Trim();
        if (raw.Length == 0) return "";
        try { var pinyin = NicknameGuard.ForPrompt(raw); return pinyin.Length > 0 ? pinyin : raw; }
        catch { return raw; }
    }

    // 纯英文名只保留前 3 个字母；含其他字符的名字原样返回。
    public static string EnglishNameCut(string nick)
    {
        var raw = (nick ?? "").Trim();
        if (raw.Length <= 3) return raw;
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))) return raw;
        }
        return raw[..3];
    }

    // 推送的临时音频存放目录。
    private static string TempAudioDir => Path.Combine(AppDb.DataDir, "studio_tmp_audio");

    // pad 是纯振动指令，按目标通道/设备入队。
    public static object PushPad(string channel, string device = "")
    {
        try
        {
            string dev = (device ?? "").Trim();
            string ch = (channel ?? "").Trim();
            // A phone key given as the channel is treated as the device, and the channel is
            // cleared so that resolution targets that phone.
            if (IsPhoneKey(ch))
            {
                if (dev.Length == 0) dev = ch;
                ch = "";
            }
            var (rk, mdev) = ResolveTarget(ch, dev);
            // An explicit device keeps the push alive even when resolution misses; only
            // device-less misses are counted in _droppedPushes and refused.
            if (rk == ResolveKind.Miss && ShouldDropUnresolved() && dev.Length == 0)
            {
                Interlocked.Increment(ref _droppedPushes);
                return new { ok = false, error = "认不出目标通道，已丢弃（避免多台手机一起垫）", dropped = _lastResolveMiss, delivered = LiveChannels().Count };
            }
            var item = new ControlItem
            {
                Seq = Interlocked.Increment(ref _seq),
                At = DateTime.UtcNow,
                Kind = "pad",
                Id = "",
                Url = "",
                Channel = mdev,
                TargetDev = dev,
                Track = "interact",
            };
            ControlQueue.Enqueue(item);
            PruneControlQueue();
            return new { ok = true, kind = "pad", id = "", channel = mdev, device = dev, track = "interact", delivered = LivePhones(), matched = rk != ResolveKind.Miss, phones = LivePhones(), hit = rk != ResolveKind.Miss };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    // 把音频文件复制到临时目录，经 HTTP 托管并按目标通道入队，供手机领取播放。
    // idPrefix 非空时用它作文件名前缀；visual 是可选的 JSON 串；beat 为伴读节拍（0=非伴读）。
    public static object PushAudioFile(string fullPath, string channel = "", string device = "",
        string idPrefix = "", string track = "", string nick = "", string question = "", string visual = "", int beat = 0)
    {
        if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
            return new { ok = false, error = "音频文件不存在" };
        try
        {
            string dir = TempAudioDir;
            Directory.CreateDirectory(dir);
            // Expired temporary files are cleared before the new copy is added, so the folder only
            // keeps files from roughly the last ten minutes.
            PruneTempAudio(dir);
            string ext = Path.GetExtension(fullPath);
            if (string.IsNullOrEmpty(ext)) ext = ".wav";
            var tag = TagOf(fullPath);
            // Without a prefix, a source named "reply_01.wav" yields an id like rt_reply_ plus
            // HHmmssfff, an underscore, eight hex digits and .wav, which KindOfId later reads back
            // as reply.
            string id = (string.IsNullOrEmpty(idPrefix) ? ("rt_" + (tag.Length > 0 ? tag + "_" : "")) : idPrefix)
                        + DateTime.Now.ToString("HHmmssfff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext;
            string dest = Path.Combine(dir, id);
            File.Copy(fullPath, dest, overwrite: true);
            // Stamping the copy with the current time makes the ten-minute age in PruneTempAudio
            // count from the push, not from the source file's own write time.
            try { File.SetLastWriteTimeUtc(dest, DateTime.UtcNow); } catch { }
            string url = $"http://{LocalIp()}:{_port}/api/studio/audio/tmp/{Uri.EscapeDataString(id)}";
            string dev = (device ?? "").Trim();
            string ch = (channel ?? "").Trim();
            if (IsPhoneKey(ch))
            {
                if (dev.Length == 0) dev = ch;
                ch = "";
            }
            var (rk, mdev) = ResolveTarget(ch, dev);
            if (rk == ResolveKind.Miss && ShouldDropUnresolved() && dev.Length == 0)
            {
                Interlocked.Increment(ref _droppedPushes);
                // The copy made above is removed when the push is refused, so refused pushes leave
                // no hosted file behind.
                try { File.Delete(dest); } catch { }
                return new { ok = false, error = "认不出目标通道，已丢弃（避免多台手机一起播）", dropped = _lastResolveMiss, delivered = LiveChannels().Count };
            }
            var item = new ControlItem
            {
                Seq = Interlocked.Increment(ref _seq),
                At = DateTime.UtcNow,
                Kind = "play",
                Id = id,
                Url = url,
                Channel = mdev,
                TargetDev = dev,                                       // 指定设备播放
                Track = (track ?? "").Trim(),
                Nick = SpokenNick(nick),                               // 候选人点名
                Question = (question ?? "").Trim(),                   // 题干原文
                Visual = (visual ?? "").Trim(),                        // 视觉层（JSON）
                Beat = beat,                                           // 伴读节拍
            };
            // Unlike the short Enqueue overload, this path checks resolution itself and keeps the
            // caller's beat instead of deriving it from the id.
            ControlQueue.Enqueue(item);
            PruneControlQueue();
            return new { ok = true, id, url, channel = mdev, device = dev, track = (track ?? "").Trim(), visual = (visual ?? "").Trim(), delivered = LivePhones(), matched = rk != ResolveKind.Miss, phones = LivePhones(), hit = rk != ResolveKind.Miss };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    // 按 id 前缀判段位：非 rt_ 为曲库，rt_ 下认 reply/say/announce
    private static string KindOfId(string? id)
    {
        var s = id ?? "";
        // Ordinal, case-sensitive checks: "rt_Reply_x" and any other unrecognised rt_ id yield an
        // empty kind.
        if (!s.StartsWith("rt_", StringComparison.Ordinal)) return "lib";
        if (s.StartsWith("rt_reply_", StringComparison.Ordinal)) return "reply";
        if (s.StartsWith("rt_say_", StringComparison.Ordinal)) return "say";
        if (s.StartsWith("rt_announce_", StringComparison.Ordinal)) return "announce";
        return "";
    }

    // 文件名首段（下划线前、纯字母）为 reply/say/announce 时作为标签，其余为空。
    private static string TagOf(string? path)
    {
        try
        {
            var stem = Path.GetFileNameWithoutExtension(path ?? "");
            var idx = stem.IndexOf('_');
            // An underscore at position 0 or no underscore at all gives no tag; "Reply_1.mp3"
            // gives "reply", and "re1_x.wav" gives none because of the digit.
            if (idx <= 0) return "";
            var p = stem[..idx];
            foreach (var ch in p) if (!char.IsLetter(ch)) return "";
            return p.ToLowerInvariant() switch { "reply" => "reply", "say" => "say", "announce" => "announce", _ => "" };
        }
        catch { return ""; }
    }

    // 临时音频自清：10 分钟前的删掉（拉取是即点即播，不需要留）
    private static void PruneTempAudio(string dir)
    {
        try
        {
            var floor = DateTime.UtcNow.AddMinutes(-10);
            // Only the top level is scanned, and each file's failure is ignored so one locked file
            // does not stop the rest.
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly))
                try { if (File.GetLastWriteTimeUtc(f) < floor) File.Delete(f); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Expects a lowercased extension with its dot, as ServeTempAudio passes it; unknown extensions
    /// are served as generic binary.
    /// </summary>
    private static string AudioContentType(string ext) => ext switch
    {
        ".mp3" => "audio/mpeg",
        ".m4a" => "audio/mp4",
        ".flac" => "audio/flac",
        ".ogg" => "audio/ogg",
        ".wav" => "audio/wav",
        ".aac" => "audio/aac",
        ".wma" => "audio/x-ms-wma",
        _ => "application/octet-stream",
    };

    // 托管临时音频（/api/studio/audio/tmp/<filename>）—— 必须防目录穿越：只认 studio_tmp_audio 下的文件
    private static void ServeTempAudio(NetworkStream stream, string path)
    {
        var rel = Uri.UnescapeDataString(path.Substring("/api/studio/audio/tmp/".Length));
        var baseDir = Path.GetFullPath(TempAudioDir);
        // Backslash-free relative parts are normalised against the base directory, so a name such
        // as "../x" resolves outside it and fails the prefix check below.
        var full = Path.GetFullPath(Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar)));
        // The prefix includes the trailing separator, so a sibling folder whose name merely starts
        // with studio_tmp_audio does not match.
        if (!full.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(full))
        {
            WriteJson(stream, 404, "Not Found", new { ok = false, error = "temp audio not found" });
            return;
        }
        try
        {
            var data = File.ReadAllBytes(full);
            // The X-Sha1 header carries a hash of the served file computed by Sha1Of.
            WriteBytes(stream, 200, "OK", data, AudioContentType(Path.GetExtension(full).ToLowerInvariant()), $"X-Sha1: {Sha1Of(full)}\r\n");
        }
        catch (Exception ex) { WriteJson(stream, 500, "Error", new { ok = false, error = ex.Message }); }
    }

    /// <summary>
    /// Builds one pipe-separated line per category and per script, each table ordered by id, and
    /// returns the lowercase hex SHA-1 of the text, so any change in those columns changes the
    /// revision; any failure returns an empty string.
    /// </summary>
    private static string SyncRev()
    {
        try
        {
            var sb = new StringBuilder();
            using var conn = AppDb.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT id,name,grp,COALESCE(sort,0),COALESCE(auto_kind,''),COALESCE(enabled,1) FROM categories ORDER BY id";
                using var r = cmd.ExecuteReader();
                while (r.Read()) sb.Append(r.GetInt64(0)).Append('|').Append(r.IsDBNull(1) ? "" : r.GetString(1)).Append('|').Append(r.IsDBNull(2) ? "" : Convert.ToString(r.GetValue(2))).Append('|').Append(r.GetInt64(3)).Append('|').Append(r.IsDBNull(4) ? "" : Convert.ToString(r.GetValue(4))).Append('|').Append(r.IsDBNull(5) ? 1 : r.GetInt64(5)).Append('\n');
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT id,category_id,name FROM scripts ORDER BY id";
                using var r = cmd.ExecuteReader();
                while (r.Read()) sb.Append(r.GetInt64(0)).Append('|').Append(r.GetInt64(1)).Append('|').Append(r.IsDBNull(2) ? "" : r.GetString(2)).Append('\n');
            }
            using var sha = System.Security.Cryptography.SHA1.Create();
            return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
        }
        catch { return ""; }
    }
}
