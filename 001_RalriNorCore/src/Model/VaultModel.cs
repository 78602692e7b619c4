/*
 * Vault items and their merge: each item is settled by last-writer-wins on UpdatedAt, and the
 * passwords of both copies are pooled into one current password plus a short history. MergeVaults
 * walks the remote items and calls MergeItem against the local copy with the same id; MergeItem
 * calls MergePasswordHistory, which reads PwStampsOf for both copies. A deleted item stays as a
 * tombstone (Deleted with DeletedAt) so the removal travels through merges, until PurgeTombstones
 * drops it after its keep time.
 */
namespace RalriNor.Core.Model;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using RalriNor.Core.Crypto;

// A previous password with the moment it was set (SRS G.2.2.v1.21–v1.24).
public sealed class PwStamp
{
    [JsonPropertyName("pw")] public string Pw { get; set; } = "";
    [JsonPropertyName("at")] public long At { get; set; }
}

public sealed class VaultItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("kind")] public ItemKind Kind { get; set; } = ItemKind.ENTRY;
    [JsonPropertyName("parentId")] public string? ParentId { get; set; }  // TOKEN → its platform; platform/link → the current user
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("password")] public string Password { get; set; } = "";   // TOKEN: at the top level — the TOTP secret
    [JsonPropertyName("pwSetAt")] public long PwSetAt { get; set; }
    [JsonPropertyName("pwHistory")] public List<PwStamp> PwHistory { get; set; } = new();  // newest first; cap 5
    [JsonPropertyName("url")] public string Url { get; set; } = "";              // for a TOKEN: the servers the token is valid for (comma/space separated; "" = universal)
    [JsonPropertyName("note")] public string Note { get; set; } = "";
    [JsonPropertyName("sortKey")] public long SortKey { get; set; }
    [JsonPropertyName("updatedAt")] public long UpdatedAt { get; set; }
    [JsonPropertyName("deleted")] public bool Deleted { get; set; }
    [JsonPropertyName("deletedAt")] public long DeletedAt { get; set; }  // for tombstone GC
    [JsonPropertyName("totp")] public TotpConfig? Totp { get; set; }     // non-null = TOKEN (SRS G.2.2.v1.10–v1.11)
    // true = a PLATFORM for tokens (not for passwords).
    [JsonPropertyName("tokenHost")] public bool TokenHost { get; set; }

    /// <summary>
    /// Deep-copies the history stamps and, through TotpConfig.Clone, the TOTP settings, so
    /// MergePasswordHistory can rewrite the result without touching either input.
    /// </summary>
    public VaultItem Clone() => new()
    {
        Id = Id, Kind = Kind, ParentId = ParentId, Title = Title, Username = Username,
        Password = Password, PwSetAt = PwSetAt, Url = Url, Note = Note, SortKey = SortKey,
        PwHistory = PwHistory.Select(s => new PwStamp { Pw = s.Pw, At = s.At }).ToList(),
        UpdatedAt = UpdatedAt, Deleted = Deleted, DeletedAt = DeletedAt, Totp = Totp?.Clone(),
        TokenHost = TokenHost,
    };

    /// <summary>
    /// Field-by-field equality, history compared pairwise in order; MergeItem uses it to tell
    /// whether merging altered the local copy.
    /// </summary>
    public bool SameAs(VaultItem o) =>
        Id == o.Id && Kind == o.Kind && ParentId == o.ParentId && Title == o.Title &&
        Username == o.Username && Password == o.Password && PwSetAt == o.PwSetAt &&
        PwHistory.Count == o.PwHistory.Count &&
        PwHistory.Zip(o.PwHistory).All(x => x.First.Pw == x.Second.Pw && x.First.At == x.Second.At) &&
        Url == o.Url && Note == o.Note && SortKey == o.SortKey &&
        UpdatedAt == o.UpdatedAt && Deleted == o.Deleted && DeletedAt == o.DeletedAt &&
        (Totp == null ? o.Totp == null : Totp.SameAs(o.Totp)) && TokenHost == o.TokenHost;
}

public sealed class Vault
{
    [JsonPropertyName("schema")] public int Schema { get; set; } = VaultModel.SchemaItems;
    [JsonPropertyName("rev")] public long Rev { get; set; } = 1;
    [JsonPropertyName("updatedAt")] public long UpdatedAt { get; set; }
    [JsonPropertyName("deviceName")] public string DeviceName { get; set; } = "";   // default name of new PLATFORMS
    [JsonPropertyName("items")] public List<VaultItem> Items { get; set; } = new();
}

public static class VaultModel
{
    public const int SchemaBlob = 1;     // v1.15 format (whole vault as one AES-GCM blob)
    public const int SchemaItems = 2;    // v1.16: vault/items/{id}.enc
    public const int MaxPwHistory = 5;
    /// <summary>
    /// 30 × 24 × 3600 × 1000 = 2,592,000,000 ms, above int's maximum, hence the long literal.
    /// </summary>
    public const long TombstoneKeepMs = 30L * 24 * 3600 * 1000;  // item-tombstone TTL in the vault

