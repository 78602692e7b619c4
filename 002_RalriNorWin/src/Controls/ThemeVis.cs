namespace RalriNor.Win.Controls;

/// <summary>
/// What the theme icon shows: sun or moon, and for automatic mode the same with an "A" badge.
/// </summary>
public enum ThemeVis
{
    Light,
    LightA,
    Dark,
    DarkA,
}
