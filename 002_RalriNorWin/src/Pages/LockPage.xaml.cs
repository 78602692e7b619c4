/*
 * Lock screen that unlocks the current local vault with the account password, a PIN or Windows
 * Hello, and can switch to another account that has local data. Field events, tile clicks and
 * window reveals change page fields, then call ApplyMode, which rebuilds every visible control,
 * hint and error from those fields plus AppState, SettingsStore and Hello, falling back whenever a
 * method is no longer offered. EnterMethod bumps a generation counter, so a pending automatic
 * Hello prompt or its watchdog from an earlier choice gives up. On a cold launch the last
 * successful method is preselected; if that was biometric, Hello starts by itself once the page is
 * loaded and the window revealed. A successful master or biometric unlock stores its method for
 * the next cold launch.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using RalriNor.Win.Controls;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Pages;

public sealed partial class LockPage : Page, IStateAware
{
    /// <summary>
    /// Selected method: "master", "pin" or "hello". ApplyMode may overwrite it when that method is
    /// not currently available.
    /// </summary>
    private string _method = "master";
    /// <summary>
    /// Generation counter bumped by EnterMethod; StartAutoAsync and WatchAutoAsync capture it and
    /// stop once it changes.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Set by EnterMasterMode and cleared only when another account is picked.
    /// </summary>
    private bool _masterEntered;
    /// <summary>
    /// Inline error message; an empty string hides the error strip in ApplyMode.
    /// </summary>
    private string _err = "";
    private bool _showUsers;
    // Last-used method at cold launch: open straight into it.
    private readonly bool _coldStart;
    /// <summary>
    /// LastUnlockMethod read once at construction. InitialMethod recognizes only "biometric", "pin"
    /// and "master".
    /// </summary>
    private readonly string _preferred;
    private bool _loaded;
    /// <summary>
    /// Set before TakeAutoBioAttempt is consulted, so this page never auto-prompts twice, even when
    /// the attempt is refused.
    /// </summary>
    private bool _bioAutoStarted;
    /// <summary>
    /// Filled lazily by AccentBrush.
    /// </summary>
    private SolidColorBrush? _accent;
    /// <summary>
    /// Shared transparent border brush for unselected method boxes.
    /// </summary>
    private static readonly SolidColorBrush Idle = new(Microsoft.UI.Colors.Transparent);

    public LockPage()
    {
        InitializeComponent();
        // Submits ride on the field's own custom events.
        MasterField.Edited += v =>
        {
            // Only non-empty input clears the error, so emptying the field keeps the last message
            // visible.
            if (v.Length > 0) _err = "";
            ApplyMode();
        };
        MasterField.EnterPressed += () => UnlockAsync();
        MasterField.SubmitPressed += () => UnlockAsync();
        PinField.Edited += v =>
        {
            if (v.Length > 0) _err = "";
            // Reaching the full PIN length submits without Enter. With a 6-digit PIN, the sixth
            // digit calls SubmitPin; shorter input only refreshes the view.
            if (v.Length == PinLen) SubmitPin(v); else ApplyMode();
        };
        PinField.EnterPressed += () => SubmitPin(PinField.Value);
        // A cold start counts only while AppState does not demand an explicit unlock choice.
        _coldStart = AppState.IsColdStartUnlock && !AppState.UnlockChoiceRequired;
        _preferred = SettingsStore.Current.LastUnlockMethod;
        // _coldStart and _preferred must be assigned before this call, because InitialMethod reads
        // both.
        _method = InitialMethod();
        ApplyMode();
        FocusSlot();
    }

    // The method last used wins at cold launch; every other launch opens on
    // the usual default.
    private string InitialMethod()
    {
        if (!_coldStart) return DefaultMethod();
        var wanted = _preferred switch
        {
            "biometric" => WantsHello() && Hello.State != Hello.Availability.Unavailable ? "hello" : null,
            "pin" => AppState.PinConfigured ? "pin" : null,
            "master" => "master",
            _ => null,
        };
        // Unusable preferences fall through to the default. Example: preferred "pin" with no PIN
        // configured gives null, then DefaultMethod returns "master".
        return wanted ?? DefaultMethod();
    }

    /// <summary>
    /// Hello is wanted only when enabled in settings and either quick unlock or a user file exists.
    /// </summary>
    private static bool WantsHello() => SettingsStore.Current.BiometricEnabled
        && (AppState.QuickUnlockAvailable || AppState.HasUserFile());

    /// <summary>
    /// Lengths outside 6 to 16 fall back to 6. Example: a stored 4 yields 6, while 8 yields 8.
    /// </summary>
    private static int PinLen { get { var n = AppState.PinLength; return n is >= 6 and <= 16 ? AppState.PinLength : 6; } }

    private string DefaultMethod() => !AppState.PinConfigured ? "master" : "pin";

    /// <summary>
    /// Queues ApplyMode on the page's dispatcher. The null-conditional makes this a no-op when no
    /// queue is attached.
    /// </summary>
    public void RefreshState() => DispatcherQueue?.TryEnqueue(ApplyMode);

    /// <summary>
    /// Stricter than InitialMethod's check: Hello must report itself available now, not merely be
    /// not unavailable.
    /// </summary>
    private static bool BioReady() => WantsHello() && Hello.Available();

    /// <summary>
    /// The method tiles are worth showing only when something besides the account password can be
    /// chosen.
    /// </summary>
    private bool HasChoice() => BioReady() || AppState.PinConfigured;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // _loaded gates MaybeStartColdBio, so an auto prompt never starts on a page that is not in
        // view.
        _loaded = true;
        // Reveals re-run ApplyMode and therefore MaybeStartColdBio; OnNavigatedFrom unsubscribes
        // this handler.
        MainWindow.Revealed += OnWindowRevealed;
        ApplyMode();
        // While Hello is still being probed, re-check once the probe settles.
        if (Hello.State == Hello.Availability.Probing && _coldStart && _preferred == "biometric") WaitHelloProbeAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        MainWindow.Revealed -= OnWindowRevealed;
        _loaded = false;
        base.OnNavigatedFrom(e);
    }

    private void OnWindowRevealed() => ApplyMode();

    private async Task WaitHelloProbeAsync()
    {
        // Polls at most 50 times at 100 ms, roughly five seconds, then re-applies the mode whether
        // or not probing finished.
        for (var i = 0; i < 50 && Hello.State == Hello.Availability.Probing; i++)
            await Task.Delay(100);
        ApplyMode();
    }

    private void MaybeStartColdBio()
    {
        // Only the first eligible call on a loaded cold-start page that prefers biometric gets
        // past these guards.
        if (_bioAutoStarted || !_loaded || !_coldStart || _preferred != "biometric") return;
        if (!MainWindow.WindowRevealed) return;
        if (_method != "hello" || !BioReady()) return;
        _bioAutoStarted = true;
        // A refused attempt leaves the user on the verifying slot without a prompt;
        // _bioAutoStarted blocks any retry from this page.
        if (!AppState.TakeAutoBioAttempt()) return;
        _ = StartAutoAsync();
    }

    // One pressed state; every switch dims the others so exactly one method
    // is active at a time.
    private void EnterMethod(string method)
    {
        _method = method;
        _gen++; // orphan any pending auto prompt for the old method
        ApplyMode();
        FocusSlot();
    }

    // A multi-account device keeps a custom name per code; the label should
    // match what the picker shows (falls back to AccountName).
    private static string CurrentAccountTitle()
    {
        var code = DataPaths.AccountCode;
        if (!string.IsNullOrWhiteSpace(code))
        {
            var stored = AccountRegistry.NameOf(code);
            // A stored name identical to the code counts as no custom name.
            if (!string.IsNullOrWhiteSpace(stored) && stored != code) return stored;
        }
        var name = SettingsStore.Current.AccountName;
        return name.Length > 0 ? name : "本地加密库";
    }

    private void ApplyMode()
    {
        SubTitle.Text = _showUsers ? "选择要进入的账户" : CurrentAccountTitle();
        // Unavailable methods are never offered: fall back to a live one.
        if (_method == "pin" && !AppState.PinConfigured) _method = "master";
        if (_method == "hello" && !BioReady())
        {
            // Still probing is not a failure: stay on hello until the probe
            // settles, or the cold-start auto-prompt would never get its shot.
            if (Hello.State != Hello.Availability.Probing || !WantsHello())
            {
                // The cold-start auto-prompt already explains a failure modal;
                // no second leftover inline message underneath the band.
                if (!_coldStart || _preferred != "biometric")
                    _err = Hello.LastError.Length > 0 ? Hello.LastError : "本机没有可用的 Windows Hello";
                // Example: Hello chosen, probing finished but unavailable, and no cold biometric
                // preference: the Hello error is shown and the method becomes "pin" if configured,
                // else "master".
                _method = DefaultMethod();
            }
        }

        // A rotated master password rules out biometric and PIN: force
        // master-only.
        var rotated = AppState.MasterRotatedLocked;
        // Even an explicit Hello or PIN choice is overridden while the rotation lock holds.
        if (rotated && _method != "master") _method = "master";
        var helloShown = BioReady() && !rotated;
        var pinShown = AppState.PinConfigured && !rotated;
        var showChoice = !_showUsers && HasChoice();
        // These calls compare against each element's current visibility, so they must run before
        // the Visibility assignments below.
        ClearHoverOnToggle(TilesPanel, HelloHover, showChoice);
        ClearHoverOnToggle(TilesPanel, PinHover, showChoice);
        ClearHoverOnToggle(TilesPanel, MasterHover, showChoice);
        ClearHoverOnToggle(HelloTile, HelloHover, helloShown);
        ClearHoverOnToggle(PinTile, PinHover, pinShown);
        HelloTile.Visibility = helloShown ? Visibility.Visible : Visibility.Collapsed;
        PinTile.Visibility = pinShown ? Visibility.Visible : Visibility.Collapsed;
        SlotPanel.Visibility = _showUsers ? Visibility.Collapsed : Visibility.Visible;
        TilesPanel.Visibility = showChoice ? Visibility.Visible : Visibility.Collapsed;
        UsersList.Visibility = _showUsers ? Visibility.Visible : Visibility.Collapsed;
        MasterField.Visibility = _method == "master" ? Visibility.Visible : Visibility.Collapsed;
        ForgotBtn.Visibility = _method == "master" && !rotated
            ? Visibility.Visible : Visibility.Collapsed;
        PinField.Visibility = _method == "pin" ? Visibility.Visible : Visibility.Collapsed;
        // The hello slot is only the "verifying" state; the system prompt is
        // the modal itself.
        HelloSlot.Visibility = _method == "hello" ? Visibility.Visible : Visibility.Collapsed;
        HelloCancel.Visibility = _method == "hello" ? Visibility.Visible : Visibility.Collapsed;
        HelloSlotText.Text = Hello.State == Hello.Availability.Probing
            ? "正在检测 Windows Hello…" : "正在通过 Windows Hello 验证…";
        Highlight(HelloBox, _method == "hello");
        Highlight(PinBox, _method == "pin");
        Highlight(MasterBox, _method == "master");
        // Entering the master method enters its typing mode.
        if (_method == "master" && !_masterEntered) EnterMasterMode();
        // A MaxLength of 0 is used when the PIN tile is hidden.
        PinField.MaxLength = pinShown ? PinLen : 0;
        ErrorText.Text = _err;
        ErrorText.Visibility = _err.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        var left = AppState.PinAttemptsLeft();
        // Example: with 2 attempts left on the PIN method the hint shows the count in error style;
        // with 3 left no hint appears.
        var pinAlert = _method == "pin" && left <= 2;
        // Arm order matters: an error suppresses PIN hints, and a busy state takes precedence over
        // the attempt count.
        SlotHint.Text = _method switch
        {
            "pin" when _err.Length > 0 => "",
            "pin" when AppState.Busy => "正在验证…",
            "pin" when pinAlert => $"还剩 {left} 次尝试机会",
            "master" when AppState.Busy => "正在验证…",
            _ => "",
        };
        // "还剩 N 次" uses the inline error strip's own red treatment.
        SlotHint.ClearValue(TextBlock.ForegroundProperty);
        SlotHint.Style = (Style)Application.Current.Resources[pinAlert ? "ErrorText" : "Hint"];
        SlotHint.Visibility = SlotHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The account switch link appears only when more than one registered account has local
        // data.
        var switchShown = !_showUsers
            && AccountRegistry.List().Count(a => AccountRegistry.HasLocalData(a.Code)) > 1;
        ClearHoverOnToggle(SwitchUser, SwitchHover, switchShown);
        SwitchUser.Visibility = switchShown ? Visibility.Visible : Visibility.Collapsed;
        // Runs last, so the cold auto-prompt sees the final _method after every fallback above.
        MaybeStartColdBio();
    }

    // A collapsed tile's pointer-exit never fires, which would strand its fade.
    private static void ClearHoverOnToggle(FrameworkElement owner, Microsoft.UI.Xaml.Controls.Border hover, bool shown)
    {
        // Resets the hover layer only when visibility is about to change. A visible tile becoming
        // collapsed gets opacity 0; an unchanged tile keeps its hover.
        if (shown != (owner.Visibility == Visibility.Visible)) hover.Opacity = 0;
    }

    private void OnSwitchAccount(object sender, RoutedEventArgs e)
    {
        _showUsers = true;
        RebuildUsers();
        ApplyMode();
    }

    private void RebuildUsers()
    {
        var rows = AccountRegistry.List().Where(a => AccountRegistry.HasLocalData(a.Code)).ToList();
        // Every card gets the same width, computed from the custom names of the listed accounts.
        var width = CardWidthFor(rows.Select(a => AccountRegistry.NameOf(a.Code)).ToList());
        var items = new System.Collections.Generic.List<AccountRow>();
        foreach (var row in rows)
            items.Add(new AccountRow { Code = row.Code, Label = AccountRegistry.NameOf(row.Code),
                Glyph = "\uE77B", Width = width });
        UsersList.ItemsSource = items;
    }

    // Measured once at the label's 14px size so every card gets the width of
    // the widest label.
    private static double CardWidthFor(System.Collections.Generic.IEnumerable<string> labels)
    {
        var maxText = 0.0;
        foreach (var label in labels)
        {
            var probe = new TextBlock { Text = label, FontSize = 14 };
            probe.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            maxText = Math.Max(maxText, probe.DesiredSize.Width);
        }
        // Fixed extra widths are added to the widest label width, rounded up.
        return Math.Ceiling(maxText) + 16 + 10 + 28 + 3 + 6;
    }

    private void OnUserCardClick(object sender, RoutedEventArgs e)
    {
        // Cards carry their account code in Tag; any other sender is ignored.
        if (sender is not Button { Tag: string code }) return;
        OnUserPicked(code);
    }

    private void OnUserPicked(string code)
    {
        // The current account: just close the picker (no self-switch).
        if (code == DataPaths.AccountCode)
        {
            _showUsers = false;
            // The list is rebuilt even when nothing switched, so the card labels are refreshed.
            RebuildUsers();
            ApplyMode();
            FocusSlot();
            return;
        }
        // When the switch fails, the picker stays open and the page state is left unchanged.
        if (!AppState.SwitchAccount(code)) return;
        // The new account starts clean: no error, its own default method, and empty input fields.
        _err = ""; _method = DefaultMethod(); _masterEntered = false;
        MasterField.Value = ""; PinField.Value = ""; _showUsers = false;
        RebuildUsers();
        ApplyMode();
        FocusSlot();
    }

    private void FocusSlot()
    {
        // The Hello method takes no focus, because the system prompt owns input.
        if (_method == "pin") PinField.FocusInput();
        else if (_method == "master") MasterField.FocusInput();
    }

    private void Highlight(Microsoft.UI.Xaml.Controls.Border box, bool on)
        => box.BorderBrush = on ? AccentBrush() : Idle;

    private void OnTileEnter(object sender, PointerRoutedEventArgs e) => SetTileHover(sender, 1);

    private void OnTileLeave(object sender, PointerRoutedEventArgs e) => SetTileHover(sender, 0);

    private static void SetTileHover(object sender, double opacity)
    {
        // The hover layer is the first child of the grid inside the tile's
        // content border.
        if (sender is Button { Content: Microsoft.UI.Xaml.Controls.Border box }
            && box.Child is Microsoft.UI.Xaml.Controls.Grid grid && grid.Children.Count > 0
            && grid.Children[0] is Microsoft.UI.Xaml.Controls.Border hover)
            hover.Opacity = opacity;
    }

    /// <summary>
    /// Resolved from theme resources on first use and reused afterwards.
    /// </summary>
    private SolidColorBrush AccentBrush() => _accent ??= ThemeRes.Solid("AccentFillColorDefaultBrush");

    private void EnterMasterMode() => _masterEntered = true;

    private async Task StartAutoAsync()
    {
        // Captured before the delay, so a method switch during the wait cancels this prompt.
        var gen = _gen;
        // Let the page commit first.
        await Task.Delay(600);
        if (gen != _gen || _method != "hello") return;
        // A watchdog drops back to the default method if the prompt never
        // takes over.
        _ = WatchAutoAsync(gen);
        // The watchdog runs alongside this call, and either one may end in a fallback.
        await RunHelloAsync();
    }

    private async Task WatchAutoAsync(int gen)
    {
        var waited = 0;
        // The loop waits at most 130 seconds, in 250 ms steps, while the prompt may still be up.
        while (waited < 130_000)
        {
            await Task.Delay(250);
            waited += 250;
            if (gen != _gen || _method != "hello") return;
            // Busy stays true while the modal owns the verdict; only bail if a
            // starter that never held Busy left the screen frozen long before
            // any real prompt could still be up.
            if (waited >= 8000 && !Hello.Busy) break;
        }
        // Reached by timeout or by the early break; checked again, since the user may have
        // switched methods in the meantime.
        if (gen != _gen || _method != "hello") return;
        _err = "等待系统验证超时，请手动选择解锁方式";
        EnterMethod(DefaultMethod());
    }

    // Shared by the cold-start auto prompt and the hello tile.
    private async Task RunHelloAsync()
    {
        // While Hello is already busy, a second request, from the tile or the auto-prompt, is
        // ignored.
        if (Hello.Busy) return;
        var (ok, message) = await Hello.VerifyAsync("解锁密码管家");
        if (!ok)
        {
            _err = message;
            EnterMethod(DefaultMethod());
            return;
        }
        // Hello only confirms the user; the vault itself opens with the device key.
        var dk = AppState.UnlockWithDeviceKey();
        if (dk.Ok)
        {
            SettingsStore.Update(s => s.LastUnlockMethod = "biometric");
            return;
        }
        _err = dk.Error.Length > 0 ? dk.Error : "本机密钥已失效，请用账户密码解锁";
        // Goes to the account password rather than DefaultMethod, so a configured PIN is not
        // offered after a device key failure.
        EnterMethod("master");
    }

    private async void OnHelloClick(object sender, RoutedEventArgs e)
    {
        _err = "";
        // The switch happens before awaiting, so the verifying slot shows while the system prompt
        // is up.
        EnterMethod("hello");
        await RunHelloAsync();
    }

    private void OnHelloCancel(object sender, RoutedEventArgs e)
    {
        _err = "";
        EnterMethod(DefaultMethod());
    }

    private void OnPinTileClick(object sender, RoutedEventArgs e)
    {
        _err = "";
        // Clears any leftover digits, so the next entry starts from empty and auto-submits at the
        // full length.
        PinField.Value = "";
        EnterMethod("pin");
    }

    private async Task SubmitPin(string pin)
    {
        // Disabling the field keeps further digits out while the attempt is verified.
        PinField.IsEnabled = false;
        var r = await AppState.UnlockPinAsync(pin);
        PinField.IsEnabled = true;
        // A successful PIN unlock leaves the page without touching LastUnlockMethod.
        if (r.Ok) return;
        PinField.Value = "";
        var left = AppState.PinAttemptsLeft();
        // Example: a wrong PIN with no NeedMaster flag and 2 attempts left shows the countdown
        // warning; with 5 left it shows the returned error or the plain wrong-PIN text.
        _err = r.NeedMaster ? r.Error.Length > 0 ? r.Error : "PIN 数据已失效，请用账户密码解锁"
            : left is >= 1 and <= 2 ? $"PIN 错误，还剩 {left} 次机会，超了就得销毁 PIN 重设"
            : r.Error.Length > 0 ? r.Error : "PIN 错误";
        // Set directly rather than through EnterMethod, so _gen is not bumped and focus does not
        // move.
        if (r.NeedMaster || !AppState.PinConfigured) _method = "master";
        ApplyMode();
    }

    private void OnMasterTileClick(object sender, RoutedEventArgs e)
    {
        _err = "";
        EnterMethod("master");
    }

    private async void OnForgotClick(object sender, RoutedEventArgs e)
    {
        var codeF = new TextBox { PlaceholderText = "52 位账户密钥", Style = (Style)Application.Current.Resources["Field"] };
        var newF = new SecretField();
        var confirmF = new SecretField();
        var err = new TextBlock { Style = (Style)Application.Current.Resources["ErrorText"], Visibility = Visibility.Collapsed };
        var strengthBar = new StrengthBar { Margin = new Thickness(0) };
        var hint = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        // Each edit re-runs the policy check; an empty value hides the hint but still updates the
        // bar.
        newF.Edited += v =>
        {
            strengthBar.Show(v);
            if (v.Length == 0) { hint.Visibility = Visibility.Collapsed; return; }
            var policyErr = PasswordStrength.PolicyError(v);
            hint.Text = policyErr ?? "强度达标";
            hint.Foreground = ThemeRes.Solid(policyErr == null ? "SuccessBrush" : "DangerBrush");
            hint.Visibility = Visibility.Visible;
        };
        var panel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13,
                    Text = "用账户密钥重设账户密码。密钥通过后旧密钥即刻作废，会给你一把新的。" },
                new TextBlock { Text = "账户密钥", Style = (Style)Application.Current.Resources["FieldLabel"] },
                codeF,
                new TextBlock { Text = "新账户密码", Style = (Style)Application.Current.Resources["FieldLabel"] },
                newF,
                strengthBar,
                hint,
                new TextBlock { Text = "确认新账户密码", Style = (Style)Application.Current.Resources["FieldLabel"] },
                confirmF,
                err
            }
        };
        var dlg = new ContentDialog { Title = "用账户密钥重设密码", Content = panel,
            PrimaryButtonText = "重设密码", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot };
        // Stops a second submit, from the button or from Enter in the confirm field, while a reset
        // is running.
        var busy = false;
        async Task SubmitAsync()
        {
            if (busy) return;
            var policyErr = PasswordStrength.PolicyError(newF.Value);
            // Policy and match checks run before any reset is attempted.
            if (policyErr != null) { ShowErr(policyErr); return; }
            if (newF.Value != confirmF.Value) { ShowErr("两次输入的账户密码不一致"); return; }
            busy = true;
            dlg.PrimaryButtonText = "正在重置…";
            var error = await AppState.ResetMasterWithRecoveryAsync(codeF.Text, newF.Value);
            busy = false;
            dlg.PrimaryButtonText = "重设密码";
            // A null result means success; only then does the dialog close.
            if (error == null) dlg.Hide();
            else ShowErr(error);
        }
        void ShowErr(string m) { err.Text = m; err.Visibility = Visibility.Visible; }
        // Cancelling the default close keeps the dialog open, so SubmitAsync alone decides when it
        // hides.
        dlg.PrimaryButtonClick += (snd, args) => { args.Cancel = true; _ = SubmitAsync(); };
        confirmF.EnterPressed += () => SubmitAsync();
        await DialogTracker.ShowTrackedAsync(dlg);
    }

    private async Task UnlockAsync()
    {
        // Empty input or a busy AppState leaves the call with no effect.
        if (AppState.Busy || MasterField.Value.Length == 0) return;
        _err = "";
        // Clears the previous error from view before the attempt.
        ApplyMode();
        var r = await AppState.UnlockMasterAsync(MasterField.Value);
        // Only a successful password unlock records "master" for the next cold launch.
        if (r.Ok) SettingsStore.Update(s => s.LastUnlockMethod = "master");
        else _err = r.Error.Length > 0 ? r.Error : "账户密码错误";
        ApplyMode();
    }
}
