/*
 * Defines the JSON shape of the account list, meaning each entry's code, name, last-used value and
 * pending/kicked flags, plus the registry's current code. Accounts never returns null.
 */
namespace RalriNor.Core.Storage;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

// 账户注册表：账户代码列表与当前账户。
public sealed record AccountEntry(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string Name = "",
    [property: JsonPropertyName("lastUsed")] long LastUsed = 0,
    [property: JsonPropertyName("pending")] bool Pending = false,
    [property: JsonPropertyName("kicked")] bool Kicked = false);

public sealed record AccountsRegistry(
    [property: JsonPropertyName("current")] string Current = "",
    [property: JsonPropertyName("accounts")] List<AccountEntry>? AccountsField = null)
{
    /// <summary>
    /// When the "accounts" array is absent, each read returns a new empty list, so items added to
    /// it are not kept.
    /// </summary>
    [JsonIgnore] // 只序列化 AccountsField
    public List<AccountEntry> Accounts => AccountsField ?? new();
}
