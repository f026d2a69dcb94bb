/*
 * Gets video material into a channel's player in two ways. MediaImport reads a JSON request naming
 * a track, a channel and either a folder or a file list, and probes the candidates with
 * VideoProbe. If the player is offline it only records path references in the ledger; if it is
 * online it sends the player a chroma list (GREEN), an asset-add command (A) or an ab patch (B),
 * then writes the ledger and returns the shaped player state. MediaUpload writes the raw request
 * bytes into the channel/device/product pool under a name that does not collide, and can then
 * mount the pool through MediaProduct. MediaAssetAdded reads the count that drives the A-track
 * retries.
 */
using System.IO;
using System.Text.Json;

namespace DallaTec.Data;

public static partial class StudioServer
{
    // 素材入池 / U 盘直拉。

    /// <summary>A/B/绿幕轨导入：播放器在线就写进它的素材池，离线只登记引用台账。</summary>
    private static object? MediaImport(byte[] body)
    {
        var j = MediaJson(body);
        var track = JsStr(j, "track").Trim().ToUpperInvariant();
        // Anything other than B or GREEN, including an empty or misspelled value, becomes A, so
        // the later branches only ever see these three values.
        if (track != "B" && track != "GREEN") track = "A"; // 轨别只有 A/B/GREEN
        var ch = JsStr(j, "channel").Trim();
        if (ch.Length == 0) ch = "C1";
        var mode = JsStr(j, "mode").Trim().ToLowerInvariant();
        var dir = JsStr(j, "dir").Trim();
        var files = MediaPaths(j, "files");
        var tag = JsStr(j, "tag").Trim();
        var requestedProduct = Sanitize(JsStr(j, "productId"));
        if (requestedProduct.Length == 0) requestedProduct = "default";

        // A port of zero or less means offline. The status can still be null while the port is
        // positive, and that case is handled further down.
        var (port, st) = MediaPlayerStatus(ch);
        var offline = port <= 0;
        var state = st;
        // Any mode other than "folder", including empty, is treated as a file list, and dir is
        // then ignored.
        var plan1 = mode == "folder" ? VideoProbe.ScanFolder(dir) : VideoProbe.ScanFiles(files);
        var valid = plan1.Valid.Select(x => x.path).ToList();
        var invalid = plan1.Invalid.Select(x => new { x.path, x.name, x.reason }).ToList<object>();
        var extNotes = plan1.Valid.Where(x => x.extMismatch)
            .Select(x => $"{x.name}：扩展名 {(x.ext.Length > 0 ? x.ext : "无")}，实际是 {x.format.ToUpperInvariant()} 容器（已按文件头识别）").ToList();
        if (plan1.IgnoredNonVideo > 0) extNotes.Add($"文件夹里另有 {plan1.IgnoredNonVideo} 个非视频文件没列入");
        // The import is rejected only when nothing passes the probe. If some files are invalid,
        // they are returned next to a successful result.
        if (valid.Count == 0)
            return new { ok = false, track, channel = ch, error = mode == "folder" ? "这个文件夹里没有可播的视频" : "选的这些文件里没有可播的视频",
                invalid, notes = extNotes };

        if (offline)
        {
            // 离线：只登记引用台账。
            var refTrack = track == "B" ? "b" : track == "GREEN" ? "green" : "a";
            // The added count is the growth in distinct paths (case-insensitive) on this track
            // between two ledger reads. Example: 2 paths already listed, 3 imported and 1 of them
            // already present, gives before 2, after 4, added 2, duplicated 1.
            var beforeKeys = MediaRefList(ch, "phone", requestedProduct)
                .Where(x => RefTrackKey(x.track) == refTrack)
                .Select(x => x.path).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // B 轨的 producer 取 tag，没有就记作 "detail"。
            var refProducer = track == "B" ? (tag.Length > 0 ? tag : "detail") : "";
            MediaRefAddMany(ch, "phone", requestedProduct, refTrack, refProducer, valid);
            var afterKeys = MediaRefList(ch, "phone", requestedProduct)
                .Where(x => RefTrackKey(x.track) == refTrack)
                .Select(x => x.path).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Math.Max keeps both counts from going negative if the ledger shrinks between the two
            // reads.
            var added = Math.Max(0, afterKeys - beforeKeys);
            var dup = Math.Max(0, valid.Count - added);
            return new { ok = true, track, channel = ch, added, duplicated = dup, invalid, notes = extNotes,
                error = "", offline = true, status = "已登记 · 等播放器",
                message = added > 0 ? $"已登记到 {RefTrackLabel(refTrack)} 弹夹（只记原始路径，不复制）" : $"这条已经在 {RefTrackLabel(refTrack)} 弹夹里了，没有重复装",
                state = MediaStateOffline(ch) };
        }

