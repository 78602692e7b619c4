using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalriNor.Win.Controls;

// A clickable row: small label above an optional value, with an optional chevron, over a hairline inside the panel.
public sealed partial class EntryRow : UserControl
{
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(EntryRow), new PropertyMetadata(""));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(EntryRow),
            new PropertyMetadata("", (o, e) => ((EntryRow)o).Sync()));

    public static readonly DependencyProperty ShowChevronProperty =
        DependencyProperty.Register(nameof(ShowChevron), typeof(bool), typeof(EntryRow),
            new PropertyMetadata(true, (o, e) => ((EntryRow)o).Sync()));

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public bool ShowChevron
    {
        get => (bool)GetValue(ShowChevronProperty);
        set => SetValue(ShowChevronProperty, value);
    }

    public EntryRow()
    {
        this.InitializeComponent();
        Sync();
    }

    // An empty value collapses the value text; the chevron follows ShowChevron.
    private void Sync()
    {
        // Property-changed callbacks can fire before InitializeComponent has created the named
        // elements, so Sync returns early then; the constructor calls Sync again afterwards.
        if (ValueText == null) return;
        ValueText.Visibility = string.IsNullOrEmpty(Value) ? Visibility.Collapsed : Visibility.Visible;
        Chevron.Visibility = ShowChevron ? Visibility.Visible : Visibility.Collapsed;
    }

    public event Action? Invoked;

    /// <summary>
    /// Handlers take no arguments, so a page that shares one handler across rows has to capture
    /// which row it subscribed to.
    /// </summary>
    private void OnClick(object sender, RoutedEventArgs e) => Invoked?.Invoke();

    // No trailing divider on the last row of the panel.
    private void OnRowLoaded(object sender, RoutedEventArgs e)
    {
        // RowDivider.IsLast decides this once, when the row loads. Clearing the thickness removes
        // the one-pixel bottom border set in the XAML.
        if (RowDivider.IsLast(this)) Root.BorderThickness = new Thickness(0);
    }
}
