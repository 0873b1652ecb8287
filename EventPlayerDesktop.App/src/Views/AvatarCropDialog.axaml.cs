using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;

namespace EventPlayerDesktop.App.Views;

/// <summary>
/// Avatar crop dialog.  The user drags / zooms an image inside a
/// 240x240 viewport (which is clipped to a circle to match the round
/// avatar) and confirms to receive a square 240x240 bitmap of the
/// visible area.
///
/// The dialog returns a <see cref="RenderTargetBitmap"/>; the caller
/// is responsible for encoding it to PNG and writing it to disk.
/// </summary>
public partial class AvatarCropDialog : Window
{
    private readonly Bitmap? _source;
    private readonly ScaleTransform _scaleTransform;
    private readonly TranslateTransform _translateTransform;
    private double _scale = 1.0;
    private double _offsetX;
    private double _offsetY;
    private bool _dragging;
    private Point _lastPoint;

    public AvatarCropDialog() : this(null) { }

    public AvatarCropDialog(Bitmap? source)
    {
        InitializeComponent();
        _source = source;
        CropImage.Source = source;

        // Relies on the XAML order: the scale transform comes first and the translate second.
        var tg = (TransformGroup)CropImage.RenderTransform!;
        _scaleTransform = (ScaleTransform)tg.Children[0];
        _translateTransform = (TranslateTransform)tg.Children[1];

        CropBorder.PointerPressed += OnPointerPressed;
        CropBorder.PointerMoved += OnPointerMoved;
        CropBorder.PointerReleased += OnPointerReleased;
        CropBorder.PointerWheelChanged += OnPointerWheelChanged;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var props = e.GetCurrentPoint(this).Properties;
        if (!props.IsLeftButtonPressed) return;
        _dragging = true;
        _lastPoint = e.GetPosition(CropBorder);
        // Capturing the pointer keeps move and release events arriving even when the pointer
        // leaves the circle mid-drag.
        e.Pointer.Capture(CropBorder);
        e.Handled = true;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragging) return;
        var p = e.GetPosition(CropBorder);
        // Offsets are capped at ±300 whatever the zoom, so at high zoom some edges of the image
        // cannot be reached, and at low zoom it can be dragged fully out of the circle.
        _offsetX = Math.Clamp(_offsetX + (p.X - _lastPoint.X), -300, 300);
        _offsetY = Math.Clamp(_offsetY + (p.Y - _lastPoint.Y), -300, 300);
        _lastPoint = p;
        UpdateTransform();
        e.Handled = true;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _dragging = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        var delta = e.Delta.Y > 0 ? 1.1 : e.Delta.Y < 0 ? 1.0 / 1.1 : 1.0;
        // Zoom stays between 1x and 5x. Each wheel notch multiplies or divides by 1.1, whatever
        // the size of the delta; a sideways scroll (no vertical delta) leaves it.
        _scale = Math.Clamp(_scale * delta, 1.0, 5.0);
        UpdateTransform();
        e.Handled = true;
    }

    private void UpdateTransform()
    {
        _scaleTransform.ScaleX = _scale;
        _scaleTransform.ScaleY = _scale;
        _translateTransform.X = _offsetX;
        _translateTransform.Y = _offsetY;
    }

    /// <summary>
    /// A null result means the dialog was cancelled.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);

    private void Confirm_Click(object? sender, RoutedEventArgs e)
    {
        // Render the visible 240x240 region by drawing the source
        // scaled and translated to match the dialog preview.
        var src = _source!.PixelSize;

        // Same fit as the preview's Uniform stretch: the smaller of the two ratios fits the whole
        // image inside 240, then zoom multiplies it. A 480x240 source at scale 2 gives 0.5*2 = 1,
        // so it draws at 480x240.
        var ratio = Math.Min(240.0 / src.Width, 240.0 / src.Height) * _scale;
        var imgW = src.Width * ratio;
        var imgH = src.Height * ratio;
        // Centring plus drag offset mirrors the preview, where scaling is about the centre and the
        // translate is applied after it. For the 480-wide case, X = (240-480)/2 + offset = -120 +
        // offset.
        var imgX = (240 - imgW) / 2 + _offsetX;
        var imgY = (240 - imgH) / 2 + _offsetY;

        var rtb = new RenderTargetBitmap(new PixelSize(240, 240));
        using (var ctx = rtb.CreateDrawingContext())
        {
            // Black backdrop, matching the preview's background.
            ctx.FillRectangle(Brushes.Black, new Rect(0, 0, 240, 240));
            ctx.DrawImage(_source, new Rect(imgX, imgY, imgW, imgH));
        }

        Close(rtb);
    }
}
