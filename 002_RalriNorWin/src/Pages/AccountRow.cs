namespace RalriNor.Win.Pages;

/// <summary>
/// Plain data holder; defaults are empty strings, never null.
/// </summary>
public sealed class AccountRow
{
    public double Width { get; set; }
    public string Code { get; set; } = "";
    public string Label { get; set; } = "";
    public string Glyph { get; set; } = "";
}
