/*
 * TokenHelper parses these names, ignoring case, from a token's licenseType claim.
 */
namespace TorteTix.VendorCommon
{
    public enum LicenseType
    {
        Trial,
        Lifetime_UpTo5Devices,
        Free,
        None,
        Updates,
        Personal,
    }
}
