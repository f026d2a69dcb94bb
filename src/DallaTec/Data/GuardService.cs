/*
 * Keeps in-memory, per-account records of incoming chat activity and connection state, and turns
 * them into a traffic-light risk status. Ingest, CountReply, Ensure and SetConnected each create
 * an account's state on first use through GetOrAdd. Status reads each state under its lock, trims
 * old events and grades idle time and recent counts. Reset drops an account, so its next call
 * starts again from zero counters. Nothing is persisted, so all state lasts only as long as the
 * process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace DallaTec.Data;

/// <summary>直播平台账号防违规监控。</summary>
public static class GuardService
{
    /// <summary>
    /// Mutable per-account record. The instance itself is the lock object shared by Ingest,
    /// CountReply and Status.
    /// </summary>
    private sealed class GuardState
    {
        public string Key = "";
        public string Name = "";
        /// <summary>
        /// Arrival timestamps of chats in ascending order. Trim keeps only the last 15 minutes and
        /// at most 500 entries.
        /// </summary>
        public readonly List<DateTime> Events = new List<DateTime>();
        /// <summary>
        /// MinValue means no chat has been seen yet; Status maps that to an idle value of -1.
        /// </summary>
        public DateTime LastChat = DateTime.MinValue;
        public long ChatCount;
        public long ReplyCount;
        public bool Connected;
        public DateTime Updated = DateTime.Now;
    }

    /// <summary>
    /// Keys compare ignoring case, so "Acc1" and "acc1" share one state.
    /// </summary>
    private static readonly ConcurrentDictionary<string, GuardState> States = new ConcurrentDictionary<string, GuardState>(StringComparer.OrdinalIgnoreCase);

    public static void Ensure(string key, string name)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        var st = States.GetOrAdd(key, _ => new GuardState { Key = key });
        // An existing state keeps its counters and only has its name replaced; a null name falls
        // back to the key.
        st.Name = name ?? key;
    }

    public static void Ingest(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        var st = States.GetOrAdd(key, _ => new GuardState { Key = key });
        lock (st)
        {
            // Stamps are appended at the current time, which keeps the list ascending; Trim relies
            // on that order.
            st.Events.Add(DateTime.Now);
            st.LastChat = DateTime.Now;
            st.ChatCount++;
            st.Updated = DateTime.Now;
            Trim(st);
        }
    }

    public static void CountReply(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        var st = States.GetOrAdd(key, _ => new GuardState { Key = key });
        lock (st) { st.ReplyCount++; st.Updated = DateTime.Now; }
    }

    public static void SetConnected(string key, bool connected)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        var st = States.GetOrAdd(key, _ => new GuardState { Key = key });
        st.Connected = connected;
    }

    /// <summary>
    /// Because Events is ascending, expired stamps sit at the front and are removed there first;
    /// the list is then cut to the newest 500. For example, 520 stamps all within 15 minutes leave
    /// the last 500.
    /// </summary>
    static void Trim(GuardState st)
    {
        var old = DateTime.Now.AddMinutes(-15);
        while (st.Events.Count > 0 && st.Events[0] < old) st.Events.RemoveAt(0);
        if (st.Events.Count > 500) st.Events.RemoveRange(0, st.Events.Count - 500);
    }

    /// <summary>全部账号监控状态：风险灯 + 指标。</summary>
    public static object Status()
    {
        var now = DateTime.Now;
        var list = new List<object>();
        foreach (var kv in States.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            var st = kv.Value;
            lock (st)
            {
                Trim(st);
                // Both windows are measured against the single captured now, so last10 always
                // includes every event counted in last5.
                var last5 = st.Events.Count(x => (now - x).TotalMinutes <= 5);
                var last10 = st.Events.Count(x => (now - x).TotalMinutes <= 10);
                // The value is rounded to one decimal, e.g. a last chat 7.26 minutes ago gives
                // 7.3.
                var idle = st.LastChat == DateTime.MinValue ? -1.0 : Math.Round((now - st.LastChat).TotalMinutes, 1);
                string light;
                string level;
                string reason;
                // The checks run in order and the first match wins: not connected, then no chat
                // yet (green), then idle over 10 (red), then idle over 5 (yellow), then no events
                // in the last 10 minutes (yellow).
                if (!st.Connected)
                {
                    light = "off"; level = "未接管"; reason = "平台未连接/未进入直播中控台";
                }
                else if (idle < 0)
                {
                    light = "green"; level = "正常"; reason = "已接管，等待弹幕进入";
                }
                else if (idle > 10)
                {
                    light = "red"; level = "高风险"; reason = "超过 10 分钟无互动，平台易判「长时间交流无互动」，建议切入互动话术";
                }
                else if (idle > 5)
                {
                    light = "yellow"; level = "注意"; reason = "超过 5 分钟无互动，建议切换话术/触发互动";
                }
                else if (last10 == 0)
                {
                    light = "yellow"; level = "注意"; reason = "10 分钟内互动过少";
                }
                else
                {
                    light = "green"; level = "正常"; reason = "互动正常";
                }
                list.Add(new
                {
                    key = st.Key,
                    name = st.Name,
                    connected = st.Connected,
                    idleText = idle < 0 ? "" : (idle.ToString("0.0") + " 分钟前"),
                    last5,
                    last10,
                    chatCount = st.ChatCount,
                    replyCount = st.ReplyCount,
                    light,
                    level,
                    reason,
                    updatedText = st.Updated.ToString("HH:mm:ss")
                });
            }
        }
        // Items are sorted by key, ignoring case.
        var result = (object)new { ok = true, items = list };
        return result;
    }

    public static object Reset(string key)
    {
        if (!string.IsNullOrWhiteSpace(key))
        {
            GuardState removed;
            // An absent key is ignored. The reply is ok in every case, including a blank key.
            States.TryRemove(key, out removed);
        }
        var result = (object)new { ok = true };
        return result;
    }
}
