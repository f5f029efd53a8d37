/*
 * Pairs a license check error code with a message; the parameterless constructor gives None and an
 * empty message instead of nulls.
 */
namespace TorteTix.VendorCommon
{
    public class LicenseCheckError
    {
        public LicenseCheckErrorCode ErrorCode { get; set; }
        public string Message { get; set; }

        public LicenseCheckError()
        {
            ErrorCode = LicenseCheckErrorCode.None;
            Message = string.Empty;
        }

        public LicenseCheckError(LicenseCheckErrorCode errorCode, string message)
        {
            ErrorCode = errorCode;
            Message = message;
        }
    }
}
