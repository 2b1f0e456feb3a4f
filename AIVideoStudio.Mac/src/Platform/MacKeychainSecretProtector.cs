using System.Security.Cryptography;
using System.Text;
using AIVideoStudio.Core.Services;
using Security;

namespace AIVideoStudio.Mac.Platform;

/// <summary>
/// Protects settings secrets with a master key kept in the login keychain. Protected values are
/// "mac1:" followed by Base64 of nonce (12 bytes), tag (16 bytes) and AES-GCM ciphertext.
/// </summary>
public sealed class MacKeychainSecretProtector : ISecretProtector
{
    private const string Prefix = "mac1:";
    private const string Account = "master-key";
    private const int KeySize = 32;
    private readonly string service;
    private readonly object gate = new();
    private byte[]? key;

    public MacKeychainSecretProtector(string service) => this.service = service;

    public bool MasterKeyExists()
        => SecKeyChain.FindGenericPassword(service, Account, out var stored) == SecStatusCode.Success && stored?.Length == KeySize;

    /// <summary>Reads the master key once, so a keychain that cannot answer fails here, not mid-save.</summary>
    public void EnsureAvailable() => Key(create: false);

    public string? Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return null;
        // The first protected value creates the master key; later ones reuse it.
        var master = Key(create: true);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = Encoding.UTF8.GetBytes(plain);
        var cipher = new byte[data.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(master, tag.Length)) aes.Encrypt(nonce, data, cipher, tag);
        return Prefix + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    public string? Unprotect(string? protectedBase64)
    {
        if (string.IsNullOrEmpty(protectedBase64) || !protectedBase64.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        // A lost master key is reported rather than replaced, so the value is never overwritten
        // with one sealed by a new key.
        var master = Key(create: false);
        try
        {
            var bytes = Convert.FromBase64String(protectedBase64[Prefix.Length..]);
            if (bytes.Length < 28) return null;
            var plain = new byte[bytes.Length - 28];
            using (var aes = new AesGcm(master, 16)) aes.Decrypt(bytes.AsSpan(0, 12), bytes.AsSpan(28), bytes.AsSpan(12, 16), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Malformed or foreign values read as nothing, as with the Windows protector.
            return null;
        }
    }

    private byte[] Key(bool create)
    {
        lock (gate)
        {
            if (key is not null) return key;
            if (SecKeyChain.FindGenericPassword(service, Account, out var stored) == SecStatusCode.Success && stored?.Length == KeySize)
                return key = stored;
            if (!create)
                throw new MacKeychainKeyLostException("登录钥匙串中没有可用的主密钥，已保存的登录状态无法读取。");
            var created = RandomNumberGenerator.GetBytes(KeySize);
            var status = SecKeyChain.AddGenericPassword(service, Account, created);
            if (status != SecStatusCode.Success)
                throw new InvalidOperationException("无法把主密钥保存到登录钥匙串：" + status);
            return key = created;
        }
    }
}

/// <summary>The keychain no longer holds the master key that sealed the saved settings.</summary>
public sealed class MacKeychainKeyLostException : Exception
{
    public MacKeychainKeyLostException(string message) : base(message) { }
}
