/*
 * Outcomes of importing a license file: success or a rejection reason.
 */
namespace OutlookCalendarSync.Licensing;

internal enum LicenseFileImportStatus
{
    Imported,
    InvalidFormat,
    InvalidSignature,
    UnsupportedVersion,
    DeviceMismatch,
    InvalidLicense
}
