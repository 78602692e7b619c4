using RalriNor.Core.Storage;

namespace RalriNor.Core.State;

/// <summary>
/// An account is <b>local</b> — its vault never leaves this machine — when it has nothing to
/// sync against: no server address and no server user in its settings.
/// </summary>
public static class AccountMode
{
    /// <summary>Nowhere to put the vault other than this machine.</summary>
    public static bool IsLocal(Settings s) =>
        s.WebdavUrl.Trim().Length == 0 && s.WebdavUser.Trim().Length == 0;

    /// <summary>This process's account, read from its current settings.</summary>
    public static bool IsLocal() => IsLocal(SettingsStore.Current);

    /// <summary>
    /// Another account's settings, for callers that reason about an account other than the one
    /// they are bound to. Unreadable settings read as local: an unknown account must never be
    /// provisioned, registered or synced against on the strength of a file we can't parse.
    /// </summary>
    public static bool IsLocal(string code)
    {
        // The bound account is read from the settings already loaded, not from disk.
        if (code == DataPaths.AccountCode) return IsLocal();
        var text = Files.ReadText(Path.Combine(DataPaths.AccountDirOf(code), "settings.json"));
        var s = text is null ? null : Json.Parse<Settings>(text);
        // A missing or unparseable settings file counts as local.
        return s is null || IsLocal(s);
    }
}
