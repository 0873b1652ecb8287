/*
 * Code-behind for a library panel holding a playlist tree and a track list. Tunnel-phase handlers
 * on the tree expand or collapse folder and root nodes in the view model and select them. On the
 * track list, a left press records a candidate track, and moving past a threshold starts a drag.
 * The drag shows a ghost in a canvas layer that the top-level window supplies. Release either
 * drops the track's file path on the deck card under the pointer or, if Shift was held at drag
 * start, moves the track to the previewed index; a short press opens track detail. Reveal requests
 * from the view model are retried until the tree has created the node's container.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EventPlayerDesktop.App.ViewModels;

namespace EventPlayerDesktop.App.Views;

public partial class LibraryPanel : UserControl
{
    /// <summary>
    /// A drag starts once the pointer has moved at least this far on either axis from the press
    /// point; smaller moves still count as a click.
    /// </summary>
    private const double DragThreshold = 7;
    /// <summary>
    /// UpdateDrag subtracts half of each size so the ghost is centred on the pointer; a pointer at
    /// (300,200) puts the ghost's top-left at (196,170).
    /// </summary>
    private const double GhostWidth = 208;
    private const double GhostHeight = 60;

    /// <summary>
    /// Found by name in the constructor and null if the control is absent, so every handler checks
    /// it first.
    /// </summary>
    private ListBox? _trackList;
    private readonly TreeView? _playlistTree;
    // 按压/拖拽手柄。
    private LibraryTrackViewModel? _pressTrack;
    /// <summary>
    /// Press position in _trackList coordinates, compared with later moves against DragThreshold.
    /// </summary>
    private Point _pressPoint;
    /// <summary>
    /// Set by BeginDrag and cleared by CleanupDrag; at release it separates a drag from a short
    /// click.
    /// </summary>
    private bool _dragActive;
    /// <summary>
    /// Kept so CleanupDrag can release exactly the capture that BeginDrag took.
    /// </summary>
    private IPointer? _capturedPointer;
    private Border? _dragGhost;
    private Canvas? _ghostLayer;
    /// <summary>
    /// Deck card currently highlighted as a drop target; while it is set, the auto-scroll timer
    /// does nothing.
    /// </summary>
    private DeckCard? _hoverCard;
    /// <summary>
    /// Snapshot of the DeckCard controls in the window, taken when a drag starts; cards created
    /// later in the drag are not hit-tested.
    /// </summary>
    private readonly List<DeckCard> _deckTargets = new();

    // 拖拽到列表顶/底时自动滚动（鼠标静止也滚）
    private const double AutoScrollEdgePx = 48;
    private const double AutoScrollMaxSpeedPxPerSec = 620;
    /// <summary>
    /// The timer ticks every 16 ms, but scrolling advances at most one row per 90 ms, which is
    /// about 11 rows a second.
    /// </summary>
    private const int AutoScrollRowIntervalMs = 90;
    /// <summary>
    /// Created on the first reorder drag and reused afterwards.
    /// </summary>
    private DispatcherTimer? _autoScrollTimer;
    private ScrollViewer? _trackScrollViewer;
    /// <summary>
    /// Pointer position relative to the scroll viewer, or to the list when no scroll viewer was
    /// found. It is updated on every move, so the timer can keep scrolling while the mouse is
    /// still.
    /// </summary>
    private Point _lastPointerInScroll;
    private double _autoScrollSpeed;
    private int _autoScrollDir; // -1 上, 1 下, 0 停
    /// <summary>
    /// Time of the last auto-scroll step, used to rate-limit steps to AutoScrollRowIntervalMs.
    /// </summary>
    private DateTime _autoScrollLastTick = DateTime.UtcNow;

    private ListBoxItem? _hoverTrackItem;

    // Shift 指针智能排序
    private ListBoxItem? _dragSourceItem;
    /// <summary>
    /// Index of the dragged track in the list's ItemsSource, or -1 when there is no drag or the
    /// source is not an IList.
    /// </summary>
    private int _dragSourceIndex = -1;
    /// <summary>
    /// Insert position previewed by ApplyDragShift and passed to MoveTrackToIndex on release.
    /// </summary>
    private int _dragTargetIndex = -1;
    /// <summary>
    /// Falls back to 56 when the source row is not realized or reports a height of 1 or less. Both
    /// the preview shifts and the auto-scroll steps use this single value.
    /// </summary>
    private double _dragRowHeight = 56;
    private double _dragTouchOffsetY;
    private bool _dragReorderMode;
    /// <summary>
    /// The view model whose NodeLocateRequested event is subscribed, kept so the handler can be
    /// removed when DataContext changes.
    /// </summary>
    private LibraryViewModel? _boundLibrary;
    /// <summary>
    /// Guards RevealSelectionAsync so only one retry loop runs at a time.
    /// </summary>
    private bool _revealing;

    public LibraryPanel()
    {
        // Must run before FindControl, which looks up controls that the loaded markup creates.
        InitializeComponent();
        _trackList = this.FindControl<ListBox>("TrackList");
        _playlistTree = this.FindControl<TreeView>("PlaylistTree");

        // Tunnel 阶段拦截：列表项的点击事件默认不再上浮。
        _playlistTree?.AddHandler(
            PointerPressedEvent,
            OnPlaylistTreePointerPressed,
            RoutingStrategies.Tunnel);

        if (_trackList is not null)
        {
            // Tunnel routing lets the list see press, move and release before the ListBoxItem
            // under the pointer handles them.
            _trackList.AddHandler(
                PointerPressedEvent,
                OnTrackPointerPressed,
                RoutingStrategies.Tunnel);
            _trackList.AddHandler(
                PointerMovedEvent,
                OnTrackPointerMoved,
                RoutingStrategies.Tunnel);
            _trackList.AddHandler(
                PointerReleasedEvent,
                OnTrackPointerReleased,
                RoutingStrategies.Tunnel);
            // If capture is taken away during a drag, the ghost, highlights and row shifts are
            // cleared just as on release.
            _trackList.AddHandler(
                PointerCaptureLostEvent,
                OnTrackPointerCaptureLost,
                RoutingStrategies.Tunnel);
            // 右键菜单：在列表上捕获 ContextRequested，不依赖行内 MenuItem 的绑定推导
            _trackList.AddHandler(
                ContextRequestedEvent,
                OnTrackListContextRequested,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unsubscribing from the previous view model stops a stale instance from moving this
        // panel's tree.
        if (_boundLibrary is not null)
            _boundLibrary.NodeLocateRequested -= OnNodeLocateRequested;
        _boundLibrary = DataContext as LibraryViewModel;
        if (_boundLibrary is null) return;
        _boundLibrary.NodeLocateRequested += OnNodeLocateRequested;
        // A reveal requested before this panel was bound is started now instead of being lost.
        if (_boundLibrary.NodeRevealPending)
            OnNodeLocateRequested(this, EventArgs.Empty);
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // After loading, the tree has visuals to search, so a reveal that is still pending is
        // retried here.
        if (_boundLibrary?.NodeRevealPending == true)
            OnNodeLocateRequested(this, EventArgs.Empty);
    }

    private void OnNodeLocateRequested(object? sender, EventArgs e)
    {
        // While a loop runs, further requests are dropped; the loop reads SelectedNode on every
        // attempt, so it still targets the newest selection.
        if (_revealing)
            return;
        _ = RevealSelectionAsync();
    }

    private async System.Threading.Tasks.Task RevealSelectionAsync()
    {
        _revealing = true;
        try
        {
            // Up to 20 attempts 40 ms apart (about 800 ms of waiting), because the tree may not
            // have created the node's TreeViewItem yet. If every attempt misses, ClearNodeToReveal
            // is not called.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                if (_playlistTree is null)
                    return;
                if (_boundLibrary?.SelectedNode is not { } node)
                    return;
                // The container is matched by reference equality on DataContext, not by name.
                if (_playlistTree.GetVisualDescendants().OfType<TreeViewItem>()
                        .FirstOrDefault(item => ReferenceEquals(item.DataContext, node))
                    is { } container)
                {
                    container.BringIntoView();
                    // The reveal is cleared only after the container has been brought into view.
                    _boundLibrary.ClearNodeToReveal();
                    TreeDebugLog($"reveal ok node='{node.Name}' attempt={attempt}");
                    return;
                }
                TreeDebugLog($"reveal miss node='{node.Name}' attempt={attempt}");
                await System.Threading.Tasks.Task.Delay(40);
            }
        }
        finally
        {
            // Runs on every exit path, including the early returns, so later requests are never
            // blocked.
            _revealing = false;
        }
    }

    private static void TreeDebugLog(string message)
    {
        // Logging is active only when EP_TREE_DEBUG is exactly "1". Lines go with a timestamp to
        // ep-tree-debug.log in the temp directory.
        if (Environment.GetEnvironmentVariable("EP_TREE_DEBUG") != "1")
            return;
        try
        {
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "ep-tree-debug.log"),
                $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch
        {
            // 调试日志写入失败时忽略
        }
    }

    // === 树点击：最后防线 ===

    /// <summary>
    /// 普通树行点击的最终消费者：不依赖 TreeViewItem.IsExpanded 的路由状态。
    /// </summary>
    private void OnPlaylistTreePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_playlistTree is null)
            return;
        // Only left presses toggle; other buttons fall through to the tree's normal handling.
        if (!e.GetCurrentPoint(_playlistTree).Properties.IsLeftButtonPressed)
            return;
        if (FindAncestor<Button>(e.Source as Visual) is not null)
            return; // + 添加按钮自己处理

        var itemVisual = FindAncestor<TreeViewItem>(e.Source as Visual);
        var clickedNode = itemVisual?.DataContext as LibraryNodeViewModel;
        if (clickedNode is null)
            return;
        // The press is left unhandled for rows that are neither folders nor the root.
        if (!clickedNode.IsFolder && !clickedNode.IsRoot)
            return; // 歌曲行无展开语义

        // ── 展开/折叠：只动数据层 ──
        var oldModel = clickedNode.IsExpanded;
        // Children load before HasChildNodes is checked, so an unloaded folder that has children
        // toggles on its first click. A folder without children is only selected.
        clickedNode.EnsureChildrenLoaded();
        if (clickedNode.HasChildNodes)
        {
            // Only the model is flipped; the container follows through its IsExpanded binding.
            clickedNode.IsExpanded = !clickedNode.IsExpanded;
            // 不再手动回写 itemVisual.IsExpanded，交给 TreeView + IsExpanded 绑定处理。
        }

        if (DataContext is LibraryViewModel vm)
            vm.SelectedNode = clickedNode;

        TreeDebugLog(
            $"click node='{clickedNode.Name}' folder={clickedNode.IsFolder} root={clickedNode.IsRoot} " +
            $"tracks={clickedNode.Tracks.Count} children={clickedNode.Children.Count} " +
            $"model={oldModel}->{clickedNode.IsExpanded} container={itemVisual!.IsExpanded}");

        // Marking the press handled in the tunnel phase keeps the row's own press handling from
        // acting on the same click a second time.
        e.Handled = true;
    }

    // === 拖拽 ===

    private void OnTrackPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_trackList is null)
            return;
        // A new press ends whatever an earlier click left pending, so no later move drags it.
        _pressTrack = null;
        // + 添加按钮控件自己处理，列表不拦截
        if (FindAncestor<Button>(e.Source as Visual) is not null)
            return;
        // The track comes from the ListBoxItem that contains the pressed element; presses on empty
        // list space are ignored.
        var track = (FindAncestor<ListBoxItem>(e.Source as Visual))?.DataContext as LibraryTrackViewModel;
        if (track is null)
            return;

        var pointer = e.GetCurrentPoint(_trackList);
        // A right press only selects the track and never arms a drag; OnTrackListContextRequested
        // opens the menu.
        if (pointer.Properties.IsRightButtonPressed)
        {
            _pressTrack = null;
            if (DataContext is LibraryViewModel vm)
                vm.SelectedTrack = track;
            return; // 右键留给菜单
        }
        if (!pointer.Properties.IsLeftButtonPressed)
            return;

        // Arms a possible drag; nothing visible changes until a move passes DragThreshold.
        _pressTrack = track;
        _pressPoint = e.GetPosition(_trackList);
    }

    private void OnTrackPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_trackList is null || _pressTrack is null)
            return;
        // Moves without the left button held do not start or continue a drag.
        if (!e.GetCurrentPoint(_trackList).Properties.IsLeftButtonPressed)
            return;

        if (!_dragActive)
        {
            var pos = e.GetPosition(_trackList);
            if (Math.Abs(pos.X - _pressPoint.X) < DragThreshold &&
                Math.Abs(pos.Y - _pressPoint.Y) < DragThreshold)
                return;
            // Recorded before BeginDrag because BeginDrag reads it to compute the touch offset
            // within the source row.
            _lastPointerInScroll = e.GetPosition(_trackScrollViewer ?? (Visual)_trackList);
            BeginDrag(e);
        }

        // Also runs on the move that starts the drag, so the ghost appears straight under the
        // pointer.
        UpdateDrag(e);
        // Handling each drag move keeps the list from acting on it, for example by changing the
        // selection.
        e.Handled = true;
    }

    private void BeginDrag(PointerEventArgs e)
    {
        _dragActive = true;
        _capturedPointer = e.Pointer;
        // Capture keeps move and release events coming to the list while the pointer is over deck
        // cards elsewhere in the window.
        _capturedPointer.Capture(_trackList);

        _deckTargets.Clear();
        var top = TopLevel.GetTopLevel(this);
        if (top is not null)
            _deckTargets.AddRange(top.GetVisualDescendants().OfType<DeckCard>());
        // The ghost layer comes from a top level that implements IDragGhostHost. Without one the
        // method stops here, leaving reorder mode off and the source index at -1, so the drag can
        // only end as a drop on a deck card.
        _ghostLayer = (TopLevel.GetTopLevel(this) as IDragGhostHost)?.DragGhostLayer;
        if (_ghostLayer is null)
            return;

        _dragGhost = CreateGhost(_pressTrack!);
        _ghostLayer.Children.Add(_dragGhost);

        // Shift is read once at drag start; reorder mode cannot be switched during the same drag.
        _dragReorderMode = (e.KeyModifiers & KeyModifiers.Shift) == KeyModifiers.Shift;

        _trackScrollViewer = _trackList?.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        _autoScrollSpeed = 0;
        _autoScrollDir = 0;
        _autoScrollLastTick = DateTime.UtcNow;
        if (_trackScrollViewer is not null && _dragReorderMode)
        {
            _autoScrollTimer ??= new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16),
            };
            // Removing before adding keeps the reused timer from gaining a second Tick handler.
            _autoScrollTimer.Tick -= OnAutoScrollTick;
            _autoScrollTimer.Tick += OnAutoScrollTick;
            _autoScrollTimer.Start();
        }

        _dragSourceItem = FindListItemByTrack(_pressTrack!);
        _dragSourceIndex = IndexOfModel(_pressTrack!);
        _dragTargetIndex = _dragSourceIndex;
        _dragRowHeight = _dragSourceItem?.Bounds.Height is > 1 and var h ? h : 56;
        if (_dragSourceItem is not null && _dragReorderMode)
        {
            // 按指针在行内的位置补偿，避免 offset 被吸到行顶。
            _dragSourceItem.Opacity = 0;
            // Offset of the pointer below the source row's top, clamped to the row height. For
            // example, a row top at 112 and a pointer at 130 give 18.
            _dragTouchOffsetY = Math.Clamp(
                _lastPointerInScroll.Y
                    - (_dragSourceItem.TranslatePoint(new Point(0, 0), _trackScrollViewer ?? (Visual)_trackList!)
                        ?.Y ?? 0),
                0,
                _dragRowHeight);
        }
    }

    private void OnAutoScrollTick(object? sender, EventArgs e)
    {
        if (!_dragActive || !_dragReorderMode || _trackScrollViewer is not { } sv || _trackList is null)
            return;
        var now = DateTime.UtcNow;
        // Ticks closer than 90 ms to the last step are skipped.
        if ((now - _autoScrollLastTick).TotalMilliseconds < AutoScrollRowIntervalMs)
            return;

        // 浮层悬在卡片上时停掉自动滚动。
        if (_hoverCard is not null)
            return;

        var y = _lastPointerInScroll.Y;
        var viewportH = sv.Bounds.Height;
        // The pointer must be inside the viewport vertically; dragging above or below the list
        // does not scroll it.
        if (y < 0 || y > viewportH)
            return;

        // The 0.5 px tolerance treats offsets within half a pixel of either end as already at that
        // end.
        var canUp = sv.Offset.Y > 0.5;
        var canDown = sv.Offset.Y < sv.Extent.Height - sv.Viewport.Height - 0.5;

        int dir = 0;
        // In a 400 px viewport, y ≤ 48 scrolls up and y ≥ 352 scrolls down; pointers between those
        // bands do not scroll.
        if (canUp && y <= AutoScrollEdgePx)
            dir = -1;
        else if (canDown && y >= viewportH - AutoScrollEdgePx)
            dir = 1;

        if (dir == 0)
            return;

        // The timestamp changes only when a step is taken, so the first step after entering an
        // edge band can happen on the very next tick.
        _autoScrollLastTick = now;
        var delta = dir * _dragRowHeight;
        // Moves by exactly one row height; the offset is clamped at zero at the top.
        sv.Offset = new Avalonia.Vector(sv.Offset.X, Math.Max(0, sv.Offset.Y + delta));

        // Content has moved under a still pointer, so the target index and row shifts are
        // recalculated.
        ApplyDragShift();
    }

    /// <summary>
    /// Builds a fixed-size card showing the cover, or a note glyph when there is no cover, next to
    /// the title and artist.
    /// </summary>
    private static Border CreateGhost(LibraryTrackViewModel track)
    {
        var cover = track.Cover;
        var coverChild = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.Parse("#33FFFFFF")),
            Child = cover is null
                ? new TextBlock
                {
                    Text = "♪",
                    FontSize = 24,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }
                : new Image
                {
                    Source = cover,
                    Stretch = Stretch.UniformToFill,
                },
        };

        var textStack = new StackPanel
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1,
        };
        textStack.Children.Add(new TextBlock
        {
            Text = track.Title,
            FontSize = 14,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        textStack.Children.Add(new TextBlock
        {
            Text = track.ArtistDisplay,
            FontSize = 12,
            Opacity = 0.7,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("44,*") };
        row.Children.Add(coverChild);
        Grid.SetColumn(textStack, 1);
        row.Children.Add(textStack);

        // Hit testing is turned off so the ghost never counts as the element under the pointer.
        var ghost = new Border
        {
            Width = GhostWidth,
            Height = GhostHeight,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Opacity = 0.5,
            IsHitTestVisible = false,
            Background = new SolidColorBrush(Color.Parse("#CC1A1B20")),
            Padding = new Thickness(8),
            Child = row,
        };
        Canvas.SetLeft(ghost, 0);
        Canvas.SetTop(ghost, 0);
        return ghost;
    }

    private void UpdateDrag(PointerEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null)
            return;

        if (_dragGhost is not null && _ghostLayer is not null)
        {
            // The ghost follows the pointer in the ghost layer's coordinates, centred by half its
            // size.
            var p = e.GetPosition(_ghostLayer);
            Canvas.SetLeft(_dragGhost, p.X - GhostWidth / 2);
            Canvas.SetTop(_dragGhost, p.Y - GhostHeight / 2);
        }

        // Stored for ApplyDragShift and the auto-scroll timer, which recalculate from it even when
        // the pointer stops moving.
        _lastPointerInScroll = e.GetPosition(_trackScrollViewer ?? (Visual)_trackList!);
        ApplyDragShift();

        // In reorder mode, any card highlight is cleared and no card is hit-tested.
        if (_dragReorderMode)
        {
            // 排序模式下不点亮卡片
            _hoverCard?.SetDropHighlight(false);
            _hoverCard = null;
            return;
        }

        var pos = e.GetPosition(top);
        var card = FindDeckAt(top, pos);
        // The highlight is updated only when the card under the pointer changes.
        if (card == _hoverCard)
            return;
        _hoverCard?.SetDropHighlight(false);
        _hoverCard = card;
        _hoverCard?.SetDropHighlight(true);
    }

    /// <summary>
    /// Tests each visible card's bounds in top-level coordinates against the point; the first match
    /// in snapshot order wins.
    /// </summary>
    private DeckCard? FindDeckAt(TopLevel top, Point point)
    {
        foreach (var card in _deckTargets)
        {
            if (!card.IsEffectivelyVisible)
                continue;
            var o = card.TranslatePoint(new Point(0, 0), top);
            if (o is null)
                continue;
            var r = new Rect(o.Value, card.Bounds.Size);
            if (r.Contains(point))
                return card;
        }
        return null;
    }

    /// <summary>
    /// Returns the first realized list row whose bounds contain the point. Rows without a container
    /// are never found.
    /// </summary>
    private ListBoxItem? FindListItemAt(TopLevel top, Point point)
    {
        if (_trackList is null)
            return null;
        foreach (var item in _trackList.GetVisualDescendants().OfType<ListBoxItem>())
        {
            var o = item.TranslatePoint(new Point(0, 0), top);
            if (o is null)
                continue;
            var r = new Rect(o.Value, item.Bounds.Size);
            if (r.Contains(point))
                return item;
        }
        return null;
    }

    /// <summary>
    /// Marks the row under the point with the dropTarget class, leaving the dragged track's own row
    /// unmarked.
    /// </summary>
    private void UpdateTrackHoverHighlight(TopLevel top, Point point)
    {
        var item = FindListItemAt(top, point);
        // 自己拖自己上也不点亮
        var track = item?.DataContext as LibraryTrackViewModel;
        var targeted = track == _pressTrack ? null : item;
        if (targeted == _hoverTrackItem)
            return;
        if (_hoverTrackItem is not null)
            _hoverTrackItem.Classes.Set("dropTarget", false);
        _hoverTrackItem = targeted;
        _hoverTrackItem?.Classes.Set("dropTarget", true);
    }

    /// <summary>
    /// Restores the source row's opacity and removes TranslateTransforms from realized rows, then
    /// resets all reorder state. Rows carrying other transform types are left alone.
    /// </summary>
    private void ResetDragShift()
    {
        if (_dragSourceItem is not null)
            _dragSourceItem.Opacity = 1;
        if (_trackList is not null)
        {
            foreach (var item in _trackList.GetVisualDescendants().OfType<ListBoxItem>())
            {
                if (item.RenderTransform is Avalonia.Media.TranslateTransform)
                    item.RenderTransform = null;
            }
        }
        _dragSourceItem = null;
        _dragSourceIndex = -1;
        _dragTargetIndex = -1;
        _dragTouchOffsetY = 0;
        _dragReorderMode = false;
    }

    // === 拖拽排序相关辅助函数 ===

    private int IndexOfModel(LibraryTrackViewModel? track)
    {
        if (track is null || _trackList?.ItemsSource is not IList list)
            return -1;
        return list.IndexOf(track);
    }

    private ListBoxItem? FindListItemByTrack(LibraryTrackViewModel? track)
    {
        if (_trackList is null || track is null)
            return null;
        // Matches by reference, since DataContext is typed as object. Returns null when the row is
        // not realized.
        return _trackList.GetVisualDescendants()
            .OfType<ListBoxItem>()
            .FirstOrDefault(i => i.DataContext == track);
    }

    /// <summary>
    /// 计算每一行相对原始位置被拖动的偏移量，模拟插入感，不动 VM 集合。
    /// 当 _dragTargetIndex = _dragSourceIndex 时全部归零。
    /// </summary>
    private void ApplyDragShift()
    {
        if (!_dragActive || !_dragReorderMode || _trackList is null || _dragSourceItem is null || _dragSourceIndex < 0)
            return;

        var itemCount = _trackList.ItemCount;
        if (itemCount <= 0)
            return;

        var rowHeight = _dragRowHeight;

        // Shift⇧模式：按指针（视口）相对原始行映射到目标索引。
        var scrollY = _trackScrollViewer?.Offset.Y ?? 0;
        // Pointer position in content coordinates, with the scroll offset added back to the
        // viewport position.
        var pointerContentY = _lastPointerInScroll.Y + scrollY;
        double referenceOriginalTop = 0;
        var found = false;
        // Any realized row serves as the anchor. Its untransformed content top, minus index ×
        // rowHeight, gives the content top of row 0. This assumes all rows share one height.
        foreach (var item in _trackList.GetVisualDescendants().OfType<ListBoxItem>())
        {
            var originalIndex = IndexOfModel(item.DataContext as LibraryTrackViewModel);
            var trans = item.TranslatePoint(new Point(0, 0), _trackScrollViewer ?? (Visual)_trackList);
            if (originalIndex < 0 || trans is null)
                continue;
            // 还原到“视觉尚未受插入影响”的原始 ListBox 内容坐标（去掉该行自身的插入位移）。
            var ownShift = (item.RenderTransform as TranslateTransform)?.Y ?? 0;
            // For a row with index 10, viewport top 20, no shift, scroll 560 and rowHeight 56: 20
            // + 560 − 560 = 20. A pointer at viewport y 150 is at content 710, and floor((710 −
            // 20) / 56) gives target 12.
            referenceOriginalTop = trans.Value.Y - ownShift + scrollY - originalIndex * rowHeight;
            found = true;
            break;
        }
        if (!found)
            return;

        var rawTargetIndex = (int)Math.Floor((pointerContentY - referenceOriginalTop) / rowHeight);
        // Pointers above the first row or below the last map to the first or last index.
        var targetIndex = Math.Clamp(rawTargetIndex, 0, itemCount - 1);

        _dragTargetIndex = targetIndex;

        foreach (var container in _trackList.GetVisualDescendants().OfType<ListBoxItem>())
        {
            // The hidden source row never moves; the ghost shows where it goes.
            if (container == _dragSourceItem)
                continue;

            var originalIndex = IndexOfModel(container.DataContext as LibraryTrackViewModel);
            if (originalIndex < 0)
                continue;

            var shift = VisualShiftForIndex(originalIndex);
            var translate = container.RenderTransform as TranslateTransform;
            if (translate is null)
            {
                // The 120 ms transition makes rows slide into their shifted place.
                translate = new TranslateTransform
                {
                    Transitions = new Transitions
                    {
                        new DoubleTransition { Property = TranslateTransform.YProperty, Duration = TimeSpan.FromMilliseconds(120) },
                    },
                };
                container.RenderTransform = translate;
            }
            // Writing only when the value differs by more than 0.5 px avoids restarting the
            // transition on every move.
            if (Math.Abs(translate.Y - shift) > 0.5)
                translate.Y = shift;
        }
    }

    // 按原始索引计算插入位移。
    private double VisualShiftForIndex(int index)
    {
        // Rows move by one row height to open a gap. With source 3 and target 6, rows 4 to 6 move
        // up; with source 6 and target 3, rows 3 to 5 move down.
        if (!_dragActive || index == _dragSourceIndex)
            return 0;

        if (_dragTargetIndex > _dragSourceIndex && index > _dragSourceIndex && index <= _dragTargetIndex)
            return -_dragRowHeight;

        if (_dragTargetIndex < _dragSourceIndex && index >= _dragTargetIndex && index < _dragSourceIndex)
            return _dragRowHeight;

        return 0;
    }

    /// <summary>
    /// Vertical centre of the realized row with that original index, including its preview shift,
    /// in scroll-viewer coordinates. Returns null when the index is negative or the row is not
    /// realized.
    /// </summary>
    private double? CenterOfOriginalIndex(int index)
    {
        if (_trackList is null || index < 0)
            return null;
        var scrollVisual = (Visual?)_trackScrollViewer ?? _trackList;
        foreach (var item in _trackList.GetVisualDescendants().OfType<ListBoxItem>())
        {
            if (IndexOfModel(item.DataContext as LibraryTrackViewModel) != index)
                continue;
            var t = item.TranslatePoint(new Point(0, 0), scrollVisual);
            return t is null ? null : t.Value.Y + item.Bounds.Height / 2 + VisualShiftForIndex(index);
        }
        return null;
    }

    private void OnTrackPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_trackList is null)
            return;

        // Drag state is copied before CleanupDrag resets it.
        var track = _pressTrack;
        var wasDrag = _dragActive;
        var reorderMode = _dragReorderMode;
        var targetIndex = _dragTargetIndex;
        var sourceIdx = _dragSourceIndex;

        var top = TopLevel.GetTopLevel(this);
        var pos = top is not null ? e.GetPosition(top) : default;
        // The card under the release point is looked up even in reorder mode, but it is used only
        // by the deck-drop branch.
        var card = top is not null ? FindDeckAt(top, pos) : null;

        CleanupDrag();

        if (wasDrag)
        {
            if (reorderMode)
            {
                // A drop back on the source index, or a reorder preview that never ran, moves
                // nothing.
                if (track is not null &&
                    targetIndex >= 0 &&
                    targetIndex != sourceIdx)
                {
                    if (DataContext is LibraryViewModel vm)
                    {
                        vm.MoveTrackToIndex(track, targetIndex);
                        e.Handled = true;
                    }
                }

                return;
            }
            else if (card is not null && track is not null)
            {
                // The deck card receives the track's file path, not the view model.
                card.AcceptDrop(track.Track.FilePath);
                e.Handled = true;
            }
            return;
        }

        // 短按：单击打开曲目详情
        var release = FindAncestor<ListBoxItem>(e.Source as Visual)?.DataContext as LibraryTrackViewModel;
        if (release is not null && release == track && DataContext is LibraryViewModel library)
            library.OpenTrackDetail(release);
    }

    private void OnTrackPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // CleanupDrag releases capture itself. If that raises this event again, the guard in
        // CleanupDrag returns early, because _dragActive and _dragGhost are cleared before capture
        // is released.
        CleanupDrag();
    }

    private void CleanupDrag()
    {
        // A plain click leaves _pressTrack set; the next press clears it.
        if (!_dragActive && _dragGhost is null)
            return;
        // 停止自动滚动并复位拖拽态
        _autoScrollTimer?.Stop();
        _autoScrollSpeed = 0;
        _autoScrollDir = 0;

        ResetDragShift();

        if (_hoverTrackItem is not null)
        {
            _hoverTrackItem.Classes.Set("dropTarget", false);
            _hoverTrackItem = null;
        }

        _dragActive = false;
        _pressTrack = null;

        _hoverCard?.SetDropHighlight(false);
        _hoverCard = null;
        if (_dragGhost is not null && _ghostLayer is not null)
            _ghostLayer.Children.Remove(_dragGhost);
        _dragGhost = null;
        _ghostLayer = null;

        var cap = _capturedPointer;
        _capturedPointer = null;
        cap?.Capture(null);
    }

    /// <summary>
    /// 曲库列表右键：弹出曲目菜单。
    /// 在 ListBox 上统一处理，不依赖 MenuItem 自身的绑定推导。
    /// </summary>
    private void OnTrackListContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // A new menu is built on every request, after the clicked track is selected, so each entry
        // acts on that track.
        if (_trackList is null || DataContext is not LibraryViewModel library)
            return;
        var track = (FindAncestor<ListBoxItem>(e.Source as Visual))?.DataContext as LibraryTrackViewModel;
        if (track is null)
            return;

        library.SelectedTrack = track;
        var menu = BuildTrackContextMenu(track, library);
        menu.Placement = PlacementMode.Pointer;
        menu.Open(_trackList);
        e.Handled = true;
    }

    private static ContextMenu BuildTrackContextMenu(
        LibraryTrackViewModel track,
        LibraryViewModel library)
    {
        var tr = Localization.LocalizationService.Instance;
        var menu = new ContextMenu();

        var import = new MenuItem { Header = tr["import_to_player"] };
        // Adds four entries, T1 to T4, mapped to deck indices 0 to 3. deckIndex is copied because
        // the loop variable i is shared across iterations and every lambda would otherwise see its
        // final value.
        for (var i = 0; i < 4; i++)
        {
            var deckIndex = i;
            var deckItem = new MenuItem { Header = $"T{i + 1}" };
            deckItem.Click += (_, _) => library.LoadTrackToDeck(track, deckIndex);
            import.Items.Add(deckItem);
        }
        menu.Items.Add(import);

        var addToAuto = new MenuItem { Header = tr["add_to_auto_playlist"] };
        addToAuto.Click += (_, _) => library.AddTrackToAutoPlay(track);
        menu.Items.Add(addToAuto);

        menu.Items.Add(new Separator());

        var detail = new MenuItem { Header = tr["track_detail_title"] };
        detail.Click += (_, _) => library.OpenTrackDetail(track);
        menu.Items.Add(detail);

        // The remove entry appears only when the view model allows removal from the current
        // playlist.
        if (library.CanRemoveTracksFromCurrentPlaylist)
        {
            menu.Items.Add(new Separator());
            var remove = new MenuItem { Header = tr["remove_track_from_playlist"] };
            remove.Click += (_, _) => library.RemoveTrackFromCurrentPlaylist(track);
            menu.Items.Add(remove);
        }

        return menu;
    }

    /// <summary>
    /// Checks the visual itself first, then each parent up to the root; returns null if no visual
    /// of type T is found.
    /// </summary>
    private static T? FindAncestor<T>(Visual? visual) where T : Visual
    {
        while (visual is not null)
        {
            if (visual is T typed)
                return typed;
            visual = visual.GetVisualParent();
        }
        return null;
    }
}
