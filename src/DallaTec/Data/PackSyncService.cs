/*
 * Turns the scripts of one category into a versioned JSON pack and exchanges it with a NAS over
 * HTTP. Build reads the category and its non-empty scripts, hashes any attached audio and the item
 * list, and proposes a version one above the highest local pack_version. RunSubmit raises that
 * above the NAS's highest version, PUTs the pack, and only then marks the included scripts as
 * synced. PullFromArgs resolves a pack id, fetches a given or the latest version, checks its hash,
 * and hands it to Apply, which matches items to local scripts by exact text within a category.
 * Submits are tracked as pack_jobs rows through NewJob and SetJob.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using static DallaTec.Data.DeskArgs;

namespace DallaTec.Data;

/// <summary>
/// 话术包同步：把一个品类（或一款商品）的话术打成带版本号的包，提交到 NAS；也能从 NAS 拉回本地话术表。
/// NAS 与暖场包同一台、同一套地址和鉴权（WarmPackCache.ResolveNasBase / ApplyAuth）：
///   PUT {base}/packs/{packId}/{version}.json   上传一个版本（正文 = 包 JSON）
///   GET {base}/packs/{packId}/{version}.json   取回这个版本（没有 → 404）
///   GET {base}/packs/{packId}                  列出这个包已有的版本 {items:[{id:"{version}.json"}]}（还没有 → 404）
/// 提交记录（含后台提交）记在 pack_jobs 表。
/// </summary>
public static class PackSyncService
{
    /// <summary>
    /// Holds the organization id that is copied into each built pack. FromSettings reads it fresh
    /// from the org_id setting on every call, trimmed, and empty when unset.
    /// </summary>
    public sealed class PackMeta
    {
        public string OrgId { get; init; } = "";

        // org_id 由机构登录写入
        public static PackMeta FromSettings() => new() { OrgId = (WorkspaceService.GetSetting("org_id", "") ?? "").Trim() };
    }

    /// <summary>
    /// Path segment appended to the NAS base for the listing, upload and download URLs.
    /// </summary>
    public const string PackPath = "/packs";

    /// <summary>
    /// Shared client with no client-wide timeout; instead, each request in SendAsync gets its own
    /// cancellation deadline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Used for upload, download and ItemsSha, so property names are snake_case on the wire
    /// (BuiltAt becomes built_at) and non-ASCII text is written unescaped. Changing these options
    /// changes the serialized items, so packs hashed with the old options would fail the check on
    /// pull.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Wire form of a pack. PackId is serialized as "pack" and the other properties follow the
    /// snake_case policy. Sha256 covers only Items, not the header fields.
    /// </summary>
    private sealed class Pack
    {
        [JsonPropertyName("pack")] public string PackId { get; set; } = "";
        public int Version { get; set; }
        public string OrgId { get; set; } = "";
        public string Scope { get; set; } = "category";
        public string Category { get; set; } = "";
        public string Grp { get; set; } = "";
        public string Product { get; set; } = "";
        public string BuiltAt { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public List<PackItem> Items { get; set; } = new();
    }

    /// <summary>
    /// Audio is a path relative to WorkspaceService.AudioDir, with forward slashes. Audio,
    /// AudioSha256 and Duration are left empty or zero when the file was not present at build time.
    /// </summary>
    private sealed class PackItem
    {
        public string Name { get; set; } = "";
        public string Text { get; set; } = "";
        public string Tags { get; set; } = "";
        public double Duration { get; set; }
        public string Source { get; set; } = "";
        public string Audio { get; set; } = "";
        public string AudioSha256 { get; set; } = "";
    }

    // ═══════ 打包 ═══════

    public static object BuildPackFromArgs(JsonElement args)
    {
        // Preview only: builds the pack as it would be submitted, without contacting the NAS or
        // writing anything. The version shown is the local proposal, which RunSubmit may still
        // raise.
        try
        {
            var (pack, _, err) = Build(args);
            if (pack == null) return Fail("E_PARAM", err);
            return new { ok = true, packId = pack.PackId, version = pack.Version, scope = pack.Scope, category = pack.Category, product = pack.Product, count = pack.Items.Count, sha256 = pack.Sha256, items = pack.Items };
        }
        catch (Exception e) { return Fail("E_UNKNOWN", e.Message); }
    }

    /// <summary>按 categoryId 或 product 找到品类，收集其话术（文字、标签、音频相对路径 + sha256）。版本 = 本地已同步版本 + 1。</summary>
    private static (Pack? pack, List<long> ids, string err) Build(JsonElement args)
    {
        // Ensures the pack columns on scripts exist before the SELECT below reads them.
        DataService.EnsureSyncColumns();
        long catId = Long(args, "categoryId");
        var product = Str(args, "product");
        // A product name is resolved to its category only when no positive categoryId is given, so
        // categoryId takes precedence.
        if (catId <= 0 && product.Length > 0) catId = TtsBatch.FindAutoProductCategory(product);
        if (catId <= 0) return (null, new(), product.Length > 0 ? "这款商品还没有话术分类：" + product : "缺少 categoryId 或 product");

        using var conn = AppDb.Open();
        var cat = ReadCategory(conn, catId);
        if (cat == null) return (null, new(), "分类不存在：" + catId);
        var (name, grp, autoKind, autoKey) = cat.Value;
        // A category counts as a product category only when auto_kind is product and auto_key is
        // non-empty. The pack id then comes from the product key, otherwise from group and name,
        // so the same category on another machine gets the same id.
        bool isProduct = autoKind == "product" && autoKey.Length > 0;
        var pack = new Pack
        {
            PackId = isProduct ? PackIdForProduct(autoKey) : PackIdForCategory(grp, name),
            OrgId = PackMeta.FromSettings().OrgId,
            Scope = isProduct ? "product" : "category",
            Category = name,
            Grp = grp,
            Product = isProduct ? autoKey : "",
            BuiltAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        };
        // ids lists exactly the scripts that went into the pack; RunSubmit marks only these as
        // synced.
        var ids = new List<long>();
        int localVersion = 0;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT id,name,COALESCE(text,''),COALESCE(tags,''),COALESCE(duration,0),COALESCE(source,'local'),COALESCE(audio_path,''),COALESCE(pack_version,0) FROM scripts WHERE category_id=$c ORDER BY id";
            cmd.Parameters.AddWithValue("$c", catId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var text = r.GetString(2).Trim();
                if (text.Length == 0) continue; // 空话术不进包
                // Audio is included only when the normalized relative path points at an existing
                // file under AudioDir. Otherwise the item carries no audio and a zero duration,
                // even if the row has a duration.
                var rel = WorkspaceService.NormalizeAudioRel(r.GetString(6));
                var full = rel.Length > 0 ? Path.Combine(WorkspaceService.AudioDir, rel.Replace('/', Path.DirectorySeparatorChar)) : "";
                bool hasAudio = full.Length > 0 && File.Exists(full);
                ids.Add(r.GetInt64(0));
                // localVersion is the highest pack_version among included scripts, or 0 when none
                // has been synced. For example, scripts at 2, 3 and 0 give 3, so the proposed
                // version is 4.
                localVersion = Math.Max(localVersion, r.GetInt32(7));
                pack.Items.Add(new PackItem
                {
                    Name = r.GetString(1),
                    Text = text,
                    Tags = r.GetString(3),
                    Duration = hasAudio ? r.GetDouble(4) : 0,
                    Source = r.GetString(5),
                    Audio = hasAudio ? rel : "",
                    AudioSha256 = hasAudio ? Sha256File(full) : "",
                });
            }
        }
        pack.Version = localVersion + 1;
        // The hash is taken only after the item list is complete; any change to Items afterwards
        // would fail the check in PullFromArgs.
        pack.Sha256 = ItemsSha(pack.Items);
        return (pack, ids, "");
    }

    // ═══════ 提交 ═══════

    public static object SubmitFromArgs(JsonElement args)
    {
        // Synchronous submit whose job row starts as running. If NewJob fails it returns 0, which
        // turns the SetJob calls into no-ops, but the submit still runs.
        long jobId = NewJob(args, "running");
        return RunSubmit(args, jobId);
    }

    /// <summary>后台提交：先记一条排队任务，立即返回 jobId，用 GetStatusFromArgs 查进度。</summary>
    public static object SubmitBackgroundFromArgs(JsonElement args)
    {
        // Clone gives an element that stays usable after the caller's JSON document is gone, since
        // the background task reads it later.
        var copy = args.Clone();
        long jobId = NewJob(copy, "queued");
        if (jobId <= 0) return Fail("E_IO", "任务记录失败");
        // The task is not awaited, so its outcome is visible only in pack_jobs through
        // GetStatusFromArgs. RunSubmit catches its own exceptions and records them as failed.
        _ = Task.Run(() =>
        {
            SetJob(jobId, "running", "", 0, 0, "");
            RunSubmit(copy, jobId);
        });
        return new { ok = true, jobId, state = "queued" };
    }

    /// <summary>
    /// Each failure path goes through Done, which marks the job failed with "code message" and
    /// returns the error object. Success marks the job done with its version and item count.
    /// </summary>
    private static object RunSubmit(JsonElement args, long jobId)
    {
        object Done(string code, string err, string packId = "", int version = 0)
        {
            SetJob(jobId, "failed", packId, version, 0, code + " " + err);
            return new { ok = false, code, error = err, jobId };
        }
        try
        {
            var (pack, ids, err) = Build(args);
            if (pack == null) return Done("E_PARAM", err);
            // A category with no usable scripts is refused, so no empty version is uploaded.
            if (pack.Items.Count == 0) return Done("E_EMPTY", "这个分类没有话术，不提交", pack.PackId);
            var baseUrl = WarmPackCache.ResolveNasBase(null, out _);
            if (baseUrl.Length == 0) return Done("E_CONFIG", "NAS 地址未配置（settings: nas_base_url）", pack.PackId);

            // 版本号取 本地 与 NAS 上已有 的较大者 + 1，不覆盖别人已提交的版本
            var (idxOk, remoteLatest, code, idxErr) = RemoteLatestAsync(baseUrl, pack.PackId).GetAwaiter().GetResult();
            // A failed listing aborts the submit rather than picking a version that could collide
            // with one already on the NAS. A 404 counts as success with latest 0.
            if (!idxOk) return Done(code, idxErr, pack.PackId);
            // For example, if the local proposal is 4 and the NAS already holds versions up to 6,
            // the pack is uploaded as version 7.
            pack.Version = Math.Max(pack.Version, remoteLatest + 1);

            // Serialized with the same options ItemsSha uses, so the embedded sha256 can be
            // recomputed from the items on pull.
            var json = JsonSerializer.Serialize(pack, JsonOpts);
            // PUTs to {base}/packs/{packId}/{version}.json with a 20-second deadline.
            var (status, body, netErr) = SendAsync(HttpMethod.Put, PackUrl(baseUrl, pack.PackId, pack.Version), json, 20_000).GetAwaiter().GetResult();
            // Status 0 means no response arrived. SendAsync prefixes timeout messages with
            // E_TIMEOUT, and that prefix selects the code here.
            if (status == 0) return Done(netErr.StartsWith("E_TIMEOUT") ? "E_TIMEOUT" : "E_NETWORK", netErr, pack.PackId, pack.Version);
            if (status < 200 || status >= 300) return Done(HttpCode(status), "NAS 拒绝提交（HTTP " + status + "）", pack.PackId, pack.Version);

            // Scripts are marked synced only after the NAS accepts the upload. The updates share
            // one transaction, so a failure partway leaves none of them committed.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = AppDb.Open())
            using (var tx = conn.BeginTransaction())
            {
                foreach (var id in ids)
                {
                    using var up = conn.CreateCommand();
                    up.Transaction = tx;
                    up.CommandText = "UPDATE scripts SET pack_id=$p, pack_version=$v, synced_at=$t, sync_state='synced' WHERE id=$id";
                    up.Parameters.AddWithValue("$p", pack.PackId);
                    up.Parameters.AddWithValue("$v", pack.Version);
                    up.Parameters.AddWithValue("$t", now);
                    up.Parameters.AddWithValue("$id", id);
                    up.ExecuteNonQuery();
                }
                tx.Commit();
            }
            SetJob(jobId, "done", pack.PackId, pack.Version, pack.Items.Count, "");
            LogService.Info($"话术包已提交 {pack.PackId} v{pack.Version}（{pack.Items.Count} 条）");
            return new { ok = true, jobId, packId = pack.PackId, version = pack.Version, count = pack.Items.Count, sha256 = pack.Sha256, syncedAt = now };
        }
        catch (Exception e)
        {
            LogService.Error("话术包提交失败：" + e.Message);
            return Done("E_UNKNOWN", e.Message);
        }
    }

    public static object GetStatusFromArgs(JsonElement args)
    {
        // A positive jobId returns that one job; otherwise the 20 most recent jobs are returned,
        // newest first.
        long jobId = Long(args, "jobId");
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = jobId > 0
            ? "SELECT id,pack_id,version,state,count,error,created_at,finished_at FROM pack_jobs WHERE id=$id"
            : "SELECT id,pack_id,version,state,count,error,created_at,finished_at FROM pack_jobs ORDER BY id DESC LIMIT 20";
        cmd.Parameters.AddWithValue("$id", jobId);
        using var r = cmd.ExecuteReader();
        var jobs = new List<object>();
        while (r.Read())
            jobs.Add(new { jobId = r.GetInt64(0), packId = r.GetString(1), version = r.GetInt32(2), state = r.GetString(3), count = r.GetInt32(4), error = r.GetString(5), createdAt = r.GetString(6), finishedAt = r.GetString(7) });
        if (jobId > 0)
            return jobs.Count == 0 ? Fail("E_PARAM", "没有这个提交任务：" + jobId) : new { ok = true, job = jobs[0] };
        return new { ok = true, jobs };
    }

    // ═══════ 拉取 ═══════

    /// <summary>从 NAS 拉一个包（不给 version 取最新），按文字对上本地话术：有则更新，无则新增，标记为已同步。</summary>
    public static object PullFromArgs(JsonElement args)
    {
        try
        {
            DataService.EnsureSyncColumns();
            // The pack id is resolved in this order: an explicit packId, then a product name, then
            // the category's product key or its group/name. This is the same derivation Build
            // uses, so a pull finds what a submit from another machine uploaded.
            var packId = Str(args, "packId");
            long catId = Long(args, "categoryId");
            var product = Str(args, "product");
            if (packId.Length == 0 && product.Length > 0) packId = PackIdForProduct(product);
            if (packId.Length == 0 && catId > 0)
            {
                using var c0 = AppDb.Open();
                var cat = ReadCategory(c0, catId);
                if (cat == null) return Fail("E_PARAM", "分类不存在：" + catId);
                packId = cat.Value.autoKind == "product" && cat.Value.autoKey.Length > 0 ? PackIdForProduct(cat.Value.autoKey) : PackIdForCategory(cat.Value.grp, cat.Value.name);
            }
            if (packId.Length == 0) return Fail("E_PARAM", "缺少 packId / categoryId / product");

            var baseUrl = WarmPackCache.ResolveNasBase(null, out _);
            if (baseUrl.Length == 0) return Fail("E_CONFIG", "NAS 地址未配置（settings: nas_base_url）");
            // A missing or non-positive version means the latest version in the NAS listing. A
            // listing result of 0, from a 404 or from no parsable ids, is reported as not found.
            int version = (int)Long(args, "version");
            if (version <= 0)
            {
                var (idxOk, latest, code, idxErr) = RemoteLatestAsync(baseUrl, packId).GetAwaiter().GetResult();
                if (!idxOk) return Fail(code, idxErr);
                if (latest <= 0) return Fail("E_NOT_FOUND", "NAS 上没有这个话术包：" + packId);
                version = latest;
            }
            // Unlike submit, a timeout here is reported as E_NETWORK.
            var (status, body, netErr) = SendAsync(HttpMethod.Get, PackUrl(baseUrl, packId, version), null, 20_000).GetAwaiter().GetResult();
            if (status == 0) return Fail("E_NETWORK", netErr);
            if (status == 404) return Fail("E_NOT_FOUND", $"NAS 上没有这个版本：{packId} v{version}");
            if (status < 200 || status >= 300) return Fail(HttpCode(status), "拉取失败（HTTP " + status + "）");

            Pack? pack;
            try { pack = JsonSerializer.Deserialize<Pack>(body, JsonOpts); }
            catch (Exception e) { return Fail("E_BAD_JSON", "包内容不是合法 JSON：" + e.Message); }
            if (pack == null || pack.Items == null) return Fail("E_BAD_JSON", "包内容为空");
            // A pack without sha256 is accepted unchecked. Otherwise the items are re-serialized
            // and hashed locally, and a mismatch (compared case-insensitively) rejects the whole
            // pack before anything is written.
            if (pack.Sha256.Length > 0 && !string.Equals(pack.Sha256, ItemsSha(pack.Items), StringComparison.OrdinalIgnoreCase))
                return Fail("E_SHA", "包校验不一致，已丢弃");

            // The version passed on is the one requested or resolved, not the version field inside
            // the pack JSON.
            return Apply(pack, packId, version, catId);
        }
        catch (Exception e)
        {
            LogService.Error("话术包拉取失败：" + e.Message);
            return Fail("E_UNKNOWN", e.Message);
        }
    }

    /// <summary>
    /// Chooses the category from the given categoryId, else the local category for the pack's
    /// product, else one found or created by name and group. It then inserts or updates one script
    /// per non-blank item inside a single transaction.
    /// </summary>
    private static object Apply(Pack pack, string packId, int version, long catId)
    {
        using var conn = AppDb.Open();
        if (catId <= 0 && pack.Product.Length > 0) catId = TtsBatch.FindAutoProductCategory(pack.Product);
        if (catId <= 0) catId = FindOrCreateCategory(conn, pack);
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        int inserted = 0, updated = 0;
        using var tx = conn.BeginTransaction();
        foreach (var it in pack.Items)
        {
            // Items with blank text are skipped and counted in neither inserted nor updated.
            if (string.IsNullOrWhiteSpace(it.Text)) continue;
            // 音频：本机有同路径且 sha256 对得上才挂上
            var rel = WorkspaceService.NormalizeAudioRel(it.Audio);
            var full = rel.Length > 0 ? Path.Combine(WorkspaceService.AudioDir, rel.Replace('/', Path.DirectorySeparatorChar)) : "";
            // Audio is attached only when a file exists at the same relative path and its hash
            // matches the pack's. When it does not match, an existing script keeps its current
            // audio and duration, as the UPDATE's CASE shows.
            bool audioOk = full.Length > 0 && File.Exists(full) && string.Equals(Sha256File(full), it.AudioSha256, StringComparison.OrdinalIgnoreCase);

            long existing = 0;
            using (var q = conn.CreateCommand())
            {
                q.Transaction = tx;
                // Matching is by exact trimmed text within the category, taking the first match. A
                // reworded item in the pack therefore becomes a new script instead of updating the
                // old one.
                q.CommandText = "SELECT id FROM scripts WHERE category_id=$c AND text=$t LIMIT 1";
                q.Parameters.AddWithValue("$c", catId);
                q.Parameters.AddWithValue("$t", it.Text.Trim());
                var v = q.ExecuteScalar();
                if (v != null && v != DBNull.Value) existing = Convert.ToInt64(v);
            }
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            if (existing > 0)
            {
                // The update leaves the script's text and source alone. audio_path and duration
                // change only when matching audio was found, that is, when $a is non-empty.
                cmd.CommandText = "UPDATE scripts SET name=$n, tags=$tag, audio_path=CASE WHEN $a<>'' THEN $a ELSE audio_path END, duration=CASE WHEN $a<>'' THEN $d ELSE duration END, pack_id=$p, pack_version=$v, synced_at=$now, sync_state='synced' WHERE id=$id";
                cmd.Parameters.AddWithValue("$id", existing);
                updated++;
            }
            else
            {
                // New scripts take the pack item's source, or "pack" when it is blank.
                cmd.CommandText = "INSERT INTO scripts(category_id,name,text,tags,duration,source,audio_path,pack_id,pack_version,synced_at,sync_state) VALUES($c,$n,$t,$tag,$d,$src,$a,$p,$v,$now,'synced')";
                cmd.Parameters.AddWithValue("$c", catId);
                cmd.Parameters.AddWithValue("$t", it.Text.Trim());
                cmd.Parameters.AddWithValue("$src", string.IsNullOrWhiteSpace(it.Source) ? "pack" : it.Source);
                inserted++;
            }
            // Parameters that both statements use are bound after the branch; a blank name is
            // replaced with a placeholder name.
            cmd.Parameters.AddWithValue("$n", string.IsNullOrWhiteSpace(it.Name) ? "未命名话术" : it.Name);
            cmd.Parameters.AddWithValue("$tag", it.Tags ?? "");
            cmd.Parameters.AddWithValue("$a", audioOk ? rel : "");
            cmd.Parameters.AddWithValue("$d", audioOk ? it.Duration : 0);
            cmd.Parameters.AddWithValue("$p", packId);
            cmd.Parameters.AddWithValue("$v", version);
            cmd.Parameters.AddWithValue("$now", now);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        LogService.Info($"话术包已拉取 {packId} v{version}：新增 {inserted}，更新 {updated}");
        // total counts every item in the pack, including skipped blank-text ones, so it can be
        // larger than inserted plus updated.
        return new { ok = true, packId, version, categoryId = catId, inserted, updated, total = pack.Items.Count };
    }

    private static long FindOrCreateCategory(SqliteConnection conn, Pack pack)
    {
        // The name falls back from the category name to the product name to the pack id; for
        // example, a product pack without a category name gets a category named after its product.
        var name = string.IsNullOrWhiteSpace(pack.Category) ? (pack.Product.Length > 0 ? pack.Product : pack.PackId) : pack.Category;
        using (var q = conn.CreateCommand())
        {
            q.CommandText = "SELECT id FROM categories WHERE name=$n AND grp=$g ORDER BY id LIMIT 1";
            q.Parameters.AddWithValue("$n", name);
            q.Parameters.AddWithValue("$g", pack.Grp ?? "");
            var v = q.ExecuteScalar();
            if (v != null && v != DBNull.Value) return Convert.ToInt64(v);
        }
        using var ins = conn.CreateCommand();
        // A new category is appended after the current highest sort value. When the pack names a
        // product, the category is stored with auto_kind product and that key, so ReadCategory
        // treats it as a product category and Build derives the same product pack id.
        ins.CommandText = "INSERT INTO categories(name,grp,sort,auto_kind,auto_key) VALUES($n,$g,(SELECT COALESCE(MAX(sort),0)+1 FROM categories),$k,$key); SELECT last_insert_rowid();";
        ins.Parameters.AddWithValue("$n", name);
        ins.Parameters.AddWithValue("$g", pack.Grp ?? "");
        ins.Parameters.AddWithValue("$k", pack.Product.Length > 0 ? "product" : "");
        ins.Parameters.AddWithValue("$key", pack.Product ?? "");
        return Convert.ToInt64(ins.ExecuteScalar());
    }

    // ═══════ 配置 / 本地状态 / 自检 ═══════

    public static object GetConfig()
    {
        // Reports the configuration without any network call. For the token settings it returns
        // only whether any of them is non-empty, not their values.
        var baseUrl = WarmPackCache.ResolveNasBase(null, out var source);
        bool Has(params string[] keys) => keys.Any(k => (WorkspaceService.GetSetting(k, "") ?? "").Trim().Length > 0);
        return new
        {
            ok = baseUrl.Length > 0,
            baseUrl,
            source,
            hasToken = Has("nas_token", "nas_bearer", "pack_token", "audio_token"),
            hasDeviceToken = Has("nas_device_token", "pack_device_token"),
            orgId = PackMeta.FromSettings().OrgId,
            packsUrl = baseUrl.Length > 0 ? baseUrl + PackPath : "",
        };
    }

    /// <summary>按分类汇总 sync_state（draft / synced）。</summary>
    public static object LocalStateSummary()
    {
        DataService.EnsureSyncColumns();
        using var conn = AppDb.Open();
        var cats = new List<object>();
        long total = 0, synced = 0;
        using (var cmd = conn.CreateCommand())
        {
            // Groups scripts by category, with a null sync_state counted as draft. Scripts whose
            // category row is missing show the fallback name. The MAX columns report the highest
            // pack id, version and synced time in the group, which need not come from the same
            // script.
            cmd.CommandText = @"SELECT s.category_id, COALESCE(c.name,'未分类'), COALESCE(c.grp,''), COUNT(*),
  SUM(CASE WHEN COALESCE(s.sync_state,'draft')='synced' THEN 1 ELSE 0 END),
  MAX(COALESCE(s.pack_id,'')), MAX(COALESCE(s.pack_version,0)), MAX(COALESCE(s.synced_at,''))
FROM scripts s LEFT JOIN categories c ON c.id=s.category_id GROUP BY s.category_id ORDER BY c.grp, c.sort, s.category_id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // state is synced only when every script in the category is synced.
                long n = r.GetInt64(3), ok = r.IsDBNull(4) ? 0 : r.GetInt64(4);
                total += n; synced += ok;
                cats.Add(new { id = r.GetInt64(0), name = r.GetString(1), grp = r.GetString(2), total = n, synced = ok, draft = n - ok, state = ok == n ? "synced" : "draft", packId = r.GetString(5), packVersion = r.GetInt64(6), syncedAt = r.GetString(7) });
            }
        }
        object? lastJob = null;
        using (var cmd = conn.CreateCommand())
        {
            // lastJob is the newest pack_jobs row, or null when the table is empty.
            cmd.CommandText = "SELECT id,pack_id,version,state,error,created_at FROM pack_jobs ORDER BY id DESC LIMIT 1";
            using var r = cmd.ExecuteReader();
            if (r.Read()) lastJob = new { jobId = r.GetInt64(0), packId = r.GetString(1), version = r.GetInt32(2), state = r.GetString(3), error = r.GetString(4), createdAt = r.GetString(5) };
        }
        return new { ok = true, total, synced, draft = total - synced, categories = cats, lastJob };
    }

    /// <summary>自检：同步列齐全、NAS 地址已配、NAS 有应答（404 也算连上）。</summary>
    public static async Task<object> SelfTestAsync()
    {
        var checks = new List<object>();
        bool all = true;
        // Each check is ANDed into all, so a single failure makes ok false. Later checks still run
        // after an earlier one fails.
        void Add(string name, bool ok, string detail) { all &= ok; checks.Add(new { name, ok, detail }); }

        try
        {
            DataService.EnsureSyncColumns();
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            // Lists the columns of scripts to confirm that the four sync columns exist after
            // EnsureSyncColumns.
            cmd.CommandText = "PRAGMA table_info(scripts)";
            using (var r = cmd.ExecuteReader()) while (r.Read()) have.Add(Convert.ToString(r["name"]) ?? "");
            var miss = new[] { "pack_id", "pack_version", "synced_at", "sync_state" }.Where(c => !have.Contains(c)).ToList();
            Add("db_columns", miss.Count == 0, miss.Count == 0 ? "同步列齐全" : "缺列：" + string.Join(",", miss));
        }
        catch (Exception e) { Add("db_columns", false, e.Message); }

        var baseUrl = WarmPackCache.ResolveNasBase(null, out var source);
        Add("nas_base", baseUrl.Length > 0, baseUrl.Length > 0 ? baseUrl + "（" + source + "）" : "NAS 地址未配置");
        if (baseUrl.Length > 0)
        {
            // Probes {base}/packs with a 5-second deadline.
            var (status, _, err) = await SendAsync(HttpMethod.Get, baseUrl + PackPath, null, 5_000).ConfigureAwait(false);
            // Any HTTP answer below 500 counts as reachable, including 404, except 401 and 403.
            // When status is 0, the connection error text is shown.
            Add("nas_reach", status >= 200 && status < 500 && status != 401 && status != 403, status == 0 ? err : "HTTP " + status);
        }
        return new { ok = all, checks };
    }

    // ═══════ 工具 ═══════

    private static async Task<(bool ok, int latest, string code, string err)> RemoteLatestAsync(string baseUrl, string packId)
    {
        // Lists the pack's versions. A 404 means no version exists yet and is returned as success
        // with latest 0.
        var (status, body, err) = await SendAsync(HttpMethod.Get, baseUrl + PackPath + "/" + Uri.EscapeDataString(packId), null, 10_000).ConfigureAwait(false);
        if (status == 0) return (false, 0, "E_NETWORK", err);
        if (status == 404) return (true, 0, "", ""); // NAS 上还没有这个包
        if (status < 200 || status >= 300) return (false, 0, HttpCode(status), "读 NAS 包版本列表失败（HTTP " + status + "）");
        try
        {
            using var doc = JsonDocument.Parse(body);
            int latest = 0;
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var it in items.EnumerateArray())
                    if (int.TryParse(Path.GetFileNameWithoutExtension(Str(it, "id")), out var v)) latest = Math.Max(latest, v);
            return (true, latest, "", "");
        }
        catch (Exception e) { return (false, 0, "E_BAD_JSON", "NAS 包版本列表不是合法 JSON：" + e.Message); }
    }

    /// <summary>
    /// Reports network problems as status 0 with an error text instead of throwing, with timeouts
    /// marked by the E_TIMEOUT prefix. Non-success HTTP codes come back as status and body for the
    /// caller to judge.
    /// </summary>
    private static async Task<(int status, string body, string err)> SendAsync(HttpMethod method, string url, string? json, int timeoutMs)
    {
        try
        {
            using var req = new HttpRequestMessage(method, url);
            WarmPackCache.ApplyAuth(req);
            if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // The deadline covers both waiting for the response and reading its body.
            using var cts = new CancellationTokenSource(timeoutMs);
            using var resp = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            return ((int)resp.StatusCode, body, "");
        }
        catch (OperationCanceledException) { return (0, "", "E_TIMEOUT 连 NAS 超时（" + timeoutMs + "ms）"); }
        catch (Exception e) { return (0, "", "连不上 NAS：" + e.Message); }
    }

    /// <summary>
    /// packId is URL-escaped; version is written as a plain integer.
    /// </summary>
    private static string PackUrl(string baseUrl, string packId, int version)
        => baseUrl + PackPath + "/" + Uri.EscapeDataString(packId) + "/" + version + ".json";

    /// <summary>
    /// 401 and 403 map to E_AUTH; every other failing status maps to E_HTTP.
    /// </summary>
    private static string HttpCode(int status) => status == 401 || status == 403 ? "E_AUTH" : "E_HTTP";

    private static object Fail(string code, string error) => new { ok = false, code, error };

    /// <summary>
    /// Stores the raw request JSON as the job's target and returns the new id. It returns 0 if the
    /// insert fails, which SetJob treats as no job.
    /// </summary>
    private static long NewJob(JsonElement args, string state)
    {
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO pack_jobs(target,state) VALUES($t,$s); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$t", args.ValueKind == JsonValueKind.Object ? args.GetRawText() : "");
            cmd.Parameters.AddWithValue("$s", state);
            return Convert.ToInt64(cmd.ExecuteScalar());
        }
        catch { return 0; }
    }

    /// <summary>
    /// An empty packId or a version of 0 keeps the stored value, so a later call with fewer details
    /// does not blank what an earlier one recorded. finished_at is set to local time for done or
    /// failed and cleared for any other state. Errors are swallowed so job bookkeeping cannot
    /// interrupt a submit.
    /// </summary>
    private static void SetJob(long jobId, string state, string packId, int version, int count, string error)
    {
        if (jobId <= 0) return;
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE pack_jobs SET state=$s, pack_id=CASE WHEN $p<>'' THEN $p ELSE pack_id END, version=CASE WHEN $v>0 THEN $v ELSE version END, count=$n, error=$e, finished_at=CASE WHEN $s IN ('done','failed') THEN datetime('now','localtime') ELSE '' END WHERE id=$id";
            cmd.Parameters.AddWithValue("$s", state);
            cmd.Parameters.AddWithValue("$p", packId);
            cmd.Parameters.AddWithValue("$v", version);
            cmd.Parameters.AddWithValue("$n", count);
            cmd.Parameters.AddWithValue("$e", error.Trim());
            cmd.Parameters.AddWithValue("$id", jobId);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>
    /// Returns null when no category has that id; nullable columns come back as empty strings.
    /// </summary>
    private static (string name, string grp, string autoKind, string autoKey)? ReadCategory(SqliteConnection conn, long id)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name, COALESCE(grp,''), COALESCE(auto_kind,''), COALESCE(auto_key,'') FROM categories WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return (r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3));
    }

    // 包 ID 由名字算出，各机器同一分类/商品得到同一个 ID
    private static string PackIdForCategory(string grp, string name) => "cat_" + ShortHash((grp ?? "").Trim() + "/" + (name ?? "").Trim());
    private static string PackIdForProduct(string product) => "prod_" + ShortHash((product ?? "").Trim().ToLowerInvariant());
    /// <summary>
    /// Takes the first 12 lowercase hex digits of the SHA-1 of the UTF-8 text, which is 48 bits.
    /// </summary>
    private static string ShortHash(string s) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant()[..12];

    /// <summary>
    /// Lowercase hex SHA-256 of the item list serialized with JsonOpts. Builder and puller must
    /// serialize identically for the hashes to agree.
    /// </summary>
    private static string ItemsSha(List<PackItem> items)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(items, JsonOpts)))).ToLowerInvariant();

    /// <summary>
    /// Hashes the whole file, streamed from disk. Any I/O error yields an empty string instead of
    /// throwing.
    /// </summary>
    private static string Sha256File(string path)
    {
        try
        {
            using var s = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
        }
        catch { return ""; }
    }

}
