// 替身：话术中转 …/script/generate、…/script/reference、…/script/product（云端写稿 / 参考稿 / 成品稿）。
// generate 用请求里给的稿子（items / productScriptBest），没给就用商品名和属性拼出几段；按商品存下来，
// product 按商品回读成品稿；reference 存参考稿并回参考编号，GET 原样读回。回包外面包一层 {code, data}。
using System.Text.Json;

namespace DallaTec.Stubs;

static class ScriptRelay
{
    static readonly object Lk = new();

    sealed class Seg
    {
        public string id { get; set; } = "";
        public string text { get; set; } = "";
        public long dur_ms { get; set; }
        public string audio { get; set; } = "";
    }

    sealed class Version
    {
        public string version { get; set; } = "1";
        public string role { get; set; } = "";
        public string voice { get; set; } = "";
        public bool ready { get; set; } = true;
        public List<Seg> segments { get; set; } = [];
        public long updated_at { get; set; }
    }

    sealed class Product
    {
        public string product { get; set; } = "";
        public string tenant { get; set; } = "";
        public List<Version> versions { get; set; } = [];
    }

    sealed class Reference
    {
        public string ref_key { get; set; } = "";
        public List<string> segments { get; set; } = [];
        public long updated_at { get; set; }
    }

    sealed class Db
    {
        public Dictionary<string, Product> products { get; set; } = new();
        public Dictionary<string, Reference> refs { get; set; } = new();
    }

    static string DbPath(Ctx c) => Path.Combine(c.Dir, "scripts.json");

    static Resp Ok(object data) => Resp.Json(new { code = 200, data, msg = "ok" });
    static Resp Fail(int code, string msg) => Resp.Json(new { code, data = msg, msg });

    public static Resp? Handle(Req r, Ctx c)
    {
        var p = r.Path;
        lock (Lk)
        {
            var db = J.Load(DbPath(c), new Db());
            if (p.EndsWith("/script/generate") && r.Method == "POST") return Generate(r, c, db);
            if (p.EndsWith("/script/product") && r.Method == "GET") return ProductGet(r, db);
            if (p.EndsWith("/script/reference"))
                return r.Method == "POST" ? RefPost(r, c, db) : RefGet(r, db);
        }
        return null;
    }

    static string Pid(string productId, string product) => (productId.Trim().Length > 0 ? productId : product).Trim();

