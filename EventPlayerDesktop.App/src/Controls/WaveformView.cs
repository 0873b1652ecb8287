using System.Collections.Generic;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace EventPlayerDesktop.App.Controls;

/// <summary>
/// The deck's overview waveform: mirrored peak bars, the played part in AccentBrush, the A-B loop
/// region shaded, and a playhead whose glow follows EnergyLevel. A click runs SeekCommand with the
/// clicked fraction (0..1). Before the peaks arrive, a faint bar pattern derived from Seed stands in.
/// </summary>
public class WaveformView : Control
{
    public static readonly StyledProperty<IReadOnlyList<float>?> PeaksProperty = AvaloniaProperty.Register<WaveformView, IReadOnlyList<float>?>(nameof(Peaks));
    public static readonly StyledProperty<IBrush?> AccentBrushProperty = AvaloniaProperty.Register<WaveformView, IBrush?>(nameof(AccentBrush));
    public static readonly StyledProperty<double> LoopStartProperty = AvaloniaProperty.Register<WaveformView, double>(nameof(LoopStart));
    public static readonly StyledProperty<double> LoopEndProperty = AvaloniaProperty.Register<WaveformView, double>(nameof(LoopEnd));
    public static readonly StyledProperty<bool> ShowLoopProperty = AvaloniaProperty.Register<WaveformView, bool>(nameof(ShowLoop));
    public static readonly StyledProperty<double> DurationProperty = AvaloniaProperty.Register<WaveformView, double>(nameof(Duration));
    public static readonly StyledProperty<double> ProgressProperty = AvaloniaProperty.Register<WaveformView, double>(nameof(Progress));
    public static readonly StyledProperty<double> EnergyLevelProperty = AvaloniaProperty.Register<WaveformView, double>(nameof(EnergyLevel));
    public static readonly StyledProperty<ICommand?> SeekCommandProperty = AvaloniaProperty.Register<WaveformView, ICommand?>(nameof(SeekCommand));
    public static readonly StyledProperty<bool> IsPlayingProperty = AvaloniaProperty.Register<WaveformView, bool>(nameof(IsPlaying));
    public static readonly StyledProperty<bool> IsPausedProperty = AvaloniaProperty.Register<WaveformView, bool>(nameof(IsPaused));
    public static readonly StyledProperty<bool> IsStoppedProperty = AvaloniaProperty.Register<WaveformView, bool>(nameof(IsStopped));
    public static readonly StyledProperty<int> SeedProperty = AvaloniaProperty.Register<WaveformView, int>(nameof(Seed));

    static WaveformView() => AffectsRender<WaveformView>(PeaksProperty, AccentBrushProperty, LoopStartProperty, LoopEndProperty,
        ShowLoopProperty, DurationProperty, ProgressProperty, EnergyLevelProperty, IsPlayingProperty, IsPausedProperty,
        IsStoppedProperty, SeedProperty);

    public IReadOnlyList<float>? Peaks { get => GetValue(PeaksProperty); set => SetValue(PeaksProperty, value); }
    public IBrush? AccentBrush { get => GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }
    public double LoopStart { get => GetValue(LoopStartProperty); set => SetValue(LoopStartProperty, value); }
    public double LoopEnd { get => GetValue(LoopEndProperty); set => SetValue(LoopEndProperty, value); }
    public bool ShowLoop { get => GetValue(ShowLoopProperty); set => SetValue(ShowLoopProperty, value); }
    public double Duration { get => GetValue(DurationProperty); set => SetValue(DurationProperty, value); }
    public double Progress { get => GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public double EnergyLevel { get => GetValue(EnergyLevelProperty); set => SetValue(EnergyLevelProperty, value); }
    public ICommand? SeekCommand { get => GetValue(SeekCommandProperty); set => SetValue(SeekCommandProperty, value); }
    public bool IsPlaying { get => GetValue(IsPlayingProperty); set => SetValue(IsPlayingProperty, value); }
    public bool IsPaused { get => GetValue(IsPausedProperty); set => SetValue(IsPausedProperty, value); }
    public bool IsStopped { get => GetValue(IsStoppedProperty); set => SetValue(IsStoppedProperty, value); }
    public int Seed { get => GetValue(SeedProperty); set => SetValue(SeedProperty, value); }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Bounds.Width <= 0)
            return;
        var fraction = Math.Clamp(e.GetPosition(this).X / Bounds.Width, 0, 1);
        if (SeekCommand?.CanExecute(fraction) == true)
            SeekCommand.Execute(fraction);
        e.Handled = true;
    }

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        if (width <= 0 || height <= 0)
            return;
        var accent = AccentBrush ?? Brushes.SteelBlue;
        var accentColor = (accent as ISolidColorBrush)?.Color ?? Colors.SteelBlue;
        var dim = this.FindResource("EpRailInactiveBrush") as IBrush ?? Brushes.DimGray;
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));

        if (ShowLoop && Duration > 0 && LoopEnd > LoopStart)
        {
            var x0 = width * Math.Clamp(LoopStart / Duration, 0, 1);
            var x1 = width * Math.Clamp(LoopEnd / Duration, 0, 1);
            context.FillRectangle(new SolidColorBrush(accentColor, 0.18), new Rect(x0, 0, x1 - x0, height));
        }

        var peaks = Peaks is { Count: > 0 } p ? p : PlaceholderPeaks(Seed);
        var placeholder = Peaks is not { Count: > 0 };
        var bar = width / peaks.Count;
        var played = width * Math.Clamp(Progress, 0, 1);
        var middle = height / 2;
        for (var i = 0; i < peaks.Count; i++)
        {
            var x = i * bar;
            var h = Math.Max(1, height * Math.Clamp(peaks[i], 0f, 1f) * (placeholder ? 0.3 : 1));
            var brush = !placeholder && x < played ? accent : dim;
            context.FillRectangle(brush, new Rect(x, middle - h / 2, Math.Max(0.5, bar * 0.75), h));
        }

        if (!IsStopped || Progress > 0)
        {
            var glow = Math.Clamp(EnergyLevel, 0, 1);
            if (IsPlaying && glow > 0)
                context.FillRectangle(new SolidColorBrush(accentColor, 0.15 + glow * 0.5), new Rect(played - 3, 0, 6, height));
            var head = IsPaused ? this.FindResource("EpTextMutedBrush") as IBrush ?? Brushes.Gray : accent;
            context.FillRectangle(head, new Rect(played - 1, 0, 2, height));
        }
    }

    private static float[] PlaceholderPeaks(int seed)
    {
        var random = new Random(seed);
        var peaks = new float[120];
        for (var i = 0; i < peaks.Length; i++)
            peaks[i] = 0.2f + (float)random.NextDouble() * 0.6f;
        return peaks;
    }
}
