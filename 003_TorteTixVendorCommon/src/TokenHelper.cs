/*
 * Reads and verifies JWT license tokens. IsValidUpgradeScenario uses GetTokenClaims to decode both
 * tokens without any signature check and compares their claims. VerifyTokenSignature separately
 * checks signature, issuer, audience and type against a PEM public key. The upgrade comparison
 * therefore says nothing about whether either token is genuine.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace TorteTix.VendorCommon
{
    public class TokenHelper
    {
        public static Dictionary<string, Claim> GetTokenClaims(string tokenString)
        {
            var handler = new JwtSecurityTokenHandler();
            // This only decodes the token and throws on malformed input; signature and lifetime
            // are not checked here.
            var jsonToken = handler.ReadJwtToken(tokenString);
            // ToDictionary throws ArgumentException if two claims share a type.
            var claims = jsonToken.Claims.ToDictionary(c => c.Type, c => c);
            return claims;
        }

        /// <summary>
        /// True only when both tokens agree on six identity claims and the provided license type
        /// sits below the known one: Trial below Free or paid, Free below paid.
        /// </summary>
        public static bool IsValidUpgradeScenario(string providedLicenseToken, string knownLicenseToken)
        {
            if (string.IsNullOrWhiteSpace(providedLicenseToken) || string.IsNullOrWhiteSpace(knownLicenseToken))
            {
                return false;
            }

            Dictionary<string, Claim> tokenClaims;
            Dictionary<string, Claim> knownLicenseClaims;

            tokenClaims = new Dictionary<string, Claim>();
            knownLicenseClaims = new Dictionary<string, Claim>();

            tokenClaims = GetTokenClaims(providedLicenseToken);

            if (tokenClaims == null || tokenClaims.Values.Count == 0)
            {
                return false;
            }

            knownLicenseClaims = GetTokenClaims(knownLicenseToken);

            if (knownLicenseClaims == null || knownLicenseClaims.Values.Count == 0)
            {
                return false;
            }

            var isMatching = true;
            // Six identity claims plus licenseType; a provided token lacking any of them ends
            // below 7 and fails even with no mismatch.
            const int expectedMatchCount = 7;
            var matchCount = 0;

            // Only the provided token's claims are walked; claims outside the seven names are
            // ignored.
            foreach (var kvp in tokenClaims)
            {
                if (kvp.Key == "typ" || kvp.Key == "version" || kvp.Key == "iss" || kvp.Key == "aud" || kvp.Key == "productName" || kvp.Key == "productVersion")
                {
                    // The value comparison is ordinal and case-sensitive.
                    if (!knownLicenseClaims.ContainsKey(kvp.Key) || !knownLicenseClaims[kvp.Key].Value.Equals(kvp.Value.Value))
                    {
                        isMatching = false;
                        break;
                    }

                    matchCount++;
                }
                else if (kvp.Key == "licenseType")
                {
                    if (!Enum.TryParse<LicenseType>(kvp.Value.Value, true, out var licenseType))
                    {
                        isMatching = false;
                        break;
                    }

                    // The known token must carry licenseType, or the indexer throws
                    // KeyNotFoundException instead of returning false.
                    if (!Enum.TryParse<LicenseType>(knownLicenseClaims[kvp.Key].Value, true, out var knownLicenseType))
                    {
                        isMatching = false;
                        break;
                    }

                    // Example: provided Trial against known Lifetime_UpTo5Devices counts; Free
                    // against Free falls to the else branch and fails.
                    if (licenseType == LicenseType.Trial && (knownLicenseType == LicenseType.Free || IsPaidLicenseType(knownLicenseType)))
                    {
                        matchCount++;
                    }
                    else if (licenseType == LicenseType.Free && IsPaidLicenseType(knownLicenseType))
                    {
                        matchCount++;
                    }
                    else
                    {
                        isMatching = false;
                        break;
                    }
                }
            }

            // Example: six identity claims matched but no licenseType gives 6, so the result is
            // false.
            if (isMatching && matchCount != expectedMatchCount)
            {
                isMatching = false;
            }

            return isMatching;
        }

        /// <summary>
        /// Only Lifetime_UpTo5Devices counts as paid; Personal and Updates do not.
        /// </summary>
        public static bool IsPaidLicenseType(LicenseType licenseType)
        {
            return licenseType == LicenseType.Lifetime_UpTo5Devices;
        }

        public static bool VerifyTokenSignature(string tokenString, string publicKeyPem, out string reason)
        {
            var rsa = RSA.Create();
            // The PEM must decode to an RSA public key; any other object makes the cast throw, and
            // that is not caught below.
            rsa.ImportParameters(Org.BouncyCastle.Security.DotNetUtilities.ToRSAParameters((Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(publicKeyPem)).ReadObject()));

            // An expired but correctly signed token still passes; issuer and audience must equal
            // VendorConstants, the header typ must be JWT, and a trailing audience slash is
            // tolerated.
            var tokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = new RsaSecurityKey(rsa),
                ValidateIssuer = true,
                ValidIssuer = VendorConstants.TokenIssuer,
                ValidateAudience = true,
                ValidAudience = VendorConstants.TokenAudience,
                ValidateLifetime = false, // Ignoring token expiration here
                IgnoreTrailingSlashWhenValidatingAudience = true,
                ValidTypes = new[] { "JWT" },
                ClockSkew = TimeSpan.Zero
            };

            var handler = new JwtSecurityTokenHandler();

            try
            {
                handler.ValidateToken(tokenString, tokenValidationParameters, out var _);
                reason = "Token is valid";
                return true;
            }
            catch (SecurityTokenException ex)
            {
                // Only SecurityTokenException becomes false with the library's message; other
                // exception types reach the caller.
                reason = ex.Message;
                return false;
            }
        }
    }
}
