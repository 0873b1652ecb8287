/*
 * Reports where the track list and its last laid-out row sit in another visual's coordinates, and
 * exposes its scroll offset. Each bounds method translates a control's top-left corner into the
 * caller's visual and pairs it with that control's own size. Each returns null when layout has not
 * produced a usable position.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.VisualTree;

namespace EventPlayerDesktop.App.Views;

public partial class AutoPlayPanel : UserControl
{
    public AutoPlayPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 当前歌单区可见时返回其在指定坐标系内的矩形；未实例化布局或尚未排版时返回 null。
    /// </summary>
    public Rect? GetTrackListBounds(Visual relativeTo)
    {
        // A zero width means the scroller has not been arranged yet, so no rectangle is reported.
        if (TracksScroller is not { IsEffectivelyVisible: true } ||
            TracksScroller.Bounds.Width <= 0)
            return null;
        var topLeft = TracksScroller.TranslatePoint(new Point(0, 0), relativeTo);
        if (topLeft is not { } p)
            return null;
        return new Rect(p, TracksScroller.Bounds.Size);
    }

    public void ScrollTracksToEnd()
    {
        TracksScroller?.ScrollToEnd();
    }

    /// <summary>歌单滚动条的纵向 Offset；滚动区未实例化时返回 0。</summary>
    public double TrackScrollOffsetY => TracksScroller?.Offset.Y ?? 0.0;

    /// <summary>
    /// 歌单中最后一个已排版且可见的行在指定坐标系内的矩形；无行或不可见时返回 null。
    /// </summary>
    public Rect? GetLastTrackRowBounds(Visual relativeTo)
    {
        if (TracksList is null)
            return null;
        // Row containers are taken as ContentPresenter descendants in visual-tree order, and the
        // last one with nonzero width that is effectively visible counts as the last row.
        var last = TracksList.GetVisualDescendants()
            .OfType<ContentPresenter>()
            .LastOrDefault(presenter => presenter.Bounds.Width > 0
                && presenter.IsEffectivelyVisible);
        if (last is null)
            return null;
        var topLeft = last.TranslatePoint(new Point(0, 0), relativeTo);
        // TranslatePoint yields null when the two visuals share no common ancestor.
        if (topLeft is not { } p)
            return null;
        return new Rect(p, last.Bounds.Size);
    }
}
