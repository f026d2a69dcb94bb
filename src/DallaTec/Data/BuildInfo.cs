/*
 * Reads the build identifier once from the assembly's informational version, falling back to the
 * three-part assembly version or "0.0.0". It also offers a short form from the part after '+'.
 */
using System.Reflection;

namespace DallaTec.Data;

/// <summary>构建号：程序集的 InformationalVersion（SDK 会在后面接上 +源码版本号）。</summary>
public static class BuildInfo
{
    private static readonly Lazy<string> _id = new(() =>
    {
        try
        {
            var asm = typeof(BuildInfo).Assembly;
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info)) return info.Trim();
            // ToString(3) gives major.minor.build.
            return asm.GetName().Version?.ToString(3) ?? "0.0.0";
        }
        catch { return "0.0.0"; }
    });

    /// <summary>完整构建号，形如 1.2.3+abcdef…。</summary>
    public static string Id => _id.Value;

    /// <summary>+ 后面的源码版本号，取前 8 位；没有就空。</summary>
    public static string ShortId
    {
        get
        {
            var id = Id;
            var plus = id.IndexOf('+');
            // No '+', or a '+' at the very end, gives an empty short id.
            if (plus < 0 || plus == id.Length - 1) return "";
            var sid = id[(plus + 1)..];
            // For example, "1.2.3+abcdef0123" gives "abcdef01".
            return sid.Length > 8 ? sid[..8] : sid;
        }
    }
}
