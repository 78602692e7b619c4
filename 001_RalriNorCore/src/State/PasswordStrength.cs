namespace RalriNor.Core.State;

/// <summary>
/// Rates a password by its length and by how many character classes (lower, upper, digits,
/// symbols) it mixes; the account-password policy asks for 8+ characters, 3 classes and at least
/// <see cref="Strength.GOOD"/>.
/// </summary>
public static class PasswordStrength
{
    public static int Classes(string pw) =>
        (pw.Any(char.IsLower) ? 1 : 0) + (pw.Any(char.IsUpper) ? 1 : 0) +
        (pw.Any(char.IsDigit) ? 1 : 0) + (pw.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);

    public static Strength Of(string? pw)
    {
        if (string.IsNullOrEmpty(pw) || pw.Length < 8) return Strength.WEAK;
        var classes = Classes(pw);
        var score = 1 + (pw.Length >= 12 ? 1 : 0) + (pw.Length >= 16 ? 1 : 0)
                    + (classes >= 2 ? 1 : 0) + (classes >= 3 ? 1 : 0) + (classes >= 4 ? 1 : 0);
        return score switch
        {
            <= 1 => Strength.WEAK,
            <= 3 => Strength.FAIR,
            4 => Strength.GOOD,
            _ => Strength.STRONG,
        };
    }

    /// <summary>Why <paramref name="pw"/> is not acceptable as an account password, or null when it is.</summary>
    public static string? PolicyError(string? pw)
    {
        pw ??= "";
        if (pw.Length < 8) return "账户密码至少 8 位";
        if (Classes(pw) < 3) return "账户密码至少要包含大写字母、小写字母、数字、符号中的三类";
        if (Of(pw) < Strength.GOOD) return "账户密码强度不够：至少要达到「良好」";
        return null;
    }
}
