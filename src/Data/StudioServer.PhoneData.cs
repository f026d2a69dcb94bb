/*
 * Handles what the phones send and poll for, and keeps it in memory. Metrics heartbeats and
 * separate "pad" frames are stored per device or channel key, each with a timestamp. OnlineOf and
 * OnlineAny read them back through MetricsSnapshot, which overlays fresh pad fields onto each key.
 * The per-channel QA ledger lives in QaChannels under QaLock; each QA handler calls QaInit first
 * so the persisted copy is loaded before any read or write. HandleControl records poll state and
 * returns queued commands newer than the caller's seq. The play and rhythm handlers route their
 * updates to RhythmDirector under a per-stream key.
 */
namespace DallaTec.Data;

using System.Net.Sockets;
using System.Text;
using System.Text.Json;

/// <summary>
/// 手机工坊 · 站内 HTTP 服务（本机 + 局域网手机）
///   GET  /api/products        → 本路 60 条商品（按渠道 word 过滤） JSON
///   GET  /api/needs           → 助播队列 JSON（在线手机角色 · 读近期决策行）
///   GET  /api/metrics         → 手机端在线人数/节奏 latest.json 读回
///   GET  /api/danmu/list      → 弹幕拉取 [{user,text,kind,ch,ts}]
///   GET  /api/live/status     → PC 直播子页 on/total/rx/...
///   GET  /api/control?...      → 下发指令 {on,cmd:{seq,kind,channel,track,...}}
///   POST /api/products/upload
///   POST /api/danmu/upload
///   POST /api/metrics/upload  → 手机推送 metrics.json 到 PC
///   POST /api/qa/upload       → 手机台账（去重问题话术 + 质量信号）
///   GET  /api/qa/list         → AI 看的视角 + 共性未覆盖高频（?channel=key 时只返这一流）
///   POST /api/qa/done         → 员工点 ✓ 标已回答 {channel,t,done}
///   POST /api/play/push       → 手机工坊下发「立刻播第 id 条」(PC 端 EmployeePlay)
/// </summary>
public static partial class StudioServer
{
    /// <summary>手机心跳推送的 metrics.json（覆盖 latest；PC 用来判在线 / 拍节奏）</summary>
    private static object HandleMetricsUpload(byte[] body)
    {
        // Every parse or lookup failure, including a top-level JSON array or number
        // (TryGetProperty throws on non-objects), lands in the catch and comes back as ok=false
        // with the message.
        try
        {
            // A null or empty body becomes "{}", so every field below falls back to its default
            // instead of failing.
            var text = body is { Length: > 0 } ? Encoding.UTF8.GetString(body) : "{}";
            var json = JsonSerializer.Deserialize<JsonElement>(text);
            // The channel must be a JSON string; a number or null yields "" and then "default".
            var channel = json.TryGetProperty("channel", out var c) && c.ValueKind == JsonValueKind.String
                ? (c.GetString() ?? "") : "";
            if (string.IsNullOrWhiteSpace(channel)) channel = "default";
            var device = json.TryGetProperty("deviceId", out var d) && d.ValueKind == JsonValueKind.String
                ? (d.GetString() ?? "") : "";
            var scene = json.TryGetProperty("scene", out var sc) && sc.ValueKind == JsonValueKind.String
                ? (sc.GetString() ?? "") : "";
            // The scene is only recorded when it is non-blank, with "phone" as its source.
            if (scene.Trim().Length > 0)
                ChannelScene.Set(channel, scene, "phone");
            // Product-scene frames end here. They only update ChannelProduct and are not stored as
            // metrics, so they reach neither FunnelMonitor nor PlayLedger and do not refresh
            // online counts.
            if (string.Equals(scene.Trim(), "product", StringComparison.OrdinalIgnoreCase))
            {
                // The title prefers productName and falls back to productId; if both are blank,
                // the previous ChannelProduct entry stays.
                var title = JsStr(json, "productName").Trim();
                if (title.Length == 0)
                    title = JsStr(json, "productId").Trim();
                if (title.Length > 0)
                    ChannelProduct[channel] = (title, DateTime.UtcNow);
                return new { ok = true, channel, device, scene = "product", title };
            }
            // The storage key is the trimmed deviceId when present, else the channel. Two phones
            // on one channel therefore keep separate entries, which is why OnlineOf also matches
            // on the stored channel field.
            var handoffKey = device.Trim().Length > 0 ? device.Trim() : channel;
            var kind = json.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String
                ? (k.GetString() ?? "") : "";
            // This is an exact, case-sensitive comparison, so "Pad" is stored as ordinary metrics.
            if (kind == "pad")
            {
                // 那拍带 progress 的 metrics 常比 start toast 早到：别在此 PlayLedger 记「直播端」假数（线上误记）
                _padLatest[handoffKey] = text;
                _padAt[handoffKey] = DateTime.UtcNow;
                return new { ok = true, channel, device, kind };
            }
            // This replaces the previous text for the key outright; no history is kept here.
            _metricsLatest[handoffKey] = text;
            _metricsAt[handoffKey] = DateTime.UtcNow;
            // 按渠道粒度记生命点（start/问答/push/topstock；kind=pad 已 early-return，不入台账）
            FunnelMonitor.OnMetrics(handoffKey, channel, text);
            // FunnelMonitor receives both the device key and the channel, while PlayLedger is fed
            // by channel only.
            PlayLedger.RecordMetric(channel, text);
            return new { ok = true, channel, device };
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }

