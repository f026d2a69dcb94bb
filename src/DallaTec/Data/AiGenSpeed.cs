/*
 * Reads generation tuning values from the settings table and keeps a SQLite-backed cache of model
 * responses. Callers build a key with Key from every input that affects output, check it with
 * CacheGet and store non-empty results with CachePut, while Sweep deletes old rows at most once
 * per 10 minutes. CacheHours is both the freshness window for reads and the switch: 0 disables
 * reads and writes. Database errors are swallowed, giving defaults or a miss, and are reported
 * only through Trace.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data
{
    /// <summary>
    /// AI 生成层的合计开关：通道宽度与缓存 TTL。
    /// <list type="bullet">
    /// <item><description>短料通道（<see cref="PoolLanes"/>）与长文通道（<see cref="LongLanes"/>）分开配置</description></item>
    /// <item><description>重复请求命中缓存直接返回</description></item>
    /// </list>
    ///
    /// <para>key 把 model+temperature+max_tokens+sys+user 全算进去，不同场景绝不串缓存；
    /// TTL 默认 24 小时，过期自动重走模型。空结果不落库。</para>
    /// </summary>
    public static class AiGenSpeed
    {
        /// <summary>诊断钩子：缓存未命中和读写异常时回调。</summary>
        public static Action<string> Trace;

        /// <summary>
        /// Returns the default on a missing row, a NULL value or any database error.
        /// </summary>
        private static string Setting(string key, string def = "")
        {
            try
            {
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT value FROM settings WHERE key=$k";
                cmd.Parameters.AddWithValue("$k", key);
                var o = cmd.ExecuteScalar();
                return (o is null || o is DBNull) ? def : Convert.ToString(o) ?? def;
            }
            catch { return def; }
        }

        /// <summary>短料通道宽度：改写/分发/摘要。默认 3。</summary>
        public static int PoolLanes
        {
            get
            {
                var v = IntSetting("ai_gen_lanes", 3);
                return Math.Clamp(v, 1, 6);
            }
        }

        /// <summary>长文通道宽度：默认 6。</summary>
        public static int LongLanes
        {
            get
            {
                var v = IntSetting("ai_longform_lanes", 6);
                return Math.Clamp(v, 1, 6);
            }
        }

        /// <summary>作品生成是否开启长文并发。</summary>
        public static bool LongParallel => Setting("ai_longform_parallel", "1") != "0";

        public static int CacheHours
        {
            get
            {
                // Clamped to 0..720 hours (30 days).
                var v = IntSetting("ai_cache_hours", 24);
                return Math.Clamp(v, 0, 24 * 30);
            }
        }

        private static int IntSetting(string key, int def)
        {
            // Non-numeric or negative values fall back to the default; zero passes, so lanes
            // become 1 after clamping and cache hours 0 disables the cache.
            return int.TryParse(Setting(key, ""), out var v) && v >= 0 ? v : def;
        }

        /// <summary>把"决定输出内容"的一切算进 key。</summary>
        public static string Key(string model, double temperature, int? maxTokens, string sys, string user)
        {
            // A separator character keeps sys "ab" plus user "c" distinct from "a" plus "bc"; the
            // "R" format keeps the exact temperature, and a null token limit is written as "-".
            // The SHA-256 hex key is 64 characters.
            var raw = model + "\u0001" + temperature.ToString("R") + "\u0001" + (maxTokens?.ToString() ?? "-") + "\u0001" + sys + "\u0001" + user;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        }

        /// <summary>命中且未过期返回 true。失败一律 false（缓存只挡成功，不挡报错）。</summary>
        public static bool CacheGet(string key, out string value)
        {
            value = "";
            var hours = CacheHours;
            if (hours <= 0) return false;
            try
            {
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                // Only rows newer than local now minus CacheHours are returned; a stored empty
                // value also counts as a miss.
                cmd.CommandText = "SELECT value FROM ai_gen_cache WHERE key=$k AND created_at >= datetime('now','localtime','-" + hours + " hours')";
                cmd.Parameters.AddWithValue("$k", key);
                var o = cmd.ExecuteScalar();
                if (o is null || o is DBNull) { Trace?.Invoke("cache-miss key=" + (key.Length > 8 ? key[..8] : key) + " hours=" + hours); return false; }
                value = Convert.ToString(o) ?? "";
                return value.Length > 0;
            }
            catch (Exception ex) { Trace?.Invoke("cache-get-error " + ex.Message); return false; }
        }

        public static void CachePut(string key, string value)
        {
            if (CacheHours <= 0 || string.IsNullOrWhiteSpace(value)) return;
            try
            {
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                // Upsert, so a repeated key replaces the value and refreshes its timestamp.
                cmd.CommandText = "INSERT INTO ai_gen_cache(key,value,created_at) VALUES($k,$v,datetime('now','localtime')) " +
                                  "ON CONFLICT(key) DO UPDATE SET value=$v,created_at=datetime('now','localtime')";
                cmd.Parameters.AddWithValue("$k", key);
                cmd.Parameters.AddWithValue("$v", value);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Trace?.Invoke("cache-put-error " + ex.Message); }
        }

        /// <summary>顺手清过期（不阻塞生成）。</summary>
        public static void Sweep()
        {
            // Runs at most once per 10 minutes and removes rows older than three times CacheHours,
            // e.g. 72 hours for 24, or 3 hours when caching is off.
            if ((DateTime.UtcNow - _lastSweep).TotalMinutes < 10) return;
            _lastSweep = DateTime.UtcNow;
            var hours = Math.Max(1, CacheHours);
            try
            {
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM ai_gen_cache WHERE created_at < datetime('now','localtime','-" + (hours * 3) + " hours')";
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        private static DateTime _lastSweep = DateTime.MinValue;
    }
}
