namespace RalriNor.Core.State;

/// <summary>
/// An account's code — eight digits, easy to read aloud and type.
/// The name is not unique, so the code carries the uniqueness.
/// </summary>
public static class AccountCode
{
    public const int Len = 8;

    /// <summary>A fresh code; retries while <paramref name="taken"/> reports the code as already in use.</summary>
    public static string Random(Func<string, bool>? taken = null)
    {
        // 8-digit numeric alphabet keeps the code unambiguous when spoken aloud.
        var rng = System.Random.Shared;
        // Gives up after 64 taken draws and returns an unchecked code, so the result may collide
        // with an existing one.
        for (var tries = 0; tries < 64; tries++)
        {
            // 10 000 000 – 99 999 999 gives you an 8-digit number with a leading digit.
            var s = rng.Next(10_000_000, 100_000_000).ToString();
            if (taken is null || !taken(s)) return s;
        }
        // This last draw is never passed to taken.
        return System.Random.Shared.Next(10_000_000, 100_000_000).ToString();
    }

    /// <summary>
    /// Only ASCII 0–9 count as digits, as in the codes that Random draws.
    /// </summary>
    public static bool IsValid(string? s)
        => s?.Length == Len && s.All(char.IsAsciiDigit);
}
