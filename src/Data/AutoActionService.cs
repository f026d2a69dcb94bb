/*
 * Watches incoming chat text per platform. When the text contains a configured coupon or gift
 * keyword, it asks ConsoleService to click that platform's component and logs the result. The
 * on/off flags, keywords and cooldown are read from WorkspaceService on every call, so SetConfig
 * changes apply from the next message. Per-platform state sits in one static dictionary guarded by
 * Locker. Each platform has one last-fire time shared by both actions and up to 50 log entries,
 * newest first, which Status copies for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DallaTec.Data;

/// <summary>
/// 自动发券/福袋：弹幕命中关键词就去找对应组件点按钮。
/// · 每平台一个冷却（默认60秒，最少5秒）—— 刷屏情境下也发不烂平台；
/// · 每平台在内存里保留最近 50 条记录，供状态查看；
/// · 关键词为空表示该动作不自动。
/// </summary>
public static class AutoActionService
{
    private static readonly object Locker = new();
    /// <summary>
    /// Platform keys ignore case, so names that differ only in case share one cooldown and log.
    /// </summary>
    private static readonly Dictionary<string, ActState> States = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string[] Actions = { "coupon", "gift" };

    private static bool Enabled(string action)
    {
        // Only the exact value "off", in any case, disables an action. A missing setting or any
        // other value counts as enabled.
        return !"off".Equals(WorkspaceService.GetSetting("autoact_" + action, "on"), StringComparison.OrdinalIgnoreCase);
    }

    private static int CooldownSec()
    {
        // A value that is not a number, or is below 5, falls back to 60 rather than 5. So "3"
        // gives 60 and "5" gives 5.
        return int.TryParse(WorkspaceService.GetSetting("autoact_cooldown", "60"), out int s) && s >= 5 ? s : 60;
    }

    private static string[] Keys(string action)
    {
        string v = WorkspaceService.GetSetting("autoact_" + action + "_keys", DefaultKeys(action));
        // Splits on pipe, full-width comma, comma, space and enumeration comma. Distinct is
        // case-sensitive, but OnChat matches without regard to case, so duplicates that differ
        // only by case do no harm.
        return (v ?? "")
            .Split(new[] { '|', '，', ',', ' ', '、' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Distinct()
            .ToArray();
    }

    private static string DefaultKeys(string action)
    {
        switch (action)
        {
            case "coupon": return "优惠券|发券|领券|券";
            case "gift":   return "福袋|抽奖|发福袋";
            default:       return "";
        }
    }

    private static string ActionName(string action)
    {
        return action == "coupon" ? "自动发券" : "自动发福袋";
    }

    /// <summary>进线弹幕：命中关键词 → 找组件点按钮。</summary>
    public static void OnChat(string platform, string text)
    {
        if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        foreach (string action in Actions)
        {
            if (!Enabled(action))
            {
                continue;
            }
            string[] keys = Keys(action);
            if (keys.Length == 0)
            {
                continue;
            }
            // A case-insensitive substring match. The first key in configured order is the one
            // recorded in the log.
            string hit = keys.FirstOrDefault(k => text.Contains(k, StringComparison.OrdinalIgnoreCase));
            if (hit == null)
            {
                continue;
            }
            bool fire;
            // Both actions share one LastFire per platform. If a message hits both, coupon fires
            // and gift finds the platform cooling. With a 60-second cooldown, a coupon at t=0
            // blocks gift until t=60.
            lock (Locker)
            {
                ActState st = State(platform);
                fire = (DateTime.Now - st.LastFire).TotalSeconds >= CooldownSec();
                if (fire)
                {
                    st.LastFire = DateTime.Now; // 先占坑：投递前就记，防并发进线连点
                }
            }
            if (!fire)
            {
                continue;
            }
            // The click runs outside the lock, so a slow click does not hold up other platforms.
            // Its result string is logged as returned.
            string result = ConsoleService.ClickComponent(platform, action);
            AddLog(platform, action, hit, result);
        }
    }

    /// <summary>
    /// The caller must hold Locker. A platform's state is created only once a message has matched a
    /// keyword, so Status lists only those platforms.
    /// </summary>
    private static ActState State(string platform)
    {
        if (!States.TryGetValue(platform, out ActState? st))
        {
            st = new ActState();
            States[platform] = st;
        }
        return st;
    }

    private static void AddLog(string platform, string action, string keyword, string result)
    {
        lock (Locker)
        {
            ActState st = State(platform);
            // Inserting at index 0 keeps the newest entry first. At holds the time of day only,
            // with no date.
            st.Logs.Insert(0, new ActLog
            {
                At = DateTime.Now.ToString("HH:mm:ss"),
                Platform = platform,
                Action = action,
                ActionName = ActionName(action),
                Keyword = keyword,
                Result = result
            });
            // Cutting everything past index 50 keeps the 50 newest entries.
            if (st.Logs.Count > 50)
            {
                st.Logs.RemoveRange(50, st.Logs.Count - 50);
            }
        }
    }

    // ─── 基建入口 ───────────────────────────

    public static object Status()
    {
        var platforms = new List<object>();
        lock (Locker)
        {
            foreach (var kv in States.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                ActState st = kv.Value;
                // A platform that never fired has LastFire at MinValue, so the elapsed time is
                // huge and left clamps to 0. For example, with a cooldown of 60 fired 45.4 seconds
                // ago, 14.6 truncates to 14 and cooling is true.
                int left = Math.Max(0, (int)(CooldownSec() - (DateTime.Now - st.LastFire).TotalSeconds));
                platforms.Add(new
                {
                    platform = kv.Key,
                    cooling = left > 0,
                    leftSec = left,
                    lastAction = st.Logs.Count > 0 ? st.Logs[0].ActionName : "",
                    logs = st.Logs.Select(l => new { at = l.At, action = l.ActionName, keyword = l.Keyword, result = l.Result }).ToList()
                });
            }
        }
        return new
        {
            call = true,
            coupon = Enabled("coupon"),
            gift = Enabled("gift"),
            couponKeys = Keys("coupon"),
            giftKeys = Keys("gift"),
            cooldownSec = CooldownSec(),
            platforms
        };
    }

    /// <summary>保存配置：args 可带 autoact_coupon / autoact_gift / autoact_coupon_keys / autoact_gift_keys / autoact_cooldown，空值忽略。</summary>
    public static object SetConfig(JsonElement args)
    {
        var pairs = new Dictionary<string, string>();
        foreach (string k in new[] { "autoact_coupon", "autoact_gift", "autoact_coupon_keys", "autoact_gift_keys", "autoact_cooldown" })
        {
            if (args.TryGetProperty(k, out JsonElement v))
            {
                // Non-string JSON values such as 30 or true are turned into "30" or "True". Blank
                // or whitespace values are dropped, so this call cannot set a setting to empty.
                string val = v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : v.ToString();
                if (!string.IsNullOrWhiteSpace(val))
                {
                    pairs[k] = val;
                }
            }
        }
        using JsonDocument doc = JsonDocument.Parse(JsonSerializer.Serialize(pairs));
        // The pairs go through the serializer and back because SettingsSet takes a JsonElement.
        // Keys missing from args are not included.
        WorkspaceService.SettingsSet(doc.RootElement);
        return new { ok = true };
    }

    // 内部状态：平台 → 冷却 + 历史
    private sealed class ActState
    {
        /// <summary>
        /// MinValue means the platform has never fired, so its first keyword hit fires at once.
        /// </summary>
        public DateTime LastFire = DateTime.MinValue;
        public readonly List<ActLog> Logs = new();
    }

    private sealed class ActLog
    {
        public string At = "";
        public string Platform = "";
        public string Action = "";
        public string ActionName = "";
        public string Keyword = "";
        public string Result = "";
    }
}
