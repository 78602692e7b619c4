/*
 * Applies a reviewed import plan to the vault. Conflicts marked to use the imported value replace
 * the local item with the same Id, and additions are cloned and appended. Every touched item gets
 * one shared timestamp, and the rebuilt list replaces the vault before the pending plan is
 * cleared.
 */
using System.Linq;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Core.Util;

namespace RalriNor.Core.Import;

/// <summary>执行导入：按选择落到库里。</summary>
public static class ImportApplier
{
    public static void Apply(ImportPlan plan)
    {
        long now = Time.NowMs();
        List<VaultItem> items = AppState.Vault.Items.ToList();
        var byId = items.ToDictionary(i => i.Id, i => i);

        foreach (ImportConflict conflict in plan.Conflicts)
        {
            if (conflict.UseImported && byId.TryGetValue(conflict.ItemId, out VaultItem? local))
            {
                // This reads the current entry in byId, so a second conflict on the same item
                // builds on the result of the first choice.
                VaultItem updated = conflict.ApplyImported(local);
                updated.UpdatedAt = now;
                byId[conflict.ItemId] = updated;
            }
        }

        foreach (VaultItem addition in plan.Additions)
        {
            VaultItem added = addition.Clone();
            added.UpdatedAt = now;
            if (!byId.ContainsKey(added.Id)) items.Add(added);
        }

        AppState.ReplaceItems(items.Select(i => byId.TryGetValue(i.Id, out VaultItem? d) ? d : i).ToList());
        PendingImport.Plan = null;
    }
}
