using System.Globalization;

namespace RalriNor.Core.Util;

/// <summary>Wall-clock time as Unix milliseconds, and how it is shown.</summary>
public static class Time
{
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Local time as "yyyy-MM-dd HH:mm".</summary>
    public static string Stamp(long ms)
        => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>How long ago <paramref name="ms"/> was; older than a week falls back to <see cref="Stamp"/>.</summary>
    public static string Ago(long ms)
    {
        var d = NowMs() - ms;
        if (d < 60_000) return "刚刚";
        if (d < 3_600_000) return $"{d / 60_000} 分钟前";
        if (d < 86_400_000) return $"{d / 3_600_000} 小时前";
        if (d < 7 * 86_400_000L) return $"{d / 86_400_000} 天前";
        return Stamp(ms);
    }
}
