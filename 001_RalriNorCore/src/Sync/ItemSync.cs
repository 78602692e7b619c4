/*
 * Runs one two-way sync round between the local vault and an ItemBox, where each item is its own
 * encrypted file in "items" or "trash", named from a hashed id and a millisecond timestamp.
 * RunOnceCore first syncs the device identity and folds in any legacy whole-vault file. It then
 * compares the remote copies, the local snapshot and the purge ledger to build pull, push and
 * sweep lists. It pulls and applies, re-reads local state and uploads, and only after a full
 * upload deletes replaced, stale, purged and expired copies. RunOnce retries the core pass once
 * under a rotated vault key, and Round carries the counts and notes.
 */
using System.Text.Json.Serialization;
using RalriNor.Core.Crypto;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Core.Storage;

namespace RalriNor.Core.Sync;

/// <summary>按条目做双向同步。
///
/// <para>每个条目在云上是一份独立文件，文件名带毫秒时间戳。合并 = 每条 id 取时间戳更大的一份，
/// 同一毫秒时删除胜出。</para>
///
/// <para>回收站里超过 30 天的墓碑会从云上清掉。</para></summary>
public static class ItemSync {
    /// <summary>nowAt 给测试用来固定「现在」；平常传 null。</summary>
    public static Round RunOnce(ItemBox box, byte[] vk, long? nowAt = null) {
        // The retry path only runs when at least one pulled file failed to decrypt or decode; a
        // result with zero undecryptable items returns as is.
        var r = RunOnceCore(box, vk, nowAt);
        if (r.Undecryptable <= 0) return r;
        // 有条目解不开：可能是账户轮换过库密钥。读到轮换标记、换上新库密钥后重试一次。
        if (!IdentitySync.ReadoptRotatedKey(box)) return r;
        // The key is read back from the session after ReadoptRotatedKey, and the retry happens
        // only when it differs from the key just used, so there is at most one retry per call.
        var key = AppState.Session?.Vk?.ToArray();
        if (key == null || key.SequenceEqual(vk)) return r;
        var retried = RunOnceCore(box, key, nowAt);
        var note = "检测到账户轮换过库密钥，已自动换上新密钥重试同步";
        if (!string.IsNullOrEmpty(retried.IdentityNote)) note += "；" + retried.IdentityNote;
        // All counts come from the retried pass; only the identity note is rebuilt, with the
        // rotation message placed in front of the retried pass's own note.
        return new Round(retried.Merged, retried.Uploaded, retried.Queued, retried.Swept,
            retried.MigratedLegacy, retried.Undecryptable, retried.LegacyNote, note);
    }

