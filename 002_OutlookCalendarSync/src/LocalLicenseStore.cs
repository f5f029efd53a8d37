using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OutlookCalendarSync;

public class LicenseRecoveryApprovedEventArgs : EventArgs
{
    public string Email { get; }
    public LicenseRecoveryApprovedEventArgs(string email) => Email = email;
}

/// <summary>
/// Only the pending-purchase members take a lock; the license fields are read and written without
/// one.
/// </summary>
internal class LocalLicenseStore
{
    // File format version. Bumped whenever the on-disk envelope changes. v1 is the legacy "sigPubKey|licenseToken"
    // token-only layout; v2 is a JSON object carrying additional state (delayed-login grace start tracking).
    private const int LicenseFileFormatVersion = 2;

    private ILogger _logger;

    private readonly string _filePath;

    private readonly string _pendingPurchaseFilePath;
    private readonly object _pendingPurchaseLock = new();
    private DateTime? _pendingPurchaseSinceUtc;

    private string _tokenSigningPublicKey = string.Empty;
    private string _licenseToken = string.Empty;
    private bool _deviceRegistrationConfirmed;
    private DateTime? _registrationGraceStartUtc;

    public LocalLicenseStore(ILogger logger)
    {
        _logger = logger;
        var appDataFolder = Program.AppDataFolder;
        _filePath = Path.Combine(appDataFolder, "license.dat");
        _pendingPurchaseFilePath = Path.Combine(appDataFolder, "license-purchase-pending.dat");

        ReloadFromDisk();

        // Recover in-memory pending state from disk if the process restarted while
        // a purchase was still pending. File content is an ISO 8601 timestamp;
        // if unparseable, we fall back to the file's mtime (UTC) so the user
        // still gets the pending-state treatment.
        if (File.Exists(_pendingPurchaseFilePath))
        {
            try
            {
                var raw = File.ReadAllText(_pendingPurchaseFilePath);
                // RoundtripKind keeps the 'Z' or offset written by the "O" format, so
                // ToUniversalTime does not shift an already-UTC value.
                if (DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                {
                    _pendingPurchaseSinceUtc = parsed.ToUniversalTime();
                }
                else
                {
                    _pendingPurchaseSinceUtc = File.GetLastWriteTimeUtc(_pendingPurchaseFilePath);
                }
            }
            catch (Exception e)
            {
                // MinValue keeps the purchase counted as pending, with the oldest possible start;
                // ClearPendingPurchase must be passed MinValue to clear it.
                _pendingPurchaseSinceUtc = DateTime.MinValue;
                _logger.LogError("Failed to read pending purchase from disk: " + e.Message);
            }
        }
    }

    /// <summary>
    /// UTC timestamp of when the current purchase started, or null when none is in flight.
    /// </summary>
    public DateTime? PendingPurchaseSinceUtc
    {
        get { lock (_pendingPurchaseLock) return _pendingPurchaseSinceUtc; }
    }

    /// <summary>
    /// Stamp the store as mid-purchase and persist so the state survives a process restart.
    /// </summary>
    public void MarkPurchasePending()
    {
        lock (_pendingPurchaseLock)
        {
            // The in-memory timestamp is set even if persisting fails, so pending state still
            // holds for this process.
            _pendingPurchaseSinceUtc = DateTime.UtcNow;
            try
            {
                File.WriteAllText(_pendingPurchaseFilePath, _pendingPurchaseSinceUtc.Value.ToString("O"));
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to save pending purchase to disk: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Clear pending state. Only clears if the current value matches pendingSinceUtc, which keeps
    /// a superseded caller (from an earlier purchase attempt) from wiping a newer one.
    /// </summary>
    public void ClearPendingPurchase(DateTime pendingSinceUtc)
    {
        lock (_pendingPurchaseLock)
        {
            // When nothing is pending the null never equals a value, so the call does nothing.
            if (_pendingPurchaseSinceUtc != pendingSinceUtc) return;
            try
            {
                File.Delete(_pendingPurchaseFilePath);
                // The field is cleared only after the delete succeeds, so memory and disk stay in
                // agreement when the delete throws.
                _pendingPurchaseSinceUtc = null;
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to clear pending purchase from disk: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Reads and decrypts the license file from disk into the in-memory fields.
    /// In-memory state is preserved when the file is missing or unreadable.
    /// </summary>
    private void ReloadFromDisk()
    {
        if (!File.Exists(_filePath))
        {
            return;
        }

        try
        {
            var allBytes = File.ReadAllBytes(_filePath);
            // Only the first '|' splits header from payload, because the encrypted bytes after it
            // can themselves contain '|' (0x7C).
            var firstDelimiter = Array.IndexOf(allBytes, (byte)'|');
            if (firstDelimiter == -1)
            {
                throw new InvalidOperationException("Invalid file format.");
            }

            var headerRaw = Encoding.UTF8.GetString(allBytes, 0, firstDelimiter);
            if (headerRaw != "1" && headerRaw != "2")
            {
                throw new NotSupportedException($"Unsupported file version: {headerRaw}");
            }

            var encryptedData = new byte[allBytes.Length - firstDelimiter - 1];
            Array.Copy(allBytes, firstDelimiter + 1, encryptedData, 0, encryptedData.Length);

            using var aesAlg = GetAes256();
            using var ms = new MemoryStream(encryptedData);
            using var cs = new CryptoStream(ms, aesAlg.CreateDecryptor(), CryptoStreamMode.Read);
            using var sr = new StreamReader(cs);
            var decrypted = sr.ReadToEnd();

            if (headerRaw == "1")
            {
                // v1 legacy: "sigPubKey|licenseToken". No JSON metadata, defaults will be applied.
                var parts = decrypted.Split('|');
                // A v1 payload that does not split into exactly two parts, such as a token
                // containing '|', leaves the fields unchanged.
                if (parts.Length == 2)
                {
                    _tokenSigningPublicKey = parts[0];
                    _licenseToken = parts[1];
                }
                // v1 carries no registration state, so the confirmation flag and grace start keep
                // their current values (false and null on first load).
                return;
            }

            // Web options use camelCase, case-insensitive names; a payload of JSON "null" is
            // rejected here.
            var data = JsonSerializer.Deserialize<LicenseFileData>(decrypted, JsonSerializerOptions.Web)
                       ?? throw new InvalidOperationException("Invalid license data.");
            _tokenSigningPublicKey = data.TokenSigningPublicKey;
            _licenseToken = data.LicenseToken;
            _deviceRegistrationConfirmed = data.DeviceRegistrationConfirmed;
            _registrationGraceStartUtc = data.RegistrationGraceStartUtc?.UtcDateTime;
        }
        catch (Exception e)
        {
            _logger.LogError("Failed to read license data from disk: " + e.Message);
        }
    }

    /// <summary>
    /// Encrypts the license data and writes it to disk atomically via a temp file + rename,
    /// so an in-flight write cannot leave a corrupted license.dat behind.
    /// </summary>
    /// <returns>True if the write succeeded, false otherwise.</returns>
    public bool SaveToDisk()
    {
        var tempFilePath = string.Empty;
        try
        {
            using var aesAlg = GetAes256();
            var data = new LicenseFileData(
                TokenSigningPublicKey,
                LicenseToken,
                DeviceRegistrationConfirmed,
                RegistrationGraceStartUtc.HasValue
                    ? new DateTimeOffset(DateTime.SpecifyKind(RegistrationGraceStartUtc.Value, DateTimeKind.Utc))
                    : null);
            var json = JsonSerializer.Serialize(data, JsonSerializerOptions.Web);
            var plainBytes = Encoding.UTF8.GetBytes(json);

            using var ms = new MemoryStream();
            using var cs = new CryptoStream(ms, aesAlg.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(plainBytes, 0, plainBytes.Length);
            // Closing the CryptoStream writes the final padded block; reading ms before this would
            // drop the last block.
            cs.Close();
            var encryptedData = ms.ToArray();

            // Files are always written as the current version, so a v1 file is upgraded to v2 on
            // its next save.
            var headerBytes = Encoding.UTF8.GetBytes($"{LicenseFileFormatVersion}|");
            var fileContent = headerBytes.Concat(encryptedData).ToArray();

            tempFilePath = $"{_filePath}.tmp";
            File.WriteAllBytes(tempFilePath, fileContent);
            File.Move(tempFilePath, _filePath, overwrite: true);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError("Failed to write license data to disk: " + e.Message);
            return false;
        }
        finally
        {
            // After a successful Move the temp file no longer exists, so this only removes a
            // leftover from a failed write or rename.
            if (!string.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }
        }
    }

    private static Aes GetAes256()
    {
        // Key and IV are derived deterministically from the device id and the current user name.
        var seed = DeviceIdGenerator.GenerateDeviceId() + Environment.UserName;
        byte[] key, iv;
        using (var sha = SHA256.Create())
        {
            // SHA-256 yields exactly 32 bytes: the whole hash is the key, and the IV is the hash's
            // second half (bytes 16..31).
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
            key = new byte[32];
            Array.Copy(hash, 0, key, 0, 32);
            iv = new byte[16];
            Array.Copy(hash, 16, iv, 0, 16);
        }
        var aesAlg = Aes.Create();
        aesAlg.KeySize = 256;
        aesAlg.Key = key;
        aesAlg.IV = iv;
        return aesAlg;
    }

    public string TokenSigningPublicKey
    {
        get => _tokenSigningPublicKey;
        // Unlike LicenseToken, changing the key alone leaves confirmation and grace state
        // untouched.
        set => _tokenSigningPublicKey = value;
    }

    public string LicenseToken
    {
        get => _licenseToken;
        set
        {
            // When the license token changes, any prior registration confirmation and grace state are invalid.
            if (!string.Equals(_licenseToken, value, StringComparison.Ordinal))
            {
                _deviceRegistrationConfirmed = false;
                _registrationGraceStartUtc = null;
            }
            _licenseToken = value;
        }
    }

    /// <summary>
    /// True once the server has confirmed the current license's device registration.
    /// Flipped false alongside LicenseToken changes (see <see cref="LicenseToken"/>) because those mean
    /// a fresh token needs to re-register before it can be trusted.
    /// </summary>
    public bool DeviceRegistrationConfirmed
    {
        get => _deviceRegistrationConfirmed;
        set => _deviceRegistrationConfirmed = value;
    }

    /// <summary>
    /// UTC timestamp of when this device first saw its license as needing registration.
    /// Null when no license is in question. Cleared on confirmed registration or new license.
    /// </summary>
    public DateTime? RegistrationGraceStartUtc
    {
        get => _registrationGraceStartUtc;
        set => _registrationGraceStartUtc = value;
    }

    /// <summary>
    /// Replaces the token and its signing public key together. When the token changes, the previous
    /// registration-confirmed flag and grace window are reset — a freshly issued token must re-register
    /// before it can be trusted. Pass <paramref name="confirmed"/> = true when the server just confirmed
    /// registration for this exact token.
    /// </summary>
    public void SetLicense(string token, string publicKey, bool confirmed)
    {
        var tokenChanged = !string.Equals(_licenseToken, token, StringComparison.Ordinal);
        _licenseToken = token;
        _tokenSigningPublicKey = publicKey;
        _deviceRegistrationConfirmed = confirmed;
        // Reconfirming the same unconfirmed token keeps the existing grace start, so the window is
        // not restarted on every call.
        if (tokenChanged || confirmed)
        {
            _registrationGraceStartUtc = null;
        }
    }

    private sealed record LicenseFileData(
        string TokenSigningPublicKey,
        string LicenseToken,
        bool DeviceRegistrationConfirmed,
        DateTimeOffset? RegistrationGraceStartUtc);
}
