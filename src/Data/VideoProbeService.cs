/*
 * Decides whether a file is really a video by reading up to its first 4096 bytes and matching
 * container signatures, not by trusting the extension. Probe resolves the path, rejects missing or
 * zero-length files, hands the header to Detect and, on a match, uses IsVideoExt and FamilyMatches
 * to flag a mismatched extension; on a failure it writes a readable reason. ScanFolder walks a
 * directory tree, probes only files whose extension is on the list and counts the rest, while
 * ScanFiles probes every path it is given. Both sort each Result into Valid or Invalid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DallaTec.Data
{
    /// <summary>
    /// 视频体检。素材目录里放什么就播什么，这一层只回答一件事：这个文件真的是视频吗。
    ///
    /// 判断看的是文件头，不看扩展名。扩展名对得上、内容却是 HTML / XML / 零字节的文件是最常见的那类脏数据，
    /// 所以放行与否只以容器魔数为准。
    ///
    /// 魔数表（前 16 字节足够）：
    ///   ISO BMFF        "....ftyp" 于偏移 4，覆盖 mp4 / m4v / mov / 3gp / 3g2
    ///   QuickTime 原子  偏移 4 起为 "moov" / "wide" / "mdat" / "free" / "skip"
    ///   Matroska / WebM EBML 头 1A 45 DF A3，类型串在头部前 ~32 字节（DocType）
    ///   AVI             "RIFF" .... "AVI "
    ///   FLV             "FLV"
    ///   ASF / WMV       3026B275 8E66CF11 A6D900AA0062CE6C（前缀 30 26 B2 75）
    ///   Ogg / OGV       "OggS"
    ///   TS              每 188 字节一个包，同步字节 0x47；192 字节的是 M2TS/BDAV
    ///   MPEG-PS         00 00 01 BA，或 00 00 01 B3 / B8（裸视频流）
    ///   HLS 播放列表    "#EXTM3U"
    /// </summary>
    public static class VideoProbe
    {
        /// <summary>管理端常见的视频扩展名。清单只拿来做"像不像"的参考，不再拿来当放行依据。</summary>
        public static readonly string[] Exts =
        {
            ".mp4", ".mov", ".m4v", ".3gp", ".mkv", ".webm", ".avi",
            ".flv", ".ts", ".m2ts", ".mpg", ".mpeg", ".wmv", ".asf", ".ogv", ".m3u8"
        };

        /// <summary>文件过滤器的"所有常见视频"那一项，给控制台选文件用。</summary>
        public static string DialogFilter()
        {
            // Builds the pattern from Exts, e.g. "*.mp4;*.mov;…;*.m3u8", so the dialog gets
            // "视频文件|*.mp4;…|所有文件|*.*" with the video entry as the first filter.
            string all = string.Join(";", Exts.Select(x => "*" + x));
            return "视频文件|" + all + "|所有文件|*.*";
        }

        /// <summary>
        /// Outcome of one Probe call. Fields are filled as the probe advances, so a failed result
        /// may carry a path and name but keep size 0 and an empty format and container; reason is
        /// set only on the paths that leave ok false.
        /// </summary>
        public sealed class Result
        {
            /// <summary>魔数确认文件是视频容器。</summary>
            public bool ok { get; set; }
            public string path { get; set; } = "";
            public string name { get; set; } = "";        // 不带目录
            public string ext { get; set; } = "";         // 含点，小写
            /// <summary>识别出的真实容器：mp4 / mov / mkv / webm / avi / flv / ts / m2ts / mpeg / asf / ogv / m3u8 …</summary>
            public string format { get; set; } = "";
            /// <summary>人话版本，如 ISO BMFF / EBML（Matroska） / MPEG-TS。</summary>
            public string container { get; set; } = "";
            public long size { get; set; }
            /// <summary>被判成视频，但扩展名和内容对不上 —— 比如扩展名写 .txt 但就是个 mp4。</summary>
            public bool extMismatch { get; set; }
            /// <summary>不通过时的原因，一句话能读懂。</summary>
            public string reason { get; set; } = "";
        }

        /// <summary>
        /// Shared by ScanFolder and ScanFiles; ScanFiles never increments IgnoredNonVideo because
        /// it probes every path.
        /// </summary>
        public sealed class ScanResult
        {
            public List<Result> Valid { get; } = new List<Result>();
            public List<Result> Invalid { get; } = new List<Result>();
            /// <summary>扩展名根本不像视频、直接略过没读的条数 —— 只是计数，便于在报告里说明"忽略了哪些"。</summary>
            public int IgnoredNonVideo { get; set; }
        }

        /// <summary>
        /// 只做扩展名判断（不读文件）—— 给浏览器选文件的过滤逻辑用，保持和 Windows 文件对话框一致。
        /// 注意：过滤器本来就过滤不住"改了扩展名"的文件，所以放行仍要走 Probe() 看魔数。
        /// </summary>
        public static bool IsVideoExt(string path)
            => Exts.Contains((Path.GetExtension(path ?? "") ?? "").ToLowerInvariant());

        /// <summary>
        /// 体检单个文件：读文件头判真身 + 记下来源路径 / 标准文件名。
        /// 扩展名不参与放行 —— 套了视频壳的非视频文件会被驳掉，扩展名不在清单里但内容是视频也会放行（标记 extMismatch 供复核）。
        /// </summary>
        public static Result Probe(string raw)
        {
            var r = new Result();
            // Null and whitespace-only input both reduce to an empty string and stop here with a
            // reason, so ScanFiles can pass null entries straight through.
            string p = (raw ?? "").Trim();
            if (p.Length == 0) { r.reason = "路径为空"; return r; }
            // A relative path is resolved against the current working directory, so the stored
            // path is absolute whenever resolution succeeds.
            try { p = Path.GetFullPath(p); } catch { /* 解析不了就保留原值，下面的判断会给出原因 */ }
            r.path = p;
            try { r.name = Path.GetFileName(p); } catch { r.name = p; }
            // ext keeps the leading dot and is lower-cased so it compares directly with Exts and
            // the FamilyMatches cases; a name with no extension gives an empty string.
            r.ext = (Path.GetExtension(p) ?? "").ToLowerInvariant();

            try
            {
                if (!File.Exists(p)) { r.reason = "文件不存在"; return r; }
                var fi = new FileInfo(p);
                r.size = fi.Length;
                // Zero-byte files are rejected before a stream is opened, since an empty header
                // can match no signature; size is still recorded for the report.
                if (fi.Length <= 0) { r.reason = "空文件（0 字节）"; return r; }

                // The buffer is always MaxHead long, but only the first n bytes are real; Detect
                // bounds every check by n, so a file shorter than a signature fails that check.
                // The share flags let a file that another process holds open for writing or
                // deletion still be read.
                byte[] head = new byte[MaxHead];
                int n;
                using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    n = fs.Read(head, 0, head.Length);

                // Detect returns on the first signature that matches, so format and container
                // always come from a single rule.
                var sig = Detect(head, n);
                if (sig.ok)
                {
                    r.ok = true;
                    r.format = sig.format;
                    r.container = sig.container;
                    // 扩展名与内容不一致：给出标记，由复核决定要不要查
                    r.extMismatch = !IsVideoExt(p) || !FamilyMatches(sig.format, r.ext);
                    return r;
                }
                // 文件头不是已知视频容器：分两种情况说清楚
                if (!IsVideoExt(p))
                    r.reason = "扩展名不在视频清单内（" + (r.ext.Length > 0 ? r.ext : "无扩展名") +
                               "），文件头也不是已知视频容器";
                else
                    r.reason = "文件头不是已知视频容器（前 12 字节 " + Hex(head, Math.Min(12, n)) +
                               "）—— 可能是改了扩展名的非视频文件";
                // Either way ok stays false; only the branch for a listed extension adds up to the
                // first 12 header bytes in hex, so a reviewer can see what the renamed file
                // actually starts with.
                return r;
            }
            catch (Exception ex) { r.reason = "读不了这个文件：" + ex.Message; return r; }
        }

        /// <summary>扫描一个目录（递归）。扩展名不像视频的只计数不读，其余靠文件头放行。</summary>
        public static ScanResult ScanFolder(string rawDir)
        {
            var res = new ScanResult();
            string dir = (rawDir ?? "").Trim();
            // A blank or nonexistent directory yields an empty ScanResult rather than an error.
            if (dir.Length == 0 || !Directory.Exists(dir)) return res;
            try
            {
                var files = new List<string>();
                // Walk collects every file first; subfolders whose names begin with "." or "_bak"
                // are skipped, and unreadable subfolders are dropped while the rest continue. If
                // the top folder itself cannot be listed, the exception lands in the catch below
                // and the result stays empty.
                Walk(dir, files);
                // Sorting case-insensitively gives the report a stable order regardless of how the
                // file system enumerates entries.
                files.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (var f in files)
                    if (IsVideoExt(f))         // 扩展名当然要看 —— 只是用来筛掉文本/文档/表格，不用来放行
                    {
                        // Probe runs only for listed extensions, so a video renamed to an unlisted
                        // extension is counted as ignored here, whereas ScanFiles would accept it.
                        var r = Probe(f);
                        if (r.ok) res.Valid.Add(r); else res.Invalid.Add(r);
                    }
                    else res.IgnoredNonVideo++;
            }
            catch { /* best-effort */ }
            return res;
        }

        /// <summary>一组文件（浏览器选的几个文件，可能混着别的类型）。每个都读文件头，按结果分到 Valid / Invalid。</summary>
        public static ScanResult ScanFiles(IEnumerable<string> paths)
        {
            var res = new ScanResult();
            foreach (var f in paths ?? Enumerable.Empty<string>())
            {
                // Unlike ScanFolder, no extension pre-filter is applied: each path is probed, so a
                // mixed selection ends up entirely in Valid or Invalid.
                var r = Probe(f);
                if (r.ok) res.Valid.Add(r); else res.Invalid.Add(r);
            }
            return res;
        }

        // ---- internals ----

        // 只读文件头，前 4 KB 足够判魔数
        private const int MaxHead = 4096;

        private static void Walk(string dir, List<string> files)
        {
            // Files of this folder are added before any subfolder is visited, giving a depth-first
            // list that the caller re-sorts.
            foreach (var f in Directory.EnumerateFiles(dir)) files.Add(f);
            foreach (var d in Directory.EnumerateDirectories(dir))
            {
                var nm = Path.GetFileName(d);
                // A folder is skipped by its name alone, so everything beneath a hidden or _bak
                // folder is left out.
                if (nm.StartsWith(".", StringComparison.Ordinal)
                    || nm.StartsWith("_bak", StringComparison.OrdinalIgnoreCase)) continue;
                try { Walk(d, files); }
                catch (UnauthorizedAccessException) { /* 进不去的子目录跳过，其余照扫 */ }
                catch (IOException) { /* 进不去的子目录跳过，其余照扫 */ }
            }
        }

        /// <summary>依魔数判容器。不认识就 ok=false。</summary>
        private static (bool ok, string format, string container) Detect(byte[] h, int n)
        {
            // ISO BMFF：偏移 4 起 "ftyp"。常见品牌串在偏移 8，用它细分 —— 套壳文件也能分到正确的扩展名
            if (n >= 12 && h[4] == 'f' && h[5] == 't' && h[6] == 'y' && h[7] == 'p')
            {
                // Reads the four brand bytes at offset 8 (len 4, offset 8); non-printable bytes
                // become '.' and surrounding spaces are trimmed. Examples: "qt  " gives mov,
                // "3gp5" or "3g2a" gives 3gp, "M4V " gives m4v, and "isom" or any other brand
                // falls back to mp4.
                string brand = Ascii(h, 4, 8).Trim();
                string fmt = brand.Equals("qt", StringComparison.OrdinalIgnoreCase) ? "mov"
                           : brand.StartsWith("3gp", StringComparison.OrdinalIgnoreCase) ||
                             brand.StartsWith("3g2", StringComparison.OrdinalIgnoreCase) ? "3gp"
                           : brand.StartsWith("M4V", StringComparison.OrdinalIgnoreCase) ? "m4v"
                           : "mp4";
                return (true, fmt, "ISO BMFF（ftyp/" + (brand.Length > 0 ? brand : "?") + "）");
            }
            // QuickTime 原子：直接 moov / wide / mdat 等开头（无 ftyp）
            if (n >= 8)
            {
                // The box type sits at offset 4 after a 4-byte size field; this runs after the
                // ftyp test, so a file with ftyp never reaches it.
                string a = Ascii(h, 4, 4);
                if (a == "moov" || a == "mdat" || a == "wide" || a == "free" || a == "skip")
                    return (true, "mov", "QuickTime 原子（" + a + " 开头）");
            }
            // Matroska / WebM（EBML）
            if (n >= 4 && h[0] == 0x1A && h[1] == 0x45 && h[2] == 0xDF && h[3] == 0xA3)
            {
                // DocType 在头部 ~32 字节内，但 EBML 头可能紧跟 padding；取前 512 字节里找即可
                string tail = Ascii(h, System.Math.Min(n, 512), 0).ToLowerInvariant();
                // The header prefix, up to 512 bytes, is lower-cased and searched for "webm"; any
                // other EBML file, including one whose DocType lies beyond 512 bytes, is reported
                // as mkv.
                return tail.Contains("webm")
                    ? (true, "webm", "EBML（WebM）")
                    : (true, "mkv", "EBML（Matroska）");
            }
            // AVI：RIFF xxxx AVI <空格>
            if (n >= 12 && h[0] == 'R' && h[1] == 'I' && h[2] == 'F' && h[3] == 'F'
                && h[8] == 'A' && h[9] == 'V' && h[10] == 'I' && h[11] == ' ')
                return (true, "avi", "RIFF/AVI");
            // FLV
            if (n >= 3 && h[0] == 'F' && h[1] == 'L' && h[2] == 'V')
                return (true, "flv", "FLV");
            // ASF / WMV：3026B275 8E66CF11
            if (n >= 4 && h[0] == 0x30 && h[1] == 0x26 && h[2] == 0xB2 && h[3] == 0x75)
                return (true, "asf", "ASF/WMV");
            // Ogg：OggS（Theora/Vorbis 都走这个）
            if (n >= 4 && h[0] == 'O' && h[1] == 'g' && h[2] == 'g' && h[3] == 'S')
                return (true, "ogv", "Ogg");
            // HLS 文本清单：#EXTM3U
            if (n >= 7 && h[0] == 0x23 && h[1] == 0x45 && h[2] == 0x58 && h[3] == 0x54
                && h[4] == 0x4D && h[5] == 0x33 && h[6] == 0x55)
                return (true, "m3u8", "HLS 播放列表（#EXTM3U）");
            // MPEG-TS 变体（优先判 192 包，否则 0x47 开头的 188）
            if (n >= 197 && h[4] == 0x47 && h[196] == 0x47)
                return (true, "m2ts", "MPEG-TS（192 字节包 / M2TS）");
            // The 192-byte form is tested first because its sync byte follows a 4-byte prefix, at
            // offsets 4 and 196; plain TS needs 0x47 at offset 0 and again one packet later at
            // 188. Requiring a second sync byte keeps a lone 0x47 at the start from being enough.
            if (n >= 189 && h[0] == 0x47 && h[188] == 0x47)
                return (true, "ts", "MPEG-TS（188 字节包）");
            // A stream with sync bytes at 0 and 192 but not at 188 is still labelled ts, not m2ts.
            if (n >= 193 && h[0] == 0x47 && h[192] == 0x47)
                return (true, "ts", "MPEG-TS（192 字节包）");
            // MPEG-PS：00 00 01 BA（PS 头）；B3/B8 是裸视频流（GOP/picture start），也认
            if (n >= 4 && h[0] == 0x00 && h[1] == 0x00 && h[2] == 0x01 && h[3] == 0xBA)
                return (true, "mpeg", "MPEG-PS");
            if (n >= 4 && h[0] == 0x00 && h[1] == 0x00 && h[2] == 0x01 && (h[3] == 0xB3 || h[3] == 0xB8))
                return (h[3] == 0xB3) ? (true, "mpeg", "MPEG 视频流") : (true, "mpeg", "MPEG 视频流");
            // No signature matched, so Probe builds a reason instead of accepting the file.
            return (false, "", "");
        }

        /// <summary>内容识别出的容器 与 扩展名 是否同一族。用来区分"套壳"和"合法但扩展名特殊"两种情况。</summary>
        private static bool FamilyMatches(string fmt, string ext)
        {
            // fmt is one of Detect's format strings, and the default branch returns true for any
            // other value. Related containers match in both directions, e.g. mp4 content named
            // .m4v and m4v content named .mp4 both count as the same family.
            switch (fmt)
            {
                case "mov": return ext == ".mov" || ext == ".qt";
                case "mp4": return ext == ".mp4" || ext == ".m4v" || ext == ".m4a";
                case "m4v": return ext == ".m4v" || ext == ".mp4";
                case "3gp": return ext == ".3gp" || ext == ".3g2";
                case "mkv": return ext == ".mkv";
                case "webm": return ext == ".webm";
                case "avi": return ext == ".avi";
                case "flv": return ext == ".flv";
                case "ts": return ext == ".ts" || ext == ".m2ts";
                case "m2ts": return ext == ".m2ts" || ext == ".ts";
                case "mpeg": return ext == ".mpg" || ext == ".mpeg" || ext == ".m2v";
                case "asf": return ext == ".wmv" || ext == ".asf";
                case "ogv": return ext == ".ogv" || ext == ".ogg";
                case "m3u8": return ext == ".m3u8";
                default: return true;
            }
        }

        /// <summary>ASCII 子串；非可打印字节改写成 '.'，留作报告里的前缀读可性。</summary>
        private static string Ascii(byte[] b, int len, int offset)
        {
            // len is the byte count and offset the start index; offset + len must stay within the
            // buffer, which holds here because Detect reads fixed positions of the 4096-byte
            // array.
            if (len <= 0) return "";
            var sb = new System.Text.StringBuilder(len);
            for (int i = 0; i < len; i++)
            {
                // Bytes outside printable ASCII 32–126 become '.', so a brand of four zero bytes
                // reads "...." and then falls back to mp4.
                var c = b[offset + i];
                sb.Append(c >= 32 && c < 127 ? (char)c : '.');
            }
            return sb.ToString();
        }

        private static string Hex(byte[] b, int len)
        {
            if (len <= 0) return "";
            // Produces upper-case byte pairs separated by single spaces, e.g. 12 bytes give 35
            // characters, which fits the len * 3 capacity.
            var sb = new System.Text.StringBuilder(len * 3);
            for (int i = 0; i < len; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(b[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
