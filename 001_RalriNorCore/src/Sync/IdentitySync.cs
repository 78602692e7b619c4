using RalriNor.Core.Crypto;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using RalriNor.Core.Util;

namespace RalriNor.Core.Sync;

/// <summary>
/// The purely-offline device fix: the account identity file syncs
/// through the web-app's encrypted cloud folder, so the recovery CODE completes sign-in
/// on a device holding NOTHING but that code.
///
/// One-way bootstrap (local missing/corrupt + valid remote → adopt) + two-way merge
/// (valid both sides → higher Rev wins, equal Rev falls back to the later UpdatedAt, with
/// the device rosters merged). Convergence is by pull. Remote adoption is authorised by the
/// vault key the caller already opened and by a trusted writer signature.
/// </summary>
public static class IdentitySync
{
    public const string IdentityFile = "user.pmu";

    // MARK: - Sync

    /// Returns a presentable status for the cycle.
    public static string SyncIdentity(ItemBox box, byte[] vk, long? nowAt = null)
    {
        string account = DataPaths.AccountCode;
        long now = nowAt ?? Time.NowMs();
        // Raw text is kept so the local file can be pushed byte-for-byte rather than
        // re-serialised.
        string? localText = Safe(() => Files.ReadText(DataPaths.UserFile));
        var local = SafeParse(localText);
        var remote = SafeParse(Safe(() => box.Get(IdentityFile)));

        if (remote is null)
        {
            // Pushes only if the account did not change while reading; the salt is noted even when
            // the push fails.
            if (local is not null && DataPaths.AccountCode == account && !Push(box, localText!))
                return "账户身份没能传上网盘：其它设备会看不到这个账户";
            if (local is not null) AppState.NoteIdentitySalt(local.Salt);
            return "";
        }
        // A cloud copy that cannot be opened with this vault key or whose writer signature fails
        // is ignored entirely, never adopted or overwritten.
        if (!IdentityAcceptable(remote, vk)) return "";

        // Bootstrap path: no usable local file, so the verified cloud copy is taken as is.
        if (local is null) return AdoptRemote(box, remote, vk, now, account);
        if (DataPaths.AccountCode != account) return "";

        if (remote.UserId == local.UserId)
        {
            // Local wins on a higher Rev, or on equal Rev with a strictly later UpdatedAt; a full
            // tie falls to adoption of the cloud copy.
            if (local.Rev > remote.Rev || (local.Rev == remote.Rev && local.UpdatedAt > remote.UpdatedAt))
            {
                // If the rosters already agree, the untouched local text is pushed.
                var text = MergeRemoteDevices(local, remote, vk, now, account) ?? localText!;
                if (!Push(box, text)) return "账户身份没能更新到网盘（本机这版还没上去）";
                AppState.NoteIdentitySalt(local.Salt);
                return "";
            }
            return AdoptRemote(box, remote, vk, now, account, local);
        }
        // Different user ids mean two separate identities; the older profile wins, with ties
        // broken by the ordinally smaller user id, so every device picks the same one.
        var localProfile = UserFileFormat.OpenProfile(local, vk);
        var remoteProfile = UserFileFormat.OpenProfile(remote, vk);
        if (localProfile is null || remoteProfile is null) return "";
        if (remoteProfile.CreatedAt < localProfile.CreatedAt
            || (remoteProfile.CreatedAt == localProfile.CreatedAt
                && string.CompareOrdinal(remote.UserId, local.UserId) < 0))
            return AdoptRemote(box, remote, vk, now, account);
        if (DataPaths.AccountCode != account) return "";
        // Push failure is ignored here; the other side converges when it next pulls.
        Safe(() => box.Put(IdentityFile, localText!));
        AppState.NoteIdentitySalt(local.Salt);
        return "检测到两份不同的账户身份，已统一为本机的（对端下次同步会跟过来）";
    }

    // MARK: - Revocation (kernel identity sync)

