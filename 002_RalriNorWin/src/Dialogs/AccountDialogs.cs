/*
 * Builds the three account dialogs in code: a switch list, a delete list that leads into a
 * confirmation, and a multi-step add wizard. Each dialog is attached to the host page's XamlRoot
 * and shown through DialogTracker.ShowTrackedAsync. Account rows come from AccountRegistry and
 * AppState, and a chosen action calls AppState.SwitchAccount, DeleteAccount, CreateAccountAsync or
 * LoginAccountAsync. The add wizard keeps one ContentDialog open and swaps its Content at each
 * step. Its local functions share captured variables (step, backGo, the field references,
 * allowInsecure, busyNow), and one PrimaryButtonClick handler picks the action from the current
 * step string.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using RalriNor.Win.Controls;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Dialogs;

/// <summary>
/// 账户一栏的三个弹窗：切换 / 删除 / 添加。
/// </summary>
public static class AccountDialogs
{
    /// <summary>
    /// Looks up an app-level resource and casts it, so a key that maps to something other than a
    /// Style throws InvalidCastException.
    /// </summary>
    private static Style S(string key) => (Style)Application.Current.Resources[key];
    private static Microsoft.UI.Xaml.Media.Brush B(string key) => ThemeRes.Brush(key);

    /// <summary>
    /// Title line over an optional smaller subtitle; callers pass the account name and its code.
    /// </summary>
    private static StackPanel RowInfo(string title, string sub)
    {
        var p = new StackPanel { Spacing = 1 };
        p.Children.Add(new TextBlock { Text = title, FontSize = 14 });
        // The subtitle line is added only for a non-empty sub, so an empty string gives a
        // single-line block.
        if (sub.Length > 0)
            p.Children.Add(new TextBlock
            {
                Text = sub,
                FontSize = 11,
                Foreground = B("ValueFaintBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
        return p;
    }

    /// <summary>卡片里的一整行：可点，像个列表项。</summary>
    private static Button Row(object content)
    {
        // Wraps content in a full-width card-row button; callers attach any Click handler
        // themselves.
        var b = new Button();
        b.Style = S("CardRowButton");
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.Content = content;
        return b;
    }

    /// <summary>
    /// 切换：把本机已经在用的账户排出来。这里只出现「本机有本地库」的账户 ——
    /// 清单里还有记录但本机没有本地库的账户就不出现。
    /// </summary>
    public static async Task ShowSwitchAsync(Page host, bool excludeCurrent = false)
    {
        var dlg = new ContentDialog
        {
            Title = "切换账户",
            CloseButtonText = "关闭",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = host.XamlRoot,
        };

        var body = new StackPanel { Spacing = 4 };
        // Counts rows actually added, because the loop skips entries; zero means the empty-state
        // message is shown instead.
        int shown = 0;
        foreach (var a in AccountRegistry.List())
        {
            string code = a.Code;
            // Registry entries without a local store on this machine are left out of the list.
            if (!AccountRegistry.HasLocalData(code)) continue;
            // With excludeCurrent the account in use is also skipped; CurrentCode() is read once
            // per entry.
            if (excludeCurrent && code == AccountRegistry.CurrentCode()) continue;

            var b = Row(RowInfo(AccountRegistry.NameOf(code), code));
            // code is a fresh local in each iteration, so each row's closure switches to its own
            // account; the switch runs before the dialog is hidden.
            b.Click += (_, _) => { AppState.SwitchAccount(code); dlg.Hide(); };
            body.Children.Add(b);
            shown++;
        }

        // The empty-state wording depends on whether the current account was filtered out.
        if (shown == 0)
            body.Children.Add(new TextBlock
            {
                Text = excludeCurrent ? "本机没有其它账户" : "本机还没有账户",
                FontSize = 13,
                Foreground = B("ValueFaintBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 8),
            });

        dlg.Content = body;
        // Returns only after the dialog closes, whether by a row click or the close button.
        await DialogTracker.ShowTrackedAsync(dlg);
    }

    /// <summary>
    /// 删除账户。清单里列出来的就是删得掉的（排除当前在用的）。
    /// </summary>
    public static async Task ShowDeleteAsync(Page host)
    {
        var dlg = new ContentDialog
        {
            Title = "删除账户",
            CloseButtonText = "关闭",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = host.XamlRoot,
        };

        var body = new StackPanel { Spacing = 4 };
        // Rows come straight from AppState.OtherAccounts(); no extra filtering is done here.
        var others = AppState.OtherAccounts();
        // Set by a delete link and read only after the list dialog has closed.
        string? chosen = null;
        if (others.Count == 0)
            body.Children.Add(new TextBlock
            {
                Text = "本机没有其它账户",
                FontSize = 13,
                Foreground = B("ValueFaintBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 8),
            });

        foreach (var a in others)
        {
            string code = a.Code;

            // Two columns: the star column takes the name and code, the auto column holds the
            // delete link at the right edge.
            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = RowInfo(AccountRegistry.NameOf(code), code);
            Grid.SetColumn(info, 0);
            line.Children.Add(info);

            var del = new HyperlinkButton { Content = "删除", Foreground = B("DangerBrush"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(del, 1);
            line.Children.Add(del);

            // The row button gets no Click handler, so only the delete link inside it acts.
            var b = Row(line);
            del.Click += (_, _) =>
            {
                // Recorded before Hide so the value is already in place when ShowTrackedAsync
                // returns below.
                chosen = code;
                dlg.Hide();
            };
            body.Children.Add(b);
        }

        dlg.Content = body;
        await DialogTracker.ShowTrackedAsync(dlg);
        // One dialog at a time: the confirmation opens once this list has closed.
        if (chosen != null) await ConfirmDeleteAsync(host, chosen);
    }

    private static async Task ConfirmDeleteAsync(Page host, string code)
    {
        // Picks the second half of the warning: local accounts are told there is no cloud copy,
        // others that the cloud data stays.
        bool local = AccountMode.IsLocal(code);
        var body = new TextBlock
        {
            Text = "会删掉本机这个账户的全部数据（本地库、身份、快速解锁），它在账户清单里就此消失。" +
                   (local
                       ? "本地账户没有云端副本，删掉就接不回来 —— 需要的话先用「导入与导出」备份。"
                       : "网盘上的数据不受影响，之后用「账户代码 + 账户密码」还能接回来。"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        };
        // Close is the default button, so pressing Enter cancels rather than deletes.
        var ask = new ContentDialog
        {
            Title = "删除「" + AccountRegistry.NameOf(code) + "」？",
            Content = body,
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = host.XamlRoot,
        };
        // Any result other than Primary (cancel button, Escape) returns without deleting anything.
        if (await DialogTracker.ShowTrackedAsync(ask) != ContentDialogResult.Primary) return;

        // A null result means success and nothing more is shown; otherwise the returned message
        // becomes the content of a second dialog.
        string? err = AppState.DeleteAccount(code);
        if (err == null) return;
        var fail = new ContentDialog
        {
            Title = "删除失败",
            Content = err,
            CloseButtonText = "关闭",
            XamlRoot = host.XamlRoot,
        };
        await DialogTracker.ShowTrackedAsync(fail);
    }

    /// <summary>
    /// 添加账户：向导式弹窗。「创建或登录」清单 → 创建 / 登录。
    /// 创建：（在线账户先填网盘信息）→ 账户信息（账户名 + 账户密码 + 强度要求）→ 创建。
    /// 登录：网盘信息 → 账户代码 + 账户密码 → 登录。
    /// 跑完只把账户添加进来，不切过去。
    /// </summary>
    public static async Task ShowAddAsync(Page host)
    {
        // One dialog serves every step; it has no Title because Nav puts the heading and back
        // arrow inside the content.
        var dlg = new ContentDialog { CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary, XamlRoot = host.XamlRoot };
        // Min and max width are both set to 440, so the dialog keeps one width while steps of
        // different content swap in.
        dlg.Resources["ContentDialogMinWidth"] = 440d;
        dlg.Resources["ContentDialogMaxWidth"] = 440d;
        // Drives the PrimaryButtonClick dispatch; the steps set it to mode, createKind, createDav,
        // createInfo, loginDav, loginInfo or added.
        string step = "mode";
        // Decides in CreateAsync whether WebDAV credentials are built; true only when the local
        // card was picked.
        bool localCreate = false;
        // The step function the back arrow runs; null on the first and the final step, which dims
        // the arrow and makes it do nothing.
        Action? backGo = null;

        // 当前步骤的字段
        TextBox? nameBox = null;          // 创建账户的账户名
        // Reassigned each time DavGroup runs, so going back to a WebDAV step rebuilds these boxes
        // and the previous ones are dropped.
        TextBox? davUrlBox = null, davUserBox = null;
        SecretField? davPassBox = null;
        TextBox? codeBox = null;          // 登录的账户代码
        SecretField? masterBox = null, confirmBox = null, loginMasterBox = null;
        // Replaced by a fresh ErrBox at each step that has inputs; Err always writes to whichever
        // one is current.
        TextBlock? errText = null;
        bool allowInsecure = false;
        // Set by Busy and read by the close-button handler to block closing while a create or
        // login call runs.
        bool busyNow = false;
        StrengthBar? masterStrength = null;
        StackPanel? reqsPanel = null;     // 账户密码强度要求：长度 / 混合 / 强度，每行一条
        FontIcon? reqLongIcon = null, reqMixIcon = null, reqStrongIcon = null;
        TextBlock? reqLongText = null, reqMixText = null, reqStrongText = null;
        StackPanel? confirmRow = null;    // 确认行：确认框有输入时才出现
        FontIcon? confirmIcon = null;
        TextBlock? confirmText = null;

        // ── 积木（创建/登录都用）────────────────────────────────

        Grid Nav()
        {
            // Opacity is read from backGo when the bar is built, so each step must set backGo
            // before calling Body, as every Show function does.
            var back = new Button
            {
                Width = 34, Height = 26,
                Padding = new Thickness(0),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Opacity = backGo != null ? 1 : 0.35,
                Content = new FontIcon { Glyph = "\uE72B", FontSize = 12 },
            };
            back.SetValue(Microsoft.UI.Xaml.Automation.AutomationProperties.NameProperty, "返回");
            // Null-conditional, so clicking the dimmed arrow on the first or last step does
            // nothing.
            back.Click += (_, _) => backGo?.Invoke();
            var title = new TextBlock
            {
                Text = "添加账户",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 0),
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(back, 0);
            Grid.SetColumn(title, 1);
            title.HorizontalAlignment = HorizontalAlignment.Left;
            grid.Children.Add(back);
            grid.Children.Add(title);
            return grid;
        }

        // Puts the navigation bar above the step's content; each step calls this last and assigns
        // the result to dlg.Content.
        StackPanel Body(StackPanel bodyContent)
        {
            var p = new StackPanel { Spacing = 12 };
            p.Children.Add(Nav());
            p.Children.Add(bodyContent);
            return p;
        }
        // An empty message collapses the error line. errText must already be set, which holds
        // because only steps that create an ErrBox, or controls built after it, call this.
        void Err(string msg)
        {
            errText!.Text = msg;
            errText.Visibility = msg.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        // Disables the primary button while busy and relabels it, e.g. verb "登录" shows "正在登录…" and
        // then "登录" again.
        void Busy(bool busy, string verb)
        {
            busyNow = busy;
            dlg.IsPrimaryButtonEnabled = !busy;
            dlg.PrimaryButtonText = busy ? "正在" + verb + "…" : verb;
        }

        // 实时刷新账户密码的强度进度条和三条要求。
        // 确认行只在开始输入后才出现，一旦出现就实时对账：不一致固定一行红字，不用等提交。
        void Refresh()
        {
            // Dereferences every createInfo field, so it is only wired up in ShowCreateInfo after
            // all of them exist.
            string pw = masterBox!.Value;
            masterStrength!.Show(pw);
            // The requirement list stays hidden until the first character, so an empty box shows
            // no red crosses.
            reqsPanel!.Visibility = pw.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            Paint(reqLongIcon!, reqLongText!, pw.Length >= 8);
            Paint(reqMixIcon!, reqMixText!, PwCharClasses(pw) >= 3);
            // The length guard keeps an empty password from ever being painted as strong.
            Paint(reqStrongIcon!, reqStrongText!, pw.Length > 0 && PasswordStrength.Of(pw) >= Strength.GOOD);
            // Mismatch is computed on every edit, but the row only appears once the confirm box
            // has text; e.g. password "abc" with an empty confirm shows no row.
            confirmRow!.Visibility = confirmBox!.Value.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            bool match = confirmBox.Value == pw;
            Paint(confirmIcon!, confirmText!, match);
            confirmText!.Text = match ? "两次一致" : "两次不一致";
        }

        // ── 网盘输入（创建在线/登录共用）────────────────────────

        StackPanel DavGroup()
        {
            // URL and user are prefilled from saved settings; the WebDAV password is never
            // prefilled and starts empty on every rebuild.
            davUrlBox = FieldOf("例如 https://dav.jianguoyun.com/dav/", SettingsStore.Current.WebdavUrl);
            davUserBox = FieldOf("", SettingsStore.Current.WebdavUser);
            davPassBox = SecretOf("");
            // IsOn starts from allowInsecure, so the choice survives when the user goes back and
            // this group is rebuilt.
            var sw = new ToggleSwitch
            {
                Header = "允许明文连接（http://）",
                OnContent = "",
                OffContent = "",
                IsOn = allowInsecure,
                MinWidth = 0,
            };
            sw.SetValue(Microsoft.UI.Xaml.Automation.AutomationProperties.NameProperty, "允许明文连接");
            // Flipping the switch clears any earlier "turn on plain connections" error.
            sw.Toggled += (_, _) => { allowInsecure = sw.IsOn; Err(""); };
            var warn = new TextBlock
            {
                Text = "http:// 会连密码一起发出去,仅对本次添加的账户生效。",
                FontSize = 11,
                Foreground = B("DangerBrush"),
                TextWrapping = TextWrapping.Wrap,
            };
            var insecurePanel = new StackPanel { Spacing = 2 };
            insecurePanel.Children.Add(sw);
            insecurePanel.Children.Add(warn);
            davUrlBox.TextChanged += (_, _) =>
            {
                insecurePanel.Visibility = IsInsecureHttp(davUrlBox.Text) ? Visibility.Visible : Visibility.Collapsed;
                Err("");
            };
            // Sets the initial visibility for a prefilled URL, since TextChanged is only attached
            // after the text is set.
            insecurePanel.Visibility = IsInsecureHttp(davUrlBox.Text) ? Visibility.Visible : Visibility.Collapsed;

            var p = new StackPanel { Spacing = 8 };
            p.Children.Add(Label("服务器地址"));
            p.Children.Add(davUrlBox);
            p.Children.Add(insecurePanel);
            p.Children.Add(Label("网盘账号"));
            p.Children.Add(davUserBox);
            p.Children.Add(Label("网盘密码"));
            p.Children.Add(davPassBox);
            return p;
        }
        bool DavComplete()
        {
            string url = davUrlBox!.Text.Trim();
            if (url.Length == 0 || davUserBox!.Text.Trim().Length == 0 || davPassBox!.Value.Length == 0)
            {
                Err("服务器地址、网盘账号、网盘密码三样都要填");
                return false;
            }
            if (IsInsecureHttp(url) && !allowInsecure)
            {
                Err("地址是 http://：先打开下面的「允许明文连接」，否则程序不会发出任何数据");
                return false;
            }
            return true;
        }

        // ── 步骤 ───────────────────────────────────────────────

        void ShowMode()
        {
            // An empty PrimaryButtonText hides the dialog's primary button, so the choice cards
            // are the only way forward.
            step = "mode";
            backGo = null;
            dlg.PrimaryButtonText = "";
            var list = new StackPanel { Spacing = 10 };
            list.Children.Add(Choice("\uE710", "创建新账户", ShowCreateKind));
            list.Children.Add(Choice("\uE77B", "登录已有账户", ShowLoginDav));
            dlg.Content = Body(list);
        }

        void ShowCreateKind()
        {
            step = "createKind";
            backGo = ShowMode;
            dlg.PrimaryButtonText = ""; // 两张卡直接进下一步，不靠底部的主按钮推着走
            var list = new StackPanel { Spacing = 10 };
            list.Children.Add(Choice("\uE753", "创建在线账户", ShowCreateDav));
            // A local account skips the WebDAV step and goes straight to account info with local
            // set to true.
            list.Children.Add(Choice("\uE78C", "创建本地账户", () => ShowCreateInfo(local: true)));
            dlg.Content = Body(list);
        }

        void ShowCreateDav()
        {
            // Reset here so that switching from the local path back to the online path builds
            // credentials again.
            localCreate = false;
            step = "createDav";
            backGo = ShowCreateKind;
            dlg.PrimaryButtonText = "下一步";
            errText = ErrBox();
            Err("");
            var p = new StackPanel { Spacing = 8 };
            p.Children.Add(StepTitle("创建在线账户 · 第 1 步：网盘信息"));
            p.Children.Add(DavGroup());
            p.Children.Add(errText);
            dlg.Content = Body(p);
        }
        void ShowCreateInfo(bool local)
        {
            localCreate = local;
            step = "createInfo";
            // Back returns to the card list for a local account and to the WebDAV step for an
            // online one.
            backGo = local ? ShowCreateKind : ShowCreateDav;
            dlg.PrimaryButtonText = "创建";
            errText = ErrBox();
            Err("");

            // All fields are rebuilt on each visit, so going back and forward again clears the
            // name and both passwords.
            nameBox = FieldOf("如 工作、个人", "");
            masterBox = SecretOf("");
            confirmBox = SecretOf("");
            masterStrength = new StrengthBar { Margin = new Thickness(0) };
            reqLongIcon = Tiny(); reqLongText = Micro("至少 8 位");
            reqMixIcon = Tiny(); reqMixText = Micro("大小写、数字、符号混用 3 类");
            reqStrongIcon = Tiny(); reqStrongText = Micro("强度达到「良好」以上");
            // Starts collapsed; Refresh shows it once the password box has text.
            reqsPanel = new StackPanel { Spacing = 3, Visibility = Visibility.Collapsed };
            reqsPanel.Children.Add(ReqLine(reqLongIcon!, reqLongText!));
            reqsPanel.Children.Add(ReqLine(reqMixIcon!, reqMixText!));
            reqsPanel.Children.Add(ReqLine(reqStrongIcon!, reqStrongText!));
            confirmIcon = Tiny();
            confirmText = Micro("两次一致", 12);
            confirmRow = ReqLine(confirmIcon!, confirmText!);
            confirmRow.Visibility = Visibility.Collapsed;
            // Attached only after every field Refresh dereferences has been assigned; both boxes
            // share one handler so the confirm row re-checks when either changes.
            masterBox.Edited += _ => Refresh();
            confirmBox.Edited += _ => Refresh();

            var p = new StackPanel { Spacing = 8 };
            p.Children.Add(StepTitle(local ? "创建本地账户 · 账户信息" : "创建在线账户 · 第 2 步：账户信息"));
            p.Children.Add(Label("账户名"));
            p.Children.Add(nameBox);
            p.Children.Add(Label("账户密码"));
            p.Children.Add(masterBox);
            p.Children.Add(masterStrength);
            p.Children.Add(reqsPanel);
            p.Children.Add(Label("确认账户密码"));
            p.Children.Add(confirmBox);
            p.Children.Add(confirmRow);
            p.Children.Add(errText);
            dlg.Content = Body(p);
        }

        void ShowLoginDav()
        {
            step = "loginDav";
            backGo = ShowMode;
            dlg.PrimaryButtonText = "下一步";
            errText = ErrBox();
            Err("");
            var p = new StackPanel { Spacing = 8 };
            p.Children.Add(StepTitle("登录已有账户 · 第 1 步：网盘信息"));
            p.Children.Add(DavGroup());
            p.Children.Add(errText);
            dlg.Content = Body(p);
        }

        void ShowLoginInfo()
        {
            step = "loginInfo";
            backGo = ShowLoginDav;
            dlg.PrimaryButtonText = "登录";
            errText = ErrBox();
            Err("");

            // MaxLength caps input at AccountCode.Len characters; the box itself does not restrict
            // input to digits.
            codeBox = FieldOf("8 位数字", "");
            codeBox.MaxLength = AccountCode.Len;
            loginMasterBox = SecretOf("");

            var p = new StackPanel { Spacing = 8 };
            p.Children.Add(StepTitle("登录已有账户 · 第 2 步：账户信息"));
            p.Children.Add(Label("账户代码"));
            p.Children.Add(codeBox);
            p.Children.Add(Label("账户密码"));
            p.Children.Add(loginMasterBox);
            p.Children.Add(errText);
            dlg.Content = Body(p);
        }

        async Task CreateAsync()
        {
            // Checks run in the same order as the live requirement lines and stop at the first
            // failure; e.g. "Abcdefg1" passes length (8) and mix (3 classes), then strength
            // decides.
            string name = nameBox!.Text.Trim();
            string masterPw = masterBox!.Value;
            if (name.Length == 0) { Err("请填写账户名"); return; }
            if (masterPw.Length < 8) { Err("账户密码至少 8 位"); return; }
            if (PwCharClasses(masterPw) < 3) { Err("账户密码要混用大小写、数字、符号里的至少 3 类"); return; }
            if (PasswordStrength.Of(masterPw) < Strength.GOOD) { Err("账户密码强度不够：至少要达到「良好」"); return; }
            if (confirmBox!.Value != masterPw) { Err("两次输入的账户密码不一致"); return; }

            RalriNor.Core.State.AppState.WebdavCreds? creds = null;
            // For an online account the WebDAV fields from step 1 are read and checked again,
            // since they are still held in the captured variables.
            if (!localCreate)
            {
                string target = davUrlBox!.Text.Trim();
                string user = davUserBox!.Text.Trim();
                string pass = davPassBox!.Value;
                if (target.Length == 0 || user.Length == 0 || pass.Length == 0)
                {
                    Err("网盘信息没填全，点「上一步」回去补");
                    return;
                }
                creds = new RalriNor.Core.State.AppState.WebdavCreds(target, user, pass,
                    allowInsecure && IsInsecureHttp(target));
            }

            // The primary button is disabled before the await, so it cannot be clicked again while
            // the call runs.
            Busy(true, "创建");
            string? err = await RalriNor.Core.State.AppState.CreateAccountAsync(name, masterPw, creds);
            Busy(false, "创建");
            // On failure the wizard stays on this step with the message shown, and the entered
            // values are kept.
            if (err != null) { Err(err); return; }
            ShowAdded();
        }

        async Task LoginAsync()
        {
            // The WebDAV boxes still hold the loginDav entries because ShowLoginInfo does not
            // rebuild them.
            string url = davUrlBox!.Text.Trim();
            string user = davUserBox!.Text.Trim();
            string pass = davPassBox!.Value;
            string code = codeBox!.Text.Trim();
            string masterPw = loginMasterBox!.Value;
            if (url.Length == 0 || user.Length == 0 || pass.Length == 0)
            {
                Err("网盘信息没填全，点「上一步」回去补");
                return;
            }
            if (code.Length == 0) { Err("请填写账户代码"); return; }
            if (masterPw.Length == 0) { Err("请填写账户密码"); return; }
            if (IsInsecureHttp(url) && !allowInsecure)
            {
                Err("地址是 http://：先打开下面的「允许明文连接」，否则程序不会发出任何数据");
                return;
            }

            Busy(true, "登录");
            string? err = await RalriNor.Core.State.AppState.LoginAccountAsync(url, user, pass, code, masterPw,
                allowInsecure && IsInsecureHttp(url));
            Busy(false, "登录");
            if (err != null) { Err(err); return; }
            ShowAdded();
        }

        void ShowAdded()
        {
            // Final step: no back arrow and no primary button, and the account is added without
            // switching to it.
            step = "added";
            backGo = null;
            dlg.PrimaryButtonText = "";
            // ShowAdded sets no primary text, so only this relabeled close button remains and
            // closing counts as confirming.
            dlg.CloseButtonText = "知道了"; // 这一步没有可确认的动作，关闭就是确认

            var p = new StackPanel { Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
            p.Children.Add(new TextBlock { Text = "已添加", FontSize = 16, FontWeight = FontWeights.SemiBold });
            var hint = new TextBlock
            {
                Text = "现在仍在使用当前账户。锁定软件后切换到这个账户，会引导你完成保存账户密钥、设置 PIN、开启生物解锁；那三步走完才算初始化完成。",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = B("ValueFaintBrush"),
            };
            p.Children.Add(hint);
            dlg.Content = Body(p);
        }

        // One handler serves every step and dispatches on the step string, so the captured step
        // must match the content on screen.
        dlg.PrimaryButtonClick += async (_, args) =>
        {
            // Cancelled on every click so the dialog never closes through the primary button. It
            // is set before the first await because the dialog reads it when the async handler
            // first yields.
            args.Cancel = true;

            // The && short-circuit means DavComplete runs only on the WebDAV steps and leaves the
            // wizard in place if it fails.
            if (step == "createDav" && DavComplete()) ShowCreateInfo(local: false);
            else if (step == "createInfo") await CreateAsync();
            else if (step == "loginDav" && DavComplete()) ShowLoginInfo();
            else if (step == "loginInfo") await LoginAsync();
            // added 步骤没有主按钮（CloseButtonText = "知道了"），走关闭钮
        };

        // 关闭钮：忙的时候不关弹窗；登录进行中则取消拉库并提示。
        dlg.CloseButtonClick += (_, args) =>
        {
            // When nothing is running, closing proceeds normally and ends ShowAddAsync.
            if (!busyNow) return;
            // While busy the close is refused so the running create or login call keeps its
            // dialog.
            args.Cancel = true;
            // Only a login can be cancelled; a create in progress just blocks closing until it
            // returns.
            if (step == "loginInfo")
            {
                RalriNor.Core.Sync.WebdavJoin.CancelJoin();
                Err("正在取消…");
            }
        };

        // Sets the first step's content and step value before the dialog is shown.
        ShowMode();
        // Waits until the dialog closes; the dialog result is not used because every action
        // happens inside the handlers.
        await DialogTracker.ShowTrackedAsync(dlg);
    }

    // ── 零件（只在这个文件里用）──

    private static TextBlock Label(string t) => new() { Text = t, Style = S("FieldLabel") };
    /// <summary>
    /// Text input with the shared Field style; text lets the WebDAV boxes start with saved values.
    /// </summary>
    private static TextBox FieldOf(string ph, string text = "") =>
        new() { PlaceholderText = ph, Text = text, Style = S("Field") };
    /// <summary>
    /// Masked input control; callers read Value and listen to Edited.
    /// </summary>
    private static SecretField SecretOf(string ph) => new() { Placeholder = ph };
    // 错误行折行显示
    private static TextBlock ErrBox() => new() { Style = S("ErrorText"), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Small faint line naming the current wizard step above its fields.
    /// </summary>
    private static TextBlock StepTitle(string t) => new() { Text = t, FontSize = 12, Foreground = B("ValueFaintBrush") };
    /// <summary>地址是不是明文 http://。</summary>
    private static bool IsInsecureHttp(string url) =>
        url.Trim().StartsWith("http://", StringComparison.OrdinalIgnoreCase);

    /// <summary>一张「创建 / 登录」的大卡：整张可点，左边是图标，右边是箭头。</summary>
    private static Button Choice(string glyph, string title, Action go)
    {
        // Rounded icon tile on the left of the card, in the accent colour on the chip background.
        var icon = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(10),
            Background = B("ChipBackgroundBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new FontIcon { Glyph = glyph, FontSize = 18, Foreground = B("AccentFillColorDefaultBrush") },
        };
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 15 });
        var chevron = new FontIcon { Glyph = "\uE76C", FontSize = 12, Foreground = B("ValueFaintBrush"), VerticalAlignment = VerticalAlignment.Center };

        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(icon, 0);
        Grid.SetColumn(text, 1);
        Grid.SetColumn(chevron, 2);
        row.Children.Add(icon);
        row.Children.Add(text);
        row.Children.Add(chevron);

        // Content alignment is stretched so the star column widens and pushes the chevron to the
        // right edge of the card.
        var b = new Button
        {
            Background = B("CardBackgroundBrush"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12, 10, 12),
            MinHeight = 64,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = row,
        };
        // Runs the step function directly, which swaps the wizard's content without closing the
        // dialog.
        b.Click += (_, _) => go();
        return b;
    }

    /// <summary>
    /// Glyph stays empty until Paint sets it on the first Refresh.
    /// </summary>
    private static FontIcon Tiny() => new() { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
    private static TextBlock Micro(string t, double size = 11) => new()
    {
        Text = t,
        FontSize = size,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Icon plus text in one horizontal line, used for each requirement and for the confirm line.
    /// </summary>
    private static StackPanel ReqLine(FontIcon icon, TextBlock text)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        p.Children.Add(icon);
        p.Children.Add(text);
        return p;
    }
    /// <summary>
    /// The icon and text get the same brush, green when met and red otherwise, and the glyph
    /// changes along with it.
    /// </summary>
    private static void Paint(FontIcon icon, TextBlock text, bool met)
    {
        icon.Glyph = met ? "\uE73E" : "\uE711"; // ✓ / ×
        var color = B(met ? "SuccessBrush" : "DangerBrush");
        icon.Foreground = color;
        text.Foreground = color;
    }
    /// <summary>混用了几类字符：小写、大写、数字、符号。</summary>
    private static int PwCharClasses(string s) => new[]
    {
        s.Any(char.IsLower),
        s.Any(char.IsUpper),
        s.Any(char.IsDigit),
        s.Any(c => !char.IsLetterOrDigit(c)),
    }.Count(x => x);
}
