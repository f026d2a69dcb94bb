/*
 * Helpers for the partial StudioServer class. They find an audio file in the workspace audio
 * directory by its SHA1, replace path-unsafe characters in file names, and read arrays of
 * script-line objects from JSON. They also build a label-to-value attribute map for a product from
 * a card settings JSON string and check whether a TCP client connected from a loopback address.
 * ProductAttrsFromCards produces the attribute map, and AddBrandAttr fills only the keys that are
 * still blank, using values from WorkspaceService.GetSetting.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;

namespace DallaTec.Data;

public static partial class StudioServer
{
    /// <summary>按 SHA1 在音频库查找文件，返回相对路径。</summary>
    private static string? FindAudioBySha(string sha)
    {
        var root = WorkspaceService.AudioDir;
        if (!Directory.Exists(root)) return null;
        // Searches recursively and hashes each file until one matches, so the cost grows with the
        // library size. The first match is returned relative to root with forward slashes, e.g.
        // root\a\b.wav gives "a/b.wav".
        foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            if (string.Equals(Sha1Of(f), sha, StringComparison.OrdinalIgnoreCase))
                return Path.GetRelativePath(root, f).Replace('\\', '/');
        }
        return null;
    }

    private static string Sanitize(string name)
    {
        var n = name;
        // Each of these nine characters becomes an underscore, e.g. "a:b?.wav" gives "a_b_.wav".
        foreach (var c in new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) n = n.Replace(c, '_');
        return string.IsNullOrWhiteSpace(n) ? "phone_audio.wav" : n;
    }

    private static List<OfficialScriptLine> ParseOfficialScriptLines(JsonElement root, string key)
    {
        var list = new List<OfficialScriptLine>();
        // A missing key or a non-array value yields an empty list rather than an error.
        if (!root.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var el in arr.EnumerateArray())
        {
            // Elements that are not objects are skipped silently.
            if (el.ValueKind != JsonValueKind.Object) continue;
            list.Add(new OfficialScriptLine
            {
                componentId = GetStr(el, "componentId", ""),
                title = GetStr(el, "title", ""),
                text = GetStr(el, "text", ""),
                priceCents = (int)GetNum(el, "priceCents", 0),
                listPriceCents = (int)GetNum(el, "listPriceCents", 0),
                brand = GetStr(el, "brand", ""),
                storeName = GetStr(el, "storeName", ""),
                spec = GetStr(el, "spec", ""),
                verifyFlow = GetStr(el, "verifyFlow", "")
            });
        }
        return list;
    }

    private static Dictionary<string, string> ProductAttrsFromCards(string product, string productId)
    {
        var attrs = new Dictionary<string, string>();
        try
        {
            var raw = WorkspaceService.GetSetting(IcCardsKey, "") ?? "";
            if (string.IsNullOrWhiteSpace(raw)) return attrs;
            // Parse yields null when the text is not a JSON object, and the check below returns
            // before the local functions are used, which is why Add can use root!.
            var root = JsonNode.Parse(raw) as JsonObject;
            string IcField(JsonObject node, int slot, string field)
            {
                // Card fields are stored as flat keys, e.g. slot 3 with field "name" reads
                // "c3.name".
                var k = $"c{slot}.{field}";
                if (node.TryGetPropertyValue(k, out var v) && v != null)
                    return (v.ToString() ?? "").Trim();
                return "";
            }
            void Add(int slot, string label, string field)
            {
                var v = IcField(root!, slot, field);
                if (!string.IsNullOrWhiteSpace(v)) attrs[label] = v;
            }
            if (root == null) return attrs;
            for (var slot = 1; slot <= 12; slot++)
            {
                var name = IcField(root, slot, "name");
                if (name.Length == 0) continue;
                // An empty product matches the first slot that has a name. Otherwise the card name
                // is compared with both product and productId.
                var match = (product.Length > 0 && (ProductMatch.Same(name, product) || ProductMatch.Same(name, productId)))
                            || (product.Length == 0);
                if (!match) continue;
                Add(slot, "品名", "name");
                Add(slot, "产地规格", "origin");
                Add(slot, "价签价", "listPrice");
                Add(slot, "到手价", "price");
                Add(slot, "核心卖点", "sell");
                Add(slot, "适用人群", "who");
                Add(slot, "使用场景", "use");
                Add(slot, "品牌资质", "brand");
                Add(slot, "销量", "sold");
                Add(slot, "口感", "ai.taste");
                Add(slot, "工艺", "ai.craft");
                Add(slot, "送礼场景", "ai.gift");
                // Only the first matching slot contributes attributes.
                break;
            }
        }
        catch { }
        return attrs;
    }

    private static void AddBrandAttr(Dictionary<string, string> attrs, string key, string settingKey)
    {
        // An existing non-blank value wins, so the setting only fills gaps.
        if (attrs.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)) return;
        var val = WorkspaceService.GetSetting(settingKey, "") ?? "";
        if (!string.IsNullOrWhiteSpace(val)) attrs[key] = val;
    }

    /// <summary>仅允许回环地址的客户端。</summary>
    private static bool IsLoopbackClient(TcpClient client)
    {
        // Any exception while reading the endpoint rejects the client.
        try
        {
            if (client.Client.RemoteEndPoint is not System.Net.IPEndPoint ip) return false;
            var ipAddr = ip.Address;
            if (ipAddr.IsIPv4MappedToIPv6) ipAddr = ipAddr.MapToIPv4();
            return System.Net.IPAddress.IsLoopback(ipAddr);
        }
        catch { return false; }
    }
}
