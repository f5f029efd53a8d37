/*
 * Outcomes of a license check: negatives for failures and pending states, zero for None, positives
 * for granted kinds.
 */
namespace TorteTix.VendorCommon
{
    public enum LicenseCheckResult
    {
        Error = -9,
        Invalid = -5,
        NoLicenseFile = -3,
        PendingPurchaseAwaitingConfirmation = -2,
        Expired = -1,
        None = 0,
        NewTrial = 1,
        Trial = 2,
        Free = 10,
        UpdatesOnly = 50,
        Paid = 100,
    }
}