    private static Round RunOnceCore(ItemBox box, byte[] vk, long? nowAt) {
        // The account is captured before any network work, so the check after pulling can detect
        // an account switch that happened during the round.
        string actorAtStart = DataPaths.AccountCode;
        long now = nowAt ?? Util.Time.NowMs();

        // 设备身份先同步。
        string identityNote = "";
        // If identity sync throws, identityNote stays empty and the item sync goes on.
        try { identityNote = IdentitySync.SyncIdentity(box, vk, now); } catch { /* 单次失败不拖垮条目同步 */ }

        // 旧版本留下的整库文件（vault.pm）先并进本机库，再走下面的逐条目流程。见 MergeLegacyBlob。
        string legacy = MergeLegacyBlob(box, vk);
        bool legacyMigrated = legacy == "migrated";
        // For example, "skip:reason" yields "reason", while "migrated" or "" yields an empty note.
        string legacySkip = legacy.StartsWith("skip:") ? legacy["skip:".Length..] : "";

        // 1) 列出云上两个目录里的全部副本。
        var remote = new Dictionary<string, Versions>();
        // The listing order does not matter for the winner, because Versions.Add picks the newest
        // copy and prefers trash on a tie whatever the arrival order.
        foreach (string dir in new[] { "items", "trash" }) {
            foreach (string fileName in box.List(dir)) {
                var parsed = ItemNaming.ParseName(fileName);
                // File names that do not parse are ignored here and are never deleted by this
                // round.
                if (parsed == null) continue;
                string itemId = parsed.Value.itemId;
                if (!remote.TryGetValue(itemId, out var v)) remote[itemId] = v = new Versions();
                v.Add(parsed.Value.updatedAt, dir);
            }
        }

        // 2) 本机快照，按条目 id 的哈希对齐。
        var local = new Dictionary<string, VaultItem>();
        // Keys use ItemIdHash under the current key because pull and push paths are both built
        // from these keys, so they must match the ids parsed from remote names.
        foreach (var it in AppState.ItemsForSync(now)) local[ItemCrypto.ItemIdHash(vk, it.Id)] = it;

        // 3) 彻底清除过的条目在本机已经没有这一行，只记在台账里；从台账读出来，
        //    免得同步一次就把刚清掉的条目又拉回来。
        var ledger = new Dictionary<string, long>();
        // Maps each hashed id to the time it was purged locally.
        foreach (var (itemId, t) in PurgeLedger.Snapshot()) ledger[ItemCrypto.ItemIdHash(vk, itemId)] = t;

        var pull = new List<(string id, long at, string dir)>();
        var push = new List<(string id, VaultItem loc)>();
        var purgeSweep = new List<(string id, ItemSync.Versions versions)>();   // 本机已彻底清除、云上还留着的副本
        var rewind = new Dictionary<string, List<(long ts, string dir)>>(StringComparer.Ordinal);
        var replaced = new Dictionary<string, (long ts, string dir)>(StringComparer.Ordinal);

        // Iterates the union of local and remote ids, so every id seen on either side is
        // classified exactly once.
        foreach (string? itemId in local.Keys.Concat(remote.Keys).Distinct()) {
            var loc = local.TryGetValue(itemId, out var li) ? li : null;
            var rem = remote.TryGetValue(itemId, out var rv) ? rv : null;
            if (loc == null && rem != null) {
                // Remote copies are swept only when they are not newer than the purge. For
                // example, purged at 1000 with a remote copy at 900 gives a sweep, but a remote
                // copy at 1200 is pulled as a later edit.
                if (ledger.TryGetValue(itemId, out var purged) && rem.Ts <= purged) purgeSweep.Add((itemId, rem));  // 本机已清除：回收云上副本
                else pull.Add((itemId, rem.Ts, rem.Dir));   // 远端独有：拉
                continue;
            }
            if (loc != null && rem == null) { push.Add((itemId, loc)); continue; }  // 本机独有：推
            if (loc == null || rem == null) continue;

            bool remoteTrash = rem.Dir == "trash";
            // On equal timestamps the deleted side wins. At 500 on both sides, a locally deleted
            // item against a remote copy in items is pushed, and a live local item against a
            // remote copy in trash is pulled. When both sides agree on the state, the item is
            // neither pulled nor pushed.
            bool pushLocal = loc.UpdatedAt > rem.Ts
                || (loc.UpdatedAt == rem.Ts && loc.Deleted && !remoteTrash);   // 同毫秒删除胜出
            bool pullRemote = rem.Ts > loc.UpdatedAt
                || (rem.Ts == loc.UpdatedAt && remoteTrash && !loc.Deleted);

            // 同一条目在云上留了多份副本：不收掉的话过期副本会一直留着。
            var stale = rem.All.Where(x => x.ts != rem.Ts || x.dir != rem.Dir).ToList();
            if (stale.Count > 0) rewind[itemId] = stale;

            if (pullRemote) pull.Add((itemId, rem.Ts, rem.Dir));
            else if (pushLocal) {
                // When local wins, older remote copies are still pulled so their contents can be
                // merged before the local version overwrites them.
                foreach (var x in stale) pull.Add((itemId, x.ts, x.dir));   // 其余副本先拉下来合并
                push.Add((itemId, loc));
                // The winning remote copy is recorded so it is deleted only if this item's upload
                // succeeds.
                replaced[itemId] = (rem.Ts, rem.Dir);   // 上传成功后要清掉的旧远端副本
            }
        }

        // 4) 拉：别的设备改过的条目。
        var merged = new List<VaultItem>();
        int unreadable = 0;
        foreach (var (itemId, at, dir) in pull) {
            string? json;
            try { json = box.Get(dir + "/" + ItemNaming.FileName(itemId, at)); }
            catch { json = null; }
            // A file that vanished between listing and fetching is skipped without counting as
            // unreadable.
            if (json == null) continue;                      // 拉取时已被清掉：下一轮收敛
            string? text = ItemCrypto.Decrypt(vk, json);
            var one = text == null ? null : ItemJson.Decode(text);
            // Both a decryption failure and a JSON decode failure count as unreadable.
            if (one == null) { unreadable++; continue; }
            merged.Add(one);
        }

        // 同步途中账户变了：拉下来的东西不能落进另一个账户的库，这一轮放弃。
        if (DataPaths.AccountCode != actorAtStart) {
            // Nothing is applied, pushed or swept, and all counts are zero.
            return new Round(0, 0, 0, 0, false, 0, legacySkip, identityNote);
        }

        int mergedCount = AppState.ApplySyncItems(merged);

        // 拉取全部成功时才修补孤儿子条目，修补过的条目一并上传。
        if (unreadable == 0 && merged.Count == pull.Count) {
            foreach (string orphanId in AppState.HealOrphanChildren(now)) {
                var item = AppState.Vault.Items.FirstOrDefault(i => i.Id == orphanId);
                // Repaired ids are hashed with the same key so they line up with the nowLocal
                // lookup below.
                if (item != null) push.Add((ItemCrypto.ItemIdHash(vk, orphanId), item));
            }
        }
        // Items that don't decrypt may mean the vault key was rotated elsewhere: when this device
        // can take the new key, nothing is pushed or swept under the old one before RunOnce
        // retries with the new key.
        if (unreadable > 0 && IdentitySync.ReadoptRotatedKey(box)
            && AppState.Session?.Vk is { } rotated && !rotated.SequenceEqual(vk))
            return new Round(mergedCount, 0, 0, 0, legacyMigrated, unreadable, legacySkip, identityNote);
        // Newest edits come first, so when PutAll stops partway the most recent changes are the
        // ones that reached the box.
        push.Sort((x, y) => y.loc.UpdatedAt.CompareTo(x.loc.UpdatedAt));
        var nowLocal = new Dictionary<string, VaultItem>();
        // The snapshot is re-read after ApplySyncItems, so uploads carry the merged state rather
        // than the pre-pull version.
        foreach (var it in AppState.ItemsForSync(now)) nowLocal[ItemCrypto.ItemIdHash(vk, it.Id)] = it;
        var toPush = push.Where(p => nowLocal.ContainsKey(p.id)).ToList();   // 可能刚被拉下来删掉

        // 5) 推：上传时重读本机快照，用重读到的版本决定上哪个目录、文件名带哪个时间戳。
        var pushEnc = new List<(string id, string path, string json)>();
        foreach (var (itemId, _) in toPush) {
            var loc = nowLocal[itemId];
            // Directory and timestamp come from the re-read item, so a pull that changed or
            // deleted it is reflected in the uploaded path.
            string path = (loc.Deleted ? "trash" : "items") + "/" + ItemNaming.FileName(itemId, loc.UpdatedAt);
            pushEnc.Add((itemId, path, ItemCrypto.Encrypt(vk, ItemJson.Encode(loc))));
        }
        // PutAll's return value is used as the number of leading entries stored; Take(put) below
        // relies on that prefix order.
        int put = pushEnc.Count == 0 ? 0 : box.PutAll(pushEnc.Select(e => (e.path, e.json)));
        if (put < pushEnc.Count) {
            // Throwing here skips every deletion step, so no remote copy is removed when any
            // upload is incomplete.
            throw new System.Exception($"{box.Name}：传到第 {put + 1} 条时失败了");
        }

        // 6) 上传成功之后才清掉旧副本。
        var uploaded = pushEnc.Take(put).Select(e => e.id).ToList();
        int swept = 0;
        foreach (string itemId in uploaded) {
            if (!replaced.TryGetValue(itemId, out var rec)) continue;
            // swept counts delete attempts; failures inside TryDel still increment it.
            TryDel(box, rec.dir + "/" + ItemNaming.FileName(itemId, rec.ts));
            swept++;
        }
        // 同一条目多出来的过期副本。
        foreach (var (itemId, list) in rewind) {
            foreach (var x in list) {
                TryDel(box, x.dir + "/" + ItemNaming.FileName(itemId, x.ts));
                swept++;
            }
        }
        // 本机已彻底清除的条目：云上的全部副本。
        foreach (var (itemId, versions) in purgeSweep) {
            foreach (var x in versions.All) {
                TryDel(box, x.dir + "/" + ItemNaming.FileName(itemId, x.ts));
                swept++;
            }
        }
        // 墓碑只保留近 30 天的。
        foreach (var (itemId, v) in remote) {
            // Only each id's winning copy is checked. A trash copy is removed once it is older
            // than TombstoneKeepMs relative to now.
            if (v.Dir == "trash" && now - v.Ts > VaultModel.TombstoneKeepMs) {
                TryDel(box, "trash/" + ItemNaming.FileName(itemId, v.Ts));
                swept++;
            }
        }

        // 有变动才重写设备清单。
        if (put > 0 || mergedCount > 0 || swept > 0) {
            try { box.PutManifest(ManifestJson()); }
            catch { /* 清单写失败不影响本轮结果 */ }
        }

        // Reached on every round that did not abort, even when nothing changed.
        AppState.MarkItemGeneration();
        return new Round(mergedCount, put, Math.Max(0, toPush.Count - put), swept,
            legacyMigrated, unreadable, legacySkip, identityNote);
    }

