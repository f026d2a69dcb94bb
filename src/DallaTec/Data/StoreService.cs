/*
 * Keeps a table of physical stores in the app's SQLite database and serves two sides: an editor
 * side that lists, saves, deletes, flags a default store, bulk-adds pasted text, imports CSV or
 * XLSX and exports CSV, and a live-chat side that turns a viewer's message into a store answer.
 * Each database method opens its own connection through AppDb.Open and returns an anonymous result
 * object or a string. Nothing is shared between calls except the table and the read-only header
 * map. Matching runs MatchForDanmu, then LoadActive, then tiered checks through Norm and TrimCity,
 * then BuildAnswer, which adds business details only when the normalized question asks about them.
 * Saves and imports stamp biz_updated_at from the detail fields, and BuildAnswer reads that stamp
 * to append a caveat after 90 days.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace DallaTec.Data;

// 门店信息：SQLite 手写表 + ClosedXML/CSV 导入 + CSV 导出 + 弹幕/话术里被念到时自动匹配门店回答。
public static class StoreService
{
    /// <summary>
    /// Column list for List's SELECT. Its order fixes the ordinals Map reads, so a column added
    /// here must be added at the same position in Map.
    /// </summary>
    private const string Cols = "id,code,brand,province,city,district,area,name,alias,address,hours,phone,link,room,is_default,status,verify_flow,pickup,coupon_validity,open_date,aftersale,biz_updated_at";

    /// <summary>
    /// Reads property k as text, returning d when the argument is not an object or the property is
    /// missing, null or undefined. Non-string values come back as their JSON text, so the number 12
    /// yields "12" and true yields "true".
    /// </summary>
    private static string Str(JsonElement a, string k, string d = "")
    {
        if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(k, out var e)) return d;
        if (e.ValueKind == JsonValueKind.Null || e.ValueKind == JsonValueKind.Undefined) return d;
        return e.ValueKind == JsonValueKind.String ? e.GetString() ?? d : e.ToString();
    }

    /// <summary>
    /// Reads property k as a long: JSON numbers via GetInt64, anything else by parsing its text.
    /// Both 42 and "42" give 42, while "abc" or a missing key gives d.
    /// </summary>
    private static long Lng(JsonElement a, string k, long d = 0)
    {
        if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(k, out var e)) return d;
        return e.ValueKind == JsonValueKind.Number ? e.GetInt64() : (long.TryParse(e.ToString(), out var v) ? v : d);
    }

    /// <summary>
    /// Turns one row of the Cols select into an anonymous object with camelCase keys. NULL text
    /// becomes empty, NULL status becomes "on" and NULL integers become 0, so callers never see
    /// nulls.
    /// </summary>
    private static object Map(SqliteDataReader r) => new
    {
        id = r.GetInt64(0),
        code = r.IsDBNull(1) ? "" : r.GetString(1),
        brand = r.IsDBNull(2) ? "" : r.GetString(2),
        province = r.IsDBNull(3) ? "" : r.GetString(3),
        city = r.IsDBNull(4) ? "" : r.GetString(4),
        district = r.IsDBNull(5) ? "" : r.GetString(5),
        area = r.IsDBNull(6) ? "" : r.GetString(6),
        name = r.IsDBNull(7) ? "" : r.GetString(7),
        alias = r.IsDBNull(8) ? "" : r.GetString(8),
        address = r.IsDBNull(9) ? "" : r.GetString(9),
        hours = r.IsDBNull(10) ? "" : r.GetString(10),
        phone = r.IsDBNull(11) ? "" : r.GetString(11),
        link = r.IsDBNull(12) ? "" : r.GetString(12),
        room = r.IsDBNull(13) ? "" : r.GetString(13),
        isDefault = r.IsDBNull(14) ? 0L : Convert.ToInt64(r.GetValue(14)),
        status = r.IsDBNull(15) ? "on" : r.GetString(15),
        verifyFlow = r.IsDBNull(16) ? "" : r.GetString(16),
        pickup = r.IsDBNull(17) ? "" : r.GetString(17),
        couponValidity = r.IsDBNull(18) ? "" : r.GetString(18),
        openDate = r.IsDBNull(19) ? "" : r.GetString(19),
        aftersale = r.IsDBNull(20) ? "" : r.GetString(20),
        bizUpdatedAt = r.IsDBNull(21) ? 0L : Convert.ToInt64(r.GetValue(21))
    };

    /// <summary>
    /// Lists stores for the editor, capped at 2000 rows: default store first, then by city and
    /// district, newest id first within each.
    /// </summary>
    public static object List(JsonElement args)
    {
        string q = Str(args, "q", "").Trim();
        string city = Str(args, "city", "").Trim();
        string room = Str(args, "room", "").Trim();
        using var con = AppDb.Open();
        using var cmd = con.CreateCommand();
        var wh = new List<string>();
        // Each filter is added only when its argument is non-empty, and all present filters are
        // ANDed. q is wrapped as %q% and tested against seven text columns, so q="南山" finds a
        // store whose district or address contains it.
        if (q.Length > 0) wh.Add("(name LIKE $q OR alias LIKE $q OR address LIKE $q OR city LIKE $q OR district LIKE $q OR area LIKE $q OR code LIKE $q)");
        if (city.Length > 0) wh.Add("city LIKE $city");
        // This is an exact comparison, unlike the LIKE filters for q and city.
        if (room.Length > 0) wh.Add("(room='' OR room=$room)"); // 只显示通用门店和本直播间的门店
        cmd.CommandText = "SELECT " + Cols + " FROM stores" + (wh.Count > 0 ? " WHERE " + string.Join(" AND ", wh) : "") +
                          " ORDER BY is_default DESC, city, district, id DESC LIMIT 2000";
        if (q.Length > 0) cmd.Parameters.AddWithValue("$q", "%" + q + "%");
        if (city.Length > 0) cmd.Parameters.AddWithValue("$city", "%" + city + "%");
        if (room.Length > 0) cmd.Parameters.AddWithValue("$room", room);
        var list = new List<object>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) list.Add(Map(rd));
        return list;
    }

    /// <summary>
    /// Updates the store when id &gt; 0 and otherwise inserts one. Name is the only required field;
    /// every other field is trimmed, and missing keys are stored as empty strings.
    /// </summary>
    public static object Save(JsonElement a)
    {
        string name = Str(a, "name", "").Trim();
        if (name.Length == 0) return new { ok = false, msg = "门店名不能为空" };
        long id = Lng(a, "id", 0);
        // Binds the parameters common to both statements. $bizAt is the current Unix time in
        // milliseconds and reaches the row only when the SQL CASE picks it.
        void Bind(SqliteCommand cmd)
        {
            cmd.Parameters.AddWithValue("$code", Str(a, "code", "").Trim());
            cmd.Parameters.AddWithValue("$brand", Str(a, "brand", "").Trim());
            cmd.Parameters.AddWithValue("$province", Str(a, "province", "").Trim());
            cmd.Parameters.AddWithValue("$city", Str(a, "city", "").Trim());
            cmd.Parameters.AddWithValue("$district", Str(a, "district", "").Trim());
            cmd.Parameters.AddWithValue("$area", Str(a, "area", "").Trim());
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$alias", Str(a, "alias", "").Trim());
            cmd.Parameters.AddWithValue("$address", Str(a, "address", "").Trim());
            cmd.Parameters.AddWithValue("$hours", Str(a, "hours", "").Trim());
            cmd.Parameters.AddWithValue("$phone", Str(a, "phone", "").Trim());
            cmd.Parameters.AddWithValue("$link", Str(a, "link", "").Trim());
            cmd.Parameters.AddWithValue("$room", Str(a, "room", "").Trim());
            cmd.Parameters.AddWithValue("$vf", Str(a, "verifyFlow", "").Trim());
            cmd.Parameters.AddWithValue("$pk", Str(a, "pickup", "").Trim());
            cmd.Parameters.AddWithValue("$cv", Str(a, "couponValidity", "").Trim());
            cmd.Parameters.AddWithValue("$od", Str(a, "openDate", "").Trim());
            cmd.Parameters.AddWithValue("$as", Str(a, "aftersale", "").Trim());
            cmd.Parameters.AddWithValue("$bizAt", DateTimeOffset.Now.ToUnixTimeMilliseconds());
        }
        using var con = AppDb.Open();
        using var cmd = con.CreateCommand();
        if (id > 0)
        {
            // biz_updated_at moves only when at least one of the six detail fields (hours
            // included) is non-empty and at least one differs from the stored value. E.g.
            // re-saving with hours still "9-21" and nothing else changed keeps the old stamp,
            // while changing hours to "10-22" stamps now.
            cmd.CommandText = "UPDATE stores SET code=$code,brand=$brand,province=$province,city=$city,district=$district,area=$area,name=$name,alias=$alias,address=$address,hours=$hours,phone=$phone,link=$link,room=$room," +
                              "verify_flow=$vf,pickup=$pk,coupon_validity=$cv,open_date=$od,aftersale=$as,biz_updated_at=CASE WHEN ($vf<>'' OR $pk<>'' OR $cv<>'' OR $od<>'' OR $as<>'' OR $hours<>'') AND (verify_flow<>$vf OR pickup<>$pk OR coupon_validity<>$cv OR open_date<>$od OR aftersale<>$as OR hours<>$hours) THEN $bizAt ELSE biz_updated_at END,updated_at=datetime('now','localtime') WHERE id=$id";
            // Returns ok with the given id whatever number of rows the UPDATE changed.
            Bind(cmd); cmd.Parameters.AddWithValue("$id", id); cmd.ExecuteNonQuery();
            return new { ok = true, id };
        }
        // New rows start with status 'on' and get a detail stamp only if some detail field is
        // non-empty, else 0. The trailing SELECT last_insert_rowid() makes ExecuteScalar return
        // the new id.
        cmd.CommandText = "INSERT INTO stores(code,brand,province,city,district,area,name,alias,address,hours,phone,link,room,status,verify_flow,pickup,coupon_validity,open_date,aftersale,biz_updated_at,updated_at) " +
                          "VALUES($code,$brand,$province,$city,$district,$area,$name,$alias,$address,$hours,$phone,$link,$room,'on',$vf,$pk,$cv,$od,$as,CASE WHEN ($vf<>'' OR $pk<>'' OR $cv<>'' OR $od<>'' OR $as<>'' OR $hours<>'') THEN $bizAt ELSE 0 END,datetime('now','localtime')); SELECT last_insert_rowid();";
        Bind(cmd);
        long nid = Convert.ToInt64(cmd.ExecuteScalar());
        return new { ok = true, id = nid };
    }

    /// <summary>
    /// Deletes either a comma-separated id list or one id. When ids is non-empty it wins and id is
    /// ignored.
    /// </summary>
    public static object Delete(JsonElement a)
    {
        long id = Lng(a, "id", 0);
        string ids = Str(a, "ids", "").Trim();
        using var con = AppDb.Open();
        if (ids.Length > 0)
        {
            // Blank pieces are dropped, so "3, 5,,7" deletes ids 3, 5 and 7 through parameters
            // $i0, $i1 and $i2, keeping the values out of the SQL text.
            var arr = ids.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            using var cmd = con.CreateCommand();
            string[] ps = arr.Select((_, i) => "$i" + i).ToArray();
            cmd.CommandText = "DELETE FROM stores WHERE id IN (" + string.Join(",", ps) + ")";
            for (int i = 0; i < arr.Length; i++) cmd.Parameters.AddWithValue(ps[i], arr[i]);
            // deleted is the count SQLite reports, so listed ids with no row are not counted.
            int n = cmd.ExecuteNonQuery();
            return new { ok = true, deleted = n };
        }
        // Reached only when ids is empty; the single id must be positive.
        if (id <= 0) return new { ok = false, msg = "缺少 id" };
        using var cmd2 = con.CreateCommand();
        cmd2.CommandText = "DELETE FROM stores WHERE id=$id";
        cmd2.Parameters.AddWithValue("$id", id);
        cmd2.ExecuteNonQuery();
        // The single-id path reports 1 without reading the affected row count.
        return new { ok = true, deleted = 1 };
    }

    /// <summary>
    /// Clears the flag on every row first, then sets it on id, so at most one row is left flagged
    /// by this method. With id &lt;= 0 no default remains; DefaultName then falls back to the
    /// newest row and MatchForDanmu to the first loaded row.
    /// </summary>
    public static object SetDefault(long id)
    {
        using var con = AppDb.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE stores SET is_default=0";
        cmd.ExecuteNonQuery();
        if (id > 0)
        {
            using var c2 = con.CreateCommand();
            c2.CommandText = "UPDATE stores SET is_default=1 WHERE id=$id";
            c2.Parameters.AddWithValue("$id", id);
            c2.ExecuteNonQuery();
        }
        return new { ok = true };
    }

    // 每行：省,市,区县,商圈(可选),门店名,地址,营业时间(可选),电话(可选),链接(可选) — 分隔符可为逗号/制表符/竖线
    public static object BatchAdd(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new { ok = false, msg = "内容为空" };
        // All line endings are folded to \n before splitting, so Windows, old Mac and Unix text
        // give the same lines.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        int added = 0, skipped = 0;
        using var con = AppDb.Open();
        foreach (var raw in lines)
        {
            string line = (raw ?? "").Trim();
            if (line.Length == 0) continue;
            var f = SplitLine(line);
            // Cells are padded or cut to exactly 15 slots. After the nine positions in the comment
            // above come alias (9), verify flow (10), pickup (11), coupon validity (12), open date
            // (13) and aftersale (14); cells past the fifteenth are ignored.
            string[] g = new string[15];
            for (int i = 0; i < 15; i++) g[i] = i < f.Count ? f[i].Trim() : "";
            // The store name falls back to the first cell, so a one-cell line "Shop A" inserts
            // name and province both as "Shop A". A line with both cells empty is counted as
            // skipped.
            string nm = g[4].Length > 0 ? g[4] : g[0];
            if (nm.Length == 0) { skipped++; continue; }
            using var cmd = con.CreateCommand();
            // Code, brand and room are not set here, so those columns take the table's defaults.
            cmd.CommandText = "INSERT INTO stores(province,city,district,area,name,address,hours,phone,link,alias,status,verify_flow,pickup,coupon_validity,open_date,aftersale,biz_updated_at,updated_at) VALUES($p,$c,$d,$a,$n,$ad,$h,$ph,$lk,$al,'on',$vf,$pk,$cv,$od,$as,$biz,datetime('now','localtime'))";
            cmd.Parameters.AddWithValue("$p", g[0]);
            cmd.Parameters.AddWithValue("$c", g[1]);
            cmd.Parameters.AddWithValue("$d", g[2]);
            cmd.Parameters.AddWithValue("$a", g[3]);
            cmd.Parameters.AddWithValue("$n", nm);
            cmd.Parameters.AddWithValue("$ad", g[5]);
            cmd.Parameters.AddWithValue("$h", g[6]);
            cmd.Parameters.AddWithValue("$ph", g[7]);
            cmd.Parameters.AddWithValue("$lk", g[8]);
            cmd.Parameters.AddWithValue("$al", g[9]);
            cmd.Parameters.AddWithValue("$vf", g[10]);
            cmd.Parameters.AddWithValue("$pk", g[11]);
            cmd.Parameters.AddWithValue("$cv", g[12]);
            cmd.Parameters.AddWithValue("$od", g[13]);
            cmd.Parameters.AddWithValue("$as", g[14]);
            // Same stamp rule as Save's insert: now in milliseconds if any detail cell or hours is
            // non-empty, else 0.
            cmd.Parameters.AddWithValue("$biz", (g[10]+g[11]+g[12]+g[13]+g[14]+g[6]).Length>0 ? DateTimeOffset.Now.ToUnixTimeMilliseconds() : 0L);
            cmd.ExecuteNonQuery();
            added++;
        }
        return new { ok = true, added, skipped };
    }

    /// <summary>
    /// Picks the first separator present, in this priority: ASCII pipe, tab, full-width pipe,
    /// full-width comma, ASCII comma. Only that one splits the line, so "a|b,c" yields "a" and
    /// "b,c"; quotes get no special handling.
    /// </summary>
    private static List<string> SplitLine(string line)
    {
        if (line.Contains('|')) return line.Split('|').ToList();
        if (line.Contains('\t')) return line.Split('\t').ToList();
        if (line.Contains('｜')) return line.Split('｜').ToList();
        if (line.Contains('，')) return line.Split('，').ToList();
        return line.Split(',').ToList();
    }

    /// <summary>
    /// Bulk-imports a header-mapped file, choosing the parser by extension (.csv and .txt as CSV,
    /// .xlsx via ClosedXML). Any exception, whether from reading the file or from an insert, is
    /// returned as msg instead of thrown.
    /// </summary>
    public static object Import(string path)
    {
        try
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            List<Dictionary<string, string>> rows;
            if (ext == ".csv" || ext == ".txt") rows = ParseCsv(path);
            else if (ext == ".xlsx") rows = ParseXlsx(path);
            else return new { ok = false, msg = "仅支持 .csv / .xlsx" };
            // For CSV this means fewer than two non-blank lines. For XLSX it also covers a missing
            // worksheet or a header row with no cell recognized by HeadMap.
            if (rows.Count == 0) return new { ok = false, msg = "未解析到有效门店行（首行应为表头）" };
            int n = 0;
            using var con = AppDb.Open();
            foreach (var row in rows)
            {
                string name = G(row, "name");
                // Rows without a name are skipped and not counted. Rows are always inserted as new
                // stores and never matched to existing ones, so importing the same file twice
                // doubles them.
                if (name.Length == 0) continue;
                using var cmd = con.CreateCommand();
                cmd.CommandText = "INSERT INTO stores(code,brand,province,city,district,area,name,alias,address,hours,phone,link,room,status,verify_flow,pickup,coupon_validity,open_date,aftersale,biz_updated_at,updated_at) " +
                                  "VALUES($code,$brand,$p,$c,$d,$a,$n,$al,$ad,$h,$ph,$lk,$rm,'on',$vf,$pk,$cv,$od,$as,$biz,datetime('now','localtime'))";
                cmd.Parameters.AddWithValue("$code", G(row, "code"));
                cmd.Parameters.AddWithValue("$brand", G(row, "brand"));
                cmd.Parameters.AddWithValue("$p", G(row, "province"));
                cmd.Parameters.AddWithValue("$c", G(row, "city"));
                cmd.Parameters.AddWithValue("$d", G(row, "district"));
                cmd.Parameters.AddWithValue("$a", G(row, "area"));
                cmd.Parameters.AddWithValue("$n", name);
                cmd.Parameters.AddWithValue("$al", G(row, "alias"));
                cmd.Parameters.AddWithValue("$ad", G(row, "address"));
                cmd.Parameters.AddWithValue("$h", G(row, "hours"));
                cmd.Parameters.AddWithValue("$ph", G(row, "phone"));
                cmd.Parameters.AddWithValue("$lk", G(row, "link"));
                cmd.Parameters.AddWithValue("$rm", G(row, "room"));
                string vf=G(row,"verify_flow"), pk=G(row,"pickup"), cv=G(row,"coupon_validity"), od=G(row,"open_date"), as_=G(row,"aftersale");
                cmd.Parameters.AddWithValue("$vf", vf); cmd.Parameters.AddWithValue("$pk", pk); cmd.Parameters.AddWithValue("$cv", cv);
                cmd.Parameters.AddWithValue("$od", od); cmd.Parameters.AddWithValue("$as", as_);
                // Same stamp rule as Save's insert, with hours taken from its own column.
                cmd.Parameters.AddWithValue("$biz", (vf+pk+cv+od+as_+G(row,"hours")).Length>0 ? DateTimeOffset.Now.ToUnixTimeMilliseconds() : 0L);
                cmd.ExecuteNonQuery();
                n++;
            }
            return new { ok = true, added = n };
        }
        catch (System.Exception e)
        {
            return new { ok = false, msg = e.Message };
        }
    }

    /// <summary>
    /// A missing key and a null value both read as empty; other values are trimmed.
    /// </summary>
    private static string G(Dictionary<string, string> row, string key)
    {
        return row.TryGetValue(key, out var v) ? (v ?? "").Trim() : "";
    }

    /// <summary>
    /// Reads the file as UTF-8 one physical line per record, drops blank lines and treats the first
    /// remaining line as the header.
    /// </summary>
    private static List<Dictionary<string, string>> ParseCsv(string path)
    {
        var rows = new List<Dictionary<string, string>>();
        var lines = File.ReadAllLines(path, Encoding.UTF8).Where(x => x.Trim().Length > 0).ToList();
        if (lines.Count < 2) return rows;
        // Headers pass through NormHead, so unknown headers become empty and their cells are
        // dropped. If two headers map to the same key, the later column overwrites the earlier.
        var hdr = SplitCsvLine(lines[0]).Select(NormHead).ToList();
        for (int i = 1; i < lines.Count; i++)
        {
            var cells = SplitCsvLine(lines[i]);
            var d = new Dictionary<string, string>();
            // Stops at the shorter of cells and headers, so extra cells are ignored and short rows
            // simply lack the trailing keys.
            for (int k = 0; k < cells.Count && k < hdr.Count; k++)
            {
                if (hdr[k].Length > 0) d[hdr[k]] = cells[k].Trim();
            }
            // Rows are kept even when no cell mapped, leaving Import to skip them for lacking a
            // name.
            rows.Add(d);
        }
        return rows;
    }

    /// <summary>
    /// Uses only the first worksheet. The first used row is the header, and its last used cell
    /// fixes how many columns are read from every later row.
    /// </summary>
    private static List<Dictionary<string, string>> ParseXlsx(string path)
    {
        var rows = new List<Dictionary<string, string>>();
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.FirstOrDefault();
        if (ws == null) return rows;
        var used = ws.RowsUsed().ToList();
        if (used.Count < 2) return rows;
        var hdr = new List<string>();
        int lastCol = used[0].CellsUsed().Select(c => c.Address.ColumnNumber).DefaultIfEmpty(0).Max();
        for (int c = 1; c <= lastCol; c++) hdr.Add(NormHead(used[0].Cell(c).GetString()));
        for (int i = 1; i < used.Count; i++)
        {
            var d = new Dictionary<string, string>();
            for (int k = 0; k < hdr.Count; k++)
            {
                if (hdr[k].Length == 0) continue;
                d[hdr[k]] = used[i].Cell(k + 1).GetString().Trim();
            }
            // Every mapped header writes a key even for an empty cell, so d is empty only when no
            // header mapped, and then every row is dropped.
            if (d.Count > 0) rows.Add(d);
        }
        return rows;
    }

    /// <summary>
    /// Maps accepted header spellings to column names. Lookups ignore case, and NormHead removes
    /// spaces first, so "Verify Flow" and "verifyflow" both give verify_flow. Every label in
    /// Export's header row appears here except the default and status labels, so an exported file
    /// re-imports without those two columns.
    /// </summary>
    private static readonly Dictionary<string, string> HeadMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["编码"]="code",["门店id"]="code",["门店编号"]="code",["code"]="code",
        ["品牌"]="brand",["brand"]="brand",
        ["省"]="province",["省份"]="province",["province"]="province",
        ["市"]="city",["城市"]="city",["city"]="city",
        ["区"]="district",["区县"]="district",["区域"]="district",["district"]="district",
        ["商圈"]="area",["地段"]="area",["area"]="area",
        ["门店名"]="name",["门店"]="name",["门店名称"]="name",["店名"]="name",["name"]="name",
        ["别名"]="alias",["曾用名"]="alias",["alias"]="alias",
        ["地址"]="address",["详细地址"]="address",["address"]="address",
        ["营业时间"]="hours",["时间"]="hours",["hours"]="hours",
        ["电话"]="phone",["手机"]="phone",["phone"]="phone",["tel"]="phone",
        ["链接"]="link",["团购链接"]="link",["团购"]="link",["poi"]="link",["link"]="link",
        ["直播间"]="room",["归属直播间"]="room",["room"]="room",
        // 业务细节（随门店导入，回答时按问法带入）
        ["核销流程"]="verify_flow",["核销方式"]="verify_flow",["怎么核销"]="verify_flow",["verifyflow"]="verify_flow",
        ["提货方式"]="pickup",["自提方式"]="pickup",["提货"]="pickup",["pickup"]="pickup",
        ["团购有效期"]="coupon_validity",["券有效期"]="coupon_validity",["有效期"]="coupon_validity",["couponvalidity"]="coupon_validity",
        ["开业时间"]="open_date",["开业"]="open_date",["opendate"]="open_date",
        ["售后时效"]="aftersale",["售后"]="aftersale",["aftersale"]="aftersale",
    };

    /// <summary>
    /// Trims, lowercases and removes inner ASCII spaces before looking up HeadMap. An unknown
    /// header returns empty, which both parsers treat as a column to skip.
    /// </summary>
    private static string NormHead(string h)
    {
        string k = (h ?? "").Trim().ToLowerInvariant().Replace(" ", "");
        return HeadMap.TryGetValue(k, out var v) ? v : "";
    }

    /// <summary>
    /// Splits on commas outside double quotes. Each quote toggles quoted mode and is itself
    /// dropped, so x,"a,b",y gives x, a,b and y. The result always has one more cell than there are
    /// unquoted commas, so an empty line gives one empty cell.
    /// </summary>
    internal static List<string> SplitCsvLine(string line)
    {
        var outList = new List<string>();
        var sb = new StringBuilder();
        bool q = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"') { q = !q; continue; }
            if (ch == ',' && !q) { outList.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(ch);
        }
        outList.Add(sb.ToString());
        return outList;
    }

    /// <summary>
    /// Asks for a target file with a save dialog and returns cancelled before touching the database
    /// when no file is chosen.
    /// </summary>
    public static object Export()
    {
        var dlg = new SaveFileDialog { Title = "导出门店表（Excel 可直接打开）", FileName = "门店表_" + DateTime.Now.ToString("yyyyMMdd") + ".csv", Filter = "CSV|*.csv" };
        if (dlg.ShowDialog() != true) return new { ok = false, cancelled = true };
        using var con = AppDb.Open();
        using var cmd = con.CreateCommand();
        // The selected columns follow the Cols order. The loop below writes ordinals 1 to 20,
        // leaving out id (0) and biz_updated_at (21), which lines up with the 20 header labels.
        cmd.CommandText = "SELECT id,code,brand,province,city,district,area,name,alias,address,hours,phone,link,room,is_default,status,verify_flow,pickup,coupon_validity,open_date,aftersale,biz_updated_at FROM stores ORDER BY city, district, id";
        var sb = new StringBuilder();
        sb.AppendLine("编码,品牌,省,市,区县,商圈,门店名,别名,地址,营业时间,电话,团购链接,归属直播间,默认,状态,核销流程,提货方式,团购有效期,开业时间,售后时效");
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var cells = new List<string>();
            for (int i = 1; i < 21; i++) cells.Add(CsvCell(rd.IsDBNull(i) ? "" : (Convert.ToString(rd.GetValue(i)) ?? "")));
            sb.AppendLine(string.Join(",", cells));
        }
        // Written as UTF-8 with a byte order mark, which lets Excel detect the encoding of the
        // Chinese text.
        File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
        return new { ok = true, path = dlg.FileName };
    }

    /// <summary>
    /// Quotes a cell holding a comma, quote or line feed and doubles its inner quotes, so say "hi"
    /// becomes "say ""hi""".
    /// </summary>
    private static string CsvCell(string v)
    {
        v = v ?? "";
        if (v.Contains(',') || v.Contains('"') || v.Contains('\n')) return "\"" + v.Replace("\"", "\"\"") + "\"";
        return v;
    }

    /// <summary>
    /// In-memory copy of an active store row, used only by the chat matcher. It holds the fields
    /// BuildAnswer speaks plus IsDefault and BizUpdatedAt, and leaves out code, brand, room and
    /// status.
    /// </summary>
    private sealed class Hit
    {
        public long Id;
        public string Province = "";
        public string City = "";
        public string District = "";
        public string Area = "";
        public string Name = "";
        public string Alias = "";
        public string Address = "";
        public string Hours = "";
        public string Phone = "";
        public string Link = "";
        public long IsDefault;
        public string VerifyFlow = "";
        public string Pickup = "";
        public string CouponValidity = "";
        public string OpenDate = "";
        public string Aftersale = "";
        public long BizUpdatedAt;
    }

    // 去掉空白、全角符号与常见标点
    private static string Norm(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            if (char.IsWhiteSpace(c)) continue;
            // U+FF01 to U+FF5E is the whole full-width ASCII block, so full-width letters and
            // digits are removed too, not only punctuation.
            if (c >= 0xFF01 && c <= 0xFF5E) continue;
            // Covers ASCII marks and CJK marks outside that block, such as 。 and 、; e.g. "南山
            // 店，在哪？" normalizes to "南山店在哪".
            if ("，。！？、,.!?：:；;\"'（）()【】[]".IndexOf(c) >= 0) continue;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Normalizes a place name and strips at most one administrative suffix, checking longer
    /// suffixes first so a name ending in 自治区 loses the whole suffix rather than just 区. The
    /// remainder must stay non-empty, so "深圳市" gives "深圳" while a bare "市" is kept.
    /// </summary>
    private static string TrimCity(string? s)
    {
        string x = Norm(s);
        foreach (string suf in new[] { "自治区", "自治州", "地区", "特别行政区", "省", "市", "区", "县" })
        {
            if (x.Length > suf.Length && x.EndsWith(suf)) return x.Substring(0, x.Length - suf.Length);
        }
        return x;
    }

    /// <summary>
    /// True when the trimmed place name has at least two characters and appears in the normalized
    /// query; a one-character remainder never matches.
    /// </summary>
    private static bool FieldHit(string q, string val)
    {
        string t = TrimCity(val);
        return t.Length >= 2 && q.Contains(t);
    }

    /// <summary>
    /// Loads every row whose status is not 'off', on each call and with no ORDER BY. Rows with NULL
    /// status are left out as well, since NULL &lt;&gt; 'off' is not true in SQL; COALESCE keeps
    /// the detail columns non-null.
    /// </summary>
    private static List<Hit> LoadActive()
    {
        var list = new List<Hit>();
        using var con = AppDb.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT id,province,city,district,area,name,alias,address,hours,phone,link,is_default,COALESCE(verify_flow,''),COALESCE(pickup,''),COALESCE(coupon_validity,''),COALESCE(open_date,''),COALESCE(aftersale,''),COALESCE(biz_updated_at,0) FROM stores WHERE status<>'off'";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            list.Add(new Hit
            {
                Id = rd.GetInt64(0),
                Province = rd.IsDBNull(1) ? "" : rd.GetString(1),
                City = rd.IsDBNull(2) ? "" : rd.GetString(2),
                District = rd.IsDBNull(3) ? "" : rd.GetString(3),
                Area = rd.IsDBNull(4) ? "" : rd.GetString(4),
                Name = rd.IsDBNull(5) ? "" : rd.GetString(5),
                Alias = rd.IsDBNull(6) ? "" : rd.GetString(6),
                Address = rd.IsDBNull(7) ? "" : rd.GetString(7),
                Hours = rd.IsDBNull(8) ? "" : rd.GetString(8),
                Phone = rd.IsDBNull(9) ? "" : rd.GetString(9),
                Link = rd.IsDBNull(10) ? "" : rd.GetString(10),
                IsDefault = rd.IsDBNull(11) ? 0L : Convert.ToInt64(rd.GetValue(11)),
                VerifyFlow = rd.IsDBNull(12) ? "" : rd.GetString(12),
                Pickup = rd.IsDBNull(13) ? "" : rd.GetString(13),
                CouponValidity = rd.IsDBNull(14) ? "" : rd.GetString(14),
                OpenDate = rd.IsDBNull(15) ? "" : rd.GetString(15),
                Aftersale = rd.IsDBNull(16) ? "" : rd.GetString(16),
                BizUpdatedAt = rd.IsDBNull(17) ? 0L : Convert.ToInt64(rd.GetValue(17))
            });
        }
        return list;
    }

    // 弹幕/话术念到门店问法时返回可读的门店回答（无匹配/无问法返回 null）
    public static string? MatchForDanmu(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string q = Norm(text);
        // Queries shorter than two characters after normalization get no answer.
        if (q.Length < 2) return null;
        List<Hit> all;
        // Any database failure also yields null rather than an exception.
        try { all = LoadActive(); } catch { return null; }
        if (all.Count == 0) return null;
        // 1) 门店名/别名命中（最精确）
        var named = new List<Hit>();
        foreach (var s in all)
        {
            // The name is normalized before the substring test. Each alias piece split on | 、 / ，
            // or , counts if it normalizes to two or more characters; one hit per store is enough.
            if (s.Name.Length >= 2 && q.Contains(Norm(s.Name))) { named.Add(s); continue; }
            if (s.Alias.Length > 0)
            {
                foreach (var al in s.Alias.Split(new[] { '|', '、', '/', '，', ',' }))
                {
                    string a = Norm(al);
                    if (a.Length >= 2 && q.Contains(a)) { named.Add(s); break; }
                }
            }
        }
        // Tiers stop at the first that finds anything: names return up to two stores, then
        // district or area and then city or province up to three each, in LoadActive's row order.
        // E.g. "深圳南山哪里有店" with no name hit but a district of 南山区 matches "南山" in tier two.
        if (named.Count > 0) return BuildAnswer(named.Take(2).ToList(), q);
        // 2) 区县/商圈命中
        var dist = all.Where(s => FieldHit(q, s.District) || FieldHit(q, s.Area)).ToList();
        if (dist.Count > 0) return BuildAnswer(dist.Take(3).ToList(), q);
        // 3) 城市/省份命中
        var city = all.Where(s => FieldHit(q, s.City) || FieldHit(q, s.Province)).ToList();
        if (city.Count > 0) return BuildAnswer(city.Take(3).ToList(), q);
        // 4) 没点名具体城市：像在问门店（在哪/地址/自提门店…）→ 回默认门店
        if (StoreAsk.IsMatch(q))
        {
            // Falls back to the flagged default store, or to the first loaded row if none is
            // flagged.
            var pick = all.FirstOrDefault(s => s.IsDefault == 1) ?? all[0];
            return BuildAnswer(new List<Hit> { pick }, q);
        }
        return null;
    }

    /// <summary>
    /// Unanchored alternation of store-related keywords tested against the normalized query, so a
    /// keyword anywhere in it triggers the default-store answer.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex StoreAsk = new System.Text.RegularExpressions.Regex(
        "门店|店铺|实体店|线下|地址|位置|在哪|哪里|怎么走|怎么去|导航|自提|提货|体验店|专卖店|有店吗|店铺在|门店在|哪个店|哪家店|核销|验券|兑换券|有效期|过期|到期|开业|售后|退换",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    // 问法里含任一关键词（空格分隔）时为真
    private static bool BizAsk(string q, string words)
    {
        if (string.IsNullOrEmpty(q)) return false;
        // Plain substring test per word, so a query containing "核销码" matches both "核销" and "核销码".
        foreach (var w in words.Split(' ')) if (w.Length > 0 && q.Contains(w)) return true;
        return false;
    }

    /// <summary>
    /// Builds one sentence per store and joins them with spaces. With the default empty q no
    /// business details are added, because BizAsk returns false on empty input.
    /// </summary>
    private static string BuildAnswer(List<Hit> list, string q = "")
    {
        var parts = new List<string>();
        foreach (var s in list)
        {
            var sb = new StringBuilder();
            sb.Append("咱们");
            // City and district are joined as stored, so suffixes such as 市 stay in the answer
            // text.
            string loc = s.City + s.District;
            if (loc.Length > 0) sb.Append(loc);
            if (s.Name.Length > 0) sb.Append("有「").Append(s.Name).Append("」"); else sb.Append("有门店");
            if (s.Address.Length > 0) sb.Append("，地址在").Append(s.Address);
            if (s.Hours.Length > 0) sb.Append("，营业时间").Append(s.Hours);
            if (s.Phone.Length > 0) sb.Append("，电话").Append(s.Phone);
            if (s.Link.Length > 0) sb.Append("，点开链接可以看团购和导航");
            // Each detail is appended only when it is stored and the question contains one of its
            // topic words, so a plain location question gets address, hours and phone but not
            // pickup or aftersale text.
            if (s.VerifyFlow.Length > 0 && BizAsk(q, "核销 验券 兑换 怎么用券 核销码")) sb.Append("，到店核销：").Append(s.VerifyFlow);
            if (s.Pickup.Length > 0 && BizAsk(q, "提货 自提 取货 拿货 怎么拿 配送")) sb.Append("，提货方式：").Append(s.Pickup);
            if (s.CouponValidity.Length > 0 && BizAsk(q, "有效期 过期 到期 多久有效 券到")) sb.Append("，券有效期：").Append(s.CouponValidity);
            if (s.OpenDate.Length > 0 && BizAsk(q, "开业 什么时候开 几号开 新店")) sb.Append("，开业时间：").Append(s.OpenDate);
            if (s.Aftersale.Length > 0 && BizAsk(q, "售后 退换 退货 质量问题 坏了 烂了")) sb.Append("，售后：").Append(s.Aftersale);
            // 90 days is 7,776,000,000 ms. The caveat is appended when the stamp is older than
            // that and any of verify flow, pickup, coupon validity or open date is stored, even if
            // none of them appeared in this answer.
            if (s.BizUpdatedAt > 0 && (DateTimeOffset.Now.ToUnixTimeMilliseconds() - s.BizUpdatedAt) > 90L*24*3600*1000
                && (s.VerifyFlow.Length>0 || s.Pickup.Length>0 || s.CouponValidity.Length>0 || s.OpenDate.Length>0))
                sb.Append("（以上细节以门店为准，有变化以门店公告为准）");
            sb.Append("。");
            parts.Add(sb.ToString());
        }
        return string.Join(" ", parts);
    }

    // 当前讲解商品：按频道转交 LiveProductScope 存取
    private static string LiveProductKey(string? channel)
        => LiveProductScope.ChannelKey(channel);

    public static string GetLiveProduct(string channel = "") => LiveProductScope.Get(channel);

    public static void SetLiveProduct(string name, string channel = "", string source = "", bool explicitWrite = false)
        => LiveProductScope.Set(name, channel, source, explicitWrite);

    public static object LiveProductGet(string channel = "") => LiveProductScope.Describe(channel);

    public static object LiveProductSet(string name, string channel = "", string source = "", bool explicitWrite = false)
        => LiveProductScope.Set(name, channel, source, explicitWrite);

    /// <summary>
    /// Wraps MatchForDanmu in an ok/hit/answer object; a miss gives hit false and an empty answer.
    /// </summary>
    public static object MatchTest(string text)
    {
        string? ans = MatchForDanmu(text);
        return new { ok = true, hit = ans != null, answer = ans ?? "" };
    }

    // 当前直播间的专属门店名（无则返回空）
    public static string NameForRoom(string room)
    {
        room = (room ?? "").Trim();
        if (room.Length == 0) return "";
        try
        {
            using var con = AppDb.Open();
            using var cmd = con.CreateCommand();
            // The room must match exactly and the store must not be off. Among several, the
            // default-flagged one wins, then the newest id; any error returns empty.
            cmd.CommandText = "SELECT name FROM stores WHERE status<>'off' AND room=$r ORDER BY is_default DESC, id DESC LIMIT 1";
            cmd.Parameters.AddWithValue("$r", room);
            var v = cmd.ExecuteScalar();
            return v != null && v != DBNull.Value ? (Convert.ToString(v) ?? "") : "";
        }
        catch { return ""; }
    }

    // 默认门店名（无默认时取最新一条）
    public static string DefaultName()
    {
        try
        {
            using var con = AppDb.Open();
            using var cmd = con.CreateCommand();
            // Ignores room: picks the flagged default among stores not off, otherwise the highest
            // id. Errors and an empty table both yield empty.
            cmd.CommandText = "SELECT name FROM stores WHERE status<>'off' ORDER BY is_default DESC, id DESC LIMIT 1";
            var v = cmd.ExecuteScalar();
            return v != null && v != DBNull.Value ? (Convert.ToString(v) ?? "") : "";
        }
        catch { return ""; }
    }
}
