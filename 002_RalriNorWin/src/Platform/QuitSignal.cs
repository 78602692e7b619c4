/*
 * Lets one process ask another in the same session to quit, through a named auto-reset event.
 */
namespace RalriNor.Win.Platform;

/// 跨进程“退出”信令：另一个进程通过命名事件请求本进程走正常的退出流程。
///
/// 命名事件（自动复位）+ 后台线程等待。
internal static class QuitSignal
{
    private const string Name = "Local\\RalriNor.Quit";

    public static void Listen(Action quit)
    {
        var t = new Thread(() =>
        {
            try
            {
                using var ev = new EventWaitHandle(false, EventResetMode.AutoReset, Name);
                ev.WaitOne();
                // quit runs once, on this background thread, so it must marshal any UI work
                // itself.
                quit();
            }
            catch { }
        })
        { IsBackground = true, Name = "PmQuitSignal" };
        t.Start();
    }

    public static void Request()
    {
        try
        {
            using var ev = new EventWaitHandle(false, EventResetMode.AutoReset, Name);
            ev.Set();
            // Keeps the handle, and so the signalled event, open for 300 ms before it is disposed.
            Thread.Sleep(300);
        }
        catch { }
    }
}
