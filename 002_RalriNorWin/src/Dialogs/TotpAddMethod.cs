/*
 * Three ways to obtain a new token, or None.
 */
namespace RalriNor.Win.Dialogs;

/// <summary>添加动态令牌时选的取得方式；None = 取消了。</summary>
public enum TotpAddMethod
{
    None,
    Screen,
    Image,
    Manual,
}
