// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException off Windows. Built into PSMan.Core only where the OS is not
// Windows. Data is sealed with AES-GCM under a random 256-bit key kept for the current user in
// that user's profile (mode 600), so only the same user can unprotect it.
using System.Text;

namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize   = 16;

    private static readonly string KeyPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "PSMan", "dpapi.key");

    private static readonly object KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce  = RandomNumberGenerator.GetBytes(NonceSize);
        var result = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(GetKey(), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(result, 0);
        return result;
    }

    /// <exception cref="CryptographicException">The data is damaged or was sealed under another key.</exception>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is too short to be protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(GetKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] GetKey()
    {
        lock (KeyLock)
        {
            if (File.Exists(KeyPath))
                return Convert.FromBase64String(File.ReadAllText(KeyPath, Encoding.ASCII));

            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
            var key = RandomNumberGenerator.GetBytes(32);
            using (var fs = new FileStream(KeyPath, new FileStreamOptions
                   {
                       Mode = FileMode.CreateNew, Access = FileAccess.Write,
                       UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                   }))
            using (var writer = new StreamWriter(fs, Encoding.ASCII))
                writer.Write(Convert.ToBase64String(key));
            return key;
        }
    }
}
