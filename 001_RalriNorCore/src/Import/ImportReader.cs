/*
 * Picks a reader from the file extension, ignoring case. A .pm file is decoded with the current
 * session's vault key through a chain of checks, each returning a specific failure message. An
 * .xlsx file goes to XlsxImport and uses the file name as its label.
 */
using System.Linq;
using System.Text;
using RalriNor.Core.Crypto;
using RalriNor.Core.Model;
using RalriNor.Core.State;

namespace RalriNor.Core.Import;

/// <summary>读待导入文件：自家 vault.pm（用当前账户钥匙解）和自家 xlsx。</summary>
public static class ImportReader
{
    /// <param name="fileName">只取后缀判断类型；读 xlsx 时也当作来源标签。</param>
    public static ImportRead Read(string fileName, byte[] bytes)
    {
        string lower = fileName.ToLowerInvariant();
        if (lower.EndsWith(".pm")) return ReadPm(bytes);
        if (lower.EndsWith(".xlsx"))
        {
            List<VaultItem>? items = XlsxImport.Parse(bytes);
            return items != null ? ImportRead.Ok(items, fileName) : ImportRead.Fail("这张表格里没读到密码库/动态令牌的数据（要选本程序导出的 xlsx）");
        }
        return ImportRead.Fail("只支持导入 vault.pm 备份文件或本程序导出的 .xlsx 表格");
    }

    /// <summary>
    /// vault.pm 用当前账户的钥匙解开，解不开说明不是这个账户导出的。
    /// </summary>
    private static ImportRead ReadPm(byte[] bytes)
    {
        VaultSession? session = AppState.Session;
        // Decryption needs the unlocked session's key, so reading stops here when there is none.
        if (session == null) return ImportRead.Fail("现在还没解锁账户，先解锁再导入");

        string raw;
        try { raw = Encoding.UTF8.GetString(bytes).Trim(); }
        catch (Exception) { return ImportRead.Fail("这个备份文件读不出来（不是文本）"); }

        ParsedVaultFile? parsed = VaultFileFormat.Parse(raw);
        if (parsed == null) return ImportRead.Fail("这不是当前版本的库文件（需要 vault.pm）");

        // A null body means this session's key could not open the file.
        string? body = VaultFileFormat.DecryptBody(parsed, session.Vk);
        if (body == null) return ImportRead.Fail("这个 vault.pm 不是当前账户导出的（密钥对不上），换一份再试");

        Model.Vault? loaded = ItemJson.DecodeVault(body);
        if (loaded == null) return ImportRead.Fail("库文件内容损坏，解不出条目");

        // Deleted items are dropped, and the label is always "vault.pm" whatever the file was
        // called.
        List<VaultItem> alive = loaded.Items.Where(i => !i.Deleted).ToList();
        return alive.Count == 0 ? ImportRead.Fail("这份备份里没有任何条目") : ImportRead.Ok(alive, "vault.pm");
    }
}
