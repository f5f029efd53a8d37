/*
 * Tests the license token helpers. These read claims from a token, decide whether one license may
 * replace another, verify an RSA signature against a PEM public key along with issuer and
 * audience, and hash e-mail addresses. Unsigned tokens carry only claims and are enough for the
 * claim and upgrade checks. Signed tokens come from keys made in-process for each run.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using TorteTix.VendorCommon;
using Xunit;

namespace OutlookCalendarSync.Tests;

public class VendorCommonTests
{
    // Key pairs live in this process only; a PEM of the public half is what TokenHelper reads.
    internal static string PublicPem(RSA rsa)
    {
        using var text = new StringWriter();
        var writer = new Org.BouncyCastle.OpenSsl.PemWriter(text);
        // Only the public parameters are exported, converted to a BouncyCastle key and written as
        // PEM.
        writer.WriteObject(Org.BouncyCastle.Security.DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false)));
        // The underlying writer is flushed before the StringWriter is read, so the PEM text is
        // complete.
        writer.Writer.Flush();
        return text.ToString();
    }

    internal static string Token(RSA rsa, IDictionary<string, object> claims, string issuer = VendorConstants.TokenIssuer,
        string audience = VendorConstants.TokenAudience, DateTime? expires = null)
    {
        // Issued and valid from two days back and, by default, expiring a year ahead, so the token
        // is already valid when it is checked.
        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Audience = audience,
            Claims = claims,
            IssuedAt = DateTime.UtcNow.AddDays(-2),
            NotBefore = DateTime.UtcNow.AddDays(-2),
            Expires = expires ?? DateTime.UtcNow.AddYears(1),
            SigningCredentials = new SigningCredentials(new RsaSecurityKey(rsa), SecurityAlgorithms.RsaSha256),
        };
        return new JwtSecurityTokenHandler().CreateEncodedJwt(descriptor);
    }

    /// <summary>
    /// Builds a JWT from the given claims with no signing credentials, so the token carries no
    /// signature.
    /// </summary>
    private static string Unsigned(params (string Type, string Value)[] claims) =>
        new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: claims.Select(c => new Claim(c.Type, c.Value))));

    /// <summary>
    /// A license token with every claim the upgrade check compares, where only licenseType and
    /// productVersion vary.
    /// </summary>
    private static string License(string licenseType, string productVersion = "1") => Unsigned(
        ("typ", "license"), ("version", "1"), ("iss", VendorConstants.TokenIssuer), ("aud", VendorConstants.TokenAudience),
        ("productName", VendorConstants.ProductNameOutlookCalendarSyncForICloudPersonal), ("productVersion", productVersion),
        ("licenseType", licenseType));

    [Fact]
    public void GetTokenClaims_ReadsClaimsByType()
    {
        var claims = TokenHelper.GetTokenClaims(License("Trial"));

        Assert.Equal("Trial", claims["licenseType"].Value);
        Assert.Equal(VendorConstants.TokenIssuer, claims["iss"].Value);
    }

    [Theory]
    [InlineData("Trial", "Free", true)]
    [InlineData("Trial", "Lifetime_UpTo5Devices", true)]
    [InlineData("Free", "Lifetime_UpTo5Devices", true)]
    [InlineData("Free", "Free", false)]
    [InlineData("Lifetime_UpTo5Devices", "Trial", false)]
    [InlineData("Free", "Trial", false)]
    public void IsValidUpgradeScenario_AllowsOnlyListedUpgrades(string provided, string known, bool expected)
    {
        // Provided Trial over known Free, or either over Lifetime, is allowed; the same type, or
        // Lifetime or Free over Trial, is refused.
        Assert.Equal(expected, TokenHelper.IsValidUpgradeScenario(License(provided), License(known)));
    }

    [Fact]
    public void IsValidUpgradeScenario_FailsOnDifferentOrMissingClaim()
    {
        var withoutProductName = Unsigned(("typ", "license"), ("version", "1"), ("iss", VendorConstants.TokenIssuer),
            ("aud", VendorConstants.TokenAudience), ("productVersion", "1"), ("licenseType", "Trial"));

        // A different productVersion, a missing productName and an empty token each make the check
        // fail.
        Assert.False(TokenHelper.IsValidUpgradeScenario(License("Trial", "2"), License("Free")));
        Assert.False(TokenHelper.IsValidUpgradeScenario(withoutProductName, License("Free")));
        Assert.False(TokenHelper.IsValidUpgradeScenario("", License("Free")));
    }

    [Fact]
    public void VerifyTokenSignature_AcceptsOnlyMatchingKeyIssuerAndAudience()
    {
        using var key = RSA.Create(2048);
        using var foreignKey = RSA.Create(2048);
        var claims = new Dictionary<string, object> { ["licenseType"] = "Trial" };

        // If a valid token is rejected, the reason becomes the assertion message.
        Assert.True(TokenHelper.VerifyTokenSignature(Token(key, claims), PublicPem(key), out var reason), reason);
        // Each failing case changes exactly one thing: the signing key, the issuer or the
        // audience.
        Assert.False(TokenHelper.VerifyTokenSignature(Token(foreignKey, claims), PublicPem(key), out _));
        Assert.False(TokenHelper.VerifyTokenSignature(Token(key, claims, issuer: "Someone Else"), PublicPem(key), out _));
        Assert.False(TokenHelper.VerifyTokenSignature(Token(key, claims, audience: "https://other.example"), PublicPem(key), out _));
    }

    [Fact]
    public void EmailHasher_NormalisesAndValidates()
    {
        // Surrounding spaces and letter case are removed before hashing, so both forms give the
        // same hash.
        var hash = EmailHasher.Hash("  User@Example.COM ");

        Assert.Equal(EmailHasher.Hash("user@example.com"), hash);
        Assert.True(EmailHasher.IsValidHash(hash));
        // The same hash in upper case is rejected, so the check expects lower-case letters.
        Assert.False(EmailHasher.IsValidHash(hash.ToUpperInvariant()));
        // Input made only of whitespace throws ArgumentException.
        Assert.Throws<ArgumentException>(() => EmailHasher.Hash(" "));
    }
}
