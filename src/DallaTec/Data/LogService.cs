/*
 * Keeps the newest 500 log entries in memory for polling, and appends each entry to app.log in
 * AppDb.DataDir. Write stamps an entry with a rising sequence number and adds it to the list under
 * Locker, trimming the oldest. It then appends the entry to the file, rotating app.log to
 * app.log.1 past 5 MB. File errors are swallowed. Recent and Clear read and reset the same list
 * under the lock.
 */
namespace DallaTec.Data;

/// <summary>内存环形日志 + 落盘 app.log。给「系统日志」页轮询读。</summary>
public static class LogService
{
    const int MaxItems = 500;
    static readonly object Locker = new();
    static readonly List<LogItem> Items = new();
    /// <summary>
    /// Incremented with Interlocked outside the lock, so each Seq is unique, but under concurrency
    /// the list order can differ slightly from Seq order.
    /// </summary>
    static long _seq;

    public class LogItem
    {
        public long Seq;
        public string Time = "";
        public string Level = "info";
        public string Msg = "";
    }

    public static string LogFile => Path.Combine(AppDb.DataDir, "app.log");

    public static void Info(string msg) => Write("info", msg);
    public static void Warn(string msg) => Write("warn", msg);
    public static void Error(string msg) => Write("error", msg);

    public static void Write(string level, string msg)
    {
        // Blank messages are dropped; longer messages are cut to 600 characters, both in memory
        // and in the file.
        if (string.IsNullOrWhiteSpace(msg)) return;
        var item = new LogItem
        {
            Seq = Interlocked.Increment(ref _seq),
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Level = string.IsNullOrWhiteSpace(level) ? "info" : level,
            Msg = msg.Length > 600 ? msg[..600] : msg,
        };
        lock (Locker)
        {
            Items.Add(item);
            while (Items.Count > MaxItems) Items.RemoveAt(0);
        }
        try
        {
            File.AppendAllText(LogFile, $"{item.Time} [{item.Level.ToUpperInvariant()}] {item.Msg}{Environment.NewLine}");
            // 简单轮转：超过 5MB 转一份旧的
            var fi = new FileInfo(LogFile);
            // The size is checked after appending, so the entry that crosses 5 MB ends up in the
            // rotated file and the next write starts a new app.log.
            if (fi.Length > 5 * 1024 * 1024)
            {
                var old = LogFile + ".1";
                try { if (File.Exists(old)) File.Delete(old); File.Move(LogFile, old); } catch { }
            }
        }
        catch { }
    }

    /// <summary>给前端轮询：返回最近 count 条（最多 MaxItems 条）。</summary>
    public static object Recent(int count = 200)
    {
        lock (Locker)
        {
            // For example, count 200 with 500 items skips 300 and returns the newest 200, oldest
            // first; a count of zero or less skips everything and returns an empty list.
            var take = Math.Min(count, MaxItems);
            return Items.Skip(Math.Max(0, Items.Count - take)).Select(x => new
            {
                x.Seq, x.Time, Level = x.Level, x.Msg,
            }).ToList();
        }
    }

    public static void Clear()
    {
        lock (Locker) Items.Clear();
        // The file is truncated rather than deleted, and app.log.1 is left untouched.
        try { if (File.Exists(LogFile)) File.WriteAllText(LogFile, ""); } catch { }
    }
}
