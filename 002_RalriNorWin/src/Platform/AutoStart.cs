/*
 * Deletes one legacy value from the current user's Run registry key, so Windows stops launching
 * that entry at sign-in.
 */
using Microsoft.Win32;

namespace RalriNor.Win.Platform;

public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string LegacyValueName = "密码管家";

    public static void Cleanup()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // A missing key gives null, and a missing value is ignored.
            key?.DeleteValue(LegacyValueName, throwOnMissingValue: false);
        }
        catch
        {
            // 清理失败不阻塞启动。
        }
    }
}
