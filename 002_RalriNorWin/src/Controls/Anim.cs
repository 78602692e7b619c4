using System.Threading;

namespace RalriNor.Win.Controls;

/// <summary>
/// 一个被程序式动效驱动的数值：<see cref="Motion"/> 逐帧 <see cref="Set"/>，每次写入都回调
/// <see cref="OnChange"/>，由持有者据此重绘。
/// </summary>
internal sealed class Anim
{
    private CancellationTokenSource? _run;

    public Anim(double value) => Value = value;

    public double Value { get; private set; }

    /// <summary>Called after every <see cref="Set"/>, on the thread that set it.</summary>
    public Action? OnChange { get; set; }

    public void Set(double value)
    {
        Value = value;
        OnChange?.Invoke();
    }

    /// <summary>
    /// Starts a new run: the token of the previous run is cancelled, so an animation still going
    /// stops where it is and the new one takes over the value.
    /// </summary>
    public CancellationToken Begin()
    {
        _run?.Cancel();
        _run = new CancellationTokenSource();
        return _run.Token;
    }
}
