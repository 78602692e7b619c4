using RalriNor.Core.Util;

namespace RalriNor.Core.Storage;

/// <summary>
/// Items deleted forever on this device, id → when (purged.json, <see cref="DataPaths.PurgedFile"/>),
/// so that a sync does not bring them back from another copy.
/// </summary>
public static class PurgeLedger
{
    static readonly object Gate = new();

    /// <summary>A copy of the ledger as it is on disk.</summary>
    public static Dictionary<string, long> Snapshot()
    {
        lock (Gate) return Json.Parse<Dictionary<string, long>>(Files.ReadText(DataPaths.PurgedFile)) ?? new();
    }

    public static void Record(IEnumerable<string> ids)
    {
        lock (Gate)
        {
            var all = Snapshot();
            var now = Time.NowMs();
            foreach (var id in ids) all[id] = now;
            Directory.CreateDirectory(DataPaths.Dir);
            Files.WriteText(DataPaths.PurgedFile, Json.Of(all));
        }
    }

    public static void Clear()
    {
        lock (Gate) Files.Delete(DataPaths.PurgedFile);
    }
}
