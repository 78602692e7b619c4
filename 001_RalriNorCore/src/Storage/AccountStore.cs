namespace RalriNor.Core.Storage;

/// <summary>The account's local record (account.json): whether it was set up, its name and the wrong-password streak.</summary>
public sealed class AccountMeta
{
    public bool Created { get; set; }
    public string AccountName { get; set; } = "";
    public string UserId { get; set; } = "";
    public int FailCount { get; set; }
    /// <summary>Unix ms until which the master password is not tried; 0 when no failure is recorded.</summary>
    public long LockUntil { get; set; }
}

public static class AccountStore
{
    static readonly object Gate = new();

    public static AccountMeta Current { get; private set; } = new();

    public static void Load()
    {
        lock (Gate) Current = Json.Parse<AccountMeta>(Files.ReadText(DataPaths.AccountFile)) ?? new AccountMeta();
    }

    /// <summary>Changes the record and writes it at once.</summary>
    public static void Update(Action<AccountMeta> change)
    {
        lock (Gate)
        {
            change(Current);
            Directory.CreateDirectory(DataPaths.Dir);
            Files.WriteText(DataPaths.AccountFile, Json.Of(Current));
        }
    }
}
