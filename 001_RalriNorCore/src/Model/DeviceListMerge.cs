namespace RalriNor.Core.Model;

using System.Collections.Generic;
using System.Linq;

// Field-level merge of the user's device list (SRS §2.7.4):
//   key DeviceId · grow-only · a REMOVED LIST travels with it (ids never to return).
public static class DeviceListMerge
{
    // Removed list: the UNION of both sides (grow-only).
    public static (List<RemovedDeviceRec> Removed, bool Grew) MergeRemoved(
        IReadOnlyList<RemovedDeviceRec>? local, IReadOnlyList<RemovedDeviceRec>? remote)
    {
        // Insertion order of first sight is kept in `ids`; the dictionary alone would lose the
        // output order.
        var ids = new List<string>();
        var atById = new Dictionary<string, long>();
        var grew = false;
        foreach (var t in local ?? System.Array.Empty<RemovedDeviceRec>())
        {
            if (string.IsNullOrEmpty(t.DeviceId)) continue;
            if (!atById.TryGetValue(t.DeviceId, out var existing))
            {
                atById[t.DeviceId] = t.At;
                ids.Add(t.DeviceId);
            }
            else if (t.At > existing)
            {
                atById[t.DeviceId] = t.At;
                grew = true;
            }
        }
        foreach (var t in remote ?? System.Array.Empty<RemovedDeviceRec>())
        {
            if (string.IsNullOrEmpty(t.DeviceId)) continue;
            if (!atById.TryGetValue(t.DeviceId, out var existing))
            {
                atById[t.DeviceId] = t.At;
                ids.Add(t.DeviceId);
                grew = true;
            }
            else if (t.At > existing)
            {
                atById[t.DeviceId] = t.At;
                grew = true;
            }
        }
        // Each id appears once, carrying the largest `At` seen on either side, e.g. local (a,5) +
        // remote (a,9),(b,3) gives (a,9),(b,3) with Grew true.
        return (ids.Select(id => new RemovedDeviceRec { DeviceId = id, At = atById[id] }).ToList(), grew);
    }

    // Local list with `deviceId` recorded as removed (keeps any earlier instant).
    public static List<RemovedDeviceRec> WithRemoved(
        IReadOnlyList<RemovedDeviceRec> current, string deviceId, long at)
    {
        // Copies every entry so raising `At` below never mutates the caller's records; entries
        // with empty ids are dropped.
        var list = (current ?? System.Array.Empty<RemovedDeviceRec>())
            .Where(t => !string.IsNullOrEmpty(t.DeviceId))
            .Select(t => new RemovedDeviceRec { DeviceId = t.DeviceId, At = t.At }).ToList();
        if (string.IsNullOrEmpty(deviceId)) return list;
        var i = list.FindIndex(t => t.DeviceId == deviceId);
        // Max keeps the later instant, so a removal can never move backward in time.
        if (i >= 0) list[i].At = System.Math.Max(list[i].At, at);
        else list.Add(new RemovedDeviceRec { DeviceId = deviceId, At = at });
        return list;
    }

    // A device counts as removed when its tombstone is at least as new as it (so the
    // same id can still be re-added later, at a later instant).
    static bool IsRemoved(string deviceId, long addedAt,
        IReadOnlyDictionary<string, long> tombstones)
        => deviceId.Length > 0 && tombstones.TryGetValue(deviceId, out var at) && at >= addedAt;

