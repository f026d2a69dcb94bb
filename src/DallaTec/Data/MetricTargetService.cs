/*
 * Stores per-channel, per-day targets for the metric_samples columns in metric_targets and reports
 * each one against the day's actual value. Parse turns one row, given as a field-name-to-text
 * lookup, into a normalized Row. Save and Import supply that row from call arguments, a JSON array
 * or a CSV/XLSX file, and write it through Upsert or a direct UPDATE. List reads the stored
 * targets and queries, for each one, the largest sample of that column on the target's day. Rows
 * written by Import carry source='import', so ImportClear can drop them and keep manual ones;
 * VpGet and VpSave keep a separate JSON object in the vp_config setting.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data;

/// 直播数据目标：按直播间、日期给 metric_samples 的各项指标定目标，列表时带上当日实际值（大屏累计值取当日最大）。
public static class MetricTargetService
{
    // 指标名 → metric_samples 列；中文叫法也认
    private static readonly Dictionary<string, string> Metrics = new(StringComparer.OrdinalIgnoreCase)
    {
        ["exposure"] = "exposure", ["曝光"] = "exposure", ["累计曝光次数"] = "exposure",
        ["enter"] = "enter", ["进场"] = "enter", ["看播"] = "enter", ["累计看播人数"] = "enter",
        ["stay"] = "stay", ["停留"] = "stay", ["人均观看时长"] = "stay",
        ["interact"] = "interact", ["互动"] = "interact", ["评论"] = "interact",
        ["order_cnt"] = "order_cnt", ["order"] = "order_cnt", ["订单"] = "order_cnt", ["成交订单数"] = "order_cnt",
        ["gmv"] = "gmv", ["成交金额"] = "gmv",
    };

    // 导入表头 → 字段
    private static readonly Dictionary<string, string> Heads = new(StringComparer.OrdinalIgnoreCase)
    {
        ["channel"] = "channel", ["频道"] = "channel", ["直播间"] = "channel",
        ["slot"] = "slot", ["日期"] = "slot",
        ["metric"] = "metric", ["指标"] = "metric",
        ["target"] = "target", ["目标"] = "target", ["目标值"] = "target",
    };

    /// <summary>
    /// One validated target: Channel is already normalized, Slot is either "daily" or a yyyy-MM-dd
    /// date, Metric is a metric_samples column name taken from Metrics, and Target is greater than
    /// zero.
    /// </summary>
    private sealed record Row(string Channel, string Slot, string Metric, double Target);

    // 与 PlayLedger 一样：频道小写，空的记 default
    private static string NormChannel(string s)
    {
        // Null becomes empty before trimming, so "  Room1 " gives "room1" and null or blank gives
        // "default"; every spelling of one channel then shares the same key in metric_targets and
        // in the metric_samples lookup.
        s = (s ?? "").Trim().ToLowerInvariant();
        return s.Length == 0 ? "default" : s;
    }

    /// 校验一行；slot 空 = 每天（daily），否则必须是 yyyy-MM-dd。
    private static (Row? row, string error) Parse(Func<string, string> get)
    {
        // get returns the raw text for a field name. The metric is looked up case-insensitively in
        // Metrics, so "GMV" and 成交金额 both map to gmv. An unknown or empty name rejects the row
        // before the other fields are read.
        var metricRaw = get("metric").Trim();
        if (!Metrics.TryGetValue(metricRaw, out var metric)) return (null, "不认识的指标：" + (metricRaw.Length == 0 ? "（空）" : metricRaw));
        // Commas are stripped and parsing uses the invariant culture, so "1,200.5" reads as
        // 1200.5. Zero, negative or non-numeric targets are rejected, which also keeps the
        // progress division in List away from zero.
        if (!double.TryParse(get("target").Replace(",", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var target) || target <= 0)
            return (null, "目标值要是大于 0 的数");
        var slot = get("slot").Trim();
        // An empty slot or any casing of "daily" becomes "daily". Any other text that
        // invariant-culture DateTime.TryParse accepts is rewritten as yyyy-MM-dd, so a
        // slash-separated date ends up in dash form and matches the minute prefix List searches
        // for.
        if (slot.Length == 0 || slot.Equals("daily", StringComparison.OrdinalIgnoreCase)) slot = "daily";
        else if (DateTime.TryParse(slot, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) slot = d.ToString("yyyy-MM-dd");
        else return (null, "日期看不懂：" + slot);
        // Channel is normalized last; a blank channel field is accepted and stored as default.
        return (new Row(NormChannel(get("channel")), slot, metric, target), "");
    }

    /// <summary>
    /// Inserts or overwrites the target for the (channel, slot, metric) key, then reads back the
    /// row's id in the same batch. An existing row keeps its id and has only target and source
    /// replaced. The ON CONFLICT clause relies on a unique constraint over those three columns.
    /// </summary>
    private static long Upsert(SqliteConnection conn, Row r, string source)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO metric_targets(channel,slot,metric,target,source) VALUES($c,$s,$m,$t,$src)
ON CONFLICT(channel,slot,metric) DO UPDATE SET target=excluded.target, source=excluded.source;
SELECT id FROM metric_targets WHERE channel=$c AND slot=$s AND metric=$m;";
        cmd.Parameters.AddWithValue("$c", r.Channel);
        cmd.Parameters.AddWithValue("$s", r.Slot);
        cmd.Parameters.AddWithValue("$m", r.Metric);
        cmd.Parameters.AddWithValue("$t", r.Target);
        cmd.Parameters.AddWithValue("$src", source);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// An optional channel argument filters by its normalized form. All target rows are read into
    /// memory and the reader is closed before the per-row actual queries reuse the same connection.
    /// </summary>
    public static object List(JsonElement args)
    {
        var ch = DeskArgs.Str(args, "channel");
        using var conn = AppDb.Open();
        var rows = new List<(long id, string channel, string slot, string metric, double target, string source)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT id,channel,slot,metric,target,source FROM metric_targets"
                + (ch.Length > 0 ? " WHERE channel=$c" : "") + " ORDER BY channel, slot, metric";
            if (ch.Length > 0) cmd.Parameters.AddWithValue("$c", NormChannel(ch));
            using var r = cmd.ExecuteReader();
            while (r.Read()) rows.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetDouble(4), r.GetString(5)));
        }
        // Uses the local date, so daily targets are measured against today and dated targets
        // against their own day.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var list = rows.Select(x =>
        {
            // "daily" is resolved at each call, so the same stored row reports a different day
            // after midnight.
            var day = x.slot == "daily" ? today : x.slot;
            using var cmd = conn.CreateCommand();
            // 列名来自白名单
            cmd.CommandText = "SELECT MAX(" + x.metric + ") FROM metric_samples WHERE channel=$c AND minute LIKE $d";
            cmd.Parameters.AddWithValue("$c", x.channel);
            // minute is matched by prefix, so the date followed by % covers every sample whose
            // minute text starts with that day. MAX picks the day's final value of a running
            // total; for example, samples of 120, 480 and 750 give an actual of 750.
            cmd.Parameters.AddWithValue("$d", day + "%");
            var v = cmd.ExecuteScalar();
            // When there are no samples that day, MAX returns NULL, which is counted as an actual
            // of 0.
            var actual = v == null || v is DBNull ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
            // progress is actual divided by target, rounded to three places; 750 of 1000 gives
            // 0.75. It can exceed 1, and reached becomes true once actual is at least the target.
            return new
            {
                x.id, x.channel, x.slot, x.metric, x.target, x.source, day, actual,
                progress = Math.Round(actual / x.target, 3),
                reached = actual >= x.target,
            };
        }).ToList();
        return new { ok = true, count = list.Count, rows = list };
    }

    /// <summary>
    /// Validates first, so a bad row returns its error without opening the database. With a
    /// positive id the row is rewritten in place and marked manual. Without an id the row goes
    /// through Upsert, which may overwrite an existing target with the same key.
    /// </summary>
    public static object Save(JsonElement args)
    {
        var (row, error) = Parse(k => DeskArgs.Str(args, k));
        if (row == null) return new { ok = false, error };
        var id = DeskArgs.Long(args, "id");
        using var conn = AppDb.Open();
        if (id > 0)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE metric_targets SET channel=$c, slot=$s, metric=$m, target=$t, source='manual' WHERE id=$id";
            cmd.Parameters.AddWithValue("$c", row.Channel);
            cmd.Parameters.AddWithValue("$s", row.Slot);
            cmd.Parameters.AddWithValue("$m", row.Metric);
            cmd.Parameters.AddWithValue("$t", row.Target);
            cmd.Parameters.AddWithValue("$id", id);
            try
            {
                // Zero affected rows means no row has that id. Any SqliteException here is
                // reported as a key clash, meaning the edited channel/slot/metric already belongs
                // to another row.
                if (cmd.ExecuteNonQuery() == 0) return new { ok = false, error = "没有这条目标" };
            }
            catch (SqliteException) { return new { ok = false, error = "同一直播间、日期、指标已有目标" }; }
            return new { ok = true, id };
        }
        return new { ok = true, id = Upsert(conn, row, "manual") };
    }

    /// <summary>
    /// ok reports whether a row with that id was removed.
    /// </summary>
    public static object Delete(long id)
    {
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM metric_targets WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        return new { ok = cmd.ExecuteNonQuery() > 0 };
    }

    /// 导入：args.rows（[{channel,slot,metric,target}]）或 args.path（.csv / .xlsx，首行表头）；同键覆盖，坏行跳过并说明。
    public static object Import(JsonElement args)
    {
        // Each row is a lookup from field name to text, so file rows and JSON rows go through the
        // same Parse path.
        List<Func<string, string>> rows;
        var path = DeskArgs.Str(args, "path");
        // path wins over rows when both are given. A missing file or any read failure is returned
        // as an error before anything is written.
        if (path.Length > 0)
        {
            if (!File.Exists(path)) return new { ok = false, error = "文件不存在：" + path };
            try { rows = ReadFile(path); }
            catch (Exception e) { return new { ok = false, error = "读不了文件：" + e.Message }; }
        }
        else rows = DeskArgs.Arr(args, "rows").Select(el => (Func<string, string>)(k => DeskArgs.Str(el, k))).ToList();
        if (rows.Count == 0) return new { ok = false, error = "没有可导入的行" };

        int added = 0;
        var errors = new List<object>();
        using var conn = AppDb.Open();
        // All upserts run in one transaction that is committed after the loop. Invalid rows are
        // skipped and recorded with their 1-based position among the data rows; for files, the
        // header is not counted.
        using var tx = conn.BeginTransaction();
        for (int i = 0; i < rows.Count; i++)
        {
            var (row, error) = Parse(rows[i]);
            if (row == null) { errors.Add(new { row = i + 1, error }); continue; }
            Upsert(conn, row, "import");
            added++;
        }
        tx.Commit();
        if (added > 0) LogService.Info("直播数据目标：导入 " + added + " 条，跳过 " + errors.Count + " 条");
        // ok is false only when no row was usable. A partial import still returns ok, together
        // with the list of skipped rows.
        return new { ok = added > 0, added, skipped = errors.Count, errors, error = added > 0 ? "" : "没有一行能用" };
    }

    /// <summary>
    /// Removes only targets whose last write came from Import. A later manual Save relabels a row
    /// as manual, so that row survives.
    /// </summary>
    public static object ImportClear()
    {
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM metric_targets WHERE source='import'";
        return new { ok = true, deleted = cmd.ExecuteNonQuery() };
    }

    /// <summary>
    /// Builds a table of cell text. For .xlsx it reads the used range of the first worksheet, as
    /// formatted strings. For any other extension it reads UTF-8 lines, drops blank ones and splits
    /// each with StoreService.SplitCsvLine.
    /// </summary>
    private static List<Func<string, string>> ReadFile(string path)
    {
        var table = new List<List<string>>();
        if (Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            using var wb = new XLWorkbook(path);
            var used = wb.Worksheet(1).RangeUsed();
            if (used != null)
                foreach (var r in used.RowsUsed())
                    table.Add(r.Cells().Select(c => c.GetFormattedString()).ToList());
        }
        else
        {
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Trim().Length > 0))
                table.Add(StoreService.SplitCsvLine(line).Select(c => c.Trim()).ToList());
        }
        // Empty or header-only input yields no rows, which Import reports as nothing to import.
        if (table.Count < 2) return new();
        // Each header is mapped through Heads after stripping a leading byte-order mark.
        // Unrecognized headers map to an empty name that no field lookup asks for. When two
        // headers map to the same field, IndexOf picks the first one.
        var head = table[0].Select(h => Heads.TryGetValue(h.Trim().TrimStart('\uFEFF'), out var f) ? f : "").ToList();
        return table.Skip(1).Select(cells => (Func<string, string>)(k =>
        {
            // Cells are found by column position. A short row returns empty for missing columns,
            // which Parse treats as blank; for example, a missing slot becomes daily.
            var i = head.IndexOf(k);
            return i >= 0 && i < cells.Count ? cells[i] : "";
        })).ToList();
    }

    /// 「VP」配置：页面给的整块 JSON 原样存进设置 vp_config。
    public static object VpGet()
    {
        // Stored text that is empty or not valid JSON falls back to an empty object. Clone gives
        // an element that no longer depends on the parsed document.
        var raw = WorkspaceService.GetSetting("vp_config", "") ?? "";
        try
        {
            if (raw.Trim().Length > 0) return new { ok = true, config = JsonDocument.Parse(raw).RootElement.Clone() };
        }
        catch { }
        return new { ok = true, config = JsonDocument.Parse("{}").RootElement.Clone() };
    }

    public static object VpSave(JsonElement args)
    {
        // Accepts either {config:{...}} or the config object itself. Anything that is not an
        // object is refused; otherwise the raw JSON text is stored unchanged and echoed back.
        var cfg = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("config", out var c) ? c : args;
        if (cfg.ValueKind != JsonValueKind.Object) return new { ok = false, error = "配置要是一个对象" };
        WorkspaceService.SetSetting("vp_config", cfg.GetRawText());
        return new { ok = true, config = cfg.Clone() };
    }
}
