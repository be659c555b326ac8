/*
 * Encrypts and decrypts small local secrets so they can be stored on disk. On Windows both
 * directions go straight to DPAPI and the purpose string is not used. On other systems a 32-byte
 * master key is loaded from, or created in, a file under the application data folder, cached in
 * memory under a lock, and used for AES-GCM with the purpose string as associated data. Protect
 * writes a magic header, nonce, tag and ciphertext in that order, and Unprotect expects the same
 * layout, returning null on any mismatch or failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MIRARIO.Calc.App.Licensing.Native;

/// <summary>
/// 本地凭据保护。Windows 用 DPAPI;其它系统用一个随机生成的 32 字节主密钥 + AES‑GCM,
/// 主密钥存放于用户应用数据目录(尽量设为权限 0600)。
/// </summary>
internal static class SecretProtector
{
    /// <summary>
    /// The 4-byte header that marks a blob as this format; Unprotect rejects any input that does
    /// not start with it.
    /// </summary>
    private static readonly byte[] Magic = "ZGS1"u8.ToArray();
    private const string MasterKeyFileName = ".secret";
    /// <summary>
    /// 12-byte nonce and 16-byte tag; together with the 4-byte magic they make a fixed 32-byte
    /// prefix in front of the ciphertext.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// Guards the cached key so that concurrent first calls cannot each generate and write their
    /// own master key.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Process-wide cached master key; callers only ever get copies of it, which they are free to
    /// wipe.
    /// </summary>
    private static byte[]? _masterKey;

    private static string DataDirectory
    {
        get
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(home, "MIRARIO.Calc", "v5");
        }
    }

    /// <summary>加密 → 返回可落库的字节数组。</summary>
    public static byte[]? Protect(ReadOnlySpan<byte> plain, string purpose)
    {
        // Empty input returns null rather than an encrypted empty payload, which keeps every valid
        // blob longer than its prefix.
        if (plain.Length == 0) return null;
        if (OperatingSystem.IsWindows())
            return Dpapi.Protect(plain);
        var key = GetMasterKey();
        if (key is null) return null;
        // A new random nonce is drawn for every call, so encrypting the same plaintext twice gives
        // different output.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            // The purpose string is bound in as associated data, so a blob made for one purpose
            // fails to decrypt under another.
            aes.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(purpose));
        }
        catch
        {
            return null;
        }
        finally
        {
            // The key is a copy from GetMasterKey, so wiping it here leaves the cached master key
            // intact.
            CryptographicOperations.ZeroMemory(key);
        }
        // Layout is magic, nonce, tag, then ciphertext; for a 10-byte plaintext the result is 4 +
        // 12 + 16 + 10 = 42 bytes.
        var result = new byte[Magic.Length + NonceSize + TagSize + cipher.Length];
        var offset = 0;
        Magic.CopyTo(result, offset); offset += Magic.Length;
        nonce.CopyTo(result, offset); offset += NonceSize;
        tag.CopyTo(result, offset); offset += TagSize;
        cipher.CopyTo(result, offset);
        return result;
    }

    /// <summary>解密。如果不是本工具的密文格式返回 null。</summary>
    public static byte[]? Unprotect(ReadOnlySpan<byte> cipher, string purpose)
    {
        if (cipher.Length == 0) return null;
        if (OperatingSystem.IsWindows())
            return Dpapi.Unprotect(cipher);
        // 最小长度校验
        if (cipher.Length <= Magic.Length + NonceSize + TagSize) return null;
        // Blobs without the magic header are refused before any key is loaded or created.
        if (!cipher[..Magic.Length].SequenceEqual(Magic)) return null;
        var key = GetMasterKey();
        if (key is null) return null;
        var nonce = cipher.Slice(Magic.Length, NonceSize);
        // Despite its name this slice is the 16-byte authentication tag, and payload holds the
        // ciphertext proper.
        var cipherBody = cipher.Slice(Magic.Length + NonceSize, TagSize);
        var payload = cipher.Slice(Magic.Length + NonceSize + TagSize);
        var plain = new byte[payload.Length];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            // A wrong key, a different purpose or tampered bytes make Decrypt throw, and the catch
            // turns that into null.
            aes.Decrypt(nonce, payload, cipherBody, plain, Encoding.UTF8.GetBytes(purpose));
            return plain;
        }
        catch
        {
            // The partial plaintext buffer is wiped before returning null, so no bytes from a
            // failed decrypt are left in it.
            CryptographicOperations.ZeroMemory(plain);
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static byte[]? GetMasterKey()
    {
        lock (Gate)
        {
            // Each call returns a fresh copy of the cached key, because both Protect and Unprotect
            // zero the array they receive.
            if (_masterKey is not null) return _masterKey.AsSpan().ToArray();
            var dir = DataDirectory;
            var path = Path.Combine(dir, MasterKeyFileName);
            try
            {
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    // A key file of any length other than 32 bytes is ignored and replaced by a
                    // newly generated key, which makes blobs sealed with the old file
                    // undecryptable.
                    if (bytes.Length == 32)
                    {
                        _masterKey = bytes;
                        return bytes.AsSpan().ToArray();
                    }
                }
            }
            catch { }
            // Reached when the file is missing, unreadable or the wrong size; the new key is
            // written to disk before it is cached.
            try
            {
                Directory.CreateDirectory(dir);
                var bytes = RandomNumberGenerator.GetBytes(32);
                File.WriteAllBytes(path, bytes);
                // The file is restricted to owner read and write after it has been written, and a
                // failure to restrict it is ignored.
                TryRestrictPermissions(path);
                _masterKey = bytes;
                return bytes.AsSpan().ToArray();
            }
            catch
            {
                // 退化方案:内存随机(进程结束后旧密文自然失效)
                return (_masterKey = RandomNumberGenerator.GetBytes(32)).AsSpan().ToArray();
            }
        }
    }

    private static void TryRestrictPermissions(string path)
    {
        // Windows is skipped here, since Unix file modes do not apply to it.
        if (OperatingSystem.IsWindows()) return;
        try
        {
            // 0600
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
            // best effort
        }
    }
}
