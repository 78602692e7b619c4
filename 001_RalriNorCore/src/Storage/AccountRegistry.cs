using System.Text.Json;

namespace RalriNor.Core.Storage;

/// <summary>
/// Local registry of every account that has ever logged in on this OS user —
/// a name→code map plus which one is current.
///
/// Accounts share one device directory, and the per-account subfolders keyed by
/// account code carry the data (see <see cref="DataPaths"/>).
/// </summary>
public static class AccountRegistry
{
    static string FilePath => DataPaths.AccountsRegistryFile;
    /// <summary>
    /// Starts empty with no current account so callers can read it before Load runs.
    /// </summary>
    public static AccountsRegistry Data { get; private set; } = new("", null);

    /// <summary>
    /// A missing, unreadable or unparseable registry file falls back to an empty registry rather
    /// than throwing; the next save then overwrites the bad file.
    /// </summary>
    public static void Load() =>
        Data = Json.Parse<AccountsRegistry>(Files.ReadText(FilePath) ?? "") ?? new("", null);

    /// <summary>
    /// A failed write is ignored: the in-memory Data stays changed while the file on disk keeps the
    /// old content.
    /// </summary>
    static void Save() => Files.WriteText(FilePath, Json.Of(Data));

    public static int Count => Data.Accounts.Count;
    public static List<AccountEntry> List() => Data.Accounts;

    /// <summary>The friendly name recorded for <paramref name="code"/>, falling back to the code itself.</summary>
    public static string NameOf(string code)
    {
        // Registry name wins; the account's own account.json is only consulted when the registry
        // name is blank.
        var fromRegistry = Data.Accounts.FirstOrDefault(a => a.Code == code)?.Name;
        if (!string.IsNullOrWhiteSpace(fromRegistry))
            return fromRegistry;
        var fromLocal = TryReadField(Path.Combine(DataPaths.AccountDirOf(code), "account.json"), "accountName");
        return string.IsNullOrWhiteSpace(fromLocal) ? code : fromLocal;
    }

    /// <summary>
    /// The account this OS user is on, or <c>null</c> if none — the honest "nobody is logged in"
    /// answer. A ghost entry points at nothing, so report it as none; otherwise every caller below
    /// this line never learns the registry is stale.
    /// </summary>
    public static string? CurrentCode()
    {
        if (string.IsNullOrWhiteSpace(Data.Current)) return null;
        // A Current that names no entry reads as null, so a stale pointer never reaches callers.
        return Data.Accounts.Any(a => a.Code == Data.Current) ? Data.Current : null;
    }

