/*
 * Decides at startup whether this machine may open the workbench, using a signed visa stored in
 * workspace settings and renewing it over a cloud HTTP API when the local check fails. Startup
 * reads the stored user, token, salt, visa and state signature. It first checks the HMAC that ties
 * them to this machine's local key, then passes the visa to WbVisa.Judge with the offset-adjusted
 * clock, and calls Refresh only when that fails and refresh is allowed. Register, Login, Activate
 * and Refresh all send through Post, which retries once on the fallback server after a connection
 * failure; successful calls persist credentials via SaveCreds and visas via SaveVisaFromWire.
 * Status repeats the local check without any network call, and MaybeRefreshLater starts at most
 * one background renewal at a time.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace DallaTec.Data
{
    /// <summary>
    /// 客户端授权门。设计目标：**本地离线验签 > 在线验签**。
    /// 开软件先读本地签证（WB1 前缀 + Ed25519 公钥 + Machine_ID + HWID），
    /// 通过就直接进工作台；只有本地判定不通过时才去联网续签（注册/登录/激活/refresh）。
    /// 本地维护本机绑定的 wb_user / wb_token / wb_sig_salt，用于刷新 / 重新激活。
    /// </summary>
    public sealed class WbGateState
    {
        /// <summary>
        /// True when the gate lets the user in: by dev bypass, by a passing local visa, or by a
        /// successful renewal.
        /// </summary>
        public bool Ok;
        /// <summary>
        /// Set only on the dev-bypass path.
        /// </summary>
        public bool Dev;
        /// <summary>
        /// The visa's sx deadline in Unix seconds, copied from the payload; VisaExpire holds the
        /// same moment formatted by Human.
        /// </summary>
        public long SxUnix;
        /// <summary>
        /// Result code such as dev, ok, no_visa, visa_invalid, offline or rejected, or a Judge code
        /// such as sig, channel, card_expired, machine or hw when Startup returns the local verdict
        /// without renewing.
        /// </summary>
        public string Code = "";
        public string Reason = "";
        /// <summary>
        /// Left empty when Startup returns the local failure with allowRefresh false.
        /// </summary>
        public string Stage = ""; // local | refreshed | failed
        public string User = "";
        public string Plan = "";
        public string Expire = "";
        public string Machine = "";
        public string Cloud = "";
        public string VisaExpire = "";
    }

    public static class WbLicense
    {
        /// <summary>
        /// Used by Cloud when the wb_cloud_server setting is empty.
        /// </summary>
        public const string DefaultCloud = "https://live.example";
        /// <summary>
        /// Re-read on every access: the setting is trimmed and stripped of trailing slashes, and
        /// the built-in line is used only when that leaves nothing.
        /// </summary>
        public static string FallbackCloud => (WorkspaceService.GetSetting("wb_fallback_server", "") ?? "").Trim().TrimEnd('/') is { Length: > 0 } fb ? fb : "http://fallback.example:3000";   // 设置 wb_fallback_server 可改备用线路

        // 本机绑定的授权设置键
        private const string K_USER = "wb_user";
        private const string K_TOKEN = "wb_token";
        /// <summary>
        /// Salt returned by the server at register or login; it forms part of the HMAC key that
        /// signs the stored state.
        /// </summary>
        private const string K_SALT = "wb_sig_salt";
        private const string K_VISA = "wb_visa";        // WB1.xxx.yyy
        private const string K_SIG = "wb_state_sig";     // user|token|visa 的 HMAC(salt|localkey)
        private const string K_HW = "wb_hw";
        private const string K_OFFSET = "wb_time_offset";// sx-本地差（秒），防拨时钟
        /// <summary>
        /// Written by SaveCreds, by SaveVisaFromWire and by PostOne after a register or login
        /// reaches a server, so the line that answered becomes the main line for later calls.
        /// </summary>
        private const string K_CLOUD = "wb_cloud_server";
        private const string K_LASTOK = "wb_last_ok";     // 上次成功联网续签时间
        /// <summary>
        /// Numeric user id from the server, sent as userId by Activate and Refresh.
        /// </summary>
        private const string K_UID = "wb_uid";

        /// <summary>后台续签间隔（小时）。</summary>
        public const int RefreshHours = 12;

        public static string Cloud()
        {
            var u = WorkspaceService.GetSetting("wb_cloud_server", "").Trim();
            if (u.Length == 0) u = DefaultCloud;
            if (!u.StartsWith("http://") && !u.StartsWith("https://")) u = "http://" + u;
            return u.TrimEnd('/');
        }

        public static string MachineId() => HwFingerprint.MachineId();
        public static string HardwareFp() => HwFingerprint.HardwareFp();

        /// <summary>
        /// The checks run in a fixed order: ZALMETIX_NO_DEV=1 forces false before anything else,
        /// ZALMETIX_DEV=1 forces true, and otherwise the machine id is compared case-insensitively
        /// with LicenseService.DevFingerprints. Any exception yields false.
        /// </summary>
        public static bool IsDevBypass()
        {
            try
            {
                if (Environment.GetEnvironmentVariable("ZALMETIX_NO_DEV") == "1") return false;
                if (Environment.GetEnvironmentVariable("ZALMETIX_DEV") == "1") return true;
                var me = MachineId();
                foreach (var fp in LicenseService.DevFingerprints)
                    if (string.Equals(me, fp, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Passed as the machineId argument of SignState and CheckState. A change in either the
        /// machine id or the hardware fingerprint changes this key, so a state signature made on
        /// another machine no longer matches.
        /// </summary>
        private static string LocalKey() => WbVisa.LocalKey(MachineId(), HardwareFp());

        /// <summary>
        /// Server-minus-local clock difference in seconds, stored by SaveVisaFromWire; a missing or
        /// non-numeric value counts as 0.
        /// </summary>
        private static int Offset()
        {
            int o;
            return int.TryParse(WorkspaceService.GetSetting(K_OFFSET, "0"), out o) ? o : 0;
        }

        // ===================================================================
        // 门主入口：开软件调。读本地签证 → 离线判定 → 不通过再联网续签
        // ===================================================================
        public static WbGateState Startup(bool allowRefresh = true)
        {
            // Machine and Cloud are filled before any check, so failure results also report which
            // machine and server were involved.
            var g = new WbGateState { Machine = MachineId(), Cloud = Cloud() };

            // The bypass returns before any setting is read, with no visa check and no network
            // call.
            if (IsDevBypass())
            {
                g.Ok = true;
                g.Dev = true;
                g.Code = "dev";
                g.Stage = "local";
                g.Reason = "开发机白名单放行";
                return g;
            }

            var user = WorkspaceService.GetSetting(K_USER, "").Trim();
            var token = WorkspaceService.GetSetting(K_TOKEN, "").Trim();
            var salt = WorkspaceService.GetSetting(K_SALT, "").Trim();
            var visa = WorkspaceService.GetSetting(K_VISA, "").Trim();
            var sig = WorkspaceService.GetSetting(K_SIG, "").Trim();
            g.User = user;
            // Renewal needs both user and token. Salt and visa are not required, because a
            // successful Refresh replaces them.
            bool hasAuth = user.Length > 0 && token.Length > 0;

            // 1) 本地签证离线判定（WB1 + Ed25519 + Machine_ID + HWID）
            if (visa.Length > 0 && WbVisa.CheckState(salt, LocalKey(), sig, user, token, visa))
            {
                // The HMAC check above passes only if the stored signature matches user|token|visa
                // keyed with salt|LocalKey. Editing any of these settings, or copying them to
                // another machine, fails there before the Ed25519 check is reached.
                WbVisaPayload p;
                string code, reason;
                // The clock passed in is local UTC plus the stored server offset, so the visa
                // deadline is compared on the server's time within ±1 day.
                if (WbVisa.Judge(visa, MachineId(), HardwareFp(), WbVisa.NowUnix(Offset()), BrandProvider.Current.LicensePublicKey, BrandProvider.Current.Channel, out p, out code, out reason))
                {
                    g.Ok = true;
                    g.Stage = "local";
                    g.Code = "ok";
                    g.Plan = p.Plan;
                    g.Expire = p.Expire;
                    g.SxUnix = p.Sx;
                    g.VisaExpire = Human(p.Sx);
                    g.Reason = "";
                    MaybeRefreshLater(); // 到时间就后台续一次，无感
                    return g;
                }
                // 签证本身不过（过期 / 别的机 / 硬件换了）
                g.Code = code;
                g.Reason = reason;
                // When allowRefresh is false, a failing Judge result is returned with its own code
                // and reason.
                if (code != "visa_expired" && code != "machine" && code != "hw" && !allowRefresh)
                    return g;
            }
            else if (visa.Length > 0)
            {
                // The visa exists but the state signature does not match it.
                g.Code = "visa_invalid";
                g.Reason = "本地签证被改过或换过电脑，需要重新联网核验";
            }
            else
            {
                g.Code = "no_visa";
                g.Reason = "本机还没有有效签证";
            }

            // Without refresh permission the local verdict is returned as is, and Stage stays
            // empty.
            if (!allowRefresh)
                return g;

            if (!hasAuth)
            {
                // visa_invalid keeps its message about tampering or a machine change; every other
                // local code becomes no_visa with activation instructions.
                if (g.Code != "visa_invalid") { g.Code = "no_visa"; g.Reason = "本机还没注册/激活过，请用「账号 + 密码 + 密钥」激活"; }
                g.Stage = "failed";
                return g;
            }

            // 2) 本地不通过 → 去云端续签（login 状态 + hw）
            var r = Refresh(force: true);
            // Refresh runs synchronously here. The gate opens only if Refresh succeeded and the
            // visa it stored still passes the signature check in ReadVisaLocal.
            var p2 = ReadVisaLocal();
            if (r.ok && p2 != null)
            {
                g.Ok = true;
                g.Stage = "refreshed";
                g.Code = "ok";
                g.Plan = p2.Plan;
                g.Expire = p2.Expire;
                g.SxUnix = p2.Sx;
                g.VisaExpire = Human(p2.Sx);
                g.Reason = "";
                return g;
            }

            g.Stage = "failed";
            // offline means no server answered, including the fallback line. Every other Refresh
            // code, such as login_expired, no_card, forbidden or no_account, is reported as
            // rejected, using the server's message when there is one.
            if (r.code == "offline")
            {
                g.Code = "offline";
                g.Reason = "签证需要联网续签，但现在连不上云端（" + Cloud() + "）。连上网再打开即可。";
            }
            else
            {
                g.Code = "rejected";
                g.Reason = r.error.Length > 0 ? r.error : "云端拒绝了这台机器的授权";
            }
            return g;
        }

        // ===================================================================
        // 注册 / 登录 / 激活 / 续签  —— 全部走 Cloud()（跨网）
        // ===================================================================
        public static WbResult Register(string username, string password, string cloud = null)
        {
            // Both limits apply to the trimmed username and the raw password, with null treated as
            // empty: "a" fails and "ab" passes.
            if (string.IsNullOrWhiteSpace(username) || username.Trim().Length < 2)
                return WbResult.Fail("账号至少 2 个字符", "error");
            if ((password ?? "").Length < 8)
                return WbResult.Fail("密码至少 8 位", "error");
            // Machine id and hardware fingerprint go with the credentials so the server can bind
            // the account to this machine.
            var body = new { username = username.Trim(), password, mid = MachineId(), hw = HardwareFp() };
            var res = Post(cloud, "/api/wb/register", body);
            // offline is returned only when no HTTP response arrived; an error status with a body
            // still reaches the ok check below.
            if (!res.Ok) return WbResult.Fail(res.Error, "offline");
            // The response is judged by its JSON ok field whatever the HTTP status; an unparsable
            // body gives the default message and an empty code.
            if (!res.Bool("ok")) return WbResult.Fail(res.Str("error", "注册失败"), res.Str("code", ""));
            // A missing user_id reads as 0, and SaveCreds then keeps the previously stored uid.
            SaveCreds(res.Str("username", username.Trim()), res.Str("token", ""), res.Str("sig_salt", ""), res.Num("user_id"));
            // The recovery code is passed to the caller only and is not stored. Register stores no
            // visa.
            var r = WbResult.Good(); r.user = res.Str("username", username.Trim()); r.recovery_code = res.Str("recovery_code", "");
            r.code = "register";
            return r;
        }

        public static WbResult Login(string username, string password, string cloud = null)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                return WbResult.Fail("请填写账号和密码", "error");
            var body = new { username = username.Trim(), password, mid = MachineId(), hw = HardwareFp() };
            var res = Post(cloud, "/api/wb/login", body);
            if (!res.Ok) return WbResult.Fail(res.Error, "offline");
            if (!res.Bool("ok")) return WbResult.Fail(res.Str("error", "登录失败"), res.Str("code", ""));
            SaveCreds(res.Str("username", username.Trim()), res.Str("token", ""), res.Str("sig_salt", ""), res.Num("user_id"));
            var r = WbResult.Good(); r.user = res.Str("username", username.Trim()); r.recovery_code = res.Str("recovery_code", "");
            r.code = "login";
            // 云端有没有绑定过密钥？绑过就把签证落盘
            if (res.Str("visa", "").Length > 0)
            {
                string err;
                // Credentials saved above stay stored even when the visa fails verification here.
                if (!SaveVisaFromWire(res, out err)) return WbResult.Fail(err, "visa");
                var p = ReadVisaLocal();
                if (p != null) { r.plan = p.Plan; r.expire = p.Expire; r.visa_expire = p.Sx; r.visa_expire_text = Human(p.Sx); r.card = p.Card; }
            }
            return r;
        }

        /// <summary>填密钥激活。登录后：{userId, token} + key + hw。</summary>
        public static WbResult Activate(string code, string cloud = null)
        {
            if (string.IsNullOrWhiteSpace(code))
                return WbResult.Fail("请输入密钥（卡密）", "error");
            // Uid and token come from an earlier Register or Login, so activation works only after
            // one of them.
            var uidS = WorkspaceService.GetSetting(K_UID, "").Trim();
            var token = WorkspaceService.GetSetting(K_TOKEN, "").Trim();
            if (uidS.Length == 0 || token.Length == 0)
                return WbResult.Fail("请先注册或登录账号，再填密钥激活", "error");
            // The key is trimmed and upper-cased, so " abc-1 " is sent as "ABC-1"; a non-numeric
            // uid is sent as 0.
            var body = new { userId = ToLong(uidS), token, key = code.Trim().ToUpperInvariant(), mid = MachineId(), hw = HardwareFp() };
            var res = Post(cloud, "/api/wb/activate", body);
            if (!res.Ok) return WbResult.Fail(res.Error, "offline");
            if (!res.Bool("ok")) return WbResult.Fail(res.Str("error", "激活失败"), res.Str("code", ""));
            string err;
            if (!SaveVisaFromWire(res, out err)) return WbResult.Fail(err, "visa");
            var p = ReadVisaLocal();
            // The user name is read back from settings, not from the activation response.
            var r = WbResult.Good(); r.user = WorkspaceService.GetSetting(K_USER, "");
            if (p != null) { r.plan = p.Plan; r.expire = p.Expire; r.visa_expire = p.Sx; r.visa_expire_text = Human(p.Sx); r.card = p.Card; }
            r.code = "activate";
            return r;
        }

        /// <summary>联网续签 —— 入口要 login 状态 + hw。</summary>
        public static WbResult Refresh(bool force = true)
        {
            var uidS = WorkspaceService.GetSetting(K_UID, "").Trim();
            var token = WorkspaceService.GetSetting(K_TOKEN, "").Trim();
            if (uidS.Length == 0 || token.Length == 0)
                return WbResult.Fail("本机还没有账号（请用账号 + 密码登录）", "no_account");
            var body = new { userId = ToLong(uidS), token, mid = MachineId(), hw = HardwareFp() };
            // Passing null selects Cloud() with the fallback retry in Post.
            var res = Post(null, "/api/wb/refresh", body);
            if (!res.Ok) return WbResult.Fail(res.Error, "offline");
            if (!res.Bool("ok"))
            {
                // The numeric code decides how much local state is discarded. For example,
                // {ok:false, code:402} clears only the visa and returns no_card, while 401 and 403
                // also clear token and salt.
                var c = res.Num("code");
                var msg = res.Str("error", "续签失败");
                if (c == 401) { ClearCreds(); ClearVisa(); }   // token 失效 → 本地也丢弃
                else if (c == 402) { ClearVisa(); }            // 无有效密钥 → 丢弃签证
                else if (c == 403) { ClearCreds(); ClearVisa(); } // 封禁 → 整体丢弃
                // Codes other than 401, 402 and 403, including a missing code (0), leave local
                // state untouched and map to rejected.
                return WbResult.Fail(msg, c == 401 ? "login_expired" : (c == 402 ? "no_card" : (c == 403 ? "forbidden" : "rejected")));
            }
            string err;
            if (!SaveVisaFromWire(res, out err)) return WbResult.Fail(err, "visa");
            var p = ReadVisaLocal();
            var r = WbResult.Good(); r.user = WorkspaceService.GetSetting(K_USER, "");
            if (p != null) { r.plan = p.Plan; r.expire = p.Expire; r.visa_expire = p.Sx; r.visa_expire_text = Human(p.Sx); r.card = p.Card; }
            // NetGate.MarkOk's exceptions are swallowed so they cannot turn a completed renewal
            // into a failure.
            try { NetGate.MarkOk("refresh"); } catch { }
            r.code = "refresh";
            return r;
        }

        /// <summary>看当前状态（UI 设置页显示用）：本地签证判定，不联网。</summary>
        public static WbResult Status()
        {
            // ok stays false on every early return. The checks follow Startup's order, but there
            // is no network call and no background refresh.
            var r = new WbResult();
            var user = WorkspaceService.GetSetting(K_USER, "").Trim();
            var token = WorkspaceService.GetSetting(K_TOKEN, "").Trim();
            var salt = WorkspaceService.GetSetting(K_SALT, "").Trim();
            var visa = WorkspaceService.GetSetting(K_VISA, "").Trim();
            var sig = WorkspaceService.GetSetting(K_SIG, "").Trim();
            r.user = user;
            if (visa.Length == 0)
            {
                r.code = "no_visa"; r.error = "本机还没有签证（未激活）";
                return r;
            }
            if (!WbVisa.CheckState(salt, LocalKey(), sig, user, token, visa))
            {
                r.code = "visa_invalid"; r.error = "本地签证被改过（或换过电脑）";
                return r;
            }
            WbVisaPayload p;
            string code, err;
            if (!WbVisa.Judge(visa, MachineId(), HardwareFp(), WbVisa.NowUnix(Offset()), BrandProvider.Current.LicensePublicKey, BrandProvider.Current.Channel, out p, out code, out err))
            {
                r.code = code; r.error = err;
                return r;
            }
            r.ok = true;
            r.code = "ok";
            r.plan = p.Plan;
            r.expire = p.Expire;
            r.card = p.Card;
            r.visa_expire = p.Sx;
            r.visa_expire_text = Human(p.Sx);
            return r;
        }

        // ---------------- internals ----------------

        private static void SaveCreds(string user, string token, string salt, long uid)
        {
            // Null values are stored as empty strings.
            WorkspaceService.SetSetting(K_USER, user ?? "");
            WorkspaceService.SetSetting(K_TOKEN, token ?? "");
            WorkspaceService.SetSetting(K_SALT, salt ?? "");
            // A positive uid replaces the stored one; otherwise the existing value is written
            // back, defaulting to "0".
            WorkspaceService.SetSetting(K_UID, uid > 0 ? uid.ToString() : WorkspaceService.GetSetting(K_UID, "0"));
            // Records the resolved main URL, which is DefaultCloud when the setting was empty.
            WorkspaceService.SetSetting(K_CLOUD, Cloud());
        }

        /// <summary>
        /// Only token and salt are cleared; user and uid remain. Startup's hasAuth therefore fails,
        /// and Activate and Refresh refuse until a new login.
        /// </summary>
        private static void ClearCreds()
        {
            WorkspaceService.SetSetting(K_TOKEN, "");
            WorkspaceService.SetSetting(K_SALT, "");
        }

        /// <summary>
        /// Clears the visa and its state signature together, so Startup then reports no_visa.
        /// wb_block receives a message asking for reactivation.
        /// </summary>
        private static void ClearVisa()
        {
            WorkspaceService.SetSetting(K_VISA, "");
            WorkspaceService.SetSetting(K_SIG, "");
            WorkspaceService.SetSetting("wb_code", "");
            WorkspaceService.SetSetting("wb_plan", "");
            WorkspaceService.SetSetting("wb_expire", "");
            WorkspaceService.SetSetting("wb_block", "本机签证已失效，请重新填密钥激活");
        }

        /// <summary>
        /// Checks only the Ed25519 signature against the brand key, not machine, channel or expiry.
        /// An empty setting, a bad signature or any exception returns null.
        /// </summary>
        private static WbVisaPayload ReadVisaLocal()
        {
            try
            {
                var v = WorkspaceService.GetSetting(K_VISA, "").Trim();
                if (v.Length == 0) return null;
                WbVisaPayload p; string e;
                return WbVisa.VerifySignature(v, BrandProvider.Current.LicensePublicKey, out p, out e) ? p : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The visa is verified before anything is written, so a rejected server visa leaves the
        /// previously stored one in place.
        /// </summary>
        private static bool SaveVisaFromWire(Wire w, out string err)
        {
            err = "";
            var visa = w.Str("visa", "");
            if (visa.Length == 0) { err = "服务器没返回签证"; return false; }
            WbVisaPayload p; string e;
            if (!WbVisa.VerifySignature(visa, BrandProvider.Current.LicensePublicKey, out p, out e))
            {
                err = "服务器返回的签证验签失败（密钥不匹配？）：" + e;
                return false;
            }
            // 校时
            var serverTime = w.Str("server_time", "");
            // The offset is clamped to ±86400 seconds. For example, a server time 120 s ahead of
            // the local clock stores 120, which NowUnix later adds.
            DateTime dt;
            if (serverTime.Length > 0 && DateTime.TryParse(serverTime.Trim(), out dt))
                WorkspaceService.SetSetting(K_OFFSET, WbVisa.ClampOffset(new DateTimeOffset(dt).ToUnixTimeSeconds()).ToString());
            // The state signature covers the credentials currently stored, so SaveCreds must run
            // before this call, as it does in Register and Login; later changes to user, token or
            // salt without re-signing make CheckState fail.
            var user = WorkspaceService.GetSetting(K_USER, "").Trim();
            var token = WorkspaceService.GetSetting(K_TOKEN, "").Trim();
            var salt = WorkspaceService.GetSetting(K_SALT, "").Trim();
            // The visa and its signature are written as a pair; CheckState in Startup and Status
            // needs both to match.
            WorkspaceService.SetSetting(K_VISA, visa);
            WorkspaceService.SetSetting(K_SIG, WbVisa.SignState(salt, LocalKey(), user, token, visa));
            WorkspaceService.SetSetting(K_LASTOK, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            WorkspaceService.SetSetting("wb_code", p.Card);
            WorkspaceService.SetSetting("wb_plan", p.Plan);
            WorkspaceService.SetSetting("wb_expire", p.Expire);
            WorkspaceService.SetSetting("wb_machine_id", MachineId());
            WorkspaceService.SetSetting("wb_cloud_server", Cloud());
            WorkspaceService.SetSetting("wb_block", "");
            WorkspaceService.SetSetting(K_LASTOK, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // 持久化回读校验：写不进就直接失败并给出修复提示。
            if (WorkspaceService.GetSetting(K_VISA, "") != visa)
            {
                err = "签证没能写进本机设置库（数据目录不可写？）—— 请用管理员身份运行，或联系客服";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Three gates run in order: a successful renewal within RefreshHours (12 h) skips; an
        /// attempt within the last 10 minutes skips; and the _busy compare-exchange lets only one
        /// task start. An unparsable wb_last_ok reads as DateTime.MinValue, which counts as due.
        /// </summary>
        public static void MaybeRefreshLater()
        {
            try
            {
                DateTime last;
                var ok = DateTime.TryParse(WorkspaceService.GetSetting(K_LASTOK, ""), out last) ? last : DateTime.MinValue;
                if ((DateTime.Now - ok).TotalHours < RefreshHours) return;
                if (DateTime.Now - _lastTry < TimeSpan.FromMinutes(10)) return; // 别狂试
                if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
                // _lastTry is set only by the caller that won _busy, so callers that skipped do
                // not push the next attempt back.
                _lastTry = DateTime.Now;
                System.Threading.Tasks.Task.Run(() =>
                {
                    // The result is ignored. A success updates wb_last_ok through
                    // SaveVisaFromWire, and a failure leaves it unchanged, so another attempt can
                    // start 10 minutes later.
                    try { Refresh(); }
                    catch { }
                    finally { Interlocked.Exchange(ref _busy, 0); }
                });
            }
            catch { }
        }
        /// <summary>
        /// Time of the last background attempt; shared across threads and read without a lock.
        /// </summary>
        private static DateTime _lastTry = DateTime.MinValue;
        /// <summary>
        /// 1 while a background refresh is running, 0 otherwise; changed only through Interlocked.
        /// </summary>
        private static int _busy;

        public static Action<string, string> Notify;

        /// <summary>
        /// An empty argument means the main line; otherwise the value is normalized the same way as
        /// in Cloud.
        /// </summary>
        private static string NormalizeCloud(string cloud)
        {
            var u = (cloud ?? "").Trim();
            if (u.Length == 0) return Cloud();
            if (!u.StartsWith("http://") && !u.StartsWith("https://")) u = "http://" + u;
            return u.TrimEnd('/');
        }

        /// <summary>
        /// 主线路连不上（不是拿到错误码）且是默认线路时 --> 换备用域名重试一次。
        /// 换域名能修连不通；换域名修不好验签 / 5xx，所以别让它遮掉真问题。
        /// </summary>
        private static Wire Post(string cloud, string path, object body)
        {
            // The fallback is tried only when the request never got a response, the caller gave no
            // explicit server, and the main line is not already the fallback. An HTTP error
            // response is returned as is.
            var c0 = NormalizeCloud(cloud);
            var w = PostOne(c0, path, body, out var transport);
            if (!w.Ok && transport && string.IsNullOrWhiteSpace(cloud) &&
                !string.Equals(c0, FallbackCloud, StringComparison.OrdinalIgnoreCase))
            {
                var w2 = PostOne(FallbackCloud, path, body, out var transport2);
                if (w2.Ok) return w2;
                // The message lists the fallback's error first and then the main line's error.
                w2.Error = w2.Error + "；备用线路 " + FallbackCloud + " 也不通：" + w.Error;
                return w2;
            }
            return w;
        }

        private static Wire PostOne(string baseUrl, string path, object body, out bool transportFail)
        {
            // A new HttpClient with a 15 s timeout is created per call. Any HTTP status counts as
            // Ok; only exceptions such as DNS failure, refused connection or timeout set
            // transportFail.
            transportFail = false;
            var w = new Wire();
            try
            {
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(15);
                using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + path);
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                using var resp = http.Send(req);
                w.http = (int)resp.StatusCode;
                w.Text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                w.Ok = true;
                // 注册/登录连得上的线路记下来。
                if (path == "/api/wb/register" || path == "/api/wb/login")
                    WorkspaceService.SetSetting(K_CLOUD, baseUrl);
                return w;
            }
            catch (Exception e)
            {
                transportFail = true;
                w.Ok = false;
                w.Error = "无法连接云端（" + baseUrl + "）：" + e.Message;
                return w;
            }
        }

        /// <summary>
        /// Non-numeric or empty text gives 0.
        /// </summary>
        private static long ToLong(string s) => long.TryParse(s, out var v) ? v : 0;

        /// <summary>
        /// Converts Unix seconds to local time text; a value outside DateTimeOffset's range throws
        /// and gives "". 0 gives the epoch in local time.
        /// </summary>
        public static string Human(long unix)
        {
            try
            {
                var dt = DateTimeOffset.FromUnixTimeSeconds(unix);
                dt = dt.ToLocalTime();
                return dt.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch { return ""; }
        }

        // ---------------- HTTP ----------------

        private sealed class Wire
        {
            /// <summary>
            /// True when any HTTP response arrived, not when the server accepted the request.
            /// </summary>
            public bool Ok;
            public int http;
            public string Text = "";
            public string Error = "";

            /// <summary>
            /// Parses Text again on every accessor call; invalid JSON gives null, which the
            /// accessors treat as "field missing".
            /// </summary>
            private JsonElement? Root()
            {
                try { return JsonDocument.Parse(Text).RootElement; }
                catch { return null; }
            }

            /// <summary>
            /// Only a JSON literal true counts; "true" as a string or 1 gives false.
            /// </summary>
            public bool Bool(string name)
            {
                var r = Root();
                return r.HasValue && r.Value.ValueKind == JsonValueKind.Object
                    && r.Value.TryGetProperty(name, out var el)
                    && el.ValueKind == JsonValueKind.True;
            }
            /// <summary>
            /// Numbers come back as their raw text, so user_id 42 gives "42"; objects, arrays,
            /// booleans and null give the default.
            /// </summary>
            public string Str(string name, string dflt = "")
            {
                var r = Root();
                if (!r.HasValue || r.Value.ValueKind != JsonValueKind.Object) return dflt;
                if (!r.Value.TryGetProperty(name, out var el)) return dflt;
                return el.ValueKind == JsonValueKind.String ? (el.GetString() ?? dflt)
                    : (el.ValueKind == JsonValueKind.Number ? el.ToString() : dflt);
            }
            /// <summary>
            /// Accepts an integer or a numeric string, so "401" gives 401; fractions, out-of-range
            /// values and other kinds give 0.
            /// </summary>
            public long Num(string name)
            {
                var r = Root();
                if (!r.HasValue || r.Value.ValueKind != JsonValueKind.Object) return 0;
                if (!r.Value.TryGetProperty(name, out var el)) return 0;
                if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var v)) return v;
                if (el.ValueKind == JsonValueKind.String && long.TryParse(el.GetString(), out var v2)) return v2;
                return 0;
            }
        }
    }

    /// <summary>
    /// Result returned to callers of the account and licence calls; the lower-case property names
    /// are kept as the output shape.
    /// </summary>
    public sealed class WbResult
    {
        public bool ok { get; set; }
        public string error { get; set; } = "";
        public string code { get; set; } = "";
        public string user { get; set; } = "";
        public string card { get; set; } = "";
        public string plan { get; set; } = "";
        public string expire { get; set; } = "";
        public string recovery_code { get; set; } = "";
        public long visa_expire { get; set; }
        public string visa_expire_text { get; set; } = "";

        public static WbResult Good() => new WbResult { ok = true, code = "ok" };
        /// <summary>
        /// A null message becomes "" and a null code becomes "error".
        /// </summary>
        public static WbResult Fail(string msg, string code = "error") => new WbResult { ok = false, error = msg ?? "", code = code ?? "error" };
    }
}