    // Returns the merged list and whether the result CHANGED versus `local`
    // (the caller republishes only on change). PubKey never changes for a device
    // id (it is bound to userId), so no conflict exists there.
    public static (List<UserDeviceRec> Merged, List<RemovedDeviceRec> Removed, bool Changed)
        Merge(
            IReadOnlyList<UserDeviceRec> local,
            IReadOnlyList<UserDeviceRec> remote,
            IReadOnlyList<RemovedDeviceRec>? localRemoved = null,
            IReadOnlyList<RemovedDeviceRec>? remoteRemoved = null)
    {
        // Tombstones from both sides apply before any device is kept, so a removal on either side
        // wins over a stale record on the other.
        var (removed, removedGrew) = MergeRemoved(localRemoved, remoteRemoved);
        var tombstones = new Dictionary<string, long>();
        foreach (var t in removed) tombstones[t.DeviceId] = t.At;

        var remoteById = new Dictionary<string, UserDeviceRec>();
        foreach (var d in remote)
            if (d.DeviceId.Length > 0) remoteById[d.DeviceId] = d;

        // A grown removed list alone is a change, even when no device record differs.
        var changed = removedGrew;
        var merged = new List<UserDeviceRec>(local.Count + remote.Count);
        var seen = new HashSet<string>();

        foreach (var rec in local)
        {
            // A device without an id cannot be merged — keep as it is.
            if (rec.DeviceId.Length == 0) { merged.Add(rec); continue; }
            if (IsRemoved(rec.DeviceId, rec.AddedAt, tombstones))
            {
                changed = true; // a removed device must leave the published list
                continue;
            }
            // Marked seen only when kept, so a removed local id is also blocked in the remote pass
            // by the same tombstone check.
            seen.Add(rec.DeviceId);
            if (!remoteById.TryGetValue(rec.DeviceId, out var r)) { merged.Add(rec); continue; }

            // Each field keeps the local value unless it is empty or zero, in which case the
            // remote value fills the gap.
            var name = string.IsNullOrEmpty(rec.Name) ? r.Name : rec.Name;      // local wins
            var added = rec.AddedAt > 0 ? rec.AddedAt : r.AddedAt;
            var platform = string.IsNullOrEmpty(rec.Platform) ? r.Platform : rec.Platform;
            // A new record is built only when a field was filled in, so unchanged local records
            // keep their identity.
            if (name != rec.Name || added != rec.AddedAt || platform != rec.Platform)
            {
                changed = true;                                                 // republish with the completion
                merged.Add(new UserDeviceRec
                {
                    DeviceId = rec.DeviceId, Name = name, PubKey = rec.PubKey,
                    AddedAt = added, Platform = platform,
                });
            }
            else merged.Add(rec);
        }

        // Remote-only devices append after all local ones, keeping local order first in the
        // result.
        foreach (var rec in remote)
        {
            // Never resurrect a device removed on another device (SRS §2.7.4).
            if (rec.DeviceId.Length > 0 && !seen.Contains(rec.DeviceId)
                && !IsRemoved(rec.DeviceId, rec.AddedAt, tombstones))
            { merged.Add(rec); seen.Add(rec.DeviceId); changed = true; }
        }
        return (merged, removed, changed);
    }

    // The record MY current device must publish into a snapshot.
    // Merges `adopted` (the user's current list, live from the cloud) with MY local
    // list (`local` + `localRemoved`) when there is one; without a local list — plain linking,
    // §2.7.6 — returns the adopted list together with the forwarded removed-list as is.
    // Keeps laundering away: every write computes the record set of the CURRENT
    // user — a vault adopted from another user's snapshot cannot carry a foreign
    // device into this user's list. A current device that is on the removed list
    // is not added back.
    public static (List<UserDeviceRec> Merged, List<RemovedDeviceRec> Removed, bool Changed)
        MergeAdopted(IReadOnlyList<UserDeviceRec> adopted, IReadOnlyList<RemovedDeviceRec>? adoptedRemoved,
            IReadOnlyList<UserDeviceRec>? local, IReadOnlyList<RemovedDeviceRec>? localRemoved,
            string myDeviceId, string myPublicKeyB64, string myPlatform, string myName, long now)
    {
        // Without a local list only `adopted` feeds the merge, but `localRemoved` still applies,
        // so local removals are honoured either way.
        var merged = local != null
            ? Merge(adopted, local, adoptedRemoved, localRemoved)
            : Merge(adopted, System.Array.Empty<UserDeviceRec>(), adoptedRemoved, localRemoved);

        var mine = merged.Merged.FirstOrDefault(d => d.DeviceId == myDeviceId && d.DeviceId.Length > 0);
        if (mine == null)
        {
            // A device id on the removed list never re-adds itself here, regardless of the removal
            // instant.
            if (merged.Removed.Any(t => t.DeviceId == myDeviceId))
                return merged;
            // Fallback name is the first six characters of the id, or the whole id when it is
            // shorter.
            merged.Merged.Add(new UserDeviceRec
            {
                DeviceId = myDeviceId,
                Name = string.IsNullOrWhiteSpace(myName)
                    ? myDeviceId.Substring(0, System.Math.Min(6, myDeviceId.Length))
                    : myName.Trim(),
                PubKey = myPublicKeyB64,
                AddedAt = now,
                Platform = myPlatform,
            });
            return (merged.Merged, merged.Removed, true);
        }
        // An existing name is only filled, never overwritten, and only from a non-blank `myName`.
        var name = string.IsNullOrWhiteSpace(mine.Name) && !string.IsNullOrWhiteSpace(myName)
            ? myName.Trim() : mine.Name;
        var platform = string.IsNullOrEmpty(mine.Platform) ? myPlatform : mine.Platform;
        if (name == mine.Name && platform == mine.Platform)
            return merged;
        // The record is replaced rather than edited, so instances shared with the input lists stay
        // unchanged.
        var i = merged.Merged.IndexOf(mine);
        merged.Merged[i] = new UserDeviceRec
        {
            DeviceId = mine.DeviceId, Name = name, PubKey = mine.PubKey,
            AddedAt = mine.AddedAt, Platform = platform,
        };
        return (merged.Merged, merged.Removed, true);
    }
}