    /// <summary>
    /// 渠道当前在线人数（无在线信息返回 0）。手机 metrics 约每 3s 上报一次，用来判断渠道是否有人看。
    /// <para>扫 <b>所有</b> metrics key（常为 deviceId），而非只看 key == channel —— 后者在「设备视图」下会恒 0（BUG-151）</para>
    /// </summary>
    public static int OnlineOf(string channel)
    {
        // A blank channel returns 0 before any scan.
        if (string.IsNullOrWhiteSpace(channel)) return 0;
        var max = 0;
        try
        {
            // The snapshot only contains keys seen in the last 10 minutes, so a silent phone stops
            // counting after that.
            foreach (var kv in MetricsSnapshot())
            {
                if (kv.Value.ValueKind != JsonValueKind.Object) continue;
                // A key matches either by name (case-insensitive) or by its stored channel field;
                // for example key "dev-A" carrying channel "room1" counts for OnlineOf("room1").
                var match = string.Equals(kv.Key, channel, StringComparison.OrdinalIgnoreCase);
                if (!match && kv.Value.TryGetProperty("channel", out var ch)
                    && ch.ValueKind == JsonValueKind.String)
                    match = string.Equals(ch.GetString(), channel, StringComparison.OrdinalIgnoreCase);
                if (!match) continue;
                // A non-integer such as 3.5 makes GetInt32 throw; the outer catch then ends the
                // scan and returns the maximum found so far.
                if (kv.Value.TryGetProperty("online", out var o)
                    && o.ValueKind == JsonValueKind.Number)
                {
                    var n = o.GetInt32();
                    // The result is the maximum, not a sum: phones reporting 12 and 30 on one
                    // channel give 30.
                    if (n > max) max = n;
                }
            }
        }
        catch { }
        return max;
    }

    /// <summary>任一设备在线数（左下角全局灯 hasLive 用；不看渠道名匹配）</summary>
    public static int OnlineAny()
    {
        // Same scan as OnlineOf, but without the channel match.
        var max = 0;
        try
        {
            foreach (var kv in MetricsSnapshot())
            {
                if (kv.Value.ValueKind != JsonValueKind.Object) continue;
                if (kv.Value.TryGetProperty("online", out var o)
                    && o.ValueKind == JsonValueKind.Number)
                {
                    var n = o.GetInt32();
                    if (n > max) max = n;
                }
            }
        }
        catch { }
        return max;
    }

    /// <summary>
    /// Builds a case-insensitive map from key to parsed JSON over the union of full-metrics and pad
    /// keys, keeping only fresh ones.
    /// </summary>
    private static Dictionary<string, JsonElement> MetricsSnapshot()
    {
        var dict = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        var cutoff = DateTime.UtcNow.AddMinutes(-10);
        var keys = new HashSet<string>(_metricsLatest.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var k in _padLatest.Keys) keys.Add(k);
        foreach (var k in keys)
        {
            // && binds tighter than ||, so a key stays if either its metrics timestamp or its pad
            // timestamp is inside the 10-minute window.
            if (_metricsAt.TryGetValue(k, out var at) && at >= cutoff || _padAt.TryGetValue(k, out var pat) && pat >= cutoff)
            {
                // A pad-only key starts from "{}", so it appears with just the pad fields and
                // pad_ratio.
                var baseJson = _metricsLatest.TryGetValue(k, out var b) ? b : "{}";
                try
                {
                    // A parse failure drops only this key; the rest of the snapshot is still
                    // built.
                    dict[k] = JsonSerializer.Deserialize<JsonElement>(MergePad(k, baseJson));
                }
                catch { }
            }
        }
        return dict;
    }

