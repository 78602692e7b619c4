/*
 * Runs the setup wizard as one page that shows a single step view at a time and slides between
 * views. Handlers and async work change private flags and _step, then call Render. Render fills
 * the current step's controls, and ShowStep compares _step with _shown to choose between a forward
 * slide, a backward slide, or simply collapsing the other views. In first-run mode the order
 * follows the Step enum, and the login branch skips Recovery. With the "account" navigation
 * parameter the order follows _plan, which is built from AppState. Each flow ends through
 * AppState.FinishSetupFlow or AppState.FinishAccountSetup, and the page never navigates away by
 * itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using RalriNor.Core.State;
using RalriNor.Win.Controls;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Pages;

/// <summary>
/// 首次安装向导：欢迎 → 网盘 → 账户 → 助记码 → PIN → Windows Hello。
///   "创建账户" 新建一个账户。
///   "登录" 用 8 位账户代码接入网盘里已有的账户。
/// 一屏只做一步。
/// </summary>
public sealed partial class SetupPage : Page, IStateAware, IPopInner
{
    /// <summary>
    /// Enum order matters: ShowStep compares values to pick the slide direction, and OobeStepNo
    /// casts them to numbers (Welcome=0 through Hello=5), so reordering changes both.
    /// </summary>
    enum Step { Welcome, Dav, Account, Recovery, Pin, Hello }
    /// <summary>
    /// The step the wizard is logically on. Render may force it to Recovery, and it runs ahead of
    /// _shown until ShowStep catches up.
    /// </summary>
    Step _step;
    /// <summary>
    /// Picks the login view over the create view at the Account step, drops one step from the
    /// header count, and makes the WebDAV scan require existing accounts.
    /// </summary>
    bool _loginMode;
    /// <summary>
    /// When set, SubmitAsync clears any saved cloud configuration before registering; OnDavNext
    /// clears this flag again once a WebDAV connection is chosen.
    /// </summary>
    bool _localAccount;
    bool _davBusy;
    bool _loginBusy;
    /// <summary>
    /// Set by AbandonLogin so that JoinAsync discards whatever its background Join returns;
    /// JoinAsync clears it when it starts and after it has acted on it.
    /// </summary>
    bool _loginAbandoned;
    /// <summary>
    /// Makes PrefillDav run once per page instance, so a field the user has cleared is not filled
    /// again on the next keystroke.
    /// </summary>
    bool _davPrefilled;
    /// <summary>
    /// Once true, Render stops forcing the Recovery step even while AppState still holds a pending
    /// recovery code.
    /// </summary>
    bool _recoverySeen;
    /// <summary>
    /// Kept so that a second copy click can stop the earlier reset timer before it fires.
    /// </summary>
    DispatcherTimer? _copyReset;
    /// <summary>
    /// Replaced on each successful WebDAV scan and emptied when the page is re-entered for first
    /// run.
    /// </summary>
    List<KeyValuePair<string, string>> _accounts = new();
    bool _pinBusy;
    bool _helloBusy;
    /// <summary>
    /// An empty string hides the tip under the Hello button and gives it the hint style.
    /// </summary>
    string _helloError = "";
    // 在已有账户上接着走助记码 / PIN / Hello 这些分步
    bool _accountSetup;
    // 这种情况下要走哪几步——不一定三件都要走一遍
    List<Step> _plan = new();

    /// <summary>
    /// Distance in layout units: the entering view starts this far off and the exiting view travels
    /// this far during a slide.
    /// </summary>
    const double SlideOffset = 84;

    public SetupPage()
    {
        InitializeComponent();
        // Started without awaiting, so the constructor carries on immediately.
        Hello.ProbeAsync();
        // 已经建过账户却退出来的人：助记码必须还能看到——那是他忘记所有东西之后唯一的办法
        if (AppState.PendingRecoveryCode.Length > 0) _step = Step.Recovery;
        // 启动参数直接定到某一步——维护工具，不是给人用的入口
        ApplyOobeShortcut();
        _shown = _step;                 // 初始这一屏不走动画
        // The logo is loaded fire-and-forget and appears whenever the file has been read.
        _ = LoadLogoAsync();
        Render();
    }

    /// <summary>--oobe 网盘|创建|登录　直接落到那一步</summary>
    void ApplyOobeShortcut()
    {
        // An empty or unknown value matches no case and leaves _step as it was set before the
        // call.
        switch (CommandLine.Oobe)
        {
            case "网盘": _step = Step.Dav; break;
            case "创建": _step = Step.Account; _loginMode = false; break;
            case "登录": _step = Step.Account; _loginMode = true; break;
            // 本机账户以及后面的分步
            case "本地": _step = Step.Account; _loginMode = false; _localAccount = true; break;
            case "账户密钥": _step = Step.Recovery; break;
            // Jumping straight to PIN or Hello marks recovery as seen so that Render does not pull
            // the wizard back to the recovery screen.
            case "PIN": _step = Step.Pin; _recoverySeen = true; break;
            case "Hello": _step = Step.Hello; _recoverySeen = true; break;
        }
    }

    /// <summary>
    /// Queued on the page's dispatcher so a state change raised off the UI thread still renders on
    /// it; does nothing while the page has no dispatcher.
    /// </summary>
    public void RefreshState() => DispatcherQueue?.TryEnqueue(Render);

    /// <summary>
    /// 参数是 "account"：在已经建好账户之后把 PIN / 快速解锁 / 助记码这些分步走完。
    /// 不传参数就是安装之后的第一次见面，从头来。
    /// </summary>
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The "account" parameter switches to plan mode: the plan is computed once, its first step
        // is shown without animation, and the first-run reset below is skipped.
        if (e.Parameter is string p && p == "account")
        {
            _accountSetup = true;
            _recoverySeen = true;
            _plan = AccountPlan();      // ← 路线图必须和你能走的路线一致
            // AccountPlan falls back to Pin, so _plan always has a first element.
            _step = _plan[0];
            _shown = _step;
            Render();
            return;
        }

        // 回到首次安装的入口（退出当前账户之后）：必须把上一轮留下的全部状态抹掉，
        // 否则上次填到一半的 WebDAV 地址、密码、创建/登录的选择都会原样出现
        _accountSetup = false;
        _plan = new();
        _recoverySeen = false;
        _loginMode = false;
        _localAccount = false;
        _accounts = new();
        _davBusy = false;
        _loginBusy = false;
        _loginAbandoned = false;
        // A recovery code still pending from an earlier run takes precedence over Welcome, and a
        // command-line shortcut can still override both.
        _step = AppState.PendingRecoveryCode.Length > 0 ? Step.Recovery : Step.Welcome;
        ApplyOobeShortcut();
        _shown = _step;
        Render();
    }

    /// <summary>这台设备上已有的账户结下来之后还要走的分步。</summary>
    List<Step> AccountPlan()
    {
        // Example: with a recovery code pending, a PIN already set and Hello eligible, the plan is
        // Recovery then Hello, and the header reads 1 of 2 and then 2 of 2.
        var plan = new List<Step>();
        if (AppState.PendingRecoveryForSetup().Length > 0) plan.Add(Step.Recovery);
        if (!AppState.PinConfigured) plan.Add(Step.Pin);
        // BiometricEligible is an optional delegate, and a null delegate counts as not eligible.
        if (AppState.BiometricEligible?.Invoke() == true) plan.Add(Step.Hello);
        if (plan.Count == 0) plan.Add(Step.Pin);     // 所有分步已经做过了——至少让他把 PIN 处理掉
        return plan;
    }

    // ---- 分步口径 ------------------------------------------------

    // 硬件不支持就不出那一屏，总数要跟着少一格
    int OobeStepTotal() => (_loginMode ? 3 : 4) + (AppState.BiometricEligible?.Invoke() == true ? 1 : 0);

    // 欢迎屏上不标（它自己是问路），只有真正往前走才从「网盘」开始数
    int OobeStepNo()
    {
        // Create mode uses the enum value as is: Dav 1, Account 2, Recovery 3, Pin 4, Hello 5, out
        // of 5 when Hello is eligible. Login mode shifts Pin to 3 and Hello to 4, out of 4.
        int n = (int)_step;
        if (_loginMode && (_step == Step.Pin || _step == Step.Hello)) n -= 1;   // 登录模式没有「助记码」那一页
        return n;
    }

    // 登录之后的分步不能用 OobeStepNo——它按「安装向导 0..5」算，拿去标「装到第 4 步」
    int AccountStepNo()
    {
        // Steps are numbered from 1 in plan order. A step missing from _plan (index -1) is shown
        // as 1 rather than 0.
        int pos = _plan.IndexOf(_step);
        return pos >= 0 ? pos + 1 : 1;
    }

    async System.Threading.Tasks.Task LoadLogoAsync()
    {
        try
        {
            // Read from the Assets folder beside the executable. Any failure to open or decode is
            // swallowed and the welcome logo stays empty.
            string path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
            using var fs = System.IO.File.OpenRead(path);
            var bmp = new BitmapImage();
            // BitmapImage takes a WinRT random-access stream, so the file stream is wrapped before
            // decoding.
            await bmp.SetSourceAsync(fs.AsRandomAccessStream());
            WelcomeLogo.Source = bmp;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Every state change ends here. It first enforces the recovery rule, then updates the header
    /// and the current step's controls, then hands visibility to ShowStep, and finally asks the
    /// root window, if there is one, to refresh its back button.
    /// </summary>
    void Render()
    {
        // 助记码还没确认看过，就一定停在助记码这一屏
        if (!_recoverySeen && AppState.PendingRecoveryCode.Length > 0) _step = Step.Recovery;
        Header.Visibility = _step == Step.Welcome ? Visibility.Collapsed : Visibility.Visible;
        // Plan mode numbers by position in _plan and first-run mode by the enum value; on Welcome
        // the header is collapsed anyway.
        Header.Step = _accountSetup ? AccountStepNo() : OobeStepNo();
        // Math.Max keeps the total at least 1 even if _plan were empty.
        Header.Total = _accountSetup ? Math.Max(_plan.Count, 1) : OobeStepTotal();
        // 标题栏上的「后退」按钮：只在已有账户上接着走时出现
        Header.HasBack = _accountSetup;
        switch (_step)
        {
            case Step.Welcome: RenderWelcome(); break;
            case Step.Dav: RenderDav(); break;
            case Step.Account: if (_loginMode) RenderLogin(); else RenderCreate(); break;
            case Step.Recovery: RenderRecovery(); break;
            case Step.Pin: RenderPin(); break;
            case Step.Hello: RenderHello(); break;
        }
        ShowStep();
        App.Root?.RefreshBack();
    }

    // ---- 分步之间怎么走 -------------------------------------------
    //
    // 左右推动。要记住上一次真正亮着的是哪一屏（_shown），
    // 两屏同时上场：进入屏滑入并淡入，退出屏滑出并淡出，结束后再把退出屏藏起来。
    //
    // 退出淡得比进入快（见 ExitMs），两屏几乎从不同时清楚可见。

    int _animSeq;                           // 防止动画没播完又来了一次：旧的结束事件不能把刚显示的屏藏掉

    Step _shown;                            // 现在亮着的是哪一屏——这才是判断「往前还是往后」的依据

    // 体验开关：--slow-mo 整体慢下来
    static int EnterMs => CommandLine.SlowMo ? 1320 : 220;
    /// <summary>
    /// Exit is shorter than entry, so the old view fades out before the new one is fully visible.
    /// </summary>
    static int ExitMs => CommandLine.SlowMo ? 960 : 160;

    /// <summary>
    /// Account appears twice, once for the create view and once for the login view, so ShowStep can
    /// collapse whichever of the two is not current.
    /// </summary>
    IEnumerable<(Step s, FrameworkElement v)> AllViews()
    {
        yield return (Step.Welcome, WelcomeView);
        yield return (Step.Dav, DavView);
        yield return (Step.Account, CreateView);
        yield return (Step.Account, LoginView);
        yield return (Step.Recovery, RecoveryView);
        yield return (Step.Pin, PinView);
        yield return (Step.Hello, HelloView);
    }

    /// <summary>
    /// Account resolves through the current _loginMode, so switching modes while on Account changes
    /// the view without changing the step.
    /// </summary>
    FrameworkElement ViewOf(Step s) => s switch
    {
        Step.Dav => DavView,
        Step.Account => _loginMode ? LoginView : CreateView,
        Step.Recovery => RecoveryView,
        Step.Pin => PinView,
        Step.Hello => HelloView,
        _ => WelcomeView,
    };

    FrameworkElement? _exiting;              // 现在正在播退出动画的那一屏（它已经不是「亮着的」那一屏了）

    void ShowStep()
    {
        var cur = ViewOf(_step);
        // prev is resolved with the current _loginMode, so when _shown is Account it returns the
        // view for today's mode.
        var prev = ViewOf(_shown);
        // The same view on both sides means the step did not change, so only visibility is tidied
        // up and nothing is animated.
        if (prev == cur)
        {
            // 不是换屏（比如只是刷新按钮状态），不动画。
            // 其余所有屏在这里统一收口，不再依赖逐个 case 记得藏谁。
            foreach (var (_, el) in AllViews())
                if (el != cur && el != _exiting) el.Visibility = Visibility.Collapsed;
            cur.Visibility = Visibility.Visible;
            return;
        }

        // Direction follows enum order: Dav to Account is forward, and Account back to Dav is
        // backward.
        bool forward = _step > _shown;
        _shown = _step;
        PlaySlide(prev, cur, forward);
    }

    void PlaySlide(FrameworkElement from, FrameworkElement to, bool forward)
    {
        // Each slide takes a fresh sequence number, and its Completed handler acts only if no
        // newer slide has started since.
        int seq = ++_animSeq;
        int dir = forward ? 1 : -1;                 // 往前：下一屏从右边进 / 本屏从左边推走
        // Shift attaches a TranslateTransform when the view lacks one, so both views can be moved
        // on X.
        var inT = Shift(to); var outT = Shift(from);

        to.Visibility = Visibility.Visible;
        to.Opacity = 0;
        // Forward starts the entering view at +84 and backward at -84; it then slides to 0.
        inT.X = dir * SlideOffset;
        // from 先保持可见，下面交给 Storyboard 淡出
        from.Visibility = Visibility.Visible;
        // Recording the exiting view stops ShowStep's collapse loop from hiding it in the middle
        // of its fade.
        _exiting = from;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        OobeLog($"→ {from.Name} → {to.Name} {(forward ? "前进" : "返回")} dx={dir * SlideOffset} in={EnterMs} out={ExitMs}");
        var sb = new Storyboard();
        // One storyboard runs both halves. The entering view eases out from the offset to 0 and
        // fades in over EnterMs. The exiting view eases in from 0 to the opposite offset and fades
        // from its current opacity to 0 over ExitMs, so an interrupted fade continues from where
        // it stopped.
        sb.Children.Add(Fade(inT, "X", dir * SlideOffset, 0, EnterMs, EasingMode.EaseOut));
        sb.Children.Add(Fade(to, "Opacity", 0, 1, EnterMs, EasingMode.EaseOut));
        sb.Children.Add(Fade(outT, "X", 0, -dir * SlideOffset, ExitMs, EasingMode.EaseIn));
        sb.Children.Add(Fade(from, "Opacity", from.Opacity, 0, ExitMs, EasingMode.EaseIn));
        sb.Completed += (_, _) =>
        {
            OobeLog($"   ← 结束 {from.Name} → {to.Name} 实际={sw.ElapsedMilliseconds}ms");
            // 期间若又发生了切换（_animSeq 变了），这里的「from」已经不是该藏的那一屏
            if (seq != _animSeq) return;
            from.Visibility = Visibility.Collapsed;
            // Opacity 1 and X 0 are restored on both views. Stop then drops the animated values,
            // so these local values take effect for the next slide.
            ResetLook(from); ResetLook(to);
            sb.Stop();
            _exiting = null;
        };
        sb.Begin();
    }

    /// <summary>装机过程中每一步做了什么。--nav-log 才写。</summary>
    static void OobeLog(string line)
    {
        // Logging is off when no --nav-log path was given, and a failed write is ignored so that
        // logging cannot interrupt the wizard.
        if (CommandLine.NavLog.Length == 0) return;
        try { System.IO.File.AppendAllText(CommandLine.NavLog, "[oobe] " + line + Environment.NewLine); }
        catch (Exception) { }
    }

    /// <summary>
    /// Builds one cubic-eased DoubleAnimation on a property path; it is used for both the X
    /// translation and the Opacity animations.
    /// </summary>
    static DoubleAnimation Fade(DependencyObject target, string prop, double from, double to, int ms, EasingMode mode)
    {
        var a = new DoubleAnimation { From = from, To = to, Duration = new Duration(TimeSpan.FromMilliseconds(ms)),
            EasingFunction = new CubicEase { EasingMode = mode } };
        Storyboard.SetTarget(a, target); Storyboard.SetTargetProperty(a, prop);
        return a;
    }

    /// <summary>
    /// Reuses an existing TranslateTransform; any other kind of RenderTransform on the element is
    /// replaced by a new TranslateTransform.
    /// </summary>
    static TranslateTransform Shift(FrameworkElement el)
        => el.RenderTransform is TranslateTransform t ? t : (TranslateTransform)(el.RenderTransform = new TranslateTransform());

    /// <summary>
    /// Puts a view back to full opacity and zero offset after a slide.
    /// </summary>
    static void ResetLook(FrameworkElement el)
    {
        el.Opacity = 1;
        if (el.RenderTransform is TranslateTransform t) t.X = 0;
    }

    void OnStepBack()
    {
        // 在已有账户上接着走：返回就是锁回去
        if (_accountSetup) { AppState.Lock(); return; }
        // Back from PIN or Hello, or from anywhere in plan mode, calls AppState.Lock instead of
        // moving to an earlier step.
        if (_step == Step.Pin || _step == Step.Hello) { AppState.Lock(); return; }
        // 登录中放弃：让后台那次请求作废，不能等它偷偷把账户建好了
        if (_step == Step.Account && _loginMode && _loginBusy) AbandonLogin();
        // Account goes back to Dav, and Dav back to Welcome. On Welcome or Recovery the step stays
        // put and the page only re-renders.
        if (_step == Step.Account) _step = Step.Dav;
        else if (_step == Step.Dav) _step = Step.Welcome;
        Render();
    }

    /// <summary>
    /// In first-run mode Welcome and Recovery are excluded, which matches OnStepBack having no
    /// earlier step for either of them.
    /// </summary>
    public bool CanPop => _accountSetup || _step == Step.Dav || _step == Step.Account
                              || _step == Step.Pin || _step == Step.Hello;
    public void PopInner() => OnStepBack();

    // ---- 第一步：二选一 --------------------------------------------
    // 在这里选清楚「创建」还是「登录」，整个装机都顺着这条线走。

    void OnWelcomeCreate(object sender, RoutedEventArgs e)
    {
        // Clearing _localAccount undoes an earlier "create locally" choice once the user starts
        // again from Welcome.
        _loginMode = false;
        _localAccount = false;
        _step = Step.Dav;
        Render();
    }

    void OnWelcomeLogin(object sender, RoutedEventArgs e)
    {
        _loginMode = true;
        _localAccount = false;
        _step = Step.Dav;
        Render();
    }

    // 欢迎页上的账户列表——已经用过这套程序的人，进来一眼就能切到自己的账户
    void RenderWelcome()
    {
        // Rows are rebuilt from scratch on every render.
        WelcomeAccountList.Children.Clear();
        var list = RalriNor.Core.Storage.AccountRegistry.List();
        if (list.Count == 0) { WelcomeAccounts.Visibility = Visibility.Collapsed; return; }
        WelcomeAccounts.Visibility = Visibility.Visible;

        // 只列这台机器上有本地数据的
        foreach (var a in list)
        {
            string code = a.Code;
            // Accounts with no local data on this device get no row.
            if (!RalriNor.Core.Storage.AccountRegistry.HasLocalData(code)) continue;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(new TextBlock { Text = RalriNor.Core.Storage.AccountRegistry.NameOf(code), FontSize = 14, FontWeight = FontWeights.SemiBold });
            var codeText = new TextBlock { Text = code, FontSize = 11 };
            if (Application.Current.Resources.TryGetValue("Hint", out var h)) codeText.Style = (Style)h;
            row.Children.Add(codeText);
            // The account code rides in Tag, so one shared click handler knows which account to
            // switch to.
            var btn = new Button { Content = row, Tag = code, Height = 40, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center };
            btn.Click += OnWelcomeSwitchAccount;
            WelcomeAccountList.Children.Add(btn);
        }
    }

    void OnWelcomeSwitchAccount(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag is a string triggers a switch.
        if (sender is Button { Tag: string code }) AppState.SwitchAccount(code);
    }

    // ---- 第二步：网盘 / 本机 ----------------------------------------
    // 主路径是填一个网盘；也可以退到本机建账户。

    void RenderDav()
    {
        PrefillDav();                 // 重新安装时把原来的网盘连接信息补回来
        DavSubtitle.Text = _loginMode ? "接下来登录已有账户" : "接下来创建账户";
        DavNextBtn.Content = _davBusy ? "连接中…" : "下一步";
        bool http = DavUrl.Text.TrimStart().StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        DavInsecurePart.Visibility = http ? Visibility.Visible : Visibility.Collapsed;
        WebdavTgInsecure.IsOn = SettingsStore.Current.AllowInsecureWebdav;
        // With an http URL, Next stays disabled until plaintext is allowed; OnDavNext checks the
        // same condition and shows a message instead of continuing.
        bool blocked = http && !SettingsStore.Current.AllowInsecureWebdav;
        DavNextBtn.IsEnabled = !_davBusy && !blocked &&
            DavUrl.Text.Trim().Length > 0 && DavUser.Text.Trim().Length > 0 && DavPass.Value.Length > 0;
    }

    /// <summary>
    /// Runs on every keystroke, so the Next button tracks the fields live.
    /// </summary>
    void OnWebdavFieldChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e) => RenderDav();

    /// <summary>重新安装时，把填过的网盘连接信息补回来。</summary>
    void PrefillDav()
    {
        if (_davPrefilled) return; _davPrefilled = true;
        // A null read or a failed parse leaves the fields unchanged.
        var json = RalriNor.Core.Storage.Files.ReadText(RalriNor.Core.Storage.DataPaths.PrefillFile);
        if (json == null) return;
        var s = RalriNor.Core.Json.Parse<RalriNor.Core.State.Settings>(json);
        if (s == null) return;
        // Only empty fields are filled, so text the user has already typed is kept.
        if (string.IsNullOrWhiteSpace(DavUrl.Text) && !string.IsNullOrWhiteSpace(s.WebdavUrl)) DavUrl.Text = s.WebdavUrl;
        if (string.IsNullOrWhiteSpace(DavUser.Text) && !string.IsNullOrWhiteSpace(s.WebdavUser)) DavUser.Text = s.WebdavUser;
        // 密码不回填——他重输一次
    }

    void OnWebdavPassEdited(string _) => RenderDav();

    void OnWebdavInsecureToggled(bool on)
    {
        // The setting is saved at once, and the re-render recomputes whether Next is blocked.
        SettingsStore.Update(s => s.AllowInsecureWebdav = on);
        RenderDav();
    }

    /// <summary>
    /// Saves the credentials first, then scans the share on a worker thread. A thrown exception
    /// becomes the shown message. Login needs at least one account to be found, while creation
    /// proceeds with any result, and a null result is treated as an empty list.
    /// </summary>
    async void OnDavNext(object sender, RoutedEventArgs e)
    {
        // Guards against a second click while a scan is still running.
        if (_davBusy) return;
        string url = DavUrl.Text.Trim(), user = DavUser.Text.Trim(), pass = DavPass.Value;
        if (url.Length == 0 || user.Length == 0 || pass.Length == 0) return;
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !SettingsStore.Current.AllowInsecureWebdav)
        {
            SetDavMsg("地址是 http://：先打开下方「允许明文连接」，否则程序不会发出任何数据");
            return;
        }
        // 填了新的连接信息就 **必须** 当次使用——不能再回退到旧的网盘配置
        RalriNor.Core.Sync.WebdavJoin.SaveCredentials(url, user, pass);
        _localAccount = false;                          // 改走网盘
        // Set before the await so that Render shows the connecting text and disables Next; it is
        // cleared after the scan returns or throws.
        _davBusy = true;
        SetDavMsg("");
        RenderDav();
        List<KeyValuePair<string, string>>? found = null;
        string? fail = null;
        // Task.Run keeps the blocking scan off the UI thread.
        try { found = await System.Threading.Tasks.Task.Run(() => RalriNor.Core.Sync.WebdavJoin.ScanAccounts()); }
        catch (Exception ex) { fail = ex.Message; }
        _davBusy = false;
        // An exception whose message is blank or whitespace falls back to the generic connection
        // message.
        if (fail != null) { SetDavMsg(fail.Trim().Length > 0 ? fail : "连不上网盘，请检查地址、账号和网盘密码。"); RenderDav(); return; }
        // 登录的人：网盘里没有账户就别往下带——否则叫他敲一个并不存在的账户代码。
        // 创建的人没有这个限制（那时候还根本不存在任何账户）
        if (_loginMode && (found == null || found.Count == 0))
        {
            SetDavMsg("这个网盘里还没有账户，先回上一步改成「创建账户」");
            RenderDav();
            return;
        }
        _accounts = found ?? new List<KeyValuePair<string, string>>();
        SetDavMsg("");
        _step = Step.Account;
        Render();
    }

    void SetDavMsg(string text)
    {
        DavMsg.Text = text;
        DavMsg.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Skips the WebDAV scan entirely, and _localAccount makes SubmitAsync forget any cloud
    /// configuration before registering.
    /// </summary>
    void OnCreateLocal(object sender, RoutedEventArgs e)
    {
        _localAccount = true;
        _loginMode = false;              // 本机建账户，不是「改连网盘」
        SetDavMsg("");
        _step = Step.Account;
        Render();
        // Focus is set after Render, once the create view is visible.
        Account.Focus(FocusState.Programmatic);
    }

    // ---- 新建账户 ----------------------------------------------------

    void OnAccountChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e) => RenderCreate();
    void OnSecretEdited(string _) => RenderCreate();
    /// <summary>
    /// Enter in a password box submits only while the create form is the current view.
    /// </summary>
    void OnSecretEnter() { if (_step == Step.Account && !_loginMode) _ = SubmitAsync(); }

    /// <summary>
    /// Uses the same rules as the checklist in RenderCreate, and also needs a non-blank account
    /// name and a matching confirmation. Example: "abcdefg1" has only lowercase and digits, so
    /// classes is 2 and it fails; "Abcdefg1" reaches 3 classes but must still rate GOOD or better.
    /// </summary>
    bool FormOk()
    {
        string p = Master.Value;
        // Counts how many of the four character classes occur: lowercase, uppercase, digit, and
        // anything else.
        int classes = new[] { p.Any(char.IsLower), p.Any(char.IsUpper), p.Any(char.IsDigit),
                              p.Any(c => !char.IsLetterOrDigit(c)) }.Count(x => x);
        return Account.Text.Trim().Length > 0
            && p.Length >= 8 && classes >= 3 && PasswordStrength.Of(p) >= Strength.GOOD
            && p == Confirm.Value;
    }

    void RenderCreate()
    {
        string p = Master.Value, c = Confirm.Value;
        MasterStrength.Show(p);
        // The requirement checklist appears only after the first character is typed.
        Reqs.Visibility = p.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        SetReq(ReqLongIcon, ReqLongText, p.Length >= 8);
        int classes = new[] { p.Any(char.IsLower), p.Any(char.IsUpper), p.Any(char.IsDigit),
                              p.Any(x => !char.IsLetterOrDigit(x)) }.Count(x => x);
        SetReq(ReqMixIcon, ReqMixText, classes >= 3);
        SetReq(ReqStrongIcon, ReqStrongText, p.Length > 0 && PasswordStrength.Of(p) >= Strength.GOOD);
        ConfirmRow.Visibility = c.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        SetReq(ConfirmIcon, ConfirmText, p == c);
        ConfirmText.Text = p == c ? "两次一致" : "两次不一致";
        SubmitBtn.Content = AppState.Busy ? "正在加密建档…" : "创建并继续";
        // Disabled while AppState is busy, so a second registration cannot start in the middle of
        // one.
        SubmitBtn.IsEnabled = FormOk() && !AppState.Busy;
    }

    void SetReq(FontIcon icon, TextBlock text, bool met)
    {
        icon.Glyph = met ? "\uE73E" : "\uE711";
        var b = ThemeRes.Solid(met ? "SuccessBrush" : "DangerBrush");
        icon.Foreground = b;
        text.Foreground = b;
    }

    async void OnSubmit(object sender, RoutedEventArgs e) => await SubmitAsync();

    async System.Threading.Tasks.Task SubmitAsync()
    {
        // Checks the form again because Enter reaches this method without going through the
        // button's enabled state.
        if (!FormOk() || AppState.Busy) return;
        FormError.Visibility = Visibility.Collapsed;
        RenderCreate();                                 // 按钮文案切到「正在加密…」
        // 本机建账户：这台设备若之前配过网盘，这里一定要把那份网盘配置忘掉
        if (_localAccount) RalriNor.Core.Sync.AccountMigrate.ForgetCloudConfig();
        var r = await AppState.RegisterUserAsync(Account.Text.Trim(), Master.Value);
        // 助记码出下来了就一定要让他看到
        if (r.Ok && AppState.PendingRecoveryCode.Length > 0) _step = Step.Recovery;
        else if (!r.Ok)
        {
            FormError.Text = r.Error.Length > 0 ? r.Error : "创建失败，请重试";
            FormError.Visibility = Visibility.Visible;
        }
        // On success with no pending recovery code, the step is left unchanged here and Render
        // just refreshes the form.
        Render();
    }

    // ---- 登录 --------------------------------------------------------

    void OnLoginCodeEdited(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e) => RenderLogin();

    void RenderLogin()
    {
        string c = LoginCode.Text.Trim();
        LoginBtn.Content = _loginBusy ? "登录中…" : "登录";
        // Only a non-empty code is needed to enable the button; the digit and length check happens
        // in JoinAsync.
        LoginBtn.IsEnabled = !_loginBusy && LoginMaster.Value.Length > 0 && c.Length > 0;
        // The cancel button exists only while a join is running.
        LoginCancelBtn.Visibility = _loginBusy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>登录请求还在网盘那边等着的时候退出/换账户：让后台那次请求作废，不要偷偷把账户建好了。</summary>
    void AbandonLogin()
    {
        // Does nothing unless a join is in progress, so calling it from OnStepBack or
        // OnLoginCancel while idle has no effect.
        if (!_loginBusy) return;
        _loginAbandoned = true;
        RalriNor.Core.Sync.WebdavJoin.CancelJoin();
    }

    /// <summary>请求还在网盘那边等着的时候，让他有路走——只留「开始」按钮等于困住了他。</summary>
    void OnLoginCancel(object sender, RoutedEventArgs e)
    {
        AbandonLogin();
        // Returns to Dav at once. The pending JoinAsync still completes later, but it only
        // re-renders the login button.
        _step = Step.Dav;
        Render();
    }

    void OnLoginMasterEdited(string _) => RenderLogin();
    void OnLoginEnter() { if (_step == Step.Account && _loginMode) _ = JoinAsync(); }

    async void OnLoginSubmit(object sender, RoutedEventArgs e) => await JoinAsync();

    async System.Threading.Tasks.Task JoinAsync()
    {
        if (_loginBusy || LoginMaster.Value.Length == 0) return;
        string code = LoginCode.Text.Trim();
        // The code must be exactly AccountCode.Len characters, all digits; for example "1234567a"
        // is rejected before any network call.
        if (code.Length != AccountCode.Len || !code.All(char.IsDigit))
        {
            LoginError.Text = "账户代码是 8 位数字";
            LoginError.Visibility = Visibility.Visible;
            return;
        }
        _loginBusy = true;
        _loginAbandoned = false;
        LoginError.Visibility = Visibility.Collapsed;
        RenderLogin();
        // The password is read on the UI thread before Task.Run, so the worker never touches the
        // control.
        string master = LoginMaster.Value;
        // A null result is treated as success, and any other string is shown as the error.
        string err = await System.Threading.Tasks.Task.Run(() => RalriNor.Core.Sync.WebdavJoin.Join(master, code, true));
        _loginBusy = false;
        // After a cancel, the result is thrown away even if the join succeeded or failed; only the
        // login button is re-rendered, nothing further is shown or navigated.
        if (_loginAbandoned) { _loginAbandoned = false; RenderLogin(); return; }   // 用户自己退出去了——别再往下安装
        if (err != null)
        {
            LoginError.Text = err;
            LoginError.Visibility = Visibility.Visible;
            RenderLogin();
            return;
        }
        // Recovery is marked seen so that Render does not divert the flow to it, and the wizard
        // moves on to PIN.
        _recoverySeen = true;
        AppState.EnterSetupPinStep();       // 本机还没有 PIN 就从 PIN 这一步接着走，不退回锁屏
        _step = Step.Pin;
        Render();
        SetupPin.FocusInput();
    }

    // ---- 第三步：恢复码 ----------------------------------------------

    // 在已有账户上接着设时，用设置过程里留下的那一个
    string RecoveryOnScreen() =>
        _accountSetup ? AppState.PendingRecoveryForSetup() : AppState.PendingRecoveryCode;

    void RenderRecovery()
    {
        RecoveryCode.Text = RecoveryOnScreen();
        // 在已有账户上接着设：按钮直接叫「继续」，他点了就往下走
        EnterBtn.Content = AppState.Status == AppStatus.Unlocked && !_accountSetup ? "完成" : "继续";
        // Continue or Done stays disabled until the saved checkbox is ticked, and OnSavedToggled
        // re-renders on every toggle.
        EnterBtn.IsEnabled = SavedCheck.IsChecked == true;
    }

    void OnCopyRecovery(object sender, RoutedEventArgs e)
    {
        // ok is false when there is no root window or when the copy fails.
        bool ok = App.Root is { } win && ClipboardService.CopySecret(win, RecoveryOnScreen());
        // Stopping the earlier timer means only the newest click resets the icon, 1.2 seconds
        // after it.
        _copyReset?.Stop();
        CopyIcon.Glyph = ok ? "\uE73E" : "\uE711";
        CopyIcon.Foreground = ThemeRes.Brush(ok ? "SuccessBrush" : "DangerBrush");
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        _copyReset = timer;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            CopyIcon.Glyph = "\uE8C8";
            CopyIcon.Foreground = ThemeRes.Brush("TextFillColorPrimaryBrush");
        };
        timer.Start();
    }

    void OnSavedToggled(object sender, RoutedEventArgs e) => RenderRecovery();

    /// <summary>
    /// There are three paths. Plan mode moves along _plan. An already unlocked app only confirms
    /// and leaves the rest to AppState. First run confirms, then goes to PIN, or past it when a PIN
    /// already exists.
    /// </summary>
    void OnEnterVault(object sender, RoutedEventArgs e)
    {
        if (_accountSetup)
        {
            _recoverySeen = true;
            GoAfterRecovery();
            return;
        }
        // 程序本身停在助记码状态（AppStatus.Recovery）时，确认之后就交给它
        if (AppState.Status == AppStatus.Unlocked)
        {
            // This path does not set _recoverySeen; what follows is left to AppState after the
            // confirmation.
            AppState.ConfirmRecoveryCode();
            return;
        }
        _recoverySeen = true;
        AppState.ConfirmRecoveryCode();
        // 已经设过 PIN 就直接往后走
        if (AppState.PinConfigured) { GoAfterPin(); return; }
        AppState.EnterSetupPinStep();
        _step = Step.Pin;
        Render();
        SetupPin.FocusInput();
    }

    /// <summary>助记码确认之后：按计划走到 PIN 或 Windows Hello。</summary>
    void GoAfterRecovery()
    {
        var plan = _plan;
        int ri = plan.IndexOf(Step.Recovery);
        // With the plan Recovery, Hello, next is Hello. When Recovery is last in the plan or not
        // in it, next falls back to Pin.
        Step next = ri >= 0 && ri + 1 < plan.Count ? plan[ri + 1] : Step.Pin;
        if (next == Step.Pin)
        {
            AppState.EnterSetupPinStep();
            _step = Step.Pin;
            Render();
            SetupPin.FocusInput();
        }
        else
        {
            AppState.DismissBiometricPrompt();          // 下一个就是 Hello — 不要排队两次
            _helloError = "";
            _step = Step.Hello;
            Render();
            HelloBtn.Focus(FocusState.Programmatic);
        }
    }

    // ---- 第四步：PIN 快速解锁 -----------------------------------------

    bool PinOk() => PinUnlock.LooksLikePin(SetupPin.Value) && SetupPin.Value == SetupPinConfirm.Value;

    void OnPinEdited(string _) => RenderPin();
    /// <summary>
    /// Enter saves only while the PIN view is the current one.
    /// </summary>
    void OnPinEnter() { if (_step == Step.Pin) _ = SetPinPhaseAsync(); }

    void SetPinMsg(string text, bool error)
    {
        PinMsg.Text = text;
        PinMsg.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The style is switched only when there is text; an empty message is simply hidden.
        if (text.Length > 0)
            PinMsg.Style = (Style)Application.Current.Resources[error ? "ErrorText" : "Hint"];
    }

    void RenderPin()
    {
        string p = SetupPin.Value;
        PinRule.Text = "只能设 6-16 位数字";
        bool badShape = p.Length > 0 && !PinUnlock.LooksLikePin(p);
        bool mismatch = SetupPinConfirm.Value.Length > 0 && p != SetupPinConfirm.Value;
        // The validation messages are left alone while a save is running.
        if (!_pinBusy)
        {
            if (badShape) SetPinMsg("PIN 只能是 6-16 位纯数字", true);
            else if (mismatch) SetPinMsg("两次不一致，请重输第二遍", true);
            else SetPinMsg("", true);
        }
        PinDoneBtn.Content = _pinBusy ? "正在加密…" : "设置并完成";
        PinDoneBtn.IsEnabled = !_pinBusy && PinOk();
        PinSkipBtn.IsEnabled = !_pinBusy;
    }

    async void OnPinDone(object sender, RoutedEventArgs e) => await SetPinPhaseAsync();

    async System.Threading.Tasks.Task SetPinPhaseAsync()
    {
        if (_pinBusy || !PinOk()) return;
        _pinBusy = true;
        RenderPin();
        var r = await AppState.SetPinAsync(SetupPin.Value);
        _pinBusy = false;
        // RenderPin runs before SetPinMsg because, with the confirmation just emptied, there is no
        // mismatch and RenderPin would write an empty message over the error.
        if (!r.Ok) { SetupPinConfirm.Value = ""; RenderPin(); SetPinMsg(r.Error.Length > 0 ? r.Error : "设置失败，请重试", true); SetupPin.FocusInput(); return; }
        // Success moves on the same way skipping does, to Hello or to the finish.
        GoAfterPin();
    }

    void OnPinSkip(object sender, RoutedEventArgs e) => SkipPin();

    void SkipPin()
    {
        if (_pinBusy) return;
        // Skipping only dismisses the PIN prompt; no PIN is stored.
        AppState.DismissPinPrompt();
        GoAfterPin();
    }

    void GoAfterPin()
    {
        // Eligibility is tested now rather than read from _plan; in plan mode the test is the same
        // one AccountPlan used.
        if (AppState.BiometricEligible?.Invoke() == true)
        {
            AppState.DismissBiometricPrompt(); // 不要顶着别的页继续排队
            _helloError = "";
            _step = Step.Hello;
            Render();
            HelloBtn.Focus(FocusState.Programmatic);
        }
        else FinishSetup();
    }

    // ---- 第五步：Windows Hello -----------------------------------------

    void RenderHello()
    {
        HelloBtn.Content = _helloBusy ? "正在等系统验证…" : "启用 Windows Hello";
        HelloBtn.IsEnabled = !_helloBusy;
        HelloSkipBtn.IsEnabled = !_helloBusy;
        // _helloError drives the tip's text, visibility and style together, so an empty string
        // hides it.
        HelloTip.Text = _helloError;
        HelloTip.Visibility = _helloError.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        HelloTip.Style = (Style)Application.Current.Resources[_helloError.Length > 0 ? "ErrorText" : "Hint"];
    }

    async void OnHelloEnable(object sender, RoutedEventArgs e) => await EnableHelloAsync();

    async System.Threading.Tasks.Task EnableHelloAsync()
    {
        // Guards against a second click while system verification is pending.
        if (_helloBusy) return;
        _helloBusy = true;
        _helloError = "";
        RenderHello();
        // VerifyAsync returns a success flag and a reason; an empty reason on failure gets the
        // default retry message.
        var (ok, reason) = await Hello.VerifyAsync("验证以开启 Windows Hello");
        _helloBusy = false;
        if (ok)
        {
            // BiometricEnabled is saved only after a successful verification; the prompt is then
            // dismissed and setup finishes.
            SettingsStore.Update(s => s.BiometricEnabled = true);
            AppState.DismissBiometricPrompt();
            FinishSetup();
        }
        else
        {
            _helloError = reason.Length > 0 ? reason : "没能完成验证，再试一次（也可以点「先不用」）";
            RenderHello();
        }
    }

    void OnHelloSkip(object sender, RoutedEventArgs e) => SkipHello();

    void SkipHello()
    {
        // Skip is ignored while verification is pending, matching the disabled skip button.
        if (_helloBusy) return;
        AppState.DismissBiometricPrompt();
        FinishSetup();
    }

    void FinishSetup()
    {
        // Plan mode and first run end through different AppState calls, and the page itself does
        // not navigate.
        if (_accountSetup) AppState.FinishAccountSetup();
        else AppState.FinishSetupFlow();
    }
}
