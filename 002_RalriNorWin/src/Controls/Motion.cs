/*
 * Animates an Anim's value toward a target frame by frame and writes each step through Set. Run
 * interpolates linearly over one duration. Keyframes chains segments whose times are cumulative
 * offsets, and each segment is eased by its own curve. Both read progress from a Stopwatch rather
 * than counting frames, so the result follows wall time. Both await Frame, which completes on the
 * next CompositionTarget.Rendering event or on cancellation.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;

namespace RalriNor.Win.Controls;

/// <summary>程序式动效：逐帧把某个值从当前值走到目标值，经 <see cref="Anim"/> 写回。</summary>
internal static class Motion
{
    /// <summary>从当前值线性缓动到 <paramref name="to"/>（起手即动）。<paramref name="ms"/> ≤0 或已在目标值时直接赋值。</summary>
    public static async Task Run(
        Anim a, double to, int ms, CancellationToken ct)
    {
        double from = a.Value;
        // A zero or negative duration, or a target already reached, writes the target once and
        // returns without waiting a frame.
        if (ms <= 0 || Math.Abs(to - from) < 1E-09)
        {
            a.Set(to);
            return;
        }
        Stopwatch sw = Stopwatch.StartNew();
        do
        {
            // Progress is elapsed divided by ms. For example, with ms = 200 and 50 ms elapsed, the
            // value becomes from + 0.25 × (to − from).
            double f = (double)sw.ElapsedMilliseconds / (double)ms;
            if (f >= 1.0)
            {
                a.Set(to);
                break;
            }
            a.Set(from + (to - from) * f);
            // If cancellation ends the loop, the target is not written, and the last intermediate
            // value stays in place.
            await Frame(ct);
        }
        while (!ct.IsCancellationRequested);
    }

    /// <summary>
    /// 关键帧序列：每段以累计时刻为终点、按各自曲线缓动；整体从当前值起手即动。取消时整个序列结束。</summary>
    public static async Task Keyframes(
        Anim a, CancellationToken ct,
        params (double to, int ms, Func<double, double> ease)[] keys)
    {
        double from = a.Value;
        int startMs = 0;
        foreach (var (to, keyMs, ease) in keys)
        {
            // Each key's ms is an absolute time, and the segment length is its difference from the
            // previous key, never less than 1 ms. For example, keys at 100 and 300 give segments
            // of 100 and 200 ms. A key that is not later than the previous one jumps almost at
            // once.
            var ms = Math.Max(1, keyMs - startMs);
            double begin = from;
            // from advances before the segment runs, so the next segment starts at this key's
            // target.
            from = to;
            startMs = keyMs;

            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                double f = (double)sw.ElapsedMilliseconds / (double)ms;
                if (f >= 1.0)
                {
                    a.Set(to);
                    break;
                }
                a.Set(begin + (to - begin) * ease(f));
                await Frame(ct);
                if (ct.IsCancellationRequested)
                    return;
            }
        }
    }

    /// <summary>等待下一渲染帧；取消时立即完成。</summary>
    private static Task Frame(CancellationToken ct)
    {
        TaskCompletionSource tcs = new TaskCompletionSource();
        // The token is registered first, so a token that is already cancelled completes the task
        // at once.
        ct.Register(delegate
        {
            tcs.TrySetResult();
        });
        // The handler detaches itself on the first Rendering event, so each call waits for only
        // one frame.
        void h(object? sender, object e)
        {
            CompositionTarget.Rendering -= h;
            tcs.TrySetResult();
        }

        CompositionTarget.Rendering += h;
        return tcs.Task;
    }
}
