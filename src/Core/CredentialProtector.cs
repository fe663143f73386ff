using System.Security.Cryptography;
using System.Text;

namespace brimeVel.Client.Core;

/// <summary>
/// Protects stored passwords with AES-GCM under a random key kept in the user's data directory,
/// so it works the same on every platform.
/// </summary>
public static class CredentialProtector
{
    private const int NonceSize = 12, TagSize = 16;
    private static readonly object _keyLock = new();

    public static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return string.Empty;
        var data   = Encoding.UTF8.GetBytes(plain);
        var output = new byte[NonceSize + TagSize + data.Length];
        var nonce  = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, data, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(output);
    }

    /// <summary>Gives back the password; anything that cannot be read gives "" rather than a throw.</summary>
    public static string Unprotect(string encrypted)
    {
        try
        {
            if (string.IsNullOrEmpty(encrypted)) return string.Empty;
            var input = Convert.FromBase64String(encrypted);
            var plain = new byte[input.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key(), TagSize);
            aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize + TagSize),
                        input.AsSpan(NonceSize, TagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static byte[] Key()
    {
        lock (_keyLock)
        {
            var path = Path.Combine(AppPaths.DataDir, "credential.key");
            if (File.Exists(path)) return File.ReadAllBytes(path);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(path, key);
            return key;
        }
    }
}
