/*
 * Imports a license transfer file by reading a small text token, verifying its signature against
 * the built-in public key, and checking its claims in a fixed order: type and version, device,
 * product and embedded key, then the inner license token. Each failed check returns the status of
 * the first rule broken, so this order decides which status a file with several faults gets. On
 * success, the validated license info is returned with the signing key and inner token attached,
 * plus an optional registration flag. Any unexpected exception is logged as a warning and reported
 * as InvalidFormat.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Logging;
using TorteTix.VendorCommon;

namespace OutlookCalendarSync.Licensing;

/// <summary>
/// LicenseInfo is set only on the Imported path, and RegistrationConfirmed stays false unless the
/// file carries a claim that parses as true.
/// </summary>
internal sealed record LicenseFileImportResult(
    LicenseFileImportStatus Status,
    LicenseInfo? LicenseInfo = null,
    bool RegistrationConfirmed = false);

internal static class LicenseFileImporter
{
    /// <summary>
    /// 64 × 1024 = 65,536 bytes; a file of exactly that size passes, while one byte more is
    /// rejected.
    /// </summary>
    private const int MaximumFileSizeBytes = 64 * 1024;

    public static LicenseFileImportResult Import(string filePath, ILogger logger)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            // Missing, empty or oversized files are rejected before any text is read.
            if (!fileInfo.Exists || fileInfo.Length == 0 ||
                fileInfo.Length > MaximumFileSizeBytes)
            {
                return new LicenseFileImportResult(
                    LicenseFileImportStatus.InvalidFormat);
            }

            var transferToken = File.ReadAllText(filePath, Encoding.UTF8).Trim();
            // The token needs three non-blank dot-separated segments; "a..b" splits into three,
            // but the blank middle segment fails the check.
            var segments = transferToken.Split('.');
            if (segments.Length != 3 || segments.Any(string.IsNullOrWhiteSpace))
            {
                return new LicenseFileImportResult(
                    LicenseFileImportStatus.InvalidFormat);
            }

            var signingPublicKey = ProjectConstants.GetLicenseSigningPublicKeyPem();
            // Without a usable built-in key no signature can be checked, so this logs an error and
            // reports InvalidSignature rather than InvalidFormat.
            if (string.IsNullOrWhiteSpace(signingPublicKey) ||
                !signingPublicKey.Contains(
                    "BEGIN PUBLIC KEY",
                    StringComparison.Ordinal))
            {
                logger.LogError(
                    "License file import cannot run because the built-in " +
                    "license signing public key is not configured.");

                return new LicenseFileImportResult(
                    LicenseFileImportStatus.InvalidSignature);
            }

            if (!TokenHelper.VerifyTokenSignature(
                transferToken,
                signingPublicKey,
                out _))
            {
                return new LicenseFileImportResult(
                    LicenseFileImportStatus.InvalidSignature);
            }

            Dictionary<string, Claim> transferClaims;
            // A claim-parsing failure maps here to InvalidFormat instead of reaching the outer
            // handler.
            try
            {
                transferClaims = TokenHelper.GetTokenClaims(transferToken);
            }
            catch
            {
                return new LicenseFileImportResult(
                    LicenseFileImportStatus.InvalidFormat);
            }

            if (!transferClaims.TryGetValue("typ", out var typeClaim) ||
                typeClaim.Value != "license-file" ||
                !transferClaims.TryGetValue("version", out var versionClaim) ||
                versionClaim.Value != "1")
            {
                return new LicenseFileImportResult(
                    LicenseFileImportStatus.UnsupportedVersion);
            }

            // The device claim must be a well-formed hash and must match this machine's generated
            // ID exactly, using an ordinal comparison.
            if (!transferClaims.TryGetValue(
                    "deviceId",
                    out var deviceIdClaim) ||
                !EmailHasher.IsValidHash(deviceIdClaim.Value) ||
                !string.Equals(
                    deviceIdClaim.Value,
                    DeviceIdGenerator.GenerateDeviceId(),
                    StringComparison.Ordinal))
            {
                return new LicenseFileImportResult(
                    LicenseFileImportStatus.DeviceMismatch);
            }

            // The embedded key is compared after stripping whitespace, so PEM text that differs
            // only in line breaks still matches the built-in key.
            if (!transferClaims.TryGetValue(
                    "productName",
                    out var productNameClaim) ||
                productNameClaim.Value != "OutlookCalendarSync for iCloud (Personal)" ||
                !transferClaims.TryGetValue(
                    "tokenSigningPublicKey",
                    out var tokenSigningPublicKeyClaim) ||
                NormalizePem(tokenSigningPublicKeyClaim.Value) !=
                NormalizePem(signingPublicKey) ||
                !transferClaims.TryGetValue(
                    "licenseToken",
                    out var licenseTokenClaim) ||
                string.IsNullOrWhiteSpace(licenseTokenClaim.Value))
            {
                return new LicenseFileImportResult(
                    LicenseFileImportStatus.InvalidLicense);
            }

            // The inner licence token is checked separately against the same built-in key and the
            // current device ID. Passing the outer signature and claim checks is not enough, and a
            // valid token whose status is Expired is still rejected.
            var licenseIsValid = OutlookCalendarSync.Program.ValidateLicenseToken(
                licenseTokenClaim.Value,
                signingPublicKey,
                DeviceIdGenerator.GenerateDeviceId(),
                out var licenseInfo);
            if (!licenseIsValid || licenseInfo!.Status is
                    LicenseCheckResult.Expired)
            {
                return new LicenseFileImportResult(
                    LicenseFileImportStatus.InvalidLicense);
            }

            // A missing claim, an unparsable one or "False" all give false; only a value that
            // bool.TryParse reads as true, such as "true" or "TRUE", confirms registration.
            var registrationConfirmed =
                transferClaims.TryGetValue(
                    "registrationConfirmed",
                    out var registrationConfirmedClaim) &&
                bool.TryParse(
                    registrationConfirmedClaim.Value,
                    out var parsedRegistrationConfirmed) &&
                parsedRegistrationConfirmed;

            licenseInfo!.TokenSigningPublicKey = signingPublicKey;
            licenseInfo.LicenseToken = licenseTokenClaim.Value;

            return new LicenseFileImportResult(
                LicenseFileImportStatus.Imported,
                licenseInfo,
                registrationConfirmed);
        }
        catch (Exception ex)
        {
            // Only the message is logged, and the status is InvalidFormat whatever the cause,
            // including a file read error.
            logger.LogWarning(
                "License file import failed validation: {Reason}",
                ex.Message);

            return new LicenseFileImportResult(
                LicenseFileImportStatus.InvalidFormat);
        }
    }

    /// <summary>
    /// Removes every whitespace character, so a key split over several lines equals the same key
    /// written on one line.
    /// </summary>
    private static string NormalizePem(string pem)
    {
        return string.Concat(pem.Where(character => !char.IsWhiteSpace(character)));
    }
}