    /// <summary>pad_* 是 metrics 里的只读镜像，顶层为准；设备视图在 id 层合并顶层（直连 / 渠道化扁平 JSON 都认）。</summary>
    private static string MergePad(string key, string metricsText)
    {
        // With no pad frame, the metrics text is returned unchanged.
        if (!_padLatest.TryGetValue(key, out var padJson)) return metricsText;
        // A pad frame older than 30 seconds is ignored, even though MetricsSnapshot keeps the key
        // for 10 minutes.
        if (_padAt.TryGetValue(key, out var at) && at < DateTime.UtcNow.AddSeconds(-30)) return metricsText;
        try
        {
            // Non-object metrics, such as an array, are replaced by an empty object so the pad
            // fields can still be written.
            if (System.Text.Json.Nodes.JsonNode.Parse(metricsText) is not System.Text.Json.Nodes.JsonObject m)
                m = new System.Text.Json.Nodes.JsonObject();
            if (System.Text.Json.Nodes.JsonNode.Parse(padJson) is not System.Text.Json.Nodes.JsonObject p)
                p = new System.Text.Json.Nodes.JsonObject();
            // Only these three fields are copied, and pad values override top-level ones.
            // DeepClone is needed because a JsonNode can belong to only one parent.
            foreach (var k in new[] { "pad_s", "live_s", "cont_s" })
            {
                if (p.TryGetPropertyValue(k, out var v) && v != null)
                    m[k] = v.DeepClone();
            }
            // A non-numeric pad_s or live_s makes GetValue throw, and the catch then returns the
            // plain metrics text.
            var pad = m["pad_s"]?.GetValue<double>() ?? 0;
            var live = m["live_s"]?.GetValue<double>() ?? 0;
            // For example, pad_s 30 and live_s 120 give 0.25. live_s 0 with pad_s above 0 gives
            // 1.0, and both 0 give 0.0.
            m["pad_ratio"] = live > 0 ? Math.Round(pad / live, 4) : (pad > 0 ? 1.0 : 0.0);
            return m.ToJsonString();
        }
        catch { return metricsText; }
    }

    // ============= 弹幕 =============

    /// <summary>GET /api/danmu/list  该渠道近期弹幕（PC 弹幕 tab 拉取用）。
    /// query: channel(可选 · 无则全渠道)、since(增量)、limit(默认 60)
    ///        → data[] 额外带 product(非空) 供直播女主跨渠道上下文</summary>
    private static object HandleDanmuList(string query)
    {
        var p = ParseQuery(query);
        var channel = (Q(p, "channel") ?? "").Trim();
        // A channel parameter that is present but blank also means all channels.
        var all = !p.ContainsKey("channel") || channel.Length == 0;  // 未传 channel = 全渠道
        // An unparsable or missing since becomes 0, so everything the service holds is eligible.
        long.TryParse(Q(p, "since"), out var since);
        var limit = ProductsPerPhone;
        // A failed TryParse sets limit to 0, hence the reset to ProductsPerPhone. A parsed 0 or
        // negative value is passed through as is.
        if (!int.TryParse(Q(p, "limit"), out limit)) limit = ProductsPerPhone;

        try
        {
            return all ? ConsoleService.DanmuListAll(since, limit) : ConsoleService.DanmuList(channel, since, limit);
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }

    // ============= 问答台账（去重问题话术 + 质量信号）=============

    private static void QaInit()
    {
        // The flag is set before StudioState and LoadQa run, so a concurrent caller returns at
        // once without waiting for the load, and a failed init is not retried.
        lock (QaLock)
        {
            if (_qaInit) return;
            _qaInit = true;
        }
        try
        {
            // Registers SnapshotQa under "qa" so StudioState can serialize the ledger. Errors here
            // are swallowed and LoadQa still runs.
            StudioState.Init();
            StudioState.Register("qa", SnapshotQa);
        }
        catch { }
        LoadQa();
    }

    /// <summary>
    /// Returns the LiveOn flag as is.
    /// </summary>
    private static bool ReadLiveOn()
    {
        return LiveOn;
    }

    static object SnapshotQa()
    {
        // The output shape {channel: {rev, items:[{t,n,a,h,done}]}} is exactly what LoadQa reads
        // back.
        var chans = new Dictionary<string, object>();
        (string ch, QaBucket b)[] snap;
        // Only the key/bucket pairs are copied under the lock; the per-item projection happens
        // afterward.
        lock (QaLock) snap = QaChannels.Select(kv => (kv.Key, kv.Value)).ToArray();
        foreach (var (ch, b) in snap)
        {
            var items = new List<object>(b.Items.Count);
            foreach (var it in b.Items)
                items.Add(new { t = it.T, n = it.N, a = it.A, h = it.H, done = it.Done });
            chans[ch] = new { rev = b.Rev, items };
        }
        return chans;
    }

