using Microsoft.UI.Dispatching;
using RalriNor.Core.State;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Pages;

/// <summary>
/// 拖动排序的提交节奏：拖动中的每一次集合变动只记下最新顺序，拖完停一小会儿才一次写进库里，
/// 连续拖几次也只写最后那份。提交之后回调页面重建行。
/// 页面在 <see cref="IsDragging"/> 或 <see cref="HasPending"/> 时不重建，免得把刚拖好的顺序弹回去。
/// </summary>
public sealed class ReorderScheduler
{
    private const int SettleMs = 350;

    private readonly DispatcherQueue _queue;
    private readonly Action _refresh;
    private readonly DispatcherQueueTimer _timer;
    private List<string>? _pending;

    public ReorderScheduler(DispatcherQueue queue, Action refresh)
    {
        _queue = queue;
        _refresh = refresh;
        _timer = queue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(SettleMs);
        _timer.IsRepeating = false;
        _timer.Tick += (_, _) => OnSettled();
    }

    public bool IsDragging { get; private set; }

    public bool HasPending => _pending != null;

    public void BeginDrag()
    {
        IsDragging = true;
        _timer.Stop();
    }

    /// <summary>Records the shown order; it is written once the drag has ended and settled.</summary>
    public void Submit(List<string> ids)
    {
        _pending = ids;
        if (!IsDragging) Restart();
    }

    public void EndDrag(List<string> ids)
    {
        IsDragging = false;
        Submit(ids);
    }

    /// <summary>
    /// Writes any pending order now (before a new drag, or when the page is left). A drag still
    /// marked as running is treated as over.
    /// </summary>
    public void Flush()
    {
        _timer.Stop();
        IsDragging = false;
        Commit();
    }

    private void Restart()
    {
        _timer.Stop();
        _timer.Start();
    }

    private void OnSettled()
    {
        // A new drag began in the meantime: its end submits again and restarts the wait.
        if (IsDragging) return;
        Commit();
    }

    private void Commit()
    {
        var ids = _pending;
        if (ids == null) return;
        _pending = null;
        DragTrace.Write($"commit {ids.Count}");
        if (ids.Count > 0) AppState.ReorderEntries(ids);
        // The page skipped its rebuilds while the order was pending; it catches up now.
        _queue.TryEnqueue(() => _refresh());
    }
}
