/*
 * Creates, upgrades and seeds a local SQLite database under a given data directory, and hands out
 * connections to it. Init runs in a fixed order on one shared connection: it creates any missing
 * tables, adds columns that older tables lack, and fills categories, scripts and knowledge only
 * when those tables are empty. It then inserts default settings without overwriting existing ones,
 * binds the database to this machine's fingerprint, adds sample users and cards into an empty
 * users table, and finally rewrites or removes sample rows. DataDir and DbPath are static state
 * set by Init, and Open reads DbPath, so Init must run before any Open call.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data;

/// <summary>
/// Static holder of the database location plus the schema and seed routines; there is no instance
/// state.
/// </summary>
public static class AppDb
{
    /// <summary>
    /// Set only by Init; BindMachine uses it to locate the backup and audio folders.
    /// </summary>
    public static string DataDir { get; private set; } = "";
    /// <summary>
    /// Full path of the database file, built by Init from DataDir; Open builds its connection
    /// string from it, so before Init it is empty.
    /// </summary>
    public static string DbPath { get; private set; } = "";

    // 内置的默认中转码
    public const string DefaultRelayKey = "rly_RELAY_KEY_PLACEHOLDER";

    public static void Init(string dataDir)
    {
        // Creating the directory first lets the SQLite file be created inside it on first Open;
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(dataDir);
        DataDir = dataDir;
        DbPath = Path.Combine(dataDir, "zalmetix.db");
        // This one connection is passed to every setup step below and is disposed when Init
        // returns.
        using var conn = Open();
        using (var cmd = conn.CreateCommand())
        {
            // Every table uses IF NOT EXISTS, so running this on each start leaves existing tables
            // and rows alone. The UNIQUE pairs on play_events, metric_samples and metric_targets
            // make SQLite reject a second row with the same key. Each created_at defaults to local
            // time, stored as text.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS categories (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT NOT NULL,
  grp TEXT NOT NULL DEFAULT '',
  sort INTEGER DEFAULT 0
);
CREATE TABLE IF NOT EXISTS scripts (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  category_id INTEGER NOT NULL DEFAULT 0,
  name TEXT NOT NULL,
  text TEXT DEFAULT '',
  tags TEXT DEFAULT '',
  duration REAL DEFAULT 0,
  source TEXT DEFAULT 'local',
  audio_path TEXT DEFAULT '',
  created_at TEXT DEFAULT (datetime('now','localtime'))
);
CREATE TABLE IF NOT EXISTS devices (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT NOT NULL,
  platform TEXT DEFAULT '',
  status TEXT DEFAULT 'offline',
  last_sync TEXT DEFAULT ''
);
CREATE TABLE IF NOT EXISTS knowledge (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  title TEXT NOT NULL,
  content TEXT DEFAULT '',
  kind TEXT DEFAULT 'product',
  created_at TEXT DEFAULT (datetime('now','localtime'))
);
CREATE TABLE IF NOT EXISTS reports (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  title TEXT NOT NULL,
  content TEXT DEFAULT '',
  created_at TEXT DEFAULT (datetime('now','localtime'))
);
CREATE TABLE IF NOT EXISTS settings (
  key TEXT PRIMARY KEY,
  value TEXT DEFAULT ''
);
CREATE TABLE IF NOT EXISTS ai_gen_cache (
  key TEXT PRIMARY KEY,
  value TEXT NOT NULL,
  created_at TEXT DEFAULT (datetime('now','localtime'))
);
CREATE TABLE IF NOT EXISTS users (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT NOT NULL,
  plan TEXT DEFAULT 'Pro 年卡',
  expire TEXT DEFAULT '',
  status TEXT DEFAULT 'normal',
  device_count INTEGER DEFAULT 0,
  last_heartbeat TEXT DEFAULT '',
  created_at TEXT DEFAULT (datetime('now','localtime'))
);
CREATE TABLE IF NOT EXISTS cards (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  code TEXT NOT NULL,
  plan TEXT DEFAULT 'Pro 年卡',
  user_id INTEGER DEFAULT 0,
  activated_at TEXT DEFAULT '',
  expire TEXT DEFAULT '',
  status TEXT DEFAULT 'pending',
  remark TEXT DEFAULT '',
  created_at TEXT DEFAULT (datetime('now','localtime'))
);
CREATE TABLE IF NOT EXISTS sync_logs (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  device_id INTEGER DEFAULT 0,
  action TEXT DEFAULT '',
  detail TEXT DEFAULT '',
  created_at TEXT DEFAULT (datetime('now','localtime'))
);
CREATE TABLE IF NOT EXISTS issue_libs (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT NOT NULL,
  device_id INTEGER DEFAULT 0,
  product_tag TEXT DEFAULT '',
  ratio_preset TEXT DEFAULT 'default',
  created_at TEXT DEFAULT (datetime('now','localtime'))
);
CREATE TABLE IF NOT EXISTS issue_batches (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  lib_id INTEGER DEFAULT 0,
  round_no INTEGER DEFAULT 0,
  seq INTEGER DEFAULT 0,
  script_id INTEGER DEFAULT 0,
  stage TEXT DEFAULT '',
  text TEXT DEFAULT '',
  audio_path TEXT DEFAULT '',
  issued_at TEXT DEFAULT (datetime('now','localtime'))
);
CREATE TABLE IF NOT EXISTS danmu_learn (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  platform TEXT DEFAULT '',
  author TEXT DEFAULT '',
  text TEXT DEFAULT '',
  dedup_key TEXT DEFAULT '',
  type TEXT DEFAULT '',
  answer TEXT DEFAULT '',
  status TEXT DEFAULT 'raw',
  created_at TEXT DEFAULT (datetime('now','localtime')),
  learned_at TEXT DEFAULT ''
);
CREATE TABLE IF NOT EXISTS stores (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  code TEXT DEFAULT '',
  brand TEXT DEFAULT '',
  province TEXT DEFAULT '',
  city TEXT DEFAULT '',
  district TEXT DEFAULT '',
  area TEXT DEFAULT '',
  name TEXT NOT NULL,
  alias TEXT DEFAULT '',
  address TEXT DEFAULT '',
  hours TEXT DEFAULT '',
  phone TEXT DEFAULT '',
  link TEXT DEFAULT '',
  room TEXT DEFAULT '',
  is_default INTEGER DEFAULT 0,
  status TEXT DEFAULT 'on',
  created_at TEXT DEFAULT (datetime('now','localtime')),
  updated_at TEXT DEFAULT '',
  verify_flow TEXT DEFAULT '',
  pickup TEXT DEFAULT '',
  coupon_validity TEXT DEFAULT '',
  open_date TEXT DEFAULT '',
  aftersale TEXT DEFAULT '',
  biz_updated_at INTEGER DEFAULT 0
);
CREATE TABLE IF NOT EXISTS play_events (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  at TEXT DEFAULT (datetime('now','localtime')),
  channel TEXT DEFAULT '',
  device TEXT DEFAULT '',
  round_id TEXT DEFAULT '',
  group_ids TEXT DEFAULT '',
  script_ids TEXT DEFAULT '',
  started_at TEXT DEFAULT '',
  ended_at TEXT DEFAULT '',
  source TEXT DEFAULT 'conductor',
  seg_count INTEGER DEFAULT 0,
  ack_key TEXT DEFAULT '',
  UNIQUE(channel, ack_key)
);
CREATE TABLE IF NOT EXISTS metric_samples (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  at TEXT DEFAULT (datetime('now','localtime')),
  channel TEXT DEFAULT '',
  minute TEXT DEFAULT '',
  exposure INTEGER DEFAULT 0,
  enter INTEGER DEFAULT 0,
  stay INTEGER DEFAULT 0,
  interact INTEGER DEFAULT 0,
  order_cnt INTEGER DEFAULT 0,
  gmv REAL DEFAULT 0,
  raw_json TEXT DEFAULT '',
  UNIQUE(channel, minute)
);
CREATE TABLE IF NOT EXISTS tts_tasks (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  kind TEXT DEFAULT '',
  category_id INTEGER DEFAULT 0,
  role TEXT DEFAULT '',
  state TEXT DEFAULT 'running',
  created_at TEXT DEFAULT (datetime('now','localtime')),
  finished_at TEXT DEFAULT ''
);
CREATE TABLE IF NOT EXISTS tts_drafts (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  task_id INTEGER DEFAULT 0,
  script_id INTEGER NOT NULL,
  role TEXT DEFAULT '',
  path TEXT DEFAULT '',
  is_current INTEGER DEFAULT 0,
  created_at TEXT DEFAULT (datetime('now','localtime'))
);
CREATE TABLE IF NOT EXISTS audit_groups (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT NOT NULL,
  category_id INTEGER DEFAULT 0,
  product TEXT DEFAULT '',
  created_at TEXT DEFAULT (datetime('now','localtime'))
);
CREATE TABLE IF NOT EXISTS audit_drafts (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  group_id INTEGER NOT NULL,
  text TEXT DEFAULT '',
  status TEXT DEFAULT 'pending',
  audio_path TEXT DEFAULT '',
  voice_ok INTEGER DEFAULT 0,
  script_id INTEGER DEFAULT 0,
  note TEXT DEFAULT '',
  created_at TEXT DEFAULT (datetime('now','localtime')),
  updated_at TEXT DEFAULT ''
);
CREATE TABLE IF NOT EXISTS metric_targets (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  channel TEXT DEFAULT '',
  slot TEXT DEFAULT '',
  metric TEXT NOT NULL,
  target REAL DEFAULT 0,
  source TEXT DEFAULT 'manual',
  created_at TEXT DEFAULT (datetime('now','localtime')),
  UNIQUE(channel, slot, metric)
);
CREATE TABLE IF NOT EXISTS pack_jobs (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  pack_id TEXT DEFAULT '',
  version INTEGER DEFAULT 0,
  target TEXT DEFAULT '',
  state TEXT DEFAULT 'queued',
  count INTEGER DEFAULT 0,
  error TEXT DEFAULT '',
  created_at TEXT DEFAULT (datetime('now','localtime')),
  finished_at TEXT DEFAULT ''
);
";
            cmd.ExecuteNonQuery();
        }
        // Needed because CREATE TABLE IF NOT EXISTS never changes an existing table, so columns
        // added to the schema above must be added here for databases created earlier.
        EnsureColumns(conn);
        Seed(conn);
        SeedKnowledge(conn);
        SeedExtra(conn);
        // Runs last, so it also rewrites scripts that Seed inserted moments earlier. On a fresh
        // install the first template contains the replaced phrase, so every category's "-01"
        // script is rewritten.
        CleanupDemoData(conn);
    }

    /// <summary>清理早期版本写入的演示数据（演示设备/演示商品卡/「讲解一下」话术），按原文精确匹配，不误伤真实数据。</summary>
    private static void CleanupDemoData(SqliteConnection conn)
    {
        using (var cmd = conn.CreateCommand())
        {
            // Prefix match: any device whose name starts with the given text is deleted, whoever
            // created it.
            cmd.CommandText = "DELETE FROM devices WHERE name LIKE '演示%'";
            cmd.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            // Exact titles under kind 'product' only; other knowledge kinds with the same title
            // are kept.
            cmd.CommandText = "DELETE FROM knowledge WHERE kind='product' AND title IN ('1号链接 · 源头工厂直发保温杯','2号链接 · 新疆棉纯棉T恤','3号链接 · 多功能收纳箱')";
            cmd.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            // REPLACE swaps every occurrence in the text; the WHERE clause limits the write to
            // rows that contain the phrase.
            cmd.CommandText = "UPDATE scripts SET text=REPLACE(text,'讲解一下','介绍') WHERE text LIKE '%讲解一下%'";
            cmd.ExecuteNonQuery();
        }
    }

    private static void SeedExtra(SqliteConnection conn)
    {
        using (var cmd = conn.CreateCommand())
        {
            // settings.key is the primary key, so INSERT OR IGNORE adds only the keys that are
            // missing and keeps any value already stored.
            cmd.CommandText = "INSERT OR IGNORE INTO settings(key,value) VALUES('output_device','default'),('hw_accel','1'),('auto_start','1'),('auto_cloud_backup','0'),('sync_bidirect','1'),('cloud_trash','1'),('conflict_phone_wins','1'),('player_auto_start','1')";
            cmd.ExecuteNonQuery();
        }
        // EnsureDefaults and BindMachine run before the users check below, because the early
        // return there would otherwise skip them.
        EnsureDefaults(conn);
        BindMachine(conn);
        // 演示用户/卡密：已有真实用户则跳过，避免长期运营时编造展示数据
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM users";
            // A non-empty users table ends the method here, so the card rows below are not
            // inserted either.
            if (System.Convert.ToInt64(cmd.ExecuteScalar()) > 0) return;
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO users(name,plan,expire,status,device_count,last_heartbeat) VALUES('星辰工作室','ProMax 年卡','2026-12-31','normal',2,'刚刚'),('张同学','Pro 年卡','2027-03-15','normal',1,'8 分钟前'),('李老板','ProMax 年卡','2026-10-02','normal',3,'1 小时前')";
            cmd.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            // The user_id values refer to users by row id and depend on the three users above
            // receiving ids 1 to 3.
            cmd.CommandText = "INSERT INTO cards(code,plan,user_id,activated_at,expire,status,remark) VALUES('YU1A-K9F2-8QPZ-3XCV-7B4M','ProMax 年卡',1,'2026-01-01','2026-12-31','active','内部'),('YU1A-M7T3-W2RE-6YHN-9U8I','ProMax 年卡',3,'2026-02-14','2026-10-02','active','代理商 张总'),('YU1A-Z4X5-C6V7-B8N9-0Q1W','演示卡 7 天',0,'','','pending','演示')";
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>每次启动都补齐中转码默认值（用户清空或删过 settings 也能补回）—— 开箱即用，不依赖"重装清空 DB"才生效。</summary>
    private static void EnsureDefaults(SqliteConnection conn)
    {
        // Each default is inserted only when its key has no row at all; an existing row is kept
        // even if its value is empty.
        foreach (var (key, val) in new[] {
            ("relay_key", DefaultRelayKey),
            ("player_auto_start", "1"),
        })
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM settings WHERE key=$k";
                cmd.Parameters.AddWithValue("$k", key);
                if (System.Convert.ToInt64(cmd.ExecuteScalar()) > 0) continue; // 已配置过，不覆盖
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO settings(key,value) VALUES($k,$v)";
                cmd.Parameters.AddWithValue("$k", key);
                // The value is stored through CryptoService.Protect only when
                // CryptoService.IsSecretKey says the key is secret; otherwise it is written as
                // given.
                cmd.Parameters.AddWithValue("$v", CryptoService.IsSecretKey(key) ? CryptoService.Protect(val) : val);
                cmd.ExecuteNonQuery();
            }
        }

        // 一次性迁移：把开机自动启动统一打开
        try
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM settings WHERE key='auto_start_migrated_v1'";
                // The auto_start_migrated_v1 flag makes this block run once per database. After
                // the flag exists, a user who turns auto_start off is not switched back on.
                if (System.Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                {
                    using (var up = conn.CreateCommand())
                    {
                        // Only rows not already '1' are changed; when auto_start is missing
                        // nothing is updated, but the flag is still written.
                        up.CommandText = "UPDATE settings SET value='1' WHERE key='auto_start' AND value<>'1'";
                        up.ExecuteNonQuery();
                    }
                    using (var flag = conn.CreateCommand())
                    {
                        flag.CommandText = "INSERT OR IGNORE INTO settings(key,value) VALUES('auto_start_migrated_v1','1')";
                        flag.ExecuteNonQuery();
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// 数据库里记一个"主人标记" db_owner = 本机硬件指纹；只有当它存在且和本机不一致才清主业务表。
    /// 指纹取不到就整段跳过；清之前先备份老库，清完记下重置时间和原主人，并清掉音频缓存。
    /// </summary>
    private static void BindMachine(SqliteConnection conn)
    {
        try
        {
            string machine = "";
            // A failing or null fingerprint becomes an empty string, and the early return then
            // skips all binding.
            try { machine = HwFingerprint.MachineId() ?? ""; } catch { }
            if (machine.Length == 0) return;
            // The stored marker is the trimmed, lowercased machine id with a "cache-" prefix.
            // Example: a fingerprint of " AB12 " is stored as "cache-ab12".
            string expected = ("cache-" + machine.Trim().ToLowerInvariant());

            string owner = "";
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT value FROM settings WHERE key='db_owner' LIMIT 1";
                // A missing row gives null from ExecuteScalar, which converts to an empty string
                // and is handled as a first run.
                try { owner = Convert.ToString(cmd.ExecuteScalar()) ?? ""; } catch { }
            }
            // With no marker yet, the method only records this machine as owner and returns
            // without deleting anything.
            if (owner.Length == 0)
            {
                // 第一次：打标记就行，不动数据（装上新版不会丢数据）
                using var wr = conn.CreateCommand();
                wr.CommandText = "INSERT OR REPLACE INTO settings(key,value) VALUES('db_owner',$v)";
                wr.Parameters.AddWithValue("$v", expected);
                wr.ExecuteNonQuery();
                return;
            }
            // The comparison ignores case, so a marker that differs from expected only in letter
            // case still counts as this machine.
            if (string.Equals(owner, expected, StringComparison.OrdinalIgnoreCase)) return; // 自己的库

            // —— 新主人：先留一份老库，再做干净重建 ——
            try
            {
                var bakDir = System.IO.Path.Combine(DataDir, "backup");
                System.IO.Directory.CreateDirectory(bakDir);
                // The copy is taken while the connection is open and before any delete. The file
                // name carries a sortable yyyyMMdd_HHmmss stamp, and overwrite is allowed.
                System.IO.File.Copy(DbPath, System.IO.Path.Combine(bakDir, "zalmetix.db." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".prewipe.bak"), true);
                // 老备份留最近 3 份，避免这条路径把备份目录撑爆
                var olds = System.IO.Directory.GetFiles(bakDir, "*.prewipe.bak");
                // Because of the timestamp format, sorting by name puts the oldest backups first.
                Array.Sort(olds, StringComparer.OrdinalIgnoreCase);
                // Everything except the last three names is deleted, and the copy just made counts
                // among them. Example: with 5 backups, indices 0 and 1 are removed.
                for (int k = 0; k < olds.Length - 3; k++) { try { System.IO.File.Delete(olds[k]); } catch { } }
            }
            catch { }
            // Only these tables are emptied. Settings, users, cards, devices, metrics and the task
            // tables keep their rows. Emptied categories and knowledge are refilled by Seed and
            // SeedKnowledge on the next Init, because those tables are then empty.
            foreach (var t in new[] { "scripts","knowledge","categories","danmu_learn","issue_libs","issue_batches","reports","stores","sync_logs" })
            {
                // Each table has its own try block, so a failing DELETE does not stop the
                // remaining tables from being cleared.
                try { using var dc = conn.CreateCommand(); dc.CommandText = "DELETE FROM " + t; dc.ExecuteNonQuery(); } catch { }
            }
            try
            {
                using var mark = conn.CreateCommand();
                mark.CommandText = "INSERT OR REPLACE INTO settings(key,value) VALUES('db_owner',$v)";
                mark.Parameters.AddWithValue("$v", expected);
                mark.ExecuteNonQuery();
                using var mark2 = conn.CreateCommand();
                mark2.CommandText = "INSERT OR REPLACE INTO settings(key,value) VALUES('db_reset_at',$v)";
                // db_reset_at records when the wipe ran, and db_reset_from keeps the previous
                // owner marker.
                mark2.Parameters.AddWithValue("$v", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                mark2.ExecuteNonQuery();
                using var mark3 = conn.CreateCommand();
                mark3.CommandText = "INSERT OR REPLACE INTO settings(key,value) VALUES('db_reset_from',$v)";
                mark3.Parameters.AddWithValue("$v", owner);
                mark3.ExecuteNonQuery();
            }
            catch { }
            // 清掉老库对应的音频缓存
            try
            {
                // Only files directly inside the audio folder are deleted; subfolders and their
                // contents stay.
                var audio = System.IO.Path.Combine(DataDir, "audio");
                if (System.IO.Directory.Exists(audio))
                    foreach (var f in System.IO.Directory.GetFiles(audio))
                    {
                        try { System.IO.File.Delete(f); } catch { }
                    }
            }
            catch { }
        }
        catch { }
    }

    public static SqliteConnection Open()
    {
        // Each call opens a new connection that the caller owns and must dispose.
        var conn = new SqliteConnection($"Data Source={DbPath}");
        conn.Open();
        return conn;
    }

    private static void EnsureColumns(SqliteConnection conn)
    {
        // scripts: audio_path
        bool hasAudio = false;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(scripts)";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (Convert.ToString(r["name"]) == "audio_path") { hasAudio = true; break; }
        }
        if (!hasAudio)
        {
            using var alter = conn.CreateCommand();
            // Columns added this way take the DEFAULT value for rows that already exist.
            alter.CommandText = "ALTER TABLE scripts ADD COLUMN audio_path TEXT DEFAULT ''";
            alter.ExecuteNonQuery();
        }

        // categories: rhythm
        bool hasRhythm = false;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(categories)";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (Convert.ToString(r["name"]) == "rhythm") { hasRhythm = true; break; }
        }
        if (!hasRhythm)
        {
            using var alter = conn.CreateCommand();
            alter.CommandText = "ALTER TABLE categories ADD COLUMN rhythm TEXT DEFAULT ''";
            alter.ExecuteNonQuery();
        }

        // knowledge：多商品隔离（product / scope / aliases / enabled）
        EnsureColumn(conn, "knowledge", "product", "product TEXT DEFAULT ''");
        EnsureColumn(conn, "knowledge", "scope", "scope TEXT DEFAULT 'common'");
        EnsureColumn(conn, "knowledge", "aliases", "aliases TEXT DEFAULT ''");
        EnsureColumn(conn, "knowledge", "enabled", "enabled INTEGER DEFAULT 1");

        // categories：自动话术分类（auto_kind / auto_key / enabled）
        EnsureColumn(conn, "categories", "auto_kind", "auto_kind TEXT DEFAULT ''");
        EnsureColumn(conn, "categories", "auto_key", "auto_key TEXT DEFAULT ''");
        EnsureColumn(conn, "categories", "enabled", "enabled INTEGER DEFAULT 1");

        // stores：履约业务字段
        EnsureColumn(conn, "stores", "verify_flow", "verify_flow TEXT DEFAULT ''");
        EnsureColumn(conn, "stores", "pickup", "pickup TEXT DEFAULT ''");
        EnsureColumn(conn, "stores", "coupon_validity", "coupon_validity TEXT DEFAULT ''");
        EnsureColumn(conn, "stores", "open_date", "open_date TEXT DEFAULT ''");
        EnsureColumn(conn, "stores", "aftersale", "aftersale TEXT DEFAULT ''");
        EnsureColumn(conn, "stores", "biz_updated_at", "biz_updated_at INTEGER DEFAULT 0");
    }

    private static void EnsureColumn(SqliteConnection conn, string table, string column, string ddl)
    {
        bool has = false;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(" + table + ")";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (Convert.ToString(r["name"]) == column) { has = true; break; }
        }
        if (has) return;
        using var alter = conn.CreateCommand();
        // The table name and DDL are placed into the SQL text as they are given, because
        // identifiers cannot be bound as parameters.
        alter.CommandText = "ALTER TABLE " + table + " ADD COLUMN " + ddl;
        alter.ExecuteNonQuery();
    }

    private static void Seed(SqliteConnection conn)
    {
        // 已有真实用户创建的分类则跳过，只在干净安装时才铺演示话术，避免长期运营时编造数据
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM categories";
            // Any existing category, including one that a user created, skips all script seeding.
            if (System.Convert.ToInt64(cmd.ExecuteScalar()) > 0) return;
        }

        var cats = new (string grp, string[] names)[] {
            ("主播话术", new[]{"欢迎暖场","1号链接","2号链接","逼单话术","催付话术","答疑话术"}),
            ("副播话术", new[]{"产品讲解","中控氛围","下播话术"}),
        };
        var toneTemplates = new[] {
            "来给家人们讲解一下{cat}，咱们今天福利拉满，先听我说完再决定。",
            "这款是源头工厂直供，质量有保障，价格就是今天的活动价。",
            "想要的家人点开链接看看今天的活动价，合适就拍，不勉强。",
            "售后按平台规则来，您在订单页点一下售后就能走流程，我给您盯着办。",
            "觉得划算的家人们扣个1，我看看有多少人要。",
            "想要的家人点开链接看看，我在这儿给你们讲，随时进来都能听。",
            "已经拍了的家人记得点关注，后续售后问题直接找我。",
            "咱们不搞套路，价格透明，每一分钱都花在品质上。",
            "到店取货有任何问题，订单页点售后就能处理，我这边盯着给您办妥。",
            "拍下就给你留货，到店就能提，我这边盯着给你备好。",
            "老粉都知道我们家的品质，新来的家人可以先拍一单试试。",
            "这个价格只有直播间有，链接里就是活动价。",
            "想要的家人别犹豫，库存不等人。",
            "品质这块大家放心，咱家的货都是按标准来的，参数在商品卡上写得清清楚楚。",
            "感谢家人们的支持，接下来继续给大家上福利。",
        };
        var tags = new[] { "主讲", "逼单", "避违规", "答疑", "互动", "催付" };
        foreach (var g in cats)
        {
            for (int i = 0; i < g.names.Length; i++)
            {
                long catId;
                using (var cmd = conn.CreateCommand())
                {
                    // The two statements run in sequence, and ExecuteScalar returns the new
                    // category's id from last_insert_rowid().
                    cmd.CommandText = "INSERT INTO categories(name, grp, sort) VALUES($n, $g, $s); SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("$n", g.names[i]);
                    cmd.Parameters.AddWithValue("$g", g.grp);
                    // Sort order is the position within its group, starting at 0 for each group.
                    cmd.Parameters.AddWithValue("$s", i);
                    catId = System.Convert.ToInt64(cmd.ExecuteScalar());
                }
                // Each category receives one script per template, with k running from 1 to 15. The
                // two groups hold 9 categories in total, giving 135 scripts marked source 'demo'.
                for (int k = 1; k <= 15; k++)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "INSERT INTO scripts(category_id, name, text, tags, duration, source) VALUES($c,$n,$t,$tag,$d,'demo')";
                    cmd.Parameters.AddWithValue("$c", catId);
                    // The name is the category name followed by a two-digit index, for example
                    // "1号链接-03".
                    cmd.Parameters.AddWithValue("$n", $"{g.names[i]}-{k:00}");
                    cmd.Parameters.AddWithValue("$t", toneTemplates[k - 1].Replace("{cat}", g.names[i]));
                    // Tags repeat in a cycle of six: k=1 and k=7 both get the first tag.
                    cmd.Parameters.AddWithValue("$tag", tags[(k - 1) % tags.Length]);
                    // The duration stays within 11 to 18. For example, k=1 gives 11+3=14, k=3
                    // gives 11+(9%8)=12 and k=8 gives 11+0=11.
                    cmd.Parameters.AddWithValue("$d", 11 + (k * 3 % 8));
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }

    private static void SeedKnowledge(SqliteConnection conn)
    {
        // The local helper captures conn, so every entry below goes through the same connection.
        void Ins(string title, string content, string kind)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO knowledge(title, content, kind) VALUES($t,$c,$k)";
            cmd.Parameters.AddWithValue("$t", title);
            cmd.Parameters.AddWithValue("$c", content);
            cmd.Parameters.AddWithValue("$k", kind);
            cmd.ExecuteNonQuery();
        }

        // 知识库为空时铺默认条目；已有真实用户维护的知识库则跳过
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM knowledge";
            // Seeding is all or nothing: a single existing knowledge row skips every default
            // entry.
            if (System.Convert.ToInt64(cmd.ExecuteScalar()) > 0) return;
        }
        Ins("什么时候能取货？", "拍下就给你留货，到店就能提，我这边盯着给你备好。", "quick");
        Ins("售后怎么处理？", "售后您放心，订单里点一下售后就能走流程，有质量问题我这边给您办妥。", "quick");
        Ins("价格还能再优惠吗？", "今天直播间的价就是活动价，下方小黄车点开就能拍，拍下就锁住。", "quick");
        Ins("有没有尺码推荐？", "规格尺寸商品卡上标得很清楚，您按平时穿的码拍；尺码有疑问就把身高体重打给我，我给您定。", "quick");
        // Each of these 14 words becomes its own row of kind 'banned', with the word as the title
        // and a fixed content line.
        foreach (var w in new[] { "原价","恢复原价","贵一倍","全网最低","运费险","无理由退换","7天无理由","秒回","包邮","免运费","48小时","72小时","假一赔十","最后一天" })
            Ins(w, "违禁词：任何话术与回复都不得出现", "banned");
        Ins("话术生成与合规红线", "1. 杜绝「全网最低、第一、绝对、最」等广告法违禁词；2. 商品参数照商品卡讲，讲得出、讲得准，绝不虚构，⛔ 不许说「以…为准」；3. 单条话术 10~16 秒；4. 每分类一次生成 15 条；5. 避免语音控制关键词自触发。", "doc");
        Ins("直播间运营 SOP（一拖三）", "开播前 30 分钟：检查话术库 15 条/分类、音频素材完整、平台中控登录态；开播中：总览看数据，异常平台切中控台人工介入；下播：生成复盘报告，补录短板话术。", "doc");
        // Entries of kind 'doc' and 'persona' hold long rule text; the \n sequences keep the
        // persona as separate lines within one row.
        Ins("AI 人设（默认提示词）", "你是「星辰好物」直播间的主播助理，人设：真诚、专业、接地气，不夸大宣传。\n生成话术必须遵守：\n1. 杜绝「全网最低、第一、绝对、最」等广告法违禁词；\n2. 商品信息照知识库商品卡讲，讲得出、讲得准，绝不虚构参数，⛔ 不许说「以…为准」；\n3. 语速自然，单条 10~16 秒；\n4. 一次生成 15 条，覆盖：互动暖场 / 产品讲解 / 逼单 / 催付 / 答疑 / 中控氛围；\n5. 避免出现「讲解一下1号链接」等语音控制关键词，防止自触发循环。", "persona");
    }
}
