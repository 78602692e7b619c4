using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace RalriNor.Win.Pages;

/// <summary>
/// 「回到顶部」按钮：列表往下翻过一屏才出现，点一下平滑滚回顶部。
/// </summary>
public sealed class ScrollToTop
{
    private readonly ListViewBase _list;
    private readonly Button _button;
    private ScrollViewer? _scroller;

    public ScrollToTop(ListViewBase list, Button button)
    {
        _list = list;
        _button = button;
        _button.Visibility = Visibility.Collapsed;
        _list.Loaded += (_, _) => Sync();
    }

    /// <summary>Shows the button once the list is scrolled down by more than its own height.</summary>
    public void Sync()
    {
        var sv = Scroller();
        if (sv == null) return;
        var far = sv.ViewportHeight > 0 && sv.VerticalOffset > sv.ViewportHeight;
        _button.Visibility = far ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ToTop() => Scroller()?.ChangeView(null, 0, null, false);

    /// <summary>
    /// The list's own ScrollViewer exists only after its template is applied, so it is looked up
    /// on first use and hooked once.
    /// </summary>
    private ScrollViewer? Scroller()
    {
        if (_scroller != null) return _scroller;
        _scroller = Find(_list);
        if (_scroller != null) _scroller.ViewChanged += (_, _) => Sync();
        return _scroller;
    }

    private static ScrollViewer? Find(DependencyObject node)
    {
        if (node is ScrollViewer sv) return sv;
        var n = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < n; i++)
        {
            if (Find(VisualTreeHelper.GetChild(node, i)) is { } found) return found;
        }
        return null;
    }
}
