using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace DallaTec.Data;

/// 开播预告排期：从总部取各频道接下来的场次（场景 + 开始时间），再把该亮的场景角标写到频道上。
/// 总部地址同频道场景同步：设置 channel_scene_hq，没配就用算力中枢地址。
public static class PrelaunchScheduleService
{
    private sealed record Slot(string Channel, string Scene, DateTime? Start, string Title);

    private static string HqBase()
    {
        var b = (WorkspaceService.GetSetting("channel_scene_hq", "") ?? "").Trim().TrimEnd('/');
        if (b.Length == 0) { try { b = (ComputePeers.BestNodeUrl() ?? "").Trim().TrimEnd('/'); } catch { } }
        return b;
    }

    private static object View(Slot s) => new
    {
        channel = s.Channel, scene = s.Scene, sceneLabel = ChannelScene.SceneLabel(s.Scene),
        start = s.Start?.ToString("yyyy-MM-dd HH:mm") ?? "", title = s.Title,
    };

    private static List<Slot> ParseRows(IEnumerable<JsonElement> rows, string onlyChannel)
    {
        var only = onlyChannel.Trim().Length > 0 ? ChannelScene.NormalizeChannel(onlyChannel) : "";
        var list = new List<Slot>();
        foreach (var el in rows)
        {
            var ch = ChannelScene.NormalizeChannel(DeskArgs.Str(el, "channel"));
            if (only.Length > 0 && !string.Equals(ch, only, StringComparison.OrdinalIgnoreCase)) continue;
            var startRaw = DeskArgs.Str(el, "start", DeskArgs.Str(el, "at"));
            DateTime? start = DateTime.TryParse(startRaw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;
            list.Add(new Slot(ch, ChannelScene.CanonicalScene(DeskArgs.Str(el, "scene")), start, DeskArgs.Str(el, "title")));
        }
        return list;
    }

    private static async Task<(List<Slot>? rows, string node, string error)> FetchRows(string channel)
    {
        var node = HqBase();
        if (node.Length == 0) return (null, node, "没有总部地址（设置 channel_scene_hq）");
        try
        {
            using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(8) };
            using var req = new HttpRequestMessage(HttpMethod.Get, node + "/node/channel/prelaunch?channel=" + Uri.EscapeDataString(channel ?? "")
                + "&workbench=" + Uri.EscapeDataString(ComputePeers.WorkbenchId));
            RelayHttp.Apply(req);
            using var resp = await http.SendAsync(req).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return (null, node, "总部回 " + (int)resp.StatusCode);
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object) r = d;
            var arr = DeskArgs.Has(r, "rows") ? DeskArgs.Arr(r, "rows") : DeskArgs.Arr(r, "schedule");
            return (ParseRows(arr, channel ?? ""), node, "");
        }
        catch (JsonException) { return (null, node, "总部回的不是 JSON"); }
        catch (Exception e) { return (null, node, "连不上总部：" + e.Message); }
    }

    /// 取一个频道（空 = 全部）的预告排期，附上频道眼下生效的场景。
    public static async Task<object> Fetch(string channel)
    {
        var (rows, node, error) = await FetchRows(channel).ConfigureAwait(false);
        if (rows == null) return new { ok = false, node, error };
        return new
        {
            ok = true, node, channel = (channel ?? "").Trim(), count = rows.Count,
            rows = rows.OrderBy(x => x.Channel).ThenBy(x => x.Start ?? DateTime.MaxValue).Select(View).ToList(),
            current = rows.Select(x => x.Channel).Distinct().Select(ch => new { channel = ch, scene = ChannelScene.Resolve(ch).Scene }).ToList(),
        };
    }

    /// 亮角标：args.rows 给了就用，没给就按 args.channel 现取。每个频道挑一场：已开始的里最晚的那场，
    /// 没有就挑下一场；写成手动场景，最后清掉场景缓存让各处马上看到。
    public static async Task<object> ApplyBadges(JsonElement args)
    {
        List<Slot> rows;
        string node = "";
        if (DeskArgs.Has(args, "rows")) rows = ParseRows(DeskArgs.Arr(args, "rows"), DeskArgs.Str(args, "channel"));
        else
        {
            var (got, n, error) = await FetchRows(DeskArgs.Str(args, "channel")).ConfigureAwait(false);
            if (got == null) return new { ok = false, node = n, error };
            rows = got;
            node = n;
        }
        var now = DateTime.Now;
        var skipped = rows.Where(x => x.Scene.Length == 0).Select(x => new { channel = x.Channel, title = x.Title, error = "场景不认识" }).ToList();
        var chosen = rows.Where(x => x.Scene.Length > 0).GroupBy(x => x.Channel, StringComparer.OrdinalIgnoreCase).Select(g =>
            g.Where(x => x.Start == null || x.Start <= now).OrderByDescending(x => x.Start ?? DateTime.MinValue).FirstOrDefault()
            ?? g.OrderBy(x => x.Start).First()).ToList();
        foreach (var s in chosen) ChannelScene.Set(s.Channel, s.Scene, "manual");
        ChannelScene.ClearCache();
        if (chosen.Count > 0) LogService.Info("开播预告：亮了 " + chosen.Count + " 个频道的场景角标");
        var ok = chosen.Count > 0 || rows.Count == 0;
        return new { ok, node, applied = chosen.Count, channels = chosen.Select(View).ToList(), skipped, error = ok ? "" : "排期里的场景都不认识" };
    }
}
