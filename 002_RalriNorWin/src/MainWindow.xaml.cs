using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using RalriNor.Core;
using RalriNor.Core.State;
using RalriNor.Win.Dialogs;
using RalriNor.Win.Pages;
using RalriNor.Win.Platform;
using Windows.Graphics;

namespace RalriNor.Win
{
    /// <summary>
    /// 外壳：按 <see cref="AppState.Status"/> 摆出首次使用、锁屏或三个标签页（密码库 / 动态令牌 / 我的），
    /// 每次 <see cref="Notifier"/> 响都重新对一遍；上方是返回、面包屑和同步刷新。
    /// AppState 里挂着的提示（PIN、Windows Hello、加入验证、重新认证、新账户密钥）也由这里弹出。
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>Logical size at start (the same as the screenshot default) and the smallest allowed.</summary>
        private const int StartW = 1120, StartH = 760;
        private const int MinW = 720, MinH = 520;
        private const double InnerShift = 48;
        private const int InnerMs = 220;

        /// <summary>Raised once the window has been put on screen (again, after the tray).</summary>
        public static event Action? Revealed;

        /// <summary>
        /// True while the window is on screen. A system prompt such as Windows Hello can only be
        /// raised over a visible window, so the lock page waits for this.
        /// </summary>
        public static bool WindowRevealed { get; private set; }

        private static readonly Type[] TabPages = [typeof(VaultPage), typeof(TotpPage), typeof(MinePage)];

        private readonly IntPtr _hwnd;
        private readonly TrayIcon _tray;
        private int _tab;
        private bool _tabSync;
        private bool _setupForAccount;
        private bool _prompting;
        private bool _openDone;
        private bool _exiting;
        private int _routeQueued;

