/*
 * Binds this app to an organisation back end and pulls that organisation's products and script
 * packs into local settings and files. BaseUrl picks the server for each request, and Login posts
 * the account to get a bearer token. After a successful login it immediately runs Sync, which uses
 * the stored token to fetch products and packs. Products are written to a local file and also fill
 * empty product slots in the shared pack-card JSON. Everything persists through WorkspaceService
 * settings, so State, Bound and Unbind only read or clear those keys.
 */
namespace DallaTec.Data
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Nodes;

    /// <summary>
    /// 机构端绑定。登的是机构后台自己的账号，和设备授权是两回事。
    ///
    /// 调用关系和数据契约：
    ///   登录  POST {base}/api/org/login      {account, password} -> data.token
    ///   产品  GET  {base}/api/org/products   Authorization: Bearer token
    ///   话术包 GET {base}/api/org/packs       Authorization: Bearer token
    /// 三个都是【机构端】的 /api/org/…，一块登录后两个都拿得到。
    ///
    /// 环境变量 ZALMETIX_ORG_BASE 或设置项 org_base 可以覆盖 base。
    /// 解析一律吃字段别名，登录失败要给出看得懂的报错。
    /// </summary>
    public static class OrgService
    {
        /// <summary>
        /// Used only when neither the environment variable nor the org_base setting gives a
        /// non-blank value.
        /// </summary>
        public const string DefaultBase = "https://org.workbench.example";
        private const string KBase   = "org_base";
        private const string KToken  = "org_token";
        private const string KName   = "org_name";
        private const string KUser   = "org_user";

        /// <summary>
        /// These keys name both the stored settings and, for org_name and org_id, the fields Login
        /// reads from the returned user object.
        /// </summary>
        private const string KOrgId = "org_id";
        private const string KAt = "org_at";
        private const string KPacks = "org_packs";
        private const string KProducts = "org_products";
        private const string KItems = "org_script_items";


        /// <summary>
        /// 拿产品时顺手填进打包卡的「产品」格的那套。和打包卡完全是一份东西，
        /// 复用同一个 key，机构和打包卡永远不会各看各的。
        /// </summary>
        private const string IcCardsKey = "ic_cards_json";

        // ----------------------------------------------------------
        public static string BaseUrl()
        {
            // The base is resolved again on every request, so a changed setting takes effect on
            // the next call without restarting. Trailing slashes are stripped so paths that start
            // with "/" join cleanly.
            try
            {
                var env = (Environment.GetEnvironmentVariable("ZALMETIX_ORG_BASE") ?? "").Trim().TrimEnd('/');
                if (env.Length > 0) return env;   // 环境变量优先（换环境最快的口子）
            }
            catch { }
            try
            {
                var cfg = (WorkspaceService.GetSetting(KBase, "") ?? "").Trim().TrimEnd('/');
                if (cfg.Length > 0) return cfg;
            }
            catch { }
            return DefaultBase;
        }

        public static string Dir
        {
            get
            {
                // Each read re-creates the directory, and any failure is ignored. Later file
                // writes that fail are swallowed by their own catch blocks.
                var d = System.IO.Path.Combine(AppDb.DataDir, "org");
                try { System.IO.Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }

        private static string S(string key)
        {
            // Turns a null value or a settings exception into "", so callers can test Length
            // without null checks.
            try { return WorkspaceService.GetSetting(key, "") ?? ""; } catch { return ""; }
        }

        /// <summary>已经绑上了机构后台账号么。和「绑设备」是两回事，别搅在一起。</summary>
        public static bool Bound() => S(KToken).Length > 0;

        // ----------------------------------------------------------
        public static object State()
        {
            // The counts are stored as strings, and ToInt turns missing or non-numeric values into
            // 0. A fresh install therefore reports 0 for all three.
            var bound = Bound();
            return new
            {
                ok = true,
                bound,
                baseUrl = BaseUrl(),
                name  = S(KName),
                orgId = S(KOrgId),
                user  = S(KUser),
                at    = S(KAt),

                // 两套数据各拿到了多少条。
                packCount  = ToInt(S(KPacks)),
                itemCount  = ToInt(S(KItems)),
                productCount = ToInt(S(KProducts)),

                needLogin = !bound
            };
        }

        // ================================================================
        //  请求与登录
        // ================================================================

        private static int ToInt(string s) => int.TryParse(s, out var x) ? x : 0;

        /// <summary>
        /// One shared client with a 25-second timeout. Requests use the synchronous Send, so
        /// callers block until the response arrives or the timeout throws.
        /// </summary>
        private static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(25)
        };

        /// <summary>
        /// Returns the response body whatever the HTTP status is. Callers decide success from the
        /// JSON "code" field, not from the status line. An empty token sends no Authorization
        /// header, which is how Login calls it.
        /// </summary>
        private static string Post(string path, object body, string token)
        {
            using (var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, BaseUrl() + path))
            {
                var payload = JsonSerializer.Serialize(body);
                req.Content = new System.Net.Http.StringContent(payload, Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                using (var resp = Http.Send(req))
                using (var reader = new System.IO.StreamReader(resp.Content.ReadAsStream()))
                    return reader.ReadToEnd();
            }
        }

        private static string Get(string path, string token)
        {
            using (var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, BaseUrl() + path))
            {
                if (!string.IsNullOrEmpty(token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                using (var resp = Http.Send(req))
                using (var reader = new System.IO.StreamReader(resp.Content.ReadAsStream()))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// 登机构后台：
        ///   POST {base}/api/org/login   {account, password}
        ///   → {code:200, data:{token, user:{…}}}
        /// 只存 token；过期时，下一次拉数据会回一个清楚的错。
        /// </summary>
        public static object Login(string user, string pass)
        {
            // The account is trimmed but the password is sent exactly as given, spaces included.
            user = (user ?? "").Trim();
            if (user.Length == 0) return new { ok = false, msg = "先填机构后台账号" };
            if (string.IsNullOrEmpty(pass)) return new { ok = false, msg = "先填机构后台密码" };

            string raw;
            // Only transport errors land here, such as DNS failure, refused connection or timeout.
            // The message names the base URL so a wrong override is easy to spot.
            try { raw = Post("/api/org/login", new { account = user, password = pass }, ""); }
            catch (Exception ex) { return new { ok = false, msg = "连不上机构服务（" + BaseUrl() + "）：" + ex.Message }; }

            JsonElement r;
            // Clone copies the root out of the document so it stays usable after the using block
            // disposes the document.
            try { using (var doc = JsonDocument.Parse(raw)) r = doc.RootElement.Clone(); }
            catch { return new { ok = false, msg = "机构服务回了看不懂的内容", probe = Trunc(raw) }; }

            // A missing or non-numeric code reads as 0. With no msg, the user then sees "登录失败（0）".
            var code = OptInt(r, "code", 0);
            if (code != 200)
            {
                var m = OptStr(r, "msg");
                if (m.Length == 0) m = "登录失败（" + code + "）";
                return new { ok = false, msg = m };
            }

            // If data or token is absent, OptObj yields an undefined element and OptStr returns
            // "". That path ends in the "no token" message, not an exception.
            var data = OptObj(r, "data");
            var token = OptStr(data, "token");
            if (token.Length == 0) return new { ok = false, msg = "登录成功但没拿到令牌，联系技术" };

            var u = OptObj(data, "user");
            // Only the token, the trimmed account and profile fields are stored. The password is
            // never saved, so an expired token requires logging in again.
            WorkspaceService.SetSetting(KToken, token);
            WorkspaceService.SetSetting(KUser, user);
            WorkspaceService.SetSetting(KName, OptStr(u, KName));
            WorkspaceService.SetSetting(KOrgId, OptStr(u, KOrgId));
            WorkspaceService.SetSetting(KAt, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // 登上去就顺手把商品和话术包拉一遍 —— 绑的人立刻看得到东西在不在。
            var pull = Sync();
            // The login itself has already succeeded even when pull reports ok = false. The caller
            // must inspect pull separately.
            return new { ok = true, state = State(), pull };
        }

        // ================================================================
        //  同步：机构端商品 + 机构端话术包。两个一起拉，登一次都有了。
        // ================================================================

        public static object Sync()
        {
            var token = S(KToken);
            if (token.Length == 0) return new { ok = false, msg = "还没登录机构后台" };

            // ---- 机构端产品 → 本机 + 顺手填进打包卡的「产品」格 ----
            int products = 0, cardsFilled = 0, cardsHad = 0;
            string pBad = "";
            try
            {
                // Products are expected at data.items. Each item's name and price are looked up
                // through the alias lists below.
                var raw = Get("/api/org/products", token);
                var r = JsonDocument.Parse(raw).RootElement;
                if (OptInt(r, "code", 0) != 200)
                {
                    pBad = OptStr(r, "msg");
                }
                else
                {
                    var data = OptObj(r, "data");
                    var names = new List<string>();
                    var prices = new List<string>();
                    if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("items", out var arrP)
                        && arrP.ValueKind == JsonValueKind.Array)
                        foreach (var it in arrP.EnumerateArray())
                        {
                            // 名称和价格都吃一串别名，取第一个有值的
                            var nm = FirstStr(it, "name", "title", "product_name", "goods_name", "pname");
                            // Unnamed items are skipped before both lists are appended, so
                            // names[i] and prices[i] always describe the same item.
                            if (nm.Length == 0) continue;
                            names.Add(nm);
                            prices.Add(FirstStr(it, "price", "sale_price", "selling_price", "current_price", "list_price"));
                        }
                    products = names.Count;
                    try
                    {
                        // Only names are written to products.json; prices go only into the pack
                        // cards. The file is written as UTF-8 without a BOM.
                        var obj = new { syncedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), count = products, items = names };
                        System.IO.File.WriteAllText(System.IO.Path.Combine(Dir, "products.json"),
                            JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
                    }
                    catch { }
                    // The count is updated only after a code-200 reply. On failure the previously
                    // stored count stays as it was.
                    WorkspaceService.SetSetting(KProducts, products.ToString());

                    // 顺手填进打包卡的「产品」格。
                    // 只填「空着」的那一格：已经填好的产品一律不覆盖。
                    var (f, h) = FillEmptyCards(names, prices);
                    cardsFilled = f; cardsHad = h;
                }
            }
            catch (Exception ex) { pBad = ex.Message; }

            // ---- 机构端话术包 → 本机 ----
            int packs = 0, items = 0;
            string bBad = "";
            try
            {
                // Packs are expected at data.list. Each element counts as one pack, and its
                // item_count values are summed.
                var raw = Get("/api/org/packs", token);
                var r = JsonDocument.Parse(raw).RootElement;
                if (OptInt(r, "code", 0) == 200)
                {
                    var data = OptObj(r, "data");
                    if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("list", out var arr)
                        && arr.ValueKind == JsonValueKind.Array)
                        foreach (var p in arr.EnumerateArray())
                        {
                            packs++;
                            items += OptInt(p, "item_count", 0);
                        }
                    // The raw response body is saved unchanged, unlike products.json, which is
                    // rebuilt from names.
                    try { System.IO.File.WriteAllText(System.IO.Path.Combine(Dir, "packs.json"), raw, new UTF8Encoding(false)); }
                    catch { }
                    WorkspaceService.SetSetting(KPacks, packs.ToString());
                    WorkspaceService.SetSetting(KItems, items.ToString());
                }
                else bBad = OptStr(r, "msg");
            }
            catch (Exception ex) { bBad = ex.Message; }

            // The sync time is stamped even when both pulls failed.
            WorkspaceService.SetSetting(KAt, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // ok reflects only the product pull. A pack failure is reported through packWarn
            // without making ok false.
            return new { ok = pBad.Length == 0, products, productWarn = pBad, cardsFilled, cardsHad, packs, items, packWarn = bBad, state = State() };
        }

        /// <summary>
        /// 把机构产品填进打包卡的「产品」格，只填空着的，已有的一律不动。
        /// 返回（新填了几格，已经有了或放不下的几个）。
        /// </summary>
        private static (int filled, int had) FillEmptyCards(List<string> names, List<string> prices)
        {
            // 只碰 c1…c12 这 12 格的产品字段，别的都不动。
            JsonObject root;
            // Card data is one flat JSON object whose keys look like "c3.name" and "c3.price".
            // Field reads one such key and returns it trimmed, or "" if it is absent or null.
            string Field(int slot, string f)
            {
                try
                {
                    return root.TryGetPropertyValue("c" + slot + "." + f, out var n) && n != null ? n.ToString().Trim() : "";
                }
                catch { return ""; }
            }
            try
            {
                var raw = WorkspaceService.GetSetting(IcCardsKey, "") ?? "";
                // Blank, unparsable or non-object stored JSON all start from an empty object.
                root = !string.IsNullOrWhiteSpace(raw) ? (JsonNode.Parse(raw) as JsonObject ?? new JsonObject()) : new JsonObject();
            }
            catch { root = new JsonObject(); }

            var already = new HashSet<string>(StringComparer.Ordinal);
            // Names already in the slots are collected with ordinal comparison, so matching is
            // case-sensitive and "Tea" and "tea" count as different products.
            for (int s = 1; s <= 12; s++) { var nm = Field(s, "name"); if (nm.Length > 0) already.Add(nm); }

            int filled = 0, had = 0;
            for (int i = 0; i < names.Count; i++)
            {
                var nm = names[i].Trim();
                if (nm.Length == 0) continue;
                // A name seen earlier in this same list is counted here too, because every filled
                // name is added to already.
                if (already.Contains(nm)) { had++; continue; }   // 同名的已经填过，不重复占格

                // 找一张空着的格
                int slot = 0;
                // The first empty slot is searched again for each product. Because a filled slot
                // gets a name, the next search moves on. Example: slots 1 and 3 hold "A" and "B",
                // and names are ["B","C","D"]. B counts as had, C goes to slot 2 and D to slot 4,
                // so the result is (2, 1).
                for (int s = 1; s <= 12; s++)
                    if (Field(s, "name").Length == 0) { slot = s; break; }
                if (slot == 0) { had++; continue; }   // 格子满了，就别挤了

                root["c" + slot + ".name"] = nm;
                var pr = prices.Count > i ? (prices[i] ?? "").Trim() : "";
                // An empty price writes nothing, so any price key the slot already had is left in
                // place.
                if (pr.Length > 0) root["c" + slot + ".price"] = pr;
                root["c" + slot + ".source"] = "机构";                 // 这格的来处，别误当成打包卡自己录的
                already.Add(nm);
                filled++;
            }

            // The settings value is rewritten only when at least one slot changed.
            if (filled > 0)
                try { WorkspaceService.SetSetting(IcCardsKey, root.ToJsonString()); } catch { }
            return (filled, had);
        }

        /// <summary>解绑。只清机构后台的那份凭证，不动设备授权、不动本机的话术包。</summary>
        public static object Unbind()
        {
            // org_base is not cleared, so a custom server survives unbinding. The files under Dir
            // and products already placed in pack cards also remain.
            foreach (var k in new[] { KToken, KName, KUser, KOrgId, KAt, KPacks, KProducts, KItems })
                try { WorkspaceService.SetSetting(k, ""); } catch { }
            return new { ok = true, state = State() };
        }

        // ---------- 小工具，都吃别名不死等 ----------
        private static string Trunc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Caps the raw reply shown as probe at 200 characters.
            return s.Length > 200 ? s.Substring(0, 200) : s;
        }

        /// <summary>
        /// Keys are tried in order. A blank string is skipped, and a number is returned as its raw
        /// JSON text. Only when no key matches does the lookup descend into a nested "payload"
        /// object, so a top-level value always wins. Example: {"payload":{"title":"X"}} gives "X".
        /// </summary>
        private static string FirstStr(JsonElement o, params string[] keys)
        {
            if (o.ValueKind != JsonValueKind.Object) return "";
            foreach (var k in keys)
                if (o.TryGetProperty(k, out var v))
                {
                    if (v.ValueKind == JsonValueKind.String) { var s = (v.GetString() ?? "").Trim(); if (s.Length > 0) return s; }
                    else if (v.ValueKind == JsonValueKind.Number) return v.ToString();
                }
            // payload 一层
            if (o.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.Object) return FirstStr(p, keys);
            return "";
        }

        private static JsonElement OptObj(JsonElement o, string key)
        {
            if (o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Object) return v;
            // Returns an undefined element instead of throwing, so chained OptStr, OptInt and
            // FirstStr calls fall back to their defaults.
            return default;
        }

        private static string OptStr(JsonElement o, string key)
        {
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var v)) return "";
            if (v.ValueKind == JsonValueKind.String) return (v.GetString() ?? "").Trim();
            // Booleans, null, arrays and objects all give "".
            if (v.ValueKind == JsonValueKind.Number) return v.ToString();
            return "";
        }

        private static int OptInt(JsonElement o, string key, int def)
        {
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var v)) return def;
            // A number that is not a whole value fitting in Int32, such as 2.5, gives def. A
            // numeric string such as "200" is also accepted.
            if (v.ValueKind == JsonValueKind.Number) return v.TryGetInt32(out var n) ? n : def;
            if (v.ValueKind == JsonValueKind.String) return int.TryParse(v.GetString(), out var n) ? n : def;
            return def;
        }
    }
}
