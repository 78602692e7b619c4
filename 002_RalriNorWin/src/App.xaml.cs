/*
 * Starts the desktop app and keeps it running. The command line is parsed first, because every
 * later step reads its flags. A `--quit` launch or a second instance exits early. Otherwise crash
 * reporting is hooked, app state is booted, demo data may be seeded, and the main window is
 * created. A 5-second watchdog then runs on the UI thread: it locks the vault after the configured
 * idle time and triggers one startup sync after unlock. The instance listener and the watchdog
 * both reach the window through the static `Root`.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalriNor.Core;
using RalriNor.Core.Model;
using RalriNor.Core.Sync;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using RalriNor.Core.Util;
using RalriNor.Win.Platform;
using System;
using System.Timers;
using WinRT;

namespace RalriNor.Win
{
    /// <summary>桌面程序入口（WinUI 3）。</summary>
    public partial class App : Application
    {
        /// <summary>
        /// Assigned once in `OnLaunched`. It is null before that, so the callbacks that use it go
        /// through `?.` and do nothing while it is unset.
        /// </summary>
        public static MainWindow? Root { get; private set; }
        private System.Timers.Timer? _watchdog;
        /// <summary>
        /// Set when the startup sync fires, so that sync runs at most once per process, however
        /// many ticks pass while unlocked.
        /// </summary>
        private bool _startupSynced;

        public App() => this.InitializeComponent();

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            // Must run before `AppState.Boot`, because `--data-dir` redirects the data directory
            // during parsing.
            CommandLine.Apply();
            if (CommandLine.Quit)
            {
                QuitSignal.Request();
                Environment.Exit(0);
                return;
            }

            // When another instance holds the lock, a background launch exits silently. Otherwise
            // this instance asks the running one to restore its window, and shows a notice only if
            // that request fails.
            if (!SingleInstance.TryAcquire())
            {
                if (CommandLine.Background) { Environment.Exit(0); return; }
                if (SingleInstance.SignalExisting()) { Environment.Exit(0); return; }
                // 已有实例但唤起失败：给出提示后退出。
                SingleInstance.NotifyAlreadyRunning();
                Environment.Exit(0);
                return;
            }

            HookCrash();
            try { AppFont.Apply(); } catch (Exception ex) { CrashLog.Report(ex, "应用字体（AppFont.Apply）"); }
            AppState.Boot();
            if (CommandLine.Demo) SeedDemo();
            AutoStart.Cleanup();

            // The callback moves to the UI thread through the window's dispatcher. It is
            // registered before `Root` is assigned, so a signal that arrives earlier finds `Root`
            // null and is dropped.
            SingleInstance.Listen(() =>
                Root?.DispatcherQueue.TryEnqueue(() => Root?.Restore()));

            Root = new MainWindow();
            // In background mode the window is built but never activated, so it stays hidden until
            // another launch signals a restore.
            if (!CommandLine.Background) Root.Activate();
            SingleInstance.MarkReady();
            Hello.ProbeAsync();
            StartWatchdog();
            Snapshot.Schedule(Root);           // 截图模式（--shot）
            LockProbe.Schedule(Root);
        }

        private void HookCrash()
        {
            UnhandledException += (_, e) =>
            {
                CrashLog.Report(e.Exception, "UI 未处理异常");
                e.Handled = CrashLog.Reported <= 20;   // 前 20 个取证后放行；之后照常退出，防无限循环
            };
            AppDomain.CurrentDomain.UnhandledException +=
                (_, e) => CrashLog.Report(e.ExceptionObject as Exception
                                          ?? new Exception("未知异常"), "域外异常");
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                CrashLog.Report(e.Exception, "任务异常");
                e.SetObserved();
            };
        }

        /// <summary>--demo：直接种入演示数据并解锁。</summary>
        private static void SeedDemo()
        {
            // --demo-register：让窗口从账户注册流程启动（视觉巡检用）。
            if (CommandLine.DemoRegister)
            {
                // Register mode returns before setup, so the window opens on the registration flow
                // with no items seeded.
                AppState.RegisterUser("演示账户", "demo-master-1", "");
                return;
            }
            // Setup runs only for a fresh data directory. If the status is still not `Unlocked`
            // after this, for example an existing locked vault, nothing is seeded.
            if (AppState.Status == AppStatus.NeedSetup)
                AppState.Setup("演示账户", "demo-master-1");
            if (AppState.Status != AppStatus.Unlocked) return;

            // 重复运行 --demo 不得把顶层条目越种越多：账本已有条目即视为种过，直接沿用。
            if (AppState.Vault.Items.Count > 0) return;

            // Each prepared item is added through a factory that ignores its argument and returns
            // the item unchanged.
            var data = CommandLine.TrashWalk ? TestData.TrashWalk() : TestData.Random();
            foreach (var item in data.Items)
                AppState.AddItem(item.ParentId, item.Kind, _ => item);
        }

        private void StartWatchdog()
        {
            // The timer fires on a thread-pool thread. All state access is queued onto the
            // window's dispatcher so it runs on the UI thread.
            _watchdog = new System.Timers.Timer(5000) { AutoReset = true };
            _watchdog.Elapsed += (_, _) =>
                Root?.DispatcherQueue?.TryEnqueue(() =>
                {
                    try
                    {
                        if (AppState.Status != AppStatus.Unlocked) return;
                        var timeout = SettingsStore.Current.LockTimeoutSec;
                        // 打开着模态弹窗（PIN / 密码 / 危险操作确认）时并不是"无操作"：
                        // 若在这里锁定会把弹窗外壳残留在主窗口下。
                        // 弹窗开着即视为有操作，并顺延无操作计时。
                        var dialogOpen = DialogTracker.Count > 0;
                        if (dialogOpen) AppState.NoteActivity();
                        // A timeout of 0 or less disables auto-lock. With 300 seconds, the lock
                        // happens once 300000 ms have passed since the last activity.
                        if (!dialogOpen && timeout > 0
                            && Time.NowMs() - AppState.LastActivityMs > timeout * 1000L)
                            AppState.Lock();
                        // 启动时自动同步：解锁就绪后做一次。
                        else if (!_startupSynced && SyncManager.SyncOnStartupEnabled())
                        {
                            _startupSynced = true;
                            SyncManager.SyncNow();
                        }
                    }
                    catch (Exception ex) { CrashLog.Report(ex, "看门狗"); }
                });
            _watchdog.Start();
        }
    }
}