        public MainWindow()
        {
            this.InitializeComponent();
            Title = "密码管家";
            // The auto-lock counts idle time from the user's last input in the window, handled or not.
            foreach (var ev in new[] { UIElement.PointerPressedEvent, UIElement.PointerMovedEvent, UIElement.PointerWheelChangedEvent })
                RootGrid.AddHandler(ev, new PointerEventHandler((_, _) => AppState.NoteActivity()), true);
            RootGrid.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, _) => AppState.NoteActivity()), true);
            _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            _tray = new TrayIcon(_hwnd, "密码管家", Restore, Exit);

            // The sizes are logical; the window is sized in physical pixels.
            var scale = GetDpiForWindow(_hwnd) / 96.0;
            if (scale <= 0) scale = 1;
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.PreferredMinimumWidth = (int)Math.Round(MinW * scale);
                presenter.PreferredMinimumHeight = (int)Math.Round(MinH * scale);
            }
            // --compact: start at the smallest size, so a cruise checks the tightest layout.
            var (w, h) = CommandLine.Compact ? (MinW, MinH) : (StartW, StartH);
            AppWindow.ResizeClient(new SizeInt32((int)Math.Round(w * scale), (int)Math.Round(h * scale)));

            // The setup flow and AppState ask whether a Windows Hello step makes sense.
            AppState.BiometricEligible = Hello.Available;

            ApplyBackdrop();
            ApplyTheme();

            Notifier.Changed += OnStateChanged;
            SystemThemeWatcher.Changed += () => DispatcherQueue.TryEnqueue(ApplyTheme);
            QuitSignal.Listen(() => DispatcherQueue.TryEnqueue(Exit));
            AppWindow.Closing += OnClosing;
            Activated += OnActivated;
            Closed += (_, _) =>
            {
                Notifier.Changed -= OnStateChanged;
                _tray.Dispose();
            };

            Route();
            // Started in the background the window stays hidden; the tray icon is the way in.
            if (CommandLine.Background) _tray.Show();
            ScheduleVTree();
        }

        // ---------- 路由 ----------

        /// <summary>
        /// Notifier fires from any thread and often in bursts; one route pass per burst is queued
        /// onto the UI thread.
        /// </summary>
        private void OnStateChanged()
        {
            if (Interlocked.Exchange(ref _routeQueued, 1) == 1) return;
            DispatcherQueue.TryEnqueue(() =>
            {
                Interlocked.Exchange(ref _routeQueued, 0);
                Route();
            });
        }

        private void Route()
        {
            if (_exiting) return;
            // Adding an account switches folders back and forth underneath; the pages follow only
            // once it has finished (it raises again when done).
            if (AppState.AccountOpBusy)
            {
                (Body.Content as IStateAware)?.RefreshState();
                return;
            }

            var status = AppState.Status;
            if (status == AppStatus.NeedSetup || AppState.PendingOnboarding)
            {
                // An account added on this device is finished (recovery code, PIN, Hello) once it
                // is opened; a new installation walks the whole first-run flow.
                var forAccount = status == AppStatus.Unlocked;
                if (Body.Content is not SetupPage || _setupForAccount != forAccount)
                {
                    _setupForAccount = forAccount;
                    Enter(typeof(SetupPage), forAccount ? "account" : null);
                }
            }
            else if (status != AppStatus.Unlocked)
            {
                if (Body.Content is not LockPage)
                {
                    // Nothing opened over the vault may stay on top of the lock screen.
                    DialogTracker.CloseAll();
                    Enter(typeof(LockPage), null);
                }
            }
            else if (Body.Content is null or SetupPage or LockPage)
            {
                Enter(TabPages[_tab], null);
            }

            var inVault = InVault();
            Tabs.Visibility = inVault ? Visibility.Visible : Visibility.Collapsed;
            (Body.Content as IStateAware)?.RefreshState();
            RebuildCrumbs();
            RefreshBack();
            if (inVault) OpenFromCommandLine();
            _ = PromptPendingAsync();
        }

        private bool InVault() => AppState.Status == AppStatus.Unlocked && Body.Content is not (null or SetupPage or LockPage);

        /// <summary>A new top-level place: nothing to go back to from there.</summary>
        private void Enter(Type page, object? parameter)
        {
            Body.Go(page, parameter!);
            Body.BackStack.Clear();
        }

        // ---------- 标签 ----------

        private void OnTabChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
        {
            if (_tabSync) return;
            var i = sender.Items.IndexOf(sender.SelectedItem);
            if (i < 0) return;
            _tab = i;
            if (!InVault()) return;
            Enter(TabPages[i], null);
            RebuildCrumbs();
            RefreshBack();
        }

        /// <summary>Keeps the selected tab in step with the page shown, without navigating again.</summary>
        private void SyncTab()
        {
            var i = Body.Content is null ? -1 : Array.IndexOf(TabPages, Body.Content.GetType());
            if (i < 0) return;
            _tab = i;
            if (Tabs.SelectedItem == Tabs.Items[i]) return;
            _tabSync = true;
            try { Tabs.SelectedItem = Tabs.Items[i]; }
            finally { _tabSync = false; }
        }

        private void OnBodyNavigated(object sender, NavigationEventArgs e)
        {
            SyncTab();
            Tabs.Visibility = InVault() ? Visibility.Visible : Visibility.Collapsed;
            RebuildCrumbs();
            RefreshBack();
        }

        // ---------- 返回与面包屑 ----------

        /// <summary>Back goes through the page's own layers first, then through the frame.</summary>
        private bool StepBack()
        {
            if (Body.Content is IPopInner { CanPop: true } inner)
            {
                inner.PopInner();
                return true;
            }
            if (Body.CanGoBack)
            {
                Body.GoBack();
                return true;
            }
            return false;
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            StepBack();
            RebuildCrumbs();
            RefreshBack();
        }

        /// <summary>A crumb N places left of the last one is N steps back.</summary>
        private void OnCrumbClicked(BreadcrumbBar sender, BreadcrumbBarItemClickedEventArgs args)
        {
            var count = (Crumbs.ItemsSource as List<string>)?.Count ?? 0;
            for (var i = count - 1 - args.Index; i > 0; i--)
                if (!StepBack()) break;
            RebuildCrumbs();
            RefreshBack();
        }

        public void RebuildCrumbs()
        {
            var inVault = InVault();
            Crumbs.ItemsSource = inVault && Body.Content is ICrumbProvider provider ? provider.Crumbs() : new List<string>();
            // The vault list carries its own refresh button; the others use the one up here.
            CrumbRefreshBtn.Visibility = inVault && Body.Content is IRefreshAction and not VaultPage && SyncRefresh.Available
                ? Visibility.Visible : Visibility.Collapsed;
        }

        public void RefreshBack()
        {
            var canBack = Body.Content is IPopInner { CanPop: true } || Body.CanGoBack;
            BackBtn.Visibility = canBack ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void OnCrumbRefreshClick(object sender, RoutedEventArgs e)
        {
            if (Body.Content is IRefreshAction page) await page.RefreshNowAsync();
        }

        /// <summary>The refresh a page asks for through the shell: a sync round, spinning the crumb bar's icon.</summary>
        public Task RefreshViaCrumbAsync() => SyncRefresh.RunAsync(CrumbRefreshBtn, CrumbRefreshIcon);

        /// <summary>
        /// A page changing its inner layer (a settings sub-page) slides its content in from the
        /// right going forward, from the left going back.
        /// </summary>
        public void PlayInner(Page page, bool forward)
        {
            if (page.Content is not FrameworkElement el) return;
            var shift = el.RenderTransform as TranslateTransform ?? (TranslateTransform)(el.RenderTransform = new TranslateTransform());
            var sb = new Storyboard();
            var slide = new DoubleAnimation
            {
                From = (forward ? 1 : -1) * InnerShift, To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(InnerMs)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            Storyboard.SetTarget(slide, shift);
            Storyboard.SetTargetProperty(slide, "X");
            var fade = new DoubleAnimation
            {
                From = 0, To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(InnerMs)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            Storyboard.SetTarget(fade, el);
            Storyboard.SetTargetProperty(fade, "Opacity");
            sb.Children.Add(slide);
            sb.Children.Add(fade);
            sb.Begin();
        }

        // ---------- AppState 挂着的提示 ----------

        /// <summary>
        /// Shows, one after another, the prompts AppState has pending. Each dialog clears its own
        /// flag when it closes; a prompt that would come straight back (another dialog was open,
        /// so it was not shown) waits for the next state change.
        /// </summary>
        private async Task PromptPendingAsync()
        {
            if (_prompting || _exiting) return;
            if (Content?.XamlRoot is not { } root) return;
            _prompting = true;
            try
            {
                string? last = null;
                while (DialogTracker.Count == 0 && NextPrompt() is { } next && next.Kind != last)
                {
                    last = next.Kind;
                    await next.Show(root);
                }
            }
            catch (Exception ex) { CrashLog.Report(ex, "状态提示弹窗"); }
            finally { _prompting = false; }
        }

        private (string Kind, Func<XamlRoot, Task> Show)? NextPrompt()
        {
            // The setup flow walks these same steps on its own screens.
            if (Body.Content is SetupPage) return null;
            if (AppState.Status == AppStatus.NeedReauth) return ("reauth", r => ReauthGateDialog.ShowAsync(r));
            if (AppState.Status != AppStatus.Unlocked) return null;
            // Another computer revoked this one: the gate lets it sign in again or leave.
            if (AppState.DemotedNotice)
                return ("demoted", async r => { await ReauthGateDialog.ShowAsync(r); AppState.DismissDemotedNotice(); });
            if (AppState.JoinMasterGatePending) return ("join", JoinMasterGateDialog.ShowAsync);
            if (AppState.PendingRecoveryCode is { Length: > 0 } code)
                return ("recovery", r => RecoveryCodeDialog.ShowAsync(r, "新的账户密钥",
                    "账户密码已更新，原来的账户密钥随之作废。忘记账户密码时只有这把新密钥能找回数据，请抄在安全的地方。",
                    code, "我已保存", AppState.ConfirmRecoveryCode));
            if (AppState.PinPromptPending && !AppState.PinConfigured) return ("pin", PinPromptDialog.ShowAsync);
            if (AppState.BiometricPromptPending)
            {
                if (Hello.Available() && !SettingsStore.Current.BiometricEnabled) return ("bio", BiometricPromptDialog.ShowAsync);
                // Nothing to offer any more (no Hello, or already on): the question is dropped.
                AppState.DismissBiometricPrompt();
            }
            return null;
        }

        // ---------- --open ----------

        /// <summary>
        /// --open /平台/账号 (or just /平台): once the vault first shows, opens that platform's page
        /// on its tab, scrolled to the account. A path that names nothing opens nothing.
        /// </summary>
        private void OpenFromCommandLine()
        {
            if (_openDone || CommandLine.Open.Length == 0) return;
            _openDone = true;
            var hit = Find(CommandLine.Open);
            if (hit.NotFound) return;
            var platform = AppState.Vault.Items.FirstOrDefault(i => i.Id == hit.PlatformId);
            var tab = platform is { } p && (p.TokenHost || p.Totp != null) ? 1 : 0;
            _tab = tab;
            Enter(TabPages[tab], null);
            if (hit.AccountId.Length > 0) ItemDetailPage.PendingAccountId = hit.AccountId;
            Body.Go(typeof(ItemDetailPage), hit.PlatformId);
        }

        private static SearchHit Find(string path)
        {
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0) return SearchHit.Missing(path);
            var live = AppState.Vault.Items.Where(i => !i.Deleted).ToList();
            var platform = live.FirstOrDefault(i => i.ParentId == null && i.Title == parts[0]);
            if (platform == null) return SearchHit.Missing(path);
            var account = parts.Length > 1 ? live.FirstOrDefault(i => i.ParentId == platform.Id && i.Title == parts[1]) : null;
            if (parts.Length > 1 && account == null) return SearchHit.Missing(path);
            return new SearchHit
            {
                PlatformId = platform.Id,
                AccountId = account?.Id ?? "",
                Title = account?.Title ?? platform.Title,
                PlatformName = platform.Title,
            };
        }

        // ---------- 主题与材质 ----------

        /// <summary>
        /// Applies the theme setting (light / dark / follow the system) and pure black, then tells
        /// the code-coloured parts to re-read their brushes.
        /// </summary>
        public void ApplyTheme()
        {
            var theme = AppTheme.Effective;
            RootGrid.RequestedTheme = theme;
            AppWindow.TitleBar.PreferredTheme = theme == ElementTheme.Dark ? TitleBarTheme.Dark : TitleBarTheme.Light;
            PaintBackground();
            ThemeRes.RaiseChanged();
            (Body.Content as IStateAware)?.RefreshState();
        }

        /// <summary>
        /// Applies the backdrop setting: off, or the material the system can give for the chosen
        /// one (Mica, Mica Alt, Acrylic).
        /// </summary>
        public void ApplyBackdrop()
        {
            var s = SettingsStore.Current;
            var kind = s.MicaOn
                ? WindowChrome.EffectiveKind(s.Backdrop.Length > 0 ? s.Backdrop : s.MicaAlt ? "micaAlt" : "mica")
                : null;
            SystemBackdrop = kind switch
            {
                "mica" => new MicaBackdrop(),
                "micaAlt" => new MicaBackdrop { Kind = MicaKind.BaseAlt },
                "acrylic" => new DesktopAcrylicBackdrop(),
                _ => null,
            };
            PaintBackground();
        }

        /// <summary>Pure black wins in dark mode; otherwise the backdrop shows through, or the plain window colour.</summary>
        private void PaintBackground()
        {
            var dark = AppTheme.Effective == ElementTheme.Dark;
            RootGrid.Background = dark && SettingsStore.Current.PureBlack ? new SolidColorBrush(Colors.Black)
                : SystemBackdrop != null ? new SolidColorBrush(Colors.Transparent)
                : ThemeRes.Brush("SolidBackgroundFillColorBaseBrush");
        }

        // ---------- 窗口：显示、托盘、退出 ----------

        private void OnActivated(object sender, WindowActivatedEventArgs args)
        {
            if (args.WindowActivationState != WindowActivationState.Deactivated) MarkRevealed();
        }

        private void MarkRevealed()
        {
            if (!WindowRevealed && AppWindow.IsVisible)
            {
                WindowRevealed = true;
                Revealed?.Invoke();
            }
            // Prompts wait for a window to sit on (a background start has none yet).
            _ = PromptPendingAsync();
        }

        /// <summary>Brings the window back: from the tray, from minimised, or for a second start.</summary>
        public void Restore()
        {
            if (_exiting) return;
            _tray.Hide();
            AppWindow.Show();
            if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
                presenter.Restore();
            Activate();
            SetForegroundWindow(_hwnd);
            MarkRevealed();
        }

        /// <summary>Closing with "close to tray" on only hides the window; sync keeps running.</summary>
        private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            if (_exiting) return;
            if (SettingsStore.Current.CloseToTray)
            {
                args.Cancel = true;
                _tray.Show();
                AppWindow.Hide();
                WindowRevealed = false;
                return;
            }
            _exiting = true;
        }

        /// <summary>Really quits, whatever the tray setting says.</summary>
        public void Exit()
        {
            if (_exiting) return;
            _exiting = true;
            _tray.Dispose();
            Close();
            Application.Current.Exit();
        }

        // ---------- --vtree ----------

        private void ScheduleVTree()
        {
            if (CommandLine.VTreeOut.Length == 0) return;
            var timer = DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(2500);
            timer.IsRepeating = false;
            timer.Tick += (_, _) =>
            {
                try { File.WriteAllText(CommandLine.VTreeOut, DumpVTree()); }
                catch (Exception ex) { CrashLog.Report(ex, "UIA 树（--vtree）"); }
            };
            timer.Start();
        }

        /// <summary>
        /// One line per automation element on screen: control type, name, automation id and
        /// bounds, indented by depth; open popups (dialogs) follow the window content.
        /// </summary>
        private string DumpVTree()
        {
            var sb = new StringBuilder();
            if (Content is UIElement root)
            {
                Visit(root, 0, sb);
                if (root.XamlRoot is { } xr)
                    foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(xr))
                        if (popup.Child is { } child) Visit(child, 0, sb);
            }
            return sb.ToString();
        }

        /// <summary>Elements without a peer of their own are passed through to their visual children.</summary>
        private static void Visit(UIElement element, int depth, StringBuilder sb)
        {
            if (FrameworkElementAutomationPeer.CreatePeerForElement(element) is { } peer)
            {
                Write(peer, depth, sb);
                return;
            }
            var n = VisualTreeHelper.GetChildrenCount(element);
            for (var i = 0; i < n; i++)
                if (VisualTreeHelper.GetChild(element, i) is UIElement child) Visit(child, depth, sb);
        }

        private static void Write(AutomationPeer peer, int depth, StringBuilder sb)
        {
            if (peer.IsOffscreen()) return;
            var r = peer.GetBoundingRectangle();
            sb.Append(' ', depth * 2)
              .Append(peer.GetAutomationControlType())
              .Append(" \"").Append(peer.GetName()).Append('"');
            var id = peer.GetAutomationId();
            if (!string.IsNullOrEmpty(id)) sb.Append(" #").Append(id);
            sb.Append($" [{r.X:F0},{r.Y:F0} {r.Width:F0}x{r.Height:F0}]").AppendLine();
            var children = peer.GetChildren();
            if (children == null) return;
            foreach (var c in children) Write(c, depth + 1, sb);
        }

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hwnd);
    }
}
