/*
 * Finds peer machines on the local network and decides which address TtsEngine.CloneUrl points at.
 * With the HQ debug setting off, the engine is pinned to RelayBase and a background thread only
 * probes the relay's /health. With it on, the thread seeds peers from loopback and local IPs,
 * heartbeats known peers every 20 seconds and sweeps the local /24 subnets about every five
 * minutes, and other machines can also announce themselves through Hello. Every discovery path
 * goes through FromCard and Upsert into the shared Peers table, after which ApplyEngine ranks live
 * compute peers with Best. Snapshot and LaneSnapshot expose this state and cached lane queue
 * counts to pages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DallaTec.Data;

/// <summary>
/// 零配置组网。
///
/// 工作台公开一张身份卡 GET /_zalmetix/hello（角色 / 名字 / 端口 / 引擎 / 能力 / 局域网地址）；
/// 算力中心可以主动自报（Hello）；工作台也会扫同网段的这张卡。
///
/// 客户版（总部调试关闭）：引擎固定走 NAS 中转，不扫局域网，只在后台探测中转是否可达。
/// 总部调试打开时：
///   - 开机先认本机常用口，之后定时扫同网段，并对已认识的节点做心跳；
///   - 扫到 / 收到算力中心就把引擎地址自动指向最健康的那一台；
///   - **手动指定的引擎不被覆盖**：只有当前地址为空、是中转、是本机或是上次自动选的才会被换掉；
///   - 扫描全程有预算（45 秒），只扫本机所在网段。
/// </summary>
public static class ComputePeers
{
    /// <summary>
    /// Sent as "ver" in Snapshot; the hello card carries its own numeric v field instead of this
    /// string.
    /// </summary>
    public const string Ver = "2";
    /// <summary>心跳 ttl：超过这个秒数没再报，页面上把这台标成「失联 X 秒」。</summary>
    public const int StaleSec = 90;
    /// <summary>
    /// Prune keeps at most this many entries, dropping the ones with the oldest At first.
    /// </summary>
    private const int MaxPeers = 64;
    /// <summary>
    /// Evaluated on every access, so a changed compute_relay_base setting takes effect at once.
    /// Trailing slashes are stripped, which lets ApplyEngine compare it directly against a trimmed
    /// CloneUrl; an empty or blank setting falls back to the built-in address.
    /// </summary>
    public static string RelayBase => (WorkspaceService.GetSetting("compute_relay_base", "") ?? "").Trim().TrimEnd('/') is { Length: > 0 } rb ? rb : "https://relay.example/api/compute/relay";   // 设置 compute_relay_base 可改中转地址
    private static string DefEngine => RelayBase;
    public const string ScriptBase = "https://relay.example/api/compute/script";
    /// <summary>
    /// ConfiguredLanesPerNode uses the default when the setting is missing or non-positive, and
    /// clamps any value into 1..LanesPerNodeMax.
    /// </summary>
    public const int LanesPerNodeDefault = 2;
    public const int LanesPerNodeMax = 3;

    /// <summary>
    /// Keyed by PeerKey, so the key is id-, name- or URL-based; Upsert also runs SamePeer sweeps so
    /// one machine ends up under a single key even after its id or IP changes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Peer> Peers = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards the note strings, the workbench id and the AutoUrl backing fields; it is held only
    /// for short reads and writes, never across network calls.
    /// </summary>
    private static readonly object Gate = new();
    private static DateTime _lastScanAt = DateTime.MinValue;
    private static string _lastNote = "还没扫过（开机 20 秒自动首扫，之后每 5 分钟一次）";
    private static string _autoUrl = "";           // 上次自动指向的引擎地址（存在 compute_engine_url）
    /// <summary>
    /// 1 while a ScanBody runs; ScanStart and the Start loop both claim it with CompareExchange, so
    /// at most one sweep runs at a time.
    /// </summary>
    private static int _scanning;
    /// <summary>
    /// Set once by Start so repeated calls never spawn a second background thread.
    /// </summary>
    private static int _started;
    private static bool _autoLoaded;
    private static string _wbId = "";              // 本机工作台身份证号
    /// <summary>
    /// Paired with _hqDebugAtTicks to form a 3-second cache; -1 forces the next HqDebug read to go
    /// to settings.
    /// </summary>
    private static int _hqDebug = -1;              // 总部调试开关缓存（-1 = 未读）
    private static string _relayKey = "";          // 总部调试：算力 relay key
    private static string _relayNote = "还没探过云端算力";
    private static DateTime _relayCheckedAt = DateTime.MinValue;
    private static readonly HttpClient RelayProbeClient = RelayHttp.Create(TimeSpan.FromSeconds(4));
    private static readonly HttpClient LaneHttp = RelayHttp.Create(TimeSpan.FromMilliseconds(4000));
    /// <summary>
    /// _laneRefreshing is a 0/1 claim flag for the lane refresh thread; _laneAt and _laneFailAt
    /// hold Environment.TickCount64 milliseconds, where 0 means never refreshed or no recent
    /// failure.
    /// </summary>
    private static int _laneRefreshing;
    private static Dictionary<string, object?> _laneCache = EmptyLanes();
    private static long _laneAt;
    private static long _laneFailAt;
    private static readonly object _laneLock = new();
    private static long _hqDebugAtTicks;
    private static long _relayKeyAtTicks;
    /// <summary>
    /// Written by ProbeRelay on the background thread and read by request handlers; volatile keeps
    /// those reads current without taking Gate.
    /// </summary>
    private static volatile bool _relayUp;
    private static volatile int _relayLatencyMs;
    /// <summary>
    /// 0 means not read yet; once set, ConfiguredLanesPerNode serves this value for the rest of the
    /// process.
    /// </summary>
    private static int _lanesPerNodeCached;
    private static int _lanesBasisLogged;

    // ---- App API：身份卡 ----
    public static object HelloCard()
    {
        // Served as this machine's identity card; the id lets a receiver recognise its own
        // announcement even when the IP differs, and lan lists this host's IPv4 addresses for
        // peers that need a reachable host.
        return new
        {
            v = 2,
            role = "workbench",
            id = WorkbenchId,
            name = StudioServer.DisplayName,
            port = StudioServer.Port,
            ver = StudioServer.Version,
            engine = SafeEngine(),
            caps = new[] { "scripts", "audio", "danmu", "monitor", "peers" },
            lan = LocalIps(),
            ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
    }

    /// <summary>
    /// Scanning and Known read shared state without Gate: the flag through Volatile, the count
    /// straight from the concurrent dictionary.
    /// </summary>
    public static string LastNote { get { lock (Gate) return _lastNote; } }
    public static bool Scanning => Volatile.Read(ref _scanning) == 1;
    public static int Known => Peers.Count;
    public static bool HqDebug
    {
        get
        {
            // A cached value younger than 3 seconds is returned without touching settings.
            // Otherwise the setting is read again, and only the exact string "1" counts as on.
            var now = DateTime.UtcNow.Ticks;
            if (_hqDebug >= 0 && now - Interlocked.Read(ref _hqDebugAtTicks) < TimeSpan.FromSeconds(3).Ticks)
                return _hqDebug == 1;
            bool v = false;
            // A failing settings read counts as off, and that result is cached for 3 seconds like
            // a real value.
            try { v = WorkspaceService.GetSetting("compute_hq_debug", "") == "1"; } catch { }
            _hqDebug = v ? 1 : 0;
            Interlocked.Exchange(ref _hqDebugAtTicks, now);
            return v;
        }
    }

    /// <summary>总部调试开关正在用的算力 Key（读库缓存 3 秒，免得每次探测都查 SQLite）。</summary>
    public static string RelayKey
    {
        get
        {
            var now = DateTime.UtcNow.Ticks;
            // The timestamp starts at 0, so the first call always reads settings;
            // InvalidateRelaySettings resets it to 0 for the same effect.
            if (now - Interlocked.Read(ref _relayKeyAtTicks) < TimeSpan.FromSeconds(3).Ticks)
                return _relayKey;
            string? v = "";
            try { v = (WorkspaceService.GetSetting("relay_key", "") ?? "").Trim(); } catch { }
            _relayKey = v;
            Interlocked.Exchange(ref _relayKeyAtTicks, now);
            return v;
        }
    }

    /// <summary>云端算力中转是否在线（后台探测）。</summary>
    public static bool RelayUp => _relayUp;
    /// <summary>最近一次探测耗时（ms）。</summary>
    public static int RelayLatencyMs => _relayLatencyMs;
    /// <summary>最近一次探测结果的一句话（给算力健康页用）。</summary>
    public static string RelayNote { get { lock (Gate) return _relayNote; } }
    /// <summary>联网状态：总部调试打开时按「有可用算力地址」判 online；
    /// 未打开时听云端算力探测结果。</summary>
    public static bool Online => HqDebug ? BestNodeUrl().Length > 0 : _relayUp;

    public static void InvalidateRelaySettings()
    {
        // Called right after the settings are written, so the next HqDebug or RelayKey read sees
        // the new values instead of a cache up to 3 seconds old.
        _hqDebug = -1;
        Interlocked.Exchange(ref _relayKeyAtTicks, 0);
    }

    /// <summary>该地址是不是云端算力中转（路径以 /api/compute/relay 开头）。</summary>
    public static bool IsRelayUrl(string? url)
    {
        try
        {
            // Both the host of RelayBase and the path prefix must match. Any parse failure, such
            // as an empty or relative string, returns false. Example: an address on the relay host
            // with path /api/compute/relay/x gives true; the same path on another host gives
            // false.
            var uri = new Uri((url ?? "").Trim());
            return uri.Host.Equals(new Uri(RelayBase).Host, StringComparison.OrdinalIgnoreCase)
                && uri.AbsolutePath.TrimEnd('/').StartsWith("/api/compute/relay",
                    StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Read-only status object for the debug page; relayCheckedAt is empty until ProbeRelay has run
    /// once.
    /// </summary>
    public static object DebugState()
    {
        return new
        {
            ok = true,
            hqDebug = HqDebug,
            relay = RelayBase,
            lanEngine = TtsEngine.CloneUrl,
            relayKey = RelayKey,
            relayUp = _relayUp,
            relayLatencyMs = _relayLatencyMs,
            relayNote = RelayNote,
            relayCheckedAt = _relayCheckedAt == DateTime.MinValue ? "" : _relayCheckedAt.ToLocalTime().ToString("HH:mm:ss"),
            note = LastNote
        };
    }

    /// <summary>
    /// Settings are written first and the caches dropped before anything else, so the later HqDebug
    /// checks in ApplyEngine and elsewhere see the new mode. When debug is switched on without an
    /// engine, the current engine address is left as it is.
    /// </summary>
    public static object SetDebug(bool on, string? engine, string? relayKey)
    {
        try
        {
            WorkspaceService.SetSetting("compute_hq_debug", on ? "1" : "");
            WorkspaceService.SetSetting("relay_key", (relayKey ?? "").Trim());
            InvalidateRelaySettings();
            if (!on)
            {
                // 回 NAS 中转；若之前锁的是手填局域网地址，一并解除锁
                try { WorkspaceService.SetSetting("compute_engine_manual", ""); } catch { }
                // Goes through the AutoUrl setter, so the stored compute_engine_url is cleared as
                // well.
                AutoUrl = "";
                // The current CloneSpk is passed back in so switching the address keeps the
                // selected voice.
                CloneService.SetSettings(DefEngine, TtsEngine.CloneSpk ?? "");
            }
            else if (!string.IsNullOrWhiteSpace(engine))
            {
                // 指向手填的总部局域网地址，并锁住不让自动指向覆盖
                CloneService.SetSettings(engine.Trim(), TtsEngine.CloneSpk ?? "");
                // With this lock set, ApplyEngine returns early unless it is called with force, so
                // automatic selection leaves the typed address alone.
                try { WorkspaceService.SetSetting("compute_engine_manual", "1"); } catch { }
            }
            LogService.Info("总部调试：" + (on ? "已开启局域网直连" : "已关闭，算力回到 NAS 中转"));
            return DebugState();
        }
        catch (Exception ex)
        {
            // Failures are turned into an ok=false object; settings written before the exception
            // stay written.
            return new { ok = false, error = ex.Message };
        }
    }

    /// <summary>
    /// 一次性迁移：旧版的局域网直连地址会把电脑锁死在直连，改回 NAS 中转
    /// （总部调试已开则保留手填值）。
    /// </summary>
    public static bool MigrateLegacyEngine()
    {
        // Runs only in client mode, where the engine should be the relay; in debug mode a typed
        // address is kept and the method reports false.
        if (HqDebug) return false;
        var u = (TtsEngine.CloneUrl ?? "").Trim().TrimEnd('/');
        if (u.Length == 0)
        {
            // An empty engine is set straight to the relay; this path bypasses CloneService and
            // leaves AutoUrl unchanged.
            TtsEngine.CloneUrl = DefEngine;
            return true;
        }
        // 只迁本机 / 局域网 / 旧服务端口的直连地址；真实域名保持不动。
        if (!IsLegacyDirect(u)) return false;
        // If CloneService throws, the address is still assigned directly so the migration takes
        // effect either way.
        try { CloneService.SetSettings(DefEngine, TtsEngine.CloneSpk ?? ""); } catch { TtsEngine.CloneUrl = DefEngine; }
        // Recording the relay as the automatic pick lets a later ApplyEngine treat the current
        // address as its own.
        AutoUrl = DefEngine;
        LogService.Info("算力入口已切到 NAS 中转：" + DefEngine + "（旧直连 " + u + " 只在总部调试里保留）");
        return true;
    }

    /// <summary>是不是旧版直连地址：本机、旧服务端口（8765/8766/8799）或私网 / 链路本地 IP；
    /// 解析不了的也算。</summary>
    private static bool IsLegacyDirect(string url)
    {
        try
        {
            var uri = new Uri(url);
            var host = uri.Host.ToLowerInvariant();
            if (host == "127.0.0.1" || host == "localhost" || host == "::1") return true;
            // 旧服务端口一律视为直连
            if (uri.Port == 8765 || uri.Port == 8766 || uri.Port == 8799) return true;
            // 纯 IP：私网/链路本地段走直连
            var parts = host.Split('.');
            // Only the first two octets are parsed, which is enough for the ranges tested below.
            if (parts.Length == 4 && int.TryParse(parts[0], out var a) && int.TryParse(parts[1], out var b))
            {
                return a == 10 || (a == 172 && b >= 16 && b <= 31) || (a == 192 && b == 168)
                    || (a == 169 && b == 254) || a == 127;
            }
            return false; // 真实域名不动
        }
        catch { return true; } // 解析不了的垃圾也算旧的，迁走
    }

    /// <summary>探测云端算力中转的 /health。</summary>
    private static void ProbeRelay()
    {
        // The stopwatch starts before the request so latency is recorded on success, HTTP error
        // and exception alike; the call blocks the calling thread for up to the client's 4-second
        // timeout.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, RelayBase + "/health");
            RelayHttp.Apply(req);
            using var resp = RelayProbeClient.SendAsync(req).GetAwaiter().GetResult();
            // Latency is taken before the status check, so a fast error reply still reports a
            // small latency.
            _relayLatencyMs = (int)sw.ElapsedMilliseconds;
            if (resp.IsSuccessStatusCode)
            {
                _relayUp = true;
                lock (Gate) _relayNote = "云端算力已连接";
            }
            else
            {
                _relayUp = false;
                lock (Gate) _relayNote = $"云端算力不可达（HTTP {(int)resp.StatusCode}）";
            }
        }
        catch (Exception e)
        {
            _relayLatencyMs = (int)sw.ElapsedMilliseconds;
            _relayUp = false;
            lock (Gate) _relayNote = $"云端算力不可达：{e.GetType().Name}";
        }
        // Stamped after every outcome; callers show it as local time and treat MinValue as never
        // probed.
        _relayCheckedAt = DateTime.UtcNow;
    }

    /// <summary>本机工作台的身份证号（存在 workbench_id）。没有就当场发一个 —— 它能区分出
    /// 「这张卡是我自己的喊话」而不必靠 IP（IP 可以换，身份证不换）。</summary>
    public static string WorkbenchId
    {
        get
        {
            lock (Gate)
            {
                // Loaded lazily under Gate. A stored value shorter than 8 characters, empty
                // included, is replaced with the first 12 hex digits of a new GUID. If saving
                // fails, the id still holds for this process but a new one is generated on the
                // next start.
                if (_wbId.Length > 0) return _wbId;
                try { _wbId = WorkspaceService.GetSetting("workbench_id", "") ?? ""; } catch { }
                if (_wbId.Length < 8)
                {
                    _wbId = Guid.NewGuid().ToString("N")[..12];
                    try { WorkspaceService.SetSetting("workbench_id", _wbId); } catch { }
                }
                return _wbId;
            }
        }
    }

    private static string SafeEngine()
    {
        // Keeps HelloCard from throwing if reading the engine setting fails.
        try { return TtsEngine.CloneUrl ?? ""; } catch { return ""; }
    }

    // ------------------------------------------------------------------ 收 / 探

    /// <summary>有人喊「我是算力中心」—— 记下他。</summary>
    public static object Hello(JsonElement e, string? fromIp, int fromPort)
    {
        try
        {
            // The caller's IP is passed first, so the card's lan list is used only when no source
            // address is known; the port comes from the card and falls back to fromPort.
            var p = FromCard(e, fromIp ?? "", fromPort, "push");
            if (p == null) return new { ok = false, error = "自报里没有可用的地址（要有 port 或 role）" };
            Upsert(p);
            // Every announcement also prunes, so entries older than 2 hours disappear even when no
            // scan runs.
            Prune();
            // 发现算力中心后自动指向（见 ApplyEngine 的边界）；工作台之间不互相截流
            var applied = p.Role == "workbench" || !HqDebug ? "" : ApplyEngine();
            lock (Gate)
                _lastNote = $"已连上 {p.Role} {p.Url}{(p.Name.Length > 0 ? "（" + p.Name + "）" : "")}"
                          + (applied.Length > 0 ? " · 引擎已自动指过去" : "");
            LogService.Info($"零配置组网：收到自报 {p.Role} {p.Url}" + (applied.Length > 0 ? " → 引擎自动指向 " + applied : ""));
            // 自报 = 顺便给回本机卡
            return new { ok = true, role = "workbench", url = p.Url, applied, card = HelloCard() };
        }
        catch (Exception ex)
        {
            // Any exception, including a JSON access error in FromCard, ends up in the page note
            // and an ok=false reply.
            lock (Gate) _lastNote = "收到自报但没读明白：" + ex.GetType().Name + ": " + ex.Message;
            return new { ok = false, error = ex.Message };
        }
    }

    /// <summary>页面上点一下「立刻扫一遍」。扫描挪去后台线程（扫描本身有 45 秒预算，HTTP 不能等那么久）。</summary>
    public static object ScanStart()
    {
        if (!HqDebug)
        {
            // 客户版：唯一引擎固定 NAS 中转，不扫局域网
            lock (Gate) _lastNote = "客户版固定走 NAS 中转，不扫描局域网（总部调试里才开）";
            // Client mode returns the normal snapshot with started=false instead of starting
            // anything.
            var snapOff = Snapshot();
            snapOff["started"] = false;
            snapOff["prevNote"] = "客户版不走局域网扫描";
            return snapOff;
        }
        string prev;
        // The previous note is captured, and the "scanning" note is written only when no scan is
        // running, so a sweep already in progress keeps its own text.
        lock (Gate) { prev = _lastNote; if (Volatile.Read(ref _scanning) == 0) _lastNote = "正在扫同网段的同伴…"; }
        // Only the caller that flips 0→1 starts a sweep; a second click while scanning gets
        // started=false and the running scan's snapshot.
        var started = Interlocked.CompareExchange(ref _scanning, 1, 0) == 0;
        if (started)
        {
            // The sweep runs on the thread pool so the HTTP reply does not wait for the 45-second
            // budget; finally clears the flag even after an exception.
            _ = Task.Run(() =>
            {
                try { ScanBody(); }
                catch (Exception ex) { lock (Gate) _lastNote = "扫描出错（已忽略）：" + ex.Message; }
                finally { Interlocked.Exchange(ref _scanning, 0); }
            });
        }
        var snap = Snapshot();
        snap["started"] = started;
        snap["prevNote"] = prev;
        return snap;
    }

    /// <summary>开机先认本机与常用口的算力，不等首扫。</summary>
    public static int SeedKnown()
    {
        // Probes loopback and this host's own IPs before any subnet sweep. It only runs in debug
        // mode and returns the number of peers whose key was not present before.
        if (!HqDebug) return 0;
        var added = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // seen removes duplicate host:port pairs within one call, for example when CloneUrl and
        // AutoUrl point at the same node.
        void Try(string host, int port)
        {
            if (string.IsNullOrWhiteSpace(host) || port <= 0) return;
            var key = host + ":" + port;
            if (!seen.Add(key)) return;
            try
            {
                // 1200 ms per attempt is much longer than the 200 ms used during subnet sweeps,
                // because these few targets are expected to answer.
                var card = ProbeCard(host, port, 1200);
                if (!card.HasValue) return;
                var p = FromCard(card.Value, host, port, "local");
                if (p == null) return;
                // The key is checked before Upsert, so a peer merged into an existing identity
                // under a new key still counts as added.
                if (!Peers.ContainsKey(PeerKey(p))) added++;
                Upsert(p);
            }
            catch { }
        }
        void TryUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                var u = new Uri(url.Trim());
                Try(u.Host, u.Port > 0 ? u.Port : u.Scheme == "https" ? 443 : 80);
            }
            catch { }
        }
        // Loopback comes first on the two local ports, then each local IP on the same ports.
        Try("127.0.0.1", 8766);
        Try("127.0.0.1", 8765);
        try
        {
            foreach (var ip in LocalIps())
            {
                Try(ip, 8766);
                Try(ip, 8765);
            }
        }
        catch { }
        try { TryUrl(TtsEngine.CloneUrl); } catch { }
        try { TryUrl(AutoUrl); } catch { }
        // ApplyEngine runs only when something new appeared, so a restart with nothing found
        // leaves the engine address alone.
        try { if (added > 0) ApplyEngine(); } catch { }
        if (added > 0)
        {
            // The note prefers the count of compute peers and falls back to the total peer count
            // when only workbenches were found.
            int computes = 0;
            try { computes = Peers.Values.Count(x => x.Role == "compute"); } catch { }
            lock (Gate)
                _lastNote = computes > 0
                    ? "开机先认出 " + computes + " 台算力中心，已经可以用了"
                    : "开机先认出 " + Peers.Count + " 个同伴";
        }
        return added;
    }

    // 扫描端口：主口表先探，没扫到算力中心再试兜底端口表。
    public static readonly int[] ScanPorts = Enumerable.Range(8899, 10).Concat(Enumerable.Range(8766, 10)).Distinct().ToArray();
    private static readonly int[] ScanPortsTail =
        new[] { 8765 }.Concat(Enumerable.Range(8776, 24)).Concat(new[] { 3000, 8080, 18090 }).Distinct().ToArray();

    /// <summary>
    /// Order matters: local peers are seeded, the host list is built with cheap targets first, the
    /// deadline is set, then one or two probe passes run, stale entries are pruned, the note is
    /// written and the engine is re-evaluated.
    /// </summary>
    private static void ScanBody()
    {
        // 1) 先把本机认回来；失败不影响后面的扫描。
        try { SeedKnown(); } catch { }

        var local = LocalIps();
        // 只扫本机所在的网段
        var cidrs = new List<string>();
        foreach (var ip in local)
        {
            var parts = ip.Split('.');
            if (parts.Length != 4) continue;
            // Addresses starting with 100. are never treated as a subnet to sweep or a host to
            // probe here.
            if (ip.StartsWith("100.")) continue; // CGNAT（Tailscale）不在这里扫
            // The first three octets define a /24, so each local subnet adds 254 hosts to probe.
            var c = parts[0] + "." + parts[1] + "." + parts[2];
            if (!cidrs.Contains(c)) cidrs.Add(c);
        }
        // 兜底：本机都解析不出来时，才退到最常见的家用网段
        if (cidrs.Count == 0) cidrs.Add("192.168.0");

        var seenHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hosts = new List<string>();
        int foundCompute = 0, foundWb = 0, skipped = 0, passes = 0;
        long deadline = 0;
        ParallelOptions? opts = null;
        // Hosts are probed in insertion order; seenHosts keeps loopback and the local IPs, added
        // first, from being probed again in the subnet range.
        void Add(string? h) { if (!string.IsNullOrWhiteSpace(h) && seenHosts.Add(h)) hosts.Add(h); }

        // 按给定端口表去探每台主机；超时的主机记进 skipped。
        void ProbeAt(int[] ports)
        {
            // Each pass walks every host with up to 64 parallel workers and 200 ms per port. If
            // every connect times out, one /24 with 20 ports costs about 256 × 20 × 0.2 s ÷ 64 ≈
            // 16 s, so a second subnet or the tail list can run into the 45-second deadline.
            passes++;
            Parallel.ForEach(hosts, opts!, host =>
            {
                // A host is counted as skipped only if the deadline had already passed before its
                // first port; running out partway through its ports ends it silently.
                if (Environment.TickCount64 > deadline) { Interlocked.Increment(ref skipped); return; }
                foreach (var port in ports)
                {
                    if (Environment.TickCount64 > deadline) return;
                    try
                    {
                        var card = ProbeCard(host, port, 200);
                        if (!card.HasValue) continue;
                        var p = FromCard(card.Value, host, port, "scan");
                        if (p == null) continue;
                        Upsert(p);
                        // Any card without role "compute" is counted as a workbench, since
                        // FromCard defaults a missing role to compute and otherwise keeps the
                        // card's string.
                        if (p.Role == "compute") Interlocked.Increment(ref foundCompute);
                        else Interlocked.Increment(ref foundWb);
                    }
                    catch { }
                }
            });
        }

        // 本机 / 回环 最先列 —— 它们最便宜也最确定
        Add("127.0.0.1");
        foreach (var ip in local) if (!ip.StartsWith("100.")) Add(ip);
        foreach (var c in cidrs) for (int i = 1; i <= 254; i++) Add(c + "." + i);
        // The deadline is in TickCount64 milliseconds and is set after the host list is built, so
        // list building does not use up the budget.
        deadline = Environment.TickCount64 + 45 * 1000;

        var t0 = DateTime.UtcNow;
        opts = new ParallelOptions { MaxDegreeOfParallelism = 64 };

        // 2) 扫描（45 秒预算，主口 + 兜底端口）。
        ProbeAt(ScanPorts);
        // The tail pass shares the same deadline, so it only gets whatever time the first pass
        // left.
        if (foundCompute == 0 && Environment.TickCount64 < deadline) ProbeAt(ScanPortsTail);
        // Pruning here drops anything not refreshed in 2 hours, because successful probes have
        // just renewed At.
        Prune();

        var sec = (int)(DateTime.UtcNow - t0).TotalSeconds;
        var total = foundCompute + foundWb;
        // skipped counts hosts never started, so the note reports how far the budget fell short.
        var skippedNote = skipped > 0 ? $"（45 秒预算用完了，还有 {skipped} 台没探 —— 下一轮接着扫）" : "";
        lock (Gate)
        {
            _lastScanAt = DateTime.UtcNow;
            _lastNote = total > 0
                ? $"扫到 {foundCompute} 台算力中心 · {foundWb} 台工作台 · 探了 {hosts.Count} 台 × {passes} 轮 · 用时 {sec} 秒{skippedNote}"
                : $"没扫到同伴（探了 {hosts.Count} 台 × {passes} 轮 · 用时 {sec} 秒）{skippedNote} —— 同网段没有 / 防火墙拦了 / 它没开机。它自己找上来也一样能连。";
        }
        // 一轮跑完立刻看一眼引擎指得对不对
        ApplyEngine();
    }

    /// <summary>探一台机器：身份卡优先，老算力中心兜底。</summary>
    private static JsonElement? ProbeCard(string host, int port, int ms)
    {
        // 身份卡只在 /_zalmetix/hello；GET / 可能是网页首页，不能整段内容当身份卡解析
        var raw = RawGet(host, port, ms, "/_zalmetix/hello");
        // Null means no connection or an empty reply, and /health is not tried then. A reply that
        // is not a card, such as an HTML 404 page, falls through to /health.
        if (raw == null) return null;
        var card = ParseCard(raw);
        if (card.HasValue) return card;
        // 算力中心没有 /_zalmetix/hello —— 用 /health 认 ok
        return ParseCard(RawGet(host, port, ms, "/health"));
    }

    /// <summary>
    /// Speaks plain HTTP/1.0 over a TcpClient and returns the raw response, headers included, or
    /// null. The status line is not checked, so error pages come back as text too and ParseCard
    /// decides whether they are usable.
    /// </summary>
    private static string? RawGet(string host, int port, int ms, string path)
    {
        try
        {
            using var cli = new TcpClient();
            // The connect timeout is at least 60 ms, so a very small ms value still allows a LAN
            // handshake.
            using (var cts = new CancellationTokenSource(Math.Max(60, ms)))
            {
                try { cli.ConnectAsync(host, port, cts.Token).AsTask().GetAwaiter().GetResult(); }
                catch { return null; }
            }
            using var s = cli.GetStream();
            // Read and write timeouts are 300 ms longer than the connect budget, giving a slow but
            // connected peer time to send its body.
            s.ReadTimeout = ms + 300;
            s.WriteTimeout = ms + 300;
            // HTTP/1.0 with Connection: close makes the server close the socket, which ends the
            // read loop when there is no Content-Length.
            var req = Encoding.ASCII.GetBytes($"GET {path} HTTP/1.0\r\nHost: {host}\r\nConnection: close\r\n\r\n");
            s.Write(req, 0, req.Length);
            using var ms2 = new MemoryStream();
            var buf = new byte[8192];
            int headerEnd = -1;
            int bodyLen = -1;
            // Reading stops at 256 KiB so a large page on a probed port cannot grow memory without
            // bound.
            while (ms2.Length < 256 * 1024)
            {
                int n;
                try { n = s.Read(buf, 0, buf.Length); }
                catch { break; }
                if (n <= 0) break;
                ms2.Write(buf, 0, n);
                if (headerEnd < 0)
                {
                    // Until the header end is found, the whole buffer is searched again after each
                    // read; GetBuffer avoids a copy, but only the first Length bytes are valid.
                    var whole = Encoding.ASCII.GetString(ms2.GetBuffer(), 0, (int)ms2.Length);
                    headerEnd = whole.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (headerEnd >= 0) bodyLen = ContentLength(whole, headerEnd);
                }
                // Example: the blank line at index 120 and Content-Length 50 mean the loop stops
                // once 120 + 4 + 50 = 174 bytes have arrived, without waiting for the close.
                if (headerEnd >= 0 && bodyLen >= 0 && ms2.Length >= headerEnd + 4 + bodyLen) break;
            }
            var total = (int)ms2.Length;
            // The whole response is decoded as UTF-8; the ASCII headers decode the same way, and
            // ParseCard later finds the body after the first blank line.
            return total > 0 ? Encoding.UTF8.GetString(ms2.GetBuffer(), 0, total) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the first Content-Length header's value, or -1 when it is missing or not a number,
    /// in which case RawGet reads until close or the cap. Splitting on \n leaves a trailing \r that
    /// Trim removes.
    /// </summary>
    private static int ContentLength(string head, int headerEnd)
    {
        try
        {
            foreach (var line in head.Substring(0, headerEnd).Split('\n'))
            {
                var colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(line.Substring(colon + 1).Trim(), out var n)) return n;
            }
        }
        catch { }
        return -1;
    }

    private static JsonElement? ParseCard(string? raw)
    {
        // Everything after the first blank line is the body; with no blank line the whole text is
        // treated as the body.
        if (raw == null) return null;
        var at = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var body = (at >= 0 ? raw[(at + 4)..] : raw).Trim();
        // Only a JSON object is accepted; a body starting with anything else, HTML for example, is
        // rejected before parsing.
        if (body.Length == 0 || body[0] != '{') return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            bool role = root.TryGetProperty("role", out var r) && r.ValueKind == JsonValueKind.String;
            // A /health reply without a string role still counts if it has a node property;
            // FromCard then gives it role "compute".
            if (!role && root.TryGetProperty("node", out _)) role = true; // 算力中心/剪辑节点——按节点认
            if (!role) return null;
            // Clone detaches the element from the JsonDocument, which is disposed when this method
            // returns.
            return root.Clone();
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------ 引擎指向

    /// <summary>
    /// 把 TtsEngine.CloneUrl 指向当前这批算力里**最健康的那一台算力中心**：
    /// engine_up 优先，其次负载、空闲路数、本机、最早喊话。客户版固定指向 NAS 中转。
    /// 只有当前地址为空 / 是中转 / 是本机 / 是上次自动选的才会被覆盖；手动锁定不覆盖。
    /// </summary>
    /// <param name="force">忽略手动锁定与手填地址，强制重新指向。</param>
    /// <returns>最后指向的地址；空串=这次没动它。</returns>
    public static string ApplyEngine(bool force = false)
    {
        try
        {
            if (!HqDebug)
            {
                // 客户版：固定指向 NAS 中转
                var greenRelay = RelayBase;
                // The comparison ignores case and trailing slashes; when the engine already
                // matches, nothing is written and "" is returned.
                if ((TtsEngine.CloneUrl ?? "").Trim().TrimEnd('/').Equals(greenRelay, StringComparison.OrdinalIgnoreCase))
                    return "";
                CloneService.SetSettings(greenRelay, TtsEngine.CloneSpk ?? "");
                AutoUrl = greenRelay;
                LogService.Info("算力入口固定为 NAS 中转：" + greenRelay);
                return greenRelay;
            }

            // The manual lock is read from settings on every call, so ClearManual takes effect
            // immediately.
            if (ManualLocked() && force == false) return "";     // 操作员手动指过，绝不覆盖
            var best = Best();
            if (best == null) return "";

            var cur = (TtsEngine.CloneUrl ?? "").Trim().TrimEnd('/');
            var auto = AutoUrl.Trim();
            // The engine already points at the best peer; AutoUrl is updated so a later round
            // still recognises this address as an automatic pick.
            if (cur.Equals(best.Url, StringComparison.OrdinalIgnoreCase))
            {
                // 已经是它，只把 auto 钥匙对齐过去
                if (!auto.Equals(best.Url, StringComparison.OrdinalIgnoreCase)) AutoUrl = best.Url;
                return "";
            }
            // These are substring checks on the whole address, so any URL containing a loopback
            // form counts as local.
            var curLocal = cur.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                           cur.Contains("localhost", StringComparison.OrdinalIgnoreCase) ||
                           cur.Contains("::1", StringComparison.Ordinal);
            var curLegacy = cur.Length == 0 || cur.Equals(RelayBase, StringComparison.OrdinalIgnoreCase);
            // 允许覆盖：空 / 中转 / 本机，或曾经是自动指的（自动钥匙与当前一致）
            var autoOwned = curLegacy || curLocal || (auto.Length > 0 && cur.Equals(auto, StringComparison.OrdinalIgnoreCase));
            if (!autoOwned && force == false) return "";         // 手填过局域网地址 → 不动

            var spk = TtsEngine.CloneSpk ?? "";  // 保留当前声线
            // CloneService receives the new address together with the unchanged voice, and AutoUrl
            // is stored afterwards so the next round sees the address as its own.
            CloneService.SetSettings(best.Url, spk);
            AutoUrl = best.Url;
            LogService.Info("零配置组网：引擎地址自动指向 " + best.Url + "（" + best.Role + " " + best.Name + "）");
            return best.Url;
        }
        catch (Exception ex)
        {
            // Errors do not reach the caller; they only change the page note, and "" means nothing
            // was changed.
            lock (Gate) _lastNote = "自动使用算力时出错（已忽略）：" + ex.Message;
            return "";
        }
    }

    /// <summary>CloneService.SetSettings 调用方调过后喊一声 —— 区分「操作员手动指」和「自动指」。</summary>
    public static void NoteManual(string url)
    {
        // Callers report every address they set here. An address equal to the stored automatic
        // pick is not a manual choice; any other address, or any error while comparing, sets the
        // lock.
        try
        {
            var u = (url ?? "").Trim().TrimEnd('/');
            var a = AutoUrl.Trim().TrimEnd('/');
            if (a.Length > 0 && u.Equals(a, StringComparison.OrdinalIgnoreCase)) return; // 自动指的，不算锁
        }
        catch { }
        try { WorkspaceService.SetSetting("compute_engine_manual", "1"); } catch { }
    }
    /// <summary>解除手动锁。</summary>
    public static void ClearManual() { try { WorkspaceService.SetSetting("compute_engine_manual", ""); } catch { } }
    /// <summary>锁 = 操作员手动指定了引擎。这条不能被自动覆盖。</summary>
    private static bool ManualLocked()
    {
        // Only the exact string "1" counts as locked; a read failure counts as unlocked.
        try { return WorkspaceService.GetSetting("compute_engine_manual", "") == "1"; } catch { return false; }
    }

    /// <summary>每台节点的路数（默认 2，上限 3；可用 compute_lanes_per_node 设置）。</summary>
    private static int ConfiguredLanesPerNode()
    {
        // After the first successful computation the cached value is returned without reading
        // settings again.
        var c = Volatile.Read(ref _lanesPerNodeCached);
        if (c >= 1) return c;
        int v = LanesPerNodeDefault;
        try
        {
            var raw = WorkspaceService.GetSetting("compute_lanes_per_node", "");
            // Non-numeric or non-positive values keep the default; larger ones are clamped, so "5"
            // becomes 3.
            if (int.TryParse(raw, out var n) && n > 0)
                v = n;
        }
        catch { }
        v = Math.Clamp(v, 1, LanesPerNodeMax);
        // The value is stored only if the cache is still 0, so the first thread to finish decides
        // what is cached.
        Interlocked.CompareExchange(ref _lanesPerNodeCached, v, 0);
        return v;
    }

    /// <summary>节点路数：按设置值。</summary>
    private static int EffectiveCapacity(Peer p) => ConfiguredLanesPerNode();

    /// <summary>负载分：60 秒内读到的通道排队数优先，否则用 inflight。</summary>
    private static int LaneLoadScore(Peer p)
    {
        try
        {
            // Lane counts fresher than 60 seconds are preferred. Example: running 1, fast 2, slow
            // 0 gives a score of 3; older or missing lane data falls back to the card's inflight,
            // with negatives counted as 0.
            if (p.LaneOk && (DateTime.UtcNow - p.LaneAt).TotalSeconds <= 60)
                return Math.Max(0, p.LaneRunning + p.LaneFast + p.LaneSlow);
        }
        catch { }
        return Math.Max(0, p.Inflight);
    }

    private static List<Peer> LiveCompute()
    {
        // A peer counts as live only if it is a compute peer, was seen within StaleSec (90 s), and
        // reports engine_up or the "tts" capability.
        return Peers.Values
            .Where(p => p.Role == "compute")
            .Where(p => (DateTime.UtcNow - p.At).TotalSeconds <= StaleSec)
            .Where(p => p.EngineUp || p.Caps.Contains("tts"))
            .ToList();
    }

    /// <summary>在线算力中心的总路数。</summary>
    public static int TotalLanes()
    {
        try
        {
            // Example: three live compute peers with the default of 2 lanes give 6; any exception
            // gives 0.
            return LiveCompute().Sum(EffectiveCapacity);
        }
        catch { return 0; }
    }

    private static void NoteLanesBasisOnce()
    {
        // Exchange returns the old value, so only the first caller logs.
        if (Interlocked.Exchange(ref _lanesBasisLogged, 1) == 1) return;
        try
        {
            LogService.Info("零配置组网：路数按实测口径 —— 引擎串行（RTF≈1），并发不涨吞吐；每台算力默认 "
                            + LanesPerNodeDefault + " 路，上限 " + LanesPerNodeMax + " 路，多节点相加。");
        }
        catch { }
    }

    /// <summary>
    /// 选这一轮该把引擎指给谁。
    /// </summary>
    private static Peer? Best()
    {
        // Peers reporting engine_up are preferred; if none do, every live peer stays in play. Ties
        // are broken by lowest load score, then most free slots, then local peers, then earliest
        // At. Example: two peers at load 0 with inflight 0 and 1 have 2 and 1 free slots with 2
        // lanes, so the first wins.
        var live = LiveCompute();
        if (live.Count == 0) return null;
        // 健康优先；若没有任何 engineUp=true，退到全部存活
        var healthy = live.Where(p => p.EngineUp).ToList();
        if (healthy.Count > 0) live = healthy;
        return live.OrderBy(LaneLoadScore)
                   .ThenByDescending(p => EffectiveCapacity(p) - Math.Min(p.Inflight, EffectiveCapacity(p)))
                   .ThenByDescending(p => IsLocal(p) ? 1 : 0)
                   .ThenBy(p => p.At)
                   .First();
    }

    /// <summary>兜底：不受 StaleSec 影响、2 小时内联过的本机引擎。</summary>
    private static Peer? LocalFallback()
    {
        try
        {
            // Ignores the 90-second live window and accepts any local compute peer seen in the
            // last 2 hours, with engine_up, "tts" or a positive card capacity; the most recently
            // seen one wins.
            return Peers.Values
                .Where(p => p.Role == "compute" && IsLocal(p))
                .Where(p => (DateTime.UtcNow - p.At).TotalSeconds <= 7200) // 2h 内联过的都算数，别管 StaleSec
                .Where(p => p.EngineUp || p.Caps.Contains("tts") || p.Capacity > 0)
                .OrderByDescending(p => p.At)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// Each call builds a new dictionary, so a cache object handed out earlier is never changed by
    /// a later refresh.
    /// </summary>
    private static Dictionary<string, object?> EmptyLanes() => new()
    {
        ["ok"] = false, ["fast"] = 0, ["slow"] = 0, ["running"] = 0,
        ["fastRunning"] = false, ["slowRunning"] = false,
        ["fastBusy"] = false, ["slowBusy"] = false, ["human"] = "", ["at"] = ""
    };

    /// <summary>实时优先 / 后台声线通道快照（1.5 秒缓存，失败后 8 秒再试；后台刷新）。</summary>
    public static Dictionary<string, object?> LaneSnapshot()
    {
        // Always returns the current cache at once and at most starts a background refresh. A
        // refresh starts when the cache is older than 1.5 s, no failure happened in the last 8 s,
        // and no other refresh is running; the very first call returns the empty placeholder.
        var now = Environment.TickCount64;
        lock (_laneLock)
        {
            if (_laneAt == 0 || now - _laneAt > 1500)
            {
                if (_laneFailAt == 0 || now - _laneFailAt >= 8000)
                {
                    if (Interlocked.CompareExchange(ref _laneRefreshing, 1, 0) == 0)
                    {
                        new Thread(() =>
                        {
                            try { RefreshLanes(); }
                            catch { }
                            finally { Interlocked.Exchange(ref _laneRefreshing, 0); }
                        }) { IsBackground = true }.Start();
                    }
                }
            }
            // The cached instance itself is returned; RefreshLanes replaces the reference rather
            // than editing the dictionary.
            return _laneCache;
        }
    }

    /// <summary>
    /// Tries at most three candidates in LaneCandidates order and keeps the first usable reply.
    /// When all fail, the empty placeholder is cached and _laneFailAt is set, so LaneSnapshot waits
    /// 8 s before trying again.
    /// </summary>
    private static void RefreshLanes()
    {
        var empty = EmptyLanes();
        bool hadOk = false;
        var urls = LaneCandidates();
        int tried = 0;
        foreach (var baseUrl in urls)
        {
            if (tried >= 3) break;
            tried++;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl.Trim().TrimEnd('/') + "/node/lane/status");
                var k = "";
                // The voice_pool_key setting is read again for each attempt; when it is empty, no
                // key header is sent.
                try { k = (WorkspaceService.GetSetting("voice_pool_key", "") ?? "").Trim(); } catch { }
                if (k.Length > 0) req.Headers.TryAddWithoutValidation("X-Node-Key", k);
                // The first candidate gets 4 s and later ones 1.2 s, so one refresh takes about
                // 6.4 s at most.
                using var cts = new CancellationTokenSource(tried == 1 ? 4000 : 1200);
                using var resp = LaneHttp.Send(req, cts.Token);
                if (!resp.IsSuccessStatusCode) continue;
                // Blocking on Result is acceptable here because this runs on a dedicated
                // background thread.
                using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;

                int fast = 0, slow = 0, running = 0;
                bool fastRun = false, slowRun = false;

                // Missing or non-integer counts stay 0, so a reply with no queue object still
                // counts as ok with empty lanes.
                if (root.TryGetProperty("queue", out var q) && q.ValueKind == JsonValueKind.Object)
                {
                    fast = q.TryGetProperty("fast", out var qf) && qf.TryGetInt32(out var fi) ? fi : 0;
                    slow = q.TryGetProperty("slow", out var qs) && qs.TryGetInt32(out var si) ? si : 0;
                    running = q.TryGetProperty("running", out var qr) && qr.TryGetInt32(out var ri) ? ri : 0;
                }
                if (root.TryGetProperty("lanes", out var lanes) && lanes.ValueKind == JsonValueKind.Object)
                {
                    if (lanes.TryGetProperty("fast", out var lf) && lf.ValueKind == JsonValueKind.Object &&
                        lf.TryGetProperty("running", out var lfr) && lfr.TryGetInt32(out var lfi)) fastRun = lfi > 0;
                    if (lanes.TryGetProperty("slow", out var ls) && ls.ValueKind == JsonValueKind.Object &&
                        ls.TryGetProperty("running", out var lsr) && lsr.TryGetInt32(out var lsi)) slowRun = lsi > 0;
                }

                // A lane is busy when it has a job running or anything queued.
                bool fastBusy = fastRun || fast > 0;
                bool slowBusy = slowRun || slow > 0;
                empty["ok"] = true;
                empty["fast"] = fast;
                empty["slow"] = slow;
                empty["running"] = running;
                empty["fastRunning"] = fastRun;
                empty["slowRunning"] = slowRun;
                empty["fastBusy"] = fastBusy;
                empty["slowBusy"] = slowBusy;
                // The summary text names the fast lane first whenever it is busy, then the slow
                // lane, and says both are idle only when neither is busy.
                empty["human"] = fastBusy
                    ? (fast > 0 ? $"实时优先 · 还有 {fast} 条在排" : "实时优先 · 正在合成")
                    : (slowBusy
                        ? (slow > 0 ? $"后台生成中 · 还有 {slow} 条" : "后台生成中")
                        : "两条通道都空着");
                // The time is local and stored as text; the dictionary keeps no DateTime.
                empty["at"] = DateTime.Now.ToString("HH:mm:ss");
                hadOk = true;
                break;
            }
            catch { }
        }

        lock (_laneLock)
        {
            _laneCache = empty;
            _laneAt = Environment.TickCount64;
            // _laneAt is set on failure too, which together with _laneFailAt delays the next try
            // by the 8-second failure window.
            if (hadOk) _laneFailAt = 0; else _laneFailAt = Environment.TickCount64;
        }
    }

    private static Dictionary<string, object?> SafeLanes()
    {
        // Keeps Snapshot from failing when building the lane snapshot throws.
        try { return LaneSnapshot(); } catch { return EmptyLanes(); }
    }

    /// <summary>通道卡探测地址顺序：客户版只用 NAS 中转；总部调试时依次试首选引擎、全部在线节点、本机 8766。</summary>
    private static List<string> LaneCandidates()
    {
        var urls = new List<string>();
        if (!HqDebug)
        {
            // Client mode checks lanes only through the relay.
            urls.Add(RelayBase);
            return urls;
        }
        // Addresses are normalised without trailing slashes before duplicates are removed, so the
        // same node reached by Best and NodeUrls is tried once.
        void add(string? u) { u=(u??"").Trim().TrimEnd('/'); if (u.Length>0 && !urls.Contains(u)) urls.Add(u); }
        // 1) 首选引擎
        try { add(BestNodeUrl()); } catch { }
        // 2) 全部在线算力中心
        try { foreach (var u in NodeUrls()) add(u); } catch { }
        // Local port 8766 always comes last and is only reached when the earlier candidates leave
        // a try from the three-attempt limit.
        add("http://127.0.0.1:8766");
        return urls;
    }

    // ------------------------------------------------------------------ 对外给别的文件用

    /// <summary>
    /// 首选算力地址：客户版是 NAS 中转；总部调试时是扫到的最健康算力中心，
    /// 没有就退到最近联过的本机引擎。
    /// </summary>
    public static string BestNodeUrl()
    {
        // Client mode always returns the relay. In debug mode it returns Best's URL, else the
        // local fallback, else an empty string, which Online reads as offline.
        if (!HqDebug)
            return RelayBase;
        try
        {
            var p = Best();
            if (p != null && p.Url.Length > 0) return p.Url;
            // 没有健康节点时，本机引擎兜底
            var loc = LocalFallback();
            return loc?.Url ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// 当前知道的所有在线算力中心（按负载排序）—— 声线池 / 扇出拿来建「可用路」。
    /// </summary>
    public static List<string> NodeUrls()
    {
        if (!HqDebug)
            return new List<string> { RelayBase };
        // Uses the same ordering as Best but without the engine_up filter, so every live compute
        // peer is listed; duplicate URLs are dropped.
        var outList = new List<string>();
        try
        {
            foreach (var p in LiveCompute()
                .OrderBy(LaneLoadScore)
                .ThenByDescending(p => EffectiveCapacity(p) - Math.Min(p.Inflight, EffectiveCapacity(p)))
                .ThenByDescending(p => IsLocal(p) ? 1 : 0)
                .ThenBy(p => p.At)
                .ToList())
                if (p.Url.Length > 0 && !outList.Contains(p.Url)) outList.Add(p.Url);
        }
        catch { }
        return outList;
    }

    // ------------------------------------------------------------------ 页面看什么

    /// <summary>算力页 / 前端 JS 用的快照 —— 扫到了几台、哪台是引擎指向、有没有在扫。</summary>
    public static Dictionary<string, object?> Snapshot()
    {
        var now = DateTime.UtcNow;
        var rows = new List<object?>();
        // Rows are ordered by most recently seen; stale marks peers past StaleSec that Prune has
        // not yet removed after 2 hours.
        foreach (var p in Peers.Values.OrderByDescending(x => x.At))
        {
            var age = (int)(now - p.At).TotalSeconds;
            var capEff = EffectiveCapacity(p);
            var infl = Math.Max(0, p.Inflight);
            rows.Add(new
            {
                url = p.Url, ip = p.Ip, port = p.Port, role = p.Role, name = p.Name,
                ver = p.Ver, engine = p.Engine, caps = p.Caps.ToArray(),
                // 设置的路数 与 身份卡里报的 capacity 分开显示
                slots = capEff, hwCapacity = p.Capacity,
                inflight = infl,
                hw = p.Hw, capacityEff = capEff, wbCap = p.WbCap,
                freeSlots = Math.Max(0, capEff - Math.Min(infl, capEff)),
                lanes = Math.Max(0, p.LaneRunning + p.LaneFast + p.LaneSlow),
                lane = new { ok = p.LaneOk, fast = p.LaneFast, slow = p.LaneSlow, running = p.LaneRunning,
                    at = p.LaneAt == DateTime.MinValue ? "" : p.LaneAt.ToLocalTime().ToString("HH:mm:ss") },
                engineUp = p.EngineUp, ageSec = age, stale = age > StaleSec,
                from = p.From, isLocal = IsLocal(p),
                at = p.At.ToLocalTime().ToString("HH:mm:ss")
            });
        }
        string autoUrl;
        string note;
        DateTime lastAt;
        bool scanning;
        Peer? best;
        // Gate is held only to copy three fields; Best and the other properties are read outside
        // the lock.
        lock (Gate) { autoUrl = _autoUrl; note = _lastNote; lastAt = _lastScanAt; }
        scanning = Scanning;
        best = Best();
        // Before the first scan this shows FirstScanDelaySec without jitter; afterwards, for
        // example 100 s after a scan, it shows 300 − 100 = 200, never below 0.
        var nextIn = lastAt == DateTime.MinValue ? FirstScanDelaySec : Math.Max(0, ScanEverySec - (int)(now - lastAt).TotalSeconds);
        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["ver"] = Ver,
            ["scanning"] = scanning,
            ["started"] = Volatile.Read(ref _started) == 1,
            ["id"] = WorkbenchId,
            ["workbenchPeers"] = Peers.Values.Count(x => x.Role == "workbench"
                && !string.Equals(x.Id, WorkbenchId, StringComparison.OrdinalIgnoreCase)
                && (now - x.At).TotalSeconds <= StaleSec),
            ["prevNote"] = "",
            ["note"] = note,
            ["lastScan"] = lastAt == DateTime.MinValue ? "" : lastAt.ToLocalTime().ToString("HH:mm:ss"),
            ["nextScanSec"] = nextIn,
            // 引擎指向跟着真值走
            ["engine"] = TtsEngine.CloneUrl,
            ["autoEngine"] = autoUrl,
            // 云端中转
            ["relay"] = RelayBase,
            ["relayUp"] = _relayUp,
            ["relayKeyOk"] = RelayKey.Length > 0,
            ["relayLatencyMs"] = _relayLatencyMs,
            ["relayNote"] = RelayNote,
            ["relayCheckedAt"] = _relayCheckedAt == DateTime.MinValue ? "" : _relayCheckedAt.ToLocalTime().ToString("HH:mm:ss"),
            ["hqDebug"] = HqDebug,
            // 总部调试关闭时首选算力固定显示 NAS 中转
            ["best"] = HqDebug ? (best?.Url ?? "") : RelayBase,
            ["bestName"] = HqDebug ? (best?.Name ?? "") : "NAS 中转",
            // 首选卡的空闲槽位 + 显卡信息
            ["bestFree"] = best == null ? 0 : Math.Max(0, EffectiveCapacity(best) - Math.Min(best.Inflight, EffectiveCapacity(best))),
            ["bestCapacity"] = best == null ? 0 : EffectiveCapacity(best),
            ["bestHw"] = best?.Hw,
            ["bestWbCap"] = best == null ? 0 : EffectiveCapacity(best),
            ["connected"] = HqDebug ? best != null : _relayUp,
            ["lanesPerNode"] = ConfiguredLanesPerNode(),
            ["lanesTotal"] = TotalLanes(),
            ["lanesBasis"] = "实测：引擎串行（RTF≈1），并发不涨吞吐；每节点默认 2 路，上限 3 路",
            ["lanes"] = SafeLanes(),
            ["manual"] = HqDebug && ManualLocked(),
            ["found"] = rows.Count,
            ["peers"] = rows
        };
    }

    // ------------------------------------------------------------------ 启动

    private const int ScanEverySec = 300;        // 同网段全扫：300 秒 + (-30..+60) 秒抖动
    /// <summary>
    /// The loop sleeps this long before each heartbeat, so the real period is 20 s plus however
    /// long the heartbeat takes.
    /// </summary>
    private const int HeartbeatSec = 20;         // 连上过的心跳：20s 一轮短探
    /// <summary>
    /// Snapshot also reports this base delay as nextScanSec before any scan has finished.
    /// </summary>
    private const int FirstScanDelaySec = 12;    // 首扫延迟：+0..25s 抖动

    /// <summary>
    /// 后台线程：客户版每 15 秒探一次云端中转；总部调试时先认本机，
    /// 再每 20 秒心跳已认识的节点、每 5 分钟左右全扫一次同网段。
    /// </summary>
    public static void Start()
    {
        // Only the first call continues; later calls return at once.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
        NoteLanesBasisOnce();
        new Thread(() =>
        {
            // In client mode the thread stays in this loop probing the relay every 15 s; when
            // HqDebug turns on, it falls through into the debug setup below.
            if (!HqDebug)
            {
                // NAS 中转版：不做局域网扫描；每 15s 探云端算力可达性即可
                try { LogService.Info("算力入口：NAS 中转 " + RelayBase + "（不做局域网扫描）"); } catch { }
                while (!HqDebug)
                {
                    try { ProbeRelay(); } catch { }
                    try { Thread.Sleep(15000); } catch { }
                }
            }
            // Random.Next(0, 25) yields 0–24, so the wait before the main loop is 12–36 seconds.
            var delay = FirstScanDelaySec + Random.Shared.Next(0, 25);
            try { LogService.Info($"零配置组网：后台扫描启动（{delay} 秒后首扫，之后每 5 分钟 ± 抖动；本机优先 → 同网段）"); } catch { }

            // 首扫前先认本机
            try
            {
                var n = SeedKnown();
                try { LogService.Info($"零配置组网：开机先认本机算力，认到 {n} 台"); } catch { }
                // One retry after 3 s covers a local engine that is still starting when the app
                // launches.
                if (n == 0)
                {
                    try { Thread.Sleep(3000); } catch { }
                    n = SeedKnown();
                    try { LogService.Info($"零配置组网：第二次认本机，认到 {n} 台"); } catch { }
                }
            }
            catch { }

            try { Thread.Sleep(delay * 1000); } catch { }
            // The first full sweep in this loop happens once next has passed, 270–360 s after the
            // initial wait; until then each round only heartbeats.
            var next = DateTime.UtcNow.AddSeconds(ScanEverySec + Random.Shared.Next(-30, 61));
            while (true)
            {
                // If debug is switched off later, the loop goes back to relay probing every 15 s;
                // next is kept, so a sweep can follow soon after debug returns.
                if (!HqDebug)
                {
                    try { ProbeRelay(); } catch { }
                    try { Thread.Sleep(15000); } catch { }
                    continue;
                }
                try { Thread.Sleep(HeartbeatSec * 1000); } catch { }
                try { Heartbeat(); }
                catch (Exception ex)
                {
                    lock (Gate) _lastNote = "同伴心跳出错（已忽略）：" + ex.Message;
                }
                if (DateTime.UtcNow < next) continue;
                // Shares the claim flag with ScanStart; if a manual sweep is running, this round
                // is skipped and the next one rescheduled anyway.
                if (Interlocked.CompareExchange(ref _scanning, 1, 0) == 0)
                {
                    try { ScanBody(); }
                    catch (Exception ex) { lock (Gate) _lastNote = "自动组网扫描出错（已忽略）：" + ex.Message; }
                    finally { Interlocked.Exchange(ref _scanning, 0); }
                }
                next = DateTime.UtcNow.AddSeconds(ScanEverySec + Random.Shared.Next(-30, 61));
            }
        }) { IsBackground = true, Name = "zalmetix-compute-peers" }.Start();
    }

    // ------------------------------------------------------------------ 内部

    /// <summary>心跳：只复看已经记住的那些机器，不再全网扫；算力中心顺带刷新路数（lane）。</summary>
    private static void Heartbeat()
    {
        // Works on a copy of the current entries so Upsert and Prune can change the table
        // meanwhile. Peers that do not answer are left as they were; their At ages until
        // LiveCompute drops them after 90 s and Prune removes them after 2 hours.
        var snapshot = Peers.Values.Where(p => p.Url.Length > 0).ToList();
        if (snapshot.Count == 0) return;
        var opts = new ParallelOptions { MaxDegreeOfParallelism = 8 };
        Parallel.ForEach(snapshot, opts, p =>
        {
            try
            {
                if (!Uri.TryCreate(p.Url, UriKind.Absolute, out var u)) return;
                // Heartbeats use 700 ms, between the sweep timeout and the seeding timeout.
                var card = ProbeCard(u.Host, u.Port, 700);
                if (!card.HasValue) return;
                // The stored host and port are reused and the original From is kept, so a
                // heartbeat does not change how the peer was first found.
                var fresh = FromCard(card.Value, u.Host, u.Port, p.From);
                if (fresh == null) return;
                // A card without an id keeps the stored one, so PeerKey stays the same and Upsert
                // does not create a second entry.
                if (fresh.Id.Length == 0) fresh.Id = p.Id;
                fresh.At = DateTime.UtcNow;
                // Lane data is attached to the new record before Upsert so it is stored in the
                // same update.
                try { RefreshPeerLane(fresh); } catch { }
                Upsert(fresh);
            }
            catch { }
        });
    }

    /// <summary>算力中心心跳顺带读 /node/lane/status，页面才看得到实时/后台槽位。</summary>
    private static void RefreshPeerLane(Peer? p)
    {
        // Only compute peers are asked for lane status. A missing or non-JSON reply returns
        // without changes, leaving the record's LaneOk as it was, which is false for a record just
        // built by FromCard.
        if (p == null || p.Role != "compute") return;
        try
        {
            if (!Uri.TryCreate(p.Url, UriKind.Absolute, out var u)) return;
            var raw = RawGet(u.Host, u.Port, 700, "/node/lane/status") ?? "";
            var at = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var body = (at >= 0 ? raw[(at + 4)..] : raw).Trim();
            if (body.Length == 0 || body[0] != '{') return;
            using var doc = JsonDocument.Parse(body);
            // When the reply holds no recognised fields, the lane values are left untouched.
            if (!TryReadLane(doc.RootElement, out var fast, out var slow, out var running)) return;
            p.LaneFast = fast;
            p.LaneSlow = slow;
            p.LaneRunning = running;
            p.LaneOk = true;
            p.LaneAt = DateTime.UtcNow;
        }
        catch { p.LaneOk = false; }
    }

    /// <summary>
    /// ok becomes true as soon as any known integer field is found. running ends up as the larger
    /// of queue.running and the sum of the two lanes' running counts; for example queue.running 1
    /// with fast 1 and slow 1 gives 2.
    /// </summary>
    private static bool TryReadLane(JsonElement root, out int fast, out int slow, out int running)
    {
        fast = 0;
        slow = 0;
        running = 0;
        if (root.ValueKind != JsonValueKind.Object) return false;
        bool ok = false;
        try
        {
            if (root.TryGetProperty("queue", out var q) && q.ValueKind == JsonValueKind.Object)
            {
                if (q.TryGetProperty("fast", out var qf) && qf.TryGetInt32(out var qfv)) { fast = qfv; ok = true; }
                if (q.TryGetProperty("slow", out var qs) && qs.TryGetInt32(out var qsv)) { slow = qsv; ok = true; }
                if (q.TryGetProperty("running", out var qr) && qr.TryGetInt32(out var qrv)) { running = qrv; ok = true; }
            }
            int liveRun = 0;
            if (root.TryGetProperty("lanes", out var lanes) && lanes.ValueKind == JsonValueKind.Object)
            {
                if (lanes.TryGetProperty("fast", out var f) && f.ValueKind == JsonValueKind.Object &&
                    f.TryGetProperty("running", out var fr) && fr.TryGetInt32(out var frv)) { liveRun += frv; ok = true; }
                if (lanes.TryGetProperty("slow", out var s) && s.ValueKind == JsonValueKind.Object &&
                    s.TryGetProperty("running", out var sr) && sr.TryGetInt32(out var srv)) { liveRun += srv; ok = true; }
            }
            if (liveRun > running) running = liveRun;
        }
        catch { }
        return ok;
    }

    /// <summary>把身份卡 / 健康回包读成一条同伴记录；没有可用端口或地址时返回 null。</summary>
    private static Peer? FromCard(JsonElement e, string? ip, int portHint, string from)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        // The card's port wins over the hint; IntOf also accepts numeric strings, so "8766" works.
        var port = IntOf(e, "port");
        if (port <= 0) port = portHint;
        if (port <= 0) return null;
        var host = ip ?? "";
        if (host.Length == 0)
        {
            // The card's first lan address is used only when no source IP was given.
            var lan = StrList(e, "lan");
            if (lan.Count > 0) host = lan[0];
        }
        if (host.Length == 0) return null;
        // The URL is always built as http with an explicit port, which Heartbeat and
        // RefreshPeerLane rely on when they parse it back.
        return new Peer
        {
            Url = "http://" + host + ":" + port,
            Ip = host,
            Port = port,
            Id = Str(e, "id", Str(e, "node_id", "")),
            Role = Str(e, "role", "compute"),
            Name = Str(e, "name", ""),
            Ver = Str(e, "ver", ""),
            Engine = Str(e, "engine", ""),
            Capacity = IntOf(e, "capacity"),
            Inflight = IntOf(e, "inflight"),
            Hw = SubObj(e, "hw"),
            WbCap = SubInt(e, "hw", "workbench_capacity") > 0 ? SubInt(e, "hw", "workbench_capacity") : IntOf(e, "workbench_capacity"),
            EngineUp = BoolOf(e, "engine_up"),
            Caps = StrList(e, "caps"),
            At = DateTime.UtcNow,
            From = from
        };
    }

    /// <summary>
    /// Mutable record: Upsert may copy new values into an existing instance, and heartbeat threads
    /// write lane fields on new instances before storing them.
    /// </summary>
    private sealed class Peer
    {
        public string Url = "";
        public string Ip = "";
        public int Port;
        public string Id = "";      // 身份证号（hello 卡里的 id）
        public string Role = "";   // "compute" / "workbench"
        public string Name = "";
        public string Ver = "";
        public string Engine = "";
        public List<string> Caps = new();
        /// <summary>身份卡里报的 capacity；与设置里的节点路数不是一回事。</summary>
        public int Capacity;
        public int Inflight;
        public bool EngineUp;
        public bool LaneOk;
        public int LaneFast;
        public int LaneSlow;
        public int LaneRunning;
        /// <summary>
        /// Compared against the current UTC time by LaneLoadScore; MinValue means lanes were never
        /// read.
        /// </summary>
        public DateTime LaneAt;
        public JsonElement? Hw;     // 身份卡里的 hw 对象
        public int WbCap;           // 工作台槽位（workbench_capacity）
        /// <summary>
        /// UTC time of the last card received; liveness, pruning, ranking ties and the page's age
        /// all depend on it.
        /// </summary>
        public DateTime At;
        public string From = "push"; // "push"=喊话来的 · "scan"=扫进来的 · "local"=开机认本机
    }

    private static string PeerKey(Peer p)
    {
        // Examples: a workbench with id "ab12" gives "workbench:id:ab12"; a compute peer with no
        // id and name "Node-A" gives "compute:name:node-a"; anything else is keyed by its
        // lowercased URL.
        var role = (p.Role ?? "").Trim().ToLowerInvariant();
        // 身份证号优先 —— 同一台机可能因 DHCP 换 IP
        var id = (p.Id ?? "").Trim().ToLowerInvariant();
        if (id.Length > 0) return role + ":id:" + id;
        // 算力节点：按节点名跨 IP 合并
        if (role == "compute")
        {
            var name = (p.Name ?? "").Trim().ToLowerInvariant();
            if (name.Length > 0) return "compute:name:" + name;
        }
        return "url:" + (p.Url ?? "").Trim().ToLowerInvariant();
    }

    private static bool SamePeer(Peer? a, Peer? b)
    {
        // Roles must match. When both ids are set they decide alone; otherwise only compute peers
        // with the same non-empty name are the same machine, so URL-keyed peers are merged only by
        // an identical key.
        if (a == null || b == null) return false;
        if (!string.Equals(a.Role, b.Role, StringComparison.OrdinalIgnoreCase)) return false;
        if (a.Id.Length > 0 && b.Id.Length > 0)
            return string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase);
        // 没 id → 算力按名字合并
        return a.Role == "compute" && a.Name.Length > 0
            && string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>按身份合并的 Upsert —— 同一台机只留一条；新地址更差时保留老地址，只更新参数。</summary>
    private static void Upsert(Peer p)
    {
        try
        {
            // Fields are normalised before keying so trailing slashes or spaces cannot produce two
            // keys for one address.
            p.Id = (p.Id ?? "").Trim();
            p.Url = (p.Url ?? "").Trim().TrimEnd('/');
            p.Ip = (p.Ip ?? "").Trim();
            p.Role = (p.Role ?? "").Trim();
            var key = PeerKey(p);

            Peer? existing = null;
            string existingKey = "";
            foreach (var kv in Peers)
            {
                if (SamePeer(p, kv.Value)) { existing = kv.Value; existingKey = kv.Key; break; }
            }
            // 同一台机已有 id 时续上 id
            if (existing != null && p.Id.Length == 0 && existing.Id.Length > 0)
            {
                // Taking over the stored id keeps the peer under its id-based key when a later
                // card, such as a /health reply, has no id.
                p.Id = existing.Id;
                key = PeerKey(p);
            }

            // When the identity's key changes, for example from name-based to id-based, the old
            // entry is removed before the new one is written.
            if (existing != null && existingKey.Length > 0 && existingKey != key)
                Peers.TryRemove(existingKey, out _);

            if (existing != null && AddrRank(p.Ip) > AddrRank(existing.Ip))
            {
                // 新地址排名更差：沿用老记录的地址，只把新参数贴上去
                existing.Id = p.Id;
                existing.Role = p.Role;
                existing.Name = p.Name;
                existing.Ver = p.Ver;
                existing.Engine = p.Engine;
                existing.Capacity = p.Capacity;
                existing.Inflight = p.Inflight;
                existing.EngineUp = p.EngineUp;
                existing.LaneOk = p.LaneOk;
                existing.LaneFast = p.LaneFast;
                existing.LaneSlow = p.LaneSlow;
                existing.LaneRunning = p.LaneRunning;
                existing.LaneAt = p.LaneAt;
                existing.Hw = p.Hw;
                existing.WbCap = p.WbCap;
                existing.Caps = p.Caps;
                existing.At = p.At;
                existing.From = p.From;
                Peers[key] = existing;
            }
            else
            {
                Peers[key] = p;
            }

            // 同身份可能仍留在别的 key → 全部去掉
            foreach (var kv in Peers)
            {
                // A final sweep removes any other entry with the same identity, such as one left
                // under a URL key from before the id was known.
                if (kv.Key == key) continue;
                if (SamePeer(p, kv.Value)) Peers.TryRemove(kv.Key, out _);
            }
        }
        catch { }
    }

    /// <summary>地址排名（越小越优先）：本机/空 0 · 局域网 1 · Tailscale(100.64–127) 2 · 其它 3。</summary>
    private static int AddrRank(string? ip)
    {
        var s = ip ?? "";
        // An empty IP ranks best, the same as loopback.
        if (s == "127.0.0.1" || s == "::1" || s.Length == 0) return 0;
        if (s.StartsWith("192.168.") || s.StartsWith("10.")) return 1; // 局域网
        // Only 172.16–172.31 counts as LAN here; other 172.x addresses fall to rank 3.
        if (s.StartsWith("172.")) { var p = s.Split('.'); if (p.Length >= 2 && int.TryParse(p[1], out var n) && n >= 16 && n <= 31) return 1; }
        // Only 100.64–100.127 gets rank 2; other 100.x addresses rank 3.
        if (s.StartsWith("100.")) { var p = s.Split('.'); if (p.Length >= 2 && int.TryParse(p[1], out var n) && n >= 64 && n <= 127) return 2; }
        return 3;
    }

    private static void Prune()
    {
        // Age is measured from At, so a peer that answers at least every 2 hours is never removed.
        var cut = DateTime.UtcNow.AddHours(-2);   // 超过 2 小时没再报的，不再显示在面板里
        foreach (var kv in Peers) if (kv.Value.At < cut) Peers.TryRemove(kv.Key, out _);
        if (Peers.Count <= MaxPeers) return;
        // The oldest entries are listed first and copied to a list before removal, bringing the
        // count back down to MaxPeers.
        foreach (var kv in Peers.OrderBy(x => x.Value.At).Take(Peers.Count - MaxPeers).ToList()) Peers.TryRemove(kv.Key, out _);
    }

    private static bool IsLocal(Peer p)
    {
        // An empty IP counts as local; otherwise the IP is compared with a fresh LocalIps list,
        // which resolves the host name on every call.
        if (p.Ip == "127.0.0.1" || p.Ip == "::1" || p.Ip.Length == 0) return true;
        try { return LocalIps().Contains(p.Ip); } catch { return false; }
    }

    private static List<string> LocalIps()
    {
        var outList = new List<string>();
        try
        {
            foreach (var ip in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                // Only non-loopback IPv4 addresses are kept, because the subnet logic in ScanBody
                // works on dotted quads.
                if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(ip)) continue;
                outList.Add(ip.ToString());
            }
        }
        catch { }
        // 有的网卡地址不在主机名解析结果里 —— 用 StudioServer 的首选地址补一条，排在最前
        try
        {
            var s = StudioServer.LocalIp();
            // The address from StudioServer goes first when it is new, so ScanBody lists its
            // subnet first.
            if (s.Length > 0 && !outList.Contains(s)) outList.Insert(0, s);
        }
        catch { }
        return outList;
    }

    /// <summary>
    /// A missing property or one that is not a string gives the default; numbers are not converted.
    /// </summary>
    private static string Str(JsonElement e, string k, string def)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? def) : def;

    /// <summary>
    /// Cloned so the hw object stays usable after the card's document is disposed.
    /// </summary>
    private static JsonElement? SubObj(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Object ? v.Clone() : (JsonElement?)null;

    private static int SubInt(JsonElement e, string k, string k2)
    {
        if (e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Object
            && v.TryGetProperty(k2, out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var i)) return i;
        return 0;
    }
    /// <summary>
    /// Accepts JSON numbers or numeric strings; anything else, including numbers outside the int
    /// range, gives 0.
    /// </summary>
    private static int IntOf(JsonElement e, string k)
    {
        if (!e.TryGetProperty(k, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s)) return s;
        return 0;
    }
    private static bool BoolOf(JsonElement e, string k)
    {
        // Only a literal JSON true counts; strings such as "true" give false.
        if (!e.TryGetProperty(k, out var v)) return false;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        return false;
    }
    private static List<string> StrList(JsonElement e, string k)
    {
        var outList = new List<string>();
        // Non-string array items are skipped, and a missing or non-array property gives an empty
        // list.
        if (e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array)
            foreach (var it in v.EnumerateArray())
                if (it.ValueKind == JsonValueKind.String) outList.Add(it.GetString() ?? "");
        return outList;
    }

    /// <summary>上次自动指向的引擎地址（首次读取时从 compute_engine_url 载入，写入时同步落库）。</summary>
    private static string AutoUrl
    {
        get
        {
            // The stored setting is read only on the first access, and outside Gate; after that
            // the in-memory value is used.
            lock (Gate)
            {
                if (_autoLoaded) return _autoUrl;
                _autoLoaded = true;
            }
            string v = "";
            try { v = WorkspaceService.GetSetting("compute_engine_url", "") ?? ""; } catch { }
            lock (Gate) return _autoUrl = v;
        }
        // The in-memory value changes first and is then saved to compute_engine_url; a failed save
        // is ignored, so it lasts until restart.
        set { lock (Gate) { _autoUrl = value ?? ""; _autoLoaded = true; } try { WorkspaceService.SetSetting("compute_engine_url", value ?? ""); } catch { } }
    }
}
