/*
 * Checks the rules that sync and import rest on. These are how two copies of an item merge, how a
 * reimported table becomes per-field conflicts that are applied one by one, how malformed files
 * and wrong keys are refused, how a stale device slot is rebuilt, and how account codes are drawn.
 * Most tests start with Env.NewAccount and act on that fresh unlocked account through AppState.
 */
using RalriNor.Core.Crypto;
using RalriNor.Core.Export;
using RalriNor.Core.Import;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using Xunit;

namespace RalriNor.Core.Tests;

/// <summary>The rules the jobs rest on, and their error paths.</summary>
public class RuleTests
{
    /// <summary>
    /// The item's PwSetAt equals its UpdatedAt, DeletedAt is set only when it is deleted, and the
    /// history pairs become PwStamp entries in the order given.
    /// </summary>
    private static VaultItem Item(long at, string pw = "", bool deleted = false, params (string pw, long at)[] history) => new()
    {
        Id = "x", UpdatedAt = at, Password = pw, PwSetAt = at, Deleted = deleted, DeletedAt = deleted ? at : 0,
        PwHistory = history.Select(h => new PwStamp { Pw = h.pw, At = h.at }).ToList(),
    };

    [Fact]
    public void MergeTakesTheNewerCopyADeletionWinsATieAndHistoriesJoin()
    {
        Assert.Equal("new", VaultModel.MergeItem(Item(10, "old"), Item(20, "new")).Winner.Password);
        // On equal UpdatedAt the deleted copy wins from either side; in the next line it is
        // already the first argument, so the merge reports no change.
        Assert.True(VaultModel.MergeItem(Item(10, "a"), Item(10, "a", deleted: true)).Winner.Deleted);
        Assert.False(VaultModel.MergeItem(Item(10, "a", deleted: true), Item(10, "a")).Changed);

        // Both copies' passwords end up in the winner's history, newest first, once each, at most five.
        var merged = VaultModel.MergeItem(
            Item(30, "p3", false, ("p2", 20), ("p1", 10)),
            Item(40, "p4", false, ("p2", 20), ("q1", 15), ("q0", 5), ("q-1", 4), ("q-2", 3))).Winner;
        Assert.Equal("p4", merged.Password);
        // Trace: p4 wins at 40 and the loser's current p3 at 30 joins the pooled history. By time,
        // p3 30, p2 20 (once), q1 15, p1 10 and q0 5 fill the five places, and q-1 and q-2 drop
        // off.
        Assert.Equal(["p3", "p2", "q1", "p1", "q0"], merged.PwHistory.Select(h => h.Pw));
    }

    [Fact]
    public void ReimportAsksAboutDifferencesAndAppliesOnlyWhatIsChosen()
    {
        Env.NewAccount();
        var plat = AppState.AddItem(null, ItemKind.ENTRY, i => { i.Title = "论坛"; i.Url = "bbs.example.com"; return i; });
        var acc = AppState.AddItem(plat.Id, ItemKind.ENTRY, i => { i.Username = "me"; i.Password = "old-pw"; i.Note = "old note"; return i; });
        // The table is built before the edit below, so it still holds the old password and note,
        // and the reimport differs from the vault in just those two fields.
        var table = ExportTable.Build(true);
        AppState.UpdateItem(acc.Id, i => { i.Password = "new-pw"; i.Note = "new note"; return i; });

        var read = ImportReader.Read("table.xlsx", table);
        var plan = ImportPlanner.Plan(read.Items!, AppState.Vault.Items, read.Label);
        Assert.Empty(plan.Additions);
        Assert.Equal(["备注", "密码"], plan.Conflicts.Select(c => c.Field).Order());
        Assert.All(plan.Conflicts, c => Assert.Equal("论坛 › me", c.Context));
        // Only the note conflict takes the table's value; the password conflict keeps its default,
        // so the vault keeps new-pw.
        plan.Conflicts.Single(c => c.Field == "备注").UseImported = true;
        ImportApplier.Apply(plan);

        var now = AppState.Vault.EntryById(acc.Id)!;
        Assert.Equal(("old note", "new-pw"), (now.Note, now.Password));
        Assert.Single(AppState.Vault.Live(), i => i.IsPlatform());
        Assert.Null(PendingImport.Plan);

        // Two token fields taken from the table: the later choice keeps the earlier one.
        var host = AppState.AddItem(null, ItemKind.ENTRY, i => { i.Title = "令牌"; i.TokenHost = true; return i; });
        var token = AppState.AddItem(host.Id, ItemKind.ENTRY, i => { i.Title = "GitHub"; i.Username = "octo"; i.Totp = new TotpConfig { Secret = "JBFHX9CSUMMI2IFV" }; return i; });
        var tokens = ImportReader.Read("table.xlsx", ExportTable.Build(true));
        AppState.UpdateItem(token.Id, i => { i.Totp = new TotpConfig { Secret = "GEZDGNBVGY3TQOJQ", Algorithm = TotpAlgorithm.SHA256 }; return i; });
        var tokenPlan = ImportPlanner.Plan(tokens.Items!, AppState.Vault.Items, tokens.Label);
        Assert.Equal(2, tokenPlan.Conflicts.Count);
        tokenPlan.Conflicts.ForEach(c => c.UseImported = true);
        ImportApplier.Apply(tokenPlan);
        var totp = AppState.Vault.EntryById(token.Id)!.Totp!;
        // The table held the secret with the algorithm never set, and SHA1 comes back for it; the
        // secret chosen first is not undone by applying the algorithm choice.
        Assert.Equal(("JBFHX9CSUMMI2IFV", TotpAlgorithm.SHA1), (totp.Secret, totp.Algorithm));
    }

