namespace RalriNor.Core.Model;

/// <summary>
/// JSON of one item (a synced item file's plaintext) and of a whole vault (the body of vault.pm),
/// in the suite's one dialect (<see cref="Json"/>): the [JsonPropertyName]s of VaultModel, enums by
/// name. The same item always gives the same text, so two encodings can be compared as strings.
/// </summary>
public static class ItemJson
{
    public static string Encode(VaultItem item) => Json.Of(item);

    /// <summary>Null for empty or malformed text.</summary>
    public static VaultItem? Decode(string text) => Json.Parse<VaultItem>(text);

    public static string EncodeVault(Vault vault) => Json.Of(vault);

    /// <summary>Null for empty or malformed text.</summary>
    public static Vault? DecodeVault(string text) => Json.Parse<Vault>(text);
}
