/*
 * Draws a segmented progress bar. Render rebuilds a grid with one equal star-width column per
 * segment and puts a 3-pixel rounded bar in each. The first Step bars use the accent brush and the
 * rest use the stroke brush. Setting either Step or Total re-renders immediately, so they can be
 * assigned in any order.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Controls;

/// <summary>OOBE 共用进度条：<see cref="Total"/> 段 · 前 <see cref="Step"/> 段点亮。故意不抽动画不抽左按钮。</summary>
public sealed partial class OobeProgress : UserControl
{
    private int _step;
    private int _total;

    public OobeProgress()
    {
        InitializeComponent();
    }

    public int Step
    {
        get => _step;
        set
        {
            _step = value;
            Render();
        }
    }

    public int Total
    {
        get => _total;
        set
        {
            _total = value;
            Render();
        }
    }

    private void Render()
    {
        Root.Children.Clear();
        Root.ColumnDefinitions.Clear();
        // If Total or Step is zero or below, the grid stays empty and not even the unlit bars
        // show. A Step above Total simply lights every bar.
        if (_total <= 0 || _step <= 0)
            return;
        var on = ThemeRes.Brush("AccentTextFillColorPrimaryBrush");
        var off = ThemeRes.Brush("ControlStrokeColorDefaultBrush");
        for (int i = 0; i < _total; i++)
        {
            Rectangle r = new Rectangle {
                Height = 3,
                RadiusX = 1.5, RadiusY = 1.5, Fill = i < _step ? on : off,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            
            Root.ColumnDefinitions.Add(new ColumnDefinition
             {
              Width = new GridLength(1,GridUnitType.Star)
            });
        
            Grid.SetColumn(r, i);
            Root.Children.Add(r);
        }
    }
}
