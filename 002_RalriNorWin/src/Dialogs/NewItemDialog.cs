/*
 * Creates or edits a vault entry in a plain ContentDialog built around a NewItemDialog context
 * object. Whether an item is being edited, and whether it has a parent, picks one of four cases: a
 * top-level platform with a title and URL, or an account under a platform with a title, username,
 * password and note. The constructor fixes the case and prefills the fields, and BuildContent lays
 * out only that case's fields. After the dialog returns with the primary result, Save writes
 * through Apply into AppState.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Win.Controls;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Dialogs;

/// <summary>
/// 新建 / 编辑 / 添加账号。平台只有标题和网址，账号多包括实际的账号密码。
/// </summary>
public sealed class NewItemDialog
{
    private readonly string? _parentId;
    private readonly VaultItem? _edit;
    private readonly bool _tokenHost;

    private bool IsAccount => _parentId is not null;

    public static async Task<ContentDialogResult> ShowAsync(
        Frame frame, string? parentId, string? editId = null, bool tokenHost = false)
    {
        var root = frame.XamlRoot;
        if (root is null) return ContentDialogResult.None;

        // An unknown editId gives null here, so the dialog then acts as a create under parentId.
        var edit = editId is null ? null : VaultModel.EntryById(AppState.Vault, editId);
        var ctx = new NewItemDialog(parentId, edit, tokenHost);

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = ctx.Title,
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Content = ctx.BuildContent(),
        };

        var result = await DialogTracker.ShowTrackedAsync(dialog);
        // Nothing is written on cancel or dismissal; Save runs only after the dialog has closed
        // with the primary result.
        if (result == ContentDialogResult.Primary) ctx.Save();
        return result;
    }

    private NewItemDialog(string? parentId, VaultItem? edit, bool tokenHost)
    {
        _edit = edit;
        // When editing, the stored parent overrides the argument, so an account is edited as an
        // account and its title reads 编辑账号.
        _parentId = edit?.ParentId ?? parentId;
        // Only a platform being edited keeps its own TokenHost; otherwise the argument is carried,
        // but Save applies it only to new platforms.
        _tokenHost = edit is { ParentId: null } ? edit.TokenHost : tokenHost;
        // Prefill can run here because the field initializers have already created the controls
        // before the constructor body starts.
        if (edit is not null) Prefill(edit);
    }

    private string Title => (_edit, _parentId) switch
    {
        (null, null) => "新建平台",
        (null, _) => "添加账号",
        (_, null) => "编辑平台",
        (_, _) => "编辑账号",
    };

    private readonly TextBox _title = Field();
    private readonly TextBox _url = Field();
    private readonly TextBox _user = Field();
    private readonly TextBox _note = new() { Style = St("Field"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 84 };
    private readonly SecretField _pw = new();
    private readonly StrengthBar _strength = new();

    private UIElement BuildContent()
    {
        var body = new StackPanel { Spacing = 0 };

        _title.PlaceholderText = IsAccount ? "如大号、小号等" : "如 邮箱 / GitHub";
        Add(body, "标题", _title);

        if (!IsAccount)
        {
            Add(body, "网址", _url);
        }
        else
        {
            Add(body, "账号", _user);
            Add(body, "密码", _pw);

            var gen = new Button
            {
                Content = "🎲 生成密码",
                Style = St("LinkButton"),
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            gen.Click += async (_, _) =>
            {
                var pwd = await GeneratorFlyout.ShowAsync(gen);
                // A null result leaves the current password and the strength bar unchanged.
                if (pwd is null) return;
                _pw.Value = pwd;
                _strength.Show(pwd);
            };
            body.Children.Add(gen);
            body.Children.Add(_strength);

            Add(body, "备注", _note);
            _pw.Edited += v => _strength.Show(v);
        }

        return body;
    }

    private void Prefill(VaultItem e)
    {
        // All fields are filled, even those BuildContent hides for this case; Save ignores the
        // hidden ones.
        _title.Text = e.Title;
        _url.Text = e.Url;
        _user.Text = e.Username;
        _note.Text = e.Note;
        _pw.Value = e.Password;
        _strength.Show(e.Password);
    }

    private void Save()
    {
        var title = _title.Text.Trim();
        // 密码不 trim
        if (!IsAccount)
        {
            // Example: a platform saved with a blank title is stored as 未命名.
            var name = title.Length == 0 ? "未命名" : title;
            var url = _url.Text.Trim();
            // TokenHost is set only on creation, so editing a platform leaves the stored flag as
            // it was.
            Apply(i => { i.Title = name; i.Url = url; if (_edit is null) i.TokenHost = _tokenHost; });
        }
        else
        {
            var user = _user.Text.Trim();
            // Example: a blank title with username user1 saves as user1; a blank title with a
            // blank username saves as 未命名.
            if (title.Length == 0) title = user.Length == 0 ? "未命名" : user;
            var pw = _pw.Value;
            var note = _note.Text.Trim();
            Apply(i => { i.Title = title; i.Username = user; i.Password = pw; i.Note = note; });
        }
    }

    private void Apply(System.Action<VaultItem> block)
    {
        if (_edit is not null)
        {
            AppState.UpdateItem(_edit.Id, i => { block(i); return i; });
        }
        else
        {
            var created = AppState.AddItem(_parentId, ItemKind.ENTRY, i => { block(i); return i; });
            // Only a newly created platform hands its id to Reveal.PendingPlatformId; new accounts
            // leave it alone.
            if (_parentId is null) Reveal.PendingPlatformId = created.Id;
        }
    }

    private static TextBox Field() => new() { Style = St("Field") };

    private static Style St(string key) => (Style)Application.Current.Resources[key];

    private static void Add(StackPanel body, string label, UIElement control)
    {
        body.Children.Add(new TextBlock { Text = label, Style = St("FieldLabel") });
        body.Children.Add(control);
    }
}
