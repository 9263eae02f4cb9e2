/*
 * Stores a salted SHA-256 hash of a password in the settings store under one key. The stored value
 * is the base64 salt, a colon, then the base64 hash.
 */
using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The program's password, kept in the shared settings store as a salted SHA-256 hash.
/// </summary>
internal static class PasswordStore
{
    private const string Key = "SuperUserPasswordHash";

    public static bool HasPassword()
    {
        return !StringUtils.IsEmpty(SettingsStore.GetAbsValue<string>(Key, null, true));
    }

    public static void SetSuperUserPassword(string password)
    {
        // Every call takes a fresh 16-byte salt from the cryptographic generator, so setting the
        // same password twice stores different values.
        var salt = new byte[16];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(salt);
        }
        SettingsStore.SetAbsValue(Key, Convert.ToBase64String(salt) + ":" + Hash(salt, password));
    }

    public static void RemoveSuperUserPassword()
    {
        SettingsStore.SetAbsValue<string>(Key, null);
    }

    private static string Hash(byte[] salt, string password)
    {
        var text = Encoding.UTF8.GetBytes(password);
        // The hashed bytes are the salt followed by the UTF-8 password. A check needs the salt
        // before the colon to recompute this hash.
        var salted = new byte[salt.Length + text.Length];
        salt.CopyTo(salted, 0);
        text.CopyTo(salted, salt.Length);
        using (var sha = SHA256.Create())
        {
            return Convert.ToBase64String(sha.ComputeHash(salted));
        }
    }
}
