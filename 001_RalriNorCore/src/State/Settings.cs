using RalriNor.Core.Storage;

namespace RalriNor.Core.State;

/// <summary>One account's preferences, kept in its settings.json (<see cref="DataPaths.SettingsFile"/>).</summary>
public sealed class Settings
{
    public string WebdavUrl { get; set; } = "";
    public string WebdavUser { get; set; } = "";
    /// <summary>The account's folder under the WebDAV address.</summary>
    public string AccountFolder { get; set; } = "";
    public string AccountCode { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string CloudSalt { get; set; } = "";
    public string LastUnlockMethod { get; set; } = "";
    public string PendingProfileName { get; set; } = "";
    public string PendingProfileAvatar { get; set; } = "";
    public string Backdrop { get; set; } = "";

    public bool SyncEnabled { get; set; }
    public bool AllowInsecureWebdav { get; set; }
    public bool IdentityDirty { get; set; }
    public bool DeviceDowngraded { get; set; }
    public bool MasterRotatedLocked { get; set; }
    public bool BiometricEnabled { get; set; }
    public bool SyncOnStartup { get; set; } = true;
    public bool CloseToTray { get; set; }
    public bool PureBlack { get; set; }
    public bool MicaOn { get; set; } = true;
    public bool MicaAlt { get; set; }

    public int PinFailCount { get; set; }
    public int LockTimeoutSec { get; set; } = 300;
    /// <summary>0 follows the system, 1 light, 2 dark.</summary>
    public int ThemeMode { get; set; }

    public long LastSyncAt { get; set; }
}

/// <summary>The bound account's <see cref="Settings"/>: loaded per account folder, saved on every update.</summary>
public static class SettingsStore
{
    static readonly object Gate = new();

    public static Settings Current { get; private set; } = new();

    /// <summary>Reads the current account's settings; a missing or unreadable file gives the defaults.</summary>
    public static void Load()
    {
        lock (Gate) Current = Json.Parse<Settings>(Files.ReadText(DataPaths.SettingsFile)) ?? new Settings();
    }

    public static void Update(Action<Settings> change)
    {
        lock (Gate)
        {
            change(Current);
            Save();
        }
    }

    public static void Save()
    {
        lock (Gate)
        {
            Directory.CreateDirectory(DataPaths.Dir);
            Files.WriteText(DataPaths.SettingsFile, Json.Of(Current));
        }
    }
}
