using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using RalriNor.Core.Storage;

namespace RalriNor.Win.Platform;

/// <summary>
/// 同一个数据目录只跑一份：第一份独占锁文件（<see cref="DataPaths.LockFile"/>）直到退出；
/// 后来的那份通过命名事件让第一份把窗口唤到前台，然后自己退出。
/// 命名事件按锁文件路径区分，换了 --data-dir 的副本互不打扰。
/// </summary>
public static class SingleInstance
{
    /// <summary>Held open without sharing for the life of the process; the OS frees it on exit.</summary>
    private static FileStream? _lock;
    private static EventWaitHandle? _ready;

    private static string Tag
    {
        get
        {
            var path = Path.GetFullPath(DataPaths.LockFile).ToLowerInvariant();
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)))[..16];
        }
    }

    private static string ShowName => "Local\\RalriNor.Show." + Tag;
    private static string ReadyName => "Local\\RalriNor.Ready." + Tag;

    /// <summary>
    /// False when another process holds the lock file. Must run after the data folder is known
    /// (after --data-dir is applied).
    /// </summary>
    public static bool TryAcquire()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DataPaths.LockFile)!);
            _lock = new FileStream(DataPaths.LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Asks the running copy to restore its window. A copy that is still starting gets up to 5 s
    /// to become ready; false when it never answers.
    /// </summary>
    public static bool SignalExisting()
    {
        try
        {
            using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, ReadyName);
            if (!ready.WaitOne(5000)) return false;
            if (!EventWaitHandle.TryOpenExisting(ShowName, out var show)) return false;
            using (show) show.Set();
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// There is no window of our own at this point, so the note is a plain system message box.
    /// </summary>
    public static void NotifyAlreadyRunning()
    {
        try
        {
            MessageBoxW(IntPtr.Zero, "密码管家已经在运行，但没能把它的窗口唤到前台。请在任务栏或系统托盘里找到它。",
                "密码管家", MbOk | MbIconInformation);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// <paramref name="restore"/> runs on a background thread, once for every later start.
    /// </summary>
    public static void Listen(Action restore)
    {
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowName);
        var t = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    show.WaitOne();
                    restore();
                }
                catch (Exception) { return; }
            }
        })
        { IsBackground = true, Name = "PmSingleInstance" };
        t.Start();
    }

    /// <summary>Called once the window exists: from now on a later start is answered.</summary>
    public static void MarkReady()
    {
        try
        {
            _ready = new EventWaitHandle(false, EventResetMode.ManualReset, ReadyName);
            _ready.Set();
        }
        catch (Exception) { }
    }

    private const uint MbOk = 0x0;
    private const uint MbIconInformation = 0x40;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
