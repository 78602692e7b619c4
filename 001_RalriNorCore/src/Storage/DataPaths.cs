namespace RalriNor.Core.Storage;

/// <summary>
/// Where the suite keeps its data on this machine, and who is using it.
/// <para>
/// Two axes: a base directory shared by everyone on the OS user (device keys, the account
/// registry), and a per-account subdirectory holding one account's vault and settings —
/// so several accounts can live on one device instead of clobbering each other.
/// </para>
/// </summary>
public static class DataPaths
{
    /// <summary>
    /// Overridden by a value set through Override; a blank variable is treated as unset.
    /// </summary>
    public const string EnvVar = "RALRINOR_DATA_DIR"; // test hook: relocate the base dir

    static string? _override;
    public static void Override(string dir) => _override = dir;
    /// <summary>
    /// Only Override sets this, not the environment variable, so MigrateLegacyIfNeeded still runs
    /// when the base dir comes from the variable.
    /// </summary>
    public static bool Overridden => _override is not null;

    /// <summary>
    /// The account whose vault this process is using — null on a device still
    /// carrying the pre-multi-account flat layout, which stays readable as-is.
    /// </summary>
    public static string? AccountCode { get; private set; }
    /// <summary>
    /// Blank codes are stored as null, so Dir falls back to the flat base-dir layout instead of an
    /// "accounts/" subfolder with an empty name.
    /// </summary>
    public static void SetAccount(string? code) =>
        AccountCode = string.IsNullOrWhiteSpace(code) ? null : code;

    public static string BaseDir
    {
        get
        {
            var env = Environment.GetEnvironmentVariable(EnvVar);
            // Order of precedence: Override first, then the environment variable, then
            // ".PasswordManager" under the user profile.
            var dir = _override ?? (string.IsNullOrWhiteSpace(env) ? null : env)
                      ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".PasswordManager");
            // Created on every read, so callers may assume the base dir exists; the per-account
            // Dir is not created here.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>The active account's directory — where the vault and settings live.</summary>
    public static string Dir => AccountCode is null ? BaseDir : Path.Combine(BaseDir, "accounts", AccountCode);

    /// <summary>
    /// Resolves against the account currently set, so the same property gives different paths after
    /// a SetAccount call.
    /// </summary>
    public static string Of(params string[] parts) { var all = new List<string>{Dir}; all.AddRange(parts); return Path.Combine(all.ToArray()); }

    public static string VaultFile => Of("vault.pm");
    public static string UserFile => Of("user.pmu");
    public static string SettingsFile => Of("settings.json");
    public static string AccountFile => Of("account.json");
    public static string TrustFile => Of("trusted.json");
    public static string PurgedFile => Of("purged.json");
    public static string AvatarFile => Of("avatar_photo");
    /// <summary>
    /// The lock, logs, registry and device keys sit in the base dir so they are shared across
    /// accounts.
    /// </summary>
    public static string LockFile => Path.Combine(BaseDir, "app.lock");
    public static string LogsDir => Path.Combine(BaseDir, "logs");
    /// <summary>The account's key material.</summary>
    public static string SecureDir => Of("secure");
    /// <summary>Device-global key material, shared by every account on this computer.</summary>
    public static string DeviceSecureDir => Path.Combine(BaseDir, "secure");
    /// <summary>Local registry of accounts that have logged in on this OS user.</summary>
    public static string AccountsRegistryFile => Path.Combine(BaseDir, "accounts.json");
    /// <summary>Where every account's own folder lives, keyed by account code.</summary>
    public static string AccountsRoot => Path.Combine(BaseDir, "accounts");
    /// <summary>
    /// The code is joined unchecked; nothing here limits it to the eight-digit form.
    /// </summary>
    public static string AccountDirOf(string code) => Path.Combine(AccountsRoot, code);
    /// <summary>File holding setup-time overrides.</summary>
    public static string PrefillFile => Path.Combine(BaseDir, "prefill.json");
}
