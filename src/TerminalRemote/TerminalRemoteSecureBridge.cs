/*
 * Provides end-to-end encryption primitives behind a method-name dispatcher. Invoke routes string
 * arguments to identity, fingerprint, session-derivation, seal and open operations, and wraps each
 * result or exception in a Reply. One X25519 private key is read from, or written to, a
 * DPAPI-protected file and then cached under a lock. DeriveSession combines that key with a peer
 * public key through X25519 and HKDF-SHA256 to get a 32-byte AES-GCM key, stored under a fresh
 * GUID. Seal and Open look that key up by session id, so deriveSession must come first. Sessions
 * live only in memory and are never removed here.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PeldeNor.Util;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace PeldeNor.TerminalRemote;

/// <summary>
/// App 端 E2E 原语 · 与 GUI TerminalRemoteSecureBridge 同语义(QA #47663):X25519 身份,
/// BouncyCastle 原语=被测对象(与 TS 端 @noble/curves 同族独立实现),HKDF-SHA256 盐空 info "tr-e2e-v1",
/// AES-256-GCM nonce(12)+ct+tag(16) → base64。
/// </summary>
public sealed class TerminalRemoteSecureBridge
{
    /// <summary>
    /// Both ends must use the same info bytes; otherwise the derived keys differ and every Open
    /// fails authentication.
    /// </summary>
    private static readonly byte[] HkdfInfo = Encoding.UTF8.GetBytes("tr-e2e-v1");
    // 身份落盘 · 归 sidecar 跨重启对齐 slice1。Win App 切到 .exe 入口后 AppData 暴露路径与 sidecar data-dir 不一致,
    // 必须由 Win 自己落盘(与 GUI Keychain 持久化同语义)· DPAPI 绑 Windows 用户层防跨用户。
    private const string IdentityFileName = "terminal-remote-identity.bin";

    /// <summary>
    /// Null until the first LoadOrCreatePrivateKey, then fixed for the process lifetime; reads and
    /// writes happen under _identityLock.
    /// </summary>
    private X25519PrivateKeyParameters? _identity;
    /// <summary>
    /// Maps a session id to its 32-byte AES-256 key; entries are only ever added, and a concurrent
    /// map lets Seal and Open run from several threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _sessions = new();
    private readonly object _identityLock = new();

    /// <summary>
    /// Every failure (missing argument, bad base64, unknown session, a GCM tag mismatch in Open)
    /// comes back as Reply(false, null, message) rather than a thrown exception; an unknown method
    /// returns "unknown_method" without logging.
    /// </summary>
    public Reply Invoke(string method, string[] args)
    {
        try
        {
            return method switch
            {
                "generateOrLoadIdentity" => new Reply(true, GenerateOrLoadIdentity(), null),
                "fingerprintOf" => new Reply(true, FingerprintOf(Arg(args, 0)), null),
                "deriveSession" => new Reply(true, DeriveSession(Arg(args, 0)), null),
                "seal" => new Reply(true, Seal(Arg(args, 0), Arg(args, 1)), null),
                "open" => new Reply(true, Open(Arg(args, 0), Arg(args, 1)), null),
                _ => new Reply(false, null, "unknown_method"),
            };
        }
        catch (Exception ex)
        {
            Logger.Warn($"terminal_remote_secure_bridge_err method={method} err={ex.Message}");
            return new Reply(false, null, ex.Message);
        }
    }

    // === args ===

    private static string Arg(string[] args, int i)
    {
        // Invoke turns this exception into a "missing_arg" error reply.
        if (i >= args.Length) throw new ArgumentException("missing_arg");
        return args[i];
    }

    // === 业务方法 ===

    private object GenerateOrLoadIdentity()
    {
        // The fingerprint is the lowercase hex SHA-256 of the 32-byte encoded public key, the same
        // value FingerprintOf gives for its base64 form, so both sides can compare them.
        var priv = LoadOrCreatePrivateKey();
        var pub = priv.GeneratePublicKey().GetEncoded();
        return new
        {
            pubB64 = Convert.ToBase64String(pub),
            fingerprintHex = Sha256Hex(pub),
        };
    }

    /// <summary>
    /// No length check here: whatever bytes the base64 decodes to are hashed.
    /// </summary>
    private static string FingerprintOf(string pubB64) =>
        Sha256Hex(Convert.FromBase64String(pubB64));

    /// <summary>身份 = 长期密钥 · 跨重启必须稳定,否则 sidecar pin 对着 A 身份、App 用 B 身份 → session_invalid(QA #47781 范式复发)。
    /// 内存缓存 + Win DPAPI 持久化,与 GUI Keychain 持久化同语义;sidecar 首次连保存 pin,后续见匹配 pubkey 直接对齐。</summary>
    private X25519PrivateKeyParameters LoadOrCreatePrivateKey()
    {
        lock (_identityLock)
        {
            // The check sits inside the lock so that concurrent first calls create only one key.
            if (_identity != null) return _identity;

            // 优先读 DPAPI 持久密钥
            var raw = LoadIdentityRaw();
            // Only an exactly 32-byte decrypted blob is accepted; a missing or unreadable file,
            // one from another Windows user, or any other length leads to a new key, which
            // overwrites the file and changes the identity.
            if (raw is { Length: 32 })
            {
                _identity = new X25519PrivateKeyParameters(raw, 0);
                return _identity;
            }

            // 首次 · 生成 + DPAPI 持久化(失败仅 log,不阻塞 network · 退化到内存态)
            var priv = new X25519PrivateKeyParameters(new SecureRandom());
            // If saving fails, the key is still cached and used for this process, but the next
            // start generates a different identity.
            SaveIdentityRaw(priv.GetEncoded());
            _identity = priv;
            return _identity;
        }
    }

    private static string IdentityFilePath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeTro");
        // A failure here surfaces later as an exception in the read or write, which those callers
        // catch.
        try { Directory.CreateDirectory(dir); } catch { /* noop · Load/Save 各自 try */ }
        return Path.Combine(dir, IdentityFileName);
    }

    private static byte[]? LoadIdentityRaw()
    {
        try
        {
            var path = IdentityFilePath();
            if (!File.Exists(path)) return null;
            var blob = File.ReadAllBytes(path);
            // DPAPI 绑当前 Windows 用户 · 跨用户解密失败 → throw → caller 退化
            return ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
        }
        catch
        {
            // Any failure is treated the same as a missing file.
            return null;
        }
    }

    private static void SaveIdentityRaw(byte[] raw)
    {
        try
        {
            var blob = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(IdentityFilePath(), blob);
        }
        catch (Exception ex)
        {
            Logger.Warn($"terminal_remote_identity_persist_err {ex.Message}");
        }
    }

    private string DeriveSession(string peerPubB64)
    {
        var priv = LoadOrCreatePrivateKey();
        var peerPubBytes = Convert.FromBase64String(peerPubB64);
        // X25519 public keys are exactly 32 bytes, so other lengths are rejected before the key
        // object is built.
        if (peerPubBytes.Length != 32) throw new ArgumentException("peer_pubkey_not_32b");
        var peerPub = new X25519PublicKeyParameters(peerPubBytes, 0);

        var agreement = new Org.BouncyCastle.Crypto.Agreement.X25519Agreement();
        agreement.Init(priv);
        var sharedBytes = new byte[agreement.AgreementSize];
        agreement.CalculateAgreement(peerPub, sharedBytes, 0);

        // HKDF-SHA256 · 32 字节,盐空,info 同 TS 端
        var goldenKey = HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            ikm: sharedBytes,
            outputLength: 32,
            salt: Array.Empty<byte>(),
            info: HkdfInfo);
        // Only the raw shared secret is wiped; the derived key stays live in _sessions.
        CryptographicOperations.ZeroMemory(sharedBytes);

        // Each call yields a new id, so deriving twice with the same peer gives two ids that map
        // to identical keys.
        var sessionId = Guid.NewGuid().ToString();
        _sessions[sessionId] = goldenKey;
        return sessionId;
    }

    private string Seal(string sessionId, string plaintextUtf8)
    {
        if (!_sessions.TryGetValue(sessionId, out var key))
            throw new InvalidOperationException("no_session");

        // A fresh random 12-byte nonce is drawn for each message under the session key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ptBytes = Encoding.UTF8.GetBytes(plaintextUtf8);
        var ct = new byte[ptBytes.Length];
        var tag = new byte[16];

        // The second argument fixes the tag length at 16 bytes, matching the layout Open expects.
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, ptBytes, ct, tag);

        // 拼接: nonce(12) + ct + tag(16) → base64
        var sealedBytes = new byte[12 + ct.Length + 16];
        // Example: a 5-byte plaintext gives 12 + 5 + 16 = 33 bytes, which encode to 44 base64
        // characters.
        Buffer.BlockCopy(nonce, 0, sealedBytes, 0, 12);
        Buffer.BlockCopy(ct, 0, sealedBytes, 12, ct.Length);
        Buffer.BlockCopy(tag, 0, sealedBytes, 12 + ct.Length, 16);
        return Convert.ToBase64String(sealedBytes);
    }

    private string Open(string sessionId, string sealedB64)
    {
        if (!_sessions.TryGetValue(sessionId, out var key))
            throw new InvalidOperationException("no_session");

        var raw = Convert.FromBase64String(sealedB64);
        // 28 bytes is the smallest valid input, the sealing of an empty string.
        if (raw.Length < 12 + 16) throw new ArgumentException("sealed_too_short");

        var nonce = new byte[12];
        var tag = new byte[16];
        var ct = new byte[raw.Length - 12 - 16];
        Buffer.BlockCopy(raw, 0, nonce, 0, 12);
        Buffer.BlockCopy(raw, 12, ct, 0, ct.Length);
        // The tag is the last 16 bytes, and the ciphertext is everything between the nonce and the
        // tag.
        Buffer.BlockCopy(raw, raw.Length - 16, tag, 0, 16);

        var pt = new byte[ct.Length];
        using var aes = new AesGcm(key, 16);
        // Decrypt throws if the tag does not verify (wrong session key or altered bytes), so no
        // plaintext is returned and Invoke reports the error.
        aes.Decrypt(nonce, ct, tag, pt);
        return Encoding.UTF8.GetString(pt);
    }

    // === util ===

    private static string Sha256Hex(byte[] data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// On success, Ok is true and Result carries the value; on failure, Ok is false and Error holds
    /// the message.
    /// </summary>
    public sealed record Reply(bool Ok, object? Result, string? Error);
}
