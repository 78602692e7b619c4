/*
 * A password input that keeps a PasswordBox and a plain TextBox mirror in sync and exposes their
 * text as the Value dependency property. Edits in either box pass through PullFromInput, which can
 * strip non-digits, writes Value and raises Edited, while outside writes to Value come back
 * through OnValueChanged. A shared _busy flag stops these paths re-entering each other as they set
 * one another's text. The eye toggle swaps which box is visible, and Enter or the submit button
 * raise events that callers can take together through SubmitRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Controls;

public sealed partial class SecretField : UserControl
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(SecretField),
            new PropertyMetadata("", (o, _) => ((SecretField)o).OnValueChanged()));
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(SecretField),
            new PropertyMetadata("", (o, _) => ((SecretField)o).ApplyMetrics()));
    public static readonly DependencyProperty ShowSubmitProperty =
        DependencyProperty.Register(nameof(ShowSubmit), typeof(bool), typeof(SecretField),
            new PropertyMetadata(false, (o, _) => ((SecretField)o).ApplyMetrics()));
    /// <summary>
    /// Has no change callback, so turning it on does not filter text already entered; filtering
    /// happens on the next edit.
    /// </summary>
    public static readonly DependencyProperty DigitsOnlyProperty =
        DependencyProperty.Register(nameof(DigitsOnly), typeof(bool), typeof(SecretField), new PropertyMetadata(false));
    public static readonly DependencyProperty MaxLengthProperty =
        DependencyProperty.Register(nameof(MaxLength), typeof(int), typeof(SecretField),
            new PropertyMetadata(0, (o, _) => ((SecretField)o).ApplyMaxLength()));

    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
    public bool ShowSubmit { get => (bool)GetValue(ShowSubmitProperty); set => SetValue(ShowSubmitProperty, value); }
    public bool DigitsOnly { get => (bool)GetValue(DigitsOnlyProperty); set => SetValue(DigitsOnlyProperty, value); }
    public int MaxLength { get => (int)GetValue(MaxLengthProperty); set => SetValue(MaxLengthProperty, value); }

    public event Action<string>? Edited;
    public event Action? EnterPressed;
    public event Action? SubmitPressed;

    /// <summary>
    /// Enter in either box or a press of the submit button: one subscription for callers that
    /// treat both as submitting the field.
    /// </summary>
    public event Action? SubmitRequested
    {
        add { EnterPressed += value; SubmitPressed += value; }
        remove { EnterPressed -= value; SubmitPressed -= value; }
    }

    public bool Revealed => Mirror.Visibility == Visibility.Visible;

    /// <summary>
    /// Re-entrancy guard shared by OnValueChanged, OnMirrorChanged and PullFromInput; it is set
    /// while one of them writes the other box or Value, so the change notifications that follow
    /// return early.
    /// </summary>
    private bool _busy;

    public SecretField()
    {
        InitializeComponent();
        SubmitIcon.FontFamily = IconFont.Family;

        Input.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) EnterPressed?.Invoke(); };
        Mirror.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) EnterPressed?.Invoke(); };
        Submit.Click += (_, _) => SubmitPressed?.Invoke();

        // Runs on both Loaded and GotFocus so the template's DeleteButton is removed whenever it
        // is found in the tree at either point.
        Mirror.Loaded += (_, _) => StripClearButton(Mirror);
        Mirror.GotFocus += (_, _) => StripClearButton(Mirror);

        Input.GotFocus += (_, _) => ApplyPlaceholderTone();
        Input.LostFocus += (_, _) => ApplyPlaceholderTone();
        Mirror.GotFocus += (_, _) => ApplyPlaceholderTone();
        Mirror.LostFocus += (_, _) => ApplyPlaceholderTone();
        ActualThemeChanged += (_, _) => ApplyPlaceholderTone();

        // Applies the default metrics once, since the property callbacks only fire when a value
        // changes.
        ApplyMetrics();
    }

    /// <summary>
    /// Depth-first search for a Button named DeleteButton, detaching it from its parent Panel; the
    /// return ends only the current call, so sibling branches higher up are still searched.
    /// </summary>
    private static void StripClearButton(DependencyObject node)
    {
        var n = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is Button b && b.Name == "DeleteButton")
            {
                (b.Parent as Panel)?.Children.Remove(b);
                return;
            }
            StripClearButton(child);
        }
    }

    public void FocusInput()
    {
        // Deferred through the dispatcher queue so focus is set after the current UI work, on
        // whichever box is visible when the callback runs.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (Revealed) Mirror.Focus(FocusState.Programmatic);
            else Input.Focus(FocusState.Programmatic);
        });
    }

    private void ApplyMetrics()
    {
        // Returns early while the named parts are not yet created; the constructor calls this
        // again after InitializeComponent.
        if (Submit is null) return;
        Submit.Visibility = ShowSubmit ? Visibility.Visible : Visibility.Collapsed;
        // The right inset is 44 without the submit button and 78 with it; the placeholder's right
        // margin follows at 3 more, for example 81.
        var rightPad = ShowSubmit ? 78 : 44;
        var pad = new Thickness(10, 11, rightPad, 0);
        Input.Padding = pad;
        Mirror.Padding = pad;
        Ph.Margin = new Thickness(11, 0, rightPad + 3, 0);
        Input.SetValue(AutomationProperties.NameProperty, Placeholder);
        Mirror.SetValue(AutomationProperties.NameProperty, Placeholder);
        ApplyPlaceholder();
    }

    private void ApplyPlaceholder() => Ph.Visibility = Input.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void ApplyPlaceholderTone()
    {
        if (Ph is null) return;
        var focused = Input.FocusState != FocusState.Unfocused || Mirror.FocusState != FocusState.Unfocused;
        Ph.Foreground = ThemeRes.Brush(focused ? "FieldPlaceholderFocusedBrush" : "FieldPlaceholderBrush");
    }

    private void ApplyMaxLength()
    {
        if (Input is null || Mirror is null) return;
        // Negative values are clamped to 0, which for these controls means no length limit.
        var max = MaxLength < 0 ? 0 : MaxLength;
        Input.MaxLength = max;
        Mirror.MaxLength = max;
    }

    private void OnValueChanged()
    {
        // Skipped when PullFromInput itself set Value, which would otherwise write the same text
        // back into the boxes.
        if (_busy) return;
        _busy = true;
        Input.Password = Value;
        if (Revealed) Mirror.Text = Value;
        _busy = false;
        ApplyPlaceholder();
    }

    private void OnChanged(object? sender, RoutedEventArgs e) => PullFromInput();

    private void OnMirrorChanged(object? sender, TextChangedEventArgs e)
    {
        // The !Revealed check ignores changes made while the mirror is hidden, such as OnToggle
        // clearing it to empty, which would otherwise wipe the password.
        if (_busy || !Revealed) return;
        _busy = true;
        // Written under _busy so any PullFromInput reached from this change returns early; the
        // explicit call below then runs it once.
        Input.Password = Mirror.Text;
        _busy = false;
        PullFromInput();
    }

    private void PullFromInput()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var next = Input.Password;
            if (DigitsOnly)
            {
                var digits = OnlyDigits(next);
                // Rewrites Input, and the mirror while revealed, only when something was stripped,
                // e.g. "12a3" becomes "123", avoiding a redundant change event.
                if (digits.Length != next.Length)
                {
                    Input.Password = digits;
                    if (Revealed)
                    {
                        // Moves the caret back by the number of removed characters, floored at 0:
                        // caret 4 in "12ab" becomes 2 in "12".
                        var caret = Math.Max(0, Mirror.SelectionStart - (next.Length - digits.Length));
                        Mirror.Text = digits;
                        Mirror.SelectionStart = caret;
                    }
                }
                next = digits;
            }
            Value = next;
            ApplyPlaceholder();
            Edited?.Invoke(next);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Keeps only ASCII 0 to 9, so other digit characters are dropped; it returns the input string
    /// itself when nothing needs removing.
    /// </summary>
    private static string OnlyDigits(string s)
    {
        var anyNonDigit = false;
        foreach (var c in s) if (c < '0' || c > '9') { anyNonDigit = true; break; }
        if (!anyNonDigit) return s;
        var chars = new System.Text.StringBuilder(s.Length);
        foreach (var c in s) if (c >= '0' && c <= '9') chars.Append(c);
        return chars.ToString();
    }

    private void OnToggle(object sender, RoutedEventArgs e)
    {
        if (Revealed)
        {
            Mirror.Visibility = Visibility.Collapsed;
            Input.Visibility = Visibility.Visible;
            Input.Focus(FocusState.Programmatic);
            Mirror.Text = "";
        }
        else
        {
            // Filled before the mirror becomes visible, so the resulting change event is ignored
            // by OnMirrorChanged.
            Mirror.Text = Input.Password;
            Input.Visibility = Visibility.Collapsed;
            Mirror.Visibility = Visibility.Visible;
            Mirror.Focus(FocusState.Programmatic);
            Mirror.SelectionStart = Mirror.Text.Length;
        }

        EyeIcon.IsRevealed = Revealed;
        var name = Revealed ? "隐藏密码" : "显示密码";
        ToolTipService.SetToolTip(Eye, name);
        Eye.SetValue(AutomationProperties.NameProperty, name);
        var tip = Revealed ? "隐藏密码" : "显示密码";
        Eye.SetValue(ToolTipService.ToolTipProperty, tip);
        Eye.SetValue(AutomationProperties.NameProperty, tip);
        ApplyPlaceholder();
    }
}
