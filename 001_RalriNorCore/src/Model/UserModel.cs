/*
 * JSON records for the synced user profile and the device-local trust file; each property's wire
 * name is fixed by its JsonPropertyName attribute, so renaming a C# property keeps the format,
 * while changing an attribute string stops existing files from reading into that property.
 * UserProfile carries the device list and the grow-only removed list that DeviceListMerge
 * combines: a device stays listed only while no removed entry with its id has an At at least as
 * large as its AddedAt. TrustFile and TrustedDevice stand apart and take no part in that merge.
 */
namespace RalriNor.Core.Model;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

// userprofile.json — the user (SRS §2.7.1); cloud replica: users/{userId}/profile.json.
public sealed class UserProfile
{
    [JsonPropertyName("userId")] public string UserId { get; set; } = "";
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("accountCode")] public string AccountCode { get; set; } = "";
    [JsonPropertyName("avatar")] public string Avatar { get; set; } = "";
    [JsonPropertyName("pepper")] public string Pepper { get; set; } = "";
    [JsonPropertyName("devices")] public List<UserDeviceRec> Devices { get; set; } = new();
    [JsonPropertyName("removedDevices")] public List<RemovedDeviceRec> RemovedDevices { get; set; } = new();
    [JsonPropertyName("createdAt")] public long CreatedAt { get; set; }

    /// <summary>
    /// Deep copy: new device and removed-device records are built, so editing the copy's lists or
    /// records leaves this profile untouched; a null RemovedDevices, as a JSON null can leave it,
    /// comes back as an empty list.
    /// </summary>
    public UserProfile Clone() => new()
    {
        UserId = UserId, DisplayName = DisplayName, AccountCode = AccountCode,
        Avatar = Avatar, Pepper = Pepper, CreatedAt = CreatedAt,
        Devices = Devices.Select(d => new UserDeviceRec
            { DeviceId = d.DeviceId, Name = d.Name, PubKey = d.PubKey, AddedAt = d.AddedAt, Platform = d.Platform }).ToList(),
        RemovedDevices = (RemovedDevices ?? new()).Select(t =>
            new RemovedDeviceRec { DeviceId = t.DeviceId, At = t.At }).ToList(),
    };
}

public sealed class UserDeviceRec
{
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("pubKey")] public string PubKey { get; set; } = "";
    /// <summary>
    /// Compared with a removed entry's At: AddedAt 100 with a removal at 100 hides the device,
    /// while a re-add at 150 shows it again; 0 counts as unknown and is filled from the other side
    /// in a merge.
    /// </summary>
    [JsonPropertyName("addedAt")] public long AddedAt { get; set; }
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
}

// An entry of the removed list in users/{u}/profile.json, keyed by deviceId:
// "this device is removed", `at` = the instant of removal (grow-only, obsolete ids are cleaned up).
public sealed class RemovedDeviceRec
{
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("at")] public long At { get; set; }
}

// trust.json — DEVICE-LOCAL (not synced), kept under the `devices` key for migration (SRS §2.7.2).
public sealed class TrustFile
{
    [JsonPropertyName("devices")] public List<TrustedDevice> Devices { get; set; } = new();
}

public sealed class TrustedDevice
{
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("publicKey")] public string PublicKey { get; set; } = "";
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("pairedAt")] public long PairedAt { get; set; }
    [JsonPropertyName("lastSyncAt")] public long LastSyncAt { get; set; }
}
