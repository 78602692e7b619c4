using RalriNor.Core.Crypto;
using RalriNor.Core.State;
using RalriNor.Core.Storage;

namespace RalriNor.Core.Sync;

/// <summary>
/// The non-destructive identity strictness+UX drivers: detect a
/// revocation or a master-password rotation from another device, WITHOUT touching any
/// local data (no key commit, no salt change, no device.key delete, no item write-back).
/// Only raises the banner / bounces the user to recovery. Actual state change happens via
/// the user's explicit, auto-pushed recovery action — never here.
///
/// Preserves Windows' cancel-path contract exactly: state-raising events are gated on
/// the captured account still being current.
/// </summary>
public static class IdentityEventDetector
{
    /// Call BEFORE UserCloudStore.sync has run this pass (same ordering constraint as the
    /// old detectors): identity sync inside that sync would clobber the remote being compared,
    /// and box (in memory) can't change without the caller committing it.
    public static IdentityEvent Detect(ItemBox box, byte[] vk)
    {
        // Captured before any read so each raising branch can confirm the same account is still
        // current; if it changed meanwhile, nothing is marked.
        string account = DataPaths.AccountCode;
        try
        {
            var local = SafeParse(Files.ReadText(DataPaths.UserFile));
            var remote = SafeParse(box.Get(IdentitySync.IdentityFile));
            // With no readable cloud copy there is nothing to compare, so no event is raised.
            if (remote is null) return IdentityEvent.None;

            // Revocation is checked first, so when both apply a removed device reports Removed,
            // not MasterRotated.
            if (local is not null && IdentitySync.LocalRevoked(remote, local, vk))
            {
                if (DataPaths.AccountCode != account) return IdentityEvent.None;
                AppState.MarkKicked();
                return IdentityEvent.Removed;
            }
            if (local is not null && !remote.Salt.SequenceEqual(local.Salt))
            {
                var known = SettingsStore.Current.CloudSalt;
                // Only raise when this is a real, new master-password rotation, never
                // a transient cloud salt / user file mismatch.
                bool cloudSaltChanged = known.Length > 0 && Primitives.B64(remote.Salt) != known;
                bool localDirty = SettingsStore.Current.IdentityDirty;
                // A salt difference while local identity edits are still unpushed is ignored
                // unless the cache confirms the cloud moved on its own.
                if (cloudSaltChanged || !localDirty)
                {
                    if (DataPaths.AccountCode != account) return IdentityEvent.None;
                    AppState.MarkMasterRotated();
                    return IdentityEvent.MasterRotated;
                }
            }
            // Pepper comparison is skipped while local identity changes are unpushed, since the
            // cloud copy is then expected to lag.
            if (local is not null && !SettingsStore.Current.IdentityDirty)
            {
                byte[]? remoteDp = UserFileFormat.DevicePepper(remote);
                // Prefers the live session's pepper, then the one in the local file, then the
                // cached one.
                byte[]? localDp = AppState.UserSession?.Pepper ?? UserFileFormat.DevicePepper(local)
                                    ?? AppState.CachedPepper();
                if (remoteDp is not null && localDp is not null && !remoteDp.SequenceEqual(localDp))
                {
                    if (DataPaths.AccountCode != account) return IdentityEvent.None;
                    AppState.MarkMasterRotated();
                    return IdentityEvent.MasterRotated;
                }
            }
            return IdentityEvent.None;
        }
        catch { return IdentityEvent.None; }
    }

    /// <summary>
    /// Unreadable or malformed text is treated like a missing file.
    /// </summary>
    private static UserFileFormat.ParsedUserFile? SafeParse(string? text)
    {
        if (text is null) return null;
        try { return UserFileFormat.Parse(text); } catch { return null; }
    }
}