    private static void LoadQa()
    {
        try
        {
            // Anything other than a JSON object leaves QaChannels as it is.
            var el = StudioState.Get("qa");
            if (el is not { ValueKind: JsonValueKind.Object } root) return;
            // The map is built outside the lock and then swapped in under it, replacing every
            // channel currently held. This is why QaInit must run before any upload is stored.
            var map = new Dictionary<string, QaBucket>(StringComparer.Ordinal);
            foreach (var p in root.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.Object) continue;
                var b = new QaBucket();
                // A missing rev leaves the bucket's default.
                if (p.Value.TryGetProperty("rev", out var rv)) b.Rev = JsLong(rv);
                if (p.Value.TryGetProperty("items", out var its) && its.ValueKind == JsonValueKind.Array)
                    foreach (var it in its.EnumerateArray())
                        if (it.ValueKind == JsonValueKind.Object)
                            b.Items.Add(ReadQaItem(it));
                map[p.Name] = b;
            }
            lock (QaLock)
            {
                QaChannels.Clear();
                foreach (var kv in map) QaChannels[kv.Key] = kv.Value;
            }
        }
        catch { }
    }

    private static QaItem ReadQaItem(JsonElement it)
    {
        // A tag outside the IsQaHit set is reset to "", so only recognised tags survive loading or
        // upload.
        var h = JsStr(it, "h").Trim();
        if (!IsQaHit(h)) h = "";
        return new QaItem
        {
            T = JsStr(it, "t").Trim(),
            N = JsStr(it, "n"),
            A = JsLong(it, "a"),
            H = h,
            Done = it.TryGetProperty("done", out var d) && d.ValueKind == JsonValueKind.True,
        };
    }

    /// <summary>
    /// An empty tag counts as valid.
    /// </summary>
    private static bool IsQaHit(string h)
        => h.Length == 0 || h == "store" || h == "product" || h == "common" || h == "ai" || h == "none";

    /// <summary>
    /// Only store, product and common count as covered; ai, none and empty stay uncovered in
    /// HandleQaList.
    /// </summary>
    private static bool IsQaCovered(string h)
        => h is "store" or "product" or "common";

    /// <summary>
    /// Strips the listed punctuation and whitespace from both ends only; for example "~包邮吗?!"
    /// becomes "包邮吗", while inner characters stay.
    /// </summary>
    private static string QaKey(string? t)
        => (t ?? "").Trim().Trim(' ', '\t', '？', '?', '。', '.', '！', '!', '~');

    /// <summary>POST /api/qa/upload  手机渠道台账快照 → 按渠道覆盖（只写 qa.json）</summary>
    private static object HandleQaUpload(byte[] body)
    {
        try
        {
            // Loading first keeps LoadQa from later wiping a bucket stored by this upload.
            QaInit();
            var json = JsonSerializer.Deserialize<JsonElement>(body is { Length: > 0 } ? Encoding.UTF8.GetString(body) : "{}");
            var channel = JsStr(json, "channel").Trim();
            if (channel.Length == 0) channel = "default";
            // day is only used in the log line.
            var day = JsStr(json, "day").Trim();
            long rev = JsLong(json, "rev");
            // A missing or non-positive rev becomes the current Unix milliseconds.
            if (rev <= 0) rev = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var items = new List<QaItem>();
            if (json.TryGetProperty("items", out var itsEl) && itsEl.ValueKind == JsonValueKind.Array)
                foreach (var it in itsEl.EnumerateArray())
                    if (it.ValueKind == JsonValueKind.Object)
                    {
                        var qi = ReadQaItem(it);
                        // Items with blank text are dropped before the QaItemsMax cap, so the cap
                        // counts kept items only.
                        if (qi.T.Length == 0) continue;
                        items.Add(qi);
                        if (items.Count >= QaItemsMax) break;
                    }
            // Sorted by A, largest first.
            items.Sort((x, y) => y.A.CompareTo(x.A));
            lock (QaLock)
            {
                // An older rev is rejected and the stored state is reported with skipped=true; an
                // equal rev is accepted and replaces the bucket.
                if (QaChannels.TryGetValue(channel, out var existing) && existing.Rev > rev)
                    return new { ok = true, channel, rev = existing.Rev, count = existing.Items.Count, skipped = true };
                // 迁移 h「未命中」→「需人工」时：手机上报未必带 done，必须沿用已标 done，
                // 否则员工点「★ 清除」后一拍 live 快照就把旗清掉（线上「清除不生效」根因）
                if (QaChannels.TryGetValue(channel, out var prev))
                {
                    // The done flag is carried over by matching text plus A, joined with a NUL; if
                    // either changes, the item loses the flag.
                    var doneKeys = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var o in prev.Items)
                        if (o.Done) doneKeys.Add(o.T + "\0" + o.A);
                    foreach (var ni in items)
                        if (doneKeys.Contains(ni.T + "\0" + ni.A)) ni.Done = true;
                }
                // The whole bucket is replaced, so items missing from this upload disappear.
                QaChannels[channel] = new QaBucket { Rev = rev, Items = items };
            }
            // Marking dirty queues the "qa" snapshot for StudioState; it happens outside the lock.
            StudioState.MarkDirty("qa");
            LogService.Info("问答台账上行 " + channel + " · " + items.Count + " 条 · " + day);
            return new { ok = true, channel, rev, count = items.Count };
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }

