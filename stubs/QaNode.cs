// 替身：算力节点的问答库 /node/learn/qa/*（ask、miss、miss/done、upsert、learn、audio）。
// 一个真的小库（存在数据目录 qa.json）：upsert 写进去，ask 按存过的问题匹配，没命中的记成漏答，
// 漏答可标记处理完，learn 从一段稿子里抽「问句 + 下一句」成对入库。
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DallaTec.Stubs;

static class QaNode
{
    static readonly object Lk = new();

    sealed class Item
    {
        public long id { get; set; }
        public string tenant { get; set; } = "";
        public string industry { get; set; } = "";
        public string store { get; set; } = "";
        public string q { get; set; } = "";
        public string a { get; set; } = "";
        public List<string> aliases { get; set; } = [];
        public string scope { get; set; } = "";
        public string source { get; set; } = "";
        public long hits { get; set; }
    }

    sealed class Miss
    {
        public long id { get; set; }
        public string tenant { get; set; } = "";
        public string industry { get; set; } = "";
        public string store { get; set; } = "";
        public string text { get; set; } = "";
        public string norm { get; set; } = "";
        public long hits { get; set; }
        public long last_at { get; set; }
        public bool done { get; set; }
    }

    sealed class Db
    {
        public long next { get; set; } = 1;
        public List<Item> items { get; set; } = [];
        public List<Miss> misses { get; set; } = [];
    }

    static string DbPath(Ctx c) => Path.Combine(c.Dir, "qa.json");

    public static Resp Handle(Req r, string p, Ctx c)
    {
        lock (Lk)
        {
            var db = J.Load(DbPath(c), new Db());
            var j = r.Json;
            var dims = J.Obj(j, "dims");
            string tenant = J.Str(dims, "tenant"), industry = J.Str(dims, "industry"), store = J.Str(dims, "store");
            Resp resp;
            bool dirty = true;
            switch (p)
            {
                case "/node/learn/qa/ask": resp = Ask(db, J.Str(j, "text"), tenant, industry, store); break;
                case "/node/learn/qa/upsert":
                    int n = 0;
                    foreach (var it in J.Arr(j, "items"))
                    {
                        var aliases = it.TryGetProperty("aliases", out var al) && al.ValueKind == JsonValueKind.Array
                            ? al.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
                            : J.Str(it, "aliases").Split(['|', '，', ',', '、', '\n'], StringSplitOptions.RemoveEmptyEntries).ToList();
                        if (Upsert(db, tenant, industry, store, J.Str(it, "q"), J.Str(it, "a"), aliases, J.Str(it, "scope"), J.Str(it, "source"), J.Bool(j, "override"))) n++;
                    }
                    resp = Resp.Json(new { ok = true, upserted = n, total = db.items.Count });
                    break;
                case "/node/learn/qa/learn": resp = Learn(db, J.Str(j, "text"), tenant, industry, store, J.Str(j, "scope"), J.Bool(j, "register_miss")); break;
                case "/node/learn/qa/miss":
                    dirty = false;
                    var lim = int.TryParse(r.Q("limit"), out var l) ? Math.Clamp(l, 1, 500) : 50;
                    var rows = db.misses.Where(m => !m.done && Same(m.tenant, r.Q("tenant")) && Same(m.industry, r.Q("industry")) && Same(m.store, r.Q("store")))
                        .OrderByDescending(m => m.hits).ThenByDescending(m => m.last_at).Take(lim)
                        .Select(m => new { m.id, m.text, m.norm, m.hits, level = m.hits >= 3 ? "high" : m.hits >= 2 ? "mid" : "low", m.last_at })
                        .ToList();
                    resp = Resp.Json(new { ok = true, rows });
                    break;
                case "/node/learn/qa/miss/done":
                    var norms = J.Arr(j, "norms").Select(x => Norm(x.GetString() ?? "")).ToHashSet();
                    int d = 0;
                    foreach (var m in db.misses.Where(m => !m.done && norms.Contains(m.norm) && Same(m.tenant, tenant))) { m.done = true; d++; }
                    resp = Resp.Json(new { ok = true, done = d });
                    break;
                case "/node/learn/qa/audio":
                    dirty = false;
                    var hit = long.TryParse(r.Q("id"), out var id) ? db.items.FirstOrDefault(x => x.id == id) : null;
                    if (hit == null) return Resp.Json(new { ok = false, error = "没有这条问答" }, 404);
                    var wav = Espeak.Available ? Espeak.Speak(hit.a, 380, 50) : null;
                    return wav == null ? Resp.Json(new { ok = false, error = "espeak-ng 念不了" }, 503) : Resp.Bytes(wav, "audio/wav");
                default:
                    return Resp.Json(new { ok = false, error = "问答库没有这个接口：" + p }, 404);
            }
            if (dirty) J.Save(DbPath(c), db);
            return resp;
        }
    }

