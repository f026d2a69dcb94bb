/*
 * Discovers media receivers on the local network and pushes a slot's current video to them. Scan
 * runs three discovery passes one after another: SSDP M-SEARCH with UPnP description fetches, a
 * WinRT casting-device enumeration on its own thread, and mDNS PTR queries. It then merges the
 * results into anonymous objects, and the _scanning flag stops scans from overlapping. Push routes
 * by address: an http control URL gets two AVTransport SOAP calls, and anything else is treated as
 * "host:port" and goes through PushCast's TLS Cast v2 exchange. PushChain loads a playlist, pushes
 * it, and registers a CastChainWatch that a two-second timer polls to re-push whenever the slot's
 * URL changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Xml.Linq;

namespace DallaTec.Data;

/// <summary>原生设备扫描 + 推流控制。
/// 扫描：Win32 SSDP（局域网支持的设备类型自己广播 LOCATION）→ Windows 无线投屏枚举（只列支持 Miracast 的）→ mDNS。
/// 推流：DLNA→SOAP，Chromecast→Cast v2。</summary>
public static class CastScanService
{
    /// <summary>
    /// ScanLock only serialises the check-and-set in TryBegin. _scanning is volatile, so IsScanning
    /// and the reset in Scan's finally read and write it without taking the lock.
    /// </summary>
    private static readonly object ScanLock = new();
    private static volatile bool _scanning;

    public static bool IsScanning => _scanning;

    public static object Scan()
    {
        // A second caller during a running scan gets this error at once instead of waiting. When
        // TryBegin returns true it has already set the flag, so the finally below is what clears
        // it.
        if (!TryBegin()) return new { ok = false, error = "扫描进行中，请稍候" };
        try
        {
            var found = new List<CastDeviceInfo>();
            // Each source has its own try, so one failing pass still lets the others contribute.
            // The passes run in sequence: about 4 s of SSDP listening plus description fetches, up
            // to 2.5 s for Windows, and about 3 s for mDNS.
            try { found.AddRange(ScanSsdp(4000)); } catch { }
            try { found.AddRange(ScanWindowsCasting()); } catch { }
            // mDNS 单独静默发现 Chromecast/AirPlay 推流端（SSDP 不广播它们；失败/超时都返回已得结果）
            try { found.AddRange(ScanMdns(3000)); } catch { }
            var items = new List<object>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // dlna entries sort first, then all entries sort by name. When two sources report the
            // same name and IP, the de-duplication below keeps the dlna entry, which carries a
            // SOAP control URL.
            foreach (var d in found.OrderBy(x => x.Kind == "dlna" ? 0 : 1).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The de-dup key is name plus IP, not d.Key. Miracast entries have an empty Ip, so
                // two of them with the same name collapse into the first one.
                var key = (d.Name + "|" + d.Ip).ToLowerInvariant();
                if (key.Length == 0 || !seen.Add(key)) continue;
                // canCast is true only for dlna and chromecast entries with a non-empty
                // ControlUrl. Windows entries and airplay entries are always built with an empty
                // ControlUrl, so they come out false.
                items.Add(new {
                    key = d.Key,
                    name = d.Name,
                    kind = d.Kind,
                    ip = d.Ip,
                    model = d.Model,
                    canCast = (d.Kind == "dlna" || d.Kind == "chromecast") && d.ControlUrl.Length > 0,
                    controlUrl = d.ControlUrl,
                    source = d.Source
                });
            }
            // count is taken after de-duplication, not from the raw total of the three passes.
            return new { ok = true, count = items.Count, items };
        }
        catch (Exception ex)
        {
            // Only exceptions outside the per-source try blocks end up here, such as ones from
            // sorting or building the result list.
            return new { ok = false, error = ex.Message };
        }
        finally
        {
            // Because the reset is in finally, it runs on every exit path after TryBegin
            // succeeded.
            _scanning = false;
        }
    }

    /// <summary>
    /// The check and the set happen under one lock, so two concurrent callers cannot both see false
    /// and both start scanning. Only the caller that flipped the flag gets true.
    /// </summary>
    private static bool TryBegin()
    {
        lock (ScanLock)
        {
            if (_scanning) return false;
            _scanning = true;
            return true;
        }
    }

    /// <summary>把槽位当前视频推到设备：http 控制地址走 DLNA SOAP，否则按 "ip:port" 走 Chromecast。
    /// 推流是阻塞 HTTP/TCP 调用。</summary>
    public static object Push(string slot, string controlUrl)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(controlUrl))
                return new { ok = false, error = "设备推流地址无效" };

            // Anything not starting with "http", including the "ip:port" strings that ScanMdns
            // builds, is handed to PushCast. PushCast reads the slot URL itself, so the empty-slot
            // check below runs only on the DLNA path.
            if (!controlUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return PushCast(slot, controlUrl);

            var url = PlayerService.VideoUrlForSlot(slot);
            if (string.IsNullOrEmpty(url))
                return new { ok = false, error = "该槽位当前没有可推流的视频" };

            // SetAVTransportURI must succeed before Play is sent. PostSoap throws on a non-success
            // status, so a rejected URI skips Play and the device's message surfaces through the
            // catch. The URL is XML-escaped because it is embedded as element text, where a raw &
            // from a query string would break the envelope.
            var setBody = SoapBody("SetAVTransportURI",
                $"<InstanceID>0</InstanceID><CurrentURI>{XmlEsc(url)}</CurrentURI><CurrentURIMetaData></CurrentURIMetaData>");
            PostSoap(controlUrl, "urn:schemas-upnp-org:service:AVTransport:1#SetAVTransportURI", setBody);

            // Speed 1 requests normal playback rate from the AVTransport Play action.
            var playBody = SoapBody("Play", "<InstanceID>0</InstanceID><Speed>1</Speed>");
            PostSoap(controlUrl, "urn:schemas-upnp-org:service:AVTransport:1#Play", playBody);

            return new { ok = true, url };
        }
        catch (Exception ex)
        {
            // The message comes from PostSoap. It is the device's UPnP errorDescription when the
            // fault body has one, otherwise "HTTP <status>", or a transport exception such as the
            // 8 s timeout.
            return new { ok = false, error = "推流失败：" + ex.Message };
        }
    }

    /// <summary>发送 Win+K 唤起系统「投影」面板。</summary>
    public static object OpenCastPanel()
    {
        try
        {
            const byte VK_LWIN = 0x5B;
            const byte VK_K = 0x4B;
            const uint KEYEVENTF_KEYUP = 0x2;
            // Win is pressed first and released last, so K arrives while Win is held. keybd_event
            // is declared with no return value, so ok=true only means these calls did not throw,
            // not that the panel opened.
            keybd_event(VK_LWIN, 0, 0, UIntPtr.Zero);
            keybd_event(VK_K, 0, 0, UIntPtr.Zero);
            keybd_event(VK_K, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            keybd_event(VK_LWIN, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            return new { ok = true };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = ex.Message };
        }
    }

    /// <summary>
    /// The void return means failures of the injected input cannot be observed from here.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

    #region mDNS/DNS-SD（Chromecast _googlecast._tcp / AirPlay _airplay._tcp）

    /// <summary>静默发现 Chromecast/Google TV（_googlecast._tcp）与 AirPlay（_airplay._tcp）推流端。
    /// SSDP 不广播这两类，必须用 mDNS 组播查询 224.0.0.251:5353。只解析出设备名、IP、设备型号并返回；
    /// 解析失败/未响应都返回已得结果，绝不弹系统投影面板。</summary>
    private static List<CastDeviceInfo> ScanMdns(int timeoutMs)
    {
        // Entries are keyed by kind and IP, so repeated answers from one device during the listen
        // window overwrite a single entry instead of adding duplicates.
        var found = new ConcurrentDictionary<string, CastDeviceInfo>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var udp = new UdpClient();
            // The socket binds an ephemeral port and never joins the multicast group. mDNS answers
            // a query sent from a port other than 5353 by unicast to that port, and the receive
            // loop below relies on those replies.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
            // 发两条 PTR 查询：先 Chromecast，再 AirPlay
            foreach (var svc in new[] { "_googlecast._tcp.local", "_airplay._tcp.local" })
            {
                var q = BuildMdnsPtrQuery(svc);
                // A failed send for one service is ignored, so the other query still goes out.
                try { udp.Send(q, q.Length, new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353)); } catch { }
            }
            // The deadline uses TickCount64, and each Receive blocks for at most 250 ms, so the
            // method returns within about timeoutMs plus 250 ms even when nobody answers.
            long end = Environment.TickCount64 + timeoutMs;
            while (Environment.TickCount64 < end)
            {
                try
                {
                    udp.Client.ReceiveTimeout = 250;
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var data = udp.Receive(ref from);
                    // Each datagram is parsed on its own. PTR and SRV for a device must arrive in
                    // the same packet for it to be listed, because records are never matched
                    // across packets.
                    ParseMdnsPacket(data, from.Address.ToString(), found);
                }
                catch (SocketException) { } // 超时
                catch { }
            }
        }
        catch { }
        return found.Values.ToList();
    }

    /// <summary>构造 DNS 查询报文：头部 12 字节（ID=0, FLAGS=0(非递归查询), QDCOUNT=1）+ QNAME（标签序列，根标签 0x00）+ QTYPE=12(PTR) + QCLASS=1(IN)。</summary>
    private static byte[] BuildMdnsPtrQuery(string name)
    {
        // Worked example: "_googlecast._tcp.local" encodes as 11 "_googlecast" 4 "_tcp" 5 "local"
        // 0, which is 24 bytes. The result is 12 header bytes, plus 24 name bytes, plus 4 bytes
        // for QTYPE and QCLASS, for 40 bytes in total.
        using var ms = new MemoryStream();
        // 头部 12 字节（大端）
        ms.WriteByte(0x00); ms.WriteByte(0x00); // ID
        ms.WriteByte(0x00); ms.WriteByte(0x00); // FLAGS
        ms.WriteByte(0x00); ms.WriteByte(0x01); // QDCOUNT = 1
        ms.WriteByte(0x00); ms.WriteByte(0x00); // ANCOUNT
        ms.WriteByte(0x00); ms.WriteByte(0x00); // NSCOUNT
        ms.WriteByte(0x00); ms.WriteByte(0x00); // ARCOUNT
        // QNAME：把 "a.b.local" 切成标签，每段前置长度；末尾用 0x00 根标签结束
        var labels = name.TrimEnd('.').Split('.');
        foreach (var label in labels)
        {
            var lb = Encoding.ASCII.GetBytes(label);
            // Each label gets a single length byte, which fits the two fixed service names that
            // ScanMdns passes in.
            ms.WriteByte((byte)lb.Length);
            ms.Write(lb, 0, lb.Length);
        }
        ms.WriteByte(0x00);
        // QTYPE = 12 (PTR)
        ms.WriteByte(0x00); ms.WriteByte(0x0C);
        // QCLASS = 1 (IN)
        ms.WriteByte(0x00); ms.WriteByte(0x01);
        return ms.ToArray();
    }

    /// <summary>解析一个 mDNS 响应包，提取 PTR(12) 指向 SRV(33)，再结合 A(1) 解析出设备名 / IP / 设备型号。
    /// 只收集 _googlecast._tcp.local / _airplay._tcp.local 的实例；解析出的型号优先用 TXT 里的 fn（友好名）/ md（型号）。</summary>
    private static void ParseMdnsPacket(byte[] data, string srcIp, ConcurrentDictionary<string, CastDeviceInfo> found)
    {
        // A packet under 12 bytes cannot hold the DNS header, so it is ignored.
        if (data.Length < 12) return;
        var ptrTargets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // rr.Name -> PTR 指向名
        var srvInfo = new Dictionary<string, (string Target, int Port)>(StringComparer.OrdinalIgnoreCase); // SRV owner -> (target 名, port)
        var aMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // A owner -> IPv4
        var txtMap = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase); // owner -> TXT 键值

        int pos = 12;
        // QDCOUNT is read big-endian from bytes 4 and 5, and only those question entries are
        // skipped before the records begin.
        int qd = (data[4] << 8) | data[5];
        int an = ((data[6] << 8) | data[7]) + ((data[8] << 8) | data[9]) + ((data[10] << 8) | data[11]); // 应答 + 授权 + 附加段（SRV/TXT/A 常在附加段，按同一循环读）
        // 跳过问题段
        for (int i = 0; i < qd; i++)
        {
            pos = SkipDnsName(data, pos);
            // A malformed question name abandons the whole packet instead of guessing where the
            // records start.
            if (pos < 0) return;
            pos += 4; // QTYPE(2) + QCLASS(2)
        }
        // 解析应答段
        for (int i = 0; i < an; i++)
        {
            // Records are read in order, and 10 bytes must remain after the owner name for TYPE,
            // CLASS, TTL and RDLENGTH. Any failure returns before the final loop, so a truncated
            // packet contributes no devices at all, even if earlier records in it were complete.
            var owner = ReadDnsName(data, ref pos);
            if (owner == null || pos + 10 > data.Length) return;
            int type = (data[pos] << 8) | data[pos + 1]; pos += 2;
            // CLASS（2 字节）跳过
            pos += 2;
            // TTL（4 字节）跳过
            pos += 4;
            int rdlen = (data[pos] << 8) | data[pos + 1]; pos += 2;
            if (pos + rdlen > data.Length) return;
            var rdataStart = pos;

            if (type == 0x0C) // PTR
            {
                int p = rdataStart;
                var target = ReadDnsName(data, ref p);
                // PTR maps a service name to an instance name. A later PTR for the same service in
                // one packet overwrites the earlier one, so only the last instance per service per
                // packet is kept.
                if (target != null) ptrTargets[owner] = target;
            }
            else if (type == 0x21) // SRV
            {
                // SRV RDATA: priority(2) weight(2) port(2) target(name)
                int p = rdataStart + 4;
                // Skips priority and weight, 4 bytes, to reach the big-endian port.
                int port = (data[p] << 8) | data[p + 1];
                p += 2;
                var target = ReadDnsName(data, ref p);
                // The SRV target is a host name, and the final loop uses it to look up that host's
                // A record.
                if (target != null) srvInfo[owner] = (target, port);
            }
            else if (type == 0x01 && rdlen == 4) // A
            {
                aMap[owner] = $"{data[rdataStart]}.{data[rdataStart + 1]}.{data[rdataStart + 2]}.{data[rdataStart + 3]}";
            }
            else if (type == 0x10) // TXT
            {
                // Each TXT string is a length byte followed by that many bytes. "fn=Living Room"
                // gives key fn with value "Living Room". A string with no '=', or one starting
                // with '=', is stored whole as a key with an empty value. A length running past
                // the record stops the loop but keeps the pairs already read.
                var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int p = rdataStart;
                int end = rdataStart + rdlen;
                while (p < end)
                {
                    int lenb = data[p++];
                    if (p + lenb > end) break;
                    var s = Encoding.UTF8.GetString(data, p, lenb);
                    p += lenb;
                    int eq = s.IndexOf('=');
                    if (eq > 0) kv[s[..eq]] = s[(eq + 1)..];
                    else if (s.Length > 0) kv[s] = "";
                }
                txtMap[owner] = kv;
            }
            // pos is always reset to the end of RDATA, whatever each type's parser consumed, so
            // unhandled types such as AAAA are skipped cleanly.
            pos = rdataStart + rdlen;
        }

        // 用 PTR 的名字集合（_googlecast._tcp.local / _airplay._tcp.local）过滤出设备实例；
        // 实例名就是 PTR 的 value（如 "Living-Room-TV._googlecast._tcp.local"）。
        // 再通过 SRV 的 target 去找 A，得到 IP；TXT 提供 fn / md 等。
        foreach (var kvPtr in ptrTargets)
        {
            // The PTR value is the full instance name, and its suffix decides the kind.
            var instanceFull = kvPtr.Value;
            bool isCcast = instanceFull.EndsWith("._googlecast._tcp.local", StringComparison.OrdinalIgnoreCase);
            bool isApl = instanceFull.EndsWith("._airplay._tcp.local", StringComparison.OrdinalIgnoreCase);
            if (!isCcast && !isApl) continue;

            // Without an SRV record for the instance in this packet there is no port or host name,
            // so the instance is skipped.
            if (!srvInfo.TryGetValue(instanceFull, out var srv)) continue;
            // 优先用包内的 A；没有则回退到报文源 IP（mDNS 响应通常一个包里就带全）
            string ip = aMap.TryGetValue(srv.Target, out var a) ? a : srcIp;
            if (string.IsNullOrWhiteSpace(ip)) continue;

            // A missing TXT record yields an empty map, so the fn and md lookups below fall back.
            Dictionary<string, string> txt = txtMap.TryGetValue(instanceFull, out var t) ? t : new Dictionary<string, string>();
            // 友好名：TXT 的 fn（如 "Living Room TV"）；没有就回退到记录名本身
            string frName = txt.TryGetValue("fn", out var f) && !string.IsNullOrWhiteSpace(f) ? f : instanceFull;
            // 设备型号：TXT 的 md（如 "Chromecast"）
            string model = txt.TryGetValue("md", out var m) ? m : "";

            string kind = isCcast ? "chromecast" : "airplay";
            // controlUrl：Chromecast 直接给 "ip:port"；AirPlay 不支持推流，留空
            string controlUrl = isCcast
                ? $"{ip}:{(srv.Port > 0 ? srv.Port : 8009)}"
                : "";

            // The key is kind plus IP. A device answering both queries gets a chromecast entry and
            // an airplay entry, while two instances of one kind on one IP keep only the last.
            // Names are cut to 40 characters.
            var key = kind + "|" + ip;
            found[key] = new CastDeviceInfo
            {
                Key = "mdns|" + key,
                Name = frName.Length > 40 ? frName[..40] : frName,
                Kind = kind,
                Ip = ip,
                Model = string.IsNullOrWhiteSpace(model) ? (isCcast ? "Chromecast/投屏器" : "AirPlay 设备") : model,
                ControlUrl = controlUrl,
                Source = "mdns"
            };
        }
    }

    /// <summary>跳过一个 DNS 名（标签 / 压缩指针）；成功返回下一个位置，失败返回 -1。</summary>
    private static int SkipDnsName(byte[] data, int pos)
    {
        // Example: bytes 05 'l' 'o' 'c' 'a' 'l' 00 return pos+7, and the pointer C0 0C returns
        // pos+2. A label length running past the data, or missing terminator, exits the loop with
        // -1.
        int p = pos;
        while (p < data.Length)
        {
            byte b = data[p++];
            if (b == 0) return p;                                   // 正常根标签结束
            if ((b & 0xC0) == 0xC0) { return p + 1; }               // 压缩指针，跳过 2 字节
            p += b;                                                  // 普通标签
        }
        return -1;
    }

    /// <summary>从 offset 解析 DNS 名（支持压缩指针）。names 数组按 '.' 拼接；解析后 pos 推到调用者应该继续读的位置（指针命中即返回，pos 停在 2 字节之后）；失败返回 null。</summary>
    private static string ReadDnsName(byte[] data, ref int pos)
    {
        // Example: the bytes 03 'T' 'V' '1' C0 0C, with offset 12 holding 05 "local" 00, yield
        // "TV1.local". pos ends just after C0 0C, six bytes on, while reading continues at the
        // target.
        var sb = new StringBuilder();
        int p = pos;
        bool jumped = false;
        int jumps = 0;
        while (true)
        {
            // jumps counts every label and every pointer, not just pointers. A pointer loop, or a
            // name with more than 64 parts, returns null instead of spinning forever.
            if (p >= data.Length || ++jumps > 64) return null;
            byte b = data[p++];
            if (b == 0) break;
            if ((b & 0xC0) == 0xC0)
            {
                if (p >= data.Length) return null;
                int off = ((b & 0x3F) << 8) | data[p++];                 // 14 位偏移
                if (!jumped) pos = p;                                    // 首次指针：外部调用者的 pos 推到 2 字节之后
                jumped = true;
                if (off >= data.Length) return null;
                p = off;                                                  // 跳到压缩点继续解析
                continue;
            }
            if (p + b > data.Length) return null;
            if (sb.Length > 0) sb.Append('.');
            // Labels are decoded as ASCII, so non-ASCII bytes come out as '?'. The display name in
            // ParseMdnsPacket comes from the UTF-8 TXT fn value when one is present.
            sb.Append(Encoding.ASCII.GetString(data, p, b));
            p += b;
        }
        // Without a pointer, pos moves to just past the terminating zero byte.
        if (!jumped) pos = p;
        return sb.ToString();
    }
    #endregion

    #region 推流：歌单加载 + Cast v2 LOAD + 换歌重推

    /// <summary>换歌监控：记下槽位、设备地址与最后推送的视频，该槽切歌后自动重新推流。</summary>
    private sealed class CastChainWatch
    {
        /// <summary>
        /// WatchTick sets Busy before queuing a re-push, and the worker clears it afterwards, so a
        /// slow push is not started again on the next tick. It is volatile because the timer thread
        /// and a pool thread both touch it.
        /// </summary>
        public volatile bool Busy;
        public string Slot = "";
        public string Addr = "";
        /// <summary>
        /// Compared ordinally with the slot's current URL on each tick, and replaced as soon as a
        /// change is seen.
        /// </summary>
        public string LastUrl = "";
    }

    /// <summary>
    /// Keyed by slot + "|" + controlUrl, so one slot can be watched for several devices, and
    /// StopChain removes exactly one pairing.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CastChainWatch> CastWatches = new();
    /// <summary>
    /// Created on the first successful PushChain and then fires every 2 s over whatever CastWatches
    /// holds.
    /// </summary>
    private static System.Threading.Timer? _castWatchTimer;

    /// <summary>单条 Cast v2 协议通道：按 CastMessage 的 protobuf 帧格式发包、收包。</summary>
    private sealed class CastChannel
    {
        private readonly Stream _s;
        public CastChannel(Stream s) => _s = s;

        /// <summary>
        /// Builds a CastMessage by hand. 08 00 is field 1 with varint 0, fields 2 to 4 are the
        /// source, destination and namespace strings, 28 00 is field 5 with varint 0, and field 6
        /// is the JSON payload. The frame is prefixed with its length as 4 big-endian bytes.
        /// </summary>
        public void Send(string src, string dst, string ns, string payload)
        {
            var body = new List<byte> { 0x08, 0x00 };
            WriteField(body, 2, src);
            WriteField(body, 3, dst);
            WriteField(body, 4, ns);
            body.Add(0x28); body.Add(0x00);
            WriteField(body, 6, payload);
            var pkt = body.ToArray();
            _s.WriteByte((byte)(pkt.Length >> 24));
            _s.WriteByte((byte)(pkt.Length >> 16));
            _s.WriteByte((byte)(pkt.Length >> 8));
            _s.WriteByte((byte)pkt.Length);
            _s.Write(pkt, 0, pkt.Length);
            // Flushing after each message puts the whole frame on the TLS stream before the caller
            // waits in Receive.
            _s.Flush();
        }

        /// <summary>
        /// The tag is (field &lt;&lt; 3) | 2, meaning length-delimited, and the length is a
        /// base-128 varint. For example, a 300-byte value gets the length bytes AC 02.
        /// </summary>
        private static void WriteField(List<byte> body, int field, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            body.Add((byte)((field << 3) | 2));
            int len = bytes.Length;
            while (len >= 128) { body.Add((byte)((len & 0x7F) | 0x80)); len >>= 7; }
            body.Add((byte)len);
            body.AddRange(bytes);
        }

        /// <summary>
        /// Returns the payload string of whichever frame arrives next, with no check of namespace
        /// or type. It returns "" on timeout, closed stream, a length of zero or below or over
        /// 2,000,000, or a frame without field 6, and callers treat "" as no answer.
        /// </summary>
        public string Receive(int timeoutMs)
        {
            // ReadTimeout applies to each Read inside ReadExact, so a frame arriving in several
            // pieces can take longer than timeoutMs in total.
            _s.ReadTimeout = timeoutMs;
            var lenBuf = ReadExact(4);
            if (lenBuf == null) return "";
            int n = (lenBuf[0] << 24) | (lenBuf[1] << 16) | (lenBuf[2] << 8) | lenBuf[3];
            if (n <= 0 || n > 2_000_000) return "";
            var msg = ReadExact(n);
            if (msg == null) return "";
            return ExtractPayload(msg);
        }

        /// <summary>
        /// Loops because one Read may return fewer bytes than asked. A zero-byte read, meaning the
        /// peer closed, or any exception including a timeout, yields null.
        /// </summary>
        private byte[] ReadExact(int n)
        {
            var buf = new byte[n];
            int total = 0;
            while (total < n)
            {
                int r;
                try { r = _s.Read(buf, total, n - total); } catch { return null; }
                if (r <= 0) return null;
                total += r;
            }
            return buf;
        }

        /// <summary>
        /// Walks protobuf fields: varints are skipped byte by byte, 64-bit and 32-bit fields by
        /// their fixed widths, and length-delimited fields by their decoded length. The first field
        /// 6 is returned, and an unknown wire type stops the walk with "".
        /// </summary>
        private static string ExtractPayload(byte[] msg)
        {
            int idx = 0;
            while (idx < msg.Length)
            {
                byte tag = msg[idx++];
                int field = tag >> 3, wire = tag & 0x07;
                if (wire == 0) { while (idx < msg.Length && (msg[idx] & 0x80) != 0) idx++; idx++; }
                else if (wire == 2)
                {
                    int len = 0, shift = 0;
                    while (idx < msg.Length) { int b = msg[idx++]; len |= (b & 0x7F) << shift; if ((b & 0x80) == 0) break; shift += 7; }
                    if (field == 6 && idx + len <= msg.Length) return Encoding.UTF8.GetString(msg, idx, len);
                    idx += len;
                }
                else if (wire == 1) idx += 8;
                else if (wire == 5) idx += 4;
                else break;
            }
            return "";
        }
    }

    private static void EnsureWatchTimer()
    {
        // The timer is created only once; later calls return here.
        if (_castWatchTimer != null) return;
        // First fires 2 s after creation and then every 2 s, on a thread-pool thread.
        _castWatchTimer = new System.Threading.Timer(_ => WatchTick(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// For each watch: if the slot no longer has a video, the watch is dropped; if the URL equals
    /// LastUrl, nothing happens; otherwise a push is queued. ToArray takes a snapshot, so PushChain
    /// and StopChain can change the dictionary during the loop.
    /// </summary>
    private static void WatchTick()
    {
        try
        {
            foreach (var kv in CastWatches.ToArray())
            {
                var w = kv.Value;
                if (w.Busy) continue;
                var url = PlayerService.VideoUrlForSlot(w.Slot);
                if (string.IsNullOrEmpty(url)) { CastWatches.TryRemove(kv.Key, out _); continue; }
                if (string.Equals(url, w.LastUrl, StringComparison.Ordinal)) continue;
                // LastUrl is updated before pushing, so a failed push for this URL is not retried;
                // only the next change in the slot triggers another attempt.
                w.LastUrl = url;
                w.Busy = true;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // The push result is ignored. Busy is cleared afterwards, even after a
                    // failure, so the watch can act on the next change.
                    try { Push(w.Slot, w.Addr); } catch { }
                    w.Busy = false;
                });
            }
        }
        catch { }
    }

    #endregion

    #region DLNA SSDP discovery

    /// <summary>
    /// Sends one M-SEARCH for ssdp:all to the SSDP multicast group and to broadcast. It collects
    /// distinct LOCATION URLs for timeoutMs, then fetches up to 20 device descriptions one after
    /// another.
    /// </summary>
    private static List<CastDeviceInfo> ScanSsdp(int timeoutMs)
    {
        var locations = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase); // url -> st
        try
        {
            using var udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
            // MX: 2 asks responders to answer within 2 seconds, which falls inside the 4 s listen
            // window that Scan passes.
            var msg = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: ssdp:all\r\n\r\n";
            var data = Encoding.ASCII.GetBytes(msg);
            var ep = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
            udp.Send(data, data.Length, ep);
            var bcast = new IPEndPoint(IPAddress.Parse("255.255.255.255"), 1900);
            // A failed broadcast send is ignored. The multicast send above is not wrapped, so if
            // it throws, listening is skipped and the method returns an empty list.
            try { udp.Send(data, data.Length, bcast); } catch { }

            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                try
                {
                    // Each Receive waits up to 400 ms, so the loop can overrun the deadline by
                    // that much. A non-socket exception ends listening early, but keeps the
                    // locations already gathered.
                    udp.Client.ReceiveTimeout = 400;
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var buf = udp.Receive(ref remote);
                    var text = Encoding.UTF8.GetString(buf);
                    var loc = Header(text, "LOCATION");
                    var st = Header(text, "ST");
                    // TryAdd keeps the first ST seen for each LOCATION, so a device announcing
                    // several service types under one URL is fetched only once.
                    if (loc != null) locations.TryAdd(loc, st ?? "");
                }
                catch (SocketException) { /* timeout, keep going */ }
                catch { break; }
            }
        }
        catch { }

        var found = new ConcurrentDictionary<string, CastDeviceInfo>(StringComparer.OrdinalIgnoreCase);
        // Take(20) caps the number of fetches. Each fetch may take up to its 4 s timeout, and
        // which 20 are chosen follows dictionary enumeration order, not arrival order.
        foreach (var kv in locations.Take(20))
        {
            try { ResolveDescription(kv.Key, kv.Value, found); }
            catch { }
        }
        return found.Values.ToList();
    }

    private static void ResolveDescription(string location, string st, ConcurrentDictionary<string, CastDeviceInfo> found)
    {
        try
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(4);
            // The synchronous wait blocks the scanning thread until the description arrives or the
            // 4 s timeout throws.
            var xml = http.GetStringAsync(location).GetAwaiter().GetResult();
            var doc = XDocument.Parse(xml);

            // Returns the trimmed text of the first element, in document order and ignoring
            // namespaces, whose local name matches. Names are tried in the order given, and the
            // first with non-empty text wins.
            string? evl(params string[] names)
            {
                foreach (var name in names)
                {
                    var x = doc.Descendants().FirstOrDefault(x => x.Name.LocalName == name);
                    if (x != null)
                    {
                        var t = (x.Value ?? "").Trim();
                        if (t.Length > 0) return t;
                    }
                }
                return null;
            }

            var friendly = evl("friendlyName");
            var model = evl("modelName");
            var deviceType = evl("deviceType") ?? "";
            // Devices without a friendlyName are dropped.
            if (string.IsNullOrEmpty(friendly)) return;

            // AVTransport 控制入口
            string controlUrl = "";
            // Checks every service element, including those of nested devices, and takes the first
            // whose serviceType contains "AVTransport". A relative controlURL is resolved against
            // the description URL.
            foreach (var svc in doc.Descendants().Where(x => x.Name.LocalName == "service"))
            {
                var stype = svc.Descendants().FirstOrDefault(x => x.Name.LocalName == "serviceType")?.Value ?? "";
                var ctrl = svc.Descendants().FirstOrDefault(x => x.Name.LocalName == "controlURL")?.Value?.Trim() ?? "";
                if (stype.Contains("AVTransport") && ctrl.Length > 0)
                {
                    controlUrl = Abs(location, ctrl);
                    break;
                }
            }
            // A device is kept if it has an AVTransport control URL or its deviceType mentions
            // MediaRenderer. The second case produces a dlna entry with an empty ControlUrl, which
            // Scan reports with canCast false.
            if (controlUrl.Length == 0 && !deviceType.Contains("MediaRenderer")) return;

            // The IP comes from the LOCATION host, which may also be a host name. The ST header is
            // searched for a dotted quad only when that host comes back empty.
            var ip = ExtractIp(location);
            if (ip.Length == 0) ip = ExtractIp(st);
            // Lower-cased friendly|ip, matching the key Scan de-duplicates on.
            var key = (friendly + "|" + ip).ToLowerInvariant();
            found[key] = new CastDeviceInfo
            {
                Key = key,
                Name = friendly,
                Kind = "dlna",
                Ip = ip,
                Model = model ?? "",
                ControlUrl = controlUrl,
                Source = "ssdp"
            };
        }
        catch { }
    }

    #endregion

    #region Windows 无线投屏枚举

    /// <summary>WinRT 无线投屏枚举：列出支持视频的 Miracast 接收端。
    /// 在独立后台线程里枚举，最多等 2.5s，拿不到就返回已得结果。</summary>
    private static List<CastDeviceInfo> ScanWindowsCasting()
    {
        // list is shared with the worker thread. Locking on it on both sides lets the caller copy
        // a consistent snapshot even if the wait ends while the worker is still adding.
        var list = new List<CastDeviceInfo>();
        try
        {
            var done = new ManualResetEventSlim(false);
            // FindAllAsync is awaited synchronously on a dedicated background thread. The caller
            // waits only as long as done.Wait allows, and IsBackground means a stuck worker does
            // not keep the process alive.
            new Thread(() =>
            {
                try
                {
                    var devs = Windows.Devices.Enumeration.DeviceInformation
                        .FindAllAsync(Windows.Media.Casting.CastingDevice.GetDeviceSelector(Windows.Media.Casting.CastingPlaybackTypes.Video))
                        .GetAwaiter().GetResult();
                    foreach (var d in devs)
                    {
                        // Entries use the WinRT device Id as their Key and have no IP or control
                        // URL, so Scan lists them but never marks them castable.
                        var name = string.IsNullOrWhiteSpace(d.Name) ? "无线显示器" : d.Name.Trim();
                        if (name.Length == 0) continue;
                        lock (list)
                        {
                            list.Add(new CastDeviceInfo
                            {
                                Key = "win|" + d.Id,
                                Name = name,
                                Kind = "miracast",
                                Ip = "",
                                Model = "Windows 无线投屏",
                                ControlUrl = "",
                                Source = "windows"
                            });
                        }
                    }
                }
                catch { }
                finally { done.Set(); }
            }) { IsBackground = true, Name = "cast-win-enum" }.Start();
            // If the wait times out, the worker keeps running, but anything it adds later is
            // missed because the copy below is taken now.
            done.Wait(2500);
        }
        catch { }
        lock (list) return list.ToList();
    }

    #endregion

    #region DLNA SOAP helpers

    /// <summary>
    /// Wraps the action in a SOAP 1.1 envelope under the AVTransport:1 namespace. inner is inserted
    /// verbatim, so any text values in it must already be XML-escaped.
    /// </summary>
    private static string SoapBody(string action, string inner) =>
        "<?xml version=\"1.0\"?>\r\n" +
        "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">\r\n" +
        "<s:Body>\r\n" +
        "<u:" + action + " xmlns:u=\"urn:schemas-upnp-org:service:AVTransport:1\">\r\n" +
        inner + "\r\n" +
        "</u:" + action + ">\r\n" +
        "</s:Body>\r\n" +
        "</s:Envelope>";

    /// <summary>
    /// A success status ignores the response body. Any other status throws, carrying either the
    /// device's errorDescription or "HTTP &lt;code&gt;".
    /// </summary>
    private static void PostSoap(string url, string action, string body)
    {
        using var http = new HttpClient();
        http.Timeout = TimeSpan.FromSeconds(8);
        var req = new HttpRequestMessage(HttpMethod.Post, url);
        // The SOAPACTION value is the service URN and action joined by '#', wrapped in double
        // quotes.
        req.Headers.TryAddWithoutValidation("SOAPACTION", "\"" + action + "\"");
        req.Content = new StringContent(body, Encoding.UTF8, "text/xml");
        var resp = http.SendAsync(req).GetAwaiter().GetResult();
        var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult() ?? "";
        if (!resp.IsSuccessStatusCode)
        {
            var err = ExtractError(text) ?? ("HTTP " + (int)resp.StatusCode);
            throw new Exception(err);
        }
    }

    /// <summary>
    /// UPnP faults report errorDescription inside the fault detail. A body that is not XML, or
    /// lacks that element, returns null, so the caller uses the status code instead.
    /// </summary>
    private static string? ExtractError(string soap)
    {
        try
        {
            var doc = XDocument.Parse(soap);
            return doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "errorDescription")?.Value?.Trim();
        }
        catch { return null; }
    }

    /// <summary>
    /// &amp; is replaced first, so the entities added by the later replacements are not escaped a
    /// second time.
    /// </summary>
    private static string XmlEsc(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    #endregion

    #region Small parsing utils

    /// <summary>Chromecast CastV2（TLS + 手写 protobuf 帧）：PING → CONNECT → LAUNCH(Default Media Receiver CC1AD845) → LOAD，
    /// 返回 MEDIA_STATUS 截断串。</summary>
    public static object PushCast(string slot, string addr)
    {
        TcpClient? tcp = null;
        SslStream? ssl = null;
        try
        {
            var contentUrl = PlayerService.VideoUrlForSlot(slot);
            if (string.IsNullOrEmpty(contentUrl))
                return new { ok = false, error = "该槽位当前没有可推流的视频" };
            var parts = addr.Split(':');
            var host = parts[0];
            int port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 8009;
            // The connect is bounded by a 5 s cancellation token. The 8 s receive and send
            // timeouts apply to the socket afterwards.
            tcp = new TcpClient { ReceiveTimeout = 8000, SendTimeout = 8000 };
            using (var cts = new CancellationTokenSource(5000))
                try { tcp.ConnectAsync(host, port, cts.Token).AsTask().GetAwaiter().GetResult(); }
                catch { tcp.Close(); return new { ok = false, error = $"连接投屏器超时（{host}:{port}）" }; }
            ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
            try
            {
                ssl.AuthenticateAsClient(host);
            }
            catch
            {
                // 首次握手失败时重连，并显式指定 TLS 1.2 再试一次。
                ssl.Dispose();
                tcp.Dispose();
                tcp = new TcpClient { ReceiveTimeout = 8000, SendTimeout = 8000 };
                using (var cts2 = new CancellationTokenSource(5000))
                    try { tcp.ConnectAsync(host, port, cts2.Token).AsTask().GetAwaiter().GetResult(); }
                    catch { tcp.Close(); return new { ok = false, error = $"连接投屏器超时（{host}:{port}）" }; }
                ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
                // The retry pins TLS 1.2, passes no client certificates, and turns revocation
                // checking off.
                ssl.AuthenticateAsClient(host, null, System.Security.Authentication.SslProtocols.Tls12, false);
            }
            // Every message uses sender-0 as its source. Platform messages go to receiver-0, and
            // media messages go to destination.
            var ch = new CastChannel(ssl);

            const string sender = "sender-0";
            const string receiver = "receiver-0";
            // The PING and CONNECT replies are read and discarded, with up to 3 s each. Receive
            // returns "" on silence, so a quiet device does not stop the sequence here.
            ch.Send(sender, receiver, "urn:x-cast:com.google.cast.tp.heartbeat", "{\"type\":\"PING\"}");
            ch.Receive(3000);
            ch.Send(sender, receiver, "urn:x-cast:com.google.cast.tp.connection", "{\"type\":\"CONNECT\"}");
            ch.Receive(3000);

            // LAUNCH 响应里带 transportId 时，媒体消息改发给该应用。
            var destination = "receiver-0";
            ch.Send(sender, receiver, "urn:x-cast:com.google.cast.receiver", "{\"type\":\"LAUNCH\",\"requestId\":1,\"appId\":\"CC1AD845\"}");
            // LAUNCH waits up to 6 s, and only the next frame is inspected. If that frame carries
            // no transportId, destination stays receiver-0.
            var launchResp = ch.Receive(6000);
            if (!string.IsNullOrEmpty(launchResp) &&
                (launchResp.IndexOf("transportId", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                try
                {
                    // Looks for status.applications[i].transportId and takes the first non-blank
                    // string. A JSON parse error leaves destination unchanged.
                    using var root = System.Text.Json.JsonDocument.Parse(launchResp);
                    if (root.RootElement.TryGetProperty("status", out var st2) &&
                        st2.TryGetProperty("applications", out var apps) &&
                        apps.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var app in apps.EnumerateArray())
                        {
                            if (app.TryGetProperty("transportId", out var tid) &&
                                tid.ValueKind == System.Text.Json.JsonValueKind.String)
                            {
                                var val = tid.GetString();
                                if (!string.IsNullOrWhiteSpace(val))
                                {
                                    destination = val;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // 按扩展名推断 contentType，LOAD（BUFFERED）后等待 MEDIA_STATUS。
            var ext = Path.GetExtension(contentUrl).ToLowerInvariant();
            // Example: a URL ending in "clip.MKV" lowers to ".mkv" and maps to video/x-matroska.
            // Any extension not listed, including none, maps to video/mp4.
            var contentType = ext switch { ".mkv" => "video/x-matroska", ".mov" => "video/quicktime",
                                            ".webm" => "video/webm", ".ts" => "video/mp2t",
                                            ".flv" => "video/x-flv", ".avi" => "video/x-msvideo", _ => "video/mp4" };
            // contentUrl passes through JsonEsc before being placed in the JSON string. requestId
            // 2 follows LAUNCH's requestId 1.
            var loadJson = "{\"type\":\"LOAD\",\"requestId\":2,\"media\":{" +
                           $"\"contentId\":\"{JsonEsc(contentUrl)}\",\"contentType\":\"{contentType}\",\"streamType\":\"BUFFERED\"" +
                           "},\"autoplay\":true,\"currentTime\":0}";
            // When LAUNCH supplied a transportId, a CONNECT is sent to that id first, so the LOAD
            // below is addressed to an open connection.
            if (destination != receiver)
                ch.Send(sender, destination, "urn:x-cast:com.google.cast.tp.connection", "{\"type\":\"CONNECT\"}");
            ch.Send(sender, destination, "urn:x-cast:com.google.cast.media", loadJson);
            // Waits up to 15 s, and again reads only the next frame, whatever its namespace.
            var st = ch.Receive(15000);
            if (string.IsNullOrEmpty(st))
                return new { ok = false, error = "投屏器未返回状态（可能不支持 URL 播放，试试其它视频格式）", url = contentUrl };
            // Rejection is detected by substring: LOAD_FAILED, or a quoted "ERROR" anywhere in the
            // reply.
            if (st.Contains("LOAD_FAILED", StringComparison.OrdinalIgnoreCase) || st.Contains("\"ERROR\"", StringComparison.OrdinalIgnoreCase))
                return new { ok = false, error = $"投屏器拒绝播放：{Truncate(st, 200)}", url = contentUrl };
            // Otherwise success is judged by substrings. A frame mentioning none of them returns
            // ok=false with the raw response instead of an error message.
            bool loaded = st.Contains("MEDIA_STATUS", StringComparison.OrdinalIgnoreCase)
                          || st.Contains("LOADED", StringComparison.OrdinalIgnoreCase)
                          || st.Contains("playState", StringComparison.OrdinalIgnoreCase);
            return new { ok = loaded, url = contentUrl, response = Truncate(st, 200) };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = "Chromecast 推流失败：" + ex.Message };
        }
        finally
        {
            // Runs on every exit, including early returns. After a retry, tcp refers to the second
            // client, since the first was already disposed.
            try { ssl?.Dispose(); } catch { }
            try { tcp?.Dispose(); } catch { }
        }
    }

    private static string Truncate(string s, int max)
    {
        // Line breaks become spaces so the response fits on one line. For example, a 250-character
        // reply returns its first 200 characters plus an ellipsis.
        s = s.Replace("\r", " ").Replace("\n", " ");
        return s.Length > max ? s[..max] + "…" : s;
    }

    /// <summary>
    /// Backslashes are doubled first, so the ones added before quotes are not doubled again.
    /// </summary>
    private static string JsonEsc(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    private static string? Header(string text, string name)
    {
        foreach (var line in text.Split("\r\n"))
        {
            int idx = line.IndexOf(':');
            if (idx > 0 && string.Equals(line[..idx].Trim(), name, StringComparison.OrdinalIgnoreCase))
                return line[(idx + 1)..].Trim();
        }
        return null;
    }

    /// <summary>
    /// An http URL yields Uri.Host. Anything else yields the first dotted quad found by the regex,
    /// or "" when there is none or parsing throws.
    /// </summary>
    private static string ExtractIp(string url)
    {
        try
        {
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return new Uri(url).Host;
            var m = Regex.Match(url, "(\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3})");
            return m.Success ? m.Groups[1].Value : "";
        }
        catch { return ""; }
    }

    private static string Abs(string location, string control)
    {
        try
        {
            if (control.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return control;
            var uri = new Uri(location);
            var root = uri.GetLeftPart(UriPartial.Authority);
            if (control.StartsWith("/")) return root + control;
            var path = uri.AbsolutePath;
            int slash = path.LastIndexOf('/');
            return root + (slash >= 0 ? path[..(slash + 1)] : "/") + control;
        }
        catch { return control; }
    }

    #region 绑定歌单：加载 + 推流 + 换歌监控

    /// <summary>把歌单加载进槽位（有 WPF 应用时经 Dispatcher 在 UI 线程执行），等槽位起播后推流，
    /// 并登记换歌监控。</summary>
    public static object PushChain(string slot, string chainName, string controlUrl)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(chainName))
                return new { ok = false, error = "歌单名不能为空" };
            if (string.IsNullOrWhiteSpace(controlUrl))
                return new { ok = false, error = "设备推流地址无效" };
            bool ok; string msg; int count;
            // With no WPF Application the load runs on the calling thread. Otherwise
            // Dispatcher.Invoke blocks until the UI thread has run it and returned its tuple.
            if (Application.Current is null)
            {
                (ok, msg, count) = PlayerService.LoadChainIntoSlot(slot, chainName);
            }
            else
            {
                (ok, msg, count) = Application.Current.Dispatcher.Invoke(() =>
                    PlayerService.LoadChainIntoSlot(slot, chainName));
            }
            if (!ok) return new { ok = false, error = msg };

            string contentUrl = null;
            // Polls up to 32 times at 250 ms intervals, about 8 s in total, for the slot to expose
            // a playable URL.
            for (int i = 0; i < 32; i++)
            {
                contentUrl = PlayerService.VideoUrlForSlot(slot);
                if (!string.IsNullOrEmpty(contentUrl)) break;
                System.Threading.Thread.Sleep(250);
            }
            if (string.IsNullOrEmpty(contentUrl))
                return new { ok = false, error = "歌单已载入但槽位未起播，无法推流" };

            var push = Push(slot, controlUrl);
            // Push returns an anonymous object, so its ok property is read by reflection. A failed
            // result is passed back unchanged.
            bool pushOk = push.GetType().GetProperty("ok")?.GetValue(push) is true;
            if (!pushOk) return push;

            // The watch is registered only after a successful push and replaces any earlier watch
            // for the same slot and device. LastUrl is set to the URL just pushed, so the first
            // tick does not push it again.
            var watchKey = slot + "|" + controlUrl;
            CastWatches[watchKey] = new CastChainWatch
                { Slot = slot, Addr = controlUrl, LastUrl = contentUrl };
            EnsureWatchTimer();
            return new { ok = true, chain = chainName, count, slot, url = contentUrl };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = "推歌单失败：" + ex.Message };
        }
    }

    /// <summary>
    /// Only the watch is removed; playback already on the device is not stopped. ok is true even
    /// when no such watch existed.
    /// </summary>
    public static object StopChain(string slot, string controlUrl)
    {
        CastWatches.TryRemove(slot + "|" + controlUrl, out _);
        return new { ok = true };
    }
    #endregion
    #endregion
}
