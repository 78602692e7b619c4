using RalriNor.Core.Crypto;
using RalriNor.Core.Model;
using RalriNor.Core.Util;

namespace RalriNor.Core.Storage;

/// <summary>
/// The devices this device trusts (trusted.json, <see cref="DataPaths.TrustFile"/>): device-local, never synced;
/// filled from the account profile's device list and read to verify what other devices signed.
/// </summary>
public static class TrustStore
{
    static readonly object Gate = new();

    public static List<TrustedDevice> Current { get; private set; } = new();

    public static void Load()
    {
        lock (Gate) Current = Json.Parse<TrustFile>(Files.ReadText(DataPaths.TrustFile))?.Devices ?? new();
    }

    static void Save(List<TrustedDevice> devices)
    {
        Current = devices;
        Directory.CreateDirectory(DataPaths.Dir);
        Files.WriteText(DataPaths.TrustFile, Json.Of(new TrustFile { Devices = devices }));
    }

    public static TrustedDevice? Find(string deviceId) => Current.FirstOrDefault(d => d.DeviceId == deviceId);

    /// <summary>The device's public key, or null when the device is unknown or its key does not decode.</summary>
    public static byte[]? PublicKeyOf(string deviceId)
    {
        var d = Find(deviceId);
        return d == null || d.PublicKey.Length == 0 ? null : Primitives.Unb64(d.PublicKey);
    }

    public static void MarkSynced(string deviceId)
    {
        lock (Gate)
        {
            var d = Find(deviceId);
            if (d == null) return;
            d.LastSyncAt = Time.NowMs();
            Save(Current);
        }
    }

    /// <summary>
    /// Makes the trusted list the profile's device list: new devices are added, departed ones dropped,
    /// names and keys follow the profile; pairing and sync times already known are kept.
    /// </summary>
    public static void SyncFromProfile(List<UserDeviceRec> devices)
    {
        lock (Gate)
        {
            var now = Time.NowMs();
            var next = devices.Where(d => d.DeviceId.Length > 0).Select(d =>
            {
                var old = Find(d.DeviceId);
                return new TrustedDevice
                {
                    DeviceId = d.DeviceId,
                    Name = d.Name.Length > 0 ? d.Name : old?.Name ?? "",
                    PublicKey = d.PubKey.Length > 0 ? d.PubKey : old?.PublicKey ?? "",
                    Platform = d.Platform.Length > 0 ? d.Platform : old?.Platform ?? "",
                    PairedAt = old?.PairedAt > 0 ? old.PairedAt : d.AddedAt > 0 ? d.AddedAt : now,
                    LastSyncAt = old?.LastSyncAt ?? 0,
                };
            }).ToList();
            Save(next);
        }
    }

    public static void Remove(string deviceId)
    {
        lock (Gate) Save(Current.Where(d => d.DeviceId != deviceId).ToList());
    }

    public static void Clear()
    {
        lock (Gate)
        {
            Current = new();
            Files.Delete(DataPaths.TrustFile);
        }
    }
}
