/*
 * Serves the player and device endpoints of the built-in HTTP server. It writes audio, warm-pack
 * and video files straight onto a NetworkStream, starts, probes and kills local liveplayer.exe
 * processes on ports 7101-7108, and stores uploads from phones. Launched processes are recorded in
 * PlayerProcs by port, and the launch, stop, stop-all and status code all read or prune that
 * shared map. Liveness checks read a set of listening TCP ports that is cached under _listenLock.
 * Stopping kills the registered processes first, then scans for stray instances under the program
 * directory. Upload handlers report failures as ok=false objects rather than exceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Microsoft.Data.Sqlite;
namespace DallaTec.Data;

/// <summary>
/// 内置 HTTP 服务：/state 给直播机小后台轮询（带 root / localDevice）；
/// /files/{key} 托管作品包文件（视频 + mp3，按当前包的实时版本算 key，包切换后旧 key 自然 404）；
/// /api/studio/audio|videos 是工作台那两个视图读文件的接口（浏览器没法直接读盘）。
/// 作品包（带水印）与规则/背景的运行时同步归 WarmPackCache —— 设备主动升级，跨厂商秒开。
/// </summary>
public static partial class StudioServer
{
    /// <summary>
    /// Recursively counts files under WorkspaceService.AudioDir whose lowercased extension is one
    /// of seven audio types, so "a.MP3" counts. A missing directory gives 0, and files with other
    /// extensions are skipped.
    /// </summary>
    private static long AudioCount()
    {
        var dir = WorkspaceService.AudioDir;
        if (!Directory.Exists(dir)) return 0;
        long count = 0;
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".mp3" || ext == ".wav" || ext == ".m4a" || ext == ".flac" || ext == ".ogg" || ext == ".aac" || ext == ".wma")
                count++;
        }
        return count;
    }

    /// <summary>
    /// Resolves a warm-pack key through WarmPackCache and sends the whole file in one response. The
    /// X-Sha256 header comes from the cache entry and is not recomputed here. The content type is
    /// picked by AudioContentType from the extension.
    /// </summary>
    private static void ServeWarmFile(NetworkStream stream, string key)
    {
        // A null key is treated as empty. The key is URL-decoded and its leading slashes are
        // removed before lookup, so "/abc" and "abc" resolve alike. An unknown key gives 404.
        var local = WarmPackCache.ResolveLocalFile(Uri.UnescapeDataString(key ?? "").TrimStart('/'));
        if (local == null) { WriteJson(stream, 404, "Not Found", new { ok = false, message = "warm file not found" }); return; }
        try
        {
            // The file is read fully into memory. Any read or write failure returns 500 with the
            // exception message.
            var bytes = File.ReadAllBytes(local.FullPath);
            WriteBytes(stream, 200, "OK", bytes, AudioContentType(Path.GetExtension(local.FullPath).ToLowerInvariant()), "X-Sha256: " + local.Sha256 + "\r\n");
        }
        catch (Exception ex) { WriteJson(stream, 500, "Error", new { ok = false, message = ex.Message }); }
    }

    private static void ServeAudio(NetworkStream stream, string path)
    {
        // Takes everything after the /api/studio/audio/ prefix and decodes percent escapes.
        // ResolveAudio then maps it to a full path, or to null, which becomes a 404.
        var full = ResolveAudio(Uri.UnescapeDataString(path.Substring("/api/studio/audio/".Length)));
        if (full == null) { WriteJson(stream, 404, "Not Found", new { ok = false, message = "audio not found" }); return; }
        try
        {
            var bytes = File.ReadAllBytes(full);
            var contentType = AudioContentType(Path.GetExtension(full).ToLowerInvariant());
            // Sha1Of hashes the file on every request, after the bytes are already in memory.
            WriteBytes(stream, 200, "OK", bytes, contentType, "X-Sha1: " + Sha1Of(full) + "\r\n");
        }
        catch (Exception ex) { WriteJson(stream, 500, "Error", new { ok = false, message = ex.Message }); }
    }

    // ==== 本地播放控制 ====
    // /player/start?port=7101 或 ?count=N → 起 liveplayer.exe（--player-port 7101 ...），
    // 进程登记在 PlayerProcs 里（点一次 = 一台播放器）。
    // /player/status → 列出 7101-7108 各端口：{port, registered, listening, cp}。
    // /player/stop?port=7101 → 杀掉某个端口绑的进程；不带端口则关掉全部。
    private static string PlayerExe()
    {
        // Returns an empty string rather than null when the executable is absent. PlayerLaunch
        // tests Length == 0 to report the missing player.
        var exe = Path.Combine(AppContext.BaseDirectory, "player", "liveplayer.exe");
        return File.Exists(exe) ? exe : "";
    }

    private static string PlayerDataDir()
    {
        // A failure to create the directory is swallowed and the path is still returned. The
        // per-port CreateDirectory in PlayerLaunch then throws inside its own try and reports the
        // error for that port.
        var dir = Path.Combine(AppDb.DataDir, "player");
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    }

    /// <summary>
    /// Returns the ports of active TCP listeners bound to any-address or loopback, in IPv4 or IPv6.
    /// Listeners bound only to a specific LAN address are ignored. The set handed back is the
    /// shared cached instance, so callers only read it. If enumeration throws, an empty set is
    /// cached.
    /// </summary>
    private static HashSet<int> ListeningPorts()
    {
        lock (_listenLock)
        {
            var now = DateTime.UtcNow;
            // Within 150 ms of the last scan the previous set is reused. PlayerProcList's eight
            // PortListening calls in one loop therefore share a single scan.
            if ((now - _listenAt).TotalMilliseconds < 150) return _listenCache!;
            var set = new HashSet<int>();
            try
            {
                foreach (var ep in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                {
                    if (ep.Address.Equals(IPAddress.Any) || ep.Address.Equals(IPAddress.IPv6Any)
                        || ep.Address.Equals(IPAddress.Loopback) || ep.Address.Equals(IPAddress.IPv6Loopback))
                        set.Add(ep.Port);
                }
            }
            catch { }
            _listenCache = set;
            _listenAt = now;
            return set;
        }
    }

    /// <summary>
    /// Setting fresh to true clears the cache timestamp, which forces a rescan. A non-empty port
    /// set is taken as authoritative, so a port missing from it returns false without a connect
    /// attempt.
    /// </summary>
    private static bool PortListening(int port, bool fresh = false)
    {
        if (fresh)
        {
            lock (_listenLock) _listenAt = DateTime.MinValue;
        }
        var ports = ListeningPorts();
        if (ports.Count > 0) return ports.Contains(port);
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(250);
            try { client.ConnectAsync("127.0.0.1", port, cts.Token).AsTask().GetAwaiter().GetResult(); }
            catch { return false; }
            return client.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// Stricter than PortListening. After a forced rescan it connects within 700 ms, sends GET
    /// /status, and counts the player alive if at least 8 bytes come back within 1500 ms. The reply
    /// is not parsed, so any server that answers on that port counts as alive. Timeouts and
    /// exceptions give false.
    /// </summary>
    private static bool PlayerAlive(int port)
    {
        if (!PortListening(port, true)) return false;
        try
        {
            using var client = new TcpClient();
            using (var cts = new CancellationTokenSource(700))
            {
                try { client.ConnectAsync("127.0.0.1", port, cts.Token).AsTask().GetAwaiter().GetResult(); }
                catch { return false; }
            }
            if (!client.Connected) return false;
            var req = Encoding.ASCII.GetBytes("GET /status HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n");
            var ns = client.GetStream();
            ns.Write(req, 0, req.Length);
            var buf = new byte[64];
            using var readCts = new CancellationTokenSource(1500);
            // Eight bytes covers the "HTTP/1.1" start of a status line. A peer that closes at once
            // reads 0 bytes and is rejected.
            return ns.ReadAsync(buf, 0, buf.Length, readCts.Token).GetAwaiter().GetResult() >= 8;
        }
        catch { return false; }
    }

    /// <summary>
    /// Builds the target port list, then handles each port in turn. A port is skipped as running if
    /// its registered process has not exited or PlayerAlive answers. Otherwise liveplayer starts
    /// with a per-port data directory, the asset root, and a state URL pointing back at this
    /// server's _port. The result has ok true when at least one port was started or already
    /// running.
    /// </summary>
    private static object PlayerLaunch(string query)
    {
        var exe = PlayerExe();
        if (exe.Length == 0)
            return new { ok = false, message = "本机没有播放器（缺 player\\liveplayer.exe）—— 重新跑一遍安装包就会装上" };

        var q = ParseQuery(query);
        // 控制页：port=7101 单起一台，或 count=N（1-4，默认 4）从 7101 起依次拉起。
        var ports = new List<int>();
        // A valid port in 7101-7108 wins over count. An out-of-range port such as 7200 falls
        // through to the count branch. For count, 9 clamps to 4 (7101-7104), 0 becomes 1, and a
        // non-numeric value keeps the default of 4.
        if (q.TryGetValue("port", out var pv) && int.TryParse(pv, out var p0) && p0 >= 7101 && p0 <= 7108)
            ports.Add(p0);
        else
        {
            int cnt = 4;
            if (q.TryGetValue("count", out var cv) && int.TryParse(cv, out var c0)) cnt = c0;
            if (cnt < 1) cnt = 1;
            if (cnt > 4) cnt = 4;
            for (int i = 0; i < cnt; i++) ports.Add(7101 + i);
        }
        // An explicit channel applies to every port started in this call.
        var channel = q.TryGetValue("channel", out var c1) ? c1 ?? "" : "";
        var started = new List<int>();
        var running = new List<int>();
        var errs = new List<string>();

        foreach (var port in ports)
        {
            // A registered process that has not exited counts as running without a network probe.
            if (PlayerProcs.TryGetValue(port, out var existing) && !existing.HasExited) { running.Add(port); continue; }
            // A process this map does not know, such as one started by an earlier run, is
            // recognised by its /status reply and is not launched twice.
            if (PlayerAlive(port)) { running.Add(port); continue; }
            try
            {
                // Each port gets its own folder, such as player/7103 under AppDb.DataDir. That
                // folder holds the config.json passed to the player.
                var dataDir = Path.Combine(PlayerDataDir(), port.ToString());
                Directory.CreateDirectory(dataDir);
                var args = new List<string>
                {
                    "--config", Path.Combine(dataDir, "config.json"),
                    "--player-port", port.ToString(),
                    "--assets-dir", PlayerService.Root,
                    "--c-state-url", $"http://127.0.0.1:{_port}/state",
                };
                // 频道：显式 ?channel=C3；否则 7101-7104 → C1-C4
                var ch = channel.Length > 0 ? channel
                         : (port >= 7101 && port <= 7104 ? "C" + (port - 7100) : "");
                // Without an explicit channel, ports 7105-7108 get no --channel argument.
                if (ch.Length > 0) { args.Add("--channel"); args.Add(ch); }
                // 音频输出设备：播放器自己照着设置里选的那一块输出（"default" 或 mpv 设备名）。
                var outDev = (WorkspaceService.GetSetting("output_device", "default") ?? "").Trim();
                // A blank setting, or "default" in any case, leaves out --audio-device so the
                // player uses its own default. Double quotes are stripped from a device name.
                if (outDev.Length > 0 && !string.Equals(outDev, "default", StringComparison.OrdinalIgnoreCase))
                {
                    args.Add("--audio-device");
                    args.Add(outDev.Replace("\"", ""));
                }
                var psi = new ProcessStartInfo(exe)
                {
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // ArgumentList quotes each argument separately, so paths containing spaces reach
                // the player intact.
                foreach (var a in args) psi.ArgumentList.Add(a);
                // The per-port data directory is also passed in the environment.
                psi.Environment["ZALMETIX_PLAYER_DATA"] = dataDir;
                var proc = Process.Start(psi);
                if (proc == null) { errs.Add($"{port}:启动失败"); continue; }
                // This overwrites any exited entry left for the same port.
                PlayerProcs[port] = proc;
                started.Add(port);
            }
            catch (Exception ex) { errs.Add($"{port}:{ex.Message}"); }
        }
        // 这里只负责拉起进程；对新起和已在跑的前四台再主动下发一次，
        // 让窗口更快进入“等第一条指令”的状态。
        foreach (var launchedPort in started.Concat(running).Distinct())
        {
            // Only ports 7101-7104 map to C1-C4 here, and the explicit channel parameter is not
            // consulted. A port in 7105-7108 gets no push.
            var launchedChannel = launchedPort is >= 7101 and <= 7104 ? "C" + (launchedPort - 7100) : "";
            if (launchedChannel.Length > 0) PushRefsToPlayer(launchedChannel);
        }
        // dataDir in the result is PlayerService.Root, the asset directory, not the per-port data
        // folder.
        return new { ok = started.Count > 0 || running.Count > 0, started, running, errors = errs, exe, dataDir = PlayerService.Root };
    }
    /// <summary>上电自启：把 7101 那台播放器起起来。
    /// 幂等（PlayerLaunch 遇同端口存活直接跳过）；只起一个，其余端口照旧控制页手动。</summary>
    public static string AutoStartFirstPlayer()
    {
        try
        {
            // A quick probe first means a host restart does not spawn a second 7101 player. The
            // outcome comes back as text instead of an exception.
            if (PlayerAlive(7101)) return "7101 已在跑";
            var r = PlayerLaunch("port=7101");
            // Returns the PlayerLaunch result as JSON, or a fixed text if serialisation fails.
            try { return System.Text.Json.JsonSerializer.Serialize(r); } catch { return "已发起启动"; }
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    // 关停可选端口 7101-7108；默认关所有播放器。
    private static object PlayerStop(string query)
    {
        // Kills registered players either for one port or for all of them, then scans for
        // unregistered leftovers.
        var q = ParseQuery(query);
        int port = 0;
        // A missing, non-numeric or out-of-range port means stop everything, so port=7300 stops
        // all players. When parsing fails, port stays 0.
        var stopAll = !q.TryGetValue("port", out var pv) || !int.TryParse(pv, out port) || port < 7101 || port > 7108;
        var killed = new List<int>();
        var errs = new List<string>();
        foreach (var kv in PlayerProcs.ToArray())
        {
            if (!stopAll && kv.Key != port) continue;
            // A port is listed as killed even if its process had already exited. The entry is
            // removed from PlayerProcs even when Kill throws.
            try { if (!kv.Value.HasExited) kv.Value.Kill(entireProcessTree: true); killed.Add(kv.Key); }
            catch (Exception ex) { errs.Add($"{kv.Key}:{ex.Message}"); }
            PlayerProcs.TryRemove(kv.Key, out _);
        }
        // 没在登记表里也可能有游离实例（如手动启动的）——再扫一遍。
        var scanned = new List<string>();
        // Stop-all matches processes by executable path. A single-port stop matches by command
        // line instead, so players on other ports survive.
        if (stopAll)
        {
            KillNativePlayersByPath(scanned);
        }
        else if (port > 0)
        {
            // 只关这个端口的残留进程，别广扫（多台并行时会误杀）。
            KillNativePlayersByPort(port, scanned);
        }
        return new { ok = true, killed, scanned, errors = errs, stopAll };
    }

    /// <summary>按命令行端口匹配：liveplayer.exe --player-port N，或带 --panel 且 --port N 的控制面板。
    /// 游离 mpv（命令里有 liveplayer_N_）也一并带上。只关本程序目录下、这个端口自己的进程，不碰别的台。</summary>
    private static void KillNativePlayersByPort(int port, List<string> scanned)
    {
        // Runs a PowerShell query over Win32_Process and force-stops matching processes. Processes
        // whose ExecutablePath lies outside this program's directory are skipped. The trailing
        // separator keeps a sibling folder like "app2" from matching "app". liveplayer matches
        // --player-port N followed by whitespace or end, so 7101 does not match 71010. Panel
        // instances need both --panel and --port N, and mpv matches liveplayer_N_ followed by
        // digits. Each kill prints "kind:pid".
        var basePath = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // PowerShell 脚本经 -EncodedCommand 传递（UTF-16LE base64），绕开 cmd /c 的引号/空格转义。
        var script = $"$ErrorActionPreference='SilentlyContinue';$base='{basePath.Replace("'", "''")}';$port={port};"
            + "Get-CimInstance Win32_Process | ForEach-Object { $n=[string]$_.Name; $c=[string]$_.CommandLine; $p=[string]$_.ExecutablePath; "
            + "if($p -and -not $p.StartsWith($base,[System.StringComparison]::OrdinalIgnoreCase)){ return; } "
            + "if($n -eq 'liveplayer.exe'){ "
            + " if($c -match ('--player-port\\s+'+$port+'(\\s|$)')){ Write-Output ('liveplayer:'+$_.ProcessId); Stop-Process -Id $_.ProcessId -Force; return; } "
            + " if($c -match '--panel' -and $c -match ('--port\\s+'+$port+'(\\s|$)')){ Write-Output ('liveplayer-panel:'+$_.ProcessId); Stop-Process -Id $_.ProcessId -Force; return; } } "
            + "if($n -eq 'mpv.exe' -and $c -match ('liveplayer_'+$port+'_\\d+')){ Write-Output ('mpv:'+$_.ProcessId); Stop-Process -Id $_.ProcessId -Force; }}";
        try
        {
            // Inside the script, single quotes in the path are doubled to fit its single-quoted
            // literal. The whole script is then base64-encoded as UTF-16LE, which is the encoding
            // -EncodedCommand expects.
            var b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + b64);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using var ps = Process.Start(psi);
            if (ps == null) return;
            // Standard output is read to the end before waiting, so a full pipe cannot stall the
            // child. The wait itself is capped at 5 seconds.
            var o = ps.StandardOutput.ReadToEnd();
            ps.WaitForExit(5000);
            // Each non-blank output line, such as "mpv:1234", is added to scanned.
            foreach (var line in (o ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            { var t = line.Trim(); if (t.Length > 0) scanned.Add(t); }
        }
        catch { }
    }

    /// <summary>按可执行文件路径匹配：本程序目录下的 liveplayer / mpv 全部关掉。</summary>
    private static void KillNativePlayersByPath(List<string> scanned)
    {
        // Enumerates processes named liveplayer and mpv and kills a whole tree only when its main
        // module path lies under the program directory. A process whose module path cannot be read
        // is skipped. Every process handle is disposed in finally, whether it was killed or not.
        var basePath = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var name in new[] { "liveplayer", "mpv" })
        {
            Process[] procs;
            try { procs = Process.GetProcessesByName(name); }
            catch { continue; }
            foreach (var proc in procs)
            {
                try
                {
                    if (proc.HasExited) continue;
                    string? file = null;
                    try { file = proc.MainModule?.FileName; } catch { }
                    if (string.IsNullOrWhiteSpace(file)) continue;
                    if (!Path.GetFullPath(file).StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) continue;
                    proc.Kill(entireProcessTree: true);
                    scanned.Add(name + ":" + proc.Id);
                }
                catch { }
                finally
                {
                    try { proc.Dispose(); } catch { }
                }
            }
        }
    }

    /// <summary>退出工作台时关掉拉起的播放阵列（PlayerStop 的 stopAll 一样），别留游离 liveplayer。</summary>
    public static void StopAllNativePlayers()
    {
        // Same two passes as a stop-all in PlayerStop, but every error is ignored and nothing is
        // reported back.
        foreach (var kv in PlayerProcs.ToArray())
        {
            try { if (!kv.Value.HasExited) kv.Value.Kill(entireProcessTree: true); } catch { }
            PlayerProcs.TryRemove(kv.Key, out _);
        }
        var ignored = new List<string>();
        KillNativePlayersByPath(ignored);
    }

    /// <summary>
    /// Reports ports 7101-7108 with their registration and listening state. Ports 7101-7104 are
    /// marked cp and add to playerRunning, while live ports in 7105-7108 are listed in
    /// channelPlayerRunning. Only the cached port scan is used, with no /status probe. For example,
    /// listeners on 7101, 7102 and 7106 give playerRunning 2 and channelPlayerRunning [7106].
    /// </summary>
    private static object PlayerProcList()
    {
        // 工作台拉起的进程登记（PlayerProcs）+ 本机的监听端口。
        var procs = new List<object>();
        int playerRunningCount = 0; // 是否播放器已经运行（用监听端口判断，不靠文件）
        System.Collections.Generic.List<int> channelPlayerRunning = new();
        for (int pp = 7101; pp <= 7108; pp++)
        {
            var reg = PlayerProcs.TryGetValue(pp, out var pr) && !pr.HasExited;
            bool alive = PortListening(pp);
            bool cp = pp <= 7104;   // 常规端口 = 播放器
            if (alive) { if (cp) playerRunningCount++; else channelPlayerRunning.Add(pp); }
            procs.Add(new { port = pp, registered = reg, listening = alive, cp });
        }
        return new
        {
            ok = true,
            exe = PlayerExe(),
            dataDir = PlayerRootSafe(),
            playerRunning = playerRunningCount,   // 常规播放器存活数
            channelPlayerRunning,   // 7105-7108 里存活的端口
            procs,
        };
    }

    /// <summary>本地预览视频流：整文件一次发出（200 OK + Content-Length）。</summary>
    private static void StreamVideo(NetworkStream stream, string path)
    {
        // Everything after the /api/studio/video/ prefix is URL-decoded and resolved by
        // ResolveVideo, and null becomes a 404. Content-Length is taken from FileInfo before the
        // file is opened. Once the headers are written, exceptions are swallowed, so the client
        // just sees a short body.
        var rest = path.Substring("/api/studio/video/".Length);
        var id = Uri.UnescapeDataString(rest);   // 支持任意文件名
        var full = ResolveVideo(id);
        if (full == null) { WriteJson(stream, 404, "Not Found", new { ok = false, message = "video not found" }); return; }
        try
        {
            var fi = new FileInfo(full);
            var ext = Path.GetExtension(full).ToLowerInvariant();
            // The extension is lowercased first, so ".MP4" maps to video/mp4. Unknown extensions
            // are sent as application/octet-stream.
            string contentType = ext switch
            {
                ".mp4" => "video/mp4",
                ".mov" => "video/quicktime",
                ".m4v" => "video/mp4",
                ".3gp" => "video/3gpp",
                ".mkv" => "video/x-matroska",
                ".webm" => "video/webm",
                ".ts" => "video/mp2t",
                ".m2ts" => "video/mp2t",
                ".mpg" => "video/mpeg",
                ".mpeg" => "video/mpeg",
                ".avi" => "video/x-msvideo",
                ".flv" => "video/x-flv",
                ".wmv" => "video/x-ms-wmv",
                ".asf" => "video/x-ms-asf",
                ".ogv" => "video/ogg",
                ".m3u8" => "application/vnd.apple.mpegurl",
                _ => "application/octet-stream",
            };
            var hdr = new StringBuilder();
            hdr.Append("HTTP/1.1 200 OK\r\n");
            hdr.Append("Content-Type: ").Append(contentType).Append("\r\n");
            hdr.Append("Content-Length: ").Append(fi.Length).Append("\r\n");
            hdr.Append("Accept-Ranges: bytes\r\nAccess-Control-Allow-Origin: *\r\nConnection: close\r\n\r\n");
            var hbytes = Encoding.UTF8.GetBytes(hdr.ToString());
            stream.Write(hbytes, 0, hbytes.Length);

            // FileShare.ReadWrite lets the file be read while another process still holds it open
            // for writing. The file is then copied in 256 KB chunks.
            using var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buf = new byte[256 * 1024];
            int n;
            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                stream.Write(buf, 0, n);
            stream.Flush();
        }
        catch { }
    }

    /// <summary>把视频 id 解析成 PlayerService.Root 下的真实文件；越界、非视频或不存在返回 null。</summary>
    private static string? ResolveVideo(string id)
    {
        // Forward slashes become native separators and leading separators are trimmed before
        // combining with the root. The prefix check on the normalised full path, root plus
        // separator, rejects any id that escapes the root. For example, "../x.mp4" resolves
        // outside it and gives null, and the root itself is rejected too.
        var videoRoot = Path.GetFullPath(PlayerService.Root);
        var wanted = id.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);

        var candidate = Path.GetFullPath(Path.Combine(videoRoot, wanted));
        // 只接受播放器资源目录下的文件
        if (!candidate.StartsWith(videoRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
        if (!VideoProbe.IsVideoExt(candidate)) return null;
        if (!File.Exists(candidate)) return null;
        return candidate;
    }

    // ==== 手机传音频进库 ====
    // POST /api/device/audio-upload?name=xxx.mp3&tag=标签&category=散客话术&sha1=...&durationMs=30000
    //   body = 音频二进制
    //   写到 assets/audio/<tag 或 from_phone>/，sha1 命中则直接返回 audioPath
    //   再写 scripts 表一条 source='phone' 的记录 → 工作台"台词台账"里能看到

    private static long EnsureCategory(string name)
    {
        // A blank name returns 0. Otherwise the lowest id with that name is returned, or a new row
        // with grp "主播话术" and sort 0 is inserted and its rowid returned. Any database error also
        // yields 0.
        if (string.IsNullOrWhiteSpace(name)) return 0;
        try
        {
            using var con = AppDb.Open();
            using (var sel = con.CreateCommand())
            {
                sel.CommandText = "SELECT id FROM categories WHERE name=$n ORDER BY id LIMIT 1";
                sel.Parameters.AddWithValue("$n", name);
                var hit = sel.ExecuteScalar();
                if (hit != null && hit != DBNull.Value) return Convert.ToInt64(hit);
            }
            using var cmd = con.CreateCommand();
            cmd.CommandText = "INSERT INTO categories(name,grp,sort) VALUES($n,$g,0); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$n", name);
            cmd.Parameters.AddWithValue("$g", "主播话术");
            return Convert.ToInt64(cmd.ExecuteScalar());
        }
        catch { return 0; }
    }

    /// <summary>
    /// Empty bodies are rejected. The folder is the sanitised tag, else the category, else
    /// "from_phone", and it is created even when a duplicate is found. A client-sent sha1 is looked
    /// up with FindAudioBySha before writing, and a hit returns the existing path with dedup true.
    /// The sha1 in a new-file reply is recomputed from the written bytes.
    /// </summary>
    private static object HandleAudioUpload(string query, byte[] body)
    {
        try
        {
            if (body.Length == 0) return new { ok = false, message = "音频数据为空" };
            var q = ParseQuery(query);
            var name = Q(q, "name") ?? "phone_audio.wav";
            var tag = (Q(q, "tag") ?? "").Trim();
            var cat = (Q(q, "category") ?? "").Trim();
            var sha1 = (Q(q, "sha1") ?? "").ToLowerInvariant();
            // An unparseable or missing durationMs leaves 0. The value is later stored in seconds,
            // so 30000 becomes 30.0.
            long.TryParse(Q(q, "durationMs"), out var durMs);
            var folder = Sanitize(tag.Length > 0 ? tag : (cat.Length > 0 ? cat : "from_phone"));
            var dir = Path.Combine(WorkspaceService.AudioDir, folder);
            Directory.CreateDirectory(dir);
            // sha1 命中：库里已有同内容，直接复用
            if (sha1.Length > 0)
            {
                var hit = FindAudioBySha(sha1);
                if (hit != null) return new { ok = true, dedup = true, audioPath = hit, sha1 };
            }
            var safe = Sanitize(name);
            var dest = Path.Combine(dir, safe);
            int seq = 1;
            // Name clashes get numbered suffixes. If a.mp3 and a_1.mp3 exist, the file is saved as
            // a_2.mp3.
            while (File.Exists(dest))
            {
                dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(safe) + "_" + seq + Path.GetExtension(safe));
                seq++;
            }
            File.WriteAllBytes(dest, body);
            // The path is stored relative to AudioDir with forward slashes, such as
            // "from_phone/a_2.mp3".
            var rel = Path.GetRelativePath(WorkspaceService.AudioDir, dest).Replace('\\', '/');
            var computedSha1 = Sha1Of(dest);
            // 写 scripts 表（source='phone'）→ 工作台台账能看见；
            // 失败也吞掉（文件已经在库里，台账是辅助视图）。
            try
            {
                using var con = AppDb.Open();
                using var cmd = con.CreateCommand();
                cmd.CommandText =
                    "INSERT INTO scripts(category_id,name,text,tags,duration,source,audio_path) VALUES($c,$n,'',$tag,$d,'phone',$a); " +
                    "SELECT last_insert_rowid();";
                // The category comes from the tag, else the category. If both are blank,
                // EnsureCategory returns 0.
                cmd.Parameters.AddWithValue("$c", EnsureCategory(tag.Length > 0 ? tag : cat));
                cmd.Parameters.AddWithValue("$n", Path.GetFileNameWithoutExtension(safe));
                cmd.Parameters.AddWithValue("$tag", tag);
                cmd.Parameters.AddWithValue("$d", durMs / 1000.0);
                cmd.Parameters.AddWithValue("$a", rel);
                var id = Convert.ToInt64(cmd.ExecuteScalar());
                return new { ok = true, dedup = false, audioPath = rel, sha1 = computedSha1, db_id = id };
            }
            catch { return new { ok = true, dedup = false, audioPath = rel, sha1 = computedSha1 }; }
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }

    // ==== 手机复盘报告上传 ====

    /// <summary>POST /api/device/report-upload  body = {title, content}：写入 reports 表。</summary>
    private static object HandleReportUpload(byte[] body)
    {
        try
        {
            // A null or empty body is parsed as {}. Invalid JSON or a non-object body throws and
            // is returned as ok=false. Fields that are not strings count as empty. If both fields
            // are empty the report is rejected, and a blank title alone defaults to "手机复盘".
            var root = JsonSerializer.Deserialize<JsonElement>(body != null && body.Length > 0 ? Encoding.UTF8.GetString(body) : "{}");
            var title = root.TryGetProperty("title", out var t0) && t0.ValueKind == JsonValueKind.String ? (t0.GetString() ?? "") : "";
            var content = root.TryGetProperty("content", out var c0) && c0.ValueKind == JsonValueKind.String ? (c0.GetString() ?? "") : "";
            if (title.Length == 0 && content.Length == 0) return new { ok = false, message = "内容为空" };
            using var con = AppDb.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "INSERT INTO reports(title, content) VALUES($t,$c); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$t", title.Length > 0 ? title : "手机复盘");
            cmd.Parameters.AddWithValue("$c", content);
            var id = Convert.ToInt64(cmd.ExecuteScalar());
            return new { ok = true, id };
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }

    /// <summary>POST /api/device/danmu  body={channel,deviceId,nick,text,t0} → 交给 ConsoleService 入队；
    /// channel 为空时记作 default。</summary>
    private static object HandleDanmuUpload(byte[] body)
    {
        try
        {
            // Fields are read the same way as for reports, so a numeric t0 becomes an empty
            // string. Whitespace-only text is rejected, but non-blank text is passed on untrimmed.
            // A blank channel becomes "default".
            var root = JsonSerializer.Deserialize<JsonElement>(body != null && body.Length > 0 ? Encoding.UTF8.GetString(body) : "{}");
            var channel = root.TryGetProperty("channel", out var c1) && c1.ValueKind == JsonValueKind.String ? (c1.GetString() ?? "") : "";
            var deviceId = root.TryGetProperty("deviceId", out var d1) && d1.ValueKind == JsonValueKind.String ? (d1.GetString() ?? "") : "";
            var nick = root.TryGetProperty("nick", out var n1) && n1.ValueKind == JsonValueKind.String ? (n1.GetString() ?? "") : "";
            var text = root.TryGetProperty("text", out var x1) && x1.ValueKind == JsonValueKind.String ? (x1.GetString() ?? "") : "";
            var t0 = root.TryGetProperty("t0", out var s1) && s1.ValueKind == JsonValueKind.String ? (s1.GetString() ?? "") : "";
            if (text.Trim().Length == 0) return new { ok = false, message = "弹幕为空" };
            if (channel.Trim().Length == 0) channel = "default";
            // The nick is cut by EnglishNameCut before NameBank sees it. A NameBank failure is
            // ignored, so the danmu is still queued.
            nick = EnglishNameCut(nick);
            try { if (nick.Length > 0) NameBank.Ensure(nick); } catch { }
            var id = ConsoleService.OnDanmuUpload(channel, deviceId, nick, text, t0);
            return new { ok = true, channel, id };
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }

    /// <summary>body={channel,deviceId} → AnnounceService.AnnounceOnce。</summary>
    private static object HandleAnnounceUpload(byte[] body)
    {
        try
        {
            // No field is validated here. An empty channel reaches AnnounceOnce as "" rather than
            // "default".
            var root = JsonSerializer.Deserialize<JsonElement>(body != null && body.Length > 0 ? Encoding.UTF8.GetString(body) : "{}");
            var channel = root.TryGetProperty("channel", out var c1) && c1.ValueKind == JsonValueKind.String ? (c1.GetString() ?? "") : "";
            var deviceId = root.TryGetProperty("deviceId", out var d1) && d1.ValueKind == JsonValueKind.String ? (d1.GetString() ?? "") : "";
            return AnnounceService.AnnounceOnce(channel, deviceId);
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }
    /// <summary>POST /api/device/online-count {channel,deviceId}。</summary>
    private static object HandleOnlineCountUpload(byte[] body)
    {
        try
        {
            // Same parsing as the announce handler. Both fields are passed to
            // AnnounceService.OnlineOnce unchanged, and its result is returned as is.
            var root = JsonSerializer.Deserialize<JsonElement>(body != null && body.Length > 0 ? Encoding.UTF8.GetString(body) : "{}");
            var channel = root.TryGetProperty("channel", out var c1) && c1.ValueKind == JsonValueKind.String ? (c1.GetString() ?? "") : "";
            var deviceId = root.TryGetProperty("deviceId", out var d1) && d1.ValueKind == JsonValueKind.String ? (d1.GetString() ?? "") : "";
            return AnnounceService.OnlineOnce(channel, deviceId);
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }
}
