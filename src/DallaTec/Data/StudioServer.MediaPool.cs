/*
 * Imports a product folder's media into one channel's player, reconciles and clears that player's
 * B track, and deletes or renames files in the local media pool. MediaProduct removes the assets
 * under the player's current tag and posts A, B, chroma and sticker commands to the player's port.
 * It also records references, waits on MediaSettle and returns a state built by MediaStateShape.
 * MediaDelete and MediaRename both resolve their target through ResolvePhoneMediaPath, which maps
 * device, product and track to a folder and refuses paths outside the base root; both reply with
 * the refreshed library. Loop accepts TCP connections, and HandleClient parses each request by
 * hand, answers OPTIONS and the blocked gate itself, and passes everything else to Dispatch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data
{
    /// <summary>
    /// 本机本地服务：引导安装页（点击开工即装齐）· API · 模特元素页 · 下载直链 · 数据库浏览（EXE 内置）
    /// — 口径：只用中文/英文；后端显示版本 <see cref="Version"/>；前端脚本带 build 标记（见 StartupBootstrap.BootPageHtml）
    /// </summary>
    public static partial class StudioServer
    {
        // 「功能 1 单路」透传给各品播放器：写口带在 channel 上，各路各管各的
        private static object MediaProduct(byte[] body)
        {
            var j = MediaJson(body);
            var channel = JsStr(j, "channel").Trim();
            if (channel.Length == 0) channel = "C1"; // 默认左栏 C1

            var root = JsStr(j, "root").Trim();
            // The product root must exist before any player command is sent, so a bad path leaves
            // the player untouched.
            if (root.Length == 0 || !Directory.Exists(root))
                return new { ok = false, channel, msg = "品目录不存在：" + root };
            // Sanitize runs before the default, so an id that sanitizes to empty also becomes
            // "default"; this id keys every MediaRefAddMany call below.
            var productId = Sanitize(JsStr(j, "productId"));
            if (productId.Length == 0) productId = "default";

            // One /status read gives both the port and the snapshot the rest of the method works
            // from; a non-positive port means no player resolved for the channel, and a null
            // snapshot means the player did not answer.
            var (port, s) = MediaPlayerStatus(channel);
            if (port <= 0) return new { ok = false, channel, msg = "这一路播放器没在跑（" + channel + "）—— 先点「启动播放器」" };
            if (s == null) return new { ok = false, channel, msg = "这一路播放器没回话" };

            var notes = new List<string>();
            var cells = new List<object>();
            // These feed the response: aOk is what the player reports as added, bGroups and bFiles
            // count folders and videos found on disk, and chromaN and stickerN count files found.
            int aOk = 0, bGroups = 0, bFiles = 0, chromaN = 0, stickerN = 0;

            var it = s.Value;
            // 先去掉同 tag 已挂的那一份，再重挂
            it.TryGetProperty("assets", out var assets);
            // An empty tag falls back to _兜底, so the removal loop below always targets some tag.
            var aTag = JsStr(assets, "tag").Trim();
            if (aTag.Length == 0) aTag = "_兜底";

            JsonElement arr;
            // arr is reset to default whenever assets is not an object or items is not an array,
            // so the removal loop runs only over a real array.
            if (assets.ValueKind != JsonValueKind.Object ||
                !assets.TryGetProperty("items", out arr) ||
                arr.ValueKind != JsonValueKind.Array) arr = default;
            if (arr.ValueKind == JsonValueKind.Array)
                foreach (var o in arr.EnumerateArray())
                {
                    var nm = JsStr(o, "name").Trim();
                    // One asset-remove is sent per named item under the old tag; the return value
                    // is not read.
                    if (nm.Length > 0) MediaPostJson(port, new { cmd = "asset-remove", tag = aTag, name = nm });
                }

            // A 底片（铁律：概率 100%）→ assets 单层
            string aRoll = MediaSubDir(root, "A", "aroll", "a镜头", "a-roll") ?? "";
            // aRoll is empty when MediaSubDir finds none of the listed folder names; A files then
            // come from the root's top-level videos instead of a probe scan.
            List<string> aFiles;
            if (aRoll.Length > 0)
            {
                // VideoProbe.ScanFolder splits the A folder into valid files, which become aFiles,
                // and invalid ones, which go back to the caller in skipped with their reason.
                var r = VideoProbe.ScanFolder(aRoll);
                aFiles = r.Valid.Select(x => x.path).ToList();
                cells.AddRange(r.Invalid.Select(x => (object)new { path = x.path, name = x.name, reason = x.reason }));
                if (aFiles.Count > 0) notes.Add("A 底片取自 " + Path.GetFileName(aRoll));
            }
            else
            {
                // Without an A folder only the top level of root is read, and files are filtered
                // by extension only.
                aFiles = Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly).Where(VideoProbe.IsVideoExt).ToList();
                if (aFiles.Count > 0) notes.Add("没有 A 子目录，已用品目录根下的 " + aFiles.Count + " 条视频当 A 底片");
            }
            if (aFiles.Count > 0)
            {
                // The tag used for adding prefers active_tag from the snapshot, then the assets
                // tag, then _兜底, so it can differ from aTag used for the removals above.
                var tag = JsStr(s.Value, "active_tag").Trim();
                if (tag.Length == 0) tag = JsStr(s.Value.TryGetProperty("assets", out var aEl) ? aEl : default, "tag").Trim();
                if (tag.Length == 0) tag = "_兜底";
                // MediaAssetAdded reduces the player's asset-add reply to the number of files
                // accepted; that count is what the response reports as a.added.
                aOk = MediaAssetAdded(MediaPostJson(port, new { cmd = "asset-add", tag, files = aFiles }));
                if (aOk == 0 && aFiles.Count > 0) // 播放器刚起来 asset-state 还没就绪，第一次会一个没挂上 —— 歇一下再挂一次
                {
                    Thread.Sleep(1800);
                    // There is exactly one retry; if it also yields zero, the note below is added.
                    aOk = MediaAssetAdded(MediaPostJson(port, new { cmd = "asset-add", tag, files = aFiles }));
                    if (aOk > 0) notes.Add("播放器刚起来，A 底片第 2 次才挂上（已自动重试）");
                }
                // References are recorded for every A file found, whether or not the player
                // accepted them.
                MediaRefAddMany(channel, "phone", productId, "a", "", aFiles);
                if (aOk == 0) notes.Add("A 底片一条也没加进去（看 skipped）");
            }
            else notes.Add("没找到 A 底片（缺 " + Path.Combine(root, "A") + "）");

            // B 底片 → ab 轨
            var bRoot = MediaSubDir(root, "B", "broll", "b镜头", "b-roll") ?? "";
            var bFlat = new List<string>();
            if (bRoot.Length > 0)
            {
                // Each immediate subfolder of B is one group; when subfolders exist, videos lying
                // loose in B itself are not counted or sent.
                var subs = Directory.GetDirectories(bRoot);
                bGroups = subs.Length;
                if (subs.Length == 0)
                {
                    // With no subfolders, only top-level videos of B are taken and sent to the
                    // player as one explicit file list with once set.
                    var all = Directory.EnumerateFiles(bRoot, "*", SearchOption.TopDirectoryOnly).Where(VideoProbe.IsVideoExt).ToList();
                    bFiles = all.Count;
                    bFlat.AddRange(all);
                    if (bFiles > 0)
                    {
                        // 整个目录下就一堆散视频 → 一个卡槽
                        var fb = MediaPostJson(port, new { cmd = "ab", track = WorkbenchShelfKey, files = all, once = true });
                        // A null reply only adds a note; the group note and the references below
                        // are still written.
                        if (fb == null) notes.Add("B 轨写入没回话");
                        notes.Add("B 目录没有卡槽子文件夹，已把 " + bFiles + " 条并成一个卡槽「detail」");
                        MediaRefAddMany(channel, "phone", productId, "b", "detail", all);
                    }
                    else notes.Add("B 目录下没有可播视频");
                }
                else
                {
                    foreach (var sub in subs)
                    {
                        // The search inside each group folder is recursive, and the group recorded
                        // is the subfolder's own name.
                        var files = Directory.EnumerateFiles(sub, "*", SearchOption.AllDirectories).Where(VideoProbe.IsVideoExt).ToList();
                        bFiles += files.Count;
                        bFlat.AddRange(files);
                        MediaRefAddMany(channel, "phone", productId, "b", Path.GetFileName(sub), files);
                    }
                    // For grouped B folders the player gets the B root with mapDir rather than a
                    // file list, sent after all references are recorded.
                    var ab = MediaPostJson(port, new { cmd = "ab", track = WorkbenchShelfKey, root = bRoot, mapDir = true });
                    if (ab == null) notes.Add("B 轨写入没回话");
                }
            }
            else notes.Add("没找到 B 目录（缺 " + Path.Combine(root, "B") + "）");

            // 绿幕层（chroma）→ 35% 概率随机叠在 A 上；没有就不碰
            var ov = MediaSubDir(root, "overlays", "绿幕", "overlay", "green") ?? "";
            // chromaFiles is kept only for the mixed-product check near the end.
            var chromaFiles = new List<string>();
            if (ov.Length > 0)
            {
                // Overlay videos are collected recursively; when none are found no chroma command
                // is sent, so the player's current overlays are left as they were.
                var fs = Directory.EnumerateFiles(ov, "*", SearchOption.AllDirectories).Where(VideoProbe.IsVideoExt).ToList();
                chromaN = fs.Count;
                chromaFiles.AddRange(fs);
                if (fs.Count > 0)
                {
                    // The list is sent with replace set; the reply is not read.
                    MediaPostJson(port, new { cmd = "chroma", files = fs, replace = true });
                    notes.Add("绿幕层已挂 " + fs.Count + " 条（35% 概率随机叠在 A 上）");
                    MediaRefAddMany(channel, "phone", productId, "green", "", fs);
                }
            }
            // 贴片（stickers）：png，插在 A 上，用户可在播放器拖动 —— 自动挂
            var stDir = Path.Combine(root, "stickers");
            // Stickers are read only from a folder named exactly stickers and only as top-level
            // *.png, unlike the alternative folder names tried for the other tracks.
            var stickerFiles = new List<string>();
            if (Directory.Exists(stDir))
            {
                stickerFiles = Directory.EnumerateFiles(stDir, "*.png", SearchOption.TopDirectoryOnly).ToList();
                if (stickerFiles.Count > 0)
                {
                    // sticker-clear is sent only when at least one png exists, so an empty
                    // stickers folder leaves the player's stickers as they were.
                    MediaPostJson(port, new { cmd = "sticker-clear" });
                    foreach (var f in stickerFiles) MediaPostJson(port, new { cmd = "sticker-add", path = f });
                    notes.Add("贴片已自动挂 " + stickerFiles.Count + " 张（默认位置，进播放器可拖）");
                    MediaRefAddMany(channel, "phone", productId, "sticker", "", stickerFiles);
                }
                // stickerN is set whenever the folder exists, including zero.
                stickerN = stickerFiles.Count;
            }

            // 这批素材明显混了两个以上的品，就提醒一句 —— 一台机只装一个品更省事
            var guessProducts = MediaGuessProducts(aFiles.Concat(bFlat).Concat(chromaFiles));
            if (guessProducts.Count >= 2)
                notes.Add("这批素材看起来混了 " + guessProducts.Count + " 个品（" + string.Join(" / ", guessProducts) + "）—— 一台机只装一个品更稳，建议按品拆成几个文件夹分别导入");

            // The final state prefers the settled status; if that is not a JSON object, the first
            // snapshot s is used.
            var statusOut = MediaSettle(port, 4000);
            // ok is true if any A file was accepted, any B file was found or any overlay was
            // found; stickers alone do not make it true.
            return new
            {
                ok = aOk > 0 || bFiles > 0 || chromaN > 0,
                channel, root,
                a = new { added = aOk },
                b = new { root = bRoot, groups = bGroups, files = bFiles },
                overlays = new { count = chromaN },
                stickers = new { added = stickerN, note = stickerN > 0 ? "贴片已自动挂，进播放器可拖" : "" },
                skipped = cells,
                notes,
                state = MediaStateShape(statusOut.ValueKind == JsonValueKind.Object ? statusOut : s.Value, port, channel),
            };
        }

        // ── 素材面板单路：只读一次 /status ────────────────────────────────────
        private static (int port, System.Text.Json.JsonElement? s) MediaPlayerStatus(string channel)
        {
            // When the port is not positive, /status is not requested and the snapshot is null.
            var port = ResolvePlayerPort(channel);
            var st = port <= 0 ? (System.Text.Json.JsonElement?)null : MediaGetJson(port, "/status");
            return (port, st);
        }

        /// <summary>
        /// Reconciles the B-track settings between the player's status and the config stored on
        /// disk for that port, in at most one direction per call.
        /// </summary>
        private static object MediaEnsure(byte[] body)
        {
            var j = MediaJson(body);
            var channel = JsStr(j, "channel").Trim();
            if (channel.Length == 0) channel = "C1";

            var port = ResolvePlayerPort(channel);
            if (port <= 0) return new { ok = false, channel, msg = "这一路播放器没在跑" };

            var s = MediaGetJson(port, "/status");
            if (s == null) return new { ok = false, channel, msg = "这一路播放器没回话" };

            var ab = s.Value.TryGetProperty("ab", out var abEl) ? abEl : default;
            var bDir = JsStr(ab, "b_dir").Trim();
            var bTag = JsStr(ab, "b_tag").Trim();
            var bExplicit = new List<string>();
            // Only string entries of b_explicit are kept, trimmed, and blank ones are dropped.
            if (ab.ValueKind == JsonValueKind.Object && ab.TryGetProperty("b_explicit", out var bex) && bex.ValueKind == JsonValueKind.Array)
                foreach (var x in bex.EnumerateArray())
                    if (x.ValueKind == JsonValueKind.String) { var v = (x.GetString() ?? "").Trim(); if (v.Length > 0) bExplicit.Add(v); }

            var cfg = MediaDiskCfg(port);
            // Each side counts as set when any of its three fields (dir, explicit list, tag) is
            // non-empty.
            var tauriSet = bDir.Length > 0 || bExplicit.Count > 0 || bTag.Length > 0;
            var diskSet = cfg.dir.Length > 0 || cfg.exp.Count > 0 || cfg.tag.Length > 0;
            var src = "";
            // Player empty but disk set: the disk values are pushed to the player with apply, and
            // src becomes to_player.
            if (!tauriSet && diskSet)
            {
                MediaPostJson(port, new { cmd = "ab", track = WorkbenchShelfKey, dir = cfg.dir, b_explicit = cfg.exp, b_tag = cfg.tag, apply = true });
                src = "to_player";
            }
            else if (tauriSet && (!cfg.ok || !string.Equals(cfg.dir, bDir, StringComparison.OrdinalIgnoreCase) ||
                                  !string.Equals(cfg.tag, bTag, StringComparison.OrdinalIgnoreCase) || !MediaSameSet(cfg.exp, bExplicit)))
            {
                // Player set and the disk read failed or differs: the player's own values are
                // posted back with apply and then written to disk. Example: player b_dir D:\x with
                // disk dir empty takes this branch and gives src to_disk. Dir and tag compare
                // ignoring case, and the lists compare with MediaSameSet.
                MediaPostJson(port, new { cmd = "ab", track = WorkbenchShelfKey, dir = bDir, b_explicit = bExplicit, b_tag = bTag, apply = true });
                // 盘上配置与播放器不一致时才写盘
                if (!cfg.ok || !string.Equals(cfg.dir, bDir, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(cfg.tag, bTag, StringComparison.OrdinalIgnoreCase) || !MediaSameSet(cfg.exp, bExplicit))
                    MediaDiskWrite(port, bDir, bExplicit, bTag);
                src = "to_disk";
            }
            // When both sides are empty, or both match, src stays empty and the first snapshot is
            // returned without waiting.
            var statusOut = src.Length > 0 ? MediaSettle(port, 4000) : s.Value;
            return new { ok = true, channel, src, state = MediaStateShape(statusOut.ValueKind == JsonValueKind.Object ? statusOut : s.Value, port, channel) };
        }

        // 清空 = 只清掉工作台这一轨（b_tag、b_explicit 置空）；清空不动 B 目录（改走删除按钮）
        private static object MediaClear(byte[] body)
        {
            var j = MediaJson(body);
            var channel = JsStr(j, "channel").Trim();
            if (channel.Length == 0) channel = "C1";

            var port = ResolvePlayerPort(channel);
            if (port <= 0) return new { ok = false, channel, msg = "这一路播放器没在跑" };

            var r = MediaPostJson(port, new { cmd = "ab", track = WorkbenchShelfKey, clear = true, dir = "", b_explicit = Array.Empty<string>(), b_tag = "" });
            // A null reply from the clear stops here; otherwise the settled status is preferred
            // and the clear reply itself is the fallback state.
            if (r == null) return new { ok = false, channel, msg = "B 轨清空没回话" };

            var state = MediaSettle(port, 4000);
            var src = state.ValueKind == JsonValueKind.Object ? state : r.Value;
            return new { ok = true, channel, state = MediaStateShape(src, port, channel) };
        }

        // 把「品→端→类型(a / b 分组 / 绿幕 / 贴片) → 对应文件夹」解析好 + 校验路径不许跳出所在的根。返回 (root, folder, 归一化绝对路径, 错误)
        private static (string root, string folder, string path, string err) ResolvePhoneMediaPath(JsonElement rootJson)
        {
            // Device and product pass through Sanitize and fall back to phone and default; the
            // track is lowercased, so the matching below ignores case.
            var device = Sanitize(JsStr(rootJson, "device"));
            if (device.Length == 0) device = "phone";
            var productId = Sanitize(JsStr(rootJson, "productId"));
            if (productId.Length == 0) productId = "default";
            var track = JsStr(rootJson, "track").Trim().ToLowerInvariant();
            // The B group name comes from tag, or from keyword when tag sanitizes to empty.
            var explicitTag = Sanitize(JsStr(rootJson, "tag").Trim());
            if (explicitTag.Length == 0) explicitTag = Sanitize(JsStr(rootJson, "keyword").Trim());
            var rel = JsStr(rootJson, "file").Trim();

            // rootFull is the absolute pool root for this channel, device and product, and is the
            // default base for the containment check.
            var root = MediaPoolRoot(JsStr(rootJson, "channel"), device, productId);
            var rootFull = Path.GetFullPath(root);
            // b goes to B/<tag or default>, green/overlay/overlays go to overlays, sticker/png go
            // to stickers, and anything else, including an empty track, goes to A.
            var folder = track switch
            {
                "b" => Path.Combine("B", explicitTag.Length > 0 ? explicitTag : "default"),
                "green" or "overlay" or "overlays" => "overlays",
                "sticker" or "png" => "stickers",
                _ => "A",
            };
            var targetFolder = Path.Combine(root, folder);
            var native = "";
            var err = "";
            // file 可为「绝对路径」或「相对素材池根的 storage_path」；以 phone/ 开头的按 phone/ 根解析。
            // 都只认落在对应根里的素材 —— 不许删/改别的地方
            var baseDir = rootFull;
            // relNorm uses forward slashes with leading ones stripped, so /phone/x and \phone\x
            // both match the phone/ prefix.
            var relNorm = rel.Replace('\\', '/').TrimStart('/');
            if (Path.IsPathRooted(rel))
            {
                // An absolute file is taken as given, but baseDir stays rootFull, so it must still
                // lie under this product's pool root.
                native = Path.GetFullPath(rel);
            }
            else if (relNorm.Length > 0)
            {
                // A phone/ prefix is resolved against PlayerService.Root and checked against that
                // root; example: phone/x.mp4 becomes <PlayerService.Root>/phone/x.mp4. Other
                // relative paths are resolved and checked against rootFull.
                baseDir = relNorm.StartsWith("phone/", StringComparison.OrdinalIgnoreCase) ? Path.GetFullPath(PlayerService.Root) : rootFull;
                native = Path.GetFullPath(Path.Combine(baseDir, relNorm.Replace('/', Path.DirectorySeparatorChar)));
            }
            else if (track == "b" && explicitTag.Length > 0)
            {
                // With an empty file on the b track but a tag given, the target is the group
                // folder itself, so a whole group can be addressed.
                native = Path.GetFullPath(targetFolder);
            }
            else
            {
                // root and folder are still returned with the error, so callers check err before
                // the path.
                err = "file 为空";
            }
            if (native.Length > 0)
            {
                // 旧前端有时只剩「文件名」：相对当前轨补全一次，b 轨再到各分组里找
                if (!File.Exists(native) && !Directory.Exists(native) && rel.Length > 0 && !rel.Contains("/") && !rel.Contains("\\") && !Path.IsPathRooted(rel))
                {
                    var cand = Path.Combine(targetFolder, rel);
                    if (File.Exists(cand)) { native = Path.GetFullPath(cand); }
                    if (!File.Exists(native) && track == "b")
                    {
                        var band = Path.Combine(root, "B");
                        if (Directory.Exists(band))
                        {
                            foreach (var sub in Directory.EnumerateDirectories(band))
                            {
                                var sp = Path.Combine(sub, rel);
                                if (File.Exists(sp)) { native = Path.GetFullPath(sp); break; }
                            }
                        }
                    }
                }
                // The path relative to baseDir must not be ".", which is the base itself, nor
                // start with "..", nor be rooted. Example: with root C:\pool\p, a file of
                // ../other/x.mp4 resolves to C:\pool\other\x.mp4, gives ..\other\x.mp4 and is
                // refused.
                var full = Path.GetFullPath(native);
                var relToBase = Path.GetRelativePath(baseDir, full);
                if (relToBase == "." || relToBase.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relToBase))
                    return (root, targetFolder, "", "素材路径越界：" + rel);
                // On success the path returned is normalized and absolute and err is empty.
                native = full;
            }
            return (root, targetFolder, native, err);
        }

        // 删了文件后往上收空目录（B 轨删空了别留个空壳子文件夹）；遇到非空目录就停
        private static void TryRemoveEmptyParents(string start)
        {
            try
            {
                // Walks from start upward, deleting each empty directory with a non-recursive
                // delete, and stops at the first non-empty directory or the first failure.
                var di = new DirectoryInfo(start);
                while (di != null)
                {
                    try
                    {
                        // Any file or subfolder counts, so a folder holding only an empty
                        // subfolder is kept.
                        if (di.EnumerateFileSystemInfos().Any()) break;
                        di.Delete();
                    }
                    catch { break; }
                    di = di.Parent;
                }
            }
            catch { }
        }

        // 『删除』：从本机素材池里真的删掉这个素材文件（或目录），再回这台机现在的素材库
        private static object MediaDelete(byte[] body)
        {
            try
            {
                var j = MediaJson(body);
                // device is required here, unlike rename and path resolution where it defaults to
                // phone; the check uses the raw trimmed value before Sanitize.
                var device = JsStr(j, "device").Trim();
                if (device.Length == 0)
                    return new { ok = false, msg = "缺少 device：删除请求必须带 device（如 phone），不许默认猜一台" };
                // ref=true → 走登记删除
                if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty("ref", out var refEl) && refEl.ValueKind == JsonValueKind.True)
                    return MediaRefRemove(body);

                // The ref branch above accepts only a JSON true and hands the raw body to
                // MediaRefRemove before any path is resolved; past it, the file itself is deleted.
                var device2 = Sanitize(device);
                if (device2.Length == 0) return new { ok = false, msg = "device 不合法：" + device };
                var productId = Sanitize(JsStr(j, "productId"));
                if (productId.Length == 0) productId = "default";

                // ResolvePhoneMediaPath reads device and productId from the same JSON again, so
                // the folder it checks matches the library returned below.
                var pth = ResolvePhoneMediaPath(j);
                if (pth.err.Length > 0) return new { ok = false, msg = pth.err };
                if (pth.path.Length == 0) return new { ok = false, msg = "file 为空，无法定位要删的素材" };
                // A path that no longer exists is reported as a failure, not as already removed.
                var existed = File.Exists(pth.path) || Directory.Exists(pth.path);
                if (!existed)
                    return new { ok = false, removed = false, path = pth.path, msg = "磁盘上找不到这个素材（可能已被删）：" + pth.path };
                try
                {
                    // Directories are deleted recursively, which is how a whole B group addressed
                    // by tag alone is removed.
                    if (Directory.Exists(pth.path)) Directory.Delete(pth.path, true);
                    else File.Delete(pth.path);
                }
                catch (Exception e)
                {
                    return new { ok = false, msg = "删除失败：" + e.Message, path = pth.path };
                }
                // Cleanup starts at the resolved track folder; if that folder is now empty it is
                // removed and the walk goes on to its parents.
                if (Directory.Exists(pth.folder)) TryRemoveEmptyParents(pth.folder);
                var lib = MediaLibrary(JsStr(j, "channel"), device2, productId);
                return new { ok = true, path = pth.path, removed = existed, library = lib };
            }
            catch (Exception e)
            {
                // Any other exception becomes an ok=false reply carrying its message.
                return new { ok = false, msg = e.Message };
            }
        }

        // 『改名』：前端侧栏「素材池」的改名 —— 在本目录里把文件改名/改分组（不改所在目录的类型）
        private static object MediaRename(byte[] body)
        {
            try
            {
                var j = MediaJson(body);
                // Unlike delete, device defaults to phone here.
                var device = Sanitize(JsStr(j, "device"));
                if (device.Length == 0) device = "phone";
                var productId = Sanitize(JsStr(j, "productId"));
                if (productId.Length == 0) productId = "default";
                var track = JsStr(j, "track").Trim().ToLowerInvariant();
                var newName = Sanitize(JsStr(j, "name").Trim());
                var newGroup = Sanitize(JsStr(j, "tag").Trim());
                if (newGroup.Length == 0) newGroup = Sanitize(JsStr(j, "keyword").Trim());
                // A request must ask for at least a new name or a new group.
                if (newName.Length == 0 && newGroup.Length == 0) return new { ok = false, msg = "name 和 tag/keyword 至少要给一个" };

                var pth = ResolvePhoneMediaPath(j);
                if (pth.err.Length > 0) return new { ok = false, msg = pth.err };
                // Only files can be renamed; a directory coming out of resolution fails here.
                if (!File.Exists(pth.path)) return new { ok = false, msg = "找不到素材：" + pth.path };

                var old = pth.path;
                var oldExt = Path.GetExtension(old);
                var targetDir = Path.GetDirectoryName(old) ?? pth.folder;
                var oldName = Path.GetFileName(old);
                // On the b track a new group moves the file to B/<group> under the pool root;
                // other tracks keep the file's current directory.
                if (track == "b" && newGroup.Length > 0)
                    targetDir = Path.Combine(Path.Combine(pth.root, "B"), newGroup);
                if (newName.Length > 0)
                {
                    oldName = newName;
                    // A new name without an extension keeps the old one: renaming clip.mp4 to hero
                    // gives hero.mp4.
                    if (Path.GetExtension(newName).Length == 0 && oldExt.Length > 0) oldName = newName + oldExt;
                }
                Directory.CreateDirectory(targetDir);
                var dest = Path.Combine(targetDir, oldName);
                var i = 1;
                // On a clash, _1, _2 and so on are appended until the name is free; if hero.mp4 is
                // taken the result is hero_1.mp4. The loop also stops when dest equals the old
                // path, so renaming to the current name is a no-op.
                while (File.Exists(dest) && !string.Equals(dest, old, StringComparison.OrdinalIgnoreCase))
                {
                    dest = Path.Combine(targetDir, Path.GetFileNameWithoutExtension(oldName) + "_" + i + Path.GetExtension(oldName));
                    i++;
                }
                // The comparison ignores case, so a rename that changes only letter case does not
                // move the file.
                if (!string.Equals(dest, old, StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(old, dest);
                    if (Directory.Exists(pth.folder)) TryRemoveEmptyParents(pth.folder);
                }
                // rel is relative to PlayerService.Root with forward slashes, the same form that
                // phone/ resolution accepts.
                var relToLib = Path.GetRelativePath(PlayerService.Root, dest).Replace("\\", "/");
                var libNew = MediaLibrary(JsStr(j, "channel"), device, productId);
                // For b, newGroup in the reply is the requested group, or else the name of the
                // folder the file ended up in.
                return new { ok = true, path = dest, rel = relToLib, newGroup = track == "b" ? (newGroup.Length > 0 ? newGroup : Path.GetFileName(Path.GetDirectoryName(dest))) : "", newName = Path.GetFileName(dest), library = libNew };
            }
            catch (Exception e)
            {
                return new { ok = false, msg = e.Message };
            }
        }

        // 解析请求参数（自动 URL 解码）
        private static string? Q(Dictionary<string, string> d, string key)
            => d.TryGetValue(key, out var v) ? v : null;

        /// <summary>
        /// Splits on &amp;, skips parts without =, and URL-decodes key and value, leaving + as is.
        /// Keys ignore case and later duplicates win, so a=1&amp;A=2&amp;b gives {a: 2}.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int idx = part.IndexOf('=');
                if (idx < 0) continue;
                string k = Uri.UnescapeDataString(part.Substring(0, idx));
                string v = Uri.UnescapeDataString(part.Substring(idx + 1));
                if (k.Length > 0) d[k] = v;
            }
            return d;
        }

        private static string ProductVersion()
        {
            try
            {
                var v = typeof(StudioServer).Assembly.GetName().Version;
                if (v != null) return v.Revision > 0 ? v.ToString(4) : v.ToString(3);
            }
            catch { }
            return Version;
        }

        private static void Loop()
        {
            // The outer loop binds again after any failure, sleeping 1.5 s between attempts while
            // _running stays true.
            while (_running)
            {
                TcpListener? l = null;
                try
                {
                    // Listens on all interfaces at _port; _listener holds the active listener and
                    // is set to null when it fails.
                    l = new TcpListener(IPAddress.Any, _port);
                    l.Start();
                    _listener = l;
                    while (_running)
                    {
                        var client = l.AcceptTcpClient();
                        client.NoDelay = true;
                        // Each client gets its own background thread, so a slow request does not
                        // hold up accepting, and these threads do not keep the process alive.
                        new Thread(() => HandleClient(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception ex)
                {
                    _listener = null;
                    try { LogService.Info("工作台端口 " + _port + " 没绑上：" + ex.Message + "（1.5 秒后重试）"); } catch { }
                    if (_running) Thread.Sleep(1500);
                }
                finally
                {
                    // Stop in finally runs both after an error and once _running turns false.
                    try { l?.Stop(); } catch { }
                }
            }
        }

        private static void HandleClient(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    // A read that waits more than 15 s throws into the outer catch, and the
                    // connection is dropped without a reply.
                    stream.ReadTimeout = 15000;
                    // 读请求头（至 \r\n\r\n）
                    var buf = new byte[8192];
                    using var head = new MemoryStream();
                    int headerEnd = -1;
                    // Header bytes are read in 8 KB chunks until the blank line appears, with a
                    // cap of 256 KB checked before each read; a closed stream or an unfinished
                    // header drops the connection without a reply.
                    while (head.Length < 262144)
                    {
                        int n = stream.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        head.Write(buf, 0, n);
                        // The whole buffer is searched again after each chunk, so a \r\n\r\n split
                        // across two reads is still found.
                        headerEnd = FindHeaderEnd(head.GetBuffer(), (int)head.Length);
                        if (headerEnd >= 0) break;
                    }
                    if (headerEnd < 0) return;

                    var headerStr = Encoding.UTF8.GetString(head.GetBuffer(), 0, headerEnd);
                    var lines = headerStr.Split("\r\n");
                    var parts = lines.Length > 0 ? lines[0].Split(' ') : Array.Empty<string>();
                    // Method and path come from the request line split on spaces; missing parts
                    // default to GET and /, and the method is uppercased.
                    var method = parts.Length > 0 ? parts[0].ToUpperInvariant() : "GET";
                    var fullPath = parts.Length > 1 ? parts[1] : "/";
                    int qIdx = fullPath.IndexOf('?');
                    var path = qIdx >= 0 ? fullPath.Substring(0, qIdx) : fullPath;
                    var query = qIdx >= 0 ? fullPath.Substring(qIdx + 1) : "";

                    long contentLength = 0;
                    string rangeHdr = "";
                    foreach (var h in lines.Skip(1))
                    {
                        int c = h.IndexOf(':');
                        if (c <= 0) continue;
                        var key = h.Substring(0, c).Trim();
                        var val = h.Substring(c + 1).Trim();
                        if (string.Equals(key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                        {
                            // An unparsable Content-Length leaves 0; only Content-Length and Range
                            // are kept, and later duplicates win.
                            long.TryParse(val, out contentLength);
                        }
                        else if (string.Equals(key, "Range", StringComparison.OrdinalIgnoreCase))
                        {
                            rangeHdr = val;
                        }
                    }
                    if (contentLength < 0) contentLength = 0;
                    // Bodies over 104857600 bytes (100 MB) get 413 before any body bytes are read.
                    if (contentLength > 104857600)
                    {
                        WriteJson(stream, 413, "Payload Too Large", new { ok = false, msg = "payload too large" });
                        return;
                    }

                    var headerBytes = head.GetBuffer(); int hl = (int)head.Length;
                    // bodyStart skips the four blank-line bytes. Example: 600 bytes read with
                    // headerEnd 500 gives bodyStart 504 and already 96.
                    int bodyStart = headerEnd + 4;
                    int already = hl - bodyStart;
                    if (already < 0) already = 0;
                    byte[] body;
                    // When the whole body is already buffered, exactly contentLength bytes are
                    // copied and anything after them is dropped.
                    if (already >= contentLength)
                    {
                        body = new byte[contentLength];
                        Array.Copy(headerBytes, bodyStart, body, 0, (int)contentLength);
                    }
                    else
                    {
                        body = new byte[contentLength];
                        if (already > 0) Array.Copy(headerBytes, bodyStart, body, 0, already);
                        int got = already;
                        // Otherwise reading goes on until contentLength or the end of the stream;
                        // a short body keeps zero bytes at its tail and is still dispatched.
                        while (got < contentLength)
                        {
                            int n = stream.Read(body, got, (int)contentLength - got);
                            if (n <= 0) break;
                            got += n;
                        }
                    }

                    // OPTIONS gets 204 before the gate check, so preflight requests succeed even
                    // while blocked.
                    if (method == "OPTIONS") { WriteBytes(stream, 204, "No Content", Array.Empty<byte>(), "text/plain", null); return; }
                    // 授权过期了就停止服务
                    if (LicGate.Blocked)
                    {
                        // While LicGate.Blocked is set, every other request gets this 403 JSON and
                        // is never dispatched.
                        WriteJson(stream, 403, "Forbidden", new { ok = false, error = "license_expired", msg = "授权已到期：工作台已停止服务（手机 APP 可继续使用）" });
                        return;
                    }
                    // Dispatch gets the client as well as the stream, along with the Range header
                    // captured above.
                    Dispatch(stream, client, method, path, query, body, rangeHdr);
                }
            }
            catch { }
        }

        private static int FindHeaderEnd(byte[] data, int len)
        {
            // Returns the index of the first \r\n\r\n or -1; the i + 3 < len bound keeps the
            // four-byte compare inside the data.
            for (int i = 0; i + 3 < len; i++)
                if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n') return i;
            return -1;
        }

        /// <summary>
        /// obj is serialized with default JsonSerializer options, UTF-8 encoded and sent as
        /// application/json through WriteBytes with null as the last argument.
        /// </summary>
        private static void WriteJson(NetworkStream stream, int code, string reason, object obj)
            => WriteBytes(stream, code, reason, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(obj)), "application/json", null);
    }
}
