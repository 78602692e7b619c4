using RalriNor.Core.Storage;

namespace RalriNor.Core;

/// <summary>Writes caught failures to a dated file under <see cref="DataPaths.LogsDir"/>.</summary>
public static class CrashLog
{
    static readonly object Gate = new();
    static int _reported;

    /// <summary>How many failures this process has reported.</summary>
    public static int Reported => Volatile.Read(ref _reported);

    public static void Report(Exception ex, string? context = null)
    {
        Interlocked.Increment(ref _reported);
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(DataPaths.LogsDir);
                var file = Path.Combine(DataPaths.LogsDir, $"crash-{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(file, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}{(context is null ? "" : ": ")}{ex}{Environment.NewLine}");
            }
        }
        catch (Exception) { /* a log that can't be written must not become a second crash */ }
    }
}