    private static void TryDel(ItemBox box, string path) {
        try { box.Del(path); } catch { /* 删不掉的残留留给下一轮 */ }
    }

    /// <summary>
    /// Result of one sync round: counts for merged, uploaded, queued and swept items, whether the
    /// legacy file was migrated, the undecryptable count, and the legacy and identity notes.
    /// </summary>
    public sealed class Round {
        public Round(int merged, int uploaded, int queued, int swept, bool migratedLegacy, int undecryptable, string? legacyNote, string? identityNote = "") {
            Merged = merged; Uploaded = uploaded; Queued = queued; Swept = swept; MigratedLegacy = migratedLegacy;
            Undecryptable = undecryptable; LegacyNote = legacyNote; IdentityNote = identityNote;
        }

        /// <summary>本轮别的设备合进来的（可能为零）。</summary>
        public int Merged { get; }
        public int Uploaded { get; }
        public int Queued { get; }
        public int Swept { get; }
        /// <summary>是否在上传前把旧版本的整库文件并进了本机库。</summary>
        public bool MigratedLegacy { get; }
        /// <summary>拉下来却解不开（库密钥不一样，或者内容损坏）的条目数。</summary>
        public int Undecryptable { get; }
        public string? LegacyNote { get; }
        /// <summary>同一轮里设备身份的同步结论。空串 = 没出状况。</summary>
        public string? IdentityNote { get; }
    }

