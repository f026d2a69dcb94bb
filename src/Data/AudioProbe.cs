/*
 * Works out an audio file's real format from the magic bytes at its start, and can rename files or
 * look for siblings so the extension matches that format. DetectFile reads up to HeadLen bytes and
 * passes them to Detect. Align feeds that result through ExtFor and renames only when a known
 * format disagrees with the current extension. AlignAll runs Align over a list. ScanMismatches
 * does the same check but only reports. Resolve finds a missing file again by trying the same stem
 * with each KnownExts entry. Every public method returns "", the input or an empty result instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DallaTec.Data;

public static class AudioProbe
{
    public const int HeadLen = 64;
    /// <summary>
    /// Detect reads bytes 0 through 11 with no further bounds checks, so any shorter buffer must be
    /// turned away first.
    /// </summary>
    private const int MinHead = 12;
    /// <summary>
    /// The order matters: Resolve returns the first existing sibling in this order. ScanMismatches
    /// uses the list to choose which files to probe.
    /// </summary>
    public static readonly string[] KnownExts = { ".wav", ".mp3", ".m4a", ".ogg", ".flac", ".aac", ".amr" };

    /// <summary>
    /// Turns a Detect result into a dotted lowercase extension. A null, empty or unknown format
    /// gives "", which Align and ScanMismatches take to mean "leave the file alone".
    /// </summary>
    public static string ExtFor(string fmt)
    {
        switch (fmt ?? "")
        {
            case "wav":  return ".wav";
            case "mp3":  return ".mp3";
            case "m4a":  return ".m4a";
            case "ogg":  return ".ogg";
            case "flac": return ".flac";
            case "aac":  return ".aac";
            case "amr":  return ".amr";
            default:     return "";
        }
    }

    /// <summary>按文件头魔数判定音频格式；认不出返回 ""。</summary>
    public static string Detect(byte[] head)
    {
        if (head == null || head.Length < MinHead)
        {
            return "";
        }
        // Needs RIFF at offset 0 and WAVE at offset 8, so other RIFF containers fall through to
        // the later checks.
        if (head[0] == (byte)'R' && head[1] == (byte)'I' && head[2] == (byte)'F' && head[3] == (byte)'F'
            && head[8] == (byte)'W' && head[9] == (byte)'A' && head[10] == (byte)'V' && head[11] == (byte)'E')
        {
            return "wav";
        }
        if (head[0] == (byte)'O' && head[1] == (byte)'g' && head[2] == (byte)'g' && head[3] == (byte)'S') return "ogg";
        if (head[0] == (byte)'f' && head[1] == (byte)'L' && head[2] == (byte)'a' && head[3] == (byte)'C') return "flac";
        if (head[0] == (byte)'#' && head[1] == (byte)'!' && head[2] == (byte)'A' && head[3] == (byte)'M' && head[4] == (byte)'R') return "amr";
        // This checks the box type after the 4-byte size field, so any file with an ftyp box,
        // video included, is reported as m4a.
        if (head[4] == (byte)'f' && head[5] == (byte)'t' && head[6] == (byte)'y' && head[7] == (byte)'p') return "m4a"; // ISO BMFF：m4a/mp4 audio
        // When byte 1 is masked with 0xF6 and equals 0xF0, its top four bits finish the 12-bit
        // sync and both layer bits are zero, as ADTS needs. For example, FF F1 passes.
        if (head[0] == 0xFF && (head[1] & 0xF6) == 0xF0) return "aac"; // ADTS AAC
        if (head[0] == (byte)'I' && head[1] == (byte)'D' && head[2] == (byte)'3') return "mp3"; // ID3 标签 = MP3
        // This needs 11 set sync bits, layer bits that are not 00 (so ADTS is not taken) and
        // version bits that are not the reserved 01. For example, FF FB passes: FB & 0x06 = 0x02
        // and FB & 0x18 = 0x18.
        if (head[0] == 0xFF && (head[1] & 0xE0) == 0xE0 && (head[1] & 0x06) != 0 && (head[1] & 0x18) != 0x08) return "mp3"; // MPEG 帧同步
        return "";
    }

    /// <summary>读文件开头 <see cref="HeadLen"/> 字节并判定真实格式；读不了/认不出返回 ""。</summary>
    public static string DetectFile(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return "";
            }
            // FileShare.ReadWrite lets the probe open a file that another process still has open
            // for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var head = new byte[HeadLen];
            int got = 0;
            // Stream.Read can return fewer bytes than asked for, so the loop keeps reading until
            // it has HeadLen bytes or reaches end of file.
            while (got < HeadLen)
            {
                int r = fs.Read(head, got, HeadLen - got);
                if (r <= 0)
                {
                    break;
                }
                got += r;
            }
            if (got < HeadLen)
            {
                // Cutting the buffer to the bytes actually read means a file shorter than MinHead
                // fails Detect's length check, instead of being judged on zero padding.
                Array.Resize(ref head, got);
            }
            return Detect(head);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>文件开头 <paramref name="n"/> 字节的十六进制（诊断用：看开头到底是什么）；读不了返回 ""。</summary>
    public static string HeadHex(string path, int n = 16)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return "";
            }
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // n is clamped to between 1 and 256. A single Read may return fewer bytes, and an
            // empty file gives "". For example, the bytes 0A FF give "0A FF".
            var head = new byte[Math.Max(1, Math.Min(n, 256))];
            int got = fs.Read(head, 0, head.Length);
            var sb = new System.Text.StringBuilder(got * 3);
            for (int i = 0; i < got; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(head[i].ToString("X2"));
            }
            return sb.ToString();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// This is Align's result. When Changed is false, Path is the input path, or "" if the input
    /// was null.
    /// </summary>
    public readonly struct Fix
    {
        public Fix(string path, bool changed, string format, string oldName)
        {
            Path = path;
            Changed = changed;
            Format = format;
            OldName = oldName;
        }
        /// <summary>对齐后的当前文件路径（文件名已改时是新路径）。</summary>
        public string Path { get; }
        /// <summary>是否真的改了文件名。</summary>
        public bool Changed { get; }
        /// <summary>嗅出的真实格式（wav/mp3/…）。</summary>
        public string Format { get; }
        /// <summary>
        /// The file name before any rename, or empty if it could not be extracted. AlignAll uses it
        /// in its log.
        /// </summary>
        public string OldName { get; }
    }

    public readonly struct Hit
    {
        public Hit(string path, string format, string oldExt)
        {
            Path = path;
            Format = format;
            OldExt = oldExt;
        }
        public string Path { get; }
        /// <summary>嗅出的真实格式。</summary>
        public string Format { get; }
        /// <summary>当前文件名扩展名（含点，小写）。</summary>
        public string OldExt { get; }
        /// <summary>应有的扩展名（含点，小写）。</summary>
        public string WantExt => AudioProbe.ExtFor(Format);
        /// <summary>
        /// For example: "d/a.mp3  [.mp3 → .wav]".
        /// </summary>
        public override string ToString() => $"{Path}  [{OldExt} → {WantExt}]";
    }

    /// <summary>
    /// 把文件名的扩展名对齐到真实格式（只改名、不改内容）。
    /// 认不出格式或已对齐时不动；改名失败时返回原路径不动。
    /// </summary>
    public static Fix Align(string path)
    {
        // The name is taken before the move so the log can show the old name. If GetFileName
        // throws, name stays empty and alignment goes on.
        string name = "";
        try
        {
            name = System.IO.Path.GetFileName(path ?? "");
        }
        catch
        {
        }
        // A missing, unreadable, too-short or unrecognised file gives "", and every one of these
        // ends in the no-change branch below.
        string fmt = DetectFile(path);
        string wantExt = ExtFor(fmt);
        if (path == null || path.Length == 0 || wantExt.Length == 0)
        {
            return new Fix(path ?? "", false, fmt, name); // 认不出格式 → 不动
        }
        // For example, "music/a.mp3" detected as wav becomes "music/a.wav".
        string newPath = System.IO.Path.ChangeExtension(path, wantExt);
        // The comparison ignores case, so "A.WAV" detected as wav counts as aligned and is not
        // renamed to lowercase.
        if (string.Equals(newPath, path, StringComparison.OrdinalIgnoreCase))
        {
            return new Fix(path, false, fmt, name); // 本来就对得上
        }
        try
        {
            // With overwrite false, the move throws if the target name is taken and lands in the
            // catch, so an existing file is never replaced.
            System.IO.File.Move(path, newPath, overwrite: false);
            return new Fix(newPath, true, fmt, name);
        }
        catch
        {
            return new Fix(path, false, fmt, name); // 改名失败（被占用等）→ 原路径不动
        }
    }

    /// <summary>
    /// 逐项对齐 <paramref name="files"/>（就地写回改名后的路径），返回人话记录列表。
    /// </summary>
    public static List<string> AlignAll(IList<string> files)
    {
        var fixedLog = new List<string>();
        if (files == null)
        {
            return fixedLog;
        }
        for (int i = 0; i < files.Count; i++)
        {
            string p = files[i];
            if (string.IsNullOrWhiteSpace(p))
            {
                continue;
            }
            var fix = Align(p);
            // This writes into the caller's list even when nothing changed. Blank entries are
            // skipped and left as they were.
            files[i] = fix.Path;
            if (fix.Changed)
            {
                fixedLog.Add($"{fix.OldName} → {System.IO.Path.GetFileName(fix.Path)}（真实格式 {fix.Format}）");
            }
        }
        return fixedLog;
    }

    /// <summary>
    /// 原路径不存在时的补救：按“同目录下同名、其余已知音频后缀”再找这个文件。
    /// 找得到返回新路径；找不到/解析不出返回原路径。
    /// </summary>
    public static string Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path ?? "";
        }
        try
        {
            // An existing path comes back unchanged. If the existence check itself throws, the
            // input also comes back.
            if (File.Exists(path))
            {
                return path;
            }
        }
        catch
        {
            return path;
        }
        try
        {
            // A bare file name has an empty directory part, so it is returned as given.
            string? dir = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return path;
            }
            string stem = Path.GetFileNameWithoutExtension(path);
            if (stem.Length == 0)
            {
                return path;
            }
            // The first hit in KnownExts order wins. For example, if "d/clip.mp3" is missing but
            // "d/clip.wav" and "d/clip.ogg" both exist, this returns "d/clip.wav".
            foreach (string ext in KnownExts)
            {
                string cand = Path.Combine(dir, stem + ext);
                if (string.Equals(cand, path, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // 跟原路径只是大小写不同的同一个文件，没意义
                }
                if (File.Exists(cand))
                {
                    return cand;
                }
            }
        }
        catch
        {
        }
        return path;
    }

    /// <summary>扫目录：看带音频后缀的文件头，返回“头和后缀对不上”的 (路径, 嗅出格式, 原后缀)。只读，不动盘。</summary>
    public static List<Hit> ScanMismatches(string root, bool recurse = true)
    {
        var hits = new List<Hit>();
        try
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                return hits;
            }
            var opt = recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // The try wraps the whole enumeration, so an exception partway through, such as an
            // unreadable subdirectory, stops the scan and returns the hits found so far.
            foreach (string f in Directory.EnumerateFiles(root, "*", opt))
            {
                // Lowercasing lets "A.MP3" match KnownExts and compare equal to ExtFor's lowercase
                // result.
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (Array.IndexOf(KnownExts, ext) < 0)
                {
                    continue; // 只看音频后缀
                }
                string fmt = DetectFile(f);
                // For example, a ".mp3" file whose header is RIFF/WAVE becomes Hit(f, "wav",
                // ".mp3").
                if (fmt.Length == 0 || ExtFor(fmt) == ext)
                {
                    continue; // 头读不出，或本来就对得上
                }
                hits.Add(new Hit(f, fmt, ext));
            }
        }
        catch
        {
        }
        return hits;
    }
}
