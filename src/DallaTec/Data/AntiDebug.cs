/*
 * Starts, at most once per process, a low-priority background thread that checks every five
 * seconds whether a debugger is attached. It asks the .NET runtime and, on Windows, the kernel32
 * debugger checks. On the first hit it appends a line to logs/gate.log, writes a warning log and
 * ends the process with exit code 9. Start does nothing when WbLicense.IsDevBypass() is true.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DallaTec.Data;

/// <summary>
/// 反调试自检：后台每隔几秒看一次有没有调试器挂上来，挂上了就记 gate.log 并退出程序。
/// 只由 App 启动时调用。开发机（WbLicense.IsDevBypass）不查；它不放宽任何授权检查。
/// </summary>
public static class AntiDebug
{
    private const int EveryMs = 5000;
    private static int _started;

    [DllImport("kernel32.dll")]
    private static extern bool IsDebuggerPresent();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, out bool present);

    public static void Start()
    {
        if (WbLicense.IsDevBypass()) return;
        // Interlocked.Exchange sets the flag and returns the old value, so only the first caller
        // sees 0 and creates the thread; later or concurrent calls return here.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        // A background thread does not keep the process alive at shutdown.
        var t = new Thread(Loop) { IsBackground = true, Name = "AntiDebug", Priority = ThreadPriority.BelowNormal };
        t.Start();
    }

    private static void Loop()
    {
        while (true)
        {
            var hit = Detect();
            if (hit.Length > 0)
            {
                GateLog("反调试：发现调试器（" + hit + "）→ 退出");
                try { LogService.Warn("[反调试] 发现调试器（" + hit + "），程序退出"); } catch { }
                Environment.Exit(9);
                return;
            }
            Thread.Sleep(EveryMs);
        }
    }

    /// <summary>返回命中的检查项名；没有调试器返回空串。</summary>
    private static string Detect()
    {
        if (Debugger.IsAttached) return "托管调试器";
        // On other systems only the managed check runs, because the kernel32 imports exist only on
        // Windows.
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            if (IsDebuggerPresent()) return "本机调试器";
            // Counts as a hit only when the call itself succeeded and also reported a debugger.
            if (CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, out var remote) && remote) return "远程调试器";
        }
        catch { }
        return "";
    }

    // 与 App.GateLog 同一个文件：logs/gate.log
    private static void GateLog(string text)
    {
        try
        {
            var root = AppDb.DataDir;
            // An empty data directory falls back to the program folder.
            if (root.Length == 0) root = AppContext.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(root, "logs"));
            File.AppendAllText(Path.Combine(root, "logs", "gate.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}");
        }
        catch { }
    }
}
