/*
 * Stores broadcast play records and per-minute live metric samples in SQLite through AppDb, and
 * reads the metric series back. RecordRound and Ack both build an idempotency key from the
 * channel, a group and a round id or start time, then write through Insert. Insert's ON
 * CONFLICT(channel,ack_key) DO NOTHING turns repeated receipts into no-ops, so Ack only fills
 * ended_at on an existing row. RecordMetric upserts one row per channel and minute from a JSON
 * stats snapshot, and Series returns those rows oldest first. ProductCardInfo holds product card
 * text and reports which labelled fields are filled or missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data
{
    // 播放流水 账本：串推一轮记一条、播放端回执幂等记一条。
    public static class PlayLedger
    {
        /// <summary>
        /// Serializes Insert and the metric upsert inside this process; Series and Ack's ended_at
        /// UPDATE run without it.
        /// </summary>
        static readonly object Lk = new();

        /// <summary>
        /// Returns an anonymous result object rather than throwing; a null or failed round is
        /// rejected before anything is written, and any exception becomes ok=false with its
        /// message.
        /// </summary>
        public static object RecordRound(ConductorService.RoundResult rd, string channel, string source = "conductor")
        {
            if (rd == null || !rd.Ok) return new { ok = false, error = "失败的轮次不记回执" };
            try
            {
                var ch = Norm(channel);
                // Group ids are trimmed and de-duplicated in segment order, so groups " A","B","A"
                // give "A,B", and only the first one goes into the ack key.
                var groups = (rd.Segments ?? new List<ConductorService.SegmentOut>())
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Group))
                    .Select(x => x.Group.Trim()).Distinct().ToList();
                var groupCsv = string.Join(",", groups);
                // Unlike groups, script ids keep one entry per segment, including repeats, in
                // segment order.
                var scriptCsv = string.Join(",", (rd.Segments ?? new List<ConductorService.SegmentOut>()).Select(x => x.VariantId));
                var roundId = rd.RoundId ?? "";
                // Local time to the second; it doubles as the key fallback, so two rounds without
                // a round id on the same channel and first group within one second share a key and
                // the second is not inserted.
                var started = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // 幂等键：channel + 首个组 + round_id（无 round_id 时用开始时间）
                var ackKey = ch + "|" + (groups.Count > 0 ? groups[0] : "-") + "|" + (roundId.Length > 0 ? roundId : started);
                // Device and ended_at start empty; inserted=false means a row with this channel
                // and key already existed.
                var z = Insert(ch, "", roundId, groupCsv, scriptCsv, started, "", source, rd.Segments?.Count ?? 0, ackKey);
                return new { ok = true, inserted = z, channel = ch, round_id = rd.RoundId, group_ids = groupCsv, script_ids = scriptCsv, seg_count = rd.Segments?.Count ?? 0, ack_key = ackKey };
            }
            catch (Exception ex) { return new { ok = false, error = ex.Message }; }
        }

        // 播放端回执：body = { channel, device, round_id?, started_at, ended_at?, group_id?, script_ids? }
        public static object Ack(byte[] body)
        {
            try
            {
                // A null or empty body parses as "{}" and then fails the required-field check;
                // JSON that is not an object makes TryGetProperty throw, which the catch turns
                // into ok=false.
                var doc = JsonSerializer.Deserialize<JsonElement>(body != null && body.Length > 0 ? System.Text.Encoding.UTF8.GetString(body) : "{}");
                // Lower-cased and trimmed the same way as in RecordRound, so both paths can
                // produce equal keys.
                var ch = Norm(Str(doc, "channel"));
                var group = Str(doc, "group_id");
                var started = Str(doc, "started_at");
                // Because started_at wins over round_id, a receipt matches a RecordRound row only
                // when group_id equals that round's first group and started_at (or, without it,
                // round_id) equals its round id.
                if (started.Length == 0) started = Str(doc, "round_id");
                if (ch.Length == 0 || started.Length == 0) return new { ok = false, error = "缺字段：channel 和 started_at（或 round_id）都要有" };
                var scriptCsv = "";
                // Array entries that are not strings are dropped.
                if (doc.TryGetProperty("script_ids", out var sc) && sc.ValueKind == JsonValueKind.Array)
                    scriptCsv = string.Join(",", sc.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()));
                var ackKey = ch + "|" + (group.Length > 0 ? group : "-") + "|" + started;
                // Source defaults to "phone"; receipts record seg_count 0.
                var z = Insert(ch, Str(doc, "device"), Str(doc, "round_id"), group, scriptCsv,
                    started, Str(doc, "ended_at"), Str(doc, "source").Length > 0 ? Str(doc, "source") : "phone", 0, ackKey);
                // 已有记录：只补 ended_at（不覆盖 round_id/组等已定字段）
                if (!z && Str(doc, "ended_at").Length > 0)
                {
                    // Runs only when the row already existed and ended_at was sent; it overwrites
                    // any earlier ended_at but leaves the other columns alone.
                    using var c0 = AppDb.Open();
                    using var u0 = c0.CreateCommand();
                    u0.CommandText = "UPDATE play_events SET ended_at=$e WHERE channel=$c AND ack_key=$k";
                    u0.Parameters.AddWithValue("$e", Str(doc, "ended_at"));
                    u0.Parameters.AddWithValue("$c", ch);
                    u0.Parameters.AddWithValue("$k", ackKey);
                    u0.ExecuteNonQuery();
                }
                // ok=true with inserted=false tells the caller this receipt was a duplicate.
                return new { ok = true, inserted = z, ack_key = ackKey };
            }
            catch (Exception ex) { return new { ok = false, error = ex.Message }; }
        }

        // 1 分钟采样（供挑战线填正负标记）
        public static void RecordMetric(string channel, string jsonText)
        {
            // Empty input is ignored and every later error is swallowed, so malformed JSON simply
            // writes nothing and the method returns normally.
            if (string.IsNullOrWhiteSpace(jsonText)) return;
            try
            {
                using var doc = JsonDocument.Parse(jsonText);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return;
                // pad 页（站点/商品/主页）的 onlineStats 带 kind="pad"——那是 PAD 采的，不入大屏挑战记录。
                if (root.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String
                    && string.Equals(k.GetString(), "pad", StringComparison.OrdinalIgnoreCase)) return;
                // An explicit channel argument wins over the JSON's channel; if both are empty the
                // sample goes under "default".
                var ch = Norm(string.IsNullOrWhiteSpace(channel) ? Str(root, "channel") : channel);
                if (ch.Length == 0) ch = "default";
                // Read via Str, so either a JSON string or number works; text that does not parse
                // as a whole number gives 0.
                var c60 = Int(root, "comment60");
                var en60 = Int(root, "enter60");
                int exposure = 0, enter = 0, order = 0;
                double gmv = 0, stay = 0;
                if (root.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var it in arr.EnumerateArray())
                    {
                        if (it.ValueKind != JsonValueKind.Object) continue;
                        // Items are matched by substring of their label t, the first matching
                        // branch wins, and a later item with the same label overwrites an earlier
                        // one; values go through Num, so "1,234" reads as 1234.
                        var t = Str(it, "t");
                        var v = Num(Str(it, "v"));
                        if (t.Contains("成交订单数")) order = (int)Math.Round(v);
                        else if (t.Contains("成交金额")) gmv = v;
                        else if (t.Contains("累计曝光次数")) exposure = (int)Math.Round(v);
                        else if (t.Contains("累计看播人数")) enter = (int)Math.Round(v);
                        else if (t.Contains("人均观看时长")) stay = v;
                    }
                }
                // Minute resolution is the upsert key: several samples in the same minute leave
                // only the last one's values.
                var minute = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                lock (Lk)
                {
                    using var conn = AppDb.Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"INSERT INTO metric_samples(channel,minute,exposure,enter,stay,interact,order_cnt,gmv,raw_json)
VALUES($c,$m,$e,$n,$s,$i,$o,$g,$r)
ON CONFLICT(channel,minute) DO UPDATE SET
  exposure=excluded.exposure, enter=excluded.enter, stay=excluded.stay,
  interact=excluded.interact, order_cnt=excluded.order_cnt, gmv=excluded.gmv, raw_json=excluded.raw_json";
                    cmd.Parameters.AddWithValue("$c", ch);
                    cmd.Parameters.AddWithValue("$m", minute);
                    // With no exposure item the cumulative viewer count fills exposure, e.g.
                    // exposure 0 and viewers 350 store 350; enter prefers the 60-second enter60
                    // figure over the cumulative count.
                    cmd.Parameters.AddWithValue("$e", exposure > 0 ? exposure : enter);
                    cmd.Parameters.AddWithValue("$n", en60 > 0 ? en60 : enter);
                    // Math.Round uses banker's rounding, so 12.6 stores 13 and 12.5 stores 12.
                    cmd.Parameters.AddWithValue("$s", (int)Math.Round(stay));
                    cmd.Parameters.AddWithValue("$i", c60);
                    cmd.Parameters.AddWithValue("$o", order);
                    cmd.Parameters.AddWithValue("$g", gmv);
                    // Raw JSON is capped at 8000 characters.
                    cmd.Parameters.AddWithValue("$r", jsonText.Length > 8000 ? jsonText.Substring(0, 8000) : jsonText);
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        public static object Series(string from, string to, string channel, int limit)
        {
            try
            {
                // A limit outside 1..20000 falls back to 2000.
                if (limit <= 0 || limit > 20000) limit = 2000;
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                var where = new List<string>();
                // Only supplied filters become conditions, and the parameters below are added
                // under the same tests, so both blocks must change together; minute strings
                // compare as text, which orders correctly when from and to use the same
                // "yyyy-MM-dd HH:mm" form.
                if (!string.IsNullOrWhiteSpace(from)) { where.Add("minute >= $f"); }
                if (!string.IsNullOrWhiteSpace(to)) { where.Add("minute <= $t"); }
                if (!string.IsNullOrWhiteSpace(channel)) { where.Add("channel = $c"); }
                cmd.CommandText = "SELECT at,channel,minute,exposure,enter,stay,interact,order_cnt,gmv FROM metric_samples"
                    + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY id DESC LIMIT $l";
                if (!string.IsNullOrWhiteSpace(from)) cmd.Parameters.AddWithValue("$f", from.Trim());
                if (!string.IsNullOrWhiteSpace(to)) cmd.Parameters.AddWithValue("$t", to.Trim());
                // Normalized like the stored channel so filters match regardless of case or
                // spacing.
                if (!string.IsNullOrWhiteSpace(channel)) cmd.Parameters.AddWithValue("$c", Norm(channel));
                cmd.Parameters.AddWithValue("$l", limit);
                var rows = new List<object>();
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                        rows.Add(new
                        {
                            at = rd.GetString(0), channel = rd.GetString(1), minute = rd.GetString(2),
                            exposure = rd.GetInt32(3), enter = rd.GetInt32(4), stay = rd.GetInt32(5),
                            interact = rd.GetInt32(6), order = rd.GetInt32(7), gmv = rd.GetDouble(8)
                        });
                }
                // Flips to oldest first: with limit 2 over ids 1..5 the query reads 5,4 and the
                // result is 4,5.
                rows.Reverse();
                return new { ok = true, count = rows.Count, rows };
            }
            catch (Exception ex) { return new { ok = false, error = ex.Message }; }
        }

        /// <summary>
        /// Returns true only when a new row was written; on a key conflict the existing row,
        /// including its ended_at, stays unchanged.
        /// </summary>
        static bool Insert(string channel, string device, string roundId, string groupIds, string scriptIds,
            string started, string ended, string source, int segCount, string ackKey)
        {
            lock (Lk)
            {
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO play_events(channel,device,round_id,group_ids,script_ids,started_at,ended_at,source,seg_count,ack_key)
VALUES($c,$d,$r,$g,$s,$st,$en,$src,$n,$k)
ON CONFLICT(channel,ack_key) DO NOTHING";
                cmd.Parameters.AddWithValue("$c", channel);
                cmd.Parameters.AddWithValue("$d", device ?? "");
                cmd.Parameters.AddWithValue("$r", roundId ?? "");
                cmd.Parameters.AddWithValue("$g", groupIds ?? "");
                cmd.Parameters.AddWithValue("$s", scriptIds ?? "");
                cmd.Parameters.AddWithValue("$st", started ?? "");
                cmd.Parameters.AddWithValue("$en", ended ?? "");
                // A null source is stored as "conductor".
                cmd.Parameters.AddWithValue("$src", source ?? "conductor");
                cmd.Parameters.AddWithValue("$n", segCount);
                cmd.Parameters.AddWithValue("$k", ackKey);
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Null becomes "", so callers can test Length directly.
        /// </summary>
        static string Norm(string s) => (s ?? "").Trim().ToLowerInvariant();
        /// <summary>
        /// Gives string values as-is and numbers as their raw JSON text; missing, null, boolean,
        /// array and object values give "", and a non-object element makes TryGetProperty throw.
        /// </summary>
        static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : (e.TryGetProperty(name, out var v2) && v2.ValueKind == JsonValueKind.Number ? v2.ToString() : "");
        static int Int(JsonElement e, string name) => int.TryParse(Str(e, name), NumberStyles.Any, CultureInfo.InvariantCulture, out var x) ? x : 0;
        /// <summary>
        /// Commas and percent signs are stripped before parsing, so "1,234.5" gives 1234.5 and
        /// "12%" gives 12; unparseable or blank text gives 0.
        /// </summary>
        static double Num(string s) => string.IsNullOrWhiteSpace(s) ? 0 : double.TryParse(s.Replace(",", "").Replace("%", "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var x) ? x : 0;
    }

    /// <summary>
    /// Product card text fields; the Source and TabooSay fields are carried along but take no part
    /// in the filled/missing checks below.
    /// </summary>
    public sealed class ProductCardInfo
    {
        public string Name { get; set; } = "";
        public string Origin { get; set; } = "";
        public string Spec { get; set; } = "";
        public string Price { get; set; } = "";
        public string ListPrice { get; set; } = "";
        public string Audience { get; set; } = "";
        public string SellingPoints { get; set; } = "";
        public string Scene { get; set; } = "";
        public string Brand { get; set; } = "";
        public string Taste { get; set; } = "";
        public string Craft { get; set; } = "";
        public string Gift { get; set; } = "";
        public string Taboo { get; set; } = "";
        public string TabooSay { get; set; } = "";
        public string TabooSource { get; set; } = "";
        public string SceneSource { get; set; } = "";
        public List<string> Scenes { get; set; } = new();
        public bool HasCard
        {
            // True when any of twelve core fields has text; ListPrice, Scenes, TabooSay and the
            // Source fields alone do not make a card.
            get => !string.IsNullOrWhiteSpace(Name) || !string.IsNullOrWhiteSpace(Origin) || !string.IsNullOrWhiteSpace(Spec)
                || !string.IsNullOrWhiteSpace(Price) || !string.IsNullOrWhiteSpace(Audience) || !string.IsNullOrWhiteSpace(SellingPoints)
                || !string.IsNullOrWhiteSpace(Scene) || !string.IsNullOrWhiteSpace(Brand) || !string.IsNullOrWhiteSpace(Taste)
                || !string.IsNullOrWhiteSpace(Craft) || !string.IsNullOrWhiteSpace(Gift) || !string.IsNullOrWhiteSpace(Taboo);
        }

        /// <summary>
        /// Returns display labels in a fixed order; the scene label is set by Scene text or any
        /// Scenes entry, and the taboo label by Taboo or TabooSource.
        /// </summary>
        public List<string> FieldsUsed()
        {
            var names = new List<string>();
            if (!string.IsNullOrWhiteSpace(Name)) names.Add("品名");
            if (!string.IsNullOrWhiteSpace(Origin)) names.Add("产地");
            if (!string.IsNullOrWhiteSpace(Spec)) names.Add("规格");
            if (!string.IsNullOrWhiteSpace(Price)) names.Add("到手价");
            if (!string.IsNullOrWhiteSpace(ListPrice)) names.Add("价签价");
            if (!string.IsNullOrWhiteSpace(Audience)) names.Add("人群");
            if (!string.IsNullOrWhiteSpace(SellingPoints)) names.Add("卖点");
            if (!string.IsNullOrWhiteSpace(Scene) || Scenes.Count > 0) names.Add("使用场景");
            if (!string.IsNullOrWhiteSpace(Brand)) names.Add("品牌资质");
            if (!string.IsNullOrWhiteSpace(Taste)) names.Add("口感");
            if (!string.IsNullOrWhiteSpace(Craft)) names.Add("工艺");
            if (!string.IsNullOrWhiteSpace(Gift)) names.Add("送礼场景");
            if (!string.IsNullOrWhiteSpace(Taboo) || !string.IsNullOrWhiteSpace(TabooSource)) names.Add("禁忌");
            return names;
        }

        public List<string> MissingFields()
        {
            // Labels here must match FieldsUsed's strings exactly, since the lookup is ordinal.
            var used = new HashSet<string>(FieldsUsed(), StringComparer.Ordinal);
            // Only these nine labels are ever reported missing; list price, taste, craft and gift
            // never are, so a card with just Name and Price filled returns the other seven.
            var order = new[] { "品名", "产地", "规格", "到手价", "人群", "卖点", "使用场景", "品牌资质", "禁忌" };
            return order.Where(x => !used.Contains(x)).ToList();
        }
    }
}