    /// <summary>维度为空 = 不限。</summary>
    static bool Same(string stored, string asked) => asked.Length == 0 || stored.Length == 0 || stored == asked;

    /// <summary>归一：去标点空白、转小写。</summary>
    static string Norm(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in (s ?? "").ToLowerInvariant())
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    static Resp Ask(Db db, string text, string tenant, string industry, string store)
    {
        var n = Norm(text);
        if (n.Length == 0) return Resp.Json(new { ok = false, source = "none", error = "text 为空" }, 400);
        Item? best = null;
        int bestScore = 0;
        foreach (var it in db.items.Where(x => Same(x.tenant, tenant) && Same(x.industry, industry) && Same(x.store, store)))
        {
            foreach (var cand in it.aliases.Prepend(it.q))
            {
                var cn = Norm(cand);
                if (cn.Length == 0) continue;
                // 完全一样最好；其次一方包含另一方（至少两个字）
                int score = cn == n ? 1000 : (cn.Length >= 2 && n.Contains(cn)) || (n.Length >= 2 && cn.Contains(n)) ? Math.Min(cn.Length, n.Length) : 0;
                if (score > bestScore) { bestScore = score; best = it; }
            }
        }
        if (best != null)
        {
            best.hits++;
            return Resp.Json(new
            {
                ok = true, source = "qa", question = best.q, answer = best.a,
                hit = new { path = "qa/" + best.id, id = best.id, score = bestScore },
                audio = new { url = "/node/learn/qa/audio?id=" + best.id }
            });
        }
        var m = db.misses.FirstOrDefault(x => x.norm == n && Same(x.tenant, tenant) && !x.done);
        if (m == null) db.misses.Add(m = new Miss { id = db.next++, tenant = tenant, industry = industry, store = store, text = text.Trim(), norm = n });
        m.hits++;
        m.last_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Resp.Json(new { ok = false, source = "none", miss = true, miss_id = m.id, hits = m.hits });
    }

    static bool Upsert(Db db, string tenant, string industry, string store, string q, string a, List<string> aliases, string scope, string source, bool overwrite)
    {
        var n = Norm(q);
        if (n.Length == 0 || a.Trim().Length == 0) return false;
        var it = db.items.FirstOrDefault(x => Norm(x.q) == n && x.tenant == tenant && x.industry == industry && x.store == store);
        if (it != null && !overwrite) return false;
        if (it == null) db.items.Add(it = new Item { id = db.next++, tenant = tenant, industry = industry, store = store });
        it.q = q.Trim(); it.a = a.Trim(); it.aliases = aliases.Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        it.scope = scope; it.source = source;
        // 录进库的问题不再算漏答
        foreach (var m in db.misses.Where(m => m.norm == n && Same(m.tenant, tenant))) m.done = true;
        return true;
    }

    static readonly Regex Question = new(@"[？?]|吗|呢|么|多少|怎么|几|哪|什么|能不能|有没有|是不是");

    /// <summary>按句切稿子：问句 + 后面一句陈述 成对入库；没答案的问句按需记漏答。</summary>
    static Resp Learn(Db db, string text, string tenant, string industry, string store, string scope, bool registerMiss)
    {
        var sents = Regex.Split(text ?? "", @"(?<=[。！？!?\n])").Select(s => s.Trim()).Where(s => Norm(s).Length >= 2).ToList();
        int pairs = 0, misses = 0;
        for (int i = 0; i < sents.Count; i++)
        {
            if (!Question.IsMatch(sents[i])) continue;
            if (i + 1 < sents.Count && !Question.IsMatch(sents[i + 1]))
            {
                if (Upsert(db, tenant, industry, "", sents[i], sents[i + 1], [], scope, "learn", false)) pairs++;
                i++;
            }
            else if (registerMiss)
            {
                var n = Norm(sents[i]);
                if (!db.misses.Any(m => m.norm == n && !m.done))
                {
                    db.misses.Add(new Miss { id = db.next++, tenant = tenant, industry = industry, store = store, text = sents[i], norm = n, hits = 1, last_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
                    misses++;
                }
            }
        }
        return Resp.Json(new { ok = true, sentences = sents.Count, learned = pairs, misses, total = db.items.Count });
    }
}
