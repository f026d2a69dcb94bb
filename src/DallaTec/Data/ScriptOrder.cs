using System.Text.RegularExpressions;

namespace DallaTec.Data;

/// <summary>
/// 话术出播顺序：把音频目录里的文件按所属话术的阶段排好（主线顺序取框架下发的六段，没拉到用默认），
/// 同阶段按话术 id，认不出的文件排在最后按文件名自然序。给 /api/studio/script/order 预览用。
/// </summary>
public static class ScriptOrder
{
    static readonly string[] DefaultStages = { "互动", "讲解", "逼单", "售后" };
    static readonly HashSet<string> AudioExt = new(StringComparer.OrdinalIgnoreCase) { ".wav", ".mp3", ".m4a", ".ogg", ".flac", ".aac" };

    public static object Preview(string dir, int limit)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return new { ok = false, error = "目录不存在：" + dir };
        limit = Math.Clamp(limit, 1, 5000);
        // 音频相对路径 → (话术 id, 阶段)
        var known = new Dictionary<string, (long id, string stage)>(StringComparer.OrdinalIgnoreCase);
        using (var con = AppDb.Open())
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = "SELECT s.id, s.audio_path, COALESCE(c.name,'') FROM scripts s LEFT JOIN categories c ON c.id=s.category_id WHERE COALESCE(s.audio_path,'')<>''";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                known[WorkspaceService.NormalizeAudioRel(r.GetString(1))] = (r.GetInt64(0), IssueService.StageOf(r.GetString(2)));
        }
        var stages = Stages();
        var rows = new List<(string file, long id, string stage)>();
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            if (!AudioExt.Contains(Path.GetExtension(f))) continue;
            var rel = WorkspaceService.NormalizeAudioRel(f);
            var relDir = Path.GetRelativePath(dir, f).Replace('\\', '/');
            rows.Add(known.TryGetValue(rel, out var k) || known.TryGetValue(relDir, out k) ? (relDir, k.id, k.stage) : (relDir, 0, ""));
        }
        var ordered = Order(rows, stages);
        var items = ordered.Take(limit).Select((x, i) => new { seq = i + 1, file = x.file, scriptId = x.id, stage = x.stage.Length > 0 ? x.stage : "未登记" }).ToList();
        return new { ok = true, dir, total = rows.Count, shown = items.Count, stages, items };
    }

    /// <summary>排序规则自检：打乱的样例排回预期顺序才算过。</summary>
    public static object SelfTest()
    {
        var stages = DefaultStages;
        var sample = new List<(string file, long id, string stage)>
        {
            ("z10.wav", 0, ""), ("s9.wav", 9, "售后"), ("s3.wav", 3, "讲解"), ("z2.wav", 0, ""),
            ("s7.wav", 7, "逼单"), ("s1.wav", 1, "讲解"), ("s5.wav", 5, "互动"),
        };
        var got = Order(sample, stages).Select(x => x.file).ToArray();
        var want = new[] { "s5.wav", "s1.wav", "s3.wav", "s7.wav", "s9.wav", "z2.wav", "z10.wav" };
        bool pass = got.SequenceEqual(want);
        var segs = FrameworkService.Segments();
        return new
        {
            ok = pass,
            checks = new[]
            {
                new { name = "阶段 → 话术 id → 未登记按自然序", ok = pass, detail = string.Join(",", got) },
                new { name = "主线顺序来源", ok = true, detail = segs != null && segs.Length >= 2 ? "框架下发：" + string.Join("→", segs) : "默认：" + string.Join("→", DefaultStages) },
            }
        };
    }

    static string[] Stages()
    {
        var segs = FrameworkService.Segments();
        if (segs == null || segs.Length < 2) return DefaultStages;
        // 框架段名里含哪个阶段就按段的先后排；段里没提到的阶段接在后面
        var list = DefaultStages.Select(s => (s, rank: Array.FindIndex(segs, g => g.Contains(s)))).ToList();
        return list.OrderBy(x => x.rank < 0 ? int.MaxValue : x.rank).ThenBy(x => Array.IndexOf(DefaultStages, x.s)).Select(x => x.s).ToArray();
    }

    static List<(string file, long id, string stage)> Order(List<(string file, long id, string stage)> rows, string[] stages)
        => rows.OrderBy(x => { int i = Array.IndexOf(stages, x.stage); return i < 0 ? stages.Length + (x.id > 0 ? 0 : 1) : i; })
               .ThenBy(x => x.id > 0 ? x.id : long.MaxValue)
               .ThenBy(x => NaturalKey(x.file), StringComparer.Ordinal)
               .ToList();

    // 文件名里的数字补齐位数，让 z2 排在 z10 前面
    static string NaturalKey(string s) => Regex.Replace(s, @"\d+", m => m.Value.PadLeft(12, '0'));
}
