// 替身：大模型接口（OpenAI 兼容 POST /chat/completions，也支持 "stream":true 的 SSE）。
// 没有模型：读请求里的系统提示和用户消息，按提示要的形状拼答案 ——
//   「回复…：X」→ 回 X；要 JSON 数组 → 照提示里的元素模板，对用户消息里的每一条（D1: … / 1. …）填一个对象；
//   要 N 条 / N 行 → N 行（提示要编号就编号）；其余 → 一句话。句子用的词都取自请求本身
//   （用户消息里「键：值」的值、「」里的词、系统提示里「· 名：说明」的商品事实）。
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DallaTec.Stubs;

static class ChatModel
{
    public static Resp Handle(Req r)
    {
        var j = r.Json;
        if (j.ValueKind != JsonValueKind.Object)
            return Resp.Json(new { error = new { message = "请求体不是 JSON", type = "invalid_request_error" } }, 400);
        var auth = r.H("Authorization");
        // Any non-empty bearer token is accepted here, whereas the OpenAI API rejects an unknown
        // key with a 401.
        if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth[7..].Trim().Length == 0)
            return Resp.Json(new { error = new { message = "缺少 API Key", type = "authentication_error" } }, 401);
        string sys = "", user = "";
        // Only system and user messages are read, and only the last user message is kept; a real
        // model sees the whole conversation, including assistant turns.
        foreach (var m in J.Arr(j, "messages"))
        {
            var role = J.Str(m, "role");
            var content = J.Str(m, "content");
            if (role == "system") sys += (sys.Length > 0 ? "\n" : "") + content;
            else if (role == "user") user = content;
        }
        if (user.Length == 0 && sys.Length == 0)
            return Resp.Json(new { error = new { message = "messages 为空", type = "invalid_request_error" } }, 400);
        // Sampling parameters such as max_tokens and temperature are ignored, so the answer length
        // never follows max_tokens as it does with the OpenAI API.
        var answer = Compose(sys, user);
        // The model name is echoed back without being checked, whereas the OpenAI API answers an
        // unknown model with an error.
        var model = J.Str(j, "model");
        // The id is a hash of the request body, so identical requests get identical ids; the
        // OpenAI API issues a fresh id for each call.
        var id = "chatcmpl-" + J.Sha256(r.Body)[..16];
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (J.Bool(j, "stream"))
        {
            return new Resp
            {
                ContentType = "text/event-stream; charset=utf-8",
                Stream = s =>
                {
                    void Send(object o) { var b = Encoding.UTF8.GetBytes("data: " + JsonSerializer.Serialize(o, Resp.Opts) + "\n\n"); s.Write(b); s.Flush(); }
                    // Chunks are fixed 8-character slices, and none carries the "assistant" role
                    // that the OpenAI stream sends in its first delta.
                    for (int i = 0; i < answer.Length; i += 8)
                        Send(new { id, @object = "chat.completion.chunk", created, model, choices = new[] { new { index = 0, delta = new { content = answer.Substring(i, Math.Min(8, answer.Length - i)) }, finish_reason = (string?)null } } });
                    Send(new { id, @object = "chat.completion.chunk", created, model, choices = new[] { new { index = 0, delta = new { content = "" }, finish_reason = (string?)"stop" } } });
                    var done = Encoding.UTF8.GetBytes("data: [DONE]\n\n");
                    s.Write(done);
                    s.Flush();
                }
            };
        }
        // Token counts are estimated as half the character count, not counted with a tokenizer as
        // the OpenAI API does.
        int pt = (sys.Length + user.Length) / 2, ct = answer.Length / 2;
        return Resp.Json(new
        {
            id, @object = "chat.completion", created, model,
            choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
            usage = new { prompt_tokens = pt, completion_tokens = ct, total_tokens = pt + ct }
        });
    }

    // ---------- 拼答案 ----------

    public static string Compose(string sys, string user)
    {
        var all = sys + "\n" + user;
        // 1) 「回复两个字：正常」这类：直接回冒号后那个词
        var echo = Regex.Match(user, @"(?:只)?回(?:复|答)[^：:\n]{0,8}[：:][ \t]*([^\s，。,.!！]+)");   // 词要在同一行，「快捷回复：」后面换行列清单的不算
        if (echo.Success) return echo.Groups[1].Value;

        var facts = Facts(sys, user);
        // 2) 要 JSON
        if (Regex.IsMatch(all, "json", RegexOptions.IgnoreCase))
        {
            var tpl = Template(all);
            var wantsArray = Regex.IsMatch(all, @"数组|array|\[\s*\{", RegexOptions.IgnoreCase);
            var items = Items(user, facts);
            // 答案里不掺别的条目的原文
            var texts = items.Select(x => x.text.Trim()).ToHashSet();
            var objs = items.Select((it, i) => Fill(tpl, it.id, it.text, i, facts, texts)).ToList();
            return wantsArray ? JsonSerializer.Serialize(objs, Resp.Opts)
                              : JsonSerializer.Serialize(objs.FirstOrDefault() ?? Fill(tpl, "1", user, 0, facts, texts), Resp.Opts);
        }
        var len = Length(user) ?? Length(sys) ?? 40;
        // 3) 要 N 条
        var n = Count(user) ?? (Regex.IsMatch(user, "一条|一句|一段") ? null : Count(sys, true));
        if (n is > 1)
        {
            var numbered = !Regex.IsMatch(all, "不要编号|不编号") && Regex.IsMatch(all, @"编号|1\.\s*2\.");
            var lines = new List<string>();
            // 逐句换一组词的顺序；截短后撞车的就往后挑下一组
            for (int i = 0, k = 0; i < Math.Min(n.Value, 200); i++, k++)
            {
                var line = Sentence(facts, k, len);
                for (int t = 0; t < 24 && lines.Contains(line); t++) line = Sentence(facts, ++k, len);
                lines.Add(line);
            }
            return string.Join("\n", lines.Select((l, i) => numbered ? (i + 1) + ". " + l : l));
        }
        // 4) 一句话
        return Sentence(facts, 0, len);
    }

    static readonly Regex Instruction = new("⛔|不许|不要|不得|禁止|必须|只准|只能|请|要求|输出|格式|规则|\\*\\*");

    /// <summary>请求里能拿来说的词：用户消息的「键：值」、「」里的词，再是系统提示里「· 名：说明」的商品事实。</summary>
    static List<string> Facts(string sys, string user)
    {
        var list = new List<string>();
        void Add(string s)
        {
            s = Regex.Replace(s ?? "", @"（[^）]*）|\([^)]*\)", "").Trim().Trim('"', '“', '”', '「', '」', '。', '，', ' ');
            if (s.Length < 2 || s.Length > 40 || Instruction.IsMatch(s)) return;
            if (!list.Contains(s)) list.Add(s);
        }
        foreach (var line in user.Split('\n'))
        {
            var m = Regex.Match(line, @"^\s*[·•\-]?\s*[^：:]{1,20}[：:]\s*(.+)$");
            if (m.Success) foreach (var part in Regex.Split(m.Groups[1].Value, "[，。；;]")) Add(part);
        }
        foreach (Match m in Regex.Matches(user, "「([^」]{1,30})」|“([^”]{1,30})”")) Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        foreach (Match m in Regex.Matches(sys, @"(?m)^\s*[·•]\s*([^：:\n]{1,30})[：:]\s*(.+)$"))
        {
            Add(m.Groups[1].Value);
            foreach (var part in Regex.Split(m.Groups[2].Value, "[，。；;、]")) Add(part);
        }
        if (list.Count == 0)
            foreach (var part in Regex.Split(user, @"[，。；;！？!?\n]")) Add(part);
        if (list.Count == 0)
            foreach (var part in Regex.Split(sys, @"[，。；;！？!?\n]")) Add(part);
        // 前面的（用户消息里的）最要紧，只留 16 个
        return list.Count > 16 ? list.Take(16).ToList() : list;
    }

    /// <summary>第 i 句：从请求的词里挑一组顺序（起点、方向、个数轮换），拼到目标字数上下。</summary>
    static string Sentence(List<string> facts, int i, int len)
    {
        if (facts.Count == 0) return "好的。";
        int f = facts.Count, start = i % f, dir = (i / f) % 2 == 0 ? 1 : -1, take = f - (i / (2 * f)) % f;
        var sb = new StringBuilder();
        for (int k = 0; k < take; k++)
        {
            var w = facts[((start + dir * k) % f + f) % f];
            if (sb.Length > 0 && (sb.Length >= len * 0.8 || sb.Length + w.Length > len * 1.3)) break;
            if (sb.Length > 0) sb.Append('，');
            sb.Append(w);
        }
        return sb.Append('。').ToString();
    }

    /// <summary>用户消息里要几条（宽松）；系统提示里只认「输出 / 给 / 写 N 条」这种明说的。</summary>
    static int? Count(string s, bool strict = false)
    {
        var pats = strict
            ? new[] { @"(?:只输出|输出|直接给|给出|生成|再写|写)\s*(\d+)\s*[条行句]" }
            : new[] { @"共\s*(\d+)\s*[条行句版]", @"(?:直接给|再写|给出|生成|写|输出)\s*(\d+)\s*[条行句版]", @"(\d+)\s*[条行](?![^，。\n]*字)" };
        foreach (var pat in pats)
        {
            var m = Regex.Match(s, pat);
            if (m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > 0) return n;
        }
        return null;
    }

    static int? Length(string s)
    {
        var m = Regex.Match(s, @"(\d+)\s*[~～\-–到]\s*(\d+)\s*个?(?:说话)?字");
        if (m.Success) return (int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[2].Value)) / 2;
        m = Regex.Match(s, @"(\d+)\s*个(?:说话)?字");
        return m.Success ? int.Parse(m.Groups[1].Value) : null;
    }

    // ---------- JSON ----------

    sealed record Field(string Key, JsonValueKind Kind, string Sample);

    /// <summary>提示里第一个带 "键": 的 {…} 当元素模板；没有就问答两栏。</summary>
    static List<Field> Template(string all)
    {
        var m = Regex.Match(all, @"\{[^{}]*""\w+""\s*:[^{}]*\}");
        var fields = new List<Field>();
        if (m.Success)
            foreach (Match f in Regex.Matches(m.Value, @"""(\w+)""\s*:\s*(?:""((?:[^""\\]|\\.)*)""|(true|false)|(-?\d+(?:\.\d+)?))"))
            {
                var kind = f.Groups[2].Success ? JsonValueKind.String : f.Groups[3].Success ? JsonValueKind.True : JsonValueKind.Number;
                fields.Add(new Field(f.Groups[1].Value, kind, f.Groups[2].Success ? f.Groups[2].Value : f.Groups[3].Success ? f.Groups[3].Value : f.Groups[4].Value));
            }
        if (fields.Count == 0) fields = [new("question", JsonValueKind.String, "原文"), new("answer", JsonValueKind.String, "")];
        return fields;
    }

    /// <summary>用户消息里逐条列出的东西（D1: … / 1. … / · …）；没有就每个词一条。</summary>
    static List<(string id, string text)> Items(string user, List<string> facts)
    {
        var list = new List<(string, string)>();
        foreach (Match m in Regex.Matches(user, @"(?m)^\s*([A-Za-z]{0,3}\d+)\s*[:：.、)]\s*(.+?)\s*$"))
            list.Add((m.Groups[1].Value, m.Groups[2].Value));
        if (list.Count == 0)
            foreach (Match m in Regex.Matches(user, @"(?m)^\s*[·•\-]\s*(.+?)\s*$"))
                list.Add(((list.Count + 1).ToString(), m.Groups[1].Value));
        if (list.Count == 0)
            foreach (var f in facts.Take(5)) list.Add(((list.Count + 1).ToString(), f));
        return list;
    }

    static Dictionary<string, object> Fill(List<Field> tpl, string id, string text, int i, List<string> facts, HashSet<string> others)
    {
        var o = new Dictionary<string, object>();
        var words = new List<string> { text.Trim() };
        words.AddRange(facts.Where(f => !others.Contains(f)));
        foreach (var f in tpl)
        {
            if (f.Kind == JsonValueKind.True) { o[f.Key] = false; continue; }
            if (f.Kind == JsonValueKind.Number) { o[f.Key] = i + 1; continue; }
            var s = f.Sample;
            var key = f.Key.ToLowerInvariant();
            var idLike = Regex.Match(s, @"^([A-Za-z]{0,3})\d+$");
            if (idLike.Success)
                o[f.Key] = Regex.IsMatch(id, @"^[A-Za-z]") ? id : idLike.Groups[1].Value + id;
            else if (s.Contains('|'))
            {
                var opts = s.Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                o[f.Key] = opts.FirstOrDefault(x => text.Contains(x)) ?? opts.FirstOrDefault(x => x is "通用" or "其他" or "其它") ?? opts.LastOrDefault() ?? "";
            }
            else if (key is "question" or "q" or "text" or "title" or "原文" || s.Contains("原文") || s.Contains("问题"))
                o[f.Key] = text.Trim();
            else
                o[f.Key] = Sentence(words, 0, Length(s) ?? 30);
        }
        return o;
    }
}