    [Fact]
    public void UnreadableFilesAreRefusedWithoutCountingAsWrongPasswords()
    {
        Env.NewAccount();
        Assert.NotNull(ImportReader.Read("x.xlsx", [1, 2, 3]).Error);
        Assert.NotNull(ImportReader.Read("vault.pm", "not a vault"u8.ToArray()).Error);
        Assert.Null(VaultFileFormat.Parse("PMV2 but not really"));
        Assert.Null(UserFileFormat.Parse("garbage"));
        // A table whose header has blank or repeated names reads by the first column of each name.
        var odd = XlsxWriter.Build([new XlsxSheet(ExportTable.PasswordSheet, ["标题", "类别", "", " ", "标题"], [["论坛", "平台", "", "", "别的"]])]);
        // Only the first title column is read; the value under the repeated title header is
        // ignored.
        Assert.Equal("论坛", ImportReader.Read("odd.xlsx", odd).Items!.Single().Title);

        AppState.Lock();
        var good = File.ReadAllText(DataPaths.UserFile);
        File.WriteAllText(DataPaths.UserFile, "garbage");
        var r = AppState.UnlockWithMaster(Env.Master);
        Assert.False(r.Ok);
        Assert.False(r.NeedMaster);
        // A user file that fails to parse gives a plain failure, does not ask for the master
        // password again, and leaves FailCount at zero.
        Assert.Equal(0, AccountStore.Current.FailCount);

        // A vault body sealed under another key does not open either.
        File.WriteAllText(DataPaths.UserFile, good);
        var vault = VaultFileFormat.Parse(File.ReadAllText(DataPaths.VaultFile))!;
        Assert.Null(VaultFileFormat.DecryptBody(vault, Primitives.RandomBytes(32)));
        // With the real file back, the same password unlocks, which shows the failure came from
        // the file and not the password.
        Assert.True(AppState.UnlockWithMaster(Env.Master).Ok);
    }

    [Fact]
    public void ADeviceSlotThatNoLongerOpensIsReplaced()
    {
        Env.NewAccount();
        var us = AppState.UserSession!;
        var parsed = UserFileFormat.Parse(File.ReadAllText(DataPaths.UserFile))!;
        // The slot for device B wraps the key to another public key, so B's own key cannot open it.
        EcKeyPair b = Ec.Generate(), other = Ec.Generate();
        var bId = Ec.IdOf(b.PublicKey);
        var stale = UserFileFormat.Parse(UserFileFormat.EnsureDeviceSlot(parsed, us, bId, other.PublicKey, DeviceIdentity.PrivateKey())!.Value.Blob)!;
        Assert.Null(UserFileFormat.OpenWithDevice(stale, bId, b.PrivateKey));

        // AdoptUserFile uses the open session's vault key and pepper to rewrite B's slot for B's
        // real public key and reports Changed; the re-parsed blob then opens with B's private key.
        var adopted = UserFileFormat.AdoptUserFile(stale, us.Vk, bId, b.PublicKey, b.PrivateKey, us.Pepper)!.Value;
        Assert.True(adopted.Changed);
        Assert.NotNull(UserFileFormat.OpenWithDevice(UserFileFormat.Parse(adopted.Blob)!, bId, b.PrivateKey));
    }

    [Fact]
    public void AccountCodesAreEightDigitsAndSkipTakenOnes()
    {
        Assert.True(AccountCode.IsValid("12345678"));
        Assert.False(AccountCode.IsValid("1234567"));
        Assert.False(AccountCode.IsValid("1234567a"));
        var seen = new List<string>();
        // Random keeps drawing while the predicate returns true; here the first two codes count as
        // taken, so the third is the one returned.
        var code = AccountCode.Random(c => { seen.Add(c); return seen.Count < 3; });
        Assert.Equal(3, seen.Count);
        Assert.Equal(seen[^1], code);
        Assert.True(AccountCode.IsValid(code));
    }
}
