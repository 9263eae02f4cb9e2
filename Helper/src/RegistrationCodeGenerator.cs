using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Ties a serial to this machine and user: a digest of the four values. Whether the serial is
/// valid is decided elsewhere.
/// </summary>
internal static class RegistrationCodeGenerator
{
    public static string Generate(string userName, string serial, string hardDriveId, string biosSerial)
    {
        var text = string.Join("\n", userName ?? "", serial ?? "", hardDriveId ?? "", biosSerial ?? "");
        using (var sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }
    }
}
