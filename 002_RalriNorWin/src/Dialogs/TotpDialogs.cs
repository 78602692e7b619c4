/*
 * Builds the WinUI dialogs for adding and editing TOTP tokens. The add flow first asks for a
 * method, gets QR text either from a screen scan or from a picked image, parses it as an otpauth
 * link and opens the editor prefilled; the manual choice opens a blank editor. The editor checks
 * its fields in the Save handler, keeps the dialog open on bad input, and writes through
 * AppState.AddItem or AppState.UpdateItem. All three dialog kinds are shown through
 * DialogTracker.ShowTrackedAsync. The combo helpers keep each option's value in ComboBoxItem.Tag,
 * and selection, insertion and reading all compare against that Tag.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalriNor.Core.Crypto;
using RalriNor.Core.Model;
using RalriNor.Core.State;

namespace RalriNor.Win.Dialogs;

/// <summary>
/// 动态令牌的两条流程：选添加方式（屏幕扫描 / 图片上传 / 手动输入）、编辑弹窗。
/// </summary>
internal static class TotpDialogs
{
    /// <summary>
    /// Looks up a named entry in the application-wide resources; the cast requires the entry to be
    /// a Style.
    /// </summary>
    private static Style Sty(string key) => (Style)Application.Current.Resources[key];
    private static Microsoft.UI.Xaml.Media.Brush Br(string key) => Platform.ThemeRes.Brush(key);

    /// <summary>
    /// 添加动态令牌的总入口：选方式 → 取出二维码（屏幕截图/图片）→ 打开预填好的
    /// 编辑弹窗。流程内出现的提示弹窗 root 一律用调用方的那一个。
    /// </summary>
    public static async Task<bool> AddTokenAsync(XamlRoot root, string platformId)
    {
        // A cancelled chooser yields TotpAddMethod.None, which hits the default branch and returns
        // false.
        var method = await ShowAddChooserAsync(root);
        switch (method)
        {
            case TotpAddMethod.Screen:
                // Screen scanning and image picking both need the app's root window; without it
                // the flow returns false and shows no message.
                var scanWindow = App.Root;
                if (scanWindow is null) return false;
                var scanned = await Platform.ScreenQrScanner.ScanAsync(scanWindow);
                // A null scan ends the flow with false and no error dialog, unlike the image
                // branch below.
                if (scanned is null) return false;
                return await UseScannedAsync(root, platformId, scanned);
            case TotpAddMethod.Image:
                var pickWindow = App.Root;
                if (pickWindow is null) return false;
                // 选图期间保活，防止空闲锁库。
                var keepAlive = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                keepAlive.Tick += (_, _) => AppState.NoteActivity();
                keepAlive.Start();
                byte[]? imgBytes;
                try { imgBytes = await Platform.AvatarStore.PickAsync(pickWindow); }
                finally { keepAlive.Stop(); }
                if (imgBytes is null) return false;
                // DecodeImage swallows every exception, so an unreadable file and an image without
                // a QR code both lead to the same error dialog.
                var text = DecodeImage(imgBytes);
                if (text is null)
                {
                    await ShowErrorAsync(root, "识别失败", "图片里没有识别到二维码。");
                    return false;
                }
                return await UseScannedAsync(root, platformId, text);
            case TotpAddMethod.Manual:
                // Neither an existing item nor a prefill is passed, so the editor starts blank
                // with SHA1, 6 digits and 30 seconds.
                return await ShowEditorAsync(root, platformId, null);
            default:
                return false;
        }
    }

    /// 二维码文本 → 解析 → 预填编辑弹窗；不是有效 TOTP 链接就报错。
    private static async Task<bool> UseScannedAsync(XamlRoot root, string platformId, string text)
    {
        // Only text that parses as an otpauth TOTP link reaches the editor; anything else shows an
        // error and returns false.
        var parsed = RalriNor.Core.Crypto.Totp.ParseOtpAuthUri(text);
        if (parsed is null)
        {
            await ShowErrorAsync(root, "无法识别二维码", "二维码内容不是有效的 TOTP 动态令牌链接（otpauth://totp/...）。");
            return false;
        }
        // A null existing item means Save creates a new item; the prefill supplies issuer, account
        // and the full config.
        return await ShowEditorAsync(root, platformId, null, parsed);
    }

    /// <summary>
    /// 选令牌的取得方式（截图 / 图片 / 手动）。只负责选，不接着开编辑弹窗。
    /// </summary>
    public static async Task<TotpAddMethod> ShowAddChooserAsync(XamlRoot root)
    {
        // The option click handlers capture this local; it stays None when the dialog is closed
        // with Cancel.
        var method = TotpAddMethod.None;
        var dlg = new ContentDialog { Title = "添加动态令牌", CloseButtonText = "取消" };
        dlg.XamlRoot = root;
        // Setting the min and max width to the same value fixes the dialog at 380.
        dlg.Resources["ContentDialogMinWidth"] = 380d;
        dlg.Resources["ContentDialogMaxWidth"] = 380d;

        var box = new StackPanel { Spacing = 8 };
        // Each handler sets the method before calling Hide, so the value is in place when
        // ShowTrackedAsync returns.
        box.Children.Add(Option("屏幕二维码扫描", "框选屏幕上的二维码后识别", "\uE8FE", () => { method = TotpAddMethod.Screen; dlg.Hide(); }));
        box.Children.Add(Option("上传二维码图片", "从截图或图片文件里识别", "\uE91B", () => { method = TotpAddMethod.Image; dlg.Hide(); }));
        box.Children.Add(Option("手动输入密钥", "填 Base32 密钥或 otpauth 链接", "\uE70F", () => { method = TotpAddMethod.Manual; dlg.Hide(); }));

        dlg.Content = box;
        await Platform.DialogTracker.ShowTrackedAsync(dlg);
        return method;
    }

    /// 一个大卡内的可点击行：左侧图标 + 标题/副标题，右侧箭头，整行可点。
    private static Border Option(string title, string subtitle, string glyph, Action onClick)
    {
        var icon = new FontIcon { Glyph = glyph, FontSize = 18, Opacity = 0.75 };
        var texts = new StackPanel { Spacing = 2 };
        texts.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        texts.Children.Add(new TextBlock { Text = subtitle, FontSize = 12, Opacity = 0.6 });
        var content = new Grid { ColumnSpacing = 12 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Width = 28;
        content.Children.Add(icon);
        Grid.SetColumn(texts, 1);
        content.Children.Add(texts);
        var chev = new FontIcon
        {
            Glyph = "\uE76C",
            FontSize = 12,
            Opacity = 0.45,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(chev, 2);
        content.Children.Add(chev);

        // The button holds the whole row, so the entire row is clickable; the Border only applies
        // the card style.
        var btn = new Button { Style = Sty("CardRowButton"), Content = content, MinHeight = 64 };
        btn.Click += (_, _) => onClick();
        return new Border { Style = Sty("OneRowCard"), Margin = new Thickness(0), Child = btn };
    }

    /// <summary>解码图片字节里的二维码，失败返回 null。</summary>
    public static string? DecodeImage(byte[] bytes)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            // The Bitmap constructor throws on bytes that are not a supported image, and the catch
            // turns that into null.
            using var raw = new System.Drawing.Bitmap(ms);
            using var image = new System.Drawing.Bitmap(raw);
            return Platform.QrDecoder.Decode(image);
        }
        catch
        {
            return null;
        }
    }

    public static async Task ShowErrorAsync(XamlRoot root, string title, string message)
    {
        var dlg = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 13 },
            PrimaryButtonText = "知道了",
        };
        dlg.XamlRoot = root;
        await Platform.DialogTracker.ShowTrackedAsync(dlg);
    }

    /// <summary>
    /// 添加/编辑动态令牌：名称、账号、Base32 密钥（可直接粘贴 otpauth:// 链接，顺带解析参数）、
    /// 算法/位数/周期。existing 为空时新建，否则更新。
    /// </summary>
    public static async Task<bool> ShowEditorAsync(
        XamlRoot root, string platformId, VaultItem? existing, OtpAuth? prefill = null)
    {
        // An existing item's config wins over the prefill; if both are null, every field falls
        // back to its default below.
        var init = existing?.Totp ?? prefill?.Config;
        var titleBox = new TextBox { Style = Sty("Field"), PlaceholderText = "如大号、小号", Text = existing?.Title ?? prefill?.Issuer ?? "" };
        var accountBox = new TextBox { Style = Sty("Field"), PlaceholderText = "如 alice@example.com", Text = existing?.Username ?? prefill?.Account ?? "" };
        var secretBox = new TextBox
        {
            Style = Sty("Field"),
            PlaceholderText = "Base32 密钥，或粘贴 otpauth:// 链接",
            Text = init?.Secret ?? "",
        };
        var algoBox = Combo(new[] { ("SHA1", TotpAlgorithm.SHA1), ("SHA256", TotpAlgorithm.SHA256), ("SHA512", TotpAlgorithm.SHA512) },
            init?.Algorithm ?? TotpAlgorithm.SHA1);
        int digitsInit = init?.Digits ?? 6, periodInit = init?.Period ?? 30;
        var digitsOpts = new List<(string, int)> { ("6 位", 6), ("7 位", 7), ("8 位", 8) };
        // Digit counts from 6 to 10 that are not preset get their own option, kept in order by the
        // sort. For example, 9 gives 6, 7, 8, 9. A value of 12 is not added, so Select falls back
        // to the first option, 6.
        if (digitsInit is >= 6 and <= 10 && digitsOpts.All(o => o.Item2 != digitsInit)) digitsOpts.Add(($"{digitsInit} 位", digitsInit));
        digitsOpts.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        var periodOpts = new List<(string, int)> { ("15 秒", 15), ("30 秒", 30), ("60 秒", 60) };
        // For example, a 45-second period gives 15, 30, 45, 60. Values outside 1–3600 are not
        // added, and 15 gets selected instead.
        if (periodInit is >= 1 and <= 3600 && periodOpts.All(o => o.Item2 != periodInit)) periodOpts.Add(($"{periodInit} 秒", periodInit));
        periodOpts.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        var digitsBox = Combo(digitsOpts, digitsInit);
        var periodBox = Combo(periodOpts, periodInit);
        var error = new TextBlock { Style = Sty("ErrorText"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        var panel = new StackPanel();
        panel.Children.Add(Label("名称"));
        panel.Children.Add(titleBox);
        panel.Children.Add(Label("账号"));
        panel.Children.Add(accountBox);
        panel.Children.Add(Label("密钥"));
        panel.Children.Add(secretBox);
        panel.Children.Add(new TextBlock { Text = "支持直接粘贴整条 otpauth:// 链接，会自动带出服务名与参数。", Style = Sty("Hint"), FontSize = 11, Margin = new Thickness(2, 6, 0, 0) });
        panel.Children.Add(Label("算法"));
        panel.Children.Add(algoBox);
        panel.Children.Add(Label("位数"));
        panel.Children.Add(digitsBox);
        panel.Children.Add(Label("周期"));
        panel.Children.Add(periodBox);
        panel.Children.Add(error);

        // 粘贴链接时自动带出参数；名称/账号只在用户没填时才补上。
        secretBox.TextChanged += (_, _) =>
        {
            // This runs on every edit and acts only once the whole trimmed text parses as a link.
            // Algorithm, digits and period are always overwritten, while name and account are
            // overwritten only when empty.
            var parsed = RalriNor.Core.Crypto.Totp.ParseOtpAuthUri(secretBox.Text.Trim());
            if (parsed is null) return;
            if (titleBox.Text.Trim().Length == 0) titleBox.Text = parsed.Issuer;
            if (accountBox.Text.Trim().Length == 0) accountBox.Text = parsed.Account;
            Select(algoBox, parsed.Config.Algorithm);
            // EnsureOption must come before Select; otherwise an unlisted value such as 9 digits
            // would leave the previous selection in place.
            EnsureOption(digitsBox, parsed.Config.Digits, $"{parsed.Config.Digits} 位");
            EnsureOption(periodBox, parsed.Config.Period, $"{parsed.Config.Period} 秒");
            Select(digitsBox, parsed.Config.Digits);
            Select(periodBox, parsed.Config.Period);
            error.Visibility = Visibility.Collapsed;
        };

        var dlg = new ContentDialog
        {
            Title = existing is null ? "添加动态令牌" : "编辑动态令牌",
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
        };
        dlg.XamlRoot = root;
        dlg.Resources["ContentDialogMinWidth"] = 440d;
        dlg.Resources["ContentDialogMaxWidth"] = 440d;

        var saved = false;
        // The handler runs before the dialog closes, so setting args.Cancel keeps it open with the
        // error text showing.
        dlg.PrimaryButtonClick += (_, args) =>
        {
            TotpConfig cfg;
            var raw = secretBox.Text.Trim();
            var parsed = raw.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase)
                ? RalriNor.Core.Crypto.Totp.ParseOtpAuthUri(raw) : null;
            if (parsed is not null)
            {
                cfg = parsed.Config;
            }
            else
            {
                // Plain text must both normalize and decode as Base32; a failure at either step
                // rejects the save.
                var secret = RalriNor.Core.Crypto.Totp.NormalizeBase32(raw);
                if (secret is null || RalriNor.Core.Crypto.Totp.Base32Decode(secret) is null)
                {
                    error.Text = "密钥无效：应为 Base32（字母 A–Z、数字 2–7），可带空格或连字符";
                    error.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }
                cfg = new TotpConfig
                {
                    Secret = secret,
                    Algorithm = ValueOf(algoBox, TotpAlgorithm.SHA1),
                    Digits = ValueOf(digitsBox, 6),
                    Period = ValueOf(periodBox, 30),
                };
            }
            var title = titleBox.Text.Trim();
            var account = accountBox.Text.Trim();
            // Empty name or account fields take the link's issuer or account, but only when a link
            // was pasted.
            if (title.Length == 0) title = parsed?.Issuer ?? "";
            if (account.Length == 0) account = parsed?.Account ?? "";
            if (title.Length == 0 && account.Length == 0)
            {
                error.Text = "填一个名称或账号，方便在一列令牌里辨认";
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }
            // The title falls back to the account, so a saved item always has a non-empty title.
            // For example, an empty name with account "bob" stores title "bob" and username "bob".
            string finalTitle = title.Length > 0 ? title : account;

            if (existing is null)
            {
                // A new item is created as ENTRY under platformId; an update locates the item by
                // existing.Id alone.
                AppState.AddItem(platformId, ItemKind.ENTRY, it =>
                {
                    it.Title = finalTitle;
                    it.Username = account;
                    it.Totp = cfg;
                    return it;
                });
            }
            else
            {
                AppState.UpdateItem(existing.Id, it =>
                {
                    it.Title = finalTitle;
                    it.Username = account;
                    it.Totp = cfg;
                    return it;
                });
            }
            // This is set only after the store call, so it stays false after Cancel or a failed
            // check.
            saved = true;
        };

        await Platform.DialogTracker.ShowTrackedAsync(dlg);
        return saved;
    }

    private static TextBlock Label(string text) => new() { Text = text, Style = Sty("FieldLabel") };

    private static ComboBox Combo<T>(IEnumerable<(string Label, T Value)> options, T selected)
    {
        var box = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // Values are boxed into Tag, so Select and ValueOf must be called with the same T to match
        // them.
        foreach (var o in options) box.Items.Add(new ComboBoxItem { Content = o.Label, Tag = o.Value! });
        Select(box, selected);
        return box;
    }

    private static void Select<T>(ComboBox box, T value)
    {
        for (int i = 0; i < box.Items.Count; i++)
        {
            // The first item whose Tag equals the value wins.
            if (box.Items[i] is ComboBoxItem item && item.Tag is T t && EqualityComparer<T>.Default.Equals(t, value))
            {
                box.SelectedIndex = i;
                return;
            }
        }
        // If nothing matches, an existing selection is kept; only an unselected box falls back to
        // the first item.
        if (box.SelectedIndex < 0 && box.Items.Count > 0) box.SelectedIndex = 0;
    }

    /// 下拉是固定给的几个值，链接里出现别的（如 6/7/8 位、15/30/60 秒之外）时按大小顺序动态补上。
    private static void EnsureOption(ComboBox box, int value, string label)
    {
        // Inserting before the first larger Tag keeps the options ascending. For example, 45 in
        // 15, 30, 60 goes to index 2, and 10 after 6, 7, 8 is appended.
        int pos = box.Items.Count;
        for (int i = 0; i < box.Items.Count; i++)
        {
            if (box.Items[i] is ComboBoxItem item && item.Tag is int v)
            {
                // A value that is already present returns early, so no duplicate is added.
                if (v == value) return;
                if (v > value) { pos = i; break; }
            }
        }
        box.Items.Insert(pos, new ComboBoxItem { Content = label, Tag = value });
    }

    /// <summary>
    /// Returns the fallback when nothing is selected or the Tag is not a T.
    /// </summary>
    private static T ValueOf<T>(ComboBox box, T fallback) =>
        box.SelectedItem is ComboBoxItem item && item.Tag is T t ? t : fallback;
}
