/*
 * Reports whole-machine CPU load as a percentage of the time that elapsed between two calls,
 * reading cumulative idle and total counters from GetSystemTimes on Windows or the first line of
 * /proc/stat elsewhere. The previous counters and result are kept under a lock, so a failed or
 * unusable read repeats the last value.
 */
using System.Runtime.InteropServices;

namespace DallaTec.Data;

/// <summary>整机 CPU 占用（0–100）：两次调用之间的差值。Windows 用 GetSystemTimes，Linux 读 /proc/stat。</summary>
public static class SystemCpu
{
    private static readonly object Lock = new();
    private static ulong _lastIdle, _lastTotal;
    private static double _last;

    [StructLayout(LayoutKind.Sequential)]
    private struct FileTime { public uint Low, High; public ulong Value => ((ulong)High << 32) | Low; }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);

    public static double Percent()
    {
        lock (Lock)
        {
            // A failed read leaves the baseline untouched, so the next good read still measures
            // from the last good sample.
            if (!Read(out var idle, out var total)) return _last;
            // The first call only sets the baseline. Counters that did not advance or went
            // backwards are also skipped, but they become the new baseline.
            var usable = _lastTotal != 0 && total > _lastTotal && idle >= _lastIdle;   // 第一次只记基准
            var dIdle = idle - _lastIdle;
            var dTotal = total - _lastTotal;
            _lastIdle = idle;
            _lastTotal = total;
            if (!usable) return _last;
            // Load is busy time over elapsed time. For example, dTotal 1000 and dIdle 300 give 100
            // × 700 / 1000 = 70.0. Min keeps busy time from going negative if idle grew more than
            // total.
            _last = Math.Round(Math.Clamp(100.0 * (dTotal - Math.Min(dIdle, dTotal)) / dTotal, 0, 100), 1);
            return _last;
        }
    }

    // 累计的空闲时间与总时间（单位各自一致即可）
    private static bool Read(out ulong idle, out ulong total)
    {
        idle = total = 0;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                if (!GetSystemTimes(out var i, out var k, out var u)) return false;
                idle = i.Value;
                // Kernel time includes idle time, so kernel plus user is the total and idle is a
                // part of it.
                total = k.Value + u.Value;   // 内核时间已含空闲
                return true;
            }
            if (File.Exists("/proc/stat"))
            {
                var line = File.ReadLines("/proc/stat").FirstOrDefault() ?? "";
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 5 || parts[0] != "cpu") return false;
                // Fields that fail to parse count as 0. The fourth and fifth numbers are the idle
                // and iowait columns of /proc/stat.
                var nums = parts.Skip(1).Select(p => ulong.TryParse(p, out var n) ? n : 0).ToArray();
                idle = nums[3] + (nums.Length > 4 ? nums[4] : 0);   // idle + iowait
                total = nums.Aggregate(0UL, (a, b) => a + b);
                return true;
            }
        }
        catch { }
        return false;
    }
}