    /// <summary>一个条目在云上的副本。同一条目理论上只有一份，
    /// 但也可能留下不止一份——见 <see cref="Add"/>。</summary>
    private sealed class Versions {
        /// <summary>
        /// Ts starts at 0, so the first copy with a positive timestamp always becomes the winner.
        /// </summary>
        public long Ts;
        public string Dir = "items";
        public readonly System.Collections.Generic.List<(long ts, string dir)> All = new System.Collections.Generic.List<(long ts, string dir)>();   // 同一条目的全部副本

        public void Add(long at, string inDir) {
            All.Add((at, inDir));
            // 见同步循环里的比较：同毫秒下回收站那份优先。
            if (at > Ts || (at == Ts && inDir == "trash" && Dir != "trash")) { Ts = at; Dir = inDir; }
        }
    }

    /// <summary>设备清单：本机标识、名称、最近改动时间与存活/回收站条目数。</summary>
    private sealed class DeviceManifest {
        [JsonPropertyName("device")] public string Device { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("at")] public long At { get; set; }
        [JsonPropertyName("live")] public int Live { get; set; }
        [JsonPropertyName("trashed")] public int Trashed { get; set; }
    }

    /// <summary>
    /// Builds the manifest from the in-memory vault. At is the largest UpdatedAt, or 0 when the
    /// vault has no items, and Trashed counts items flagged Deleted.
    /// </summary>
    private static string ManifestJson() {
        var items = AppState.Vault.Items;
        return Json.Of(new DeviceManifest {
            Device = DeviceIdentity.DeviceId(),
            Name = string.IsNullOrWhiteSpace(SettingsStore.Current.DeviceName)
                ? "未命名设备" : SettingsStore.Current.DeviceName,
            At = items.Count == 0 ? 0L : items.Max(i => i.UpdatedAt),
            Live = VaultModel.Live(AppState.Vault).Count,
            Trashed = items.Count(i => i.Deleted),
        });
    }

