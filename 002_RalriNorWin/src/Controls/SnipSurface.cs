/*
 * A Grid whose pointer cursor can be switched to a system cursor shape; SetCursor skips creating a
 * new cursor when the shape is unchanged.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RalriNor.Win.Platform;
using Windows.UI;

namespace RalriNor.Win.Controls;

public sealed class SnipSurface : Grid
{
    private InputSystemCursorShape? _shape;

    public void SetCursor(InputSystemCursorShape shape)
    {
        if (_shape == shape) return;
        _shape = shape;
        ProtectedCursor = InputSystemCursor.Create(shape);
    }
}