    static Resp Generate(Req r, Ctx c, Db db)
    {
        var j = r.Json;
        var product = J.Str(j, "product").Trim();
        var pid = Pid(J.Str(j, "productId"), product);
        if (pid.Length == 0) return Fail(400, "productId 和 product 都是空的");
        var texts = J.Arr(j, "productScriptBest").Concat(J.Arr(j, "items"))
            .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : J.Str(x, "text"))
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        var per = (int)Math.Clamp(J.Num(j, "per", 5), 1, 200);
        if (texts.Count == 0) texts = FromAttrs(product.Length > 0 ? product : pid, J.Obj(j, "attrs"), per);
        if (texts.Count > per) texts = texts.Take(per).ToList();
        var ver = J.Str(j, "version");
        var v = new Version
        {
            version = ver.Length > 0 ? ver : "1", role = J.Str(j, "role"), voice = J.Str(j, "voice"),
            updated_at = J.NowMs,
            segments = texts.Select((t, i) => new Seg { id = "s" + (i + 1), text = t, dur_ms = (long)(t.Length * 60000.0 / 305) }).ToList()
        };
        if (!db.products.TryGetValue(pid, out var prod)) db.products[pid] = prod = new Product();
        prod.product = product; prod.tenant = J.Str(j, "tenant");
        prod.versions.RemoveAll(x => x.version == v.version);
        prod.versions.Add(v);
        J.Save(DbPath(c), db);
        return Ok(new { ok = true, productId = pid, version = v.version, count = v.segments.Count, step = "done", segments = v.segments });
    }

    /// <summary>没给稿子：用商品名和每个属性拼一段；属性不够就按商品名补。</summary>
    static List<string> FromAttrs(string product, JsonElement attrs, int per)
    {
        var facts = new List<string>();
        if (attrs.ValueKind == JsonValueKind.Object)
            foreach (var a in attrs.EnumerateObject())
            {
                var v = a.Value.ValueKind == JsonValueKind.String ? a.Value.GetString() ?? "" : a.Value.GetRawText();
                if (v.Trim().Length > 0) facts.Add(a.Name + "是" + v.Trim());
            }
        var list = new List<string>();
        for (int i = 0; i < Math.Max(1, per); i++)
        {
            var f = facts.Count > 0 ? facts[i % facts.Count] : "";
            var g = facts.Count > 1 ? facts[(i + 1) % facts.Count] : "";
            var s = "这款" + product + (f.Length > 0 ? "，" + f : "") + (g.Length > 0 && g != f ? "，" + g : "") + "，第" + (i + 1) + "段讲解。";
            list.Add(s);
        }
        return list;
    }

    static Resp ProductGet(Req r, Db db)
    {
        var pid = Pid(r.Q("productId"), r.Q("product"));
        if (!db.products.TryGetValue(pid, out var prod) || prod.versions.Count == 0)
            return Fail(404, "云端还没有「" + pid + "」的成品稿");
        var vs = prod.versions.Where(v => r.Q("version").Length == 0 || v.version == r.Q("version"))
                              .Where(v => r.Q("role").Length == 0 || v.role.Length == 0 || v.role == r.Q("role")).ToList();
        if (vs.Count == 0) return Fail(404, "云端没有「" + pid + "」这个版本的成品稿");
        var pick = vs.OrderByDescending(v => v.updated_at).First();
        return Ok(new
        {
            productId = pid, product = prod.product, ready = pick.ready, segments = pick.segments,
            audio_count = pick.segments.Count(s => s.audio.Length > 0),
            versions = r.Q("list") == "1" ? vs : null
        });
    }

    static string RefKey(string tenant, string pid, string version) => tenant + "|" + pid + "|" + (version.Length > 0 ? version : "1");

    static Resp RefPost(Req r, Ctx c, Db db)
    {
        var j = r.Json;
        var pid = Pid(J.Str(j, "productId"), J.Str(j, "product"));
        if (pid.Length == 0) return Fail(400, "productId 和 product 都是空的");
        var segs = J.Arr(j, "segments").Select(x => J.Str(x, "text").Trim()).Where(x => x.Length > 0).ToList();
        if (segs.Count == 0) return Fail(400, "参考稿没有文字");
        var key = RefKey(J.Str(j, "tenant"), pid, J.Str(j, "version"));
        var rf = new Reference { ref_key = "ref_" + J.Sha256(System.Text.Encoding.UTF8.GetBytes(key))[..12], segments = segs, updated_at = J.NowMs };
        db.refs[key] = rf;
        J.Save(DbPath(c), db);
        return Ok(new { ok = true, rf.ref_key, count = segs.Count, rf.updated_at });
    }

    static Resp RefGet(Req r, Db db)
    {
        var pid = Pid(r.Q("productId"), r.Q("product"));
        var key = RefKey(r.Q("tenant"), pid, r.Q("version"));
        // 没带租户时按商品 + 版本找
        var rf = db.refs.TryGetValue(key, out var hit) ? hit
            : r.Q("tenant").Length == 0 ? db.refs.Where(kv => kv.Key.EndsWith(key)).Select(kv => kv.Value).OrderByDescending(x => x.updated_at).FirstOrDefault() : null;
        if (rf == null) return Fail(404, "没有「" + pid + "」的参考稿");
        return Ok(new { ok = true, rf.ref_key, count = rf.segments.Count, rf.updated_at, segments = rf.segments.Select(t => new { text = t }) });
    }
}
