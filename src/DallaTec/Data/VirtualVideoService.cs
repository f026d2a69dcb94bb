/*
 * Stores one virtual-video setting per console key in a single JSON workspace setting, rewriting
 * the whole map on each change. DisableCurrentSettingsAsync turns a console's entry off and
 * records the reason and the time. ApplyFocusAsync resolves a channel's scene and current product
 * and writes a fresh, switched-on entry. Both do the read-modify-write under one lock and return
 * already-completed tasks.
 */
using System.Text.Json;

namespace DallaTec.Data;

/// 虚拟视频：每个控制台（平台 key）一份「本机推的画面」设置 —— 开关、跟哪个频道、聚焦的商品和场景。
/// 平台提示违规（hint）时把本机这份设置关掉；ApplyFocus 把频道当前的商品 / 场景对到控制台上并重新打开。
/// 存在设置 vv_settings（JSON：{key:{on,channel,product,scene,hint,at}}）。桥在界面线程上同步等，这里不碰界面。
public static class VirtualVideoService
{
    private const string Key = "vv_settings";
    /// <summary>
    /// Serialises load-modify-save, so two concurrent updates cannot each save a map that lacks the
    /// other's entry.
    /// </summary>
    private static readonly object Lk = new();

    /// <summary>
    /// The property names are the JSON keys, and System.Text.Json matches them case-sensitively by
    /// default, so they must stay lowercase.
    /// </summary>
    private sealed class Entry
    {
        public bool on { get; set; }
        public string channel { get; set; } = "";
        public string product { get; set; } = "";
        public string scene { get; set; } = "";
        public string hint { get; set; } = "";
        public string at { get; set; } = "";
    }

    private static Dictionary<string, Entry> Load()
    {
        try
        {
            var raw = WorkspaceService.GetSetting(Key, "") ?? "";
            // Blank or unreadable JSON yields an empty map, and the next Save then writes a map
            // holding only the entry being changed.
            if (raw.Trim().Length > 0) return JsonSerializer.Deserialize<Dictionary<string, Entry>>(raw) ?? new();
        }
        catch { }
        return new();
    }

    private static void Save(Dictionary<string, Entry> map) => WorkspaceService.SetSetting(Key, JsonSerializer.Serialize(map));

    /// 关掉控制台 key 上本机的虚拟视频设置，hint 记原因（平台提示原文）。
    public static Task<object> DisableCurrentSettingsAsync(string key, string hint)
    {
        key = (key ?? "").Trim();
        if (key.Length == 0) return Task.FromResult<object>(new { ok = false, error = "缺少控制台 key" });
        lock (Lk)
        {
            var map = Load();
            // An unknown key gets a new entry that is stored as off, with an empty channel,
            // product and scene.
            var e = map.TryGetValue(key, out var old) ? old : new Entry();
            var wasOn = e.on;
            e.on = false;
            e.hint = (hint ?? "").Trim();
            e.at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            map[key] = e;
            Save(map);
            LogService.Warn("[虚拟视频] 控制台 " + key + " 已关闭本机设置" + (e.hint.Length > 0 ? "：" + e.hint : ""));
            return Task.FromResult<object>(new { ok = true, key, disabled = true, wasOn, hint = e.hint, channel = e.channel });
        }
    }

    /// 把频道当前的商品和场景对到控制台 console 上，并打开。
    public static Task<object> ApplyFocusAsync(string channel, string console)
    {
        console = (console ?? "").Trim();
        if (console.Length == 0) return Task.FromResult<object>(new { ok = false, error = "缺少控制台 key" });
        // The scene and product are resolved before taking the lock. A failing product lookup
        // leaves the product empty instead of aborting.
        var scene = ChannelScene.Resolve(channel);
        var product = "";
        try { product = LiveProductScope.Get(scene.Channel) ?? ""; } catch { }
        lock (Lk)
        {
            var map = Load();
            // The whole entry is replaced, which also clears any earlier hint and marks the
            // console as on.
            map[console] = new Entry
            {
                on = true, channel = scene.Channel, product = product, scene = scene.Scene,
                hint = "", at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            Save(map);
        }
        LogService.Info("[虚拟视频] 控制台 " + console + " 聚焦频道 " + scene.Channel + (product.Length > 0 ? " · " + product : ""));
        return Task.FromResult<object>(new
        {
            ok = true, console, channel = scene.Channel, product, scene = scene.Scene,
            sceneLabel = ChannelScene.SceneLabel(scene.Scene), on = true,
        });
    }
}
