/*
 * Drives the settings page's account migration dialogs: moving a local account to a WebDAV cloud
 * slot and back to local, plus copying the account code, renaming the account or device, and
 * logging out. A cloud move starts in MigrateToCloudAsync, which checks input, runs
 * AccountMigrate.Prepare off the UI thread and hands the resulting slot to DispatchAsync. From
 * there the flow branches into an ownership question, a remote-password check, an optional code
 * change and a conflict picker, and ends in UploadAsync or GiveUp. Every step shares the _mig*
 * fields, which RenderMigrate reads to redraw the panel. _migBusy doubles as a re-entry guard.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalriNor.Win.Platform;
using RalriNor.Win.Controls;
using RalriNor.Win.Nav;
using System.Threading.Tasks;
using RalriNor.Core.Storage;
using RalriNor.Core.State;
using RalriNor.Core.Sync;

namespace RalriNor.Win.Pages
{
    public sealed partial class SettingsPage : Page, ICrumbProvider, IStateAware, IPopInner
    {
        /// <summary>
        /// Returns silently when a run is already in progress or any of the four fields is empty,
        /// so a double click or a half-filled form does nothing.
        /// </summary>
        private async Task MigrateToCloudAsync()
        {
            if (_migBusy) return;
            var url = MigUrl.Text.Trim();
            var user = MigUser.Text.Trim();
            var pass = MigPass.Value;
            var master = MigMaster.Value;
            // The password fields are not trimmed, so spaces in a password count, while URL and
            // user name are trimmed.
            if (url.Length == 0 || user.Length == 0 || pass.Length == 0 || master.Length == 0) return;
            // 开关关着时 http:// 不会发出任何数据 —— 先把原因说出来、让用户自己去开。
            if (url.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase)
                && !SettingsStore.Current.AllowInsecureWebdav)
            {
                SetMigMsg("地址是 http://：先打开下方「允许明文连接」，否则程序不会发出任何数据");
                return;
            }

            // 先在本机核对账户密码，不对就不往下走
            var bad = AccountMigrate.VerifyLocalMaster(master);
            // Clearing the message before going busy removes an earlier error so it does not
            // linger beside the busy state.
            if (bad != null) { SetMigMsg(bad); return; }
            SetMigMsg("");
            _migBusy = true;
            RenderMigrate();
            // Prepare runs on the thread pool because it talks to the remote server, and the UI
            // thread stays free to show the busy state.
            var pre = await Task.Run(() => AccountMigrate.Prepare(url, user, pass));
            // _migBusy must be cleared before DispatchAsync, because UploadAsync returns at once
            // while it is still set.
            _migBusy = false;
            RenderMigrate();
            await DispatchAsync(pre);
        }

        /// <summary>
        /// Routes a Prepare result: an Empty slot uploads directly with no conflict picks, Other
        /// and Mine both lead to the ownership dialog, and any other slot value aborts.
        /// AskChangeCodeAsync also calls it after a code change.
        /// </summary>
        private async Task DispatchAsync(AccountMigrate.Preflight pre)
        {
            switch (pre.Slot)
            {
                case AccountMigrate.Slot.Empty:
                    await UploadAsync(null);
                    break;
                case AccountMigrate.Slot.Other:
                case AccountMigrate.Slot.Mine:
                    await AskOursAsync();
                    break;
                // Any unlisted slot ends the attempt: the migration is marked settled, aborted,
                // and shows Prepare's message or a generic one when that message is empty.
                default:
                    _migSettled = true;
                    AccountMigrate.Abort();
                    SetMigMsg(pre.Message.Length > 0 ? pre.Message : "这个号位不能用，账户仍是本地账户");
                    RenderMigrate();
                    break;
            }
        }

        /// <summary>
        /// Performs the upload with the values currently in the form; picks is null when there are
        /// no conflicts and otherwise maps entry ids to true for the cloud copy.
        /// </summary>
        private async Task UploadAsync(System.Collections.Generic.IReadOnlyDictionary<string, bool>? picks)
        {
            // Callers must have cleared _migBusy first; this guard drops a second upload started
            // while one is running.
            if (_migBusy) return;
            _migBusy = true;
            _migUploading = true;
            SetMigMsg("");
            RenderMigrate();
            // The form is read again here rather than passed in, so edits made while dialogs were
            // open are what gets sent.
            var res = await AccountMigrate.ToCloudAsync(
                MigUrl.Text.Trim(), MigUser.Text.Trim(), MigPass.Value, MigMaster.Value, picks);
            _migBusy = false;
            _migUploading = false;
            // Settled is set on both success and failure, so RenderMigrate knows the attempt has
            // finished either way.
            _migSettled = true;
            if (!res.Ok)
            {
                SetMigMsg(res.Message.Length > 0 ? res.Message : "迁移失败，账户仍是本地账户");   // 讲人话的一句话由 AccountMigrate 给出
                RenderMigrate();
                return;
            }
            // Resetting _davPassLoaded makes the stored WebDAV password count as not yet loaded
            // after the account becomes a cloud one.
            _davPassLoaded = false;
            _migDone = true;
            _migDoneToCloud = true;
            RenderMigrate();
        }

        // 放弃：不上云，回到迁移前的状态
        private void GiveUp()
        {
            // Settled is set before Abort, and the cancelled and done flags together tell
            // RenderMigrate to show the back-to-local result, not an error.
            _migSettled = true;
            AccountMigrate.Abort();
            _migCancelled = true;
            _migDone = true;
            _migDoneToCloud = false;
            RenderMigrate();
        }

        /// <summary>
        /// Asks whether the existing cloud account is the user's own: Primary goes to the remote
        /// password check, Secondary to a code change, and closing the dialog gives up.
        /// </summary>
        private async Task AskOursAsync()
        {
            var body = new StackPanel { Spacing = 6 };
            body.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13,
                Text = "网盘上已经有账户代码 " + SettingsStore.Current.AccountCode + " 的账户。它是你自己的吗？" });
            body.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.6,
                Text = "选「是我的」要用那个账户的密码再验一次；不是你的，可以换一个账户代码。" });
            var dlg = new ContentDialog
            {
                Title = "这个号位已经有账户", Content = body,
                PrimaryButtonText = "是我的", SecondaryButtonText = "不是我的", CloseButtonText = "不上云",
                DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot,
            };
            var r = await DialogTracker.ShowTrackedAsync(dlg);
            if (r == ContentDialogResult.Primary) await AskRemotePassAsync();
            else if (r == ContentDialogResult.Secondary) await AskChangeCodeAsync();
            else GiveUp();
        }

        /// <summary>
        /// After a confirmed code change, Prepare runs again with the new code and the result goes
        /// back through DispatchAsync, so a new slot can be Empty, taken again, or unusable.
        /// </summary>
        private async Task AskChangeCodeAsync()
        {
            var dlg = new ContentDialog
            {
                Title = "换一个账户代码？",
                Content = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.75,
                    Text = "会换成本机新的账户代码，并把这个账户的目录、身份一起改过去。" +
                           "别的网盘上若还有这个账户的旧副本，那边的目录名不会跟着变。" },
                PrimaryButtonText = "换号并继续", CloseButtonText = "不上云",
                DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot,
            };
            if (await DialogTracker.ShowTrackedAsync(dlg) != ContentDialogResult.Primary)
            { GiveUp(); return; }
            _migBusy = true;
            RenderMigrate();
            // On failure the attempt is settled with ChangeCode's message, and no new Prepare is
            // tried.
            var r = await Task.Run(AccountMigrate.ChangeCode);
            if (!r.Ok) { _migBusy = false; _migSettled = true; SetMigMsg(r.Message); RenderMigrate(); return; }
            // 换号之后重新 Prepare，再照原路分派
            var pre = await Task.Run(() => AccountMigrate.Prepare(
                MigUrl.Text.Trim(), MigUser.Text.Trim(), MigPass.Value));
            _migBusy = false;
            RenderMigrate();
            await DispatchAsync(pre);
        }

        // 改用云端库密钥前先说清代价，由用户确认
        private async Task<bool> ConfirmTakeCloudKeyAsync()
        {
            var dlg = new ContentDialog
            {
                Title = "改用云端的库密钥",
                Content = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.75,
                    Text = "本机离开云端时换过库密钥。继续上云会改用云端那把重新加密本机条目（一条不丢），" +
                           "账户密码与账户密钥也以云端为准。" },
                PrimaryButtonText = "继续上云", CloseButtonText = "不上云",
                DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot,
            };
            return await DialogTracker.ShowTrackedAsync(dlg) == ContentDialogResult.Primary;
        }

        /// <summary>
        /// Verifies the remote account's password inside the dialog, then decides between code
        /// change, key confirmation, conflict scan and upload.
        /// </summary>
        private async Task AskRemotePassAsync()
        {
            var pass = new SecretField { Placeholder = "云端账户密码" };
            var warn = new TextBlock { FontSize = 12, Visibility = Visibility.Collapsed,
                Foreground = ThemeRes.Brush("DangerBrush"), TextWrapping = TextWrapping.Wrap };
            var body = new StackPanel { Spacing = 10 };
            body.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.75,
                Text = "输入那个云端账户的账户密码。开得开就说明是你自己的。" });
            body.Children.Add(pass);
            body.Children.Add(warn);
            var dlg = new ContentDialog
            {
                Title = "验证云端账户", Content = body,
                PrimaryButtonText = "验证", CloseButtonText = "不上云",
                DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot,
            };
            // These locals are filled by the click handler and read only after the dialog closes;
            // verified stays false if the dialog closes any other way.
            bool verified = false, sameUser = false, takesCloudKey = false;
            dlg.PrimaryButtonClick += async (_, args) =>
            {
                // 验证是异步的：先拿住延期、等结果，再决定对话框去留
                var deferral = args.GetDeferral();
                try
                {
                    // Setting args.Cancel keeps the dialog open so the user can retry, with the
                    // reason shown in the red warning line.
                    if (pass.Value.Length == 0) { args.Cancel = true; warn.Visibility = Visibility.Visible; warn.Text = "请输入账户密码"; return; }
                    var master = pass.Value;
                    var r = await Task.Run(() => AccountMigrate.VerifyRemoteMaster(master));
                    if (!r.Ok) { args.Cancel = true; warn.Visibility = Visibility.Visible; warn.Text = r.Message.Length > 0 ? r.Message : "账户密码不对"; return; }
                    verified = true; sameUser = r.SameUser; takesCloudKey = r.TakesCloudKey;
                }
                finally { deferral.Complete(); }
            };
            // Both checks are needed: the dialog result alone does not prove the handler reached
            // the verified line.
            if (await DialogTracker.ShowTrackedAsync(dlg) != ContentDialogResult.Primary || !verified)
            { GiveUp(); return; }
            // A verified password for a different identity cannot be merged, so the flow moves
            // straight to the code-change question with an explanation.
            if (!sameUser)
            {
                SetMigMsg("这个号位上的是另一个身份（两套库密钥），不能直接合并。换一个账户代码，或者不上云。");
                await AskChangeCodeAsync();
                return;
            }
            // When verification reports that the cloud key will be taken, the user must confirm
            // first; declining gives up the whole migration.
            if (takesCloudKey && !await ConfirmTakeCloudKeyAsync())
            { GiveUp(); return; }
            _migBusy = true;
            RenderMigrate();
            // With no conflicts the upload goes ahead with null picks and the picker is skipped.
            var list = await Task.Run(AccountMigrate.ScanConflicts);
            _migBusy = false;
            RenderMigrate();
            if (list.Count == 0) { await UploadAsync(null); return; }
            var picks = new System.Collections.Generic.Dictionary<string, bool>();
            if (!await PickConflictsAsync(list, picks)) { GiveUp(); return; }
            await UploadAsync(picks);
        }

        // 逐条让用户选本机还是云端；picks[id] 为 true 表示用云端。用户取消时返回 false
        private async Task<bool> PickConflictsAsync(
            System.Collections.Generic.List<AccountMigrate.Conflict> list,
            System.Collections.Generic.Dictionary<string, bool> picks)
        {
            var body = new StackPanel { Spacing = 16 };
            body.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.7,
                Text = "两边都改过的那几条要你自己定，程序不替你选。没点过的按「用本机」算。" });
            // Each row keeps only its "use local" button, because with two options the other
            // button's state follows from it.
            var rows = new System.Collections.Generic.List<(string id, RadioButton local)>();
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                var row = new StackPanel { Spacing = 3 };
                row.Children.Add(new TextBlock { Text = c.Label, FontSize = 13,
                    MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
                row.Children.Add(new TextBlock { FontSize = 11, Opacity = 0.55,
                    Text = "本机 " + Stamp(c.Local.UpdatedAt) + "\u3000·\u3000云端 " + Stamp(c.Remote.UpdatedAt) });
                // A distinct group name per index keeps each pair of radio buttons independent of
                // the other rows.
                var group = $"conf{i}";
                var keepLocal = new RadioButton { Content = "用本机", GroupName = group, IsChecked = true,
                    FontSize = 13, MinWidth = 0 };
                var keepRemote = new RadioButton { Content = "用云端", GroupName = group,
                    FontSize = 13, MinWidth = 0 };
                // 两个选项并排、拉开点，免得点错
                var pair = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new Thickness(0, 6, 0, 0) };
                pair.Children.Add(keepLocal);
                pair.Children.Add(keepRemote);
                row.Children.Add(pair);
                body.Children.Add(row);
                rows.Add((c.Id, keepLocal));
            }
            var dlg = new ContentDialog
            {
                Title = $"有 {list.Count} 处冲突",
                Content = new ScrollViewer { Content = body, MaxHeight = 420,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                PrimaryButtonText = "按所选导入", CloseButtonText = "不上云",
                DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot,
            };
            if (await DialogTracker.ShowTrackedAsync(dlg) != ContentDialogResult.Primary) return false;
            // A checked "use local" gives false and an unchecked one gives true (cloud); a null
            // state counts as local. If two conflicts share an id, the later row's choice wins.
            foreach (var (id, local) in rows) picks[id] = !(local.IsChecked ?? true);
            return true;
        }

        // Unix 秒数转成本地时间；无效值显示为未知时间
        private static string Stamp(long ts)
        {
            // Zero or negative timestamps show as unknown; for example 0 gives "未知时间" rather than
            // a 1970 date.
            if (ts <= 0) return "未知时间";
            // FromUnixTimeSeconds throws for values outside the range DateTimeOffset supports, and
            // that case also shows as unknown.
            try { return System.DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime().ToString("yyyy-MM-dd HH:mm"); }
            catch (System.ArgumentOutOfRangeException) { return "未知时间"; }
        }

        /// <summary>
        /// Ignored while a migration is busy or when the account is already local.
        /// </summary>
        private async void OnMigrateToLocal(object s, RoutedEventArgs e)
        {
            if (_migBusy || AccountMode.IsLocal()) return;
            var masterF = new RalriNor.Win.Controls.SecretField();
            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13,
                Text = "这台设备将不再与网盘同步，也会从账户的设备列表里移除；其它设备看不到之后的改动。" +
                       "网盘上已有的数据不会被删除。以后想再同步，可以再迁至网盘。" });
            body.Children.Add(FieldLabel("账户密码"));
            body.Children.Add(masterF);
            var dlg = new ContentDialog
            {
                Title = "迁至本地？",
                Content = body,
                PrimaryButtonText = "迁至本地", CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot,
            };
            if (await DialogTracker.ShowTrackedAsync(dlg) != ContentDialogResult.Primary) return;
            // Any password shorter than eight characters stops here with the empty-field prompt,
            // and ToLocalAsync is never called.
            if (masterF.Value.Length < 8) { SetMigMsg("请输入账户密码"); RenderMigrate(); return; }
            _migBusy = true;
            RenderMigrate();
            var res = await AccountMigrate.ToLocalAsync(masterF.Value);
            _migBusy = false;
            if (!res.Ok) { SetMigMsg(res.Message); RenderMigrate(); return; }
            _migDone = true;
            _migDoneToCloud = false;
            // On success the message from ToLocalAsync is kept as a note for RenderMigrate, not
            // shown as an error.
            _migNote = res.Message;
            RenderMigrate();
        }

        private void OnMigrateDone(object s, RoutedEventArgs e) => Pop();

        private void OnCopyAccountCode(object s, RoutedEventArgs e)
        {
            var code = SettingsStore.Current.AccountCode;
            if (code.Length == 0) return;
            // When App.Root is null the copy is treated as failed and the failure icon is shown.
            var copied = App.Root is { } w && ClipboardService.CopySecret(w, code);
            // Stopping the previous timer first means a quick second click restarts the 1200 ms
            // reset and an old timer cannot revert the new icon.
            _accountCodeCopyReset?.Stop();
            AccountCodeCopyIcon.Glyph = copied ? "\uE73E" : "\uE711";
            AccountCodeCopyIcon.Foreground = ThemeRes.Brush(copied ? "SuccessBrush" : "DangerBrush");
            _accountCodeCopyReset = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(1200) };
            _accountCodeCopyReset.Tick += (_, _) =>
            {
                _accountCodeCopyReset!.Stop();
                AccountCodeCopyIcon.Glyph = "\uE8C8";
                AccountCodeCopyIcon.Foreground = ThemeRes.Brush("SectionLabelBrush");
            };
            _accountCodeCopyReset.Start();
        }

        /// <summary>
        /// A blank or whitespace-only name is ignored; otherwise the settings store, the profile
        /// display name and the account section are updated in that order.
        /// </summary>
        private async Task RenameAccountAsync()
        {
            var box = new TextBox { Text = SettingsStore.Current.AccountName };
            var dlg = new ContentDialog
            {
                Title = "修改账户名",
                Content = new StackPanel { Spacing = 8, Children = { box } },
                PrimaryButtonText = "保存", CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            if (await DialogTracker.ShowTrackedAsync(dlg) != ContentDialogResult.Primary) return;
            var name = box.Text.Trim();
            if (name.Length == 0) return;
            SettingsStore.Update(x => x.AccountName = name);
            AppState.SetProfileDisplayName(name);
            RenderAccount();
        }

        private async Task RenameDeviceAsync()
        {
            var box = new TextBox { Text = SettingsStore.Current.DeviceName };
            var dlg = new ContentDialog
            {
                Title = "本机设备名",
                Content = new StackPanel { Spacing = 8, Children = { box } },
                PrimaryButtonText = "保存", CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            if (await DialogTracker.ShowTrackedAsync(dlg) != ContentDialogResult.Primary) return;
            // The text box value is passed as typed, neither trimmed nor checked for empty.
            AppState.RenameThisDevice(box.Text);
            RenderAccountUsers();
        }

        /// <summary>身份和库在引导里就定好了 —— 这里退出 = 清掉本机这个账户、回引导；
        /// 用哪个身份接入 / 登录都发生在引导里，不在这里做选择。</summary>
        private async void OnExitLogin(object s, RoutedEventArgs e)
        {
            // The wording depends on the account mode: a local account has no cloud copy to
            // restore from. An extra sentence appears when the registry holds more than one
            // account.
            var local = AccountMode.IsLocal();
            var dlg = new ContentDialog
            {
                Title = "退出登录？",
                Content = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap, FontSize = 13,
                    Text = (local
                        ? "会清掉本机这个账户的全部数据（本地库、身份、快速解锁），回到首次使用的登录 / 注册页。"
                          + "本地账户没有云端副本，清掉之后接不回来 —— 需要的话先用「导入与导出」备份。"
                        : "会清掉本机这个账户的数据（本地库、身份、快速解锁），回到首次使用的登录 / 注册页。"
                          + "网盘上的数据不受影响，之后用「账户代码 + 账户密码」还能接回来。")
                      + (AccountRegistry.Count > 1 ? "本机还有其他账户，会直接回到它们的锁屏。" : ""),
                },
                PrimaryButtonText = "退出", CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot,
            };
            if (await DialogTracker.ShowTrackedAsync(dlg) != ContentDialogResult.Primary) return;
            // Close is the default button, so only an explicit "退出" click reaches this call.
            AppState.ExitToWizard();
        }
    }
}