        // The player answered the port lookup but returned no status, so nothing is written.
        if (state is null) return new { ok = false, track, channel = ch, error = "这一路播放器没回话" };

        // Only a B folder import is refused over probe failures; file-mode B and the other tracks
        // just report them in invalid.
        if (track == "B" && mode == "folder" && plan1.Invalid.Count > 0)
            return new { ok = false, track, channel = ch,
                error = $"这个文件夹里有 {plan1.Invalid.Count} 个视频扩展名但过不了探测的文件；播放器会按扩展名把它们也收进池子，先移走或改扩展名再导入",
                invalid, notes = extNotes };

        if (track == "GREEN")
        {
            // 绿幕层：在现有 chroma 文件列表后去重追加。
            var curGreen = new List<string>();
            // Blanks are skipped and case-insensitive duplicates dropped, keeping first-seen
            // order. Existing entries are taken before the new files, so the new files are
            // appended.
            void TakeG(string? raw) { var g = (raw ?? "").Trim(); if (g.Length > 0 && !curGreen.Any(x => string.Equals(x, g, StringComparison.OrdinalIgnoreCase))) curGreen.Add(g); }
            // cfg.chroma_files is preferred. The chroma.files layout is read only when the first
            // one yields no string entry.
            var cfg0 = state.Value.ValueKind == JsonValueKind.Object && state.Value.TryGetProperty("cfg", out var c0) ? c0 : default;
            var gotFiles = false;
            if (cfg0.ValueKind == JsonValueKind.Object && cfg0.TryGetProperty("chroma_files", out var cf) && cf.ValueKind == JsonValueKind.Array)
                foreach (var x in cf.EnumerateArray()) if (x.ValueKind == JsonValueKind.String) { TakeG(x.GetString()); gotFiles = true; }
            if (!gotFiles)
            {
                var cfg = state.Value.ValueKind == JsonValueKind.Object && state.Value.TryGetProperty("chroma", out var c1) ? c1 : default;
                if (cfg.ValueKind == JsonValueKind.Object && cfg.TryGetProperty("files", out var f) && f.ValueKind == JsonValueKind.Array)
                    foreach (var x in f.EnumerateArray()) if (x.ValueKind == JsonValueKind.String) TakeG(x.GetString());
            }
            foreach (var v in valid) TakeG(v);
            // The whole merged list is sent, not just the new paths, and enabled=true switches the
            // layer on.
            var greenPatch = new { cmd = "chroma", files = curGreen, enabled = true };
            var greenRes = MediaPostJson(port, greenPatch);
            if (greenRes is null) return new { ok = false, track, channel = ch, error = "绿幕层写入没回话" };
            // The ledger is written only after the player has replied to the write.
            MediaRefAddMany(ch, "phone", requestedProduct, "green", "", valid);
            // If the settled state is not an object, the reply from the write is shaped instead.
            var settled = MediaSettle(port, 3000);
            return new { ok = true, track, channel = ch, added = valid.Count, invalid, notes = extNotes, error = "",
                state = MediaStateShape(settled.ValueKind == JsonValueKind.Object ? settled : greenRes.Value, port, ch) };
        }

