namespace RalriNor.Core.Import;

using System;
using System.Collections.Generic;
using RalriNor.Core.Model;

// One disagreement found during a match-and-merge import. Carried with what's needed to flip
// the decision later and to apply it.
public sealed class ImportConflict
{
    public required string ItemId { get; init; }
    public required string Context { get; init; }
    public required string Field { get; init; }
    public required string LocalValue { get; init; }
    public required string ImportedValue { get; init; }
    /// <summary>
    /// Applied to the item named by ItemId when UseImported is set; the conflict itself holds no
    /// vault reference.
    /// </summary>
    public required Func<VaultItem, VaultItem> ApplyImported { get; init; }

    public bool UseImported { get; set; }
}

// Everything produced by one import, held until the user applies it. `Conflicts` is empty in the
// common no-differences case — `Additions` is then all there is.
public sealed class ImportPlan
{
    public required List<VaultItem> Additions { get; init; }
    public required List<ImportConflict> Conflicts { get; init; }

    // KeePass / FileZilla / Browser … — what the import is named as.
    public required string SourceLabel { get; init; }

    public int NewCount => Additions.Count;
}

// The one pending import, plus what is left to say once it is applied.
public static class PendingImport
{
    /// <summary>
    /// Only one plan can be pending: setting a new one replaces any earlier plan.
    /// </summary>
    public static ImportPlan? Plan { get; set; }
    public static string DoneMessage { get; set; } = "";
}
