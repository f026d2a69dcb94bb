/*
 * Reconciles product-shelf snapshots, stored as one JSON setting, against the auto-tagged rows of
 * the SQLite categories table. Run takes a lock and calls Compute. Compute reads fresh,
 * deduplicated shelf items through Fresh and loads the categories and the enabled product
 * knowledge rows. It matches each item to at most one auto category, then inserts, renames,
 * enables and disables categories in one transaction. Missing detail text is written back into
 * knowledge from shelf fields, and categories with complete facts are handed to QueueFill, which
 * fills them in the background behind a one-slot semaphore. Start (timer) and Kick (after an
 * upload) both call Run, and Status returns the last result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data
{
    // 商品话术库对账
    //   入：货架数据按桶存在设置里（每桶带时间戳）；「直播福袋」不算商品。
    //   对：货架里新品 → 「主播话术」组下新建一条自动子分类；货架里有、库里停用的 → 启用
    //       货架里没有的 → 停用（话术不删，回架自动恢复）
    //   断路器：过期/空桶一律丢弃，「货架读出 0 个商品」硬阻断，绝不把整组库商品停用。
    //   幂等：自动子分类带 auto_kind='product' 标记，只认对这个来源的改动。
    //   可见：新增/启用/停用/改名写运行时日志。
    public static class ProductReconcile
    {
        /// <summary>
        /// One shelf item taken from a bucket; At is the bucket's Unix-millisecond timestamp, which
        /// Fresh uses to let the newest copy of a product win.
        /// </summary>
        private sealed class Shelf
        {
            public string Name = "";
            public string Price = "";
            public string ListPrice = "";
            public string Shop = "";
            public string Channel = "";
            public string GrouponId = "";
            public string Validity = "";
            public string UseRule = "";
            public string VerifyFlow = "";
            public string PoiName = "";
            public string PoiAddress = "";
            public string PoiHours = "";
            public long At;
        }

        /// <summary>
        /// One categories row. Auto is true only when auto_kind equals AutoKindProduct, ignoring
        /// case. Key is the stored auto_key, which matching tries before Name. A null enabled
        /// column reads as enabled.
        /// </summary>
        private sealed class Cat
        {
            public long Id;
            public string Name = "";
            public string Key = "";
            public string Grp = "";
            public bool Auto;
            public bool Enabled = true;
            public long Sort;
        }

        /// <summary>
        /// Written into auto_kind on every inserted category; only rows carrying it are ever
        /// renamed, enabled or disabled here.
        /// </summary>
        public const string AutoKindProduct = "product";
        const string ShelfKey = "studio_products";
        const string StateKey = "product_reconcile_state";
        const string DaysKey = "product_shelf_days";
        /// <summary>
        /// Count handed to AutoFillIntoCategoryAsync for each filled category.
        /// </summary>
        const int TargetPerProduct = 15;
        /// <summary>
        /// First sort value for categories inserted in a run; it increments per insert and restarts
        /// at 60 on every run.
        /// </summary>
        const int SortBase = 60;
        const string AutoGrp = "主播话术";

        /// <summary>
        /// Shelf freshness window in days, clamped to 1..90. A missing or unparsable setting, or a
        /// value of 0 or below, gives 14, and "120" gives 90. Errors from GetSetting are swallowed.
        /// </summary>
        public static int ShelfDays()
        {
            var d = 14;
            try { if (int.TryParse(WorkspaceService.GetSetting(DaysKey, ""), out var v)) d = v; } catch { }
            if (d <= 0) d = 14;
            if (d > 90) d = 90;
            return d;
        }

        /// <summary>
        /// Turns pipes, CR, LF and tabs into spaces, trims, then collapses space runs, so "A|\tB"
        /// becomes "A  B" and then "A B". Null or empty input gives "".
        /// </summary>
        static string Clean(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var t = s.Replace('|', ' ').Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            return t;
        }

        /// <summary>
        /// Matches the lottery marker anywhere in the trimmed name; Fresh skips such items, so they
        /// never become categories.
        /// </summary>
        public static bool IsLotteryLink(string? name)
        {
            var t = (name ?? "").Trim();
            return t.Contains("直播福袋") || t.Contains("【直播福袋】");
        }

        // 严格归一：只保留字母数字（小写），用来给货架去重
        static string StrictKey(string? s)
        {
            // NFKC first folds full-width letters and digits to their ordinary forms, then
            // everything that is not a letter or digit is dropped. "Ａ-b 1" and "ab1" therefore
            // both give "ab1".
            var sb = new System.Text.StringBuilder();
            var t = (s ?? "").Normalize(System.Text.NormalizationForm.FormKC);
            foreach (var ch in t)
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString();
        }

        // 商品短名（货架标题去掉【】前缀和套餐尾巴）
        static string ShortName(string? product)
        {
            var t = Clean(product);
            while (true)
            {
                // Strips any number of leading bracket tags, one per pass, until none remain.
                var m = System.Text.RegularExpressions.Regex.Match(t, @"^【[^】]*】\s*");
                if (!m.Success) break;
                t = t.Substring(m.Length).Trim();
            }
            // Removes stray brackets or spaces left at the end of the title.
            t = t.TrimEnd('【', '】', ' ');
            var cut = -1;
            // The earliest separator at index 2 or later becomes the cut point, so a name always
            // keeps at least two characters.
            foreach (var mk in new[] { '+', '｜', '|', '，', ',', '（', '(' })
            {
                var i = t.IndexOf(mk);
                if (i >= 2 && (cut < 0 || i < cut)) cut = i;
            }
            // The first digit at index 2 or later is also a cut candidate. For "双人套餐2份+饮料", '+'
            // sits at 6 and '2' at 4, so the cut is 4 and the result is "双人套餐".
            for (var i = 2; i < t.Length; i++) if (t[i] >= '0' && t[i] <= '9') { if (cut < 0 || i < cut) cut = i; break; }
            if (cut >= 2) t = t.Substring(0, cut);
            t = t.Trim();
            // Falls back to the whole cleaned title when stripping leaves nothing.
            if (t.Length == 0) t = Clean(product);
            // Caps the result at 14 characters: 13 kept plus an ellipsis.
            if (t.Length > 14) t = t.Substring(0, 13) + "…";
            return t;
        }

        // 子分类名 = 「讲解·」+ 商品短名，重名时带序号
        static string DisplayName(string? product, Dictionary<string, int> used)
        {
            // used lives for one Compute call. The first product with a given base name gets it
            // bare, the second gets "（2）", the third "（3）", so numbering follows the newest-first
            // order of the shelf list.
            var baseName = "讲解·" + ShortName(product);
            if (!used.ContainsKey(baseName)) { used[baseName] = 1; return baseName; }
            var n = used[baseName] + 1;
            used[baseName] = n;
            return baseName + "（" + n + "）";
        }

        /// <summary>
        /// Content counts as real only with at least 12 trimmed characters and none of the
        /// placeholder markers. These are the same tests the UPDATE in UpsertShelfFacts uses to
        /// decide that a row needs filling.
        /// </summary>
        static bool RealFacts(string? content)
        {
            var t = (content ?? "").Trim();
            if (t.Length < 12) return false;
            if (t.Contains("待补充") || t.Contains("待补全") || t.Contains("待完善")) return false;
            return true;
        }

        // 货架数据包成可读详情（价签价/到手价/有效期/使用规则/核销流程/门店/营业时间）。
        static string DetailFacts(Shelf s)
        {
            // Returns "" when none of the six descriptive fields are set, even if prices exist. A
            // price-only item therefore never counts as complete.
            if (string.IsNullOrWhiteSpace(s.Validity) && string.IsNullOrWhiteSpace(s.UseRule)
                && string.IsNullOrWhiteSpace(s.VerifyFlow) && string.IsNullOrWhiteSpace(s.PoiName)
                && string.IsNullOrWhiteSpace(s.PoiAddress) && string.IsNullOrWhiteSpace(s.PoiHours)) return "";
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(s.ListPrice)) lines.Add("价签价：" + s.ListPrice.Trim());
            if (!string.IsNullOrWhiteSpace(s.Price)) lines.Add("到手价：" + s.Price.Trim());
            if (!string.IsNullOrWhiteSpace(s.Validity)) lines.Add("团购有效期：" + s.Validity.Trim());
            if (!string.IsNullOrWhiteSpace(s.UseRule)) lines.Add("使用规则：" + s.UseRule.Trim());
            if (!string.IsNullOrWhiteSpace(s.VerifyFlow)) lines.Add("核销流程：" + s.VerifyFlow.Trim());
            var poi = s.PoiName.Trim();
            // The address goes in parentheses after the store name, or stands alone when there is
            // no name.
            if (!string.IsNullOrWhiteSpace(s.PoiAddress)) poi = poi.Length > 0 ? poi + "（" + s.PoiAddress.Trim() + "）" : s.PoiAddress.Trim();
            if (poi.Length > 0) lines.Add("门店：" + poi);
            if (!string.IsNullOrWhiteSpace(s.PoiHours)) lines.Add("营业时间：" + s.PoiHours.Trim());
            return string.Join("\n", lines);
        }

        // 回贴货架详情进知识库：已有条目正文缺或待补就补上，没有这条才插入。
        static bool UpsertShelfFacts(string name, string content)
        {
            // Returns true only when a row was written. Any exception gives false, which Compute
            // treats as not synced.
            try
            {
                using var c = AppDb.Open();
                using (var u = c.CreateCommand())
                {
                    // Overwrites only rows whose content is null, short or a placeholder, so real
                    // text already in the table is kept. The title must match exactly, unlike the
                    // fuzzy ProductMatch lookup in Compute.
                    u.CommandText = "UPDATE knowledge SET content=$c WHERE kind='product' AND title=$t AND (content IS NULL OR length(trim(content))<12 OR content LIKE '%待补充%' OR content LIKE '%待补全%' OR content LIKE '%待完善%')";
                    u.Parameters.AddWithValue("$c", content); u.Parameters.AddWithValue("$t", name);
                    if (u.ExecuteNonQuery() > 0) return true;
                }
                using var i = c.CreateCommand();
                // Inserts only when no product row with this title exists. A title whose row
                // already holds real content gets neither update nor insert, and the method
                // returns false.
                i.CommandText = "INSERT INTO knowledge(title,content,kind) SELECT $t,$c,'product' WHERE NOT EXISTS(SELECT 1 FROM knowledge WHERE kind='product' AND title=$t)";
                i.Parameters.AddWithValue("$t", name); i.Parameters.AddWithValue("$c", content);
                return i.ExecuteNonQuery() > 0;
            }
            catch { return false; }
        }

        // 读货架：桶过期/不是对象 → 丢弃；新鲜桶里名字归一去重（新的优先）
        static List<Shelf> Fresh(out int buckets, out int staleBuckets, out int emptyFreshBuckets)
        {
            // buckets counts every key under the root. staleBuckets counts non-object, expired or
            // untimestamped buckets. emptyFreshBuckets counts fresh buckets with no usable item.
            buckets = 0; staleBuckets = 0; emptyFreshBuckets = 0;
            var list = new List<Shelf>();
            try
            {
                var raw = WorkspaceService.GetSetting(ShelfKey, "");
                if (string.IsNullOrWhiteSpace(raw)) return list;
                // A setting that is not a JSON object yields an empty list, which trips the
                // zero-item guard in Compute.
                if (JsonNode.Parse(raw) is not JsonObject root) return list;
                var cutoff = DateTimeOffset.UtcNow.AddDays(-ShelfDays()).ToUnixTimeMilliseconds();
                var pool = new List<(long At, Shelf S)>();
                foreach (var kv in root)
                {
                    buckets++;
                    if (kv.Value is not JsonObject b) { staleBuckets++; continue; }
                    long at = 0;
                    // "at" is parsed from its string form. A missing or unparsable value leaves 0,
                    // which the next line counts as stale.
                    try { if (b["at"] != null) long.TryParse(b["at"]!.ToString(), out at); } catch { }
                    if (at <= 0 || at < cutoff) { staleBuckets++; continue; }
                    var channel = b["channel"]?.ToString() ?? "";
                    var shop = b["shop"]?.ToString() ?? "";
                    var n = 0;
                    if (b["list"] is JsonArray arr)
                        foreach (var it in arr)
                        {
                            if (it is not JsonObject o) continue;
                            var nm = Clean(o["name"]?.ToString());
                            // Names under two characters after Clean, and lottery links, are
                            // skipped without counting toward n.
                            if (nm.Length < 2 || IsLotteryLink(nm)) continue;
                            n++;
                            pool.Add((at, new Shelf
                            {
                                Name = nm, Price = (o["salePrice"]?.ToString() ?? o["price"]?.ToString() ?? "").Trim(),
                                ListPrice = (o["listPrice"]?.ToString() ?? "").Trim(),
                                Shop = shop, Channel = channel,
                                GrouponId = (o["grouponId"]?.ToString() ?? "").Trim(),
                                Validity = (o["validity"]?.ToString() ?? "").Trim(),
                                UseRule = (o["useRule"]?.ToString() ?? "").Trim(),
                                VerifyFlow = (o["verifyFlow"]?.ToString() ?? "").Trim(),
                                PoiName = (o["poiName"]?.ToString() ?? "").Trim(),
                                PoiAddress = (o["poiAddress"]?.ToString() ?? "").Trim(),
                                PoiHours = (o["poiHours"]?.ToString() ?? "").Trim(),
                                At = at,
                            }));
                        }
                    if (n == 0) emptyFreshBuckets++;
                }
                // Newest first, so the first item kept for each StrictKey comes from the most
                // recent bucket and older duplicates are dropped.
                foreach (var (_, s) in pool.OrderByDescending(x => x.At))
                    if (!list.Any(x => StrictKey(x.Name) == StrictKey(s.Name))) list.Add(s);
            }
            catch (Exception e) { try { LogService.Info("商品对账：读货架失败 " + e.Message); } catch { } }
            return list;
        }

        /// <summary>
        /// Locker serialises Run calls from the timer thread and from Kick tasks.
        /// </summary>
        static readonly object Locker = new();
        /// <summary>
        /// One slot: at most one AutoFillIntoCategoryAsync call runs at a time across all QueueFill
        /// batches.
        /// </summary>
        static readonly SemaphoreSlim FillGate = new(1, 1);
        static DateTime _lastAt = DateTime.MinValue;
        static string _lastTrigger = "";
        /// <summary>
        /// Last serialised result; Run compares against it to skip unchanged writes, and Status
        /// returns it.
        /// </summary>
        static string _lastRaw = "";
        /// <summary>
        /// Time of the last accepted Kick, used for the 3-second debounce.
        /// </summary>
        static DateTime _kickAt = DateTime.MinValue;

        // 常驻：启动 20 秒后跑第一次，之后每 10 分钟跑一次
        public static void Start()
        {
            // Later calls return at once, so only one timer thread is started.
            if (_started) return;
            _started = true;
            new System.Threading.Thread(() =>
            {
                // Background thread, so it does not keep the process alive. The first run comes
                // after 20 s, and each later run 10 minutes after the previous one finished.
                System.Threading.Thread.Sleep(20000);
                while (true)
                {
                    // Exceptions are swallowed so that one failed run does not end the loop.
                    try { Run(true, "timer"); } catch { }
                    System.Threading.Thread.Sleep(TimeSpan.FromMinutes(10));
                }
            })
            { IsBackground = true, Name = "product-reconcile" }.Start();
        }

        static volatile bool _started;

        // 货架上传进来 → 1.5 秒后顺手对一次（3 秒内只认一次，不必干等下一轮）
        public static void Kick(string trigger)
        {
            var now = DateTime.UtcNow;
            // Kicks within 3 seconds of the last accepted one are dropped; an accepted kick
            // applies changes after 1.5 s, waiting on Locker if a timer run is active.
            if ((now - _kickAt).TotalSeconds < 3) return;
            _kickAt = now;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(1500);
                try { Run(true, trigger); } catch { }
            });
        }

        public static object Status()
        {
            // The in-memory result is used first; the persisted setting keeps the last result
            // available after a restart.
            if (_lastRaw.Length > 0)
                try { return JsonSerializer.Deserialize<JsonElement>(_lastRaw); } catch { }
            try
            {
                var raw = WorkspaceService.GetSetting(StateKey, "");
                if (!string.IsNullOrWhiteSpace(raw)) return JsonSerializer.Deserialize<JsonElement>(raw);
            }
            catch { }
            // Placeholder shown before any run has produced a result.
            return new { ok = true, apply = true, message = "还没跑过对账（手机打开商品页上传货架后自动跑）" };
        }

        public static object Run(bool apply, string trigger)
        {
            lock (Locker)
            {
                // The lock covers Compute's reads and the transaction, but the fill queued by
                // Compute runs after the lock is released.
                var result = Compute(apply, trigger);
                _lastAt = DateTime.Now; _lastTrigger = trigger;
                try
                {
                    // A serialisation failure is swallowed; the result is still returned.
                    var s = JsonSerializer.Serialize((object)result);
                    // 结果有变化才写库
                    if (!string.Equals(s, _lastRaw, StringComparison.Ordinal)) { _lastRaw = s; WorkspaceService.SetSetting(StateKey, s); }
                }
                catch { }
                return result;
            }
        }

        static object Compute(bool apply, string trigger)
        {
            // Computed once and put into every result object, including error results.
            var nowLocal = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var fresh = Fresh(out var buckets, out var staleBuckets, out var emptyFreshBuckets);

            // 断路器：读出 0 个商品 → 一律不对账（硬阻断，绝不按空货架停用整组）
            if (fresh.Count == 0)
            {
                // "empty_shelf" when some fresh bucket uploaded zero items, otherwise
                // "no_fresh_shelf". Either way nothing is disabled.
                var why = emptyFreshBuckets > 0
                    ? "货架是空的（" + emptyFreshBuckets + " 个桶上传了 0 个商品）→ 一个子分类都没动"
                    : "没有新鲜的货架数据（手机打开商品页会自动上传）→ 一个子分类都没动";
                return new { ok = true, nowLocal, trigger, apply, reason = emptyFreshBuckets > 0 ? "empty_shelf" : "no_fresh_shelf",
                    freshBuckets = buckets, staleBuckets, shelfDays = ShelfDays(), fresh = Array.Empty<object>(), message = why };
            }

            // 库里的分类
            var cats = new List<Cat>();
            try
            {
                using var c = AppDb.Open();
                using var q = c.CreateCommand();
                // Sorting by sort then id gives a fixed order. The stable OrderBy used in matching
                // then lets the earlier category win ties.
                q.CommandText = "SELECT id,name,grp,COALESCE(auto_kind,''),COALESCE(auto_key,''),COALESCE(enabled,1),COALESCE(sort,0) FROM categories ORDER BY sort,id";
                using var r = q.ExecuteReader();
                while (r.Read()) cats.Add(new Cat
                {
                    Id = r.GetInt64(0), Name = r.IsDBNull(1) ? "" : r.GetString(1), Grp = r.IsDBNull(2) ? "" : r.GetString(2),
                    Auto = string.Equals(r.IsDBNull(3) ? "" : r.GetString(3), AutoKindProduct, StringComparison.OrdinalIgnoreCase),
                    Key = r.IsDBNull(4) ? "" : r.GetString(4),
                    Enabled = r.IsDBNull(5) || r.GetInt64(5) != 0, Sort = r.IsDBNull(6) ? 0 : r.GetInt64(6),
                });
            }
            catch (Exception e) { return new { ok = false, nowLocal, trigger, message = "读分类失败：" + e.Message }; }

            // 货架详情匹配池（知识库 kind=product 的正文）
            var facts = new List<(string Title, string Content)>();
            try
            {
                using var c2 = AppDb.Open();
                using var q2 = c2.CreateCommand();
                // Only enabled product rows count. A read failure leaves the pool empty, so every
                // item is treated as lacking facts.
                q2.CommandText = "SELECT title,COALESCE(content,'') FROM knowledge WHERE kind='product' AND COALESCE(enabled,1)=1";
                using var r2 = q2.ExecuteReader();
                while (r2.Read()) facts.Add((r2.IsDBNull(0) ? "" : r2.GetString(0), r2.IsDBNull(1) ? "" : r2.GetString(1)));
            }
            catch { }

            var fresh2 = new List<object>();
            var toInsert = new List<(Shelf S, string Display, bool Complete)>();
            var toRename = new List<(Cat Cat, string Name)>();
            var toEnable = new List<Cat>();
            var toFill = new List<(long CatId, string Name)>();
            var noFacts = new List<string>();
            var factsSynced = 0;
            var used = new Dictionary<string, int>(StringComparer.Ordinal);
            // A category claimed by one shelf item cannot match another. Unclaimed enabled auto
            // categories become the disable list.
            var claimedCatIds = new HashSet<long>();

            foreach (var s in fresh)
            {
                // 已挂过的子分类：匹配优先走「记下的来源 key」（标题被改过照样对得上），其次才走标题；
                // 同一个分类绝不认两遍。
                var existing = cats.Where(c => c.Auto && !claimedCatIds.Contains(c.Id))
                    .Select(c => { var a = ProductMatch.Match(c.Key.Length > 0 ? c.Key : c.Name, s.Name);
                                   return (c, r: a.Same ? a : ProductMatch.Match(c.Name, s.Name)); })
                    .Where(t => t.r.Same).OrderBy(t => (int)t.r.Confidence).ThenByDescending(t => t.r.Score)
                    .Select(t => t.c).FirstOrDefault();
                if (existing != null) claimedCatIds.Add(existing.Id);

                // 货架详情补齐：知识库里没有这商品正文 → 用货架 validity/useRule/verifyFlow/poi 包一份回贴进知识库。
                var hit = facts.FirstOrDefault(f => ProductMatch.Same(f.Title, s.Name));
                if (hit.Title == null || !RealFacts(hit.Content))
                {
                    var d = DetailFacts(s);
                    if (RealFacts(d))
                    {
                        // A successful upsert is added to the local pool so later items in this
                        // run can match it. A failed upsert leaves hit unchanged, so the item
                        // counts as incomplete.
                        if (apply && UpsertShelfFacts(s.Name, d)) { facts.Add((s.Name, d)); hit = (s.Name, d); factsSynced++; }
                        else if (!apply) hit = (s.Name, d);       // 试算：不落库，也算作补齐了（预览用）
                    }
                }
                var complete = hit.Title != null && RealFacts(hit.Content);
                if (!complete) noFacts.Add(s.Name);
                // Computed for matched items too, so a changed short name or numbering renames the
                // existing category.
                var display = DisplayName(s.Name, used);
                if (existing == null)
                {
                    toInsert.Add((s, display, complete));
                    fresh2.Add(new { product = s.Name, price = s.Price, shop = s.Shop, channel = s.Channel, catId = 0L, display, action = "add", complete });
                }
                else
                {
                    if (!existing.Enabled) toEnable.Add(existing);
                    if (!string.Equals(existing.Name, display, StringComparison.Ordinal))
                        toRename.Add((existing, display));
                    // Runs on every pass, so a matched complete category is queued for filling
                    // again each run.
                    if (complete) toFill.Add((existing.Id, s.Name));   // 挂着的品：详情齐了就自动补满话术
                    fresh2.Add(new { product = s.Name, price = s.Price, shop = s.Shop, channel = s.Channel, catId = existing.Id, display,
                        action = existing.Enabled ? "keep" : "enable", complete });
                }
            }

            // Categories are only disabled, never deleted, so an item returning to the shelf
            // re-enables its category.
            var toDisable = cats.Where(c => c.Auto && c.Enabled && !claimedCatIds.Contains(c.Id)).ToList();

            var insertedCount = 0;
            var enabledCount = 0;
            var disabledCount = 0;
            var renamedCount = 0;

            if (apply)
            {
                try
                {
                    using var c = AppDb.Open();
                    using var tx = c.BeginTransaction();
                    long sort = SortBase;

                    foreach (var it in toInsert)
                    {
                        using var ins = c.CreateCommand();
                        ins.Transaction = tx;
                        // last_insert_rowid in the same command returns the new row id through
                        // ExecuteScalar.
                        ins.CommandText = "INSERT INTO categories(name,grp,sort,auto_kind,auto_key,enabled) VALUES($n,$g,$s,$k,$key,1); SELECT last_insert_rowid();";
                        ins.Parameters.AddWithValue("$n", it.Display);
                        ins.Parameters.AddWithValue("$g", AutoGrp);
                        ins.Parameters.AddWithValue("$s", sort++);
                        ins.Parameters.AddWithValue("$k", AutoKindProduct);
                        // s.Name already went through Clean in Fresh, so the stored key equals the
                        // shelf title used for matching.
                        ins.Parameters.AddWithValue("$key", Clean(it.S.Name));   // 来源 key = 货架标题
                        var newId = Convert.ToInt64(ins.ExecuteScalar());
                        insertedCount++;
                        // 富的（详情齐的）直接补话术；瘦的只建分类，等详情回贴后下一轮做
                        if (it.Complete) toFill.Add((newId, it.S.Name));
                    }
                    foreach (var (cat, name) in toRename)
                    {
                        using var u = c.CreateCommand();
                        u.Transaction = tx;
                        u.CommandText = "UPDATE categories SET name=$n WHERE id=$id";
                        u.Parameters.AddWithValue("$n", name);
                        u.Parameters.AddWithValue("$id", cat.Id);
                        u.ExecuteNonQuery();
                        renamedCount++;
                    }
                    foreach (var cat in toEnable)
                    {
                        using var u = c.CreateCommand();
                        u.Transaction = tx;
                        u.CommandText = "UPDATE categories SET enabled=1 WHERE id=$id";
                        u.Parameters.AddWithValue("$id", cat.Id);
                        u.ExecuteNonQuery();
                        enabledCount++;
                    }
                    foreach (var cat in toDisable)
                    {
                        using var u = c.CreateCommand();
                        u.Transaction = tx;
                        u.CommandText = "UPDATE categories SET enabled=0 WHERE id=$id";
                        u.Parameters.AddWithValue("$id", cat.Id);
                        u.ExecuteNonQuery();
                        disabledCount++;
                    }
                    // Any exception before this point disposes the transaction uncommitted, so no
                    // category change sticks. Knowledge upserts made earlier were outside the
                    // transaction and stay.
                    tx.Commit();

                    // 直播正挂着的品被停用了 → 清掉直播商品范围
                    if (toDisable.Count > 0)
                    {
                        // If the current live product matches a disabled category's name, the live
                        // scope is cleared. Any disable also invalidates the conductor pool.
                        var live = LiveProductScope.Get("") ?? "";
                        if (toDisable.FirstOrDefault(c0 => live.Length > 0 && LiveProductScope.SameProduct(live, c0.Name)) != null)
                            try { LiveProductScope.Set("", "", "card", true); } catch { }
                        try { ConductorService.InvalidatePool(); } catch { }
                    }
                }
                catch (Exception ex) { return new { ok = false, nowLocal, trigger, message = "写库失败：" + ex.Message }; }
            }

            // 变动日志（没变动不写）
            if (apply && (insertedCount > 0 || enabledCount > 0 || disabledCount > 0))
            {
                try
                {
                    var parts = new List<string>();
                    if (insertedCount > 0) parts.Add("新上架 " + insertedCount + " 个");
                    if (enabledCount > 0) parts.Add("重新上架 " + enabledCount + " 个");
                    if (disabledCount > 0) parts.Add("下架停用 " + disabledCount + " 个");
                    if (renamedCount > 0) parts.Add("改名 " + renamedCount + " 个");
                    LogService.Info("商品卡对账（" + trigger + "）：货架 " + fresh.Count + " 个品 · " + string.Join(" · ", parts));
                    if (toDisable.Count > 0)
                        LogService.Info("商品卡对账：已停用 " + string.Join("、", toDisable.Select(c => c.Name)) + "（话术与音频都保留，回架自动恢复）");
                }
                catch { }
            }

            // 话术补满：后台跑，用货架标题里的品名
            if (apply && toFill.Count > 0) QueueFill(toFill);

            // In a dry run the counters stay 0, and the message reports the planned list sizes
            // instead.
            var resultObj = new
            {
                ok = true,
                nowLocal, trigger, apply, shelfDays = ShelfDays(),
                freshBuckets = buckets, staleBuckets, shelfProducts = fresh.Count,
                inserted = insertedCount, renamed = renamedCount, enabled = enabledCount, disabled = disabledCount,
                disabledNames = toDisable.Select(c => c.Name).ToList(),
                pendingFacts = noFacts,
                factsSynced,
                fillTriggered = toFill.Select(x => x.Name).ToList(),
                fresh = fresh2,
                message = apply
                    ? "货架 " + fresh.Count + " 个品：新建 " + insertedCount + " · 启用 " + enabledCount + " · 停用 " + disabledCount
                    : "试算（没落库）：新建 " + toInsert.Count + " · 启用 " + toEnable.Count + " · 停用 " + toDisable.Count,
            };
            return resultObj;
        }

        // 后台补话术：一次只跑一批，不卡住对账。
        static void QueueFill(List<(long CatId, string Name)> items)
        {
            // Items run one after another inside a single task. Exceptions are logged per item and
            // the loop moves on to the next.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                foreach (var it in items)
                {
                    try
                    {
                        // A zero timeout does not wait. If another batch holds the gate, the rest
                        // of this batch is dropped, and later runs queue matched complete
                        // categories again.
                        if (!await FillGate.WaitAsync(0))   // 上一批话术还在生成 → 剩下的下一轮再补
                        {
                            try { LogService.Info("商品卡对账：上一批话术还在生成，剩下的下一轮再补（" + it.Name + "）"); } catch { }
                            break;
                        }
                        try { await TtsBatch.AutoFillIntoCategoryAsync(it.CatId, it.Name, "主播", TargetPerProduct); }
                        finally { FillGate.Release(); }
                    }
                    catch (Exception e) { try { LogService.Info("商品卡对账：话术自动补满失败 " + it.Name + " · " + e.Message); } catch { } }
                }
            });
        }
    }
}