        if (track == "A")
        {
            // A 轨：asset-add 写进播放器资产池，判据是回包里 asset_add.added 的条数。
            var useTag = tag;
            // The tag is chosen in this order: the request tag, then the tag of state.assets, then
            // active_tag, and finally the fixed fallback.
            if (useTag.Length == 0 && state.Value.TryGetProperty("assets", out var asN))
                useTag = JsStr(asN, "tag").Trim();
            if (useTag.Length == 0 && state.Value.TryGetProperty("active_tag", out var at1))
                useTag = (at1.GetString() ?? "").Trim();
            if (useTag.Length == 0) useTag = "_兜底";
            var before = MediaPostJson(port, new { cmd = "asset-add", tag = useTag, paths = valid });
            // There are at most three attempts. A missing reply is retried after 1200 ms; a reply
            // reporting zero added is retried after 1800 ms. Both waits block the calling thread.
            if (before is null)
            {
                // 没回话：稍等重试一次。
                Thread.Sleep(1200);
                before = MediaPostJson(port, new { cmd = "asset-add", tag = useTag, paths = valid });
            }
            if (before is not null && MediaAssetAdded(before) == 0 && valid.Count > 0)
            {
                // 一条都没加进去：稍等再试一次。
                Thread.Sleep(1800);
                before = MediaPostJson(port, new { cmd = "asset-add", tag = useTag, paths = valid });
            }
            if (before is null) return new { ok = false, track, channel = ch, error = "A 轨写入没回话" };
            var added = new List<string>();
            var skipped = new List<object>();
            var aerr = "";
            // The player's error field is read only when the reply has no asset_add object.
            if (before.Value.TryGetProperty("asset_add", out var ra) && ra.ValueKind == JsonValueKind.Object)
            {
                if (ra.TryGetProperty("added", out var da) && da.ValueKind == JsonValueKind.Array)
                    foreach (var x in da.EnumerateArray()) if (x.ValueKind == JsonValueKind.String) added.Add(x.GetString() ?? "");
                if (ra.TryGetProperty("skipped", out var sk) && sk.ValueKind == JsonValueKind.Array)
                    foreach (var x in sk.EnumerateArray()) if (x.ValueKind == JsonValueKind.Object)
                        skipped.Add(new { path = JsStr(x, "path"), why = JsStr(x, "why") });
            }
            else if (before.Value.TryGetProperty("error", out var er)) aerr = er.GetString() ?? "";
            // Paths skipped by the player are merged with the probe failures, so the caller gets a
            // single list.
            var allInvalid = invalid.Concat(skipped).ToList();
            var noteList = new List<string>(extNotes);
            if (before.Value.TryGetProperty("asset_add", out var raw) && raw.ValueKind == JsonValueKind.Object &&
                raw.TryGetProperty("warns", out var wn) && wn.ValueKind == JsonValueKind.Array)
                foreach (var w in wn.EnumerateArray()) if (w.ValueKind == JsonValueKind.String) { var s = w.GetString() ?? ""; if (s.Length > 0) noteList.Add(s); }
            var shaped = MediaStateShape(before.Value, port, ch);
            // Every probed path is recorded in the ledger, including those the player skipped.
            MediaRefAddMany(ch, "phone", requestedProduct, "a", "", valid);
            // ok is true only if the player reported at least one added path. The error falls back
            // from the player's error, to the skipped hint, to a generic message.
            return new { ok = added.Count > 0, track, channel = ch, added = added.Count, addedNames = added,
                invalid = allInvalid, notes = noteList, error = added.Count > 0 ? "" : aerr.Length > 0 ? aerr : allInvalid.Count > 0 ? "一条都没加进去（原因见 skipped）" : "播放器没有返回新增结果", state = shaped };
        }

        // —— B 轨 ——
        // 选 folder 整个目录、选 files 路径并给上一次的保留（去重追加）。
        object? patch;
        // In folder mode the player scans the directory itself. productId here is
        // WorkbenchShelfKey, not the requested product.
        if (mode == "folder")
            patch = new { cmd = "ab", productId = WorkbenchShelfKey, b_scan_dir = dir, start = true };
        else
        {
            var prev = new List<string>();
            if (state.Value.TryGetProperty("ab", out var rawAb) && rawAb.ValueKind == JsonValueKind.Object &&
                rawAb.TryGetProperty("b_explicit", out var be) && be.ValueKind == JsonValueKind.Array)
                foreach (var x in be.EnumerateArray()) if (x.ValueKind == JsonValueKind.String) { var p = (x.GetString() ?? "").Trim(); if (p.Length > 0) prev.Add(p); }
            // Duplicates are matched on trimmed lowercase keys, while prev keeps the original
            // spelling. Example: existing "D:\a.mp4" plus imported "d:\A.MP4" stays a single
            // entry.
            var seenP = new HashSet<string>(prev.Select(x => x.Trim().ToLowerInvariant()), StringComparer.Ordinal);
            foreach (var v in valid) if (seenP.Add(v.Trim().ToLowerInvariant())) prev.Add(v);
            patch = new { cmd = "ab", productId = WorkbenchShelfKey, b_explicit = prev, start = true };
        }
        var res = MediaPostJson(port, patch);
        if (res is null) return new { ok = false, track, channel = ch, error = "B 轨写入没回话" };
        // A string error field in the reply counts as a rejection, and the ledger is left
        // untouched.
        if (res.Value.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
            return new { ok = false, track, channel = ch, error = err.GetString() ?? "B 轨写入被拒" };

        // 台账：producer 取 tag，没有就记 detail。
        MediaRefAddMany(ch, "phone", requestedProduct, "b", tag.Length > 0 ? tag : "detail", valid);

        // 等播放器落定再取状态，取不到就用写入回包。
        var props = MediaSettle(port, 4000);
        // If no settled object comes back, the write reply is shaped instead.
        var shaped2 = MediaStateShape(props.ValueKind == JsonValueKind.Object ? props : res.Value, port, ch);
        return new { ok = true, track, channel = ch, added = valid.Count, invalid, notes = extNotes, error = "", state = shaped2 };
    }

