/*
 * Carries the outcome of a license check: status, expiry, the license token and the public key to
 * verify it, plus a message flagged as meant for the user or not. The constructor gives every
 * property a non-null default.
 */
namespace TorteTix.VendorCommon
{
    public class LicenseInfo
    {
        public LicenseInfo()
        {
            Status = LicenseCheckResult.None;
            Message = string.Empty;
            IsMessageForUser = false;
            RecoveryRequired = false;
            // Zero ticks with Utc kind equals DateTime.MinValue.
            Expires = new DateTime(0L, DateTimeKind.Utc);
            LicenseToken = string.Empty;
            TokenSigningPublicKey = string.Empty;
        }
        public LicenseCheckResult Status
        {
            get;
            set;
        }
        public DateTime Expires
        {
            get;
            set;
        }
        public string LicenseToken
        {
            get;
            set;
        }
        public string TokenSigningPublicKey
        {
            get;
            set;
        }
        public string Message
        {
            get;
            set;
        }
        public bool IsMessageForUser
        {
            get;
            set;
        }
        public bool RecoveryRequired
        {
            get;
            set;
        }
    }
}
