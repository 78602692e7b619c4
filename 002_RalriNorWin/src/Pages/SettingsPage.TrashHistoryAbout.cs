/*
 * Renders the trash view for one platform, the password history of one entry and the About section
 * of the settings page. RenderTrashPlatform lists a platform's trashed accounts with per-row
 * restore and purge buttons. The platform-level restore and purge handlers confirm through a
 * tracked dialog, change AppState, then either pop the "trashp" view or re-render. RenderHistory
 * rebuilds its rows from VaultModel.PwStampsOf. Shared state is _trashPlatformId, _historyId,
 * _revealPw and the _stack of view keys.
 */
using System;
using System.Linq;
using RalriNor.Core;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using RalriNor.Core.Util;
using RalriNor.Win.Controls;
using RalriNor.Win.Platform;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;

namespace RalriNor.Win.Pages;

public sealed partial class SettingsPage : Page, ICrumbProvider, IStateAware, IPopInner
{
    private void RenderTrashPlatform()
    {
        var accs = AppState.TrashAccounts().Where(i => i.ParentId == _trashPlatformId)
            .OrderBy(i => i.SortKey).ToList();
        var plat = AppState.Vault.Items.FirstOrDefault(i => i.Id == _trashPlatformId);
        // Platform actions appear only while the platform is itself deleted, its DeletedAt is
        // within TombstoneKeepMs of now, and its id is not in the purge ledger. For example, a
        // platform deleted one minute ago with a longer keep window and no ledger entry shows its
        // actions.
        var inWin = plat is { Deleted: true } && Time.NowMs() - plat.DeletedAt < VaultModel.TombstoneKeepMs &&
            !PurgeLedger.Snapshot().ContainsKey(plat.Id);
        // With no trashed accounts and no platform record, there is nothing to show. The view is
        // popped only when "trashp" is on top and is not the only stack entry, so the root view is
        // never popped. Otherwise the method returns and leaves the UI as it was.
        if (accs.Count == 0 && plat is null) { if (_stack.Count > 1 && _stack[_stack.Count - 1] == "trashp") Pop(); return; }
        // The empty message can show while the platform record still exists, so the platform
        // actions stay reachable.
        TrashPEmpty.Visibility = accs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TrashPlatActions.Visibility = inWin ? Visibility.Visible : Visibility.Collapsed;
        // Rows are cleared and rebuilt on every call, so repeated renders never duplicate cards.
        TrashPList.Children.Clear();
        foreach (var it in accs)
        {
            var row = new Grid { ColumnSpacing = 6 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var title = new TextBlock
            {
                Text = it.Title, FontSize = 14, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(title, 0);
            row.Children.Add(title);
            var acts = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Each lambda captures its own foreach variable, so every row's buttons act on that
            // row's account id.
            acts.Children.Add(ActionIcon("\uE7A7", "恢复", "AccentTextFillColorPrimaryBrush",
                (_, _) => ConfirmTrashAsync("恢复此账号？", "账号会回到平台名下；平台还在回收站的话，会跟着一并恢复。",
                    "恢复", () => AppState.Restore(it.Id))));
            acts.Children.Add(ActionIcon("\uE74D", "彻底删除", "DangerBrush",
                (_, _) => ConfirmTrashAsync("彻底删除此账号？", "删除后无法找回，同步后其他设备上的这一份也会被删掉。",
                    "彻底删除", () => AppState.PurgeForever(it.Id))));
            Grid.SetColumn(acts, 1);
            row.Children.Add(acts);
            var card = Card(row);
            card.MinHeight = 64;
            TrashPList.Children.Add(card);
        }
    }

    private async void OnTrashRestorePlatform(object sender, RoutedEventArgs e)
    {
        // Requiring Deleted makes the handler a no-op if the platform was already restored or is
        // no longer in the vault.
        var plat = AppState.Vault.Items.FirstOrDefault(i => i.Id == _trashPlatformId && i.Deleted);
        if (plat is null) return;
        // Counts deleted non-platform children for the dialog text. For example, 3 yields a
        // message naming 3 accounts, and 0 yields the shorter platform-only text.
        var kids = AppState.Vault.Items.Count(i => !VaultModel.IsPlatform(i) && i.ParentId == plat.Id && i.Deleted);
        var d = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "恢复此平台？",
            Content = kids > 0 ? $"平台和它下面的 {kids} 个账号会一起回到密码库。" : "平台会回到密码库。",
            PrimaryButtonText = "恢复", CloseButtonText = "取消",
        };
        // Any result other than the primary button, including closing the dialog, leaves the vault
        // untouched.
        if (await DialogTracker.ShowTrackedAsync(d) != ContentDialogResult.Primary) return;
        AppState.Restore(plat.Id);
        // After the change, the trash view is left if it is on top of the stack. Otherwise the
        // current view is re-rendered.
        if (_stack.Count > 1 && _stack[_stack.Count - 1] == "trashp") Pop(); else Render();
    }

    private async void OnTrashPurgePlatform(object sender, RoutedEventArgs e)
    {
        var plat = AppState.Vault.Items.FirstOrDefault(i => i.Id == _trashPlatformId && i.Deleted);
        if (plat is null) return;
        var d = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "彻底删除此平台？",
            Content = "平台及其下所有账号将被永久删除，无法找回。",
            PrimaryButtonText = "彻底删除", CloseButtonText = "取消",
        };
        if (await DialogTracker.ShowTrackedAsync(d) != ContentDialogResult.Primary) return;
        AppState.PurgeForever(plat.Id);
        if (_stack.Count > 1 && _stack[_stack.Count - 1] == "trashp") Pop(); else Render();
    }

