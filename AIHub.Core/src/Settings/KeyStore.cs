/*
 * Keeps every provider's API key in one encrypted file. The key map is serialized to JSON, passed
 * through an ISecretCipher, Base64-encoded, written to a temp file and then moved over the target.
 * Each get, set and remove re-reads and decrypts the whole file under one lock, so a single change
 * rewrites the entire map. One cipher uses DPAPI bound to the current user; the other uses
 * AES-256-GCM with a 32-byte key file created on first use.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AIHub.Core.Settings;

public sealed record KeyInfo(bool IsSet, string? Last4);

/// <summary>プロバイダのキーを読むだけの口。</summary>
public interface ISecretReader
{
    string? GetKey(string providerId);
}

/// <summary>プロバイダのキーの保管。平文で置かず、暗号化して守る。</summary>
public sealed class SecretStore : ISecretReader
{
    AppPaths paths;
    ISecretCipher cipher;
    readonly object _gate = new();

    public SecretStore(AppPaths paths, ISecretCipher cipher)
    {
        this.paths = paths;
        this.cipher = cipher;
    }

    public string? GetKey(string providerId)
    {
        lock (_gate)
        {
            // A missing file gives an empty map, so an unknown provider returns null.
            return ReadAll().TryGetValue(providerId, out var v) ? v : null;
        }
    }

    public void SetKey(string providerId, string key)
    {
        lock (_gate)
        {
            var all = ReadAll();
            // The indexer inserts or replaces, so setting a provider's key again overwrites it.
            all[providerId] = key;
            WriteAll(all);
        }
    }

    public void RemoveKey(string providerId)
    {
        lock (_gate)
        {
            var all = ReadAll();
            // The file is rewritten only when an entry was really removed, so removing an absent
            // key leaves the file as it was.
            if (all.Remove(providerId)) WriteAll(all);
        }
    }

    public KeyInfo Describe(string providerId)
    {
        // GetKey takes the lock itself, so the key is read under the same gate as writes.
        var key = GetKey(providerId);
        // For example, "sk-abcdef" gives Last4 "cdef"; a key of four or fewer characters is
        // returned whole, because key[^4..] would throw on a 3-character string.
        return key is null
            ? new KeyInfo(false, null)
            : new KeyInfo(true, key.Length <= 4 ? key : key[^4..]);
    }

    Dictionary<string, string> ReadAll()
    {
        if (!File.Exists(paths.SecretsFile)) return new Dictionary<string, string>();
        // Base64 は ASCII だけで、実体がどんな文字コードで残っていても読める。
        var bytes = Convert.FromBase64String(File.ReadAllText(paths.SecretsFile).Trim());
        // A JSON null body deserializes to null and is replaced by an empty map.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(cipher.Unprotect(bytes)) ?? new();
    }

    void WriteAll(Dictionary<string, string> all)
    {
        // The directory must exist before the temp file is created beside the target.
        Directory.CreateDirectory(Path.GetDirectoryName(paths.SecretsFile)!);
        var bytes = cipher.Protect(JsonSerializer.SerializeToUtf8Bytes(all));
        // ASCII なので、テキストとして開いても文字化けしない。
        var path = paths.SecretsFile + ".tmp";
        PrivateFile.WriteAllBytes(path, Encoding.ASCII.GetBytes(Convert.ToBase64String(bytes)));
        // The target is replaced only after the temp file is fully written.
        File.Move(path, paths.SecretsFile, overwrite: true);
    }
}

/// <summary>Windows の DPAPI で守る。</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiSecretCipher : ISecretCipher
{
    // アプリ固有の追加 entropy。
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AIHub.Secrets.v1");
    /// <summary>
    /// CurrentUser scope means only the same user account can decrypt, and the same Entropy must be
    /// passed to both calls.
    /// </summary>
    public byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] encrypted) => ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
}

/// <summary>鍵ファイルを使う AES-256-GCM。関連データは DPAPI の entropy と揃える。</summary>
public sealed class FileKeySecretCipher : ISecretCipher
{
    static readonly byte[] Aad = Encoding.UTF8.GetBytes("AIHub.Secrets.v1");

    // レイアウト: [version][nonce(12)][tag(16)][ciphertext]。形式が違えば拒否する。
    const byte Version = 1;
    /// <summary>
    /// For a 100-byte plaintext, the output is 1+12+16+100 = 129 bytes: the version at 0, the nonce
    /// at 1–12, the tag at 13–28, and the ciphertext from 29.
    /// </summary>
    const int NonceSize = 12, TagSize = 16, KeySize = 32;

    string keyFile;

    public FileKeySecretCipher(string keyFile) => this.keyFile = keyFile;

    public byte[] Protect(byte[] plain)
    {
        // Each call draws a fresh random nonce, since GCM must not reuse a nonce under the same
        // key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[1 + NonceSize + TagSize + plain.Length];
        output[0] = Version;
        nonce.CopyTo(output, 1);
        // The key is loaded (or created) on every call and is not cached.
        using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
        aes.Encrypt(nonce, plain,
            output.AsSpan(1 + NonceSize + TagSize),
            output.AsSpan(1 + NonceSize, TagSize),
            Aad);
        return output;
    }

    public byte[] Unprotect(byte[] encrypted)
    {
        // Input shorter than the 29-byte header, or with another version byte, is refused before
        // the key is touched.
        if (encrypted.Length < 1 + NonceSize + TagSize || encrypted[0] != Version)
            throw new CryptographicException("秘密のファイルの形式が違います。");
        var cipher = encrypted.AsSpan(1 + NonceSize + TagSize);
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
        // Decrypt checks the tag against the ciphertext and Aad and throws on a mismatch, so
        // altered data or a wrong key never yields plaintext.
        aes.Decrypt(encrypted.AsSpan(1, NonceSize), cipher,
            encrypted.AsSpan(1 + NonceSize, TagSize), plain, Aad);
        return plain;
    }

    byte[] LoadOrCreateKey()
    {
        if (File.Exists(keyFile))
        {
            var key = File.ReadAllBytes(keyFile);
            // A key file of the wrong length throws instead of being replaced, which keeps a new
            // key from being paired with secrets encrypted under the old one.
            if (key.Length != KeySize) throw new CryptographicException("鍵のファイルが壊れています。");
            return key;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(keyFile)!);
        var created = RandomNumberGenerator.GetBytes(KeySize);
        PrivateFile.WriteAllBytes(keyFile, created);
        return created;
    }
}

/// <summary>秘密に最初から使用者だけの権限を掛ける。後からの chmod では隙が残る。</summary>
internal static class PrivateFile
{
    public static void WriteAllBytes(string path, byte[] bytes)
    {
        // On Windows the file is written directly, and no Unix mode applies.
        if (OperatingSystem.IsWindows()) { File.WriteAllBytes(path, bytes); return; }
        // 古いファイルの権限を継がない。常に作り直す。
        File.Delete(path);
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        };
        using var stream = new FileStream(path, options);
        stream.Write(bytes);
    }
}
