using System.Text.Json.Serialization;

namespace RalriNor.Core.Model;

/// <summary>
/// Serialized by name, so renaming a member changes stored JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ItemKind
{
	/// <summary>A folder node.</summary>
	CATEGORY,
	/// <summary>A leaf credential.</summary>
	ENTRY
}
