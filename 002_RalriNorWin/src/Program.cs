/*
 * Defines a search result record, with a placeholder for queries that match nothing, and a Frame
 * extension that navigates without animation.
 */
namespace RalriNor.Win;

public sealed class SearchHit
{
    public string PlatformId { get; init; } = "";
    public string AccountId  { get; init; } = "";
    public string Title      { get; init; } = "";
    public string PlatformName { get; init; } = "";
    public bool NotFound { get; init; }

    /// <summary>
    /// Placeholder hit: the query is embedded in Title, NotFound is set, and all ids stay empty
    /// strings.
    /// </summary>
    public static SearchHit Missing(string query) => new()
    {
        Title = "没有找到与 " + query + " 相关的结果",
        NotFound = true,
    };

    /// <summary>
    /// Text form is just Title, so placeholders show their message.
    /// </summary>
    public override string ToString() => Title;
}

/// <summary>
/// Navigates a frame with the default slide transition suppressed.
/// </summary>
internal static class QuietNav
{
	/// <summary>
	/// Returns the result of Frame.Navigate; an omitted parameter is passed as null.
	/// </summary>
	public static bool Go(this Microsoft.UI.Xaml.Controls.Frame frame, System.Type page,
		object parameter = null)
		=> frame.Navigate(page, parameter,
			new Microsoft.UI.Xaml.Media.Animation.SuppressNavigationTransitionInfo());
}