    public static Vault Empty(long now = 0) => new() { Schema = SchemaItems, Rev = 1, UpdatedAt = now };

    // The whole vault must be uploaded (v1.16 migration): a pre-item-layout file.
    public static bool NeedsWholeVaultUpload(Vault v) => v.Schema < SchemaItems || v.Rev <= 1;

    public static List<VaultItem> Live(this Vault v) => v.Items.Where(i => !i.Deleted).ToList();
    public static VaultItem? EntryById(this Vault v, string id) => v.Items.FirstOrDefault(i => i.Id == id && !i.Deleted);

    public static bool IsToken(this VaultItem i) => i.Totp != null;
    public static bool IsTokenHost(this VaultItem i) => i.ParentId == null && i.TokenHost;
    /// <summary>
    /// ParentId null, TokenHost false and Totp null make an item both a password host and a
    /// platform; with TokenHost true it is a token host and still a platform.
    /// </summary>
    public static bool IsPasswordHost(this VaultItem i) => i.ParentId == null && !i.TokenHost && !i.IsToken();
    public static bool IsPlatform(this VaultItem i) => i.ParentId == null && !i.IsToken();

    // All of an item's passwords with their times: its own plus history.
    public static List<PwStamp> PwStampsOf(VaultItem i)
    {
        var list = new List<PwStamp>();
        // An empty current password adds no stamp; a missing PwSetAt falls back to UpdatedAt as
        // its time.
        if (i.Password.Length > 0) list.Add(new PwStamp { Pw = i.Password, At = i.PwSetAt > 0 ? i.PwSetAt : i.UpdatedAt });
        list.AddRange(i.PwHistory);
        return list;
    }

    // The newest unique passwords of two copies become the item's current password + history (v1.22).
    public static VaultItem MergePasswordHistory(VaultItem winner, VaultItem other)
    {
        var seen = new HashSet<string>();
        var stamps = new List<PwStamp>();
        // Pools both copies, drops stamps with no text or no time, goes newest first and keeps
        // only the first stamp of each password text: A@300, B@200 on one side and A@100, C@250 on
        // the other give A@300, C@250, B@200.
        foreach (var s in PwStampsOf(winner).Concat(PwStampsOf(other))
            .Where(s => s.Pw.Length > 0 && s.At > 0).OrderByDescending(s => s.At))
            if (seen.Add(s.Pw)) stamps.Add(s);
        if (stamps.Count == 0) return winner;
        var r = winner.Clone();
        r.Password = stamps[0].Pw;
        r.PwSetAt = stamps[0].At;
        // With eight distinct stamps the newest becomes current, the next five the history, and
        // the oldest two are dropped.
        r.PwHistory = stamps.Skip(1).Take(MaxPwHistory).ToList();
        return r;
    }

    public static (VaultItem Winner, bool Changed) MergeItem(VaultItem? cur, VaultItem next)
    {
        if (cur == null) return (next, true);
        // On equal times a deletion wins so a removal is not undone; otherwise a tie keeps the
        // local copy.
        var takeNext = next.UpdatedAt > cur.UpdatedAt ||
            (next.UpdatedAt == cur.UpdatedAt && next.Deleted && !cur.Deleted);
        var winner = takeNext ? next : cur;
        var loser = takeNext ? cur : next;
        // Passwords are pooled only when both copies are live; a tombstone wins or loses whole.
        var r = !winner.Deleted && !loser.Deleted ? MergePasswordHistory(winner, loser) : winner;
        // Changed is true when the remote copy won or when pooling gave the local copy new
        // passwords; a remote copy that lost and added nothing leaves it false.
        return (r, takeNext || !r.SameAs(cur));
    }

    // Item merge by id (SRS G.2.2.v1.12; v1.16 — plus the history of passwords, v1.22).
    public static (Vault Merged, int Added) MergeVaults(Vault local, Vault remote)
    {
        var map = new Dictionary<string, VaultItem>();
        foreach (var i in local.Items) map[i.Id] = i;
        var added = 0;
        foreach (var r in remote.Items)
        {
            var cur = map.TryGetValue(r.Id, out var existing) ? existing : null;
            var (winner, changed) = MergeItem(cur, r);
            // Counts every changed item, updated ones as well as new ones.
            if (changed) added++;
            map[r.Id] = winner;
        }
        return (new Vault
        {
            Schema = VaultModel.SchemaItems,
            Rev = Math.Max(local.Rev, remote.Rev) + 1,
            UpdatedAt = Math.Max(local.UpdatedAt, remote.UpdatedAt) + 1,
            DeviceName = local.DeviceName,
            Items = map.Values.OrderBy(i => i.SortKey).ToList(),
        }, added);
    }

    // Drops tombstones older than keepMs.
    public static Vault PurgeTombstones(Vault v, long now, long keepMs = TombstoneKeepMs) =>
        new()
        {
            Schema = v.Schema,
            Rev = v.Rev,
            UpdatedAt = v.UpdatedAt,
            DeviceName = v.DeviceName,
            Items = v.Items.Where(i => !i.Deleted || now - i.DeletedAt < keepMs).ToList(),
        };
}