    /// <summary>
    /// GET /api/qa/list  AI 视角（兼容旧 PC 扁平字段）。<br/>
    /// <paramref name="query"/> 传 <c>channel=key</c> 时<b>只返回该 key 自己的台账</b> ——
    /// 人工回复页的本地推导<b>必须按渠道</b>（与手机页一致）。放开成全量会让
    /// PC「当前照样在」把别的渠道的 ai 条目对比出「已录入」（线上 BUG-215）。<br/>
    /// 未命中（需人工）按 norm 聚合。
    /// </summary>
    private static object HandleQaList(string query)
    {
        try
        {
            QaInit();
            var q = ParseQuery(query);
            // The channel filter is case-insensitive, so "Room1" and "room1" both select a stored
            // "room1".
            var wantCh = (Q(q, "channel") ?? "").Trim();
            var scoped = wantCh.Length > 0;
            var all = new List<QaItem>();
            // The reported rev is the largest among the included buckets, and 0 when none match.
            long maxRev = 0;
            lock (QaLock)
            {
                foreach (var kv in QaChannels)
                {
                    if (scoped && !string.Equals(kv.Key, wantCh, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (kv.Value.Rev > maxRev) maxRev = kv.Value.Rev;
                    all.AddRange(kv.Value.Items);
                }
            }
            // Items from all included channels are merged into one list by A, largest first.
            all.Sort((x, y) => y.A.CompareTo(x.A));
            var items = new List<object>(all.Count);
            var freq = new Dictionary<string, int>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var x in all)
            {
                items.Add(new { t = x.T, n = x.N, a = x.A, h = x.H, done = x.Done });
                // Every item goes into items, but only items that are not done and not covered
                // feed the frequency count.
                if (x.Done || IsQaCovered(x.H)) continue;
                var key = QaKey(x.T);
                if (key.Length == 0) continue;
                // Counting uses the normalised key, so "包邮吗？" and "包邮吗" add up to 2 under "包邮吗";
                // order records first appearance.
                if (freq.TryGetValue(key, out var c)) freq[key] = c + 1;
                else { freq[key] = 1; order.Add(key); }
            }
            // Sorted by count descending, with ties broken by ordinal text, and capped at
            // QaUncoveredMax.
            var uncovered = order
                .Select(k => new { q = k, c = freq[k] })
                .OrderByDescending(x => x.c)
                .ThenBy(x => x.q, StringComparer.Ordinal)
                .Take(QaUncoveredMax)
                .ToList();
            return new { ok = true, channel = wantCh, rev = maxRev, items, uncovered };
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }

    /// <summary>POST /api/qa/done  员工标已回答 {channel?,t,done}（按 norm 匹配；channel 空则全渠道）</summary>
    private static object HandleQaDone(byte[] body)
    {
        try
        {
            QaInit();
            var json = JsonSerializer.Deserialize<JsonElement>(body is { Length: > 0 } ? Encoding.UTF8.GetString(body) : "{}");
            var channel = JsStr(json, "channel").Trim();
            var t = JsStr(json, "t").Trim();
            if (t.Length == 0) return new { ok = false, message = "t 为空" };
            // done defaults to true; only an explicit JSON false clears the flag.
            var done = !json.TryGetProperty("done", out var dv) || dv.ValueKind != JsonValueKind.False;
            var key = QaKey(t);
            var touched = 0;
            lock (QaLock)
            {
                foreach (var kv in QaChannels)
                {
                    // 与 HandleQaList 对称：传 channel 时只标该渠道，防一次点 ✓ 清掉别的渠道的未覆盖话（BUG-216 隐患③）
                    if (channel.Length > 0 && !string.Equals(kv.Key, channel, StringComparison.OrdinalIgnoreCase))
                        continue;
                    foreach (var it in kv.Value.Items)
                    {
                        // Items already in the target state are skipped, so a repeated click
                        // reports touched=0 and marks nothing dirty.
                        if (it.Done == done) continue;
                        // Matching is by normalised text only, so every copy of that question in
                        // scope flips, whatever its A.
                        if (QaKey(it.T) != key) continue;
                        it.Done = done;
                        touched++;
                    }
                }
            }
            if (touched > 0) StudioState.MarkDirty("qa");
            return new { ok = true, touched };
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }

    /// <summary>
    /// 工作台「清除上传数据」走这里（/api/sync/push · deleted[]）。
    /// 只清声明要删的行；不碰 publish/unpublish/publish_all/unpublish_all。
    /// </summary>
    private static object HandleSyncPush(byte[] body)
    {
        try
        {
            var json = JsonSerializer.Deserialize<JsonElement>(body is { Length: > 0 } ? Encoding.UTF8.GetString(body) : "{}");
            var deleted = 0;
            if (json.TryGetProperty("deleted", out var del) && del.ValueKind == JsonValueKind.Array)
            {
                // A connection is opened only when a deleted array is present.
                using var conn = AppDb.Open();
                foreach (var item in del.EnumerateArray())
                {
                    var table = item.TryGetProperty("table", out var tv) && tv.ValueKind == JsonValueKind.String
                        ? (tv.GetString() ?? "") : "";
                    // A non-numeric id makes GetInt64 throw, and the catch returns ok=false; a
                    // missing id becomes 0.
                    var id = item.TryGetProperty("id", out var iv) ? iv.GetInt64() : 0;
                    // The table name is interpolated into SQL only after it equals one of four
                    // literal names, and anything else is skipped; the id is bound as a parameter.
                    if (table == "scripts" || table == "knowledge" || table == "categories" || table == "reports")
                    {
                        using var c = conn.CreateCommand();
                        c.CommandText = $"DELETE FROM {table} WHERE id=$id";
                        c.Parameters.AddWithValue("$id", id);
                        // deleted sums the affected rows, so an id with no matching row adds 0.
                        deleted += c.ExecuteNonQuery();
                    }
                }
            }
            return new { ok = true, deleted };
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }

    /// <summary>手机决策流水线判定播 quizId 时下发的"立刻播第 id 条"。
    /// 上行 越快越好 —— PC 收到就 lince/EmployeePlay，不排队。</summary>
    private static object HandlePlay(byte[] body)
    {
        try
        {
            var json = JsonSerializer.Deserialize<JsonElement>(body is { Length: > 0 } ? Encoding.UTF8.GetString(body) : "{}");
            // The id must be a JSON string; a numeric id is treated as empty and rejected.
            var id = json.TryGetProperty("id", out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
            if (id.Length == 0) return new { ok = false, message = "id 为空" };
            // deviceId takes precedence over device.
            var dev = Str(json, "deviceId");
            if (dev.Length == 0) dev = Str(json, "device");
            // The result is read dynamically through ok and error; if those members are absent,
            // the runtime binder throws and the catch returns ok=false.
            dynamic played = NotifyPlay(id, Str(json, "channel"), dev);
            if (!played.ok) return new { ok = false, message = (string)played.error };
            // 顺手下这一手的「口播主题」—— 否则节奏队列里的 expect 可能还留着上一轮的主题。
            // 没带就不动，免得旧手机误伤。
            var theme = Str(json, "theme");
            object? rhythm = null;
            // The rhythm key comes from RhythmKeyOf, which can fall back to key or channel when no
            // device is given.
            if (theme.Length > 0)
                rhythm = RhythmDirector.NoteSpoken(RhythmKeyOf(json), theme);
            // rhythm is included in the response only when a theme was noted.
            return rhythm != null
                ? (object)new { ok = true, enqueued = LivePhones(), rhythm }
                : new { ok = true, enqueued = LivePhones() };
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }

    /// <summary>这一帧是冲哪一路来的。多路齐播时各跑各的拍，绝不能串。</summary>
    private static string RhythmKeyOf(JsonElement json)
    {
        // Precedence is deviceId, then device, then key, then channel; all blank gives "".
        var d = Str(json, "deviceId");
        if (d.Length == 0) d = Str(json, "device");
        if (d.Length > 0) return d;
        var k = Str(json, "key");
        if (k.Length > 0) return k;
        return Str(json, "channel");
    }

    /// <summary>
    /// Short alias so the play and rhythm handlers read fields the same way as the rest of the
    /// file.
    /// </summary>
    private static string Str(JsonElement json, string name) => JsStr(json, name);

    /// <summary>
    /// 手机节奏上行。PC 这边的 RhythmDirector 是节奏的唯一定拍者 ——
    /// 混流拼不了、文本跨节点延迟 5–15s、手机自己也靠不住，所以口播主题、
    /// 口播/卡片核对、有没有动这三样都送过来。
    /// 必须带 deviceId / device / key / channel 其中一个，写进哪一路是它说了算的。
    /// </summary>
    private static object HandleRhythmNote(byte[] body)
    {
        try
        {
            var json = JsonSerializer.Deserialize<JsonElement>(body is { Length: > 0 } ? Encoding.UTF8.GetString(body) : "{}");
            // A blank key is rejected before any RhythmDirector call.
            var key = RhythmKeyOf(json);
            if (key.Length == 0) return new { ok = false, message = "缺 key（哪一路：deviceId / device / key / channel 至少给一个）" };
            // action is trimmed and lowercased, so " Spoken " is accepted.
            switch (Str(json, "action").Trim().ToLowerInvariant())
            {
                case "spoken": return RhythmDirector.NoteSpoken(key, Str(json, "theme"));
                case "card":   return RhythmDirector.NoteCard(key);
                case "issued":
                    // 下发的是口播 → 方向键归零（口播回合仍由人定拍）；演示/卡片保持给方向键
                    return RhythmDirector.NoteIssued(key, Str(json, "kind"));
                case "reset":  return RhythmDirector.ResetRound(key);
                default: return new { ok = false, message = "action 只能是 spoken / card / issued / reset" };
            }
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }

    /// <summary>手机按 seq 轮询控制队列（连播 / 跳题 / 历史 URL 推屏 · 可选 channel / device 过滤）。
    /// 队列里带着发出它的那台手机的 IP。任何一段都不省：① 往回关 =
    /// 读到三个占位值（channel / since / device 会缺）② 老版本/测试工具
    /// read() 期间切了 WebSocket = 下发没 JSON.stringify = msgEvent 直出
    /// 字符串层的 json.seq。三条都能让 clearCache 整条丢链 = 手机端缓存不清（BUG-162）。</summary>
    private static object HandleControl(string query, string ip)
    {
        var p = ParseQuery(query);
        // An unparsable since becomes 0, so every item inside the 120-second window is returned.
        long.TryParse(Q(p, "since"), out var since);
        var channel = (Q(p, "channel") ?? "").Trim();
        var device = (Q(p, "device") ?? "").Trim();
        // These diagnostics update on every poll, before any filtering.
        Interlocked.Increment(ref _ctrlPolls);
        _lastCtrlAt = DateTime.UtcNow;
        _lastCtrlDev = device;
        _lastCtrlCh = channel;
        _lastCtrlSince = Q(p, "since") ?? "";   // 保留手机端原始值（NaN/负数等非法 since 排查用）
        // 一台手机一条心跳（ip ↔ 渠道）：这是 cache_clear 判「渠道有没有变」的依据
        // 标签：手机自报当前状态（live / reconnecting / offline）。管理台据此区分真断了和 TCP 重连 gap
        var tag = (Q(p, "tag") ?? "").Trim();
        if (tag.Length > 0)
        {
            // The key is the channel, else the device, else "_".
            var tk = channel.Length > 0 ? channel : (device.Length > 0 ? device : "_");
            ChannelTag[tk] = (tag, DateTime.UtcNow);
            // Pruning runs only above 64 entries and removes entries older than 300 seconds.
            if (ChannelTag.Count > 64)
                foreach (var a in ChannelTag)
                    if (a.Value.at < DateTime.UtcNow.AddSeconds(-300)) ChannelTag.TryRemove(a.Key, out _);
        }
        // 商品名：手机推流时自报（?product=），PC 记下来供管理台显示
        var prod = (Q(p, "product") ?? "").Trim();
        if (prod.Length > 0)
        {
            var pk = channel.Length > 0 ? channel : (device.Length > 0 ? device : "_");
            ChannelProduct[pk] = (prod, DateTime.UtcNow);
        }
        // 拍节奏：推流短连接可能没上过一次 metrics.json，但节奏必须实时。这里顺手收进来
        var beat = (Q(p, "beat") ?? "").Trim();
        // beat_left is read first and beatLeft is the fallback.
        var left = (Q(p, "beat_left") ?? Q(p, "beatLeft") ?? "").Trim();   // 下划线+驼峰都收，手机实测有塌缩
        if (beat.Length > 0 || left.Length > 0)
        {
            // An unparsable beat gives 0, and an unparsable or non-positive left gives 0; for
            // example beat "3" with beat_left "-1" stores (3, 0).
            int.TryParse(beat, out var bn);
            double.TryParse(left, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var bl);
            var bk = channel.Length > 0 ? channel : (device.Length > 0 ? device : "_");
            ChannelBeat[bk] = (bn, bl > 0 ? bl : 0, DateTime.UtcNow);
        }
        // Polls without a channel skip all IP, device and phone registration.
        if (channel.Length > 0)
        {
            // 记到 IP（主键）+ 设备 ID（价 · 设备视图必须能清这个设备自己那份缓存）
            if (ip.Length > 0 && ip != "127.0.0.1" && ip != "::1")
            {
                ControlChannels[ip] = (channel, DateTime.UtcNow);
                _lastCtrlIp = ip;
            }
            if (device.Length > 0)
                ControlChannels[device] = (channel, DateTime.UtcNow);
            // 手机记录：设备 ID + 渠道 + IP。清缓存记录的 = 设备 ID（闸门据此
            // 判「管哪些设备」）；开播就绪度记录要管「同渠道几台没开播」，
            // 只认 IP 的话它自己派出去的设备 ID 等会是空集，就绪度永远 true
            if (device.Length > 0 && device != "unknown")
            {
                // A device id of "unknown" is not given a phone record.
                var pr = PhoneRecs.GetOrAdd(device, k => new PhoneRec { Dev = k });
                pr.Ch = channel; pr.At = DateTime.UtcNow;
                // 心跳别抹掉 IP（这里多数调用不带 ip 参数，IP 只在第一条幂等记录上有）
                if (ip.Length > 0 && ip != "127.0.0.1" && ip != "::1") pr.Ip = ip;
                if (PhoneRecs.Count > 64)
                    foreach (var a in PhoneRecs)
                        if (a.Value.At < DateTime.UtcNow.AddSeconds(-300)) PhoneRecs.TryRemove(a.Key, out _);
            }
            if (ControlChannels.Count > 64)
                foreach (var a in ControlChannels)
                    if (a.Value.at < DateTime.UtcNow.AddSeconds(-300)) ControlChannels.TryRemove(a.Key, out _);
        }
        PruneControlQueue();
        var roughChannel = channel;
        var rough = new List<object>();
        // TryRemove consumes the pending flag, so each pending entry yields one cache_clear.
        var needClearFromRecovery = device.Length > 0 && DevClearPendingAt.TryRemove(device, out _);
        var cutoffRough = DateTime.UtcNow.AddSeconds(-120);
        foreach (var it in ControlQueue)
        {
            // An item is returned only when its seq is strictly greater than since and it is at
            // most 120 seconds old.
            if (it.Seq <= since || it.At <= cutoffRough) continue;
            // A device-targeted item is skipped only when both sides name a device and they
            // differ, so a poll without a device still receives it.
            if (it.TargetDev.Length > 0 && device.Length > 0 && it.TargetDev != device) continue;
            // Items without a channel go to every channel; they are skipped only when both
            // channels are set and differ.
            if (roughChannel.Length > 0 && it.Channel.Length > 0
                && it.Channel != roughChannel) continue;
            // Channel-less items omit the channel field entirely.
            rough.Add(it.Channel.Length <= 0
                ? new { seq = it.Seq, kind = it.Kind, id = it.Id, url = it.Url, track = it.Track, nick = it.Nick, question = it.Question, visual = it.Visual, beat = it.Beat, reason = it.Reason }
                : (object)new { seq = it.Seq, kind = it.Kind, id = it.Id, url = it.Url, channel = it.Channel, track = it.Track, nick = it.Nick, question = it.Question, visual = it.Visual, beat = it.Beat, reason = it.Reason });
        }
        if (needClearFromRecovery)
        {
            Interlocked.Increment(ref _cacheClearSent);
            // cache_clear reuses the current _seq rather than taking a new one, and carries an
            // empty channel.
            rough.Add(new
            {
                seq = _seq, kind = "cache_clear", id = "", url = "",
                channel = "", track = "",
                visual = "", beat = 0, reason = "offline_reconnect",
                at = DateTime.Now.ToString("HH:mm:ss"),
            });
            try { LogService.Info("断联回连 → 清缓存：" + device + "（断联 ≥ " + OfflineClearSec + " 秒）"); }
            catch { }
        }

        // The current _seq is returned so the phone can pass it back as since on its next poll.
        return new { ok = true, seq = _seq, data = rough };
    }

}
