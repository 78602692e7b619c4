namespace RalriNor.Win;

/// <summary>
/// 刚新建的平台：列表页重建时若看到这一行，就滚到它并清掉标记（见 VaultPage / TotpPage 的
/// RevealPending）。还没出现在列表里时标记留着，等下一轮刷新。
/// </summary>
public static class Reveal
{
    public static string? PendingPlatformId { get; set; }
}
