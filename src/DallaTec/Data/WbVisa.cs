/*
 * Verifies and interprets visas of the form prefix.payload.signature offline, with Ed25519 from
 * BouncyCastle. VerifySignature checks the shape, checks the signature over the payload segment's
 * text, and only then decodes the JSON into a WbVisaPayload. Judge runs that check first, then the
 * channel, visa deadline, card expiry, machine id and hardware fingerprint checks in that order,
 * and returns the code of the first failure. SignState and CheckState compute a lower-case hex
 * HMAC-SHA256 over pipe-joined fields. The callers use it to bind stored settings to one machine.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace DallaTec.Data
{
    public sealed class WbVisaPayload
    {
        public int V;
        public long Uid;
        public string Acc = "";
        public string Card = "";
        public string Plan = "";
        public int Days;
        /// <summary>
        /// Filled from the payload field "m"; Expire comes from "exp" and Sx from "sx".
        /// </summary>
        public string Machine = "";
        public string Hw = "";
        public string Expire = "";
        public long Iat;
        /// <summary>
        /// Visa deadline in Unix seconds; 0 means no deadline.
        /// </summary>
        public long Sx;
        public string Jti = "";
        public string Ch = "";
        public string Feat = "";
        public int Quota;
        /// <summary>
        /// The decoded payload JSON text as it was signed.
        /// </summary>
        public string RawJson = "";

        /// <summary>
        /// With Sx = 1000, a now of 1000 is not expired and 1001 is; Sx = 0 never expires.
        /// </summary>
        public bool IsExpired(long nowUnix) => Sx > 0 && nowUnix > Sx;
    }

    /// <summary>
    /// 客户端 Ed25519 验签 · 签证（WB1 格式）。
    ///   签证 = "WB1." + b64url(JSON) + "." + b64url(Ed25519 64B)
    ///
    /// 离线闸门（不过 = 闸不过）：
    ///   1. Ed25519 验签过
    ///   2. 渠道一致（双方都写了渠道时）
    ///   3. sx 未过（断网宽限用），卡密 exp 未过
    ///   4. m == 本机 Machine_ID 且 hw == 本机 HardwareFp
    /// </summary>
    public static class WbVisa
    {
        // 客户端唯一硬编码的公钥（仅验签，私钥在云端）。
        public const string PublicKeyB64 = "yxDDj0t7IxKwltiEkFFzE94XqhVk+al49yNvkbznmPA=";

        public const string PublicKeyPem =
            "-----BEGIN PUBLIC KEY-----\nMCowBQYDK2VwAyEAyxDDj0t7IxKwltiEkFFzE94XqhVk+al49yNvkbznmPA=\n-----END PUBLIC KEY-----\n";

        /// <summary>
        /// The first dot-separated segment must equal this exactly, case included.
        /// </summary>
        public const string Prefix = "WB1";

        // ---------------- 验签 ----------------

        public static bool VerifySignature(string visa, out WbVisaPayload payload, out string error)
            => VerifySignature(visa, null, out payload, out error);

        /// <summary>
        /// Ed25519 验签 · publicKeyB64 为空则用本模块硬编码的公钥。
        /// </summary>
        public static bool VerifySignature(string visa, string publicKeyB64, out WbVisaPayload payload, out string error)
        {
            payload = null;
            error = "";
            if (string.IsNullOrWhiteSpace(visa)) { error = "签证为空"; return false; }
            // Trimmed before splitting, so "WB1.a.b.c" (four segments) and "WB1.a" (two segments)
            // are both rejected.
            var parts = visa.Trim().Split('.');
            if (parts.Length != 3 || parts[0] != Prefix) { error = "签证格式不对（应为 WB1.xxx.yyy）"; return false; }
            byte[] sig;
            try { sig = B64UrlDecode(parts[2]); }
            catch { error = "签证签名段不是合法 base64url"; return false; }
            // An Ed25519 signature is always 64 bytes, so any other decoded length fails before
            // verification.
            if (sig.Length != 64) { error = "签证签名长度不对（" + sig.Length + "，应为 64）"; return false; }
            // The signed message is the payload segment's base64url text as UTF-8 bytes, not the
            // decoded JSON.
            var signed = Encoding.UTF8.GetBytes(parts[1]);
            try
            {
                // An empty or whitespace key selects the built-in one. A key that does not decode
                // to a valid 32-byte public key throws and is reported through the catch.
                var pub = new Ed25519PublicKeyParameters(B64Decode((publicKeyB64 ?? "").Trim().Length == 0 ? PublicKeyB64 : publicKeyB64.Trim()), 0);
                var v = new Ed25519Signer();
                v.Init(false, pub);
                v.BlockUpdate(signed, 0, signed.Length);
                if (!v.VerifySignature(sig)) { error = "签证签名验证不通过（被改过 / 不是我们的服务器签发）"; return false; }
            }
            catch (Exception e) { error = "验签异常：" + e.Message; return false; }
            // The payload is decoded only after the signature passes; malformed JSON is reported
            // as a parse failure.
            try { payload = ParsePayload(B64UrlDecode(parts[1])); }
            catch (Exception e) { error = "签证载荷解析失败：" + e.Message; return false; }
            return true;
        }

        // ---------------- 离线闸门 ----------------

        public static bool Judge(string visa, string machineId, string hwFp, long nowUnix,
                                 out WbVisaPayload payload, out string code, out string error)
            => Judge(visa, machineId, hwFp, nowUnix, null, null, out payload, out code, out error);

        public static bool Judge(string visa, string machineId, string hwFp, long nowUnix, string publicKeyB64,
                                 string channel, out WbVisaPayload payload, out string code, out string error)
        {
            // Failing signature verification leaves payload null; every later failure returns the
            // parsed payload.
            code = ""; error = "";
            if (!VerifySignature(visa, publicKeyB64, out payload, out error))
            {
                code = "sig";
                return false;
            }
            var p = payload;
            // 渠道绑定：签证属于别的渠道 → 拒；签证或当前安装没写渠道就不绑。
            if (!string.IsNullOrWhiteSpace(p.Ch) && !string.IsNullOrWhiteSpace(channel)
                && !string.Equals(p.Ch, channel, StringComparison.OrdinalIgnoreCase))
            {
                code = "channel";
                error = "签证属于渠道「" + p.Ch + "」，当前安装的是「" + channel + "」——请用本渠道的密钥激活";
                return false;
            }
            // nowUnix is supplied by the caller; WbLicense passes UTC plus the stored server
            // offset.
            if (p.IsExpired(nowUnix))
            {
                code = "visa_expired";
                error = "签证已过期（需要联网续签）";
                return false;
            }
            // exp（云端卡密到期时间）：有 exp 且已过 → 拒
            if (!string.IsNullOrEmpty(p.Card) && !string.IsNullOrEmpty(p.Expire)
                && DateTime.TryParse(p.Expire, out var expDt)
                && expDt < DateTime.Now)
            {
                // Applies only when both card and exp are present and exp parses as a date; the
                // comparison uses the local clock, not nowUnix.
                code = "card_expired";
                error = "密钥已到期（" + p.Expire + "），请续期";
                return false;
            }
            // An empty machine id in the payload skips this check; the comparison ignores case.
            if (!string.IsNullOrEmpty(p.Machine) && !string.Equals(p.Machine, machineId, StringComparison.OrdinalIgnoreCase))
            {
                code = "machine";
                error = "签证绑的是别的电脑（本机 " + machineId + "，签证 " + p.Machine + "）";
                return false;
            }
            // Skipped when either side is empty.
            if (!string.IsNullOrEmpty(p.Hw) && !string.IsNullOrEmpty(hwFp) && !string.Equals(p.Hw, hwFp, StringComparison.OrdinalIgnoreCase))
            {
                code = "hw";
                error = "硬件指纹不匹配（换过主板/系统盘？）";
                return false;
            }
            code = "ok";
            return true;
        }

        // ---------------- 本地绑定 · 防拷贝（HMAC） ----------------

        /// <summary>用 salt + machineId 做 HMAC，把 user/token/visa 绑死本机。</summary>
        public static string SignState(string salt, string machineId, params string[] fields)
        {
            // Key is salt + "|" + machineId. For fields ("u", "t", "v") the message is "u|t|v",
            // and the result is 64 lower-case hex characters.
            var key = System.Text.Encoding.UTF8.GetBytes(salt + "|" + machineId);
            using var h = new HMACSHA256(key);
            var msg = System.Text.Encoding.UTF8.GetBytes(string.Join("|", fields));
            var hex = Convert.ToHexString(h.ComputeHash(msg));
            return hex.ToLowerInvariant();
        }

        public static bool CheckState(string salt, string machineId, string sig, params string[] fields)
        {
            // An empty signature fails without computing the HMAC.
            if (string.IsNullOrEmpty(sig)) return false;
            var expect = SignState(salt, machineId, fields);
            // Byte comparison of the hex text, so an upper-case copy of the right value does not
            // match.
            return CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(expect), System.Text.Encoding.UTF8.GetBytes(sig));
        }

        /// <summary>"换机需重新联网"的粗粒度本地键 = machine_id + "*" + hardware_fp。</summary>
        public static string LocalKey(string machineId, string hwFp) => machineId + "*" + hwFp;

        // ---------------- 解析 ----------------

        public static WbVisaPayload ParsePayload(byte[] utf8Json)
        {
            // Missing fields, or fields of the wrong JSON kind, become "" or 0; invalid JSON
            // throws to the caller.
            var p = new WbVisaPayload();
            using (var doc = JsonDocument.Parse(utf8Json))
            {
                p.RawJson = Encoding.UTF8.GetString(utf8Json);
                var r = doc.RootElement;
                p.V = Int(r, "v");
                p.Uid = Long(r, "uid");
                p.Acc = Str(r, "acc");
                p.Card = Str(r, "card");
                p.Plan = Str(r, "plan");
                p.Days = Int(r, "days");
                p.Machine = Str(r, "m");
                p.Hw = Str(r, "hw");
                p.Expire = Str(r, "exp");
                p.Iat = Long(r, "iat");
                p.Sx = Long(r, "sx");
                p.Jti = Str(r, "jti");
                p.Ch = Str(r, "ch");
                p.Feat = Str(r, "feat");
                p.Quota = Int(r, "quota");
            }
            return p;
        }

        private static string Str(JsonElement r, string name) => r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? (el.GetString() ?? "") : "";
        /// <summary>
        /// Numbers outside the int range or with fractions give 0.
        /// </summary>
        private static int Int(JsonElement r, string name) => r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v) ? v : 0;
        private static long Long(JsonElement r, string name) => r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var v) ? v : 0;

        // ---------------- 编解码 ----------------

        public static string B64UrlEncode(byte[] b) => Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        /// <summary>
        /// Restores padding: a length mod 4 of 2 adds "==" and 3 adds "=", so "QQ" becomes "QQ==".
        /// A remainder of 1 is left as is, and FromBase64String rejects it.
        /// </summary>
        public static byte[] B64UrlDecode(string s)
        {
            var t = (s ?? "").Replace('-', '+').Replace('_', '/');
            switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; }
            return Convert.FromBase64String(t);
        }
        public static byte[] B64Decode(string s) => Convert.FromBase64String((s ?? "").Trim());

        /// <summary>
        /// Current UTC Unix seconds plus the offset; an offset of 120 moves now 2 minutes ahead.
        /// </summary>
        public static long NowUnix(int offsetSeconds = 0) => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + offsetSeconds;

        /// <summary>校时：服务器与本机的时间差钳到 ±1 天，防拨时钟。</summary>
        public static int ClampOffset(long serverUnix)
        {
            // Examples: a server 90000 s ahead gives 86400, and one 30 s behind gives -30.
            var off = serverUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (off > 86400) return 86400;
            if (off < -86400) return -86400;
            return (int)off;
        }
    }
}
