using System;
using System.Security.Cryptography;
using System.Text;

namespace BelbeTec.Controllers;

/// <summary>
/// The key is the SHA-256 of the password, base64. Encrypted text is base64 of a 16-byte IV
/// followed by the AES-256-CBC cipher text; the daemon encrypts entries the same way.
/// </summary>
public static class EncryptionController
{
    public static string EncryptKey(string password) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    /// <summary>
    /// Gives the input back unchanged when it can't be decrypted with this key.
    /// </summary>
    public static string? DecryptText(string? text, string key)
    {
        if (string.IsNullOrEmpty(text)) return text;
        try
        {
            var data = Convert.FromBase64String(text);
            using var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(key);
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
        catch (Exception)
        {
            return text;
        }
    }
}
