/*
 * Turns base32 shared secrets into time-based one-time codes and reads otpauth URIs into
 * TotpConfig values. Every secret passes through NormalizeBase32 and Base32Decode before use. Code
 * derives the time step from epoch milliseconds, and RemainingMs and FormatCode serve display.
 * Unusable secrets or URIs yield null rather than exceptions.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using RalriNor.Core.Model;

namespace RalriNor.Core.Crypto;

/// <summary>RFC 6238 TOTP + RFC 4648 base32, for entry 2FA codes.</summary>
public static class Totp
{
	public static string? NormalizeBase32(string raw)
	{
		// Case is folded and spaces, hyphens and '=' padding are dropped, so "ab cd-ef==" becomes
		// "ABCDEF". Any other character outside A–Z and 2–7, or an empty result, gives null.
		var s = raw.Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "").Replace("=", "");
		if (s.Length == 0) return null;
		foreach (var c in s)
		{
			if (c is not ((>= 'A' and <= 'Z') or (>= '2' and <= '7'))) return null;
		}
		return s;
	}

	public static byte[]? Base32Decode(string raw)
	{
		var s = NormalizeBase32(raw);
		if (s == null) return null;
		long buffer = 0;
		var bits = 0;
		var bytes = new List<byte>(s.Length * 5 / 8);
		foreach (var c in s)
		{
			// 'A'–'Z' map to 0–25 and '2'–'7' to 26–31.
			var v = c is >= 'A' and <= 'Z' ? c - 'A' : c - '2' + 26;
			buffer = (buffer << 5) | (uint)v;
			bits += 5;
			// A byte is emitted once eight bits are pending, and leftover bits under eight are
			// dropped. So 8 characters (40 bits) give 5 bytes, while a single character gives none
			// and hence null.
			if (bits >= 8)
			{
				bits -= 8;
				bytes.Add((byte)((buffer >> bits) & 0xff));
			}
		}
		return bytes.Count == 0 ? null : bytes.ToArray();
	}

	/// <summary>Current code, or null when the secret doesn't decode.</summary>
	public static string? Code(TotpConfig cfg, long epochMs)
	{
		var key = Base32Decode(cfg.Secret);
		if (key == null) return null;
		var period = Math.Max(1, cfg.Period);
		// Number of whole periods since the epoch, e.g. epochMs 59000 with period 30 gives 59 / 30
		// = 1.
		var counter = (epochMs / 1000) / period;
		var ctr = new byte[8];
		// Writes the counter big-endian into 8 bytes, lowest byte last.
		for (var i = 7; i >= 0; i--)
		{
			ctr[i] = (byte)(counter & 0xff);
			counter >>= 8;
		}
		var hmac = cfg.Algorithm switch
		{
			TotpAlgorithm.SHA256 => HMACSHA256.HashData(key, ctr),
			TotpAlgorithm.SHA512 => HMACSHA512.HashData(key, ctr),
			_ => HMACSHA1.HashData(key, ctr),
		};
		// Dynamic truncation: the low 4 bits of the last HMAC byte pick an offset 0–15. The four
		// bytes from there form a 31-bit number, with the top bit masked off.
		var offset = hmac[hmac.Length - 1] & 0x0f;
		var binCode = ((hmac[offset] & 0x7f) << 24) | (hmac[offset + 1] << 16) | (hmac[offset + 2] << 8) | hmac[offset + 3];
		// Digits are clamped to 6–10. The code is the number modulo 10^digits, left-padded with
		// zeros, so 12345 with 6 digits gives "012345".
		var digits = Math.Clamp(cfg.Digits, 6, 10);
		long mod = 1;
		for (var i = 0; i < digits; i++) mod *= 10;
		return (binCode % mod).ToString().PadLeft(digits, '0');
	}

	/// <summary>Milliseconds left in the current TOTP window.</summary>
	public static long RemainingMs(TotpConfig cfg, long epochMs)
	{
		var periodMs = Math.Max(1, cfg.Period) * 1000L;
		var left = epochMs % periodMs;
		// E.g. period 30 at epochMs 59000: 59000 % 30000 = 29000, so 1000 ms are left. Exactly on
		// a boundary, the full 30000 is returned.
		return left == 0 ? periodMs : periodMs - left;
	}

	/// <summary>"123 456" — digits split into two halves.</summary>
	public static string FormatCode(string code)
	{
		if (code.Length < 6) return code;
		// The first half takes the extra digit: 6 digits give "123 456" and 7 give "1234 567".
		var mid = (code.Length + 1) / 2;
		return code[..mid] + " " + code[mid..];
	}

	/// <summary>Parses an otpauth://totp/ URI into issuer, account and TOTP settings.</summary>
	public static OtpAuth? ParseOtpAuthUri(string raw)
	{
		var u = raw.Trim();
		// The scheme match ignores case, and any fragment is cut off before the type and label are
		// read.
		if (!u.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase)) return null;
		var rest = u["otpauth://".Length..];
		var h = rest.IndexOf('#');
		if (h >= 0) rest = rest[..h];
		var slash = rest.IndexOf('/');
		if (slash < 0) return null;
		// Only the totp type is accepted; any other type returns null.
		if (!rest[..slash].Equals("totp", StringComparison.OrdinalIgnoreCase)) return null;
		var pathAndQuery = rest[(slash + 1)..];
		var q = pathAndQuery.IndexOf('?');
		var label = PctDecode(q >= 0 ? pathAndQuery[..q] : pathAndQuery);
		var query = q >= 0 ? pathAndQuery[(q + 1)..] : "";
		var p = new Dictionary<string, string>();
		foreach (var pair in query.Split('&'))
		{
			if (pair.Length == 0) continue;
			var eq = pair.IndexOf('=');
			// Keys are lower-cased, and a repeated key keeps its last value. A pair without '='
			// stores an empty value.
			var k = (eq >= 0 ? pair[..eq] : pair).ToLowerInvariant();
			if (k.Length > 0) p[k] = eq >= 0 ? pair[(eq + 1)..] : "";
		}
		if (!p.TryGetValue("secret", out var secret)) return null;
		var secretN = NormalizeBase32(PctDecode(secret));
		// The secret must both normalize and decode to at least one byte, and the normalized form
		// is what gets stored.
		if (secretN == null || Base32Decode(secretN) == null) return null;
		var issuer = (p.TryGetValue("issuer", out var iss) ? PctDecode(iss) : "").Trim();
		// Without an issuer parameter, the label text before the first colon becomes the issuer.
		// The account is what follows that colon, or the whole label.
		if (issuer.Length == 0 && label.Contains(':')) issuer = label[..label.IndexOf(':')].Trim();
		var account = (label.Contains(':') ? label[(label.IndexOf(':') + 1)..] : label).Trim();
		// Missing, unparsable or out-of-range digits fall back to 6, and a period outside 1–3600
		// falls back to 30. Algorithm names are compared upper-cased without hyphens, so "sha-256"
		// matches; anything else means SHA1.
		var digits = int.TryParse(p.GetValueOrDefault("digits"), out var d) && d is >= 6 and <= 10 ? d : 6;
		var period = int.TryParse(p.GetValueOrDefault("period"), out var v) && v is >= 1 and <= 3600 ? v : 30;
		var algo = p.GetValueOrDefault("algorithm")?.ToUpperInvariant().Replace("-", "") switch
		{
			"SHA256" => TotpAlgorithm.SHA256,
			"SHA512" => TotpAlgorithm.SHA512,
			_ => TotpAlgorithm.SHA1,
		};
		return new OtpAuth(issuer, account, new TotpConfig { Secret = secretN, Algorithm = algo, Digits = digits, Period = period });
	}

	/// <summary>
	/// Percent-decode; '+' stays literal (URIs encode a space as %20). Returns the
	/// input unchanged if the escape sequence is malformed.
	/// </summary>
	private static string PctDecode(string s)
	{
		if (!s.Contains('%')) return s;
		try { return Uri.UnescapeDataString(s); }
		catch (UriFormatException) { return s; }
	}
}

/// <summary>
/// Serialized by member name, not number. SHA1 is the zero value, so an unset Algorithm means SHA1.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TotpAlgorithm
{
	SHA1,
	SHA256,
	SHA512
}
