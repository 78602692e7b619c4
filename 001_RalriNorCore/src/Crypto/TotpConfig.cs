/*
 * Holds one entry's TOTP settings under the JSON names used when stored. OtpAuth pairs such
 * settings with the issuer and account read from an otpauth URI.
 */
using System.Text.Json.Serialization;

namespace RalriNor.Core.Crypto;

/// <summary>
/// TOTP 配置：默认 6 位 / 30 秒。
/// </summary>
public sealed class TotpConfig
{
    [JsonPropertyName("secret")]
    public string Secret { get; set; } = "";

    [JsonPropertyName("algorithm")]
    public TotpAlgorithm Algorithm { get; set; }

    [JsonPropertyName("digits")]
    public int Digits { get; set; } = 6;

    [JsonPropertyName("period")]
    public int Period { get; set; } = 30;

    /// <summary>
    /// Copies all four settings, so edits to the copy leave the original untouched.
    /// </summary>
    public TotpConfig Clone() => new() { Secret = Secret, Algorithm = Algorithm, Digits = Digits, Period = Period };

    /// <summary>
    /// Compares the same four fields by value; null gives false.
    /// </summary>
    public bool SameAs(TotpConfig? o) => o is not null && Secret == o.Secret && Algorithm == o.Algorithm && Digits == o.Digits && Period == o.Period;
}

public sealed record OtpAuth(string Issuer, string Account, TotpConfig Config);
