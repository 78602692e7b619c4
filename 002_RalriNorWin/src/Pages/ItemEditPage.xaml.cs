/*
 * Edits one vault entry, either a top-level platform or an account under it. OnNavigatedTo reads
 * the navigation parameter as an entry id, or treats an empty one as a new platform, and Build
 * fills the shared field controls from that entry. A platform shows title and URL, while an
 * account shows username, password with strength bar and generator button, and a note. OnSave and
 * OnDelete write through AppState and then navigate back, and Crumbs builds the breadcrumb trail
 * from the same id and flags.
 */
using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Win.Controls;
using RalriNor.Win.Dialogs;

namespace RalriNor.Win.Pages;

/// <summary>登录项编辑（平台或账号）。</summary>
public sealed partial class ItemEditPage : Page, ICrumbProvider
{
    /// <summary>
    /// Stays empty for a new platform; Crumbs checks this to pick the new-platform trail.
    /// </summary>
    private string _id = "";
    private bool _isNew;
    private bool _isPlatform;

    /// <summary>
    /// Created once per page and reused: Build clears the panel and re-adds these same controls.
    /// </summary>
    private readonly TextBox _title = Field();
    private readonly TextBox _url = Field();
    private readonly TextBox _user = Field();
    private readonly TextBox _note = new() { Style = St("Field"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 88 };
    private readonly SecretField _pw = new();
    private readonly StrengthBar _strength = new();
    public ItemEditPage() { InitializeComponent(); }

    public List<string> Crumbs()
    {
        if (_isNew || _id.Length == 0) { return ["密码库", "新建平台"]; }
        var entry = VaultModel.EntryById(AppState.Vault, _id);
        bool platform = entry?.ParentId == null;
        // A platform's crumb is its own title; an account's crumb is its parent's title, falling
        // back to "未命名" when the entry is missing.
        string plat = TitleOf(platform ? entry : VaultModel.EntryById(AppState.Vault, entry?.ParentId ?? ""));
        // Only a top-level entry with TokenHost set is placed under the token section; accounts
        // always sit under the vault root.
        string root = entry?.ParentId == null && entry?.TokenHost == true ? "动态令牌" : "密码库";
        return [root, plat, platform ? "编辑平台" : "编辑账号"];
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        string p = e.Parameter as string ?? "";
        if (p.Length == 0) { _isNew = true; _isPlatform = true; Build(null); return; }
        var item = VaultModel.EntryById(AppState.Vault, p);
        // Unknown id: going back is queued for a later dispatcher turn instead of running during
        // navigation, and the page is never built.
        if (item is null) { DispatcherQueue.TryEnqueue(() => { if (Frame.CanGoBack) { Frame.GoBack(); } }); return; }
        _id = item.Id; _isPlatform = item.ParentId is null; Build(item);
    }

    private void Build(VaultItem? item)
    {
        PageTitle.Text = _isNew ? "新建平台" : _isPlatform ? "编辑平台" : "编辑账号";
        Fields.Children.Clear();
        _title.PlaceholderText = _isPlatform ? "如 邮箱 / GitHub" : "如大号、小号等";
        Add("标题", _title); _title.Text = item?.Title ?? "";
        if (_isPlatform)
        {
            Add("网址", _url); _url.Text = item?.Url ?? "";
        }
        else
        {
            Add("账号", _user);  _user.Text = item?.Username ?? "";
            Add("密码", _pw);    _pw.Value = item?.Password ?? "";
            // Each password edit recomputes the strength bar.
            _pw.Edited += v => _strength.Show(v);
            var gen = new Button { Content = "🎲 生成密码", Style = St("LinkButton"), HorizontalAlignment = HorizontalAlignment.Right };
            // A null result means the dialog was cancelled, so the password stays as it was.
            gen.Click += async (_, _) => { string? pw = await GeneratorDialog.ShowAsync(); if (pw is null) { return; } _pw.Value = pw; _strength.Show(pw); };
            Fields.Children.Add(gen);
            Fields.Children.Add(_strength);
            Add("备注", _note);  _note.Text = item?.Note ?? "";
            _strength.Show(item?.Password ?? "");
        }
        // Only existing accounts show the delete row; platforms and new entries hide it.
        DeleteRow.Visibility = _isNew || _isPlatform ? Visibility.Collapsed : Visibility.Visible;
        DeleteBtn.Content = "删除账号";
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        string title = _title.Text.Trim();
        if (_isPlatform)
        {
            // A blank title is saved as "未命名".
            string t = title.Length == 0 ? "未命名" : title; string url = _url.Text.Trim();
            // A null parent makes the new entry a top-level platform.
            if (_isNew) { AppState.AddItem(null, ItemKind.ENTRY, i => { i.Title = t; i.Url = url; return i; }); }
            else { AppState.UpdateItem(_id, i => { i.Title = t; i.Url = url; return i; }); }
        }
        else
        {
            string user = _user.Text.Trim();
            // Title falls back to the username, then "未命名"; for example, a blank title with
            // username "alice" saves the title "alice".
            string t = title.Length > 0 ? title : user.Length > 0 ? user : "未命名";
            string pw = _pw.Value, note = _note.Text.Trim();
            AppState.UpdateItem(_id, i => { i.Title = t; i.Username = user; i.Password = pw; i.Note = note; return i; });
        }
        if (Frame.CanGoBack) { Frame.GoBack(); }
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        // Soft-deletes the entry by id, then leaves the page.
        AppState.SoftDelete(_id);
        if (Frame.CanGoBack) { Frame.GoBack(); }
    }

    private void Add(string label, UIElement control)
    {
        Fields.Children.Add(new TextBlock { Text = label, Style = St("FieldLabel") });
        Fields.Children.Add(control);
    }

    private static string TitleOf(VaultItem? item) => item is null || item.Title.Length == 0 ? "未命名" : item.Title;
    private static TextBox Field() => new() { Style = St("Field") };
    /// <summary>
    /// Looks up a shared style by key in the application resources.
    /// </summary>
    private static Style St(string key) => (Style)Application.Current.Resources[key];
}
