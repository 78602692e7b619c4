/*
 * Checks TOTP code generation against the RFC 6238 vectors for three hash algorithms, and the
 * parsing of otpauth URIs, including fallbacks and rejections.
 */
using RalriNor.Core.Crypto;
using Xunit;

namespace RalriNor.Core.Tests;

public class TotpTests
{
    // RFC 6238 appendix B: ASCII seeds "12345678901234567890" repeated to 20, 32 and 64 bytes, 8 digits.
    private const string Sha1Seed = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";
    private const string Sha256Seed = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZA";
    private const string Sha512Seed = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNA";

    [Theory]
    [InlineData(59L, "94287082", "46119246", "90693936")]
    [InlineData(1111111109L, "07081804", "68084774", "25091201")]
    [InlineData(20000000000L, "65353130", "77737706", "47863826")]
    public void CodesMatchRfc6238(long seconds, string sha1, string sha256, string sha512)
    {
        // The vector times are in seconds and are passed on as milliseconds.
        string? Code(string seed, TotpAlgorithm a) =>
            Totp.Code(new TotpConfig { Secret = seed, Algorithm = a, Digits = 8, Period = 30 }, seconds * 1000);
        Assert.Equal(sha1, Code(Sha1Seed, TotpAlgorithm.SHA1));
        Assert.Equal(sha256, Code(Sha256Seed, TotpAlgorithm.SHA256));
        Assert.Equal(sha512, Code(Sha512Seed, TotpAlgorithm.SHA512));
    }

    [Fact]
    public void ParsesOtpAuthUris()
    {
        // The label's issuer prefix and account are URL-decoded, and the secret loses its space
        // and comes back upper-case.
        var p = Totp.ParseOtpAuthUri("otpauth://totp/ACME%20Co:john@example.com?secret=jbsw%20y3dp&algorithm=SHA256&digits=8&period=45");
        Assert.NotNull(p);
        Assert.Equal(("ACME Co", "john@example.com"), (p!.Issuer, p.Account));
        Assert.Equal(("JBSWY3DP", TotpAlgorithm.SHA256, 8, 45), (p.Config.Secret, p.Config.Algorithm, p.Config.Digits, p.Config.Period));

        var fallback = Totp.ParseOtpAuthUri("otpauth://totp/bob?secret=JBSWY3DP&issuer=Site&digits=99&period=0");
        // With no issuer prefix in the label, the issuer parameter is used; out-of-range digits
        // and a zero period fall back to 6 and 30.
        Assert.Equal(("Site", "bob", 6, 30), (fallback!.Issuer, fallback.Account, fallback.Config.Digits, fallback.Config.Period));

        // Null for an hotp URI, for a missing secret and for a scheme other than otpauth.
        Assert.Null(Totp.ParseOtpAuthUri("otpauth://hotp/x?secret=JBSWY3DP"));
        Assert.Null(Totp.ParseOtpAuthUri("otpauth://totp/x?issuer=nosecret"));
        Assert.Null(Totp.ParseOtpAuthUri("https://example.com"));
    }
}
