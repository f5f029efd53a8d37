/*
 * Derives a lowercase SHA-256 hex digest from an email address, and checks whether a string has
 * exactly that shape.
 */
using System.Security.Cryptography;
using System.Text;

namespace TorteTix.VendorCommon;

public static class EmailHasher
{
    public static string Hash(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            throw new ArgumentException("Email is required", nameof(email));

        var normalized = email.Trim().ToLowerInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static bool IsValidHash(string value)
    {
        // Uppercase hex fails, since Hash always lowercases its output.
        return value.Length == 64 && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }
}
