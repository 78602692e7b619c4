/*
 * Holds part of the settings page's state (a section table keyed by string, plus boolean flags, a
 * storyboard and a timer) and a method that switches to a section only when its key is in that
 * table.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace RalriNor.Win.Pages;

/// <summary>
/// 设置中心：根页仪表盘 + 各二级分区页（外观 / 安全 / 同步 / 账号 / 导入导出 等）。
/// </summary>
public sealed partial class SettingsPage : Page, ICrumbProvider, IStateAware, IPopInner
{
    // 分区表：key → 区块面板。
    private Dictionary<string, StackPanel> _views;

    private bool _suppressTexts;
    private bool _lockGuard;
    private bool _davPassLoaded;
    private bool _revealPw;
    // 项目地址。
    private const string GithubUrl = "https://repo.example/sample-user/PasswordManager";
    private bool _pinBusy;
    private bool _appearanceRendering;
    private bool _pinOpen;
    private Storyboard _pinAnim;
    private DispatcherTimer _accountCodeCopyReset;   // 账号码复制按钮复位计时
    private bool _migBusy;
    private bool _migUploading;
    private bool _migDone;
    private bool _migDoneToCloud;
    private bool _migCancelled;
    private bool _migLocal;
    private bool _migSettled;

    /// <summary>
    /// Jumps to a section by key, but only if the key is in _views; any other id, such as a
    /// mistyped one, does nothing and never reaches Push.
    /// </summary>
    internal void GotoForWalk(string id)
    {
        if (_views.ContainsKey(id)) Push(id);
    }
}
