/*
 * Maps platform codes to the labels shown in the sign-in list. Each known code gets its own label,
 * null or empty gives an empty string, and any other code gives the unknown-platform label.
 */
namespace RalriNor.Core.Crypto;

/// <summary>各平台的平台代码及其显示名。空串或缺省时不显示平台名。</summary>
public static class DevicePlatform
{
    public const string Android = "android";
    public const string Windows = "windows";
    public const string Linux = "linux";
    public const string MacOs = "macos";
    public const string Ios = "ios";
    public const string WeChat = "wechat";

    public const string Web = "web";

    /// <summary>登录列表里显示的平台名。</summary>
    public static string DisplayName(string code) => code switch
    {
        Android => "Android",
        Windows => "Windows",
        Linux => "Linux",
        MacOs => "macOS",
        Ios => "iOS",
        WeChat => "微信小程序",
        Web => "网页版",
        null or "" => "",
        _ => "未知平台",
    };
}
