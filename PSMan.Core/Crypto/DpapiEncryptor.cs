/*
 * Wraps Windows DPAPI to turn strings into Base64 ciphertext tied to the current user, and back
 * again. Encrypt runs UTF-8, Protect, Base64, Decrypt undoes those steps in reverse order, and
 * TryDecrypt turns any exception into false.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PSMan.Core.Crypto;

/// <summary>
/// Encrypts/decrypts strings using Windows DPAPI (CurrentUser scope).
/// </summary>
public static class DpapiEncryptor
{
    private static readonly DataProtectionScope Scope = DataProtectionScope.CurrentUser;

    public static string Encrypt(string plainText)
    {
        // Null or empty input gives an empty string without calling DPAPI, and Decrypt does the
        // same, so empty values round-trip.
        if (string.IsNullOrEmpty(plainText))
            return string.Empty;

        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        var encryptedBytes = ProtectedData.Protect(plainBytes, null, Scope);
        return Convert.ToBase64String(encryptedBytes);
    }

    /// <exception cref="CryptographicException">Thrown when decryption fails.</exception>
    public static string Decrypt(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText))
            return string.Empty;

        // Input that is not Base64 throws FormatException here, before DPAPI runs.
        var encryptedBytes = Convert.FromBase64String(cipherText);
        var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, Scope);
        return Encoding.UTF8.GetString(decryptedBytes);
    }

    public static bool TryDecrypt(string cipherText, out string plainText)
    {
        plainText = string.Empty;
        try
        {
            plainText = Decrypt(cipherText);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
