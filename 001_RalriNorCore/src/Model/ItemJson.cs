namespace RalriNor.Core.Model;

using System;
using System.Linq;
using System.Text.Json;

/// <summary>
/// JSON of one item (a synced item file's plaintext) and of a whole vault (the body of vault.pm).
/// Field names come from the [JsonPropertyName]s in VaultModel, enums are written by name; the
/// same item always gives the same text, so two encodings can be compared as strings.
/// </summary>
public static class ItemJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
    };

    public static string Encode(VaultItem item) => JsonSerializer.Serialize(item, Options);

    /// <summary>Null for empty or malformed text.</summary>
    public static VaultItem? Decode(string text)
    {
        var item = Parse<VaultItem>(text);
        return item == null ? null : Normalize(item);
    }

    public static string EncodeVault(Vault vault) => JsonSerializer.Serialize(vault, Options);

    /// <summary>Null for empty or malformed text.</summary>
    public static Vault? DecodeVault(string text)
    {
        var v = Parse<Vault>(text);
        if (v == null) return null;
        v.DeviceName ??= "";
        v.Items = (v.Items ?? new()).Where(i => i != null).Select(Normalize).ToList();
        return v;
    }

    private static T? Parse<T>(string? text) where T : class
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonSerializer.Deserialize<T>(text, Options); }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>An explicit JSON null in a text field becomes "" (and a null history empty), as a new item has.</summary>
    private static VaultItem Normalize(VaultItem i)
    {
        i.Id ??= "";
        i.Title ??= "";
        i.Username ??= "";
        i.Password ??= "";
        i.Url ??= "";
        i.Note ??= "";
        i.PwHistory = (i.PwHistory ?? new()).Where(s => s != null).ToList();
        foreach (var s in i.PwHistory) s.Pw ??= "";
        if (i.Totp != null) i.Totp.Secret ??= "";
        return i;
    }
}