    /// <summary>U 盘直拉：客户端 POST 的原始字节原样落进素材池，不转码、不覆盖同名。</summary>
    private static object? MediaUpload(string query, byte[] body)
    {
        try
        {
            // An empty body is rejected before any directory is created.
            if (body is null || body.Length == 0) return new { ok = false, error = "素材数据为空" };
            var q = ParseQuery(query);
            var ch = (Q(q, "channel") ?? "C1").Trim().ToUpperInvariant();
            if (ch.Length == 0) ch = "C1";
            var device = Sanitize(Q(q, "device") ?? "phone");
            var product = Sanitize(Q(q, "productId") ?? "default");
            var track = (Q(q, "track") ?? "a").Trim().ToLowerInvariant();
            var tag = Sanitize(Q(q, "tag") ?? "");
            // The default name uses UTC ticks with .png for sticker/png tracks and .mp4 otherwise.
            // A supplied name also goes through Sanitize.
            var name = Sanitize(Q(q, "name") ?? $"upload_{DateTime.UtcNow.Ticks}" + (track is "sticker" or "png" ? ".png" : ".mp4"));
            var poolRoot = MediaPoolRoot(ch, device, product);
            // Unrecognised track values land in the A folder, and B uploads go into a per-tag
            // subfolder.
            string dirRel = track switch
            {
                "a" => "A",
                "b" => Path.Combine("B", tag.Length > 0 ? tag : "default"),
                "green" or "overlay" or "overlays" => "overlays",
                "sticker" or "png" => "stickers",
                _ => "A",
            };
            var dirAbs = Path.Combine(poolRoot, dirRel);
            Directory.CreateDirectory(dirAbs);
            var target = Path.Combine(dirAbs, name);
            var n = 1;
            // Example: if clip.mp4 exists, the file becomes clip_1.mp4, then clip_2.mp4, and so
            // on.
            while (File.Exists(target))   // 不覆盖同名
            {
                target = Path.Combine(dirAbs, Path.GetFileNameWithoutExtension(name) + "_" + n + Path.GetExtension(name));
                n++;
            }
            File.WriteAllBytes(target, body);
            // The returned path is relative to PlayerService.Root and uses forward slashes.
            var rel = Path.GetRelativePath(PlayerService.Root, target).Replace('\\', '/');
            object? applied = null;
            var apply = (Q(q, "apply") ?? "").Trim();
            // apply accepts "1" or a case-insensitive "true". If mounting fails, the written file
            // stays and only applied carries the error.
            if (apply == "1" || apply.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    applied = MediaProduct(JsonSerializer.SerializeToUtf8Bytes(new { channel = ch, root = poolRoot, productId = product }));
                }
                catch (Exception ey) { applied = new { ok = false, error = "落盘成功，但挂到播放器失败：" + ey.Message }; }
            }
            return new { ok = true, path = rel, channel = ch, track, tag = tag.Length > 0 ? tag : "", applied };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    /// <summary>asset-add 回包里新增了几条（asset_add.added 的长度），读不到就算 0。</summary>
    private static int MediaAssetAdded(JsonElement? res)
    {
        try
        {
            // A null reply, a non-object, missing or wrongly typed fields, and any exception all
            // count as 0, which the A track treats as nothing added.
            if (res is null) return 0;
            var root = res.Value;
            if (root.ValueKind != JsonValueKind.Object) return 0;
            if (root.TryGetProperty("asset_add", out var add) && add.ValueKind == JsonValueKind.Object &&
                add.TryGetProperty("added", out var list) && list.ValueKind == JsonValueKind.Array)
                return list.GetArrayLength();
        }
        catch { }
        return 0;
    }
}
