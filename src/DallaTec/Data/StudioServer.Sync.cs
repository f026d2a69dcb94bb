/*
 * Builds what the studio server sends to clients: enabled categories with their scripts, knowledge
 * rows, active stores and referenced audio, plus stored issue settings and a host-managed AI key.
 * BuildSync reads the database over one connection and records which audio paths the kept scripts
 * use. It then scans the audio folder and lists only those files. HandleIssueSave stores issue
 * JSON wrapped with rev and updatedAt; IssueForSync strips secret fields for sync, while
 * IssuePayload adds the encrypted key. Both first call SyncSysKeyRev, which bumps a stored
 * revision when the key node's fingerprint changes, and report at least that revision.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data;

public static partial class StudioServer
{
    // —— 数据下发：只含 enabled 的产品线；音频附 SHA-1，full 时附下载地址。
    static object BuildSync(bool full)
    {
        // Holds only categories that pass the enabled check, in grp, sort, id order; each one
        // becomes an entry in the payload.
        var cat = new List<object>();
        var catName = new Dictionary<long, string>();     // id → 产品线名，供脚本挂载用
        // Maps a normalized audio relative path to the category name of a script using it; the
        // later directory scan keeps only files found here, comparing paths case-insensitively.
        // When two scripts share one file, the one with the later id sets the name.
        var lineByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var scripts = new List<object>();
        var knowledge = new List<object>();
        var stores = new List<object>();
        using (var conn = AppDb.Open())
        {
            using (var c = conn.CreateCommand())
            {
                // COALESCE turns a missing enabled value into 1, so rows with no flag count as
                // enabled.
                c.CommandText = "SELECT id,name,grp,sort,COALESCE(auto_kind,''),COALESCE(enabled,1) FROM categories ORDER BY grp,sort,id";
                using var r = c.ExecuteReader();
                while (r.Read())
                {
                    var id = r.GetInt64(0); var name = r.GetString(1);
                    // enabled=0 的产品线从下发里剔除——产品人员那边根本不会看到它们的脚本
                    if (r.IsDBNull(5) || r.GetInt64(5) != 0) { catName[id] = name; cat.Add(new { id, name, grp = r.IsDBNull(2) ? "" : r.GetString(2), sort = r.GetInt64(3), autoKind = r.IsDBNull(4) ? "" : r.GetString(4) }); }
                }
            }

            using (var c = conn.CreateCommand())
            {
                c.CommandText = "SELECT id,category_id,name,text,tags,duration,source,audio_path FROM scripts ORDER BY id";
                using var r2 = c.ExecuteReader();
                while (r2.Read())
                {
                    var source = r2.IsDBNull(6) ? "local" : r2.GetString(6);
                    var txt = r2.IsDBNull(3) ? "" : r2.GetString(3);
                    // catName holds only enabled categories, so scripts of a disabled or missing
                    // category are dropped here.
                    if (!catName.ContainsKey(r2.GetInt64(1))) continue;
                    var dur = r2.GetDouble(5);
                    // Normalized so the path can match the '/'-separated relative form built by
                    // the audio scan below.
                    var rel = WorkspaceService.NormalizeAudioRel(r2.IsDBNull(7) ? "" : r2.GetString(7));
                    if (rel.Length > 0 && catName.TryGetValue(r2.GetInt64(1), out var aln) && aln.Length > 0)
                    { lineByName[rel] = aln; }
                    // The stored path uses '/', so it is converted to the platform separator
                    // before the existence check under the audio directory.
                    var wavOk = rel.Length > 0 && File.Exists(Path.Combine(WorkspaceService.AudioDir, rel.Replace('/', Path.DirectorySeparatorChar)));
                    // Estimated duration is one second per four characters, at least one: 40
                    // characters give 10.0, and 2 characters give 0.5, raised to 1. It replaces
                    // the stored value for demo scripts, missing audio, or a duration of zero or
                    // less.
                    if (source == "demo" || !wavOk || dur <= 0) dur = Math.Max(1, txt.Length / 4.0);
                    scripts.Add(new { id = r2.GetInt64(0), catId = r2.GetInt64(1), name = r2.GetString(2),
                        txt, tags = r2.IsDBNull(4) ? "" : r2.GetString(4), duration = dur,
                        source, audio = rel });
                }
            }

            // 产品知识库
            using (var c = conn.CreateCommand())
            {
                // Every knowledge row is sent, disabled ones included; the enabled value (default
                // 1) goes out with each row, and kind and scope default to product and common.
                c.CommandText = "SELECT id,title,content,kind,COALESCE(aliases,''),COALESCE(product,''),COALESCE(scope,'common'),COALESCE(enabled,1) FROM knowledge ORDER BY id";
                using var r3 = c.ExecuteReader();
                while (r3.Read())
                    knowledge.Add(new {
                        id = r3.GetInt64(0),
                        title = r3.GetString(1),
                        content = r3.IsDBNull(2) ? "" : r3.GetString(2),
                        kind = r3.IsDBNull(3) ? "product" : r3.GetString(3),
                        aliases = r3.IsDBNull(4) ? "" : r3.GetString(4),
                        product = r3.IsDBNull(5) ? "" : r3.GetString(5),
                        scope = r3.IsDBNull(6) ? "common" : r3.GetString(6),
                        enabled = r3.IsDBNull(7) ? 1L : Convert.ToInt64(r3.GetValue(7)) });
            }

            // 门店清单（上限 2000 条）
            using (var c = conn.CreateCommand())
            {
                // Stores with status 'off' are left out; default stores sort first, so they are
                // kept when the 2000-row limit applies.
                c.CommandText = """
                    SELECT id,code,brand,province,city,district,area,name,alias,address,hours,phone,link,room,is_default,COALESCE(verify_flow,''),COALESCE(pickup,''),COALESCE(coupon_validity,''),COALESCE(open_date,''),COALESCE(aftersale,''),COALESCE(biz_updated_at,0) FROM stores WHERE status<>'off' ORDER BY is_default DESC, id LIMIT 2000
                    """;
                using var r4 = c.ExecuteReader();
                while (r4.Read())
                    stores.Add(new {
                        id = r4.GetInt64(0),
                        code = r4.IsDBNull(1) ? "" : r4.GetString(1),
                        brand = r4.IsDBNull(2) ? "" : r4.GetString(2),
                        province = r4.IsDBNull(3) ? "" : r4.GetString(3),
                        city = r4.IsDBNull(4) ? "" : r4.GetString(4),
                        district = r4.IsDBNull(5) ? "" : r4.GetString(5),
                        area = r4.IsDBNull(6) ? "" : r4.GetString(6),
                        name = r4.IsDBNull(7) ? "" : r4.GetString(7),
                        alias = r4.IsDBNull(8) ? "" : r4.GetString(8),
                        address = r4.IsDBNull(9) ? "" : r4.GetString(9),
                        hours = r4.IsDBNull(10) ? "" : r4.GetString(10),
                        phone = r4.IsDBNull(11) ? "" : r4.GetString(11),
                        link = r4.IsDBNull(12) ? "" : r4.GetString(12),
                        room = r4.IsDBNull(13) ? "" : r4.GetString(13),
                        isDefault = r4.IsDBNull(14) ? 0L : Convert.ToInt64(r4.GetValue(14)),
                        verifyFlow = r4.IsDBNull(15) ? "" : r4.GetString(15),
                        pickup = r4.IsDBNull(16) ? "" : r4.GetString(16),
                        couponValidity = r4.IsDBNull(17) ? "" : r4.GetString(17),
                        openDate = r4.IsDBNull(18) ? "" : r4.GetString(18),
                        aftersale = r4.IsDBNull(19) ? "" : r4.GetString(19),
                        bizUpdatedAt = r4.IsDBNull(20) ? 0L : Convert.ToInt64(r4.GetValue(20)) });
            }
        }

        // 扫音频目录，只下发被启用脚本引用的文件
        var audio = new List<object>();
        // Resolved to a full path so GetRelativePath below yields paths relative to the same root
        // that scripts reference.
        var audioRoot = Path.GetFullPath(WorkspaceService.AudioDir);
        if (Directory.Exists(audioRoot))
        {
            foreach (var fileSystemEntry in Directory.EnumerateFiles(audioRoot, "*", SearchOption.AllDirectories))
            {
                var ext = Path.GetExtension(fileSystemEntry).ToLowerInvariant();
                // Only these extensions, compared in lower case, are considered; every other file
                // is ignored.
                if (ext is not (".mp3" or ".wav" or ".m4a" or ".flac" or ".ogg" or ".aac" or ".wma")) continue;
                try
                {
                    var fi2 = new FileInfo(fileSystemEntry);
                    // Backslashes become '/' so the key matches the form stored in lineByName.
                    var rel = Path.GetRelativePath(audioRoot, fileSystemEntry).Replace('\\', '/');
                    // Files no kept script references are skipped before hashing, so they are
                    // never read.
                    if (!lineByName.ContainsKey(rel)) continue;
                    var sha = Sha1Of(fileSystemEntry);
                    // 产品线名为空时退回首个目录名
                    var line = lineByName.TryGetValue(rel, out var ln) && ln.Length > 0 ? ln : (rel.Contains('/') ? rel.Split('/')[0] : Path.GetFileNameWithoutExtension(rel));
                    var cmt = line;
                    audio.Add(new {
                        name = rel,
                        file = Path.GetFileName(fileSystemEntry),
                        line,
                        comment = cmt,
                        sha1 = sha,
                        size = fi2.Length, mtime = 0L,
                        relativePath = rel,
                        url = full ? ("http://" + LocalIp() + ":" + _port + "/api/studio/audio/" + Uri.EscapeDataString(rel)) : "",
                    });
                }
                catch { }
            }
        }

        // The revision comes from SyncRev; the other top-level fields are read from settings and
        // services at call time.
        return new {
            ok = true, rev = SyncRev(), serverTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            categories = cat, scripts, knowledge, stores, storeCount = stores.Count,
            danmuFallback = WorkspaceService.GetSetting("danmu_fallback", ""),
            liveProduct = StoreService.GetLiveProduct(""),
            audio, audioCount = audio.Count, host = NodePublicUrl(),
            issue = IssueForSync(),
            alignment = AlignmentForSync(),
            liveOn = ReadLiveOn(),
            peers = ComputePeers.Online,
        };
    }

    /// <summary>
    /// Raw stored issue JSON in the {rev, updatedAt, data} shape written by HandleIssueSave, or
    /// empty if none was saved.
    /// </summary>
    static string IssueRaw() => WorkspaceService.GetSetting(IssueKey, "");

    /// <summary>给 sync 用：保留对象外形，剔除 data 里的密钥类字段，rev 抬至不低于 SysKeyRev。</summary>
    static object? IssueForSync()
    {
        // Runs before SysKeyRev is read below, so a key change since the last call is already
        // counted.
        SyncSysKeyRev();   // 先确保版本号对齐
        var raw = IssueRaw();
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            // Parsed twice: the element checks the shape and reads data, while the mutable node is
            // what gets changed and returned.
            var el = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(raw);
            if (el.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            var node = System.Text.Json.Nodes.JsonNode.Parse(raw) as System.Text.Json.Nodes.JsonObject;
            if (node == null) return el;
            // Secrets are stripped and rev raised only when data is an object; otherwise the
            // stored node goes out as is.
            if (el.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // A separate copy of data is edited and then put back in place of the original
                // data property.
                var dataNode = System.Text.Json.Nodes.JsonNode.Parse(dataEl.GetRawText()) as System.Text.Json.Nodes.JsonObject;
                if (dataNode == null) return node;
                RemoveSecretNodes(dataNode);   // 密钥类字段从不下发
                node["data"] = dataNode;
                var live = SysKeyRev();
                long prev = 0;
                var revNode = node["rev"];
                // rev is read from its text form, so a number or a numeric string works; anything
                // else leaves prev at 0. Example: stored 100 and live 250 give 250; stored 300
                // stays 300.
                if (revNode != null) long.TryParse(revNode.ToString(), out prev);
                if (live > prev) node["rev"] = live;
                return node;
            }
            return node;
        }
        catch { return null; }
    }

    /// <summary>JSON 子树里就地剥掉密钥类字段。</summary>
    static void RemoveSecretNodes(System.Text.Json.Nodes.JsonNode? node)
    {
        // Removal runs at every depth: nested objects, including those inside arrays, lose these
        // four keys too.
        if (node is System.Text.Json.Nodes.JsonObject obj)
        {
            obj.Remove("sysKey");
            obj.Remove("apiKey");
            obj.Remove("accessToken");
            obj.Remove("api_secret");
            // Keys are taken as a list first, then each child is processed recursively.
            foreach (var k in obj.Select(kv => kv.Key).ToList())
            {
                var v = obj[k];
                if (v != null) RemoveSecretNodes(v);
            }
        }
        else if (node is System.Text.Json.Nodes.JsonArray arr)
        {
            foreach (var item in arr)
                RemoveSecretNodes(item);
        }
    }

    /// <summary>GET issue 的回应：附托管 sysKey，rev 抬至不低于 SysKeyRev。</summary>
    static object IssuePayload()
    {
        // Called first, as in IssueForSync, so the live revision read later reflects the current
        // key.
        SyncSysKeyRev();
        var raw = IssueRaw();
        long rev = 0;
        var updatedAt = "";
        System.Text.Json.JsonElement data = default;
        var hasData = false;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            try
            {
                var el = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(raw);
                if (el.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    // rev is read only when it is a JSON number; any other form leaves it at 0.
                    if (el.TryGetProperty("rev", out var rv) && rv.ValueKind == System.Text.Json.JsonValueKind.Number) rev = rv.GetInt64();
                    if (el.TryGetProperty("updatedAt", out var ua) && ua.ValueKind == System.Text.Json.JsonValueKind.String) updatedAt = ua.GetString() ?? "";
                    if (el.TryGetProperty("data", out var d)) { data = d; hasData = true; }
                }
            }
            catch { }
        }
        object? dataOut = null;
        if (hasData)
        {
            // For data that is not an object, IssueDataWithSysKey gives null, and the original
            // data goes out without a key.
            var sysKeyData = IssueDataWithSysKey(data);
            dataOut = sysKeyData != null ? (object)sysKeyData : data;
            var liveRev = SysKeyRev();
            if (liveRev > rev) rev = liveRev;
        }
        else
        {
            // 还没有工单数据时，仍单独下发托管密钥
            var sysKey = SysKeyNode();
            // A phone source (hosting off or no key set) sends nothing; data stays null and rev
            // stays 0.
            if (sysKey != null && (string)sysKey["source"] != "phone")
            {
                dataOut = new System.Text.Json.Nodes.JsonObject { ["sysKey"] = System.Text.Json.JsonSerializer.SerializeToNode(sysKey) };
                var liveRev = SysKeyRev();
                if (liveRev > rev) rev = liveRev;
            }
        }
        return new { ok = true, rev, updatedAt, data = dataOut };
    }

    static object HandleIssueSave(byte[] body)
    {
        try
        {
            var text = body != null && body.Length > 0 ? System.Text.Encoding.UTF8.GetString(body) : "";
            // An empty or whitespace-only body is rejected before parsing.
            if (text.Trim().Length == 0) return new { ok = false, error = "内容为空" };
            var el = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(text);
            if (el.ValueKind != System.Text.Json.JsonValueKind.Object) return new { ok = false, error = "格式不对" };
            System.Text.Json.JsonElement data;
            // A body with an object "data" property stores only that property; any other object
            // body is stored whole as the data.
            if (!(el.TryGetProperty("data", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.Object)) data = el; else data = d;
            // The revision is the current UTC time in milliseconds, so each later save gets a
            // larger number while the clock moves forward.
            var rev = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // This wrapped shape is what IssueRaw returns and what IssueForSync and IssuePayload
            // read back.
            var wrapped = System.Text.Json.JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, object?> { ["rev"] = rev, ["updatedAt"] = stamp, ["data"] = data });
            WorkspaceService.SetSetting(IssueKey, wrapped);
            LogService.Info("统一发放已保存 rev=" + rev);
            return new { ok = true, rev, updatedAt = stamp };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    // ---------- 主机托管的 AI 密钥 ----------

    /// <summary>组装托管密钥节点：主机关闭或无密钥时 source=phone；否则附加密后的密钥。</summary>
    static Dictionary<string, object> SysKeyNode()
    {
        // The at timestamp is sent to clients but left out of the fingerprint in SyncSysKeyRev.
        var at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // sys_host_on defaults to "1"; only "0", after trimming, turns hosting off, which gives
        // source phone with hostOn false.
        if ((WorkspaceService.GetSetting("sys_host_on", "1") ?? "1").Trim() == "0")
            return new Dictionary<string, object> { ["source"] = "phone", ["key"] = "", ["baseUrl"] = "", ["model"] = "", ["at"] = at, ["hostOn"] = false };
        var own = (WorkspaceService.GetSetting("deepseek_api_key", "") ?? "").Trim();
        var fallback = (WorkspaceService.GetSetting("sys_fallback_api_key", "") ?? "").Trim();
        string key, source;
        // The own key wins over the fallback key, and source records which one was used; with
        // neither set, source is phone with hostOn true.
        if (own.Length > 0) { key = own; source = WorkbenchShelfKey; }
        else if (fallback.Length > 0) { key = fallback; source = "fallback"; }
        else
            return new Dictionary<string, object> { ["source"] = "phone", ["key"] = "", ["baseUrl"] = "", ["model"] = "", ["at"] = at, ["hostOn"] = true };
        var baseUrl = (WorkspaceService.GetSetting("deepseek_base_url", "") ?? "").Trim();
        // An empty setting falls back to the built-in base URL; the model below defaults the same
        // way.
        if (baseUrl.Length == 0) baseUrl = "https://api.deepseek.com";
        var model = (WorkspaceService.GetSetting("deepseek_model", "") ?? "").Trim();
        if (model.Length == 0) model = "deepseek-chat";
        // Only the key is encrypted; the base URL and model go out as plain text.
        return new Dictionary<string, object> { ["source"] = source, ["key"] = EncSysKey(key), ["baseUrl"] = baseUrl, ["model"] = model, ["at"] = at, ["hostOn"] = true };
    }

    static string EncSysKey(string plain)
    {
        // An empty or null input returns an empty string without touching AES.
        if (string.IsNullOrEmpty(plain)) return "";
        try
        {
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = KeyEncAes;
            aes.IV = KeyEncIv;
            aes.Mode = System.Security.Cryptography.CipherMode.CBC;
            aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            using var enc = aes.CreateEncryptor();
            var bytes = System.Text.Encoding.UTF8.GetBytes(plain);
            var cipher = enc.TransformFinalBlock(bytes, 0, bytes.Length);
            // Output is KeyEncPrefix followed by the Base64 of the AES-CBC ciphertext with PKCS7
            // padding.
            return KeyEncPrefix + Convert.ToBase64String(cipher);
        }
        catch { return plain; }
    }

    static long SysKeyRev()
    {
        // A missing or non-numeric setting gives 0.
        if (!long.TryParse((WorkspaceService.GetSetting("sys_key_rev", "") ?? "").Trim(), out var rev)) return 0;
        return rev;
    }

    /// <summary>托管密钥指纹变化时抬版本号。</summary>
    static void SyncSysKeyRev()
    {
        try
        {
            var node = SysKeyNode();
            string S(string k) => node.TryGetValue(k, out var v) && v != null ? (v.ToString() ?? "") : "";
            // The signature joins the source, the encrypted key, the base URL, the model and
            // hostOn. The at timestamp is left out; it changes every second and would move the
            // fingerprint on almost every call.
            var sig = S("source") + "|" + S("key") + "|" + S("baseUrl") + "|" + S("model") + "|" + S("hostOn");
            var fp = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sig))).ToLowerInvariant();
            var old = (WorkspaceService.GetSetting("sys_key_fp", "") ?? "").Trim();
            // On any change both the fingerprint and the revision are stored; the new revision is
            // the current UTC time in milliseconds.
            if (!string.Equals(fp, old, StringComparison.Ordinal))
            {
                WorkspaceService.SetSetting("sys_key_fp", fp);
                WorkspaceService.SetSetting("sys_key_rev", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
                LogService.Info("托管密钥有变，版本号已抬：source=" + S("source") + " hostOn=" + S("hostOn"));
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns a copy of data with sysKey set to the current key node, replacing any existing
    /// sysKey; gives null when data is not an object or parsing fails.
    /// </summary>
    static System.Text.Json.Nodes.JsonObject? IssueDataWithSysKey(System.Text.Json.JsonElement data)
    {
        try
        {
            var obj = System.Text.Json.Nodes.JsonNode.Parse(data.GetRawText()) as System.Text.Json.Nodes.JsonObject;
            if (obj == null) return null;
            obj["sysKey"] = System.Text.Json.JsonSerializer.SerializeToNode(SysKeyNode());
            return obj;
        }
        catch { return null; }
    }

    static string JsStr(System.Text.Json.JsonElement e, string k)
    {
        // Returns "" when e is not an object, or when the property is missing or not a string.
        if (e.ValueKind != System.Text.Json.JsonValueKind.Object || !e.TryGetProperty(k, out var v) || v.ValueKind != System.Text.Json.JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    static long JsLong(System.Text.Json.JsonElement e, string k)
    {
        if (e.ValueKind != System.Text.Json.JsonValueKind.Object || !e.TryGetProperty(k, out var v)) return 0;
        // A missing property gives 0; otherwise the value goes to the overload below.
        return JsLong(v);
    }

    static long JsLong(System.Text.Json.JsonElement v)
    {
        // A whole number passes through; 4.5 fails TryGetInt64 and falls to 0.
        if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        // A numeric string such as "42" gives 42; any other kind gives 0.
        if (v.ValueKind == System.Text.Json.JsonValueKind.String && long.TryParse(v.GetString(), out var s)) return s;
        return 0;
    }

    static System.Text.Json.Nodes.JsonObject LoadProductsRoot()
    {
        try
        {
            var raw = WorkspaceService.GetSetting(ProductsKey, "");
            if (!string.IsNullOrWhiteSpace(raw))
            {
                if (System.Text.Json.Nodes.JsonNode.Parse(raw) is System.Text.Json.Nodes.JsonObject obj) return obj;
            }
        }
        catch { }
        // A missing, unreadable or non-object setting gives a fresh empty object, so callers
        // always get an object to read or fill.
        return new System.Text.Json.Nodes.JsonObject();
    }

    // ---------- 工作台商品卡导出（12 个卡位） ----------
    static object HandleWorkbenchProductDownload()
    {
        try
        {
            // The card setting is one flat JSON object whose keys combine slot and field; see
            // IcFieldValue.
            var raw = WorkspaceService.GetSetting(IcCardsKey, "") ?? "";
            System.Text.Json.Nodes.JsonObject? parsed = null;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                try { parsed = System.Text.Json.Nodes.JsonNode.Parse(raw) as System.Text.Json.Nodes.JsonObject; }
                catch { }
            }
            var root = parsed ?? new System.Text.Json.Nodes.JsonObject();
            string Field(int slot, string f) => IcFieldValue(root, slot, f);

            var items = new System.Text.Json.Nodes.JsonArray();
            // Slots 1 to 12; slots with an empty name are skipped, so the count can be lower than
            // 12.
            for (var slot = 1; slot <= 12; slot++)
            {
                var name = Field(slot, "name");
                if (name.Length == 0) continue;
                var listPrice = Field(slot, "listPrice");
                var salePrice = Field(slot, "price");
                // Price prefers the stored "price" field and then "salePrice"; the output
                // salePrice carries the stored "price" field only.
                var price = salePrice.Length > 0 ? salePrice : Field(slot, "salePrice");
                var source = Field(slot, "source");
                if (source.Length == 0) source = "工作台";
                // confirmed is true only when one of the two price fields was non-empty.
                items.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["slot"] = slot,
                    ["name"] = name,
                    ["listPrice"] = listPrice,
                    ["salePrice"] = salePrice,
                    ["price"] = price,
                    ["origin"] = Field(slot, "origin"),
                    ["sellingPoints"] = Field(slot, "sell"),
                    ["who"] = Field(slot, "who"),
                    ["use"] = Field(slot, "use"),
                    ["brand"] = Field(slot, "brand"),
                    ["sold"] = Field(slot, "sold"),
                    ["taste"] = Field(slot, "ai.taste"),
                    ["craft"] = Field(slot, "ai.craft"),
                    ["gift"] = Field(slot, "ai.gift"),
                    ["source"] = source,
                    ["confirmed"] = price.Length > 0,
                });
            }
            // SHA-1 of the raw setting text, so the same stored text always gives the same hash.
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
            return new { ok = true, hash, count = items.Count, updatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), products = items };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    static string IcFieldValue(System.Text.Json.Nodes.JsonObject root, int slot, string field)
    {
        try
        {
            // Keys have the form c{slot}.{field}; slot 3 with field ai.taste looks up
            // "c3.ai.taste".
            if (root.TryGetPropertyValue($"c{slot}.{field}", out var v) && v != null)
                return (v.ToString() ?? "").Trim();
        }
        catch { }
        return "";
    }
}
