/*
 * Converts a string to Base64 text protected by Windows DPAPI for the current user and back, using
 * the same entropy bytes in both directions.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace OutlookCalendarSync;
public static class PasswordHelpers
{
    static readonly byte[] entropy = Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER");

    public static string EncryptString(string input)
    {
        byte[] encryptedData = ProtectedData.Protect(
            Encoding.Unicode.GetBytes(input),
            entropy,
            DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encryptedData);
    }

    /// <summary>
    /// Returns null instead of throwing on any failure, such as null or non-Base64 input, another
    /// user's data or different entropy.
    /// </summary>
    public static string DecryptString(string encryptedData)
    {
        try
        {
            byte[] decryptedData = ProtectedData.Unprotect(
                Convert.FromBase64String(encryptedData),
                entropy,
                DataProtectionScope.CurrentUser);
            return Encoding.Unicode.GetString(decryptedData);
        }
        catch
        {
            return null;
        }
    }
}
