/*
 * Keeps the settings page's position as a stack of view ids that starts at "root", with a separate
 * list of leading crumb labels in _from that records where the user came from. Inside the page,
 * Push and Pop are the only ways the stack changes. Each one re-renders, asks the shell to rebuild
 * the breadcrumb, and plays the inner transition. Render shows only the view whose id is on top of
 * the stack and refreshes that view. OnNavigatedTo resets everything, then restores a saved
 * snapshot or jumps straight to one entry view. The PIN view checks its two boxes as the user
 * types and locks them while SetPinAsync runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using RalriNor.Core.Crypto;
using RalriNor.Core.Export;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using RalriNor.Core.Sync;
using RalriNor.Core.Util;
using RalriNor.Win.Dialogs;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Pages;

/// <summary>
/// 从页内或从详情进来的下钻只压栈，然后照栈把路回出去，「我的」始终是起点。
/// </summary>
public sealed partial class SettingsPage : Page, ICrumbProvider, IStateAware, IPopInner
{
    /// <summary>
    /// The top entry is the visible view. Pop never removes the last entry, so Render always has a
    /// top to read after a Pop.
    /// </summary>
    private readonly List<string> _stack = ["root"];
    /// <summary>
    /// Labels placed in front of the stack's titles in Crumbs; a plain navigation sets it back to
    /// the single default label.
    /// </summary>
    private List<string> _from = ["我的"];
    /// <summary>
    /// Item id carried in from SettingsEntry.ItemId or a snapshot, and saved back out by Snapshot.
    /// </summary>
    private string _historyId = "";
    /// <summary>
    /// Vault item id that TitleOf uses to title the "trashp" view.
    /// </summary>
    private string _trashPlatformId = "";
    /// <summary>
    /// Failure message from SavePinAsync. PinApply shows it ahead of every other status unless
    /// busy. It is cleared by a new save or by a non-empty edit in either PIN box.
    /// </summary>
    private string _pinErr = "";
    private string _migNote = "";

    public SettingsPage()
    {
        InitializeComponent();
        // Render makes visible only the panel whose key equals the stack top, so an id pushed
        // without a key here leaves every panel collapsed.
        _views = new()
        {
            ["root"] = RootView,
            ["appearance"] = AppearanceView,
            ["security"] = SecurityView,
            ["pin"] = PinView,
            ["syncset"] = SyncsetView,
            ["webdav"] = WebdavView,
            ["account"] = AccountView,
            ["accountusers"] = AccountUsersView,
            ["multiaccount"] = MultiAccountView,
            ["migrate"] = MigrateView,
            ["importexport"] = ImportExportView,
            ["importconflicts"] = ConflictsView,
            ["trash"] = TrashView,
            ["trashp"] = TrashPView,
            ["history"] = HistoryView,
            ["about"] = AboutView,
        };
        LoadLogo();

        AppearanceEntry.Invoked += () => Push("appearance");
        SecurityEntry.Invoked += () => Push("security");
        SyncsetEntry.Invoked += () => Push("syncset");
        ImportExportEntry.Invoked += () => Push("importexport");
        ImportFileRow.Invoked += () => OnImportFile();
        AboutEntry.Invoked += () => Push("about");
        // 本机才跳上传库，云端才跳远程库。
        SyncDavRow.Invoked += () => Push(AccountMode.IsLocal() ? "migrate" : "webdav");
        AccountEntry.Invoked += () => Push("account");
        AccountUsersRow.Invoked += () => Push("accountusers");
        SecUsersRow.Invoked += () => Push("accountusers");
        AccountMultiRow.Invoked += () => Push("multiaccount");
        MultiAddRow.Invoked += () => AccountDialogs.ShowAddAsync(this);
        MultiSwitchRow.Invoked += () => SwitchAccountFlowAsync(true);
        MultiDeleteRow.Invoked += () => AccountDialogs.ShowDeleteAsync(this);
        AccountKeyRow.Invoked += () => RecoveryCodeFlow.ShowAsync(XamlRoot);
        // The argument depends on whether a master slot already exists; both rows here use the
        // same rule.
        AccountMasterRow.Invoked += () => BeginMasterEdit(AppState.HasMasterSlot() ? "change" : "");
        AccountMigrateRow.Invoked += () => Push("migrate");
        AccountNameRow.Invoked += () => RenameAccountAsync();
        TestRow.Invoked += () => SyncManager.SyncNow();
        MasterRow.Invoked += () => BeginMasterEdit(AppState.HasMasterSlot() ? "change" : "");
        RecoveryRow.Invoked += () => RecoveryCodeFlow.ShowAsync(XamlRoot);
        // Only a non-empty value clears the stored error, so an emptied box keeps the failure text
        // visible. Either way PinApply runs again.
        PinA.Edited += v => { if (v.Length > 0) _pinErr = ""; PinApply(); };
        PinB.Edited += v => { if (v.Length > 0) _pinErr = ""; PinApply(); };
        // Enter goes through SavePinAsync, which returns early unless PinSaveBtn is enabled, so
        // Enter cannot skip the match and length check.
        PinB.EnterPressed += () => SavePinAsync();
        DonateRow.Invoked += () => ShowRewardAsync();
        GithubRow.Invoked += () =>
        {
            // 地址没填上之前入口是摆着的,点了也得有句回话。
            if (GithubUrl.Length == 0) { ShowAboutNote("仓库地址还没填上，后续版本开放入口"); return; }
            if (!External.OpenUrl(GithubUrl)) ShowAboutNote("系统里没有能打开链接的程序");
        };

        // Each toggle writes through SettingsStore.Update right away; the appearance toggles then
        // ask the shell to reapply theme or backdrop.
        TgPure.Changed += on => { SettingsStore.Update(s => s.PureBlack = on); ShellTheme(); };
        // 云母开关是整窗回落的总闸;模式那一行只描述二选一的镜框本身,不跟这里打架。
        TgBackdrop.Changed += on => { SettingsStore.Update(s => s.MicaOn = on); ShellBackdrop(); RenderAppearance(); };
        HelloRow.Changed += OnHelloChanged;
        TgTray.Changed += on => SettingsStore.Update(s => s.CloseToTray = on);
        TgInsecure.Changed += on => SettingsStore.Update(s => s.AllowInsecureWebdav = on);
        TgDavOn.Changed += on => SettingsStore.Update(s => s.SyncEnabled = on);
        // 启动同步是一个跳开关，按下就存。
        TgStartupSync.Changed += on => SettingsStore.Update(s => s.SyncOnStartup = on);
        // Every edit is written to SecureStore under "webdav_pass" at once; there is no separate
        // save step.
        DavPass.Edited += v => SecureStore.Put("webdav_pass", v);
        DavPass.EnterPressed += () => SyncManager.SyncNow();
        // The migrate view is re-rendered so it reflects the new insecure-connection setting.
        MigTgInsecure.Changed += on => { SettingsStore.Update(s => s.AllowInsecureWebdav = on); RenderMigrate(); };
        // 回车等同于点上传。
        MigPass.EnterPressed += () => MigrateToCloudAsync();
        MigMaster.EnterPressed += () => MigrateToCloudAsync();

        // The vault file is read at click time; if the read yields no bytes, ExportAsync shows the
        // "could not read" message instead of opening a save dialog.
        ExportPmRow.Invoked += async () =>
            await ExportAsync(Files.ReadBytes(DataPaths.VaultFile), "pm", "加密库文件", "没能读到库文件");
        ExportXlsxRow.Invoked += async () =>
        {
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "导出表格",
                PrimaryButtonText = "含密码",
                SecondaryButtonText = "不含密码",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Secondary,
                Content = new TextBlock
                {
                    Text = "含密码的表格里密码与动态令牌密钥都是明文，存到别人看得见的地方之前想清楚。",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Opacity = 0.7,
                },
            };
            // Closing or cancelling returns neither Primary nor Secondary, so nothing is exported.
            // The default button is the option without passwords.
            var answer = await DialogTracker.ShowTrackedAsync(dialog);
            if (answer == ContentDialogResult.Primary)
                await ExportAsync(ExportTable.Build(true), "xlsx", "Excel 表格", "表格生成失败");
            else if (answer == ContentDialogResult.Secondary)
                await ExportAsync(ExportTable.Build(false), "xlsx", "Excel 表格", "表格生成失败");
        };

        // The history view is re-rendered so its password display follows the toggle.
        TgReveal.Changed += on => { _revealPw = on; RenderHistory(); };
    }

    /// <summary>
    /// 面包屑本身不保存路径，每次都回这里重算一遍。
    /// </summary>
    public List<string> Crumbs()
    {
        // Copies _from, then appends one title per stack entry. For example, from ["我的"] with
        // stack ["root","security","pin"] and no PIN set, the result is ["我的", Titles["root"],
        // Titles["security"], "设置 PIN 码"].
        var list = new List<string>(_from);
        list.AddRange(_stack.Select(TitleOf));
        return list;
    }

    private string TitleOf(string id) => id switch
    {
        // PIN 页的标题跟着有无而变，「设置 PIN」与「修改 PIN」是同一个入口的两副脸。
        "pin" => AppState.PinConfigured ? "修改 PIN 码" : "设置 PIN 码",
        "trashp" => AppState.Vault.Items.FirstOrDefault(i => i.Id == _trashPlatformId) is { Title.Length: > 0 } t ? t.Title : "—",
        _ => Titles[id],
    };

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Defaults are set before the switch, so a navigation without a recognised parameter
        // starts at root, and no history or trash id from the last visit carries over.
        _stack.Clear();
        _stack.Add("root");
        _from = ["我的"];
        _historyId = "";
        _trashPlatformId = "";
        switch (e.Parameter)
        {
            // 恢复位置：浏览记录接回来的是当年离开的那一层，而不是这扇门的起点。
            case SettingsSnapshot s:
                _stack.Clear();
                // The saved path replaces the stack wholesale, so the user lands on the same
                // nested view they left.
                _stack.AddRange(s.Path);
                _from = s.From.ToList();
                _historyId = s.HistoryId;
                _trashPlatformId = s.TrashPlatformId;
                break;
            // 带入口参数时直奔那一层
            case SettingsEntry se:
                _stack.Clear();
                // The entry view becomes the only stack entry, so CanPop is false and Back leaves
                // the page instead of walking up to root. _trashPlatformId stays empty here.
                _stack.Add(se.Id);
                _from = se.From.ToList();
                _historyId = se.ItemId;
                break;
        }
        Render();
        SyncCrumbs();
    }

    // ---------- 整条设置栈的转场同款右入左出 ----------
    private void Push(string id)
    {
        _stack.Add(id);
        if (id == "webdav") _davPassLoaded = false; // 重新进来就重读一次钥匙，别顶着上次的缓存
        if (id == "migrate") ResetMigrate();        // 同一道理，进页时把上一轮的表单清干净
        Render();
        SyncCrumbs();
        // The forward transition plays after the new view is rendered.
        App.Root?.PlayInner(this, forward: true);
    }

    private void Pop()
    {
        // 只在设置层里走，一路退回根层再往外的出路归 MainWindow 管。
        if (_stack.Count <= 1) return;
        // Checked before removal, because afterwards the top is already the parent view.
        var wasMigrate = _stack[^1] == "migrate";
        _stack.RemoveAt(_stack.Count - 1);
        if (wasMigrate) LeaveMigrate();
        Render();
        SyncCrumbs();
        App.Root?.PlayInner(this, forward: false);
    }

    /// <summary>
    /// With one entry left, CanPop is false and PopInner does nothing, so leaving the page is
    /// handled outside it.
    /// </summary>
    public bool CanPop => _stack.Count > 1;
    public void PopInner() => Pop();

    /// <summary>
    /// 入口在记录栈里有独立一页，回来之后停在当年那一层。
    /// </summary>
    public SettingsSnapshot Snapshot() => new(_stack.ToList(), _from.ToList(), _historyId, _trashPlatformId);

    // ---------- 子页通用结件 ----------
    private void OnSubBack(object sender, RoutedEventArgs e) => Pop();

    // ---------- PIN 页 ----------
    private void OnPinCancel(object sender, RoutedEventArgs e) => Pop();

    /// <summary>
    /// 「保存」由两格是否一致说了算，输入中途就给字段级反馈：不一致直接按灰；两格一致才按规则定最后一句。
    /// </summary>
    private void PinApply()
    {
        var a = PinA.Value;
        var b = PinB.Value;
        // A mismatch needs both boxes non-empty and different. A match needs them equal and 6 to
        // 16 characters long. For example, "123456"/"12345" is a mismatch and the button stays
        // off; "123456"/"123456" is a match.
        var mismatch = a.Length > 0 && b.Length > 0 && a != b;
        var match = !mismatch && a.Length >= 6 && a.Length <= 16 && a == b;
        PinSaveBtn.IsEnabled = match && !_pinBusy;
        // 校验过程中输入框不可编辑：_pinBusy 期间两格都锁住，跟 PinSaveBtn 同一条开关。
        PinA.IsEnabled = !_pinBusy;
        PinB.IsEnabled = !_pinBusy;

        string? text, key;
        // Order of precedence: busy beats everything, a stored error beats a mismatch, and a
        // mismatch beats a match.
        if (!_pinBusy && _pinErr.Length > 0) { text = _pinErr; key = "DangerBrush"; }
        else if (!_pinBusy && mismatch) { text = "两次不一致，请重输第二遍"; key = "DangerBrush"; }
        else if (!_pinBusy && match) { text = "两次一致，可以保存"; key = "SuccessBrush"; }
        else if (_pinBusy) { text = "正在加密 PIN…"; key = "ValueFaintBrush"; }
        else
        {
            // Only a first box of 1 to 5 characters gets the hint. A 17-character first box with
            // an empty second box shows no status at all.
            var n = a.Length;
            text = n is > 0 and < 6 ? "至少 6 位数字" : "";
            key = "ValueFaintBrush";
        }
        PinStatus.Text = text;
        PinStatus.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        PinStatus.Foreground = ThemeRes.Brush(key);
    }

    private async Task SavePinAsync()
    {
        // Blocks a second submit while one is running, and any submit the button would not allow.
        if (_pinBusy || PinSaveBtn.IsEnabled == false) return;
        _pinBusy = true;
        _pinErr = "";
        // Running PinApply with _pinBusy set disables both boxes and the button and shows the
        // encrypting status before the await.
        PinApply();
        var r = await AppState.SetPinAsync(PinA.Value);
        // Busy is cleared before either outcome, so the failure path's PinApply unlocks the inputs
        // again.
        _pinBusy = false;
        if (r.Ok)
        {
            Pop();
            return;
        }
        // An empty error from SetPinAsync falls back to a generic retry message. Only the second
        // box is cleared, so the user retypes the confirmation.
        _pinErr = r.Error.Length > 0 ? r.Error : "设置失败，请重试";
        PinB.Value = "";
        PinApply();
    }

    private void OnPinSave(object sender, RoutedEventArgs e) => SavePinAsync();

    // ---------- 面包屑与就地刷新 ----------
    private static void SyncCrumbs() => App.Root?.RebuildCrumbs();

    private static void ShellTheme() => App.Root?.ApplyTheme();
    private static void ShellBackdrop() => App.Root?.ApplyBackdrop();

    public void RefreshState()
    {
        // Render is queued on the page's dispatcher queue rather than called directly. If
        // DispatcherQueue is null, nothing is queued.
        DispatcherQueue?.TryEnqueue(Render);
    }

    private void Render()
    {
        var cur = _stack[^1];
        foreach (var (id, view) in _views)
            view.Visibility = id == cur ? Visibility.Visible : Visibility.Collapsed;
        SubHeader.Visibility = Visibility.Collapsed; // 根层与子页都不画这排胶囊。
        SubTitle.Text = TitleOf(cur);

        // Only the visible view is refreshed. Ids without a case here, such as root, pin,
        // multiaccount and importexport, just have their visibility switched.
        switch (cur)
        {
            case "appearance": RenderAppearance(); break;
            case "security": RenderSecurity(); break;
            case "syncset": RenderSyncset(); break;
            case "webdav": RenderWebdav(); break;
            case "account": RenderAccount(); break;
            case "accountusers": RenderAccountUsers(); break;
            case "migrate": RenderMigrate(); break;
            case "importconflicts": RenderConflicts(); break;
            case "trash": RenderTrash(); break;
            case "trashp": RenderTrashPlatform(); break;
            case "history": RenderHistory(); break;
            case "about": RenderAbout(); break;
        }
    }

    // ---------- 共用工具 ----------
    private static Style S(string key) => (Style)Application.Current.Resources[key];

    private static void SetResultMsg(TextBlock block, string text, bool ok)
    {
        block.Text = text;
        // The result style is OkText or ErrorText, and the block is made visible in case it
        // started collapsed.
        block.Style = S(ok ? "OkText" : "ErrorText");
        block.Visibility = Visibility.Visible;
    }

    private static TextBlock FieldLabel(string text)
        => new() { Text = text, Style = S("FieldLabel") };

    /// <summary>
    /// A blank or whitespace device name falls back to a default label.
    /// </summary>
    private string DevName() =>
        string.IsNullOrWhiteSpace(SettingsStore.Current.DeviceName) ? "我的电脑" : SettingsStore.Current.DeviceName;

    /// <summary>
    /// 信任表里除本机以外的设备数。
    /// </summary>
    private int PairedCount() => TrustStore.Current.Count(d => d.DeviceId != DeviceIdentity.DeviceId());

    // ---------- 导出 ----------
    private async Task ExportAsync(byte[] bytes, string ext, string typeLabel, string emptyMsg)
    {
        // The save dialog needs the MainWindow; without one the method returns without showing any
        // message.
        if (App.Root is not MainWindow win) return;
        // && short-circuits, so empty or null bytes never open the save dialog.
        var ok = bytes is { Length: > 0 } && await FileSaveService.SaveAsync(win, ExportFileName(ext), "." + ext, typeLabel, bytes);
        // Empty bytes show emptyMsg. Otherwise the message is "已导出" or "导出失败" depending on the
        // save result, styled as success only when bytes existed and the save succeeded.
        SetResultMsg(ExportMsg, bytes is not { Length: > 0 } ? emptyMsg : ok ? "已导出" : "导出失败", bytes is { Length: > 0 } && ok);
    }

    private static string ExportFileName(string ext) =>
        "密码管家-" + Time.Stamp(Time.NowMs()).Replace(" ", "-").Replace(":", "") + "." + ext;

    /// <summary>
    /// 只看地址里的主机部分是否为本机回环。
    /// </summary>
    private static bool IsLoopback(string url)
    {
        var host = url.Contains("://") ? url.Split("://")[1] : url;
        host = host.Split('/')[0];
        host = host.StartsWith('[') ? host.TrimStart('[').Split(']')[0] : host.Split(':')[0];
        host = host.ToLowerInvariant();
        return host == "localhost" || host == "::1" || host.StartsWith("127.");
    }

    // ---------- 外观 ----------
    private void OnThemePick(object sender, SelectionChangedEventArgs e)
    {
        // _appearanceRendering is set while RenderAppearance assigns the selection, so that
        // programmatic change is not saved back. A cleared selection (index -1) is ignored.
        if (_appearanceRendering || ThemeBox.SelectedIndex < 0) return;
        SettingsStore.Update(s => s.ThemeMode = ThemeBox.SelectedIndex);
        ShellTheme();
    }

    /// <summary>
    /// Tag 落在这里，每次读它是从当前被选中的那一格里拆出来的，不另起一份映射表，少一份不一致。
    /// </summary>
    private void OnBackdropPick(object sender, SelectionChangedEventArgs e)
    {
        if (_appearanceRendering) return;
        if (BackdropBox.SelectedItem is not ComboBoxItem { Tag: string choice }) return;
        // MicaAlt 真伪旗一起写平，它还在被渲染读着。
        SettingsStore.Update(s => { s.Backdrop = choice; s.MicaAlt = choice == "micaAlt"; });
        ShellBackdrop();
        RenderAppearance();
    }

    private void RenderAppearance()
    {
        var settings = SettingsStore.Current;
        // 镜框是壳层级的一项，这里照实说当前能给到哪一样、收不到的那格不留。
        var mica = WindowChrome.MicaAvailable;
        // Backdrop is used when non-empty. Otherwise the MicaAlt flag picks "micaAlt" or "mica".
        // The result can be null, which the card visibility below checks.
        var effective = WindowChrome.EffectiveKind(settings.Backdrop.Length > 0 ? settings.Backdrop : settings.MicaAlt ? "micaAlt" : "mica");
        _appearanceRendering = true;
        try
        {
            ThemeBox.SelectedIndex = settings.ThemeMode switch { 1 => 1, 2 => 2, _ => 0 };
            TgPure.IsOn = settings.PureBlack;
            TgBackdrop.IsOn = settings.MicaOn;
            BackdropMicaItem.Visibility = mica ? Visibility.Visible : Visibility.Collapsed;
            BackdropMicaAltItem.Visibility = mica ? Visibility.Visible : Visibility.Collapsed;
            // When Mica is unavailable, the box is forced to index 2 ("acrylic") and disabled, and
            // the two Mica items are hidden.
            BackdropBox.SelectedIndex = mica ? effective switch
            {
                "micaAlt" => 1,
                "acrylic" => 2,
                _ => 0,
            } : 2;
            BackdropBox.IsEnabled = mica;
            // 总闸关了整列一起收掉。
            BackdropCard.Visibility = settings.MicaOn && effective != null ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            // The finally block ensures the guard is cleared even if an assignment throws, so
            // later user picks are still saved.
            _appearanceRendering = false;
        }
    }

    // ---------- 安全 ----------
    /// <summary>
    /// 这里的行与卡片一律带 Collapsed 初值，每次渲染由这几条布尔决定去留。
    /// </summary>
    private void RenderSecurity()
    {
        RenderDeviceEntries();

        var pin = AppState.PinConfigured;
        PinActionLabel.Text = pin ? "更改 PIN" : "添加 PIN";
        var vis = pin ? Visibility.Visible : Visibility.Collapsed;
        PinDeleteRow.Visibility = vis;
        PinDeleteDivider.Visibility = vis;

        // 没有生物识别能力就拿掉这一行。
        HelloRow.Visibility = Hello.Available() ? Visibility.Visible : Visibility.Collapsed;
        HelloRow.IsOn = SettingsStore.Current.BiometricEnabled;
        // 开了但快速解锁不可用、也没有用户文件时才显示警告。
        HelloWarn.Visibility = SettingsStore.Current.BiometricEnabled && !AppState.QuickUnlockAvailable && !AppState.HasUserFile()
            ? Visibility.Visible : Visibility.Collapsed;

        // 已有数值落到预设，不在预设里的就不选。
        var idx = SettingsStore.Current.LockTimeoutSec switch
        {
            30 => 0,
            60 => 1,
            120 => 2,
            180 => 3,
            300 => 4,
            0 => 5,
            _ => -1,
        };
        // Assigned only when the index differs. _lockGuard is raised around the assignment so this
        // change can be told apart from a user pick.
        if (LockBox.SelectedIndex != idx)
        {
            _lockGuard = true;
            LockBox.SelectedIndex = idx;
            _lockGuard = false;
        }
    }

    /// <summary>
    /// Flips the current _pinOpen state through SetPinOpen.
    /// </summary>
    private void OnPinHeadClick(object sender, RoutedEventArgs e) => SetPinOpen(!_pinOpen);
}
