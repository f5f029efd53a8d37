namespace TorteTix.VendorCommon
{
    /// <summary>
    /// Negative values are failures; larger positive values rank higher.
    /// </summary>
    public enum LicenseCheckResult
    {
        Error = -9,
        Invalid = -5,
        Expired = -1,
        None = 0,
        NewTrial = 1,
        Trial = 2,
        Free = 10,
        Paid = 100,
    }
}
