/*
 * Loads the brand identity once, lazily and under a lock, from an optional brand.json in the
 * program folder, and caches it for the process. A missing, unreadable or non-object file gives
 * the defaults. Each field falls back to its default when absent, not a string or blank.
 */
using System.Text.Json;

namespace DallaTec.Data;

/// <summary>
/// 品牌信息：程序目录下的 brand.json（可选），没有就用默认值。
/// 在 App 静态构造里加载，早于设置库，所以不读任何设置。
/// </summary>
public static class BrandProvider
{
    private static readonly object Lock = new();
    private static BrandInfo? _current;

    public static BrandInfo Current
    {
        get
        {
            // The lock with ??= lets only one thread run Load; every later read returns the same
            // instance.
            lock (Lock) return _current ??= Load();
        }
    }

    /// <summary>程序启动时先定下品牌（幂等）。</summary>
    public static void BootstrapForApp()
    {
        _ = Current;
    }

    private static BrandInfo Load()
    {
        var def = new BrandInfo();
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "brand.json");
            if (!File.Exists(path)) return def;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return def;
            string S(string name, string d)
            {
                // Names match ignoring case and the first string-valued match wins; a value that
                // trims to empty uses the default.
                foreach (var p in r.EnumerateObject())
                    if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String)
                    {
                        var v = (p.Value.GetString() ?? "").Trim();
                        return v.Length > 0 ? v : d;
                    }
                return d;
            }
            // 公钥不从文件读：验签只认内置公钥
            return new BrandInfo
            {
                AgentId = SafeId(S("agentId", def.AgentId)),
                BrandName = S("brandName", def.BrandName),
                AppName = S("appName", def.AppName),
                Product = S("product", def.Product),
                Company = S("company", def.Company),
                PrimaryColor = S("primaryColor", def.PrimaryColor),
                Channel = S("channel", def.Channel),
            };
        }
        catch
        {
            // Any read or parse error gives the defaults.
            return def;
        }
    }

    // 编号要进互斥锁名：只留字母数字和 _ -
    private static string SafeId(string id)
    {
        // For example, "shop 01/a" becomes "shop01a"; if nothing is left, the default id is used.
        var s = new string(id.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
        return s.Length > 0 ? s : "dallatec";
    }
}
