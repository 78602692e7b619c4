/*
 * Builds three parts of the settings page. The first is the account's device list, with rename for
 * this device and a confirmed removal for each paired device. The second is file import, which
 * applies straight away when there are no conflicts and otherwise parks the plan in
 * PendingImport.Plan and pushes the "importconflicts" page, whose buttons apply or drop it. The
 * third is the trash overview, one card per parent platform, where tapping a card stores its id in
 * _trashPlatformId before pushing "trashp". Each render method clears its container and rebuilds
 * it from current state, so it can be called again after any change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using RalriNor.Core.Crypto;
using RalriNor.Core.Import;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using RalriNor.Core.Util;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Pages;

public sealed partial class SettingsPage : Page, ICrumbProvider, IStateAware, IPopInner
{
    // Account users: this device + its paired siblings.
    private void RenderAccountUsers()
    {
        // Clearing happens before the local-mode check, so in local mode the list ends up empty
        // rather than showing stale cards.
        AccountUsersRoot.Children.Clear();
        if (AccountMode.IsLocal()) return;
        // This device's record may be missing from the profile list, in which case me is null and
        // the rest of the method must tolerate that.
        var devices = AppState.CurrentProfileDevices();
        var myId = DeviceIdentity.DeviceId();
        var me = devices.FirstOrDefault(d => d.DeviceId == myId);
        var others = devices.Where(d => d.DeviceId != myId).ToList();

        // The display name falls back from the settings value, to the record's name, to the fixed
        // "本机" label; a blank setting and a record named "Desk" yields "Desk".
        var myName = SettingsStore.Current.DeviceName;
        if (string.IsNullOrWhiteSpace(myName)) myName = me?.Name ?? "";
        if (string.IsNullOrWhiteSpace(myName)) myName = "本机";
        var meCard = new StackPanel { Spacing = 2 };
        meCard.Children.Add(new TextBlock { Text = $"{myName}（本机）", FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.Medium });
        // This device's platform is passed as the literal "windows" instead of being read from its
        // record.
        meCard.Children.Add(new TextBlock { Text = DeviceLine(myId, "windows"), FontSize = 11, Foreground = Faint() });
        // An AddedAt of zero or less is treated as unknown, so no joined line is shown.
        if (me is not null && me.AddedAt > 0)
            meCard.Children.Add(new TextBlock { Text = $"加入于 {Time.Ago(me.AddedAt)}", FontSize = 11, Foreground = Faint() });
        var meGrid = new Grid { ColumnSpacing = 10 };
        meGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        meGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(meCard, 0);
        meGrid.Children.Add(meCard);
        var renameBtn = new Button { Style = S("LinkButton"), Content = "改名" };
        // The task is discarded, so the click handler returns at once while the rename flow runs
        // on.
        renameBtn.Click += (_, __) => _ = RenameDeviceAsync();
        Grid.SetColumn(renameBtn, 1);
        meGrid.Children.Add(renameBtn);
        AccountUsersRoot.Children.Add(Card(meGrid));

        foreach (var d in others)
        {
            var display = string.IsNullOrWhiteSpace(d.Name) ? "未命名设备" : d.Name;
            var card = new StackPanel { Spacing = 2 };
            card.Children.Add(new TextBlock { Text = display, FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.Medium });
            card.Children.Add(new TextBlock { Text = DeviceLine(d.DeviceId, PlatformOf(d)), FontSize = 11, Foreground = Faint() });
            if (d.AddedAt > 0)
                card.Children.Add(new TextBlock { Text = $"加入于 {Time.Ago(d.AddedAt)}", FontSize = 11, Foreground = Faint() });
            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(card, 0);
            grid.Children.Add(card);
            // Only other devices get a kick button; this device can only be renamed.
            var kick = new Button { Style = S("DangerLink"), Content = "踢出" };
            var captured = d;
            kick.Click += (_, __) => _ = KickDeviceAsync(captured);
            Grid.SetColumn(kick, 1);
            grid.Children.Add(kick);
            AccountUsersRoot.Children.Add(Card(grid));
        }
    }

    private async Task KickDeviceAsync(UserDeviceRec d)
    {
        var panel = new StackPanel { Spacing = 8 };
        var error = new TextBlock { Style = S("ErrorText"), Visibility = Visibility.Collapsed };
        panel.Children.Add(error);
        var dialog = new ContentDialog
        {
            Title = $"踢出{d.Name}？",
            Content = panel,
            PrimaryButtonText = "踢出",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.XamlRoot = XamlRoot;
        bool busy = false;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Cancelling the default close keeps the dialog open so an error can appear in place;
            // only a successful revoke hides it.
            args.Cancel = true;
            // While busy is set, further primary clicks are ignored.
            if (busy) return;
            busy = true;
            var r = AppState.RevokeDevice(d.DeviceId);
            busy = false;
            // After a successful revoke the list is rebuilt so the removed device's card
            // disappears.
            if (r == RevokeResult.Ok) { dialog.Hide(); RenderAccountUsers(); return; }
            // Only a Failed result while the app is unlocked asks the user to retry; any other
            // outcome shows the unlock prompt.
            error.Text = r == RevokeResult.Failed && AppState.Status == AppStatus.Unlocked ? "操作失败，请重试" : "请先解锁";
            error.Visibility = Visibility.Visible;
        };
        await DialogTracker.ShowTrackedAsync(dialog);
    }

    private static string DeviceLine(string id, string platform)
    {
        var p = DevicePlatform.DisplayName(platform);
        // An empty display name leaves just the id; id "a1" with display name "P" gives "a1 · P".
        return p.Length == 0 ? id : $"{id} · {p}";
    }

    private static string PlatformOf(UserDeviceRec d)
        => string.IsNullOrEmpty(d.Platform) ? TrustStore.Find(d.DeviceId)?.Platform ?? "" : d.Platform;

    private static Microsoft.UI.Xaml.Media.Brush Faint() => ThemeRes.Brush("ValueFaintBrush");

    private static Border Card(UIElement child) => new() { Style = S("Card"), Child = child };

    private async void OnImportFile()
    {
        // Without a root window there is nothing to attach the file picker to.
        if (App.Root is not { } window) return;
        var file = await FilePickService.PickAsync(window, ".pm", ".xlsx");
        if (file is null) return;
        var read = ImportReader.Read(file.Value.Name, file.Value.Bytes);
        // A read error is shown and stops the import before any planning.
        if (read.Error is { } error) { SetResultMsg(ImportMsg, error, false); return; }
        // The plan compares the read items with the current vault items and keeps the read label
        // for the conflict page's hint.
        var plan = ImportPlanner.Plan(read.Items, AppState.Vault.Items, read.Label);
        // With no conflicts the plan is applied straight away and the conflict page is never
        // shown.
        if (plan.Conflicts.Count == 0)
        {
            ImportApplier.Apply(plan);
            SetResultMsg(ImportMsg, $"已导入 {plan.NewCount} 条", true);
            return;
        }
        // The plan must be stored before the push, because the conflict page renders from
        // PendingImport.Plan.
        PendingImport.Plan = plan;
        Push("importconflicts");
    }

    private void RenderConflicts()
    {
        ConflictList.Children.Clear();
        var plan = PendingImport.Plan;
        // A null plan means the page was reached with nothing pending, so the apply button is
        // hidden.
        if (plan is null)
        {
            ConflictTitle.Text = "导入冲突";
            ConflictHint.Text = "没有待处理的导入。";
            ApplyImportBtn.Visibility = Visibility.Collapsed;
            return;
        }
        ApplyImportBtn.Visibility = Visibility.Visible;
        ConflictTitle.Text = $"发现 {plan.Conflicts.Count} 处冲突";
        ConflictHint.Text = $"来自 {plan.SourceLabel}。逐条选择用哪个版本，不选的保持本机值；另有 {plan.NewCount} 条新数据会直接导入。";
        foreach (var c in plan.Conflicts) ConflictList.Children.Add(ConflictCard(c));
    }

    private Border ConflictCard(ImportConflict c)
    {
        var stack = new StackPanel { Spacing = 8 };
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new TextBlock
        {
            Text = c.Context, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
        });
        var field = new TextBlock
        {
            Text = c.Field, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeRes.Brush("AccentTextFillColorPrimaryBrush")
        };
        Grid.SetColumn(field, 1);
        head.Children.Add(field);
        stack.Children.Add(head);
        // Each option writes UseImported on the shared conflict object and then rebuilds the whole
        // list, so both buttons pick up the new selected style.
        stack.Children.Add(ImportOption("本机", c.LocalValue, !c.UseImported, () => { c.UseImported = false; RenderConflicts(); }));
        stack.Children.Add(ImportOption("导入", c.ImportedValue, c.UseImported, () => { c.UseImported = true; RenderConflicts(); }));
        return new Border { Style = S("Card"), Child = stack };
    }

    // The two candidate values: the selected one takes the brand fill, the other
    // stays a plain card.
    private Button ImportOption(string tag, string value, bool selected, Action onClick)
    {
        var b = new StackPanel { Spacing = 2 };
        b.Children.Add(new TextBlock { Text = tag, FontSize = 11, Opacity = 0.7 });
        // An empty value is shown as a placeholder so the button never renders blank.
        b.Children.Add(new TextBlock { Text = value.Length == 0 ? "（空）" : value, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        var btn = new Button
        {
            Content = b, Style = S(selected ? "PrimaryButton" : "BigButton"),
            HorizontalContentAlignment = HorizontalAlignment.Left, HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0)
        };
        btn.Click += (_, __) => onClick();
        return btn;
    }

    private void OnApplyImport(object sender, RoutedEventArgs e)
    {
        var plan = PendingImport.Plan;
        if (plan is null) return;
        // Replacements are counted before Apply, from the choices made on the conflict cards.
        var replaced = plan.Conflicts.Count(c => c.UseImported);
        ImportApplier.Apply(plan);
        // For example, 3 new items and 2 conflicts set to imported give the base message plus the
        // "update 2" suffix.
        SetResultMsg(ImportMsg, $"已导入 {plan.NewCount} 条新数据" + (replaced > 0 ? $"，另按所选更新 {replaced} 处" : ""), true);
        Pop();
    }

    private void OnCancelImport(object sender, RoutedEventArgs e)
    {
        // Dropping the plan means nothing from this import is applied.
        PendingImport.Plan = null;
        Pop();
    }

    private void RenderTrash()
    {
        // All trashed accounts come from a single call and are grouped here by their parent id.
        var all = AppState.TrashAccounts();            // one pass, grouped client-side
        var emptyPlatforms = AppState.TrashEmptyPlatforms();
        // Groups are ordered by the parent's SortKey; a parent missing from the vault gets
        // long.MaxValue and sorts last.
        var groups = all.GroupBy(i => i.ParentId).OrderBy(g => SortKeyOf(g.Key)).ToList();
        // The empty state shows only when there are neither trashed accounts nor empty platforms.
        TrashEmpty.Visibility = groups.Count == 0 && emptyPlatforms.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TrashList.Children.Clear();
        foreach (var g in groups) AddTrashPlatformCard(g.Key, g.Count());
        // Empty platforms not already covered by a group are appended after the grouped cards,
        // with a count of zero.
        foreach (var p in emptyPlatforms)
            if (groups.All(g => g.Key != p.Id)) AddTrashPlatformCard(p.Id, 0);
    }

    private static long SortKeyOf(string id) =>
        AppState.Vault.Items.FirstOrDefault(i => i.Id == id)?.SortKey ?? long.MaxValue;

    private void AddTrashPlatformCard(string parentId, int n)
    {
        var platform = AppState.Vault.Items.FirstOrDefault(i => i.Id == parentId);
        // A parent missing from the vault shows a dash, and a parent with an empty title shows the
        // unnamed label.
        var name = platform is null ? "—" : platform.Title.Length > 0 ? platform.Title : "（未命名）";

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = name, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis });
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        meta.Children.Add(new TextBlock { Text = n.ToString(), Style = S("FaintValue"), VerticalAlignment = VerticalAlignment.Center });
        meta.Children.Add(new FontIcon { Glyph = "\uE76C", FontSize = 12, Opacity = 0.45, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(meta, 1);
        grid.Children.Add(meta);

        var card = Card(grid);
        card.MinHeight = 64;            // RowTouch — a platform row
        var pid = parentId;
        // The platform id must be stored in _trashPlatformId before the push so the pushed page
        // knows which platform to show.
        card.Tapped += (_, __) => { _trashPlatformId = pid; Push("trashp"); };
        TrashList.Children.Add(card);
    }

    // One trash/platform row action: a borderless icon with its tooltip.
    private static Button ActionIcon(string glyph, string tip, string brushKey, RoutedEventHandler onClick)
    {
        var btn = new Button
        {
            Style = S("LinkButton"),
            Content = new FontIcon { Glyph = glyph, FontSize = 14, Foreground = ThemeRes.Brush(brushKey) },
            Width = 32, Height = 32, Padding = new Thickness(0)
        };
        // An icon-only button has no visible text, so the tip serves as both the tooltip and the
        // accessible name.
        ToolTipService.SetToolTip(btn, tip);
        AutomationProperties.SetName(btn, tip);
        btn.Click += onClick;
        return btn;
    }

    private async Task ConfirmTrashAsync(string title, string content, string confirm, Action act)
    {
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = title, Content = content,
            PrimaryButtonText = confirm, CloseButtonText = "取消" };
        // Any result other than Primary, such as close or dismiss, returns without running the
        // action.
        if (await DialogTracker.ShowTrackedAsync(dialog) != ContentDialogResult.Primary) return;
        act();
        // After the action, the page and its breadcrumbs are refreshed to reflect the changed
        // trash.
        Render();
        SyncCrumbs();
    }
}
