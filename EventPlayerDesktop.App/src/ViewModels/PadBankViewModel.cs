using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EventPlayerDesktop.Core.Audio;

namespace EventPlayerDesktop.App.ViewModels;

public partial class PadBankViewModel : ObservableObject
{
    /// <summary>
    /// The bank shares this deck with every pad, so only one sound plays per bank at a time.
    /// </summary>
    private readonly IDeck _deck;
    private CancellationTokenSource? _fadeCts;

    /// <summary>
    /// 뱅크 볼륨이 바뀌면 설정을 저장하도록 알리는 신호다.
    /// </summary>
    public event Action? ConfigurationChanged;

    [ObservableProperty] private bool isPlaying;
    [ObservableProperty] private double progress;

    [ObservableProperty]
    private double volume = 1;

    /// <summary>현재 곡의 남은 시간</summary>
    [ObservableProperty] private string remainingText = "-00:00";

    /// <summary>
    /// 페이드아웃에 걸리는 시간(초)
    /// </summary>
    public double FadeSeconds { get; set; } = 2.0;

    public Action<int>? OpenSettings { get; set; }

    public PadBankViewModel(int index, string name, string headerColor, IDeck deck,
        Func<Task<string?>> pickAudioFile, int padCount = 10)
    {
        Index = index;
        Name = name;
        _deck = deck;
        HeaderBrush = new SolidColorBrush(Color.Parse(headerColor));
        Pads = new(
            Enumerable.Range(0, padCount).Select(i => new PadViewModel(
                i, string.Empty, PadColors[i % PadColors.Length], deck,
                pickAudioFile)));

        foreach (var pad in Pads)
        {
            pad.Triggered += OnPadTriggered;
            // Pads start with the bank's initial volume, so the first trigger already uses the
            // combined level.
            pad.BankVolume = Volume;
        }
    }

    public int Index { get; }
    public string Name { get; }
    public IBrush HeaderBrush { get; }
    public ObservableCollection<PadViewModel> Pads { get; }

    /// <summary>
    /// 뱅크 탭의 놓이는 변: 짝수 번호 뱅크는 왼쪽, 홀수 번호 뱅크는 오른쪽에 붙인다.
    /// </summary>
    public Dock TabDock => Index % 2 == 0 ? Dock.Left : Dock.Right;

    /// <summary>
    /// 볼륨 패널의 놓이는 변: TabDock과 반대다
    /// </summary>
    public Dock VolumeDock => Index % 2 == 0 ? Dock.Right : Dock.Left;

    /// <summary>
    /// 탭의 바깥쪽 끝
    /// </summary>
    public CornerRadius TabCorner => new(8);

    /// <summary>
    /// 중앙 열의 끼워 넣는 열: 첫 번째 뱅크는 3열, 나머지 뱅크는 2열에 둔다.
    /// </summary>
    public int RailIndex => Index == 0 ? 3 : 2;

    [RelayCommand]
    private void OpenSettingsPanel()
    {
        OpenSettings?.Invoke(Index);
    }

    [RelayCommand]
    private void Stop()
    {
        _fadeCts?.Cancel();
        _deck.Stop();
        foreach (var pad in Pads)
            pad.IsActive = false;
        Refresh();
    }

    [RelayCommand]
    private async Task FadeOutAsync()
    {
        if (_deck.State != DeckPlaybackState.Playing)
            return;

        // Cancelling the earlier fade first means only the newest fade may stop the deck and
        // restore its volume.
        _fadeCts?.Cancel();
        _fadeCts?.Dispose();
        var cts = new CancellationTokenSource();
        _fadeCts = cts;

        // Kept so the deck is back at full level for the next pad once the fade has stopped
        // playback.
        var original = _deck.Volume;
        // The fade always lasts between 0.2 and 30 seconds; a setting of 0 or 100 still fades over
        // 0.2 or 30 seconds.
        var duration = TimeSpan.FromSeconds(Math.Clamp(FadeSeconds, 0.2, 30.0));
        _deck.FadeTo(0f, duration);
        try
        {
            await Task.Delay(duration, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A cancel that lands after the delay finished must still leave the newer fade in charge.
        if (cts.IsCancellationRequested)
            return;

        _deck.Stop();
        _deck.Volume = original;
        foreach (var pad in Pads)
            pad.IsActive = false;
        Refresh();
    }

    public void Refresh()
    {
        foreach (var pad in Pads)
            pad.Refresh();

        IsPlaying = _deck.State == DeckPlaybackState.Playing;
        var position = _deck.Position;
        var duration = _deck.Duration;
        // With no known duration, progress is 0 rather than a division by zero.
        Progress = duration.TotalSeconds > 0
            ? Math.Clamp(position.TotalSeconds / duration.TotalSeconds, 0, 1)
            : 0;
        // Remaining time never goes negative; a position past the end shows "-00:00".
        RemainingText = "-" + Format(duration > position ? duration - position : TimeSpan.Zero);
    }

    /// <summary>
    /// 덱은 한 곡만 재생하므로 누른 판만 활성으로 표시한다
    /// </summary>
    private void OnPadTriggered(PadViewModel triggered)
    {
        // A fade-out still running must not stop the sound that replaced it.
        _fadeCts?.Cancel();
        foreach (var pad in Pads)
            pad.IsActive = ReferenceEquals(pad, triggered);
    }

    /// <summary>
    /// 뱅크 볼륨을 모든 판에 전하고, 재생 중인 판에는 바로 적용한다
    /// </summary>
    partial void OnVolumeChanged(double value)
    {
        foreach (var pad in Pads)
        {
            pad.BankVolume = value;
            if (pad.IsActive)
                pad.ApplyVolume();
        }

        ConfigurationChanged?.Invoke();
    }

    private static readonly string[] PadColors =
    ["#4A6FA5", "#A54A4A", "#A58A4A", "#4A8A5A", "#7A4A9A"];

    /// <summary>
    /// Hours appear only from one hour up, so 3725 seconds shows as 1:02:05 and 125 seconds as
    /// 02:05.
    /// </summary>
    private static string Format(TimeSpan value)
        => value.TotalHours >= 1
            ? $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}"
            : $"{value.Minutes:00}:{value.Seconds:00}";
}
