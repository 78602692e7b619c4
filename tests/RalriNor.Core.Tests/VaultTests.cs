/*
 * Vault behaviour through AppState on a fresh account. It covers platforms with accounts under
 * them and tokens under a token host, password history on edits, reordering, persistence across
 * lock and unlock, soft delete, restore and purge with the trash lists, and seeding generated
 * data. Platform adds a top-level entry, and Login adds a child entry with credentials.
 */
using RalriNor.Core.Crypto;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using Xunit;

namespace RalriNor.Core.Tests;

public class VaultTests
{
    private static VaultItem Platform(string title) =>
        AppState.AddItem(null, ItemKind.ENTRY, i => { i.Title = title; i.Url = "example.com"; return i; });

    private static VaultItem Login(string parent, string user, string pw) =>
        AppState.AddItem(parent, ItemKind.ENTRY, i => { i.Username = user; i.Password = pw; return i; });

    [Fact]
    public void AddEditReorderPlatformsAccountsAndTokensAndKeepHistory()
    {
        Env.NewAccount();
        var mail = Platform("邮箱");
        var bank = Platform("银行");
        var acc = Login(mail.Id, "me@example.com", "first-pw");
        var host = AppState.AddItem(null, ItemKind.ENTRY, i => { i.Title = "令牌"; i.TokenHost = true; return i; });
        var token = AppState.AddItem(host.Id, ItemKind.ENTRY, i =>
        {
            i.Title = "GitHub";
            i.Totp = new TotpConfig { Secret = "JBFHX9CSUMMI2IFV" };
            return i;
        });
        Assert.True(mail.IsPasswordHost() && host.IsTokenHost() && token.IsToken());
        Assert.True(acc.PwSetAt > 0);

        AppState.UpdateItem(acc.Id, i => { i.Password = "second-pw"; return i; });
        AppState.UpdateItem(acc.Id, i => { i.Password = "third-pw"; return i; });
        AppState.UpdateItem(acc.Id, i => { i.Note = "note only"; return i; });
        var now = AppState.Vault.EntryById(acc.Id)!;
        Assert.Equal("third-pw", now.Password);
        // Three password sets leave the two older ones in history, newest first; the note-only
        // edit adds none.
        Assert.Equal(["second-pw", "first-pw"], now.PwHistory.Select(h => h.Pw));
        Assert.Equal("note only", now.Note);

        // The ids' order becomes the platforms' SortKey order.
        AppState.ReorderEntries([bank.Id, mail.Id]);
        var platforms = AppState.Vault.Live().Where(i => i.IsPasswordHost()).OrderBy(i => i.SortKey).Select(i => i.Title);
        Assert.Equal(["银行", "邮箱"], platforms);

        // What was written survives a lock and unlock.
        Env.Settle();
        AppState.Lock();
        Assert.True(AppState.UnlockWithMaster(Env.Master).Ok);
        Assert.Equal("third-pw", AppState.Vault.EntryById(acc.Id)!.Password);
        Assert.Equal("JBFHX9CSUMMI2IFV", AppState.Vault.EntryById(token.Id)!.Totp!.Secret);
        Assert.Equal(2, AppState.Vault.EntryById(acc.Id)!.PwHistory.Count);
    }

    [Fact]
    public void SoftDeleteRestoreAndPurgeWithTrashLists()
    {
        Env.NewAccount();
        var plat = Platform("论坛");
        var a1 = Login(plat.Id, "a", "pw-a");
        var a2 = Login(plat.Id, "b", "pw-b");
        var empty = Platform("空平台");

        AppState.SoftDelete(plat.Id);       // takes its accounts along
        AppState.SoftDelete(empty.Id);
        // Deleting a platform puts its two accounts in the account trash; the platform with no
        // accounts appears in the empty-platform list instead.
        Assert.Equal(new[] { a1.Id, a2.Id }.Order(), AppState.TrashAccounts().Select(i => i.Id).Order());
        Assert.Equal([empty.Id], AppState.TrashEmptyPlatforms().Select(i => i.Id));

        // Restoring one account brings its platform back, not its sibling.
        AppState.Restore(a1.Id);
        Assert.False(AppState.Vault.Items.Single(i => i.Id == plat.Id).Deleted);
        Assert.True(AppState.Vault.Items.Single(i => i.Id == a2.Id).Deleted);

        AppState.PurgeForever(a2.Id);
        Assert.DoesNotContain(AppState.Vault.Items, i => i.Id == a2.Id);
        // The purged id stays in PurgeLedger after the record has left Items.
        Assert.True(PurgeLedger.Snapshot().ContainsKey(a2.Id));
        Assert.Empty(AppState.TrashAccounts());

        // Thirty days on, a trashed item leaves the lists.
        var later = Util.Time.NowMs() + 31L * 86_400_000;
        Assert.Single(AppState.TrashEmptyPlatforms());
        Assert.Empty(AppState.TrashEmptyPlatforms(later));
    }

    [Fact]
    public void DemoSeedingThroughAddItem()
    {
        Env.NewAccount();
        var data = TestData.Random();
        // The builder hands each generated item back unchanged, so its own id, parent and kind are
        // kept.
        foreach (var item in data.Items) AppState.AddItem(item.ParentId, item.Kind, _ => item);
        Assert.Equal(data.Items.Count, AppState.Vault.Items.Count);
        // The generated data holds 11 to 14 live platforms, and every live child's parent exists.
        Assert.InRange(AppState.Vault.Live().Count(i => i.IsPlatform()), 11, 14);
        Assert.All(AppState.Vault.Live().Where(i => i.ParentId != null),
            i => Assert.Contains(AppState.Vault.Items, p => p.Id == i.ParentId));

        Env.NewAccount();
        foreach (var item in TestData.TrashWalk().Items) AppState.AddItem(item.ParentId, item.Kind, _ => item);
        Assert.Equal(["tw-live-platform"], AppState.Vault.Live().Select(i => i.Id));
        // The trash walk data leaves one live platform, four trashed accounts and one trashed
        // empty platform.
        Assert.Equal(["tw-a1", "tw-a2", "tw-loose", "tw-orphan"], AppState.TrashAccounts().Select(i => i.Id).Order());
        Assert.Equal(["tw-empty-platform"], AppState.TrashEmptyPlatforms().Select(i => i.Id));
    }
}
