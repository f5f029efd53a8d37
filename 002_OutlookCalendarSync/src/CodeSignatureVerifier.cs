using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace OutlookCalendarSync;

internal static class CodeSignatureVerifier
{
    /// <summary>
    /// Checks the Authenticode signature of the running executable: when the file carries one, its
    /// certificate chain must verify. A file without a signature (a local build) passes.
    /// </summary>
    public static bool IsCodeSignatureValid()
    {
        X509Certificate signer;
        try
        {
            signer = X509Certificate.CreateFromSignedFile(Program.GetExecutableFilepath());
        }
        catch (CryptographicException)
        {
            return true;
        }
        using var certificate = new X509Certificate2(signer);
        using var chain = new X509Chain();
        return chain.Build(certificate);
    }
}