    internal static bool LocalRevoked(UserFileFormat.ParsedUserFile remote, UserFileFormat.ParsedUserFile local, byte[] vk)
    {
        // A file for another identity, or one not newer than the local copy, can never revoke this
        // device.
        if (remote.UserId != local.UserId) return false;
        if (local.Rev >= remote.Rev) return false;
        // The writer must verify against a key THIS device already TOFU-pinned for it, or
        // one already present in this device's own identity file. Never against the remote file's
        // self-described '_devices' — a key that travels with the file proves nothing about who
        // really wrote it.
        foreach (var e in remote.Entries)
            if (e.Type == UserFileFormat.EntryDevice && e.Id == DeviceIdentity.DeviceId()) return false;
        byte[]? trustedPub = TrustStore.PublicKeyOf(remote.WriterDeviceId);
        if (trustedPub is null)
        {
            var localProfile = UserFileFormat.OpenProfile(local, vk);
            var localRec = localProfile?.Devices.FirstOrDefault(d => d.DeviceId == remote.WriterDeviceId);
            if (localRec is not null) trustedPub = Primitives.Unb64(localRec.PubKey);
        }
        // Without a trusted key for the writer the answer is "not revoked", so an unverifiable
        // file cannot remove this device.
        return trustedPub is not null && UserFileFormat.VerifyWriter(remote, trustedPub);
    }

    private static bool IdentityAcceptable(UserFileFormat.ParsedUserFile parsed, byte[] vk)
    {
        var profile = UserFileFormat.OpenProfile(parsed, vk);
        if (profile is null) return false;
        // A writer is trusted via a key this device already pinned for it
        // (trustedPub), or via the writer's own record inside the profile it would adopt.
        byte[]? trustedPub = TrustStore.PublicKeyOf(parsed.WriterDeviceId);
        // A pinned key decides alone: the profile's own record is tried only for a writer with none.
        if (trustedPub is not null) return UserFileFormat.VerifyWriter(parsed, trustedPub);
        foreach (var d in profile.Devices)
        {
            if (d.DeviceId != parsed.WriterDeviceId) continue;
            var key = Primitives.Unb64(d.PubKey);
            if (key is not null && UserFileFormat.VerifyWriter(parsed, key)) return true;
        }
        return false;
    }

    // MARK: - Merge

    private static string? MergeRemoteDevices(UserFileFormat.ParsedUserFile local,
        UserFileFormat.ParsedUserFile remote, byte[] vk, long now, string account)
    {
        try
        {
            var lp = UserFileFormat.OpenProfile(local, vk);
            var rp = UserFileFormat.OpenProfile(remote, vk);
            if (lp is null || rp is null) return null;
            var (devices, removed, changed) = DeviceListMerge.Merge(
                lp.Devices, rp.Devices, lp.RemovedDevices, rp.RemovedDevices);
            // Null tells the caller to push the local text unchanged.
            if (!changed) return null;
            var merged = lp.Clone();
            merged.Devices = devices;
            merged.RemovedDevices = removed;
            var (text, session) = UserFileFormat.RewriteProfile(
                new UserFileFormat.UserSession(local.UserId, local.Rev, local.UpdatedAt, vk,
                    AppState.CachedPepper(), local.KekSpec, local.Salt, local.Entries, lp, null, DeviceIdentity.DeviceId()),
                merged, DeviceIdentity.DeviceId(), DeviceIdentity.PrivateKey(), now);
            // The file is written and the session adopted only while the same account is current;
            // a failed write returns null and leaves the session as it was.
            if (DataPaths.AccountCode != account || !Files.WriteText(DataPaths.UserFile, text)) return null;
            AppState.AdoptIdentity(session);
            return text;
        }
        catch { return null; }
    }

    // MARK: - Adoption

