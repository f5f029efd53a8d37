/*
 * Reasons a license check failed, with None at zero so a defaulted value means no error.
 */
namespace TorteTix.VendorCommon
{
    public enum LicenseCheckErrorCode
    {
        None = 0,
        MissingInput = 1,
        InvalidInput = 2,
        LicenseTokenInvalid = 3,
        LicenseTokenMismatch = 4,
        NoMatchingLicenseFound = 5,
        RecoveryRequired = 6,
        MaxNumberOfDevicesReached = 7,
        EmailNotVerified = 8,
        RegistrationRateLimited = 9,
    }
}
