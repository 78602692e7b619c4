using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalriNor.Core;

/// <summary>
/// The one JSON dialect of the suite's files: camelCase names unless a [JsonPropertyName] says
/// otherwise, enums as their attributes decide.
/// </summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>Null for empty or malformed text.</summary>
    public static T? Parse<T>(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return default;
        try { return JsonSerializer.Deserialize<T>(text, Options); }
        catch (JsonException) { return default; }
        catch (NotSupportedException) { return default; }
    }

    public static string Of<T>(T value) => JsonSerializer.Serialize(value, Options);
}