    public static void Add(string code, string name, bool pending = false)
    {
        // Adding an existing code is a no-op; the name and pending flag of the existing entry are
        // left as they were.
        if (Data.Accounts.Any(a => a.Code == code)) return;
        // Builds a new list instead of appending, so a reference returned earlier by List never
        // changes under its holder.
        var list = new List<AccountEntry>(Data.Accounts)
        {
            new(code, name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), pending, false)
        };
        Data = new(Data.Current, list);
        Save();
    }

    /// <summary>True when the account still needs first-time setup.</summary>
    public static bool IsPending(string code)
        => !string.IsNullOrWhiteSpace(code) && Data.Accounts.FirstOrDefault(a => a.Code == code)?.Pending == true;

    /// <summary>Marks the account so the app forces first-time setup on its next unlock.</summary>
    public static void MarkPending(string code) => SetPending(code, true);

    /// <summary>Clears that marker, normally once a local profile exists for the account.</summary>
    public static void MarkInitialized(string code) => SetPending(code, false);

    static void SetPending(string code, bool pending)
    {
        // An unknown code is ignored without saving, so the file is only rewritten when an entry
        // really changes.
        if (Data.Accounts.All(a => a.Code != code)) return;
        var list = Data.Accounts.Select(a => a.Code == code ? a with { Pending = pending } : a).ToList();
        Data = new(Data.Current, list);
        Save();
    }

    /// <summary>True when the account has been marked as kicked.</summary>
    public static bool IsKicked(string code)
        => !string.IsNullOrWhiteSpace(code) && Data.Accounts.FirstOrDefault(a => a.Code == code)?.Kicked == true;

    public static void MarkKicked(string code)
    {
        if (string.IsNullOrWhiteSpace(code) || Data.Accounts.All(a => a.Code != code)) return;
        var list = Data.Accounts.Select(a => a.Code == code ? a with { Kicked = true } : a).ToList();
        Data = new(Data.Current, list);
        Save();
    }

    public static void ClearKicked(string code)
    {
        if (string.IsNullOrWhiteSpace(code) || Data.Accounts.All(a => a.Code != code)) return;
        var list = Data.Accounts.Select(a => a.Code == code ? a with { Kicked = false } : a).ToList();
        Data = new(Data.Current, list);
        Save();
    }

    public static void SetCurrent(string code)
    {
        // Switching to an unknown code is ignored, so Current can only be set to a registered
        // account here.
        if (Data.Accounts.All(a => a.Code != code)) return;
        var list = Data.Accounts
            .Select(a => a.Code == code ? a with { LastUsed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() } : a)
            .ToList();
        Data = new(code, list);
        Save();
    }

    /// <summary>
    /// Changes an account's code in the registry, moving the current-account pointer with it.
    /// Refuses a code the registry already has rather than merging two entries.
    /// </summary>
    public static void ChangeCode(string oldCode, string newCode)
    {
        // Equal codes, a missing old code or an existing new code all leave the registry
        // untouched.
        if (oldCode == newCode) return;
        if (Data.Accounts.All(a => a.Code != oldCode)) return;
        if (Data.Accounts.Any(a => a.Code == newCode)) return;
        // The current pointer follows the renamed entry; otherwise it would be left naming a code
        // that no longer exists.
        var current = Data.Current == oldCode ? newCode : Data.Current;
        var list = Data.Accounts.Select(a => a.Code == oldCode ? a with { Code = newCode } : a).ToList();
        Data = new(current, list);
        Save();
    }

    public static void Rename(string code, string name)
    {
        // A blank name is refused, so NameOf never has to fall through just because of a rename.
        if (string.IsNullOrWhiteSpace(name) || Data.Accounts.All(a => a.Code != code)) return;
        var list = Data.Accounts.Select(a => a.Code == code ? a with { Name = name } : a).ToList();
        Data = new(Data.Current, list);
        Save();
    }

    /// <summary>
    /// Drops an account's entry *and falls back to another one*. Removing the current
    /// account from the registry but leaving <c>Current</c> pointed at it produced a
    /// device with accounts but no selected one — every prompt then printed a blank name.
    /// </summary>
    public static void Remove(string code)
    {
        var list = Data.Accounts.Where(a => a.Code != code).ToList();
        var current = Data.Current;
        // Only removing the current account moves the pointer; with no accounts left Current
        // becomes empty.
        if (current == code)
        {
            // Prefer an account that actually has data over the most recently *recorded* one.
            current = list.Where(a => HasLocalData(a.Code)).OrderByDescending(a => a.LastUsed).FirstOrDefault()?.Code
                      ?? list.OrderByDescending(a => a.LastUsed).FirstOrDefault()?.Code
                      ?? "";
        }
        Data = new(current, list);
        Save();
    }

    /// <summary>True if this device still holds anything for the account.</summary>
    public static bool HasLocalData(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return false;
        var dir = DataPaths.AccountDirOf(code);
        // Any one of the three files counts as data; settings.json alone does not.
        return File.Exists(Path.Combine(dir, "vault.pm"))
            || File.Exists(Path.Combine(dir, "user.pmu"))
            || File.Exists(Path.Combine(dir, "account.json"));
    }

    /// <summary>
    /// Strikes registry entries that point at nothing. <see cref="CurrentIsGhost"/> only catches the
    /// one the pointer sits on; this catches the rest. One with no data has no vault to lose, so
    /// dropping it can't cost anyone anything.
    /// </summary>
    public static void PruneEmptyAccounts()
    {
        // Runs a file check per entry, so the cost grows with the number of accounts.
        var ghosts = Data.Accounts.Where(a => !HasLocalData(a.Code)).Select(a => a.Code).ToList();
        if (ghosts.Count == 0) return;

        var keep = Data.Accounts.Where(a => !ghosts.Contains(a.Code)).ToList();
        var current = Data.Current;
        // Unlike Remove, the fallback here ignores whether a kept account has data, because every
        // kept entry already has some.
        if (ghosts.Contains(current)) current = keep.OrderByDescending(a => a.LastUsed).FirstOrDefault()?.Code ?? "";
        Data = new(current, keep);
        Save();
    }

    /// <summary>True when the recorded current account has nothing on this device.</summary>
    public static bool CurrentIsGhost() => !string.IsNullOrWhiteSpace(Data.Current) && !HasLocalData(Data.Current);

    /// <summary>Files that belong <em>per account</em> — everything else under the data dir stays shared.</summary>
    static readonly string[] AccountDirFiles = ["vault.pm", "user.pmu", "settings.json", "account.json", "trusted.json", "purged.json", "avatar_photo"];

    /// <summary>
    /// One-time move of a pre-multi-account data dir: its per-account files migrate into a subfolder
    /// named by account code. Runs only when no account code was passed, no test sandbox is active,
    /// and the base dir still holds a flat-layout account.
    /// </summary>
    public static void MigrateLegacyIfNeeded()
    {
        // Migration only runs for a process started without an account, since the flat layout is
        // what such a process reads.
        if (DataPaths.AccountCode is not null) return;     // a code was passed in: that's a real account
        if (DataPaths.Overridden) return;                  // a test sandbox is empty by design

        Load();
        var baseDir = DataPaths.BaseDir;
        // Nothing to migrate unless the base dir itself still holds one of the account files.
        if (!File.Exists(Path.Combine(baseDir, "vault.pm")) && !File.Exists(Path.Combine(baseDir, "user.pmu"))
            && !File.Exists(Path.Combine(baseDir, "account.json"))) return;

        // Settings hold the code when the vault itself predates the split; otherwise mint one.
        var code = TryReadField(Path.Combine(baseDir, "settings.json"), "accountCode");
        // A freshly minted code is not checked against existing account folders, so the
        // Directory.Exists check below is the guard against a clash.
        if (string.IsNullOrWhiteSpace(code)) code = State.AccountCode.Random();
        // Returning here leaves the flat files in place in the base dir.
        if (Data.Accounts.Any(a => a.Code == code)) return; // already registered: nothing to move

        var legacyDir = DataPaths.AccountDirOf(code);
        // Stopping before any move keeps the flat files untouched if the target folder is already
        // there.
        if (Directory.Exists(legacyDir)) return;            // a stray dir of the same name: don't overwrite it

        // Files are moved with overwrite; the list covers only per-account files, so the shared
        // ones stay in the base dir.
        Directory.CreateDirectory(legacyDir);
        foreach (var file in AccountDirFiles)
        {
            var from = Path.Combine(baseDir, file);
            if (File.Exists(from)) File.Move(from, Path.Combine(legacyDir, file), true);
        }

        // Secure key material is per-account too; the device identity keys stay shared.
        var secure = Path.Combine(baseDir, "secure");
        if (Directory.Exists(secure))
        {
            var targetSecure = Path.Combine(legacyDir, "secure");
            Directory.CreateDirectory(targetSecure);
            foreach (var f in Directory.GetFiles(secure))
            {
                var name = Path.GetFileName(f);
                // These two names match the keys that SecureStore keeps in the device-wide secure
                // dir.
                if (name is "device_priv.bin" or "device_pub.bin") continue;
                File.Move(f, Path.Combine(targetSecure, name), true);
            }
        }

        DataPaths.SetAccount(code); // read the migrated account.json as this account, not the shared one
        var displayName = TryReadField(Path.Combine(legacyDir, "account.json"), "accountName") ?? "";
        // Add runs before SetCurrent because SetCurrent ignores codes the registry doesn't have.
        Add(code, displayName);
        SetCurrent(code);
        // Binds the process to the account the registry now reports, which is null if the save
        // failed to register it.
        DataPaths.SetAccount(CurrentCode());
    }

    static string? TryReadField(string path, string field)
    {
        try
        {
            // A missing file reads as an empty object, and malformed JSON is caught below; both
            // give null.
            using var doc = JsonDocument.Parse(Files.ReadText(path) ?? "{}");
            // Only string values count; numbers, nulls and nested objects return null.
            return doc.RootElement.TryGetProperty(field, out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
