/*
 * A canvas whose cursor shows a hand while dragging and an arrow otherwise; callers switch between
 * them through SetDragging.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace RalriNor.Win.Dialogs;

/// <summary>
/// 画布：拖动时显示手形光标，其余时候是箭头。
/// </summary>
internal sealed class CursorSurface : Canvas
{
    private static readonly InputCursor HandCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
    private static readonly InputCursor ArrowCursor = InputSystemCursor.Create(InputSystemCursorShape.Arrow);

    private bool _dragging;

    public void SetDragging(bool dragging)
    {
        // Returns early when the state is unchanged, so the cursor is only reassigned on a real
        // switch.
        if (_dragging == dragging) return;
        _dragging = dragging;
        ProtectedCursor = dragging ? HandCursor : ArrowCursor;
    }
}
