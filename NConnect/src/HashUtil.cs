/*
 * Hashes a password by appending the UTF-8 bytes of an email to the password bytes and running
 * SHA-512 over the combined buffer. The 64-byte digest is returned as an 88-character Base64
 * string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

static class HashUtil
{
    public static string HashString(string password, string email)
    {
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        return HashBytes(passwordBytes, email);
    }

    public static string HashBytes(byte[] passwordBytes, string email)
    {
        HashAlgorithm algorithm = new SHA512Managed();
        byte[] saltedText = Encoding.UTF8.GetBytes("" + email);
        byte[] saltedBytes = new byte[passwordBytes.Length + saltedText.Length];
        System.Array.Copy(passwordBytes, saltedBytes, passwordBytes.Length);
        // The email bytes are placed straight after the password bytes, starting at index
        // passwordBytes.Length.
        System.Array.Copy(saltedText, 0, saltedBytes, passwordBytes.Length, saltedText.Length);
        byte[] hash = algorithm.ComputeHash(saltedBytes);
        var ret = Convert.ToBase64String(hash);
        return ret;
    }
}
