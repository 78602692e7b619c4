using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace RalriNor.Win.Controls;

// A settings row: label on the left, a switch on the right, over a hairline inside the panel.
public sealed partial class ToggleRow : UserControl
{
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(ToggleRow),
            new PropertyMetadata("", (o, e) => ((ToggleRow)o).Sync()));

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    private bool _setting;

    /// <summary>
    /// Setting it from code moves the switch without raising <see cref="Changed"/>, so a page can
    /// render stored values without writing them back.
    /// </summary>
    public bool IsOn
    {
        get => Switch.IsOn;
        set
        {
            if (Switch.IsOn == value) return;
            _setting = true;
            try { Switch.IsOn = value; }
            finally { _setting = false; }
        }
    }

    /// <summary>Raised only when the user flips the switch, with its new state.</summary>
    public event Action<bool>? Changed;

    public ToggleRow()
    {
        this.InitializeComponent();
        Sync();
    }

    private void Sync()
    {
        // Property-changed callbacks can fire before InitializeComponent has created the switch;
        // the constructor calls Sync again afterwards.
        if (Switch == null) return;
        AutomationProperties.SetName(Switch, Label);
    }

    private void OnToggled(object sender, RoutedEventArgs e)
    {
        if (_setting) return;
        Changed?.Invoke(Switch.IsOn);
    }

    // No trailing divider on the last row of the panel.
    private void OnRowLoaded(object sender, RoutedEventArgs e)
    {
        if (RowDivider.IsLast(this)) Root.BorderThickness = new Thickness(0);
    }
}
