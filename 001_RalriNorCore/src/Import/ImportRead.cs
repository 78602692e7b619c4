/*
 * Holds the result of reading one import source: Ok carries the items and a label, and Fail
 * carries only a message.
 */
using RalriNor.Core.Model;

namespace RalriNor.Core.Import;

/// <summary>读完一份导入来源的结果。</summary>
public sealed class ImportRead
{
    public IReadOnlyList<VaultItem>? Items { get; private init; }
    public string? Error { get; private init; }
    /// <summary>
    /// On failure the label stays empty.
    /// </summary>
    public string Label { get; private init; } = "";

    public static ImportRead Ok(IReadOnlyList<VaultItem> items, string label) => new() { Items = items, Label = label };
    public static ImportRead Fail(string message) => new() { Error = message };
}
