/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
 * PlatformNotSupportedException off Windows. It is compiled into the app only when the build host
 * is not Windows. Data is sealed with AES-GCM under a random 32-byte key kept in a per-user key
 * file that only its owner can read, made on first use; the entropy and the scope are the
 * associated data, so a wrong entropy or a changed byte throws CryptographicException as DPAPI
 * does. The output is nonce (12 bytes), tag (16 bytes), then the ciphertext.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    static readonly Lazy<byte[]> Key = new(LoadKey);

    static byte[] LoadKey()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi-stand-in");
        var path = Path.Combine(directory, "master.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var pending = path + "." + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(pending, RandomNumberGenerator.GetBytes(32));
            File.SetUnixFileMode(pending, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // Another process that made the key first wins; its key is then read below.
            try { File.Move(pending, path, false); } catch (IOException) { File.Delete(pending); }
        }
        var key = File.ReadAllBytes(path);
        return key.Length == 32 ? key : throw new CryptographicException("protected_data_key");
    }

    static byte[] Associated(byte[]? optionalEntropy, DataProtectionScope scope) => [(byte)scope, .. optionalEntropy ?? []];

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var output = new byte[28 + userData.Length];
        RandomNumberGenerator.Fill(output.AsSpan(0, 12));
        using var aes = new AesGcm(Key.Value, 16);
        aes.Encrypt(output.AsSpan(0, 12), userData, output.AsSpan(28), output.AsSpan(12, 16), Associated(optionalEntropy, scope));
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("protected_data_length");
        var output = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key.Value, 16);
        // A wrong tag throws AuthenticationTagMismatchException, a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), output, Associated(optionalEntropy, scope));
        return output;
    }
}
