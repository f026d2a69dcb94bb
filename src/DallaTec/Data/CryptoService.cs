/*
 * Encrypts and decrypts sensitive setting values: DPAPI under the current user on Windows, and
 * elsewhere AES-GCM with a 32-byte key file in the data directory, each result marked by its
 * prefix. Protect leaves empty and already-prefixed values alone, and falls back to plain text
 * when there is no data directory or encryption throws. Unprotect picks the decoder by prefix,
 * returns unprefixed text unchanged and gives an empty string for anything it cannot decrypt.
 * LocalKey caches the key per data directory under KeyLock.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace DallaTec.Data;

/// <summary>
/// 敏感设置落盘加密（密钥 / 令牌类）。
/// Windows：DPAPI（当前用户），前缀 dp1:；其他系统：AES-GCM，本机密钥文件在数据目录 secret.key，前缀 ak1:。
/// 读的时候只解带前缀的值：SetSetting 直接写入的明文、老库里的明文原样返回；解不开（别的电脑搬来的库）返回空串。
/// </summary>
public static class CryptoService
{
    private const string DpPrefix = "dp1:";
    private const string AesPrefix = "ak1:";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DallaTec.settings.v1");
    private static readonly object KeyLock = new();
    /// <summary>
    /// The cached key is tagged with the directory it came from, so a changed DataDir forces a
    /// reload.
    /// </summary>
    private static (string dir, byte[] key)? _key;

    // 这些键的值按密文存
    private static readonly HashSet<string> SecretKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "deepseek_api_key", "sys_fallback_api_key", "relay_key", "voice_pool_key",
        "nas_token", "nas_device_token", "pack_token", "org_token", "wb_token",
    };

    /// <summary>
    /// The match ignores case and surrounding whitespace; blank keys are never secret.
    /// </summary>
    public static bool IsSecretKey(string key) => !string.IsNullOrWhiteSpace(key) && SecretKeys.Contains(key.Trim());

    /// <summary>明文 → 带前缀的密文；空值、已加密的值原样返回。</summary>
    public static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain) || IsProtected(plain)) return plain ?? "";
        try
        {
            var data = Encoding.UTF8.GetBytes(plain);
            if (OperatingSystem.IsWindows()) return DpPrefix + Convert.ToBase64String(DpapiProtect(data));
            var key = LocalKey(create: true);
            if (key == null) return plain;   // 还没有数据目录：先存明文
            // The stored layout is a 12-byte random nonce, then the 16-byte tag, then ciphertext
            // as long as the input, all Base64-encoded after the prefix.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var cipher = new byte[data.Length];
            using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, data, cipher, tag);
            return AesPrefix + Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
        }
        catch (Exception ex)
        {
            LogService.Warn("[加密] 加密失败，按明文保存：" + ex.Message);
            return plain;
        }
    }

    /// <summary>密文 → 明文；没有前缀的视为明文原样返回；解不开返回空串。</summary>
    public static string Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return stored ?? "";
        try
        {
            if (stored.StartsWith(DpPrefix, StringComparison.Ordinal))
            {
                // A DPAPI value read on another system cannot be decoded, so it yields an empty
                // string like any other failure.
                if (!OperatingSystem.IsWindows()) return "";
                return Encoding.UTF8.GetString(DpapiUnprotect(Convert.FromBase64String(stored[DpPrefix.Length..])));
            }
            if (stored.StartsWith(AesPrefix, StringComparison.Ordinal))
            {
                var key = LocalKey(create: false);
                if (key == null) return "";
                var raw = Convert.FromBase64String(stored[AesPrefix.Length..]);
                // 28 bytes is nonce plus tag; a 5-byte secret stores 33 bytes, and Decrypt reads
                // the nonce at 0..12, the tag at 12..28 and the ciphertext from 28.
                if (raw.Length < 28) return "";
                var plain = new byte[raw.Length - 28];
                using (var aes = new AesGcm(key, 16)) aes.Decrypt(raw.AsSpan(0, 12), raw.AsSpan(28), raw.AsSpan(12, 16), plain);
                return Encoding.UTF8.GetString(plain);
            }
            return stored;
        }
        catch
        {
            // Bad Base64, a wrong key and a tag mismatch all end here as an empty string.
            return "";
        }
    }

    private static bool IsProtected(string v)
        => v.StartsWith(DpPrefix, StringComparison.Ordinal) || v.StartsWith(AesPrefix, StringComparison.Ordinal);

    // DPAPI 单独成方法：非 Windows 上不会被编译执行
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static byte[] DpapiProtect(byte[] data)
        => ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static byte[] DpapiUnprotect(byte[] data)
        => ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);

    /// <summary>本机 AES 密钥（数据目录 secret.key，仅当前用户可读）；没有数据目录返回 null。</summary>
    private static byte[]? LocalKey(bool create)
    {
        var dir = AppDb.DataDir;
        if (string.IsNullOrEmpty(dir)) return null;
        lock (KeyLock)
        {
            if (_key is { } k && k.dir == dir) return k.key;
            var path = Path.Combine(dir, "secret.key");
            byte[]? key = null;
            if (File.Exists(path))
            {
                var b = File.ReadAllBytes(path);
                // A file of any other length is treated as missing, so with create set a fresh key
                // replaces it.
                if (b.Length == 32) key = b;
            }
            if (key == null)
            {
                // Decryption asks with create false, so it never writes a key file; only Protect
                // can create one.
                if (!create) return null;
                Directory.CreateDirectory(dir);
                key = RandomNumberGenerator.GetBytes(32);
                File.WriteAllBytes(path, key);
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            _key = (dir, key);
            return key;
        }
    }
}
