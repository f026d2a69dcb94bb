/*
 * Decides whether a non-personal install has been cut off from the cloud long enough to halt, and
 * lifts the halt as soon as contact returns. Start runs one background loop that waits 5 s and
 * then calls TickAsync every 60 s. TickAsync probes a deduplicated list of origins. Any response
 * goes through MarkOk, which stamps the success time under _lk and clears Blind and Reason.
 * Otherwise the time since the last success, or since Start, is compared with GraceSec to set
 * Blind. Status reports the same shared fields, masking them for the personal edition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DallaTec.Data
{
    /// <summary>
    /// 主包断网监控：主包（非个人版）连不上云端超过宽限 <see cref="GraceSec"/> 秒
    /// 就判“离线”并停机；恢复联网后自动清零窗口、解除停机。个人版不受此限，永不停机。
    /// </summary>
    public static class NetGate
    {
        /// <summary>
        /// Set true only by TickAsync and cleared by MarkOk or a personal-edition tick; volatile so
        /// other threads see the change without taking the lock.
        /// </summary>
        public static volatile bool Blind;                 // 当前是否已被判离线
        public static string Reason = "";
        public static int GraceSec
        {
            get
            {
                // Read from an environment variable on every access, so a change applies at the
                // next tick; a negative or non-numeric value falls back to 600 s. A value of 0
                // halts on the first failed tick, because OfflineSec is never negative.
                try { if (int.TryParse(Environment.GetEnvironmentVariable("ZALMETIX_OFFLINE_GRACE"), out var g) && g >= 0) return g; } catch { }
                return 600;
            }
        }
        /// <summary>
        /// MinValue is the sentinel for "no cloud call has succeeded yet".
        /// </summary>
        private static DateTime _lastOk = DateTime.MinValue;
        private static readonly object _lk = new();
        public static DateTime LastOk { get { lock (_lk) return _lastOk; } }
        public static int OfflineSec
        {
            get
            {
                DateTime t; lock (_lk) t = _lastOk;
                // Example: the last success was at 10:00:00 and the clock reads 10:12:30, giving
                // 750 s. If nothing has ever succeeded and Start has not run, the result is 0.
                if (t == DateTime.MinValue) t = _startedAt;          // 从未 ping 成功 → 从启动算
                if (t == DateTime.MinValue) return 0;
                var s = (int)(DateTime.Now - t).TotalSeconds;
                // A backward clock jump would give a negative span; it is clamped to 0.
                return s < 0 ? 0 : s;
            }
        }

        /// <summary>是否个人版（个人版不受断网限制）。</summary>
        public static bool IsPersonal()
        {
            try
            {
                // Edition "personal" or "solo" (trimmed, case-insensitive) wins first; then the
                // licensed plan, then the stored wb_plan setting, are checked for the personal
                // marker. Any failure counts as the main package.
                var ed = (WorkspaceService.GetSetting("wb_edition", "") ?? "").Trim().ToLowerInvariant();
                if (ed == "personal" || ed == "solo") return true;
                try
                {
                    var st = WbLicense.Status();
                    var plan = (st.ok ? st.plan ?? "" : "").Trim();
                    if (plan.Length > 0 && plan.Contains("个人", StringComparison.Ordinal)) return true;
                }
                catch { }
                return (WorkspaceService.GetSetting("wb_plan", "") ?? "").Trim().Contains("个人", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>任一云端调用成功时刷新窗口（心跳/拿书/上报）——恢复联网即解除停机。</summary>
        public static void MarkOk(string from)
        {
            lock (_lk)
            {
                _lastOk = DateTime.Now;
                if (Blind) { Blind = false; Reason = ""; }             // 一旦连上 → 清零窗口，解除停机
            }
        }

        private static int _started;
        private static DateTime _startedAt = DateTime.MinValue;

        /// <summary>启动后台探测：起步等 5s，之后每 60s 探一次。</summary>
        public static void Start()
        {
            // Later calls return here without starting a second loop or resetting _startedAt.
            if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
            _startedAt = DateTime.Now;
            _ = Task.Run(async () =>
            {
                await Task.Delay(5000).ConfigureAwait(false);          // 启动后让服务起来
                while (true)
                {
                    // Exceptions are swallowed so one failed tick never ends the loop.
                    try { await TickAsync().ConfigureAwait(false); } catch { }
                    await Task.Delay(60000).ConfigureAwait(false);     // 每 60s 探一次
                }
            });
        }

        /// <summary>真·探测：依次请求探针地址，任一有响应即算在线；
        /// 否则断开超过宽限就按离线停机。</summary>
        public static async Task<bool> TickAsync()
        {
            // Checked on every tick, so an edition switch takes effect at the next probe.
            if (IsPersonal())
            {
                lock (_lk) { Blind = false; Reason = ""; }
                return true;                                              // 个人版永不停机
            }
            var ok = false;
            // Each probe has a 4 s timeout, so three unreachable origins can take about 12 s.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            foreach (var u in ProbeUrls())
            {
                try
                {
                    // Only an exception counts as failure; any HTTP status, including errors,
                    // proves the network is up.
                    using var resp = await http.GetAsync(u, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    ok = true; break;
                }
                catch { }
            }
            if (ok) { MarkOk("heartbeat"); return true; }
            // Example: grace 600, last success 11 minutes ago, so off = 660 ≥ 600 and the reason
            // reads 11 minutes.
            var off = OfflineSec; var grace = GraceSec;
            if (off >= grace)
            {
                // first captures the transition, so Notify fires once per outage while Reason
                // keeps updating the minute count.
                var first = !Blind; Blind = true;
                Reason = "连不上算力中枢（已断 " + (off / 60) + " 分钟），已按离线停机；恢复联网后自动解除";
                if (first) { try { LicenseService.Notify?.Invoke("【已停机】" + Reason, "error"); } catch { } }
                return false;
            }
            return true;
        }

        /// <summary>探针列表：框架服务地址、云端地址，最后兜底算力中枢（去重）。</summary>
        private static List<string> ProbeUrls()
        {
            var list = new List<string>();
            // Probe order is the framework origin, the cloud origin, then the fallback hub; the
            // netgate_hub_url setting replaces the fallback.
            var hub = (WorkspaceService.GetSetting("netgate_hub_url", "") ?? "").Trim() is { Length: > 0 } nh ? nh : "http://hub.example/";   // 设置 netgate_hub_url 可改兜底探针
            try { Push(Origin(FrameworkService.Url)); } catch { }
            try { Push(Origin(WbLicense.Cloud())); } catch { }
            Push(hub);                                                        // 兜底：算力中枢
            return list;
            void Push(string u)
            {
                if (string.IsNullOrWhiteSpace(u)) return;
                u = u.Trim();
                // Duplicates are dropped case-insensitively, so the shared origins are probed
                // once.
                if (!list.Any(x => string.Equals(x, u, StringComparison.OrdinalIgnoreCase))) list.Add(u);
            }
        }
        private static string Origin(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return "";
            // Path and query are dropped and the port is kept only when non-default; an unparsable
            // URL yields "", which Push skips.
            return u.Scheme + "://" + u.Host + (u.IsDefaultPort ? "" : ":" + u.Port) + "/";
        }

        public static object Status()
        {
            var personal = IsPersonal();
            return new
            {
                personal,
                blind = Blind && !personal,
                graceSec = GraceSec,
                offlineSec = OfflineSec,
                lastOk = LastOk == DateTime.MinValue ? "" : LastOk.ToString("HH:mm:ss"),
                reason = personal ? "" : Reason,
            };
        }
    }
}
