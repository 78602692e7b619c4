/*
 * Shows the account page: trash count, display name and code, and an avatar read from a local
 * file. Render runs on navigation and through RefreshState, but it reloads the avatar only when
 * its presence flips. Each load carries a generation number, so a slower earlier load cannot
 * overwrite a newer one. Clicking the avatar picks an image, crops it, clears the shown flag and
 * stores the result, so the next Render reloads it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace RalriNor.Win.Pages;

public sealed partial class MinePage : Page, ICrumbProvider, IStateAware
{
    public MinePage()
    {
        InitializeComponent();
        // The trash row opens settings at the "trash" section and carries this page's crumbs
        // along.
        TrashRow.Invoked += () => QuietNav.Go(Frame, typeof(SettingsPage), new SettingsEntry("trash", Crumbs()));
        SettingsRow.Invoked += () => QuietNav.Go(Frame, typeof(SettingsPage));
    }

    public List<string> Crumbs() => new() { "我的" };

    private bool _avatarShown;              // 当前内容身份(用于 Render 判断是否需要重载)
    private int _avatarToken;               // 世代号:换图时取消上一张异步加载

    private void OnAvatarEnter(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e) => HoverRing.Opacity = 0.9;
    private void OnAvatarExit(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e) => HoverRing.Opacity = 0;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Render();
    }

    /// <summary>
    /// Render touches UI elements, so it is queued on the page's dispatcher instead of running on
    /// the caller's thread.
    /// </summary>
    public void RefreshState() => DispatcherQueue.TryEnqueue(Render);

    private void Render()
    {
        TrashRow.Value = $"{AppState.TrashAccounts().Count}";
        // 名字优先取名称,无则取账号编号
        string code = SettingsStore.Current.AccountCode;
        string name = SettingsStore.Current.AccountName.Trim();
        // For example, a blank name with code "A1" shows "A1", and if both are empty it shows
        // "未命名".
        UserNameText.Text = name.Length > 0 ? name : (code.Length > 0 ? code : "未命名");
        UserCodeText.Text = code;
        // 头像:状态未变就不重读文件(Render 随账号列表更新会频繁触发)
        bool show = Platform.AvatarStore.Has();
        if (show != _avatarShown)
        {
            _avatarShown = show;
            AvatarRect.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            AvatarIcon.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            if (show) _ = LoadAvatarAsync();
        }
    }

    private async Task LoadAvatarAsync()
    {
        // The token is taken before awaiting. If load 1 is still decoding when load 2 starts, the
        // counter becomes 2, and load 1 is dropped when it finishes.
        int token = ++_avatarToken;
        try
        {
            using var stream = File.OpenRead(DataPaths.AvatarFile);   // 头像是本地图片
            var bmp = new BitmapImage();
            await bmp.SetSourceAsync(stream.AsRandomAccessStream());
            if (token != _avatarToken) return;        // 期间换了图/账号:丢弃,不串图
            AvatarBrush.ImageSource = bmp;
        }
        catch { }
    }

    private async void OnAvatarClick(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the root is a MainWindow, which serves as the owner for the picker
        // and crop dialog.
        if (App.Root is not MainWindow win) return;
        byte[]? raw = await Platform.AvatarStore.PickAsync(win);
        if (raw == null) return;
        byte[]? cropped = await Dialogs.AvatarCropDialog.ShowAsync(win, raw);
        if (cropped == null) return;                              // 取消裁切
        // When an avatar already exists, Has() stays true. Without this reset, Render would see no
        // change and keep showing the old image.
        _avatarShown = false;                                    // 标记待重读
        Platform.AvatarStore.Set(cropped);
    }
}
