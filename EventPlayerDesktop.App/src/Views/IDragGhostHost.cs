/*
 * Lets a view hand out an optional Avalonia Canvas layer.
 */
using Avalonia.Controls;

namespace EventPlayerDesktop.App.Views;

/// <summary>
/// 为轨道拖拽幻影提供宿主层。
/// </summary>
public interface IDragGhostHost
{
    /// <summary>
    /// Nullable, so callers must handle a missing layer.
    /// </summary>
    Canvas? DragGhostLayer { get; }
}
