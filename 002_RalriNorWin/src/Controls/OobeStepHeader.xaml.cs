/*
 * Page header that pairs an optional back button with the progress bar. Step and Total pass
 * straight through to the inner progress control. HasBack shows or collapses the button together
 * with its 30-pixel column and the 8-pixel spacing, and a click raises BackInvoked.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalriNor.Win.Controls;

/// <summary>OOBE 页头：<b>左箭头（仅 Step 2 及后续页）</b> + 进度条。业主持进度状态，在切页时赋值即可。</summary>
public sealed partial class OobeStepHeader : UserControl
{
    public OobeStepHeader()
    {
        InitializeComponent();
    }

    public int Step { get => Progress.Step; set => Progress.Step = value; }
    public int Total { get => Progress.Total; set => Progress.Total = value; }

    public bool HasBack
    {
        get => BackBtn.Visibility == Visibility.Visible;
        set
        {
            BackBtn.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            BackCol.Width = new GridLength(value ? 30 : 0);
            Root.ColumnSpacing = value ? 8 : 0;
        }
    }

    public event Action? BackInvoked;

    private void OnBack(object sender, RoutedEventArgs e) => BackInvoked?.Invoke();
}
