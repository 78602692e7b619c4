using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalriNor.Win.Controls;

/// <summary>行分割线辅助：判断某行是否为其容器中的最后一项。</summary>
internal static class RowDivider
{
    /// <summary><paramref name="row"/> 是其父 <see cref="Panel"/> 最后一项时，返回 <c>true</c>。</summary>
    public static bool IsLast(FrameworkElement row)
    {
        // Compared by reference. An element outside a Panel, such as one inside a Border or
        // ItemsControl item container, always returns false.
        return row.Parent is Panel p && p.Children.Count > 0 && p.Children[^1] == row;
    }
}
