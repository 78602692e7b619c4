/*
 * Appends time-stamped lines to a log file and swallows every failure.
 */
using RalriNor.Core.Storage;

namespace RalriNor.Win.Platform;

/// 拖拽会话诊断日志，写在数据目录的日志子目录里。
/// 超过 128 KB 就删掉重开，不做轮转。
public static class DragTrace
{
    private const string FileName = "drag-trace.log";
    private const long MaxBytes = 128 * 1024;

    public static void Write(string line)
    {
        try
        {
            var dir = DataPaths.LogsDir;
            System.IO.Directory.CreateDirectory(dir);
            var path = System.IO.Path.Combine(dir, FileName);
            var info = new System.IO.FileInfo(path);
            // The size check comes before the append, so the file can pass 128 KB by one line.
            // Deleting the file drops all earlier lines.
            if (info.Exists && info.Length > MaxBytes) System.IO.File.Delete(path);
            // Stamps carry only the local time of day, with no date.
            System.IO.File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff} {line}{System.Environment.NewLine}");
        }
        catch
        {
            // 诊断日志绝不能影响业务：写失败、盘满、权限收紧都吞掉。
        }
    }
}
