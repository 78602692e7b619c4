/*
 * Runs one blocking sync round on a thread-pool thread. While the round runs, the given button is
 * disabled and the given icon spins, and both are restored when the round ends.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using RalriNor.Core.Sync;

namespace RalriNor.Win.Pages;

/// <summary>
/// 「刷新」= 立刻和网盘同步一轮。按钮在同步期间置灰，图标转圈，同步完恢复；
/// 列表随同步带来的状态变化自行重建。
/// </summary>
public static class SyncRefresh
{
    /// <summary>Refreshing means anything only when sync is on and configured.</summary>
    public static bool Available => SyncManager.AnyConfigured();

    private static bool _running;

    public static async Task RunAsync(Button? button = null, FontIcon? icon = null)
    {
        // One round at a time: a second press while one runs is ignored.
        if (_running || !Available) return;
        // The flag is static, so it is shared by every caller. It is set before the first await,
        // so a second press on the UI thread sees it.
        _running = true;
        if (button != null) button.IsEnabled = false;
        var spin = icon != null ? Spin(icon) : null;
        try
        {
            // The thread pool keeps the blocking sync off the UI thread. A failure is reported
            // rather than rethrown, so finally still restores the button and icon.
            await Task.Run(SyncManager.SyncNowBlocking);
        }
        catch (Exception ex) { Core.CrashLog.Report(ex, "刷新同步"); }
        finally
        {
            spin?.Stop();
            // Resetting the angle after stopping leaves the icon upright.
            if (icon?.RenderTransform is RotateTransform r) r.Angle = 0;
            if (button != null) button.IsEnabled = true;
            _running = false;
        }
    }

    private static Storyboard Spin(FontIcon icon)
    {
        icon.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        // An existing RotateTransform is reused, so repeated refreshes do not keep replacing the
        // icon's transform.
        if (icon.RenderTransform is not RotateTransform rotate)
        {
            rotate = new RotateTransform();
            icon.RenderTransform = rotate;
        }
        // One full turn every 900 ms, repeating until the storyboard is stopped.
        var turn = new DoubleAnimation
        {
            From = 0,
            To = 360,
            Duration = new Duration(TimeSpan.FromMilliseconds(900)),
            RepeatBehavior = RepeatBehavior.Forever,
        };
        Storyboard.SetTarget(turn, rotate);
        Storyboard.SetTargetProperty(turn, "Angle");
        var sb = new Storyboard();
        sb.Children.Add(turn);
        sb.Begin();
        return sb;
    }
}
