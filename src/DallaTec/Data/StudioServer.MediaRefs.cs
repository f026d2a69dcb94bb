/*
 * Keeps an on-disk JSON ledger of video and image references, grouped per channel, device and
 * product key, and records only the original paths without copying any file. Each change loads the
 * whole ledger with MediaRefAll, edits one list while holding _refLock, and writes everything back
 * with MediaRefSave through a temporary file. The request handlers read a JSON body or arguments,
 * default the device to "phone" and the product to "default", and normalize the channel with
 * ChKeyOf. They also map the track to a, b, green or sticker, and they answer with anonymous
 * objects that carry ok and msg. MediaFiles lists the on-disk pool folders and adds the ledger
 * entries to them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;

namespace DallaTec.Data;

public static partial class StudioServer
{
    /// <summary>
    /// Rebuilds the full ledger from MediaRefFile on every call, so a caller always gets fresh
    /// lists that it can change and then pass to MediaRefSave.
    /// </summary>
    private static Dictionary<string, List<MediaRef>> MediaRefAll()
    {
        // Keys are compared without regard to case, so a lookup by MediaRefKey matches a stored
        // key that differs only in letter case.
        var all = new Dictionary<string, List<MediaRef>>(StringComparer.OrdinalIgnoreCase);
        // Every failure inside this block, including malformed JSON, is rethrown below as
        // InvalidDataException naming the file, so a corrupt ledger is not returned as an empty
        // one.
        try
        {
            // A missing or blank file is a valid empty ledger, not an error.
            if (!File.Exists(MediaRefFile)) return all;
            var text = File.ReadAllText(MediaRefFile);
            if (string.IsNullOrWhiteSpace(text)) return all;
            var doc = JsonSerializer.Deserialize<JsonElement>(text);
            // A top-level value that is not an object, such as an array, is also treated as empty.
            if (doc.ValueKind != JsonValueKind.Object) return all;
            foreach (var prop in doc.EnumerateObject())
            {
                var list = new List<MediaRef>();
                if (prop.Value.ValueKind == JsonValueKind.Array)
                    foreach (var it in prop.Value.EnumerateArray())
                    {
                        // Entries with a blank path are dropped. The track is lowercased here,
                        // which lets later exact comparisons such as r.track == "green" in
                        // MediaFiles match.
                        var p = JsStr(it, "path").Trim();
                        if (p.Length == 0) continue;
                        list.Add(new MediaRef
                        {
                            path = p,
                            name = JsStr(it, "name").Trim(),
                            track = JsStr(it, "track").Trim().ToLowerInvariant(),
                            tag = JsStr(it, "tag").Trim(),
                            added = JsStr(it, "added").Trim(),
                        });
                    }
                // When two JSON properties differ only in case, the later one replaces the earlier
                // one in this case-insensitive dictionary.
                all[prop.Name] = list;
            }
        }
        catch (Exception e) { throw new InvalidDataException("媒体账本读取失败：" + MediaRefFile, e); }
        return all;
    }

    /// <summary>
    /// Writes the whole ledger back in dictionary order, one JSON array per key, with the same five
    /// string fields that MediaRefAll reads.
    /// </summary>
    private static void MediaRefSave(Dictionary<string, List<MediaRef>> all)
    {
        var root = new JsonObject();
        foreach (var kv in all)
        {
            var arr = new JsonArray();
            foreach (var r in kv.Value)
                arr.Add(new JsonObject { ["path"] = r.path, ["name"] = r.name, ["track"] = r.track, ["tag"] = r.tag, ["added"] = r.added });
            root[kv.Key] = arr;
        }
        // Makes sure the player root folder exists before writing.
        Directory.CreateDirectory(PlayerService.Root);
        // The JSON is written to a side file first and then moved over the ledger. The old file is
        // therefore replaced in one move rather than truncated and rewritten in place.
        var tmp = MediaRefFile + ".tmp";
        // UTF8Encoding(false) writes the file without a byte order mark.
        File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        File.Move(tmp, MediaRefFile, overwrite: true);
    }

    /// <summary>
    /// Returns the stored list for the normalized channel key. The caller gets an unsaved copy, so
    /// changing it does not persist anything.
    /// </summary>
    private static List<MediaRef> MediaRefList(string channel, string dev, string pid)
    {
        lock (_refLock)
        {
            var all = MediaRefAll();
            // The channel goes through ChKeyOf so that every way of naming the same channel
            // reaches one key.
            var ck = ChKeyOf(channel);
            if (all.TryGetValue(MediaRefKey(ck, dev, pid), out var list)) return list;
            var legacyKey = dev + "|" + pid;
            // Entries stored under the bare "dev|pid" key are only picked up for channel C1. They
            // are moved to the full key, the old key is removed, and the list is returned.
            if (ck == "C1" && all.TryGetValue(legacyKey, out var legacy))
            {
                all[MediaRefKey(ck, dev, pid)] = legacy;
                all.Remove(legacyKey);
                // A failed save during this move is ignored. The caller still gets the entries,
                // and the move is tried again on the next read.
                try { MediaRefSave(all); } catch { }
                return legacy;
            }
            // An unknown key yields a new empty list that is not added to the ledger.
            return new List<MediaRef>();
        }
    }

    /// <summary>这条路径有没有被任何设备登记过（账本里有没有人认领）</summary>
    private static bool MediaRefKnown(string fullPath)
    {
        // Scans every list under every key and compares paths without case. It does not take
        // _refLock, and any read error, including a corrupt ledger, gives false.
        try
        {
            foreach (var kv in MediaRefAll())
                foreach (var r in kv.Value)
                    if (string.Equals(r.path, fullPath, StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// 登记直播间引用清单。body：
    ///   {device,productId,channel,track:a|b|green|sticker,tag,paths:[...]}
    /// paths 里可以混写文件和文件夹（文件夹递归收视频/图片文件）。不复制、不搬运，原文件不动。
    /// </summary>
    private static object MediaRefAdd(byte[] body)
    {
        // Blank device or product fall back to "phone" and "default", matching the defaults used
        // by the listing and editing handlers.
        var b = MediaJson(body);
        var dev = Sanitize(JsStr(b, "device")); if (dev.Length == 0) dev = "phone";
        var pid = Sanitize(JsStr(b, "productId")); if (pid.Length == 0) pid = "default";
        var ch = ChKeyOf(JsStr(b, "channel"));
        var track = JsStr(b, "track").Trim().ToLowerInvariant();
        // Any track value other than b, green or sticker becomes a. For example, "B " becomes "b"
        // and "x" becomes "a".
        if (track != "b" && track != "green" && track != "sticker") track = "a";
        var tag = Sanitize(JsStr(b, "tag").Trim());
        var paths = MediaPaths(b, "paths");
        // An empty path list is rejected before the lock is taken, so the ledger is not read.
        if (paths.Count == 0) return new { ok = false, msg = "没有给路径（paths 为空）" };

        var added = new List<object>();
        var dup = new List<object>();
        var bad = new List<object>();
        var missing = new List<string>();
        lock (_refLock)
        {
            var all = MediaRefAll();
            var key = MediaRefKey(ch, dev, pid);
            // A new list is put into the dictionary right away, so the entries added below are
            // saved with it.
            if (!all.TryGetValue(key, out var list)) { list = new List<MediaRef>(); all[key] = list; }
            // The same file may sit in several tracks. Only a repeat of the same track and path,
            // compared without case, counts as a duplicate.
            var seen = new HashSet<string>(list.Select(x => x.track + "|" + x.path), StringComparer.OrdinalIgnoreCase);

            var files = new List<string>();
            foreach (var raw in paths)
            {
                var p = raw.Trim();
                if (p.Length == 0) continue;
                string full;
                // GetFullPath makes stored paths absolute, so a relative path and its full form do
                // not become two entries. Paths it rejects are reported as missing.
                try { full = Path.GetFullPath(p); } catch { missing.Add(p); continue; }
                if (Directory.Exists(full))
                {
                    // Folders are searched recursively. IgnoreInaccessible skips unreadable
                    // folders, and AttributesToSkip = 0 keeps hidden and system files that
                    // enumeration would skip by default. Only video and image extensions are
                    // collected.
                    foreach (var f in Directory.EnumerateFiles(full, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
                        if (VideoProbe.IsVideoExt(f) || IsImageExt(f)) files.Add(f);
                }
                else if (File.Exists(full)) files.Add(full);
                else missing.Add(full);
            }
            foreach (var f in files)
            {
                if (!VideoProbe.IsVideoExt(f) && !IsImageExt(f)) { bad.Add(new { path = f, name = Path.GetFileName(f), reason = "不是视频/图片" }); continue; }
                // seen also takes the files added earlier in this request. A file that arrives
                // both through a folder and by its own path is added once and then reported once
                // as a duplicate.
                if (!seen.Add(track + "|" + f)) { dup.Add(new { path = f, name = Path.GetFileName(f), track, reason = "已经在弹夹里" }); continue; }
                // The timestamp uses local time in a sortable text format.
                var r = new MediaRef { path = f, name = Path.GetFileName(f), track = track, tag = tag, added = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
                list.Add(r);
                added.Add(new { path = r.path, name = r.name, track = r.track, tag = r.tag });
            }
            // The ledger is saved only when something new was added. Requests that found only
            // duplicates, bad files or missing paths leave the file untouched.
            if (added.Count > 0) MediaRefSave(all);
        }
        // When nothing was added or found as a duplicate and some paths were missing, the message
        // names only the first missing path.
        if (added.Count == 0 && dup.Count == 0 && missing.Count > 0)
            return new { ok = false, added = 0, dup = 0, added_items = added, dup_items = dup, bad = bad, missing = missing,
                         msg = "找不到文件：" + missing[0] + "（可能已改名、被移动或拔盘）" };
        // ok is true when at least one file was added or already present.
        var hadWork = added.Count > 0 || dup.Count > 0;
        return new
        {
            ok = hadWork,
            added = added.Count,
            dup = dup.Count,
            added_items = added,
            dup_items = dup,
            bad = bad,
            missing = missing,
            msg = added.Count > 0
                ? $"已登记 {added.Count} 条（只记原始路径，不复制）"
                : "这条已经在弹夹里了：" + (dup.Count > 0 ? (string)((dynamic)dup[0]).name : ""),
            note = "引用模式：只登记路径，不复制文件；原文件改名/拔盘会在列表里标断链。",
        };
    }

    /// <summary>
    /// Lets other server code register paths without building an HTTP body. Blank and
    /// case-duplicate paths are removed, and the arguments are packed into the JSON fields that
    /// MediaRefAdd reads.
    /// </summary>
    private static void MediaRefAddMany(string channel, string dev, string pid, string track, string tag, IEnumerable<string> paths)
    {
        try
        {
            var list = paths.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // An empty list returns early, so MediaRefAdd's rejection message is never produced
            // here.
            if (list.Count == 0) return;
            var raw = JsonSerializer.SerializeToUtf8Bytes(new { device = dev, productId = pid, channel, track, tag, paths = list });
            // The result object is discarded, and the catch below swallows every error, so callers
            // get no report of what was registered.
            MediaRefAdd(raw);
        }
        catch { }
    }

    /// <summary>
    /// Maps a track key to its display label. Null, blank or unknown values show as Aroll.
    /// </summary>
    private static string RefTrackLabel(string track)
        => (track ?? "").Trim().ToLowerInvariant() switch { "b" => "Broll", "green" => "绿幕", "sticker" => "贴片", _ => "Aroll" };
    /// <summary>
    /// Normalizes a stored or requested track with the same rule as MediaRefAdd. For example,
    /// "Green " becomes "green", while "c" or null becomes "a".
    /// </summary>
    private static string RefTrackKey(string track)
    {
        var t = (track ?? "").Trim().ToLowerInvariant();
        return t is "b" or "green" or "sticker" ? t : "a";
    }

    /// <summary>
    /// 列出直播弹夹引用。不会读文件内容、也不复制；已拔盘/改名的路径会被标成不可用。
    /// </summary>
    private static object MediaRefs(string channel, string device, string productId)
    {
        try
        {
            // The same defaults as in MediaRefAdd are applied before Sanitize, so a blank device
            // lists the "phone" entries.
            var dev = Sanitize(string.IsNullOrWhiteSpace(device) ? "phone" : device);
            var pid = Sanitize(string.IsNullOrWhiteSpace(productId) ? "default" : productId);
            var ch = ChKeyOf(channel);
            var refs = MediaRefList(ch, dev, pid);
            var a = new List<object>();
            var b = new List<object>();
            var green = new List<object>();
            var sticker = new List<object>();
            // The list is read-only here. Duplicates by track and path, ignoring case, are hidden
            // from the response but stay in the ledger.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in refs)
            {
                var track = RefTrackKey(r.track);
                var p = (r.path ?? "").Trim();
                if (p.Length == 0) continue;
                if (!seen.Add(track + "|" + p)) continue;
                var exists = false;
                long size = 0;
                string mtime = "";
                // If a file cannot be checked, for example because of an access error, it is shown
                // as missing with size 0 and an empty mtime instead of failing the whole listing.
                try
                {
                    exists = File.Exists(p);
                    if (exists)
                    {
                        var fi = new FileInfo(p);
                        size = fi.Length;
                        mtime = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                }
                catch { }
                var o = new
                {
                    path = p,
                    name = string.IsNullOrWhiteSpace(r.name) ? Path.GetFileName(p) : r.name,
                    track,
                    trackName = RefTrackLabel(track),
                    tag = (r.tag ?? "").Trim(),
                    added = r.added,
                    exists,
                    missing = !exists,
                    size,
                    mtime,
                };
                // Any track that is not b, green or sticker has already been mapped to a, so it
                // lands in the a list.
                if (track == "b") b.Add(o); else if (track == "green") green.Add(o); else if (track == "sticker") sticker.Add(o); else a.Add(o);
            }
            // A player port of zero or less means no player is running for this channel. The state
            // text then shows that the references are only registered.
            var notPushed = ResolvePlayerPort(ch) <= 0;
            return new
            {
                ok = true,
                channel = ch,
                device = dev,
                productId = pid,
                notPushed,
                state = notPushed ? "已登记 · 等播放器" : "已推送播放器 · 正在取用",
                counts = new { a = a.Count, b = b.Count, green = green.Count, sticker = sticker.Count },
                items = new { a, b, green, sticker },
            };
        }
        catch (Exception e)
        {
            // Errors such as the InvalidDataException from a corrupt ledger come back as ok false
            // with the exception message.
            return new { ok = false, msg = e.Message };
        }
    }

    /// <summary>把弹夹里的一条改显示名。只改账本里的显示名，磁盘上的文件名和文件
    /// 内容一个字节都不动。要换素材请移除那一条 + 对着新路径再登记。</summary>
    private static object MediaRefRename(byte[] body)
    {
        try
        {
            var b = MediaJson(body);
            var dev = Sanitize(JsStr(b, "device").Trim()); if (dev.Length == 0) dev = "phone";
            var pid = Sanitize(JsStr(b, "productId").Trim()); if (pid.Length == 0) pid = "default";
            var ch = ChKeyOf(JsStr(b, "channel"));
            var track = RefTrackKey(JsStr(b, "track"));
            // "file" is accepted as a fallback field name for the target path.
            var target = JsStr(b, "path").Trim(); if (target.Length == 0) target = JsStr(b, "file").Trim();
            if (target.Length == 0) return new { ok = false, msg = "path 为空：不知道要改哪一条" };
            var nameNew = JsStr(b, "name").Trim();
            if (nameNew.Length == 0) return new { ok = false, msg = "显示名不能为空" };
            // Characters not allowed in Windows file names are replaced with underscores. For
            // example, "a/b:c" becomes "a_b_c".
            foreach (var bad in new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) nameNew = nameNew.Replace(bad, '_');
            var n = 0;
            lock (_refLock)
            {
                var all = MediaRefAll();
                if (!all.TryGetValue(MediaRefKey(ch, dev, pid), out var list))
                    return new { ok = false, msg = "这个商品还没有登记过素材：" + target };
                // The target must match both the normalized track and the path, ignoring case. If
                // the same path appears more than once in that track, only the first is renamed.
                var idx = list.FindIndex(x => RefTrackKey(x.track) == track && string.Equals(x.path, target, StringComparison.OrdinalIgnoreCase));
                if (idx < 0) return new { ok = false, msg = "这条不在 " + RefTrackLabel(track) + " 弹夹里：" + target };
                // Changing the list item changes the entry inside all, because the list was taken
                // from that dictionary, so saving all writes the new name.
                list[idx].name = nameNew;
                n = 1;
                MediaRefSave(all);
            }
            return new { ok = true, renamed = n, path = target, track, trackName = RefTrackLabel(track), name = nameNew, msg = "只改显示名，磁盘文件名和文件内容一个字节都没动" };
        }
        catch (Exception e) { return new { ok = false, msg = e.Message }; }
    }

    /// <summary>排弹夹顺序。body: { device, productId, channel, track:a|b, paths:[原始路径...按新顺序] }
    /// 只动账本引用顺序，磁盘上的文件一条都不动。</summary>
    private static object MediaRefReorder(byte[] body)
    {
        try
        {
            // The track can be any of the four keys after RefTrackKey. The paths give the new
            // order for that track only.
            var b = MediaJson(body);
            var dev = Sanitize(JsStr(b, "device").Trim()); if (dev.Length == 0) dev = "phone";
            var pid = Sanitize(JsStr(b, "productId").Trim()); if (pid.Length == 0) pid = "default";
            var ch = ChKeyOf(JsStr(b, "channel"));
            var track = RefTrackKey(JsStr(b, "track"));
            var order = MediaPaths(b, "paths");
            if (order.Count == 0) return new { ok = false, msg = "paths 为空：没有新的顺序" };
            lock (_refLock)
            {
                var all = MediaRefAll();
                if (!all.TryGetValue(MediaRefKey(ch, dev, pid), out var list)) return new { ok = false, msg = "这个商品还没有登记过素材" };
                // sub keeps the current order of the chosen track's entries and holds the same
                // objects that sit in list.
                var sub = list.Where(x => RefTrackKey(x.track) == track).ToList();
                if (sub.Count == 0) return new { ok = false, msg = RefTrackLabel(track) + " 弹夹里没有素材，排不了序" };
                var take = new HashSet<int>();
                var picked = new List<MediaRef>();
                foreach (var p in order)
                {
                    // Each requested path takes the first matching entry not yet used, so repeated
                    // paths in the order claim successive duplicates. Paths that match nothing are
                    // ignored.
                    for (var i = 0; i < sub.Count; i++)
                        if (!take.Contains(i) && string.Equals(sub[i].path, p, StringComparison.OrdinalIgnoreCase)) { take.Add(i); picked.Add(sub[i]); break; }
                }
                // picked always ends with exactly sub.Count entries, which keeps the picked[ni++]
                // rebuild below within bounds.
                for (var i = 0; i < sub.Count; i++) if (!take.Contains(i)) picked.Add(sub[i]); // 新顺序里没提到的登记项保留原有顺序排在后面
                var ni = 0;
                var rebuilt = new List<MediaRef>();
                // Only the slots that belong to the chosen track are refilled, so other tracks
                // keep their positions. For example, [a1,b1,a2,b2,a3] ordered as [a3,a1] on track
                // a gives [a3,b1,a1,b2,a2].
                foreach (var r in list)
                    rebuilt.Add(RefTrackKey(r.track) == track ? picked[ni++] : r);
                all[MediaRefKey(ch, dev, pid)] = rebuilt;
                MediaRefSave(all);
            }
            // moved reports the number of requested paths, including any that matched no entry.
            return new { ok = true, track, trackName = RefTrackLabel(track), moved = order.Count, paths = order, msg = "只改弹夹顺序；磁盘文件一条都没动" };
        }
        catch (Exception e) { return new { ok = false, msg = e.Message }; }
    }

    /// <summary>素材池/素材文件夹里找子目录（大小写不敏感，精确名或前缀）</summary>
    private static string? MediaSubDir(string dir, string exact, params string[] prefixes)
    {
        try
        {
            // The exact name is tried first with Path.Combine. The scan below then matches the
            // name without case, or the first folder starting with one of the prefixes.
            var hit = Path.Combine(dir, exact);
            if (Directory.Exists(hit)) return hit;
            foreach (var d in Directory.GetDirectories(dir))
            {
                var nm = Path.GetFileName(d);
                if (string.Equals(nm, exact, StringComparison.OrdinalIgnoreCase)) return d;
                foreach (var pre in prefixes)
                    if (pre.Length > 0 && nm.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) return d;
            }
        }
        catch { }
        // A missing folder or an access error gives null, just like finding no match.
        return null;
    }

    /// <summary>从文件名猜商品名。保守：只收 2~12 字、不带数字/镜头/绿幕/特写/日期/未调。</summary>
    private static List<string> MediaGuessProducts(IEnumerable<string> paths)
    {
        // At most one name is taken from each file: every branch below that accepts a token ends
        // with break.
        var acc = new List<string>();
        foreach (var full in paths)
            foreach (var tok in System.IO.Path.GetFileNameWithoutExtension(full).Split(new[] { '-', '－', '_', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = tok.Trim();
                if (t.Length < 2 || t.Length > 12) continue;
                // Only ASCII digits disqualify a token here.
                if (t.Any(c => c >= '0' && c <= '9')) continue;
                if (t.Contains("镜头") || t.Contains("绿幕") || t.Contains("特写") || t.Contains("月") || t.Contains("日") || t.Contains("未调")) continue;
                // After the prefix character is trimmed and the two listed words are removed, the
                // token is checked again, because it may now be shorter than two characters.
                t = t.TrimStart('煎').Replace("盒装", "").Replace("盘子", "");
                if (t.Length < 2) continue;
                // Names where one is a prefix of the other count as the same product, and the
                // shorter one is kept. For example, "牛排套餐" from one file is replaced by "牛排" from
                // a later file.
                var same = acc.FirstOrDefault(x => x.StartsWith(t, StringComparison.Ordinal) || t.StartsWith(x, StringComparison.Ordinal));
                if (same == null) { acc.Add(t); break; }
                if (t.Length >= same.Length) break;
                // The shorter name is moved to the end of the list in place of the longer one.
                acc.Remove(same); acc.Add(t); break;
            }
        return acc;
    }

    /// <summary>
    /// 从弹夹移除登记（不删磁盘文件 —— 那是你的原始素材）。
    /// body: { device, productId, channel, track:a|b|green|sticker, path }   track 省略则所有轨道里的这条都移除。
    /// </summary>
    private static object MediaRefRemove(byte[] body)
    {
        var b = MediaJson(body);
        var dev = Sanitize(JsStr(b, "device")); if (dev.Length == 0) dev = "phone";
        var pid = Sanitize(JsStr(b, "productId")); if (pid.Length == 0) pid = "default";
        var ch = ChKeyOf(JsStr(b, "channel"));
        var rawTrack = JsStr(b, "track").Trim().ToLowerInvariant();
        // A track only narrows the removal when it is one of the four known keys. A missing or
        // unknown track removes the path from every track.
        var hasTrack = rawTrack is "a" or "b" or "green" or "sticker";
        var track = RefTrackKey(rawTrack);
        // As in rename, "file" is accepted when "path" is empty.
        var target = JsStr(b, "path").Trim(); if (target.Length == 0) target = JsStr(b, "file").Trim();
        if (target.Length == 0) return new { ok = false, msg = "path 为空：不知道要移除哪一条" };

        var removed = 0;
        lock (_refLock)
        {
            // Unlike the other handlers, this one has no try/catch, so an InvalidDataException
            // from a corrupt ledger reaches the caller.
            var all = MediaRefAll();
            if (all.TryGetValue(MediaRefKey(ch, dev, pid), out var list))
            {
                // All matching entries are removed, so duplicates of the same path in a track go
                // together. Files on disk are never touched.
                removed = list.RemoveAll(x => string.Equals(x.path, target, StringComparison.OrdinalIgnoreCase)
                                              && (!hasTrack || RefTrackKey(x.track) == track));
                // The ledger is written only when something was actually removed.
                if (removed > 0) MediaRefSave(all);
            }
        }
        // When nothing matched, or the key has no list at all, the message names the track or the
        // whole list depending on hasTrack.
        if (removed == 0) return new { ok = false, removed = 0, msg = "这条不在" + (hasTrack ? RefTrackLabel(track) + "弹夹" : "登记清单") + "里：" + target };
        return new { ok = true, removed, track = hasTrack ? track : "", trackName = hasTrack ? RefTrackLabel(track) : "", msg = "只从弹夹移除引用，原文件一个字节没动" };
    }

    /// <summary>
    /// 素材库清单。指定了素材文件夹（参数或已记下的）就只列那个文件夹；
    /// 否则列素材池 A / B 下子目录 / overlays / stickers 四桶，再并入账本里登记的引用（断链标 missing）。
    /// </summary>
    private static object MediaFiles(string channel, string device, string productId, string? srcDir = null)
    {
        try
        {
            // Device, product and channel are normalized the same way as in MediaRefs, so both
            // listings read the same ledger key.
            var dev = Sanitize(string.IsNullOrWhiteSpace(device) ? "phone" : device);
            var pid = Sanitize(string.IsNullOrWhiteSpace(productId) ? "default" : productId);
            var ch = ChKeyOf(channel);

            // 有素材文件夹：只用这一个文件夹（不扫素材池）
            var src = (srcDir ?? "").Trim().Trim('"');
            // A source folder given as an argument takes priority, with whitespace and surrounding
            // quotes stripped, so a pasted "D:\clips" with quotes works. Otherwise the folder
            // saved by MediaSrcGet is used.
            if (src.Length == 0) src = MediaSrcGet(ch, dev, pid);
            if (src.Length > 0)
            {
                if (!Directory.Exists(src))
                    return new { ok = false, msg = "找不到素材文件夹：" + src + "（可能被改名、移动或拔盘）；点「素材池」可以切回去" };
                // Once a source folder is set, the pool and the ledger are both skipped; only
                // MediaFilesFromDir decides what is listed.
                return MediaFilesFromDir(src, dev, pid, ch);
            }

            var root = MediaPoolRoot(ch, dev, pid);

            // 默认素材池只扫 A/B/overlays/stickers 四桶
            var a = MediaFilesIn(Path.Combine(root, "A"), false);
            // Each subfolder of B becomes its own bucket, named after the folder and sorted
            // without case. Ledger entries for track b are matched to these bucket names further
            // down.
            var buckets = new List<(string tag, List<MediaItem> items)>();
            var b = Path.Combine(root, "B");
            if (Directory.Exists(b))
                foreach (var d in Directory.GetDirectories(b).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    buckets.Add((Path.GetFileName(d), MediaFilesIn(d, false)));
            // overlays is the only pool folder scanned with the true flag.
            var green = MediaFilesIn(Path.Combine(root, "overlays"), true);  // 绿幕叠加
            var sticker = MediaFilesIn(Path.Combine(root, "stickers"), false);  // 贴片浮层

            // 引用模式：账本里登记的原始路径也照常显示
            var refs = MediaRefList(ch, dev, pid);
            foreach (var r in refs)
            {
                // Ledger entries keep their absolute path in both full and src. @ref marks them so
                // that the duration probe below skips them.
                var it = new MediaItem
                {
                    full = r.path,
                    name = r.name.Length > 0 ? r.name : Path.GetFileName(r.path),
                    @ref = true,
                    src = r.path,
                    missing = !File.Exists(r.path),
                };
                if (!it.missing)
                {
                    // Duration comes from the player's cached value in seconds, converted to
                    // milliseconds and rounded; 12.3456 s becomes 12346. Images get 0, and a
                    // failed file check leaves size and duration unset.
                    try { var fi = new FileInfo(r.path); it.size = fi.Length; it.mtime = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"); it.is_image = IsImageExt(r.path); it.dur_ms = it.is_image ? 0 : (long)Math.Round(PlayerService.CachedDurationOf(r.path) * 1000); } catch { }
                }
                // The stored track is already lowercased by MediaRefAll. Values other than green,
                // sticker or b fall through to the A list.
                if (r.track == "green") green.Add(it);
                else if (r.track == "sticker") sticker.Add(it);
                else if (r.track == "b")
                {
                    // A b entry without a tag goes to the "default" bucket. Tags match existing
                    // bucket names without case, and unknown tags create a new bucket after the
                    // pool folders.
                    var tg = r.tag.Length > 0 ? r.tag : "default";
                    var bi = buckets.FindIndex(x => string.Equals(x.tag, tg, StringComparison.OrdinalIgnoreCase));
                    if (bi < 0) buckets.Add((tg, new List<MediaItem> { it }));
                    else buckets[bi].items.Add(it);
                }
                else a.Add(it);
            }
            // The flat items list keeps the display order: A, then the B buckets in order, then
            // green, then sticker.
            var items = new List<MediaItem>();
            items.AddRange(a);
            foreach (var kv in buckets) items.AddRange(kv.items);
            items.AddRange(green);
            items.AddRange(sticker);
            // 素材池里还没有时长的视频补探时长（引用项不在这里探）
            var probe = new List<string>();
            foreach (var x in items)
                if (!x.is_image && x.dur_ms <= 0 && !x.@ref) { try { probe.Add(Path.Combine(PlayerService.Root, x.full.Replace('/', Path.DirectorySeparatorChar))); } catch { } }
            if (probe.Count > 0)
                PlayerService.ProbeDurationsOf(probe);
            // The A, green and sticker folders are always included even when empty, while the B
            // folders exist only as buckets were found or created.
            var foldersAll = new List<object>
            {
                new { track = "a", tag = "", name = "主画面 · 常驻", items = a },
            };
            foreach (var kv in buckets) foldersAll.Add(new { track = "b", tag = kv.tag, name = "切换面 · " + kv.tag, items = kv.items });
            foldersAll.Add(new { track = "green", tag = "", name = "绿幕 · 叠加层", items = green });
            foldersAll.Add(new { track = "sticker", tag = "", name = "贴片 · 浮层", items = sticker });
            return new
            {
                ok = true, device = dev, productId = pid, channel = ch, root,
                rootExists = Directory.Exists(root),
                count = items.Count, refCount = refs.Count,
                folders = foldersAll,
            };
        }
        catch (Exception e) { return new { ok = false, msg = e.Message }; }
    }

    /// <summary>
    /// Location of the _libsrc.json file inside the player root.
    /// </summary>
    private static string MediaSrcFile => Path.Combine(PlayerService.Root, "_libsrc.json");
}
