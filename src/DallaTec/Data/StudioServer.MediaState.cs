/*
 * Summarizes what a media player channel holds in its A and B pools, chroma files and stickers,
 * reading either its live JSON status or, when the channel has no player, the stored reference
 * records. The live summary also checks the player's B pool against a disk record.
 * PushRefsToPlayer replays those stored records to a player on a background task: it waits for
 * /status to answer, then posts each category in rounds until RefsPushedTo finds every B file
 * present. MediaAb forwards B-pool label and enable changes and returns the settled shape, and
 * MediaLibrary lists pool folders on disk. Reference records are keyed "channel|device|product",
 * and MediaHashCache is shared by the hash helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;


// ==================================================================
// StudioServer 播放资源侧（/media/* 那一整簇）。
// ==================================================================
namespace DallaTec.Data;

public static partial class StudioServer
{
    // 池子实际装了什么（读播放器状态里的 ab / assets / chroma / sticker_items），
    // 再与磁盘记录比对，看 B 池是否已按记录推送到位。
    private static object MediaStateShape(JsonElement st, int port, string channel)
    {
        // Each lookup checks ValueKind first, because TryGetProperty throws on a non-object
        // element. A missing or non-object status leaves asset and assets as default elements
        // (ValueKind Undefined), so the later checks on them simply fail instead of throwing.
        JsonElement asset = (st.ValueKind == JsonValueKind.Object && st.TryGetProperty("ab", out var _a)) ? _a : default;
        JsonElement assets = (st.ValueKind == JsonValueKind.Object && st.TryGetProperty("assets", out var _b)) ? _b : default;
        string bDir = JsStr(asset, "b_dir").Trim();
        string bTag = JsStr(asset, "b_tag").Trim();
        var bExpl = new List<string>();
        // Only non-empty trimmed strings are kept from b_explicit, and repeats are not removed
        // here, unlike the chroma and sticker lists below.
        if (asset.ValueKind == JsonValueKind.Object && asset.TryGetProperty("b_explicit", out var _be) && _be.ValueKind == JsonValueKind.Array)
            foreach (var it in _be.EnumerateArray()) { if (it.ValueKind == JsonValueKind.String) { var s = it.GetString()?.Trim() ?? ""; if (s.Length > 0) bExpl.Add(s); } }
        int pool = (asset.ValueKind == JsonValueKind.Object && asset.TryGetProperty("pool", out var _p) && _p.ValueKind == JsonValueKind.Number) ? _p.GetInt32() : 0;
        int count = (assets.ValueKind == JsonValueKind.Object && assets.TryGetProperty("count", out var _c) && _c.ValueKind == JsonValueKind.Number) ? _c.GetInt32() : 0;
        var slots = MediaSlots(bDir, st);
        // The pool size reported to the client is fixed at 3, the same figure the offline answer
        // uses.
        const int poolSize = 3;
        var refd = new List<string>();
        string sel = ""; bool active = false;
        if (st.ValueKind == JsonValueKind.Object && st.TryGetProperty("chroma", out var chroma) && chroma.ValueKind == JsonValueKind.Object)
        {
            // Chroma files are de-duplicated with List.Contains, which compares case-sensitively:
            // "Key.png" and "key.png" both stay.
            if (chroma.TryGetProperty("files", out var _f) && _f.ValueKind == JsonValueKind.Array)
                foreach (var it in _f.EnumerateArray())
                    if (it.ValueKind == JsonValueKind.String) { var s = it.GetString()?.Trim() ?? ""; if (s.Length > 0 && !refd.Contains(s)) refd.Add(s); }
            sel = JsStr(chroma, "selected").Trim();
            // Active is true only for a JSON true; false, a missing key or any other kind gives
            // false.
            active = chroma.TryGetProperty("active", out var _a2) && _a2.ValueKind == JsonValueKind.True;
        }
        var stk = new List<string>();
        if (st.ValueKind == JsonValueKind.Object && st.TryGetProperty("sticker_items", out var _si) && _si.ValueKind == JsonValueKind.Array)
            foreach (var it in _si.EnumerateArray())
            {
                // A sticker item may be a bare string or an object. For an object, the first
                // string among src, file and name wins, in that order. For example,
                // {"src":5,"file":"a.png","name":"x"} yields "a.png".
                string src = "";
                if (it.ValueKind == JsonValueKind.String) src = it.GetString() ?? "";
                else if (it.ValueKind == JsonValueKind.Object)
                {
                    if (it.TryGetProperty("src", out var _s) && _s.ValueKind == JsonValueKind.String) src = _s.GetString() ?? "";
                    else if (it.TryGetProperty("file", out var _f2) && _f2.ValueKind == JsonValueKind.String) src = _f2.GetString() ?? "";
                    else if (it.TryGetProperty("name", out var _n) && _n.ValueKind == JsonValueKind.String) src = _n.GetString() ?? "";
                }
                src = src.Trim();
                if (src.Length > 0 && !stk.Contains(src)) stk.Add(src);
            }
        // The disk record counts as pushed only when it is connected and its B dir and tag match
        // the player's, ignoring case, and both explicit lists form the same set. So a disk tag
        // "Detail" still matches a player tag "detail".
        var (diskDir, diskExpl, diskTag, diskConn) = MediaDiskCfg(port);
        bool diskPushed = diskConn
            && string.Equals(diskDir, bDir, StringComparison.OrdinalIgnoreCase)
            && string.Equals(diskTag, bTag, StringComparison.OrdinalIgnoreCase)
            && MediaSameSet(diskExpl, bExpl);
        // The live answer always says connected; disk.chroma just mirrors whether the disk record
        // was connected.
        return new
        {
            connected = true,
            channel,
            donor = new { tag = JsStr(assets, "tag").Trim(), count, asset = JsStr(st, "asset").Trim(), asset_name = JsStr(st, "asset_name").Trim() },
            ab = new { enable = asset.ValueKind == JsonValueKind.Object && asset.TryGetProperty("enable", out var _e2) && _e2.ValueKind == JsonValueKind.True,
                b_dir = bDir, b_tag = bTag, b_explicit = bExpl, pool = pool, slots = slots, pool_size = poolSize, pool_restored = (asset.ValueKind == JsonValueKind.Object && asset.TryGetProperty("pool_restored", out var _pr) && _pr.ValueKind == JsonValueKind.Number) ? _pr.GetInt32() : 0 },
            chroma = new { files = refd, selected = sel, active = active, count = refd.Count },
            sticker = new { files = stk, count = stk.Count },
            disk = new { ab = diskPushed, chroma = diskConn },
        };
    }

    // 通道离线时仍要答得出——把引用读表里**真实记录过的源**摆出来。
    // 它们是按 通道/设备/产品 归属记录的。
    private static object MediaStateOffline(string channel)
    {
        // uniq keeps first-seen order, skips empty paths and drops case-insensitive repeats, so
        // ["X.mp4","x.mp4",""] becomes ["X.mp4"].
        List<string> uniq(List<MediaRef> xs)
        {
            var o = new List<string>();
            foreach (var r in xs) if (r.path.Length > 0 && !o.Contains(r.path, StringComparer.OrdinalIgnoreCase)) o.Add(r.path);
            return o;
        }
        // ChKeyOf turns unknown channels into C1, and the "C1|" prefix match below then gathers
        // records of every device and product under that channel.
        var ch = ChKeyOf(channel);
        var lb = new List<MediaRef>(); var lc = new List<MediaRef>(); var lk = new List<MediaRef>(); var ls = new List<MediaRef>();
        try
        {
            foreach (var kv in MediaRefAll())
            {
                // Track "b" records go to lc, which feeds the B explicit list and slots. "green"
                // goes to the chroma list and "sticker" to stickers. Every other track, including
                // "a" or an empty one, lands in lb, which feeds the donor.
                if (!kv.Key.StartsWith(ch + "|", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var r in kv.Value)
                    if (r.track == "b") lc.Add(r);
                    else if (r.track == "green") lk.Add(r);
                    else if (r.track == "sticker") ls.Add(r);
                    else lb.Add(r);
            }
        }
        catch { }
        var ablist = uniq(lb);
        var chromafl = uniq(lc);
        var keyfl = uniq(lk);
        var stkfl = uniq(ls);
        // B 轨按标签归成槽位，无标签的归到「_兜底」；每槽满 3 个算就绪。
        var toks = new List<string>();
        // Slots follow first-seen tag order. For example, B records tagged "hero", "hero" and ""
        // give the slots "hero" with count 2 and "_兜底" with count 1, and neither reaches the need
        // of 3.
        foreach (var r in lc) { var t = (r.tag ?? "").Trim(); if (t.Length == 0) t = "_兜底"; if (!toks.Contains(t, StringComparer.OrdinalIgnoreCase)) toks.Add(t); }
        var slots = new List<object>();
        foreach (var tok in toks)
        {
            int cnt = lc.Count(r => ((r.tag ?? "").Trim().Length == 0 ? "_兜底" : r.tag.Trim()) == tok);
            slots.Add(new { tag = tok, char_id = tok, count = cnt, need = 3, ready = cnt >= 3, pool_path = "", error = "" });
        }
        // Offline, the donor asset is the last recorded non-B path and the chroma selection is the
        // first green file. Both disk flags are reported true, and pool equals the number of
        // slots.
        return new
        {
            connected = true, channel, offline = true,
            donor = new { tag = "_兜底", count = ablist.Count, asset = ablist.Count > 0 ? ablist[^1] : "", asset_name = ablist.Count > 0 ? Path.GetFileName(ablist[^1]) : "" },
            ab = new { enable = true, b_dir = "", b_tag = "", b_explicit = chromafl, pool = slots.Count, slots, pool_size = 3, pool_restored = 0 },
            chroma = new { files = keyfl, selected = keyfl.Count > 0 ? keyfl[0] : "", active = true, count = keyfl.Count },
            sticker = new { files = stkfl, count = stkfl.Count },
            disk = new { ab = true, chroma = true },
        };
    }

    // 推回播放器——从磁盘记录把资料端的状态重发一遍。
    // 播放器在稍后才起来也能补回：最多等 20 秒端口应答，再推 4 轮、间隔 1.5 秒，B 池到位即停。
    private static void PushRefsToPlayer(string channel)
    {
        try
        {
            // The channel key is normalized once and captured, so the background task below
            // resolves the same port key as the record filter.
            string ch = ChKeyOf(channel);
            var la = new List<string>(); var lb = new List<string>(); var lg = new List<string>(); var ls = new List<string>();
            // The B tag starts as "detail" and is overwritten by each non-empty B tag met, so with
            // several tags only the last one seen is sent.
            string bTag = "detail";
            try
            {
                foreach (var kv in MediaRefAll())
                {
                    if (!kv.Key.StartsWith(ch + "|", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var r in kv.Value)
                    {
                        if (r.track == "b") { lb.Add(r.path); var t = (r.tag ?? "").Trim(); if (t.Length > 0) bTag = t; }
                        else if (r.track == "green") lg.Add(r.path);
                        else if (r.track == "sticker") ls.Add(r.path);
                        else if (r.track == "a") la.Add(r.path);
                    }
                }
            }
            catch { }
            // The lists are filled before the task starts and are only read afterwards, and the
            // caller returns at once without waiting for the player.
            Task.Run(() =>
            {
                try
                {
                    int port = 0;
                    // 40 tries with 500 ms sleeps give roughly 20 seconds plus request time. The
                    // loop stops early once a positive port answers /status.
                    for (int i = 0; i < 40; i++)
                    {
                        port = ResolvePlayerPort(ch);
                        if (port > 0 && MediaGetJson(port, "/status").HasValue) break;
                        Thread.Sleep(500);
                    }
                    // Only a non-positive port ends the work here; a positive port whose /status
                    // never answered still receives the pushes.
                    if (port <= 0) return;
                    // Round 0 posts immediately and later rounds wait 1.5 seconds first, so there
                    // are at most 4 rounds. Each round re-sends every non-empty category.
                    for (int round = 0; round < 4; round++)
                    {
                        if (round > 0) Thread.Sleep(1500);
                        if (la.Count > 0) MediaPostJson(port, new { action = "asset-add", tag = "_兜底", files = la });
                        if (lb.Count > 0) MediaPostJson(port, new { action = "ab", src = WorkbenchShelfKey, b_dir = "", b_explicit = lb, b_tag = bTag, ab_enable = true });
                        if (lg.Count > 0) MediaPostJson(port, new { action = "chroma", files = lg, active = true });
                        if (ls.Count > 0)
                        {
                            // Stickers are compared trimmed and case-insensitively with what the
                            // player already shows. Sticker mode is switched on, and only the
                            // missing sources are added, only when something is missing.
                            var have = StickerSrcsIn(port);
                            var missing = ls.Where(x => !have.Contains(x.Trim())).ToList();
                            if (missing.Count > 0) MediaPostJson(port, new { action = "sticker", enable = true });
                            foreach (var p in missing) MediaPostJson(port, new { action = "sticker-add", src = p });
                        }
                        // With no B records there is nothing to verify, so a single round is all
                        // that runs. Otherwise the loop stops as soon as the player lists every B
                        // file.
                        if (lb.Count == 0) return;
                        if (RefsPushedTo(port, lb)) return;
                    }
                }
                catch { }
            });
        }
        catch { }
    }

    // 播放器当前已挂的贴纸源（读 /status 的 sticker_items[].src）。
    private static HashSet<string> StickerSrcsIn(int port)
    {
        // Any failure or unexpected status shape returns the set collected so far, usually empty.
        // Because membership ignores case, "A.png" matches "a.png".
        var o = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var resp = MediaGetJson(port, "/status");
            if (resp == null) return o;
            var st = resp.Value;
            if (st.ValueKind != JsonValueKind.Object) return o;
            if (!st.TryGetProperty("sticker_items", out var items) || items.ValueKind != JsonValueKind.Array) return o;
            foreach (var it in items.EnumerateArray())
                if (it.ValueKind == JsonValueKind.Object && it.TryGetProperty("src", out var s) && s.ValueKind == JsonValueKind.String)
                    o.Add((s.GetString() ?? "").Trim());
        }
        catch { }
        return o;
    }

    // B 池是否已全部到位（读 /status 的 cfg.ab_b_files）。
    private static bool RefsPushedTo(int port, List<string> want)
    {
        // This is true only when every wanted path, trimmed, appears in cfg.ab_b_files. An empty
        // wanted list returns true, and extra files on the player do not matter.
        try
        {
            var resp = MediaGetJson(port, "/status");
            if (resp == null) return false;
            var st = resp.Value;
            if (st.ValueKind != JsonValueKind.Object) return false;
            if (!st.TryGetProperty("cfg", out var cfg) || cfg.ValueKind != JsonValueKind.Object) return false;
            if (!cfg.TryGetProperty("ab_b_files", out var files) || files.ValueKind != JsonValueKind.Array) return false;
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in files.EnumerateArray())
                if (it.ValueKind == JsonValueKind.String) have.Add((it.GetString() ?? "").Trim());
            foreach (var w in want)
                if (!have.Contains((w ?? "").Trim())) return false;
            return true;
        }
        catch { return false; }
    }

    private static string ChCn(string ch)
    {
        // Channels C1 to C4 map to their display names for error text, and anything else gets a
        // generic wording.
        return (ch ?? "").Trim().ToUpperInvariant() switch { "C1" => "一号机", "C2" => "二号机", "C3" => "三号机", "C4" => "四号机", _ => "这一路" };
    }

    // ==================================================================
    // 换 B 池：把请求里的槽位标签、重置、开关透传给播放器，等状态落定后回报池子形状。
    // ==================================================================
    private static object MediaAb(byte[] body)
    {
        var req = MediaJson(body);
        // An empty channel defaults to C1, but the port is resolved from this trimmed value
        // without ChKeyOf normalization.
        string ch = JsStr(req, "channel").Trim(); if (ch == "") ch = "C1";
        int port = ResolvePlayerPort(ch);
        if (port <= 0) return new { ok = false, channel = ch, error = $"这一路播放器没在跑（{ChCn(ch)}）" };
        // Keys are added only for settings present in the request, so the player receives just the
        // changes that were asked for.
        var act = new Dictionary<string, object?> { ["action"] = "ab", ["src"] = WorkbenchShelfKey };
        // 槽位标签：按槽位序号改标签，只收字符串值。
        if (req.TryGetProperty("ab_slot_label_set", out var sls) && sls.ValueKind == JsonValueKind.Object)
        {
            var labels = new Dictionary<string, string>();
            // Non-string label values are skipped, and if none remain the key is left out
            // entirely.
            foreach (var p in sls.EnumerateObject()) if (p.Value.ValueKind == JsonValueKind.String) labels[p.Name] = p.Value.GetString() ?? "";
            if (labels.Count > 0) act["ab_slot_label_set"] = labels;
        }
        // 槽位标签重置
        if (req.TryGetProperty("ab_slot_label_reset", out var sxr) && sxr.ValueKind == JsonValueKind.True) act["ab_slot_label_reset"] = true;
        // ab_enable is forwarded only when it is a JSON boolean; any other kind means the key is
        // not sent.
        if (req.TryGetProperty("ab_enable", out var abe) && (abe.ValueKind == JsonValueKind.True || abe.ValueKind == JsonValueKind.False))
            act["ab_enable"] = abe.ValueKind == JsonValueKind.True;
        var resp = MediaPostJson(port, act);
        if (resp == null) return new { ok = false, channel = ch, error = "播放器没回话" };
        // An error string in the reply turns into ok=false, using "写入被拒" if the string reads as
        // null.
        if (resp.Value.TryGetProperty("error", out var _ee) && _ee.ValueKind == JsonValueKind.String)
            return new { ok = false, channel = ch, error = _ee.GetString() ?? "写入被拒" };
        // The settled status is preferred. If it is not an object, the POST reply itself is shaped
        // instead.
        var st = MediaSettle(port, 2500);
        var shape = MediaStateShape(st.ValueKind == JsonValueKind.Object ? st : resp.Value, port, ch);
        return new { ok = true, channel = ch, state = shape };
    }

    // 素材池清单：A 目录的视频、B 下各子目录、overlays 视频与 stickers 贴纸图。
    private static object MediaLibrary(string channel, string device, string productId)
    {
        try
        {
            // Missing device and product fall back to "phone" and "default" before sanitizing, and
            // the pool root is built from the normalized channel key.
            string dev = Sanitize(device ?? "phone");
            string pid = Sanitize(productId ?? "default");
            string ch = ChKeyOf(channel);
            string root = MediaPoolRoot(ch, dev, pid);
            string RootRel(string p) => Path.GetRelativePath(root, p).Replace('\\', '/');
            // A missing root still answers ok=true with empty sections. This early shape carries
            // no channel field and no b.dir.
            if (!Directory.Exists(root)) return new { ok = true, device = dev, product_id = pid, root, a = new { count = 0, first = "", first_name = "", files = Array.Empty<string>() }, b = new { dirs = Array.Empty<object>() }, overlays = new { files = Array.Empty<string>(), count = 0 }, stickers = new { files = Array.Empty<string>(), count = 0 } };
            // An exact "A" folder is tried first, then any subfolder named "a" regardless of case.
            // An empty string means there is no A folder, and the A list stays empty.
            string aDir = Directory.Exists(Path.Combine(root, "A")) ? Path.Combine(root, "A") : Directory.GetDirectories(root).FirstOrDefault(x => Path.GetFileName(x).Equals("a", StringComparison.OrdinalIgnoreCase)) ?? "";
            var aVids = aDir.Length > 0 ? Directory.EnumerateFiles(aDir, "*", SearchOption.TopDirectoryOnly).Where(VideoProbe.IsVideoExt).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
            var aFirst = aVids.FirstOrDefault() ?? "";
            var aInfo = new { count = aVids.Count, first = aFirst, first_name = aFirst.Length > 0 ? Path.GetFileName(aFirst) : "", files = aVids.Select(x => RootRel(x)).ToList() };
            string? bDir = Directory.Exists(Path.Combine(root, "B")) ? Path.Combine(root, "B") : Directory.GetDirectories(root).FirstOrDefault(x => Path.GetFileName(x).Equals("b", StringComparison.OrdinalIgnoreCase));
            var bDirs = new List<object>();
            if (bDir != null)
                foreach (var _di in Directory.GetDirectories(bDir).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    string aid = Path.GetFileName(_di);
                    var vl = Directory.EnumerateFiles(_di, "*", SearchOption.TopDirectoryOnly).Where(VideoProbe.IsVideoExt).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                    // Each B subfolder becomes one entry whose id and name are both the folder
                    // name. It is ready when it has at least one top-level video, and first is the
                    // alphabetically first video.
                    string di = _di, id = aid, idn = aid, fp = vl.Count > 0 ? RootRel(vl[0]) : ""; int cn = vl.Count; bool rd = vl.Count > 0;
                    bDirs.Add(new { id, name = idn, count = cn, dir = RootRel(di), first = fp, ready = rd });
                }
            string overDir = Path.Combine(root, "overlays");
            // Overlays are searched through all subfolders, while stickers take only top-level
            // .png files; both lists are relative to the pool root with forward slashes.
            var overs = Directory.Exists(overDir) ? Directory.EnumerateFiles(overDir, "*", SearchOption.AllDirectories).Where(VideoProbe.IsVideoExt).Select(RootRel).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
            string stkDir = Path.Combine(root, "stickers");
            var stkF = Directory.Exists(stkDir) ? Directory.EnumerateFiles(stkDir, "*.png", SearchOption.TopDirectoryOnly).Select(RootRel).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
            return new
            {
                ok = true,
                device = dev,
                product_id = pid,
                channel = ch,
                root,
                a = aInfo,
                b = new { dir = bDir ?? "", dirs = bDirs },
                overlays = new { files = overs, count = overs.Count },
                stickers = new { files = stkF, count = stkF.Count },
            };
        }
        catch (Exception exLib)
        {
            // Any filesystem error during listing is reported as ok=false with the exception
            // message instead of being thrown.
            return new { ok = false, error = exLib.Message };
        }
    }

    // ============ 图片类素材（贴纸图 / 抠像底图） ============

    private static bool IsImageExt(string path)
    {
        string x = (Path.GetExtension(path) ?? "").ToLowerInvariant();
        // The extension is lower-cased first, so ".PNG" and ".Jpeg" count as images.
        return x == ".png" || x == ".jpg" || x == ".jpeg" || x == ".webp" || x == ".bmp" || x == ".gif";
    }
    private static string ImageCt(string path)
    {
        string x = (Path.GetExtension(path) ?? "").ToLowerInvariant();
        // Only png, webp, bmp and gif map to themselves; every other extension, .jpg and .jpeg
        // included, falls to "jpeg".
        return x switch { ".png" => "png", ".webp" => "webp", ".bmp" => "bmp", ".gif" => "gif", _ => "jpeg" };
    }
    // 流式算 sha256；共享读写打开，文件正被别处写时也能读。
    private static string Sha256File(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sha = System.Security.Cryptography.SHA256.Create();
        // The file is read in 1 MiB chunks fed to TransformBlock, so large videos never sit whole
        // in memory.
        var buf = new byte[1 << 20]; int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0) sha.TransformBlock(buf, 0, n, null, 0);
        // The empty final block completes the hash. The result is 64 lowercase hex characters.
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(sha.Hash ?? Array.Empty<byte>()).ToLowerInvariant();
    }

    // ==================================================================
    // 按路径缓存 sha256：元组值是 (size, mtime, sha)，大小与修改时间都对上才复用，
    // 否则重算；出错返回空串。
    // ==================================================================
    private static string Sha256Cached(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // A cached hash is reused only when both the length and the UTC write time match. Any
            // change recomputes the hash and overwrites the entry.
            if (MediaHashCache.TryGetValue(path, out var e) && e.Item1 == fi.Length && e.Item2 == fi.LastWriteTimeUtc) return e.Item3;
            string sh = Sha256File(path);
            MediaHashCache[path] = (fi.Length, fi.LastWriteTimeUtc, sh);
            return sh;
        }
        catch { return ""; }
    }

    private static MediaItem MediaFileItem(string fullPath)
    {
        var info = new FileInfo(fullPath);
        // The path is made relative to the player root with forward slashes. If GetRelativePath
        // throws, the full path is kept.
        string rel = fullPath; try { rel = Path.GetRelativePath(PlayerService.Root, fullPath).Replace('\\', '/'); } catch { }
        // Only videos get a duration. Seconds are rounded to milliseconds, so 12.3456 s becomes
        // 12346.
        double dur = VideoProbe.IsVideoExt(fullPath) ? PlayerService.CachedDurationOf(fullPath) : 0;
        return new MediaItem
        {
            full = rel,
            name = info.Name,
            size = info.Length,
            dur_ms = (long)Math.Round(dur * 1000),
            is_image = IsImageExt(fullPath),
            mtime = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
        };
    }

    private static List<MediaItem> MediaFilesIn(string dir, bool recursive)
    {
        var o = new List<MediaItem>();
        if (!Directory.Exists(dir)) return o;
        foreach (var fp in Directory.EnumerateFiles(dir, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            if (VideoProbe.IsVideoExt(fp) || IsImageExt(fp)) o.Add(MediaFileItem(fp));
        o.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
        return o;
    }

    // ==================================================================
    // 素材的引用记录——按「通道 + 设备 + 产品」归档。
    // ==================================================================
    private static string MediaRefFile => Path.Combine(PlayerService.Root, "_refs.json");

    private static string ChKeyOf(string channel)
    {
        var ck = (channel ?? "").Trim().ToUpperInvariant();
        // Only C1 to C4, after trimming and upper-casing, survive: "c3 " becomes "C3", while "C5",
        // "" and null all become "C1".
        return ck.Length == 2 && ck[0] == 'C' && ck[1] >= '1' && ck[1] <= '4' ? ck : "C1";
    }
    // 素材池根目录：phone/{C}/{dev}/{pid}；C1 在新目录不存在而旧布局 phone/{dev}/{pid} 存在时沿用旧的。
    private static string MediaPoolRoot(string channel, string dev, string pid)
    {
        string ck = ChKeyOf(channel);
        string r = Path.Combine(PlayerService.Root, "phone", ck, dev, pid);
        // The legacy phone/{dev}/{pid} layout is used only for C1, and only when the new folder is
        // absent and the old one exists.
        if (ck == "C1") { string old = Path.Combine(PlayerService.Root, "phone", dev, pid); if (!Directory.Exists(r) && Directory.Exists(old)) return old; }
        return r;
    }
    /// <summary>
    /// The key looks like "C2|phone|default". The channel comes first, which is what the "channel|"
    /// prefix filters above rely on.
    /// </summary>
    private static string MediaRefKey(string ch, string dev, string pid) => ch + "|" + dev + "|" + pid;
}
