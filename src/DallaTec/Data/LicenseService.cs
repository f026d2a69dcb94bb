/*
 * KnowledgeGuard rewrites quick-reply knowledge rows through CertainGuard.Fix and writes back the
 * ones that change. LicenseService gates a fixed set of method names. Gate first rejects when
 * NetGate.Blind is set. It then builds a State through Evaluate from workspace settings and
 * WbLicense.Status, and throws the reason when the call is not licensed. A permitted call may
 * start a background heartbeat through EnsureBackgroundCheck. Activate and Heartbeat call
 * WbLicense to log in, register, activate a key or refresh the visa. They report results as
 * anonymous objects and through the optional Notify callback.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using DallaTec.Data;

namespace DallaTec.Data
{
    /// <summary>
    /// 工作台自身的知识库自愈：快捷回复里含糊 / 推诿 / 自相矛盾的内容，用 CertainGuard.Fix 整体改写后写回库里。
    /// 目的：库里先改好，台前才读得到。
    /// </summary>
    public static class KnowledgeGuard
    {
        /// <summary>扫一遍快捷回复并改写坏行，返回改写条数。出错时只记日志。</summary>
        public static int Sanitize()
        {
            int changed = 0;
            try
            {
                using (var conn = AppDb.Open())
                {
                    // All rows are read into memory first, so the reader is closed before the
                    // UPDATE commands run on the same connection.
                    var rows = new List<(long id, string title, string content)>();
                    using (var cmd = conn.CreateCommand())
                    {
                        // COALESCE turns NULL title and content into empty strings, so GetString
                        // never meets a null, and rows with empty content are skipped.
                        cmd.CommandText = "SELECT id,COALESCE(title,''),COALESCE(content,'') FROM knowledge WHERE kind='quick' AND COALESCE(content,'')<>''";
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read()) rows.Add((rd.GetInt64(0), rd.GetString(1), rd.GetString(2)));
                        }
                    }

                    foreach (var row in rows)
                    {
                        var fixedContent = CertainGuard.Fix(row.content, row.title);
                        // Ordinal comparison: only rows whose text Fix actually changed are
                        // written back and counted.
                        if (string.Equals(fixedContent, row.content, StringComparison.Ordinal)) continue;
                        using (var up = conn.CreateCommand())
                        {
                            up.CommandText = "UPDATE knowledge SET content=$c WHERE id=$i";
                            up.Parameters.AddWithValue("$c", fixedContent);
                            up.Parameters.AddWithValue("$i", row.id);
                            up.ExecuteNonQuery();
                            changed++;
                        }
                    }

                    if (changed > 0)
                        LogService.Info("[知识库自愈] 快捷回复改写 " + changed.ToString() + " 条（含糊 / 推诿 / 自相矛盾）");
                }
            }
            catch (Exception ex)
            {
                // An exception ends the pass early; rows updated before it stay written and are
                // included in the returned count.
                try { LogService.Warn("[知识库自愈] 跳过：" + ex.Message); } catch { }
            }
            return changed;
        }
    }

    /// <summary>各方法的授权闸门与激活流程。只管「付了没有」。依赖 WorkspaceService（KV 表）。</summary>
    public static class LicenseService
    {
        /// <summary>
        /// Empty, so the fingerprint loop in IsDevMachine never matches and only the environment
        /// variable can mark a dev machine.
        /// </summary>
        public static readonly string[] DevFingerprints = Array.Empty<string>();

        /// <summary>
        /// A background heartbeat is due once wb_last_ok is at least this many hours old.
        /// </summary>
        public const int CheckIntervalHours = 12;
        public const int OfflineGraceDays = 15;

        /// <summary>向宿主推送提示（消息, 级别）。</summary>
        public static System.Action<string, string> Notify;

        /// <summary>
        /// Set to 1 while a background heartbeat runs, so two heartbeats never overlap.
        /// </summary>
        static int _checking;
        /// <summary>
        /// Time of the last background attempt, used to space retries at least 10 minutes apart; it
        /// lives only in memory and resets on restart.
        /// </summary>
        static DateTime _lastCheckAttempt = DateTime.MinValue;

        /// <summary>
        /// Names are matched ordinally and case-sensitively; any method not in this set passes Gate
        /// with no check at all.
        /// </summary>
        static readonly HashSet<string> GatedMethods = new HashSet<string>(StringComparer.Ordinal)
        {
            // 导出/导入/备份
            "WorkspaceExportBackup", "WorkspaceImportBackup", "BackupNow", "BackupRestore", "StoreExport", "StoreImport",
            // 知识库相关
            "WorkspaceGenerateReport", "IssueExtract", "WorkspaceKnowledgeImport", "WorkspaceKnowledgeImportProducts", "StoreBatchAdd", "PresetBatchAdd", "MatMetaBatchSet",
            // 人物库相关
            "PlayerImport", "CastPushChain",
            // 文稿相关
            "StartTtsBatch", "TtsGenDrafts", "TtsSynthDrafts", "ScriptsSynth", "ProductPoolGenerate",
            // 克隆相关
            "CloneDetect", "CloneStartTest", "CloneImportSample", "VoicePoolImport",
            // 大语言模型相关
            "AiTest", "WorkspaceAiReply", "DanmuLearnNow", "LiveReplyOnce",
            // 素材库相关
            "MatGenScript", "MatGenLongSeg", "MatGenLongBatch", "MatSynthAttach", "MatAutoBind",
        };

        public static bool IsGated(string method) => !string.IsNullOrEmpty(method) && GatedMethods.Contains(method);

        /// <summary>
        /// Evaluate fills a new instance on each call and leaves expired, offlineGrace and
        /// graceDaysLeft at false, false and -1.
        /// </summary>
        public sealed class State
        {
            public bool dev;            // 本机白名单（开发机）
            public bool gateOff;        // 设置 wb_gate_off=1（极端情况下跳过授权门）
            public bool activated;      // 有激活码
            public bool expired;        // 已到期
            public bool licensed;       // 可正常使用（方法闸门放行）
            public bool offlineGrace;   // 在宽限期内
            public bool visa;           // 当前安装点持有有效签证
            public string reason = "";
            public string code = "";
            public string plan = "";
            public string expire = "";
            public string cloud = "";
            public string machineId = "";
            public string block = "";
            public string lastOk = "";
            public int graceDaysLeft = -1;
            public string visaCode = "";
        }

        /// <summary>授权状态：方法闸门依据签证的状态。旧的 activated/licensed 口径保留给自检/日志继续用。</summary>
        public static State Evaluate()
        {
            var s = new State();
            try
            {
                s.dev = IsDevMachine();
                s.gateOff = WorkspaceService.GetSetting("wb_gate_off", "") == "1";
                s.code = WorkspaceService.GetSetting("wb_code", "").Trim();
                s.plan = WorkspaceService.GetSetting("wb_plan", "");
                s.expire = WorkspaceService.GetSetting("wb_expire", "");
                s.cloud = WorkspaceService.GetSetting("wb_cloud_server", "");
                s.machineId = MachineId();
                s.block = WorkspaceService.GetSetting("wb_block", "");
                s.lastOk = WorkspaceService.GetSetting("wb_last_ok", "");

                // licensed is decided only from the dev and gate-off settings and the visa status;
                // the stored code, plan and expire values are just reported.
                var st = WbLicense.Status();
                s.visa = st.ok;
                s.visaCode = st.code;
                // A stored code alone makes activated true, so activated can be true while
                // licensed is false.
                s.activated = st.ok || s.code.Length > 0;
                // A dev machine or wb_gate_off set to 1 licenses the call regardless of the visa.
                if (s.dev || s.gateOff) s.licensed = true;
                else if (st.ok) s.licensed = true;
                else if (st.code == "no_visa")
                {
                    s.licensed = false;   // 未激活：界面都进不来，方法闸门兜底
                    s.reason = "工作台未激活：请用「账号 + 密码 + 密钥」激活（没有有效签证，界面都打不开）";
                }
                else
                {
                    s.licensed = false;
                    // Uses the error text, falling back to the status code when the error is
                    // empty.
                    s.reason = "授权校验未通过：" + (st.error.Length > 0 ? st.error : st.code) + "（请到「账号管理 → 授权状态」重新激活）";
                }
            }
            catch { s.licensed = true; }   // 校验出错时不误伤（签证本身还管着）
            return s;
        }

        /// <summary>方法闸门。</summary>
        public static void Gate(string method)
        {
            if (!IsGated(method)) return;
            // This check comes before Evaluate, so a lost connection blocks gated methods even on
            // a dev machine or with the gate turned off.
            if (NetGate.Blind)   // 算力中枢断线：工作台默认关机
            {
                var br = string.IsNullOrEmpty(NetGate.Reason) ? "连不上算力中枢，已停机；恢复联网后自动可用" : NetGate.Reason;
                // Notify is optional and its failures are swallowed, so the throw below still
                // happens.
                try { Notify?.Invoke("【功能受限】" + br, "error"); } catch { }
                throw new Exception(br);
            }
            var s = Evaluate();
            if (!s.licensed)
            {
                try { Notify?.Invoke("【功能受限】" + s.reason, "error"); } catch { }
                throw new Exception(s.reason);   // 界面会显示这句话
            }
            // Only a call that passed both checks reaches the background-check trigger.
            EnsureBackgroundCheck();
        }

        /// <summary>开发机判定：机器指纹命中。环境变量 ZALMETIX_NO_DEV=1 可临时关掉（验证激活流程用）；ZALMETIX_DEV=1 强制开启。</summary>
        public static bool IsDevMachine()
        {
            try
            {
                // The no-dev variable is checked first, so it overrides the dev variable.
                if (Environment.GetEnvironmentVariable("ZALMETIX_NO_DEV") == "1") return false;
                if (Environment.GetEnvironmentVariable("ZALMETIX_DEV") == "1") return true;
                var mid = MachineId();
                foreach (var f in DevFingerprints)
                    if (string.Equals(mid, f, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>机器码 / 状态 / 激活（在线）/ 心跳。</summary>
        public static object Status()
        { var s = Evaluate(); var w = WbLicense.Status(); 
            return new
            {
                activated = s.activated, licensed = s.licensed, dev = s.dev, gateOff = s.gateOff,
                code = s.code, plan = s.plan, expire = s.expire, expired = s.expired, block = s.block, lastOk = s.lastOk,
                graceDaysLeft = s.graceDaysLeft, machineId = s.machineId, machine = Environment.MachineName, cloudServer = s.cloud,
                reason = s.reason,
                visa = w.ok, visaCode = w.code, wbUser = w.user, visaExpire = w.visa_expire_text,
            };
            
        }

        /// <summary>激活：账号+密码登录/注册 → 激活密钥 → 签发授权签证。
        /// 三种入口都行，互相兜底：只填账号密码（自动登录/注册，没有密钥就不签发签证，只看账号状态）；
        /// 只填激活密钥（沿用本机账号）；账号密码+激活密钥（注册或登录，再用密钥签发签证）。</summary>
        public static object Activate(JsonElement args)
        {
            var cloud = Str(args, "cloud").Trim();
            var username = Str(args, "username").Trim();
            var password = Str(args, "password");
            // The key is trimmed and upper-cased, while the password is left as typed, so
            // surrounding spaces count.
            var code = Str(args, "code").Trim().ToUpperInvariant();
            // Str returns an empty string for non-string JSON, so only the string "1" sets
            // register; a numeric 1 does not.
            var register = Str(args, "register") == "1";
            // An empty cloud argument becomes null, which is passed on as no override.
            string cloudOver = cloud.Length > 0 ? cloud : null;

            // ① 账号密码：带了就先把账号弄好（登录；登录失败就注册；注册+登录都过了才往下走）
            if (username.Length > 0 && password.Length > 0)
            {
                var lr = register ? WbLicense.Register(username, password, cloudOver) : WbLicense.Login(username, password, cloudOver);
                // A 401 from login triggers one registration with the same credentials. When
                // registration was requested explicitly, its failure is returned as is.
                if (!lr.ok && !register && lr.code == "401") lr = WbLicense.Register(username, password, cloudOver);  // 登录失败：自助注册
                if (!lr.ok) return new { ok = false, error = lr.error, code = lr.code };
                if (lr.recovery_code.Length > 0)
                {
                    try { Notify?.Invoke("【账号已就绪】恢复码 " + lr.recovery_code + "（请抄下来，重装机器要用）", "info"); } catch { }
                }
            }

            // ② 没有激活密钥：到这里就行
            if (code.Length == 0)
                return new { ok = true, activated = false, needCode = true, user = WorkspaceService.GetSetting("wb_user", "") };

            // ③ 用密钥签发授权签证
            var r = WbLicense.Activate(code, cloudOver);
            if (!r.ok) return new { ok = false, error = r.error, code = r.code };
            try { Notify?.Invoke("【已激活】" + r.plan + "（到期 " + r.expire + "）", "success"); } catch { }
            // lastOk is formatted from the current local time when this response is built.
            return new { ok = true, activated = true, plan = r.plan, expire = r.expire, card = r.card, user = r.user, machineId = MachineId(), visaExpire = r.visa_expire_text, lastOk = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
        }

        /// <summary>心跳：向算力中枢刷新签证。本机没有账号时直接返回未激活。</summary>
        public static object Heartbeat(bool force)
        {
            // Without a stored account, no refresh is attempted.
            if (WorkspaceService.GetSetting("wb_user", "").Trim().Length == 0)
                return new { ok = false, error = "尚未激活（本机没有账号）" };

            var r = WbLicense.Refresh(force);
            if (!r.ok)
            {
                // An offline refresh returns quietly with offline true and no Notify; other
                // failures notify as errors.
                if (r.code == "offline") return new { ok = false, offline = true, error = r.error };
                try { Notify?.Invoke("【授权校验失败】" + r.error, "error"); } catch { }
                return new { ok = false, error = r.error, code = r.code };
            }
            return new { ok = true, plan = r.plan, expire = r.expire, expired = false, machineId = MachineId(), visaExpire = r.visa_expire_text, lastOk = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
        }

        /// <summary>距上次校验成功超过间隔时，在后台跑一次心跳（10 分钟内不重复尝试）。</summary>
        public static void EnsureBackgroundCheck()
        {
            try
            {
                var last = WorkspaceService.GetSetting("wb_last_ok", "");
                DateTime lastDt;
                // Due when wb_last_ok is missing, unparseable or at least 12 hours old. Example: a
                // last success 13 hours ago is due, while one 11 hours ago returns here.
                bool due = !DateTime.TryParse(last, out lastDt) || (DateTime.Now - lastDt).TotalHours >= CheckIntervalHours;
                if (!due) return;
                if (DateTime.Now - _lastCheckAttempt < TimeSpan.FromMinutes(10)) return;
                // Claims the _checking slot atomically, so concurrent callers cannot start a
                // second heartbeat.
                if (Interlocked.CompareExchange(ref _checking, 1, 0) != 0) return;   // 已有一次在跑
                // The attempt time is recorded before the heartbeat runs, so even a failed
                // heartbeat waits 10 minutes before the next try.
                _lastCheckAttempt = DateTime.Now;
                // Heartbeat runs with force true, and _checking is cleared in finally so a
                // throwing heartbeat does not block future checks.
                _ = Task.Run(() => { try { Heartbeat(true); } catch { } finally { Interlocked.Exchange(ref _checking, 0); } });
            }
            catch { }
        }

        public static string MachineId() => HwFingerprint.MachineId();

        /// <summary>原始硬件指纹值。</summary>
        public static string HardwareFp() => HwFingerprint.HardwareFp();

        static string Str(JsonElement a, string name)
        {
            // Returns an empty string when args is not an object, the property is missing or not a
            // JSON string, or anything throws.
            try { return a.ValueKind == JsonValueKind.Object && a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : ""; } catch { return ""; }
        }
        /// <summary>
        /// Returns an empty string for null or empty input; otherwise it returns at most the first
        /// n characters.
        /// </summary>
        static string Trunc(string s, int n) => string.IsNullOrEmpty(s) ? "" : (s.Length <= n ? s : s.Substring(0, n));
    }
}
