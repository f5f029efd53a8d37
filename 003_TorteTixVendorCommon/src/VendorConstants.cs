/*
 * Shared constant strings; TokenIssuer and TokenAudience are the exact iss and aud values
 * VerifyTokenSignature accepts, so changing them rejects tokens issued under earlier values.
 */
namespace TorteTix.VendorCommon
{
    public class VendorConstants
    {
        public const string LicenseProcessingRequestsQueueName = "license-processing-requests";
        public const string ContactEmailAddress = "support@vendor.example";
        public const string TokenIssuer = "Example Vendor";
        public const string TokenAudience = "https://licensing.apps.vendor.example";
        public const string ProductNameOutlookCalendarSyncForICloudPersonal = "OutlookCalendarSync for iCloud (Personal)";
    }
}
