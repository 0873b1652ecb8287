/*
 * Drags this panel by the pointer. A left-button press on the title stores the pointer position
 * relative to the top-level and the current offset. Each move sets the offset to that stored
 * offset plus the pointer's travel. Release ends the drag. The offset is a TranslateTransform used
 * as RenderTransform, so layout is unchanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace EventPlayerDesktop.App.Views;

/// <summary>
/// 嵌在主窗口内的可拖拽悬浮面板（非操作系统独立窗口）。
/// </summary>
public partial class AutoPlayMiniWindow : UserControl
{
    private readonly TranslateTransform _offset = new();
    private bool _dragging;
    private Point _dragStart;
    private double _startX;
    private double _startY;

    public AutoPlayMiniWindow()
    {
        InitializeComponent();
        RenderTransform = _offset;
    }

    private void OnTitlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var host = TopLevel.GetTopLevel(this);
        if (host == null)
        {
            return;
        }

        _dragging = true;
        // Use the top-level here, because this control moves with the pointer and its own
        // coordinates would shift under it.
        _dragStart = e.GetPosition(host);
        _startX = _offset.X;
        _startY = _offset.Y;
        // Capture keeps move and release events coming here even when the pointer leaves the
        // panel.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    private void OnDragMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        var host = TopLevel.GetTopLevel(this);
        if (host == null)
        {
            return;
        }

        var p = e.GetPosition(host);
        // Example: start offset 10, pressed at x 100, pointer now at 130, so the offset becomes
        // 40.
        _offset.X = _startX + (p.X - _dragStart.X);
        _offset.Y = _startY + (p.Y - _dragStart.Y);
        e.Handled = true;
    }

    private void OnDragReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }
}