    private static string AdoptRemote(ItemBox box, UserFileFormat.ParsedUserFile remote, byte[] vk, long now,
        string account, UserFileFormat.ParsedUserFile? local = null)
    {
        if (DataPaths.AccountCode != account) return "";
        var adopted = UserFileFormat.AdoptUserFile(remote, vk, DeviceIdentity.DeviceId(), DeviceIdentity.PublicKey(),
            DeviceIdentity.PrivateKey(), AppState.CachedPepper(),
            SettingsStore.Current.DeviceName, now);
        if (adopted is null) return "";
        var (blob, isNew, session) = adopted.Value;
        // Local roster entries are folded into the adopted profile so adopting cannot drop devices
        // known only here.
        var merged = MergeIntoAdopted(local, session, vk, now, account);
        if (merged is not null)
        {
            blob = merged.Value.text;
            session = merged.Value.session;
        }
        if (DataPaths.AccountCode != account) return "";
        if (!Files.WriteText(DataPaths.UserFile, blob))
            return "云端身份下载后写不进本机";
        AppState.AdoptIdentity(session);
        // Pushes back only when adoption added this device or the merge changed the roster; a
        // plain adoption leaves the cloud copy alone.
        if (isNew || merged is not null)
            Safe(() => box.Put(IdentityFile, blob));
        AppState.NoteIdentitySalt(session.Salt);
        return isNew
            ? "已接入云端账户身份（账户密码与账户密钥以它为准）"
            : "已同步账户身份";
    }

    // A fresh session could otherwise adopt a concurrent roster under its own
    // now-newer _profile `at` and destroy another device's entry.
    private static (string text, UserFileFormat.UserSession session)? MergeIntoAdopted(
        UserFileFormat.ParsedUserFile? local, UserFileFormat.UserSession adopted, byte[] vk, long now, string account)
    {
        try
        {
            string deviceId = DeviceIdentity.DeviceId();
            var localProfile = local is null ? null : UserFileFormat.OpenProfile(local, vk);
            var (devices, removed, changed) = DeviceListMerge.MergeAdopted(
                adopted.Profile.Devices, adopted.Profile.RemovedDevices,
                localProfile?.Devices, localProfile?.RemovedDevices,
                deviceId, Primitives.B64(DeviceIdentity.PublicKey()), "windows",
                SettingsStore.Current.DeviceName, now);
            if (!changed) return null;
            var merged = adopted.Profile.Clone();
            merged.Devices = devices;
            merged.RemovedDevices = removed;
            // The rewritten profile is re-signed with this device's key and stamped with now.
            var (text, session) = UserFileFormat.RewriteProfile(
                new UserFileFormat.UserSession(adopted.UserId, adopted.Rev, adopted.UpdatedAt, adopted.Vk,
                    adopted.Pepper ?? AppState.CachedPepper(), adopted.KekSpec, adopted.Salt, adopted.Entries,
                    merged, null, deviceId),
                merged, deviceId, DeviceIdentity.PrivateKey(), now);
            if (DataPaths.AccountCode != account) return null;
            return (text, session);
        }
        catch { return null; }
    }

    /// Re-reads the cloud identity file and, when this device can open it with its own
    /// device key, hands the rotated identity over to the app state.
    public static bool ReadoptRotatedKey(ItemBox box)
    {
        try
        {
            string? identityFile = Safe(() => box.Get(IdentityFile));
            if (identityFile is null) return false;
            // Unlike SafeParse, a parse exception here is caught by the outer handler and yields
            // false.
            var parsed = UserFileFormat.Parse(identityFile);
            if (parsed is null) return false;
            var session = UserFileFormat.OpenWithDevice(parsed, DeviceIdentity.DeviceId(), DeviceIdentity.PrivateKey());
            if (session is null) return false;
            return AppState.AdoptRotatedIdentity(parsed, session);
        }
        catch { return false; }
    }

    private static bool Push(ItemBox box, string text)
    {
        try { return box.Put(IdentityFile, text); }
        catch { return false; }
    }

    private static string? Safe(Func<string?> f)
    {
        try { return f(); } catch (Exception) { return null; }
    }

    private static void Safe(Action a)
    {
        try { a(); } catch (Exception) { }
    }

    private static UserFileFormat.ParsedUserFile? SafeParse(string? text)
    {
        if (text is null) return null;
        try { return UserFileFormat.Parse(text); } catch (Exception) { return null; }
    }
}