    private void RenderHistory()
    {
        // A null entry shows the "gone" state with an empty list and no note.
        var it = VaultModel.EntryById(AppState.Vault, _historyId);
        if (it is null)
        {
            HistoryGone.Visibility = Visibility.Visible;
            HistoryRevealCard.Visibility = Visibility.Collapsed;
            HistoryList.Children.Clear();
            HistoryNote.Visibility = Visibility.Collapsed;
            return;
        }
        HistoryGone.Visibility = Visibility.Collapsed;
        HistoryRevealCard.Visibility = Visibility.Visible;
        TgReveal.IsOn = _revealPw;
        // Index 0 is labelled as the current password and later stamps as earlier ones.
        var stamps = VaultModel.PwStampsOf(it);
        HistoryList.Children.Clear();
        for (var i = 0; i < stamps.Count; i++)
        {
            var pw = stamps[i];
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel { Spacing = 2 };
            left.Children.Add(new TextBlock
            {
                Text = _revealPw ? pw.Pw : new string('•', Math.Min(pw.Pw.Length, 14)),
                FontSize = 15,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            left.Children.Add(new TextBlock
            {
                Text = (i == 0 ? "当前密码 · " : "用过 · ") + Time.Stamp(pw.At),
                FontSize = 11,
                Foreground = Faint(),
            });
            Grid.SetColumn(left, 0);
            row.Children.Add(left);
            var copy = new Button { Style = S("LinkButton"), Content = "复制" };
            copy.Click += (_, _) =>
            {
                // Copies the real password whether or not it is revealed, and only when App.Root
                // exists.
                if (App.Root is not null) ClipboardService.CopySecret(App.Root, pw.Pw);
            };
            Grid.SetColumn(copy, 1);
            row.Children.Add(copy);
            HistoryList.Children.Add(Card(row));
        }
        HistoryNote.Text = "只保留最近 5 条。";
        // The note appears only when there is at least one earlier password besides the current
        // one.
        HistoryNote.Visibility = stamps.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderAbout()
    {
        var v = typeof(SettingsPage).Assembly.GetName().Version;
        VersionText.Text = v is null ? "v1.0.0" : $"v{v.Major}.{v.Minor}.{v.Build}";
        // An empty GithubUrl shows placeholder text instead of the open-repository label.
        GithubRow.Value = GithubUrl.Length == 0 ? "待补充" : "打开仓库";
    }

    private void ShowAboutNote(string text)
    {
        // The note is only ever shown here. Nothing in this code hides it again.
        AboutNote.Text = text;
        AboutNote.Visibility = Visibility.Visible;
    }
}
