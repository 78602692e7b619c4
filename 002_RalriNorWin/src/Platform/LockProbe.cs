/*
 * Runs a timed diagnostic when CommandLine.WatchSec is positive. Every second it logs the status
 * and idle time to lockprobe.log in the data directory and, in cruise mode, cycles through the
 * pages. It exits once WatchSec seconds have passed.
 */
using RalriNor.Core.State;
using RalriNor.Core.Util;
using RalriNor.Win.Pages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalriNor.Win.Platform;

public static class LockProbe
{
    public static void Schedule(MainWindow win)
    {
        if (CommandLine.WatchSec <= 0) return;
        var log = Path.Combine(RalriNor.Core.Storage.DataPaths.Dir, "lockprobe.log");
        // Truncates any log left by an earlier run.
        File.WriteAllText(log, "");
        var started = Time.NowMs();
        Type[] pages = [typeof(VaultPage), typeof(TotpPage), typeof(MinePage)];
        int next = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            var sec = (Time.NowMs() - started) / 1000.0;
            // --cruise：解锁状态下每 tick 跳到下一个页面
            if (CommandLine.Cruise && AppState.Status == AppStatus.Unlocked)
                win.Body.Navigate(pages[next++ % pages.Length]);
            // 每 tick 记一行状态和距上次活动的空闲秒数
            File.AppendAllText(log, $"t={sec,5:F0}s status={AppState.Status} idle={(Time.NowMs() - AppState.LastActivityMs) / 1000.0:F0}s\n");
            // With WatchSec set to 60, the first tick at or past 60 s stops the timer and exits.
            if (sec >= CommandLine.WatchSec) { timer.Stop(); win.Exit(); }
        };
        timer.Start();
    }
}
