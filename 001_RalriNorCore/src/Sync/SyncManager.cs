using RalriNor.Core.State;
using RalriNor.Core.Util;

namespace RalriNor.Core.Sync;

public enum IdentityEvent
{
	/// <summary>
	/// Identity change observed during sync.
	/// </summary>
	None,
	Removed,
	MasterRotated,
}

public enum SyncPhase
{
	Idle, Busy, Ok, Error
}

/// <summary>
/// Runs sync rounds against the configured backends: a round first looks for identity events
/// (this device revoked, the master password changed elsewhere), then syncs items. Rounds and
/// account switches exclude each other; a round asked for from inside a switch (create or log in
/// to an account) runs within it.
/// </summary>
public static class SyncManager
{
    private static readonly List<ItemBox> All = [new WebDavItemBox()];
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static volatile bool _switchHeld;
    private static int _queued;
    private static int _rounds;
    private static Timer? _pullTimer;
    private static Timer? _changeTimer;

    public static SyncPhase Phase { get; private set; } = SyncPhase.Idle;
    public static string Message { get; private set; } = "";

    public static List<ItemBox> Backends() => All.ToList();

    /// <summary>Sync is switched on and a backend has everything it needs.</summary>
    public static bool AnyConfigured() =>
        SettingsStore.Current.SyncEnabled && All.Any(b => b.IsConfigured());

    public static bool SyncOnStartupEnabled() => SettingsStore.Current.SyncOnStartup && AnyConfigured();

    /// <summary>
    /// Starts a round in the background. Asked again while one waits, it is not queued twice; a
    /// round that ends while this one waits answers it.
    /// </summary>
    public static void SyncNow() => Queue(Volatile.Read(ref _rounds));

    private static void Queue(int roundsSeen)
    {
        if (Interlocked.Exchange(ref _queued, 1) == 1) return;
        _ = Task.Run(() =>
        {
            Gate.Wait();
            try
            {
                Interlocked.Exchange(ref _queued, 0);
                if (Volatile.Read(ref _rounds) == roundsSeen) RunRound();
            }
            finally { Gate.Release(); }
        });
    }

    /// <summary>Runs a round on the calling thread and returns when it is done.</summary>
    public static void SyncNowBlocking()
    {
        if (_switchHeld) { RunRound(); return; }
        Gate.Wait();
        try { RunRound(); }
        finally { Gate.Release(); }
    }

    /// <summary>Something local changed that other devices should see: sync shortly, once for a burst of changes.</summary>
    public static void NoteLocalChange()
    {
        if (!AnyConfigured()) return;
        var seen = Volatile.Read(ref _rounds);
        _changeTimer?.Dispose();
        _changeTimer = new Timer(_ => Queue(seen), null, 1500, Timeout.Infinite);
    }

    public static void BeginAccountSwitch()
    {
        Gate.Wait();
        _switchHeld = true;
    }

    /// <summary>False when a round still holds the gate after <paramref name="ms"/>.</summary>
    public static bool TryBeginAccountSwitch(int ms)
    {
        if (!Gate.Wait(ms)) return false;
        _switchHeld = true;
        return true;
    }

    public static void EndAccountSwitch()
    {
        _switchHeld = false;
        Gate.Release();
    }

    private static void RunRound()
    {
        var box = All.FirstOrDefault(b => b.IsConfigured());
        var vk = AppState.Session?.Vk?.ToArray();
        if (!SettingsStore.Current.SyncEnabled || box == null)
        {
            Set(SyncPhase.Error, "WebDAV 未设置或同步已关闭");
            return;
        }
        if (vk == null)
        {
            Set(SyncPhase.Idle, "");
            return;
        }
        Set(SyncPhase.Busy, "正在同步…");
        try
        {
            switch (IdentityEventDetector.Detect(box, vk))
            {
                case IdentityEvent.Removed:
                    Set(SyncPhase.Error, "这台设备已被移出账户");
                    return;
                case IdentityEvent.MasterRotated:
                    Set(SyncPhase.Error, "账户密码已在别的设备上更改，请重新登录");
                    return;
            }
            var r = ItemSync.RunOnce(box, vk);
            SettingsStore.Update(s => s.LastSyncAt = Time.NowMs());
            var note = string.Join("；", new[] { r.IdentityNote, r.LegacyNote }.Where(n => !string.IsNullOrEmpty(n)));
            var done = r.Undecryptable > 0
                ? $"同步完成，但有 {r.Undecryptable} 条解不开"
                : $"同步完成：收到 {r.Merged} 条，上传 {r.Uploaded} 条";
            Set(r.Undecryptable > 0 ? SyncPhase.Error : SyncPhase.Ok, note.Length > 0 ? done + "；" + note : done);
        }
        catch (Exception ex)
        {
            CrashLog.Report(ex, "同步");
            Set(SyncPhase.Error, "同步失败：" + ex.Message);
        }
        finally
        {
            Interlocked.Increment(ref _rounds);
            // The next pull comes a backend's interval after the last round.
            _pullTimer ??= new Timer(_ => { if (AppState.Status == AppStatus.Unlocked && AnyConfigured()) SyncNow(); });
            _pullTimer.Change(box.PullEveryMs, Timeout.Infinite);
        }
    }

    private static void Set(SyncPhase phase, string message)
    {
        Phase = phase;
        Message = message;
        Notifier.Raise();
    }
}