    /// <summary>把云上旧版本的「整库文件」并进本机库。带签名信封的先验签：签名成立才并，
    /// 发件设备未配对或签名不对就跳过并给出说明；没有信封的旧文件直接用库密钥解。
    /// 返回 "migrated"、"skip:原因" 或空串。</summary>
    private static string MergeLegacyBlob(ItemBox box, byte[] vk) {
        // When no whole-vault upload is needed, or the file cannot be read or is absent, an empty
        // string is returned and no note is shown.
        if (!VaultModel.NeedsWholeVaultUpload(AppState.Vault)) return "";
        string? text;
        try { text = box.Get("vault.pm"); }
        catch { return ""; }
        if (text == null) return "";
        // NotEnvelope falls through to the default branch, which treats the text as a bare vault
        // file.
        switch (SyncEnvelopeCrypto.ParseAndVerify(text)) {
            case SyncEnvelopeCrypto.Check.Ok ok:
                var parsed = VaultFileFormat.Parse(ok.Env.Blob);
                if (parsed == null) return "";
                string? signedBody = VaultFileFormat.DecryptBody(parsed, vk);
                if (signedBody == null) return "skip:云端旧库用本机库密钥解不开，已跳过（库不是同一个）";
                AppState.ApplyMergedRemote(signedBody);
                // Only the signed path marks the sending device as synced.
                TrustStore.MarkSynced(ok.Env.Device);
                return "migrated";
            case SyncEnvelopeCrypto.Check.Untrusted u:
                // A device without a name is shown by at most the first six characters of its id.
                return "skip:云端旧库来自未配对设备「" + (string.IsNullOrWhiteSpace(u.Name) ? u.DeviceId[..Math.Min(6, u.DeviceId.Length)] : u.Name) + "」，已跳过（不影响条目同步）";
            case SyncEnvelopeCrypto.Check.BadSignature:
                return "skip:云端旧库签名校验失败，已跳过（不影响条目同步）";
            default:
                var bareParsed = VaultFileFormat.Parse(text);
                if (bareParsed == null) return "";
                string? bareBody = VaultFileFormat.DecryptBody(bareParsed, vk);
                if (bareBody == null) return "skip:云端旧库用本机库密钥解不开，已跳过（库不是同一个）";
                AppState.ApplyMergedRemote(bareBody);
                return "migrated";
        }
    }
}
