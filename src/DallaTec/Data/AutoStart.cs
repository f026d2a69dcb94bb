/*
 * Adds or removes a current-user Run registry value so the program starts at Windows logon. The
 * value name is DallaTec_ plus the brand agent id, and the data is the quoted executable path.
 * Errors are logged rather than thrown.
 */
using System.Runtime.CompilerServices;

namespace DallaTec.Data;

/// <summary>
/// 开机自启：当前用户 Run 键（HKCU\Software\Microsoft\Windows\CurrentVersion\Run），值 = 带引号的程序路径。
/// 每个渠道一个值名（单实例也按渠道分）。非 Windows 不做任何事。
/// </summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Apply(bool on)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var name = "DallaTec_" + BrandProvider.Current.AgentId;
            var exe = Environment.ProcessPath ?? "";
            ApplyWindows(name, exe, on);
        }
        catch (Exception ex)
        {
            try { LogService.Warn("[开机自启] 设置失败：" + ex.Message); } catch { }
        }
    }

    /// <summary>
    /// Kept in a separate, non-inlined method so the registry calls are compiled only when reached
    /// after the Windows check.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ApplyWindows(string name, string exe, bool on)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (key == null) return;
        if (on)
        {
            // With no known executable path nothing is written.
            if (exe.Length == 0) return;
            // Quotes keep a path containing spaces as one command.
            var want = "\"" + exe + "\"";
            // Writes only when the stored value differs, ignoring case.
            if (!string.Equals(key.GetValue(name) as string, want, StringComparison.OrdinalIgnoreCase))
                key.SetValue(name, want);
        }
        else if (key.GetValue(name) != null)
        {
            key.DeleteValue(name, throwOnMissingValue: false);
        }
    }
}
