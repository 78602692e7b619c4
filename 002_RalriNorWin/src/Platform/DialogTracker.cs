/*
 * Wraps ContentDialog.ShowAsync so that at most one tracked dialog is open. It records user
 * activity on open and on close, and lets CloseAll hide whatever is still open.
 */
using RalriNor.Core.State;
using Microsoft.UI.Xaml.Controls;

namespace RalriNor.Win.Platform;

/// 跟踪开着的对话框：同一时间只允许一个，已有对话框开着时直接返回 None；
/// CloseAll 统一关掉仍开着的对话框。
public static class DialogTracker
{
    public static int Count => OpenDialogs.Count;

    private static readonly List<ContentDialog> OpenDialogs = [];

    public static async Task<ContentDialogResult> ShowTrackedAsync(this ContentDialog d)
    {
        if (OpenDialogs.Count > 0) return ContentDialogResult.None;
        AppTheme.Apply(d);
        OpenDialogs.Add(d);
        AppState.NoteActivity();
        try { return await d.ShowAsync(); }
        finally
        {
            // Runs even if ShowAsync throws, so the single slot is always freed.
            OpenDialogs.Remove(d);
            AppState.NoteActivity();
        }
    }

    public static void CloseAll()
    {
        if (OpenDialogs.Count == 0) return;
        // Iterates over a copy because each hidden dialog's ShowTrackedAsync call may remove
        // itself from the same list.
        foreach (var d in OpenDialogs.ToArray())
        {
            try { d.Hide(); } catch (Exception) { /* Hide 失败就忽略 */ }
        }
        OpenDialogs.Clear();
    }
}
