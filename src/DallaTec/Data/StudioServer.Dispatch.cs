/*
 * Routes one HTTP request, already parsed into method, path, query, body and Range header, to the
 * handler for that route. Routes are tested from top to bottom. The first match writes a complete
 * reply to the stream and returns, so order matters wherever a prefix test could catch a longer
 * path listed later. Nearly every route answers 200 and puts an ok flag in the JSON, even when the
 * work failed; only the local-only guard (403) and the final fall-through (404) use other status
 * codes. Several async service calls are waited on synchronously, so the connection's thread stays
 * busy until they finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DallaTec.Data;

public static partial class StudioServer
{
   /// <summary>
   /// range holds the request's Range header text and is passed only to the ambience audio proxy
   /// and the media preview. body can be empty, and several JSON routes answer an empty body with
   /// an ok=false reply instead of parsing it.
   /// </summary>
   private static void Dispatch(NetworkStream stream, TcpClient client,
                               string method, string path, string query, byte[] body, string range)
   {
       // This guard runs before any method test, so both GET and POST on the issue path get 403
       // from a non-loopback peer. The later GET and POST issue routes are therefore only reached
       // from the local machine.
       if (path == "/api/studio/issue" && !IsLoopbackClient(client))
       {
           WriteJson(stream, 403, "Forbidden", new { ok = false, err = "local_only",
               hint = "统一发放只允许工作台本机读写" });
           return;
       }
       if (method == "GET" && path == "/api/studio/ping")
       {
           // ping 来本机 → 记对端 IP
           var peer = ((IPEndPoint?)client.Client.RemoteEndPoint)?.Address?.ToString() ?? "";
           // An empty address (no remote endpoint) is not recorded. Each ping overwrites that
           // peer's timestamp with the current UTC time, so the map keeps one entry per IP.
           if (peer.Length > 0) PhonePings[peer] = DateTime.UtcNow;
           // Pruning runs only once the map holds more than 32 peers, and it drops entries older
           // than 60 seconds. With 40 entries of which 10 are stale, 30 remain; if all 40 are
           // fresh, none are removed, so 32 is not a hard cap.
           if (PhonePings.Count > 32)
               foreach (var kv in PhonePings)
               {
                   if (kv.Value < DateTime.UtcNow.AddSeconds(-60)) PhonePings.TryRemove(kv.Key, out _);
               }
           // Returns the same identity fields as /healthz plus the audio count; unlike /healthz,
           // this route also records the caller.
           WriteJson(stream, 200, "OK",
               new { ok = true, name = Name, version = Version, port = _port, audio = AudioCount() });
           return;
       }
       if (method == "GET" && path == "/state")
       {
           // RememberPlayerPort reads the query before the state payload is built, so a player
           // that polls /state is registered again on every poll.
           RememberPlayerPort(query);
           WriteJson(stream, 200, "OK", StatePayload(query));
           return;
       }

       // ---- 渠道编排：设备↔渠道（多渠道直播）----
       if (method == "GET" && path == "/api/studio/channel/lane")
       {
           var q = ParseQuery(query);
           // ResolveLane can return null when no lane matches, and the reply turns that into "".
           // The channel and device are echoed back trimmed, with a missing query value shown as
           // "".
           var lane = ResolveLane(Q(q, "channel"), Q(q, "device"));
           WriteJson(stream, 200, "OK", new
           {
               ok = true,
               lane = lane ?? "",
               channel = (Q(q, "channel") ?? "").Trim(),
               device = (Q(q, "device") ?? "").Trim()
           });
           return;
       }
       if (method == "POST" && path == "/api/studio/channel/lane")
       {
           // The raw body goes straight to HandleLaneAssign, which does its own parsing and builds
           // its own result.
           WriteJson(stream, 200, "OK", HandleLaneAssign(body));
           return;
       }
       if (method == "GET" && path == "/_zalmetix/hello")
       {
           // GET hello answers with this node's own card, while POST /api/studio/compute/hello
           // further down registers a remote node.
           WriteJson(stream, 200, "OK", ComputePeers.HelloCard());
           return;
       }

       // ---- 管线产品队列 ----
       if (method == "POST" && path == "/api/studio/pipeline/run")
       {
           // Parse errors and any exception from the pipeline run become a 200 reply with ok=false
           // and the exception message, so callers must check ok, not the status code.
           try
           {
               object r;
               if (body.Length == 0)
                   r = new { ok = false, err = "空 body" };
               else
               {
                   using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(body));
                   // Blocks until the async pipeline run completes. The using declaration keeps
                   // the JsonDocument alive for the whole wait, so RootElement stays valid while
                   // it is in use.
                   r = PipelineRunAsync(doc.RootElement).GetAwaiter().GetResult();
               }
               WriteJson(stream, 200, "OK", r);
           }
           catch (Exception e) { WriteJson(stream, 200, "OK", new { ok = false, err = e.Message }); }
           return;
       }

       // ---- 话术系统 ----
       if (method == "POST" && path == "/api/studio/script/generate")
       {
           // Builds a script-generation job from the editor's request, filling gaps in stages.
           // Attributes come from the body, or from product cards when the body has none, with
           // brand fields layered on top. Tenant, industry and store come from workspace settings.
           // Source lines come from the best list, then the first list, then style lines, then
           // local official lines.
           try
           {
               object r;
               if (body.Length == 0)
                   r = new { ok = false, err = "空 body" };
               else
               {
                   using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(body));
                   var root = doc.RootElement;
                   var tenant = GetStr(root, "tenant"); var industry = GetStr(root, "industry");
                   var store = GetStr(root, "store"); var product = GetStr(root, "product");
                   // The product name is passed as productId's default and "1" as version's.
                   var productId = GetStr(root, "productId", product); var version = GetStr(root, "version", "1");
                   // A lottery link is rejected before anything is queued. The early return still
                   // disposes the JsonDocument, and the reply is ok=false with status 200, like
                   // the other failures.
                   if (ProductReconcile.IsLotteryLink(product))
                   {
                       WriteJson(stream, 200, "OK",
                           new { ok = false, err = "直播福袋链接不是正常售卖链接，不能生成话术" });
                       return;
                   }
                   var role = GetStr(root, "role", "主播"); var voice = GetStr(root, "voice");
                   // A blank or whitespace-only voice is replaced with a fixed default voice name;
                   // role gets its default through GetStr instead.
                   if (voice.Trim().Length == 0) voice = "雪野";
                   // 5 is passed as the default. The cast truncates toward zero, so a per of 2.9
                   // becomes 2.
                   int per = (int)GetNum(root, "per", 5);
                   var ps = ParseOfficialScriptLines(root, "productScriptBest");
                   var psFirst = ParseOfficialScriptLines(root, "productScriptFirst");
                   // 商品属性（编辑器里逐产品改过的那份；没有就回落产品卡）
                   var attrs = new Dictionary<string, string>();
                   // Only an object-valued attrs field is read. String values are used as they
                   // are, and other kinds keep their raw JSON text, so the number 500 becomes
                   // "500"; values that come out blank are skipped.
                   if (root.TryGetProperty("attrs", out var aEl) && aEl.ValueKind == JsonValueKind.Object)
                       foreach (var pp in aEl.EnumerateObject())
                       {
                           var v = pp.Value.ValueKind == JsonValueKind.String ? pp.Value.GetString() : pp.Value.ToString();
                           if (!string.IsNullOrWhiteSpace(v)) attrs[pp.Name] = v!;
                       }
                   // Product-card attributes are used only when the body supplied none, so a
                   // single editor attribute shuts out every card attribute.
                   if (attrs.Count == 0) attrs = ProductAttrsFromCards(product, productId);
                   // 当下直播的「品牌 / 门店背调」（编辑器送来的那份）
                   JsonElement brandEl = default;
                   // hbs reads the captured brandEl, which is assigned only by the TryGetProperty
                   // below. It is called only after that succeeds with an object, so it never
                   // reads the default element.
                   void hbs(string label, string key)
                   {
                       if (brandEl.TryGetProperty(key, out var bv) && bv.ValueKind == JsonValueKind.String)
                       {
                           var bs = (bv.GetString() ?? "").Trim();
                           // Non-empty brand values overwrite any attribute with the same label,
                           // so the live brand's name wins over one sent in attrs.
                           if (bs.Length > 0) attrs[label] = bs;
                       }
                   }
                   if (root.TryGetProperty("brand", out brandEl) && brandEl.ValueKind == JsonValueKind.Object)
                   {
                       hbs("品牌名", "brand");
                       hbs("门店数", "stores");
                       hbs("好评榜", "ranking");
                       hbs("城市", "city");
                       hbs("提货方式", "pickup");
                       hbs("售后承诺", "aftersale");
                       hbs("品牌故事", "story");
                   }
                   // These calls run whether or not a brand object was sent, each pairing an
                   // attribute label with a workspace setting key.
                   AddBrandAttr(attrs, "品牌名", "brand_name");
                   AddBrandAttr(attrs, "一句话定位", "brand_slogan");
                   AddBrandAttr(attrs, "主推品类", "brand_cats");
                   AddBrandAttr(attrs, "门店区域", "brand_region");
                   AddBrandAttr(attrs, "品牌故事", "brand_story");
                   AddBrandAttr(attrs, "口播口径", "brand_tone");
                   // Empty tenant, industry and store are filled from the same setting keys that
                   // feed the brand name, category and region attributes above.
                   if (tenant.Length == 0) tenant = WorkspaceService.GetSetting("brand_name", "");
                   if (industry.Length == 0) industry = WorkspaceService.GetSetting("brand_cats", "");
                   if (store.Length == 0) store = WorkspaceService.GetSetting("brand_region", "");
                   // When the body carried no official lines, the product's saved style lines
                   // become the best list, each wrapped with only its text set.
                   if (ps.Count == 0 && psFirst.Count == 0)
                   {
                       var styleLines = AiScriptService.StyleLinesOf(product);
                       if (styleLines.Count > 0)
                           ps = styleLines.Select(t => new OfficialScriptLine { text = t }).ToList();
                   }
                   // 话术库为空时的最后兜底：按当前商品抽本地官方话术
                   if (ps.Count == 0 && psFirst.Count == 0)
                   {
                       // This is the last fallback when both lists are still empty: local official
                       // lines for this product, capped at QaUncoveredMax.
                       var localTexts = AiScriptService.LocalOfficialLines(product, QaUncoveredMax);
                       if (localTexts.Count > 0)
                           ps = localTexts;
                   }
                   // The best list wins. The first list is used only when best is empty, and the
                   // fallback queue only when both are empty. Whatever each call returns is stored
                   // as the reply as it is.
                   if (ps.Count > 0)
                       r = AiScriptService.QueueOfficialBestAsync(
                           ps, tenant, industry, store, product, version, role, voice, per, productId, attrs);
                   else if (psFirst.Count > 0)
                       r = AiScriptService.QueueOfficialBestAsync(
                           psFirst, tenant, industry, store, product, version, role, voice, per, productId, attrs);
                   else
                       r = AiScriptService.QueueFallbackAsync(
                           tenant, industry, store, product, version, role, voice, per, productId, attrs);
               }
               // Malformed JSON and other exceptions skip this write and go to the catch below,
               // which sends ok=false instead.
               WriteJson(stream, 200, "OK", r);
           }
           catch (Exception e) { WriteJson(stream, 200, "OK", new { ok = false, err = e.Message }); }
           return;
       }
       if (method == "POST" && path == "/api/studio/script/mark")
       {
           // 仅做「重音标记」：返回每句结构化 segments + 三项累计（改动句数 / 已有标记句数 / 标记总数）。
           object mk;
           try
           {
               if (body.Length == 0) mk = new { ok = false, err = "空 body" };
               else
               {
                   using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(body));
                   var root = doc.RootElement;
                   var outSegs = new List<object>();
                   // Three running totals: segments whose output differs from their input,
                   // segments carrying at least one tag, and the sum of all tags.
                   int nModified = 0, nHave = 0, totTags = 0;
                   // A missing or non-array segments field yields ok=true with an empty list and
                   // all counts at zero.
                   if (root.TryGetProperty("segments", out var sEl) && sEl.ValueKind == JsonValueKind.Array)
                   {
                       foreach (var segEl in sEl.EnumerateArray())
                       {
                           var id = GetStr(segEl, "id");
                           var raw = GetStr(segEl, "text");
                           // Normalize gets int.MaxValue as its limit, so no length cap applies
                           // here. EnsureTag then works on the normalized text.
                           var norm = EmotionMarkup.Normalize(raw, int.MaxValue);
                           var marked = EmotionMarkup.EnsureTag(norm);
                           int cnt = EmotionMarkup.CountTags(marked);
                           // modified compares the final text with the raw input, not with the
                           // normalized text, so a segment changed only by normalization still
                           // counts as modified.
                           bool modified = !string.Equals(marked, raw, StringComparison.Ordinal);
                           if (modified) nModified++;
                           if (cnt > 0) nHave++;
                           totTags += cnt;
                           // Example: three segments where two change and they end with 1, 2 and 2
                           // tags give total 3, modified 2, had 3, totalTags 5.
                           outSegs.Add(new { id, marked, tags = cnt, modified });
                       }
                   }
                   mk = new { ok = true, segments = outSegs,
                              total = outSegs.Count, modified = nModified, had = nHave, totalTags = totTags };
               }
           }
           catch (Exception ex) { mk = new { ok = false, err = "重音标记失败：" + ex.Message }; }
           // Both the success object and the prefixed error object go out through this single
           // write after the try.
           WriteJson(stream, 200, "OK", mk);
           return;
       }
       if (method == "POST" && path == "/api/studio/script/style")
       {
           object r;
           try
           {
               if (body.Length == 0)
                   r = new { ok = false, err = "空 body" };
               else
               {
                   using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(body));
                   var root = doc.RootElement;
                   var lines = new List<string>();
                   // segments takes precedence. When it is an array, lines is never read, even if
                   // segments is empty. Entries are trimmed, and blank ones are dropped.
                   if (root.TryGetProperty("segments", out var sEl) && sEl.ValueKind == JsonValueKind.Array)
                   {
                       foreach (var segEl in sEl.EnumerateArray())
                       {
                           var t = GetStr(segEl, "text").Trim();
                           if (t.Length > 0) lines.Add(t);
                       }
                   }
                   else if (root.TryGetProperty("lines", out var lEl) && lEl.ValueKind == JsonValueKind.Array)
                   {
                       foreach (var le in lEl.EnumerateArray())
                       {
                           // Non-string entries in lines become "" and are then dropped.
                           var t = (le.ValueKind == JsonValueKind.String ? le.GetString()! : "").Trim();
                           if (t.Length > 0) lines.Add(t);
                       }
                   }
                   // product and version are read from the root of the body, and "1" is passed as
                   // version's default.
                   r = AiScriptService.SaveStyleVersion(
                       GetStr(root, "product"), GetStr(root, "version", "1"), lines);
               }
           }
           catch (Exception e) { r = new { ok = false, err = "保存风格版本失败：" + e.Message }; }
           WriteJson(stream, 200, "OK", r);
           return;
       }

       // 把话术参考发到 NAS
       if (method == "POST" && path == "/api/studio/script/reference")
       {
           object r;
           try
           {
               if (body.Length == 0) { r = new { ok = false, err = "空 body" }; }
               else
               {
                   using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(body));
                   var root = doc.RootElement;
                   var lines = new List<string>();
                   // Lines are collected by the same rules as the style route: the segments array
                   // first, else the lines array, trimmed, with blanks dropped.
                   if (root.TryGetProperty("segments", out var sEl) && sEl.ValueKind == JsonValueKind.Array)
                       foreach (var segEl in sEl.EnumerateArray())
                       { var t = GetStr(segEl, "text").Trim(); if (t.Length > 0) lines.Add(t); }
                   else if (root.TryGetProperty("lines", out var lEl) && lEl.ValueKind == JsonValueKind.Array)
                       foreach (var le in lEl.EnumerateArray())
                       { var t = (le.ValueKind == JsonValueKind.String ? le.GetString()! : "").Trim(); if (t.Length > 0) lines.Add(t); }
                   // tenant, industry and store fall back to the same workspace settings as the
                   // generate route. role is given a default here, but voice is not.
                   var tn = GetStr(root, "tenant"); var tIn = GetStr(root, "industry"); var tSt = GetStr(root, "store");
                   if (tn.Length == 0) tn = WorkspaceService.GetSetting("brand_name", "");
                   if (tIn.Length == 0) tIn = WorkspaceService.GetSetting("brand_cats", "");
                   if (tSt.Length == 0) tSt = WorkspaceService.GetSetting("brand_region", "");
                   r = AiScriptService.PostNasReference(tn, tIn, tSt,
                       GetStr(root, "product"), GetStr(root, "productId"), GetStr(root, "version", "1"),
                       GetStr(root, "role", "主播"), GetStr(root, "voice"), lines);
               }
           }
           catch (Exception e) { r = new { ok = false, err = "发 NAS 参考失败：" + e.Message }; }
           WriteJson(stream, 200, "OK", r);
           return;
       }
       // 按 租户/行业/门店/商品/版本 查 NAS 参考包
       if (method == "GET" && path == "/api/studio/script/reference")
       {
           // Each missing query value is passed as "". Unlike the POST, version gets no "1"
           // default here.
           var q = ParseQuery(query);
           WriteJson(stream, 200, "OK", AiScriptService.GetNasReference(
               Q(q, "tenant") ?? "", Q(q, "industry") ?? "", Q(q, "store") ?? "",
               Q(q, "product") ?? "", Q(q, "productId") ?? "", Q(q, "version") ?? ""));
           return;
       }
       if (method == "GET" && path == "/api/studio/script/style")
       {
           var q = ParseQuery(query);
           WriteJson(stream, 200, "OK", AiScriptService.GetStyleVersionInfo(Q(q, "product") ?? ""));
           return;
       }
       if (method == "GET" && path == "/api/studio/ai/keystate")
       {
           // The reply says only whether a non-blank key exists; the key itself is not included.
           WriteJson(stream, 200, "OK", new
           {
               ok = true,
               hasLocalKey = !string.IsNullOrWhiteSpace(AiScriptService.GetKey()),
           });
           return;
       }
       // AI key 自测（POST 可带 key 体）
       if ((method == "GET" || method == "POST") && path == "/api/studio/ai/test")
       {
           string testKey = "";
           try
           {
               // The body is parsed from its raw bytes. A parse error, a non-object root or a
               // non-string key is swallowed and leaves testKey empty, so the test still runs.
               if (body != null && body.Length > 0)
               {
                   using var doc = JsonDocument.Parse(body);
                   if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("key", out var kEl))
                       testKey = kEl.GetString() ?? "";
               }
           }
           catch { }
           // Blocks until the async key test finishes, then writes its result object unchanged.
           object tr = AiScriptService.TestAsync(testKey).GetAwaiter().GetResult();
           WriteJson(stream, 200, "OK", tr);
           return;
       }
       if (method == "GET" && path == "/api/studio/script/status")
       {
           // 编辑器按「当前产品」询问话术包状态
           var q = ParseQuery(query);
           // Every missing query value becomes "", so QueryScriptStatus always receives non-null
           // strings.
           var pid = Q(q, "productId") ?? "";
           var pname = Q(q, "product") ?? "";
           var tenant = Q(q, "tenant") ?? "";
           var role = Q(q, "role") ?? "";
           var voice = Q(q, "voice") ?? "";
           var ver = Q(q, "version") ?? "";
           WriteJson(stream, 200, "OK", AiScriptService.QueryScriptStatus(pid, pname, tenant, role, voice, ver));
           return;
       }

       if (method == "GET" && path == "/api/studio/script/order")
       {
           var q = ParseQuery(query);
           // A dir chosen by the caller is used only for a loopback client with a non-empty value.
           // Every other caller gets the audio folder under the data directory.
           var dir = IsLoopbackClient(client) && q.TryGetValue("dir", out var dd) && dd.Length > 0 ? dd
                     : Path.Combine(AppDb.DataDir, "audio");
           // An absent or unparsable limit keeps 800. Any integer that parses, including 0 or a
           // negative number, is passed on unchanged.
           int limit = q.TryGetValue("limit", out var lim) && int.TryParse(lim, out var ln) ? ln : 800;
           WriteJson(stream, 200, "OK", ScriptOrder.Preview(dir, limit));
           return;
       }
       if (method == "GET" && path == "/api/studio/script/selftest")
       {
           WriteJson(stream, 200, "OK", ScriptOrder.SelfTest());
           return;
       }

       if (method == "GET" && path == "/api/studio/framework")
       {
           WriteJson(stream, 200, "OK", FrameworkService.Status());
           return;
       }
       // 选品指挥：当前一届预览
       if (method == "GET" && path == "/api/studio/conductor/round")
       {
           var q = ParseQuery(query);
           int audience = 0;
           // int.TryParse writes 0 to audience on failure, which matches its starting value, so a
           // bad audience value acts as 0.
           if (q.TryGetValue("audience", out var audEl)) int.TryParse(audEl, out audience);
           string channel = q.TryGetValue("channel", out var chEl) ? chEl : "";
           WriteJson(stream, 200, "OK", ConductorService.CurrentForWorkbench(audience, channel));
           return;
       }
       // POST 起一届：body = {audience, last_ids, channel}
       if (method == "POST" && path == "/api/studio/conductor/next")
       {
           object r;
           try
           {
               // This route reports failures under the key "error", not "err", as do the warm and
               // update routes.
               if (body.Length == 0) r = new { ok = false, error = "空 body：要 {audience, last_ids}" };
               else
               {
                   using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(body));
                   var cfg = doc.RootElement;
                   int audience = 0;
                   // audience accepts a JSON number or a numeric string. A number outside the
                   // Int32 range or an unparsable string leaves 0, and other value kinds are
                   // ignored.
                   if (cfg.TryGetProperty("audience", out var audEl))
                   {
                       // 容错：audience 可能是数字或数字字符串
                       if (audEl.ValueKind == JsonValueKind.Number && audEl.TryGetInt32(out var a)) audience = a;
                       else if (audEl.ValueKind == JsonValueKind.String) int.TryParse(audEl.GetString(), out audience);
                   }
                   var lastIds = new List<string>();
                   // Only string ids are kept, in their original order.
                   if (cfg.TryGetProperty("last_ids", out var ids) && ids.ValueKind == JsonValueKind.Array)
                       foreach (var i in ids.EnumerateArray())
                           if (i.ValueKind == JsonValueKind.String) lastIds.Add(i.GetString() ?? "");
                   string channel = "";
                   // channel stays "" unless the field is a JSON string.
                   if (cfg.TryGetProperty("channel", out var chEl) && chEl.ValueKind == JsonValueKind.String)
                       channel = chEl.GetString() ?? "";
                   r = ConductorService.NextForWorkbench(audience, lastIds, channel);
               }
           }
           catch (Exception e) { r = new { ok = false, error = e.Message }; }
           WriteJson(stream, 200, "OK", r);
           return;
       }
       if (method == "GET" && path == "/api/studio/conductor/warm")
       {
           var q = ParseQuery(query);
           int audience = 0;
           if (q.TryGetValue("audience", out var audEl)) int.TryParse(audEl, out audience);
           string channel = q.TryGetValue("channel", out var chEl) ? chEl : "";
           object pr;
           // Exceptions from warming are caught and reported as ok=false instead of escaping
           // Dispatch.
           try { pr = ConductorService.WarmForWorkbench(audience, channel); }
           catch (Exception e) { pr = new { ok = false, error = e.Message }; }
           WriteJson(stream, 200, "OK", pr);
           return;
       }
       // 本机计算节点登记簿
       if (method == "GET" && path == "/api/studio/compute/list")
       {
           WriteJson(stream, 200, "OK", ComputePeers.Snapshot());
           return;
       }
       if (method == "POST" && path == "/api/studio/active-danmu/once")
       {
           object r;
           // Triggers one pass of the active danmu service; any exception becomes ok=false with
           // its message.
           try { r = ActiveDanmuService.Once(); }
           catch (Exception e) { r = new { ok = false, err = e.Message }; }
           WriteJson(stream, 200, "OK", r);
           return;
       }
       if (method == "GET" && path == "/api/studio/active-danmu")
       {
           WriteJson(stream, 200, "OK", ActiveDanmuService.Status());
           return;
       }
       if (method == "GET" && path == "/api/studio/status")
       {
           WriteJson(stream, 200, "OK", Status());
           return;
       }
       if (method == "GET" && path == "/api/studio/update/status")
       {
           WriteJson(stream, 200, "OK", UpdateService.Status());
           return;
       }
       if (method == "GET" && path == "/api/studio/update/check")
       {
           object r;
           try
           {
               // CheckAsync(true) is waited on synchronously. The reply carries the status read
               // after the check, so it reflects the check's outcome.
               var changed = UpdateService.CheckAsync(true).GetAwaiter().GetResult();
               r = new { ok = true, changed, status = UpdateService.Status() };
           }
           catch (Exception e) { r = new { ok = false, error = e.Message }; }
           WriteJson(stream, 200, "OK", r);
           return;
       }
       if (method == "GET" && path == "/api/studio/selfcheck")
       {
           WriteJson(stream, 200, "OK", SelfCheck());
           return;
       }
       if (method == "POST" && path == "/api/studio/update/apply")
       {
           object r;
           try
           {
               // An empty string from ApplyAsync means success, and any other text is the error;
               // ok is derived from that string alone.
               var err = UpdateService.ApplyAsync(null, CancellationToken.None).GetAwaiter().GetResult();
               r = new { ok = err == "", error = err };
               if (err == "")
               {
                   // The exit runs in the background after a 750 ms delay, which leaves time for
                   // the reply below to be written before the process ends with code 0. On
                   // failure, no exit is scheduled.
                   _ = Task.Run(async () => { await Task.Delay(750); Environment.Exit(0); });
               }
           }
           catch (Exception e) { r = new { ok = false, error = e.Message }; }
           WriteJson(stream, 200, "OK", r);
           return;
       }

       // ---- 直播态 ----
       if (method == "GET" && path == "/api/studio/onair")
       {
           WriteJson(stream, 200, "OK", OnAir());
           return;
       }
       if (method == "GET" && path == "/api/studio/cache/state")
       {
           // A snapshot of cache counters. The clear counter is read with Interlocked.Read, so the
           // 64-bit value is read atomically even while other threads increment it.
           WriteJson(stream, 200, "OK", new
           {
               ok = true,
               live = ReadLiveOn(),
               idleClearSec = OfflineClearSec,
               offlineSec = PhoneWindowSec,
               clearSent = Interlocked.Read(ref _cacheClearSent),
               devClearPending = DevClearPendingAt.Count,
               phonesLive = LivePhones()
           });
           return;
       }
       if (method == "GET" && path == "/api/studio/cache/local")
       {
           WriteJson(stream, 200, "OK", LocalCacheStat());
           return;
       }
       if (method == "POST" && path == "/api/studio/cache/local/clear")
       {
           var q = ParseQuery(query);
           // reason defaults to "manual" and is trimmed after that, so a reason made only of
           // spaces becomes "" rather than "manual".
           WriteJson(stream, 200, "OK", LocalCacheClear((Q(q, "reason") ?? "manual").Trim()));
           return;
       }
       // 一键清设备缓存
       if (method == "POST" && path == "/api/studio/cache/clear")
       {
           var q = ParseQuery(query);
           // reason follows the same rule as the local clear. Missing channel and device are
           // passed as "" for PushCacheClear to interpret.
           var reason = (Q(q, "reason") ?? "manual").Trim();
           var channel = Q(q, "channel") ?? "";
           var device = Q(q, "device") ?? "";
           WriteJson(stream, 200, "OK", PushCacheClear(reason, channel, device));
           return;
       }

       // ---- 同步 ----
       if (method == "GET" && path == "/api/studio/sync/rev")
       {
           WriteJson(stream, 200, "OK", new { ok = true, rev = SyncRev() });
           return;
       }
       if (method == "GET" && path == "/api/studio/sync/state")
       {
           // state and pull share BuildSync; the boolean passed is the only difference between
           // them.
           WriteJson(stream, 200, "OK", BuildSync(false));
           return;
       }
       if (method == "GET" && path == "/api/studio/sync/pull")
       {
           WriteJson(stream, 200, "OK", BuildSync(true));
           return;
       }
       if (method == "GET" && path == "/api/studio/pack/status")
       {
           WriteJson(stream, 200, "OK", PackSyncService.LocalStateSummary());
           return;
       }
       if (method == "POST" && path == "/api/studio/pack/submit")
       {
           object r;
           try
           {
               // An absent or empty body is parsed as "{}", so SubmitFromArgs gets an empty object
               // instead of a parse failure.
               using var doc = JsonDocument.Parse(body == null || body.Length == 0 ? Encoding.UTF8.GetBytes("{}") : body);
               r = PackSyncService.SubmitFromArgs(doc.RootElement);
           }
           catch (Exception e) { r = new { ok = false, err = "E_BAD_JSON", detail = e.Message }; }
           // Any exception, including one thrown inside SubmitFromArgs, is reported with the
           // E_BAD_JSON code and its message.
           WriteJson(stream, 200, "OK", r);
           return;
       }
       if (method == "POST" && path == "/api/studio/org/login")
       {
           // username and password are read only when the parsed body is an object; otherwise both
           // are passed as "".
           var b = MediaJson(body);
           WriteJson(stream, 200, "OK", OrgService.Login(
               b.ValueKind == JsonValueKind.Object && b.TryGetProperty("username", out var u) ? u.GetString() ?? "" : "",
               b.ValueKind == JsonValueKind.Object && b.TryGetProperty("password", out var p) ? p.GetString() ?? "" : ""));
           return;
       }
       if (method == "GET" && path == "/api/studio/org/state")
       {
           WriteJson(stream, 200, "OK", OrgService.State());
           return;
       }
       if (method == "POST" && path == "/api/studio/org/sync")
       {
           WriteJson(stream, 200, "OK", OrgService.Sync());
           return;
       }
       if (method == "POST" && path == "/api/studio/org/unbind")
       {
           WriteJson(stream, 200, "OK", OrgService.Unbind());
           return;
       }
       // ---- 品牌信息 ----
       // /api/studio/brand：返回内存里的 BrandInfo
       if (method == "GET" && path == "/api/studio/brand")
       {
           var bi = BrandProvider.Current;
           var full = BuildInfo.Id;                                 // id+sid
           // Cuts BuildInfo.Id at the first '+', so "1234+ab" gives "1234". Because the test is
           // plus > 0, an id with no '+' or one that starts with '+' is used whole.
           var plus = full.IndexOf('+');
           var num = plus > 0 ? full[..plus] : full;                // 纯 id（抹掉 +sid 尾巴）
           WriteJson(stream, 200, "OK", new {
               ok = true,
               agentId = bi.AgentId,
               brandName = bi.BrandName,
               appName = bi.AppName,
               product = bi.Product,
               company = bi.Company,
               primaryColor = bi.PrimaryColor,
               channel = bi.Channel,
               sid = BuildInfo.ShortId,
               buildId = num
           });
           return;
       }
       // Only loopback clients reach this route, because the guard at the top of Dispatch has
       // already answered everyone else with 403.
       if (method == "GET" && path == "/api/studio/issue") { WriteJson(stream, 200, "OK", IssuePayload()); return; }

       // ---- 热包仓库 ----
       if (method == "GET" && (path == "/api/studio/warm/catalog" || path == "/api/studio/warm/manifest"))
       {
           // catalog and manifest are two paths to the same local catalog.
           WriteJson(stream, 200, "OK", WarmPackCache.LocalCatalog());
           return;
       }
       if (method == "POST" && path == "/api/studio/warm/prewarm")
       {
           // Queues a prewarm with both arguments null and replies at once, without waiting for
           // the prewarm to run.
           WarmPackCache.QueuePrewarm(null, null);
           WriteJson(stream, 200, "OK", new { ok = true, queued = true });
           return;
       }
       if (method == "GET" && path == "/api/studio/warm/file")
       {
           var q = ParseQuery(query);
           // A missing key is passed as "", and ServeWarmFile writes the whole reply itself.
           ServeWarmFile(stream, q.TryGetValue("key", out var qk) ? qk : "");
           return;
       }
       // 直链形：/api/studio/warm/file/{key}
       if (method == "GET" && path.StartsWith("/api/studio/warm/file/", StringComparison.Ordinal))
       {
           // The key is the rest of the path after the prefix, taken as it is. The exact
           // query-string form above is tested first.
           ServeWarmFile(stream, path.Substring("/api/studio/warm/file/".Length));
           return;
       }
       // This route must stay above the general /api/studio/audio/ prefix route, which would
       // otherwise also catch temp-audio paths.
       if (method == "GET" && path.StartsWith("/api/studio/audio/tmp/", StringComparison.Ordinal))
       {
           ServeTempAudio(stream, path);
           return;
       }
       if (method == "GET" && path == "/api/studio/ambience/now")
       {
           // Forwards the query to the matching ambience path and writes that JSON back to the
           // caller.
           ProxyAmbienceJson(stream, "/ambience/now", query);
           return;
       }
       if (method == "GET" && path == "/api/studio/ambience/pool")
       {
           ProxyAmbienceJson(stream, "/ambience/pool", query);
           return;
       }
       if (method == "GET" && path.StartsWith("/api/studio/ambience/audio/", StringComparison.Ordinal))
       {
           // The rest of the path, the query and the Range header are forwarded together, so range
           // requests reach the ambience source.
           ProxyAmbienceAudio(stream, path.Substring("/api/studio/ambience/audio/".Length), query, range);
           return;
       }
       if (method == "GET" && path.StartsWith("/api/studio/audio/", StringComparison.Ordinal))
       {
           // Catches every other GET under /api/studio/audio/. The POST upload route is not
           // affected, because this test checks the method.
           ServeAudio(stream, path);
           return;
       }
       if (method == "GET" && path.StartsWith("/api/studio/video/", StringComparison.Ordinal))
       {
           StreamVideo(stream, path);
           return;
       }
       // 计算节点：对端报到
       if (method == "POST" && path == "/api/studio/compute/hello")
       {
           // The peer address comes from the socket, not the body, and is passed with the body's
           // root to ComputePeers.Hello.
           var peer = ((System.Net.IPEndPoint?)client.Client.RemoteEndPoint)?.Address?.ToString() ?? "";
           object r;
           try
           {
               if (body.Length == 0) r = new { ok = false, err = "空 body" };
               else
                   using (var doc = JsonDocument.Parse(Encoding.UTF8.GetString(body)))
                       r = ComputePeers.Hello(doc.RootElement, peer, 0);
           }
           catch (Exception e) { r = new { ok = false, err = e.Message }; }
           WriteJson(stream, 200, "OK", r);
           return;
       }
       // 计算节点：扫本机网段
       if (method == "POST" && path == "/api/studio/compute/scan")
       {
           WriteJson(stream, 200, "OK", ComputePeers.ScanStart());
           return;
       }
       if (method == "POST" && path == "/api/studio/audio/upload")
       {
           WriteJson(stream, 200, "OK", HandleAudioUpload(query, body));
           return;
       }
       // 浏览器端错误上报
       if (method == "POST" && path == "/api/studio/report/upload") { WriteJson(stream, 200, "OK", HandleReportUpload(body)); return; }
       if (method == "POST" && path == "/api/studio/sync/push")
       {
           WriteJson(stream, 200, "OK", HandleSyncPush(body));
           return;
       }
       // Only loopback clients reach this save, for the same reason as the GET issue route.
       if (method == "POST" && path == "/api/studio/issue")
       {
           WriteJson(stream, 200, "OK", HandleIssueSave(body));
           return;
       }
       // 播出
       if (method == "POST" && path == "/api/studio/play")
       {
           WriteJson(stream, 200, "OK", HandlePlay(body));
           return;
       }
       // ---- 播放器拉起/关停 ----
       if (method == "POST" && path == "/api/studio/player/launch")
       {
           // Player launch and stop take their parameters from the query string, not the body.
           WriteJson(stream, 200, "OK", PlayerLaunch(query));
           return;
       }
       if (method == "POST" && path == "/api/studio/player/stop")
       {
           WriteJson(stream, 200, "OK", PlayerStop(query));
           return;
       }
       if (method == "GET" && path == "/api/studio/player/procs")
       {
           WriteJson(stream, 200, "OK", PlayerProcList());
           return;
       }
       // ---- 素材上传 ----
       if (method == "POST" && path == "/api/studio/media/pick") { WriteJson(stream, 200, "OK", MediaPick(body)); return; }
       if (method == "POST" && path == "/api/studio/media/probe")
       {
           WriteJson(stream, 200, "OK", MediaProbePaths(body));
           return;
       }
       if (method == "POST" && path == "/api/studio/media/import")
       {
           WriteJson(stream, 200, "OK", MediaImport(body));
           return;
       }
       if (method == "POST" && path == "/api/studio/media/upload")
       {
           WriteJson(stream, 200, "OK", MediaUpload(query, body));
           return;
       }
       if (method == "POST" && path == "/api/studio/media/product")
       {
           WriteJson(stream, 200, "OK", MediaProduct(body));
           return;
       }
       if (method == "POST" && path == "/api/studio/media/ensure")
       {
           WriteJson(stream, 200, "OK", MediaEnsure(body));
           return;
       }
       if (method == "POST" && path == "/api/studio/media/ab") { WriteJson(stream, 200, "OK", MediaAb(body)); return; }
       if (method == "POST" && path == "/api/studio/media/clear")
       {
           WriteJson(stream, 200, "OK", MediaClear(body));
           return;
       }
       if (method == "POST" && path == "/api/studio/media/delete") { WriteJson(stream, 200, "OK", MediaDelete(body)); return; }
       if (method == "POST" && path == "/api/studio/media/rename") { WriteJson(stream, 200, "OK", MediaRename(body)); return; }
       if (method == "GET" && path == "/api/studio/media/state")
       {
           var q = ParseQuery(query);
           var lane = ResolveLane((Q(q, "channel") ?? "").Trim(), Q(q, "device"));
           // ??= applies only when ResolveLane returns null. The lane then falls back to "C1" only
           // when at most one channel is live; with two or more it becomes "".
           lane ??= LiveChannels().Count <= 1 ? "C1" : "";   // 兜底仅单渠道
           WriteJson(stream, 200, "OK", MediaState(lane));
           return;
       }
       // ---- 媒体库 ----
       if (method == "GET" && path == "/api/studio/media/library")
       {
           var q = ParseQuery(query);
           // channel, device and productId are passed through without a default, so any of them
           // can be null here.
           WriteJson(stream, 200, "OK", MediaLibrary(Q(q, "channel"), Q(q, "device"), Q(q, "productId")));
           return;
       }
       if (method == "POST" && path == "/api/studio/media/ref")
       {
           WriteJson(stream, 200, "OK", MediaRefAdd(body));
           return;
       }
       if (method == "POST" && path == "/api/studio/media/ref/remove") { WriteJson(stream, 200, "OK", MediaRefRemove(body)); return; }
       if (method == "GET" && path == "/api/studio/media/refs")
       {
           var q = ParseQuery(query);
           WriteJson(stream, 200, "OK", MediaRefs(Q(q, "channel"), Q(q, "device"), Q(q, "productId")));
           return;
       }
       if (method == "POST" && path == "/api/studio/media/ref/rename") { WriteJson(stream, 200, "OK", MediaRefRename(body)); return; }
       if (method == "POST" && path == "/api/studio/media/ref/order") { WriteJson(stream, 200, "OK", MediaRefReorder(body)); return; }
       if (method == "GET" && path == "/api/studio/media/files")
       {
           var q = ParseQuery(query);
           WriteJson(stream, 200, "OK", MediaFiles(Q(q, "channel"), Q(q, "device"), Q(q, "productId"), Q(q, "dir")));
           return;
       }
       if (method == "POST" && path == "/api/studio/media/src")
       {
           WriteJson(stream, 200, "OK", MediaSrcSet(body));
           return;
       }
       if (method == "GET" && path == "/api/studio/media/meta")
       {
           var q = ParseQuery(query);
           WriteJson(stream, 200, "OK", MediaMeta(Q(q, "p")));
           return;
       }
       if (method == "GET" && path == "/api/studio/media/thumb")
       {
           var q = ParseQuery(query);
           // Thumbnail and preview write their own reply to the stream instead of going through
           // WriteJson.
           MediaThumb(stream, Q(q, "p"));
           return;
       }
       // 预览画面：直接流文件 bytes（支持 Range）
       if (method == "GET" && path == "/api/studio/media/preview")
       {
           var q = ParseQuery(query);
           // The Range header is forwarded, so the preview handler can answer partial requests for
           // the file.
           MediaPreview(stream, Q(q, "p"), range);
           return;
       }
       if (method == "POST" && path == "/api/studio/media/upload/init")
       {
           WriteJson(stream, 200, "OK", MediaUploadInit(body));
           return;
       }
       // init reads only the body, while chunk and finish get the query string, so whatever
       // identifies an upload must be sent in the query for those two steps.
       if (method == "POST" && path == "/api/studio/media/upload/chunk")
       {
           WriteJson(stream, 200, "OK", MediaUploadChunk(query, body));
           return;
       }
       if (method == "POST" && path == "/api/studio/media/upload/finish")
       {
           WriteJson(stream, 200, "OK", MediaUploadFinish(query));
           return;
       }
       if (method == "POST" && path == "/api/studio/danmu/upload") { WriteJson(stream, 200, "OK", HandleDanmuUpload(body)); return; }
       if (method == "POST" && path == "/api/studio/announce") { WriteJson(stream, 200, "OK", HandleAnnounceUpload(body)); return; }
       // online and viewers are two paths to the same count upload.
       if (method == "POST" && (path == "/api/studio/online" || path == "/api/studio/viewers")) { WriteJson(stream, 200, "OK", HandleOnlineCountUpload(body)); return; }

       // 商品上传（no_side=1 时不触发预热）
       if (method == "POST" && path == "/api/studio/product/upload")
       {
           // no_side is found by a substring test on the raw query, not by parsing it, so
           // "no_side=1" anywhere in the query string counts.
           bool noSide = query.IndexOf("no_side=1", StringComparison.Ordinal) >= 0;
           var up = HandleProductUpload(body, noSide);
           if (!noSide)
           {
               // A prewarm failure is swallowed, so the upload result is still returned.
               try { WarmPackCache.QueuePrewarm(null, "product"); } catch { }
           }
           WriteJson(stream, 200, "OK", up);
           return;
       }
       if (method == "POST" && path == "/api/studio/product/save")
       {
           // dry is detected with the same raw-substring test.
           bool dry = query.IndexOf("dry=1", StringComparison.Ordinal) >= 0;
           WriteJson(stream, 200, "OK", HandleProductSave(body, dry));
           return;
       }
       if (method == "GET" && path == "/api/studio/product/check")
       {
           WriteJson(stream, 200, "OK", AlignmentForSync());
           return;
       }
       if (method == "GET" && path == "/api/studio/product/list")
       {
           WriteJson(stream, 200, "OK", HandleProductList());
           return;
       }
       if (method == "GET" && path == "/api/studio/product/download")
       {
           WriteJson(stream, 200, "OK", HandleWorkbenchProductDownload());
           return;
       }
       if (method == "GET" && path == "/api/studio/product/reconcile")
       { // 只读诊断
           WriteJson(stream, 200, "OK", ProductReconcile.Status());
           return;
       }
       if (method == "POST" && path == "/api/studio/product/reconcile")
       { // 手动跑一次（dry=1 不落盘）
           var dry = query.IndexOf("dry=1", StringComparison.Ordinal) >= 0;
           // Run's first argument is true unless dry=1 is present, so a dry run skips writing.
           WriteJson(stream, 200, "OK", ProductReconcile.Run(!dry, "manual"));
           return;
       }
       if (method == "GET" && path == "/api/studio/danmu/list")
       {
           WriteJson(stream, 200, "OK", HandleDanmuList(query));
           return;
       }
       // ---- 体验指标 ----
       if (method == "POST" && path == "/api/studio/metrics/upload")
       {
           WriteJson(stream, 200, "OK", HandleMetricsUpload(body));
           return;
       }
       if (method == "POST" && path == "/api/studio/rhythm/note")
       {
           WriteJson(stream, 200, "OK", HandleRhythmNote(body));
           return;
       }
       if (method == "POST" && path == "/api/studio/qa/upload")
       {
           WriteJson(stream, 200, "OK", HandleQaUpload(body));
           return;
       }
       if (method == "GET" && path == "/api/studio/qa/list")
       {
           WriteJson(stream, 200, "OK", HandleQaList(query));
           return;
       }
       if (method == "POST" && path == "/api/studio/qa/done")
       {
           WriteJson(stream, 200, "OK", HandleQaDone(body));
           return;
       }
       if (method == "GET" && path == "/api/studio/metrics/latest")
       {
           WriteJson(stream, 200, "OK", new { ok = true, snapshot = MetricsSnapshot() });
           return;
       }
       // ---- 选品指挥：抽届预览 ----
       if (method == "GET" && path == "/api/studio/conductor/draw")
       {
           var q = ParseQuery(query);
           // A present but unparsable n is set to 0 by TryParse rather than kept at 20, and the
           // same applies to the other integers parsed this way below. channel defaults to
           // "dryrun".
           int n = 20; if (q.TryGetValue("n", out var nEl)) int.TryParse(nEl, out n);
           int aud = 0; if (q.TryGetValue("audience", out var audEl)) int.TryParse(audEl, out aud);
           string ch = q.TryGetValue("channel", out var chEl) ? chEl : "dryrun";
           WriteJson(stream, 200, "OK", ConductorService.DrawDryRun(n, aud, ch));
           return;
       }
       // 评分分组统计
       if (method == "GET" && path == "/api/studio/score/groups")
       {
           var q = ParseQuery(query);
           q.TryGetValue("channel", out var gc);
           q.TryGetValue("from", out var gf);
           q.TryGetValue("to", out var gto);
           // The defaults 5 and 3 apply only when a key is absent; a present but bad value becomes
           // 0.
           int minSamples = 5; if (q.TryGetValue("min_samples", out var msEl)) int.TryParse(msEl, out minSamples);
           int minPlays = 3; if (q.TryGetValue("min_plays", out var mpEl)) int.TryParse(mpEl, out minPlays);
           WriteJson(stream, 200, "OK", ScoreService.Groups(gc ?? "", gf ?? "", gto ?? "", minSamples, minPlays));
           return;
       }
       // 内容权重台账
       if (method == "GET" && path == "/api/studio/weight/list")
       {
           var q = ParseQuery(query);
           q.TryGetValue("channel", out var wc);
           WriteJson(stream, 200, "OK", WeightService.List(wc ?? ""));
           return;
       }
       // 抽届模拟
       if (method == "GET" && path == "/api/studio/weight/simulate")
       {
           var q = ParseQuery(query);
           int n = 1000; if (q.TryGetValue("n", out var nEl)) int.TryParse(nEl, out n);
           // An absent seed gives 42, but an unparsable one gives 0. explore, by contrast, keeps
           // 0.2 on a bad value, because it is assigned only after a parse that uses the invariant
           // culture, so "0.3" always means three tenths.
           int seed = 42; if (q.TryGetValue("seed", out var sEl)) int.TryParse(sEl, out seed);
           double explore = 0.2;
           if (q.TryGetValue("explore", out var exEl) && double.TryParse(exEl, System.Globalization.NumberStyles.Any,
                   System.Globalization.CultureInfo.InvariantCulture, out var exv)) explore = exv;
           q.TryGetValue("channel", out var wmc);
           WriteJson(stream, 200, "OK", WeightService.Simulate(n, seed, wmc ?? "", explore));
           return;
       }
       // 鲜度计划
       if (method == "GET" && path == "/api/studio/freshness/plan")
       {
           var q = ParseQuery(query);
           // ratio follows the same pattern as explore: it stays 0.2 unless the value parses with
           // the invariant culture.
           double ratio = 0.2; if (q.TryGetValue("ratio", out var rEl) && double.TryParse(rEl, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var rv)) ratio = rv;
           WriteJson(stream, 200, "OK", FreshnessService.Plan(ratio, true));
           return;
       }
       // 回执对账
       if (method == "POST" && path == "/api/studio/play/ack")
       {
           // The raw body goes to PlayLedger.Ack, which parses it and builds the reply.
           WriteJson(stream, 200, "OK", PlayLedger.Ack(body));
           return;
       }
       // 体验指标曲线数据
       if (method == "GET" && path == "/api/studio/metrics/series")
       {
           var q = ParseQuery(query);
           q.TryGetValue("from", out var sf);
           q.TryGetValue("to", out var st);
           q.TryGetValue("channel", out var sc);
           // limit is 2000 when absent; an unparsable value becomes 0.
           int limit = 2000; if (q.TryGetValue("limit", out var lEl)) int.TryParse(lEl, out limit);
           WriteJson(stream, 200, "OK", PlayLedger.Series(sf ?? "", st ?? "", sc ?? "", limit));
           return;
       }
       // The caller's IP address is passed to HandleControl along with the query.
       if (method == "GET" && path == "/api/studio/control") { var p = ((IPEndPoint?)client.Client.RemoteEndPoint)?.Address?.ToString() ?? ""; WriteJson(stream, 200, "OK", HandleControl(query, p)); return; }
       if (method == "GET" && (path == "/" || path == "/p" || path == "/pair" || path == "/index.html"))
       {
           // The pairing page is served on four paths and marked no-store, so browsers fetch it
           // fresh each time.
           WriteBytes(stream, 200, "OK", Encoding.UTF8.GetBytes(PairPage.Render(Name, ProductVersion())), "text/html", "Cache-Control: no-store\r\n");
           return;
       }
       if (method == "GET" && path == "/healthz")
       {
           // Reports the same identity fields as ping, but does not record the caller.
           WriteJson(stream, 200, "OK", new { ok = true, name = Name, version = Version, port = _port, phonesOnline = PhonesOnline() });
           return;
       }
       // Anything that matched no route ends here with 404, including an unknown method on a known
       // path.
       WriteJson(stream, 404, "Not Found", new { ok = false, err = "not found" });
   }
}
