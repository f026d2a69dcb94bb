/*
 * Keeps named in-memory sections in one JSON file under AppDb.DataDir so they survive a restart.
 * Callers Register a snapshot function per section and call MarkDirty after a change. The first
 * MarkDirty arms a one-shot timer. Flush, run by that timer or at process exit, calls the
 * snapshots of dirty, registered sections, merges the results into the cached document and
 * rewrites the whole file. Get reads a section back from the cached document, which EnsureLoaded
 * fills from disk once the data directory is known, and again whenever it changes. Lock guards
 * every field, and WriteLock is always taken before Lock, never while Lock is held.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DallaTec.Data;

/// <summary>
/// 工作台内存状态落盘（弹幕台账、问答台账、自动回复计数……），重启后接着用。
/// 一个文件 studio_state.json：{ 分区名: 快照 }。改动后 MarkDirty，约 1.5 秒合并写一次（先写临时文件再替换）。
/// </summary>
public static class StudioState
{
    private const string FileName = "studio_state.json";
    private const int DebounceMs = 1500;

    /// <summary>
    /// Guards the section table, the dirty set, the cached document and the scheduling flags;
    /// snapshot functions are never called while it is held.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Serialises the temp-file write and rename, so a timer flush and an exit flush cannot
    /// interleave on the same ".tmp" file.
    /// </summary>
    private static readonly object WriteLock = new();
    private static readonly Dictionary<string, Func<object>> Sections = new(StringComparer.Ordinal);
    private static readonly HashSet<string> Dirty = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds every section read from disk, including ones nobody registered this run; they are
    /// written back unchanged on each flush.
    /// </summary>
    private static JsonObject _doc = new();
    /// <summary>
    /// Empty means nothing has been loaded yet; any other value is the directory the cached
    /// document came from.
    /// </summary>
    private static string _loadedDir = "";
    private static Timer? _timer;
    private static bool _hooked;
    private static bool _scheduled;
    private static long _writes;
    private static string _lastError = "";

    public static string LastError { get { lock (Lock) return _lastError; } }
    public static long Writes => Interlocked.Read(ref _writes);

    /// <summary>幂等：挂好退出前落盘；数据目录已就绪就读入文件。</summary>
    public static void Init()
    {
        lock (Lock)
        {
            if (!_hooked)
            {
                _hooked = true;
                AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
            }
            EnsureLoaded();
        }
    }

    /// <summary>登记一个分区的快照函数（落盘时调用）。</summary>
    public static void Register(string key, Func<object> snapshot)
    {
        if (string.IsNullOrWhiteSpace(key) || snapshot == null) return;
        lock (Lock) Sections[key] = snapshot;
    }

    /// <summary>标记分区有改动，稍后合并落盘。</summary>
    public static void MarkDirty(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        lock (Lock)
        {
            Dirty.Add(key);
            if (_scheduled) return;   // 已排上：弹幕连续来也最多 1.5 秒写一次，不会一直往后推
            _scheduled = true;
            // The timer is created once and then only re-armed; Timeout.Infinite as the period
            // makes each arming fire a single time.
            _timer ??= new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
            _timer.Change(DebounceMs, Timeout.Infinite);
        }
    }

    /// <summary>读分区上次保存的内容；没有返回 null。</summary>
    public static JsonElement? Get(string key)
    {
        lock (Lock)
        {
            EnsureLoaded();
            if (!_doc.TryGetPropertyValue(key, out var node) || node == null) return null;
            // Serialising the node yields a JsonElement that is separate from the cached document,
            // so callers never hold the live node.
            return JsonSerializer.SerializeToElement(node);
        }
    }

    /// <summary>把标记过的分区立刻写盘（定时器到点 / 进程退出时）。</summary>
    private static void Flush()
    {
        // 快照函数各自持自己的锁：在本锁外调用，免得和「持自己锁再 MarkDirty」的调用方互锁
        List<(string key, Func<object> snap)> todo;
        lock (Lock)
        {
            // The flag is cleared first, so a MarkDirty that arrives while the snapshots run arms
            // a new timer. If the directory is still empty, the dirty keys stay but no timer is
            // re-armed; the next MarkDirty or the exit flush picks them up.
            _scheduled = false;
            if (Dirty.Count == 0 || string.IsNullOrEmpty(AppDb.DataDir)) return;   // 数据目录还没定：等下次
            // Dirty keys with no registered snapshot are cleared along with the rest and are never
            // written.
            todo = Dirty.Where(Sections.ContainsKey).Select(k => (k, Sections[k])).ToList();
            Dirty.Clear();
        }
        var nodes = new List<(string key, JsonNode? node)>();
        foreach (var (key, snap) in todo)
        {
            // A snapshot that throws is left out, and its key is not marked dirty again. That
            // section keeps its previous content in the file until it is marked dirty once more.
            try { nodes.Add((key, JsonSerializer.SerializeToNode(snap()))); }
            catch (Exception ex) { lock (Lock) _lastError = key + "：" + ex.Message; }
        }
        lock (WriteLock)
        {
            string json;
            lock (Lock)
            {
                // The data directory may have changed since the snapshots were taken; reloading
                // first merges the new values into that directory's document.
                EnsureLoaded();
                foreach (var (key, node) in nodes) _doc[key] = node;
                json = _doc.ToJsonString();
            }
            try
            {
                var dir = AppDb.DataDir;
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, FileName);
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, json);
                // The rename replaces the file in a single step, so the file on disk is the old or
                // the new document, never a partly written one.
                File.Move(tmp, path, overwrite: true);
                Interlocked.Increment(ref _writes);
                lock (Lock) _lastError = "";
            }
            catch (Exception ex)
            {
                lock (Lock)
                {
                    _lastError = ex.Message;
                    // The keys are re-marked but no timer is armed, so the retry happens on the
                    // next MarkDirty or at exit.
                    foreach (var (key, _) in nodes) Dirty.Add(key);   // 下次再试
                }
                try { LogService.Warn("[状态落盘] 写入失败：" + ex.Message); } catch { }
            }
        }
    }

    // 数据目录就绪（或换了目录）时读入文件；调用方持锁
    private static void EnsureLoaded()
    {
        var dir = AppDb.DataDir;
        if (string.IsNullOrEmpty(dir) || dir == _loadedDir) return;
        _loadedDir = dir;
        _doc = new JsonObject();
        try
        {
            var path = Path.Combine(dir, FileName);
            // A missing file, a file that does not parse, or JSON whose root is not an object all
            // leave an empty document. The next flush then writes only the sections flushed from
            // then on.
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o) _doc = o;
        }
        catch (Exception ex)
        {
            _lastError = "读取失败：" + ex.Message;
        }
    }
}
