using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.Core.Audio;

namespace EventPlayerDesktop.App.ViewModels;

public partial class PadViewModel : ObservableObject
{
    // 이전 예시 콘텐츠가 판에 남긴 문구. 파일이 들어 있는 판에 이 문구가 있으면
    // 지워서 공식 이름이 보이게 한다(OnFilePathChanged 참고).
    private static readonly HashSet<string> LegacyPlaceholderLabels = new(StringComparer.Ordinal)
    {
        "Cartoon laugh voice",
        "Woman hilarious laughing",
        "Evil dwarf laugh",
        "Human male casual laugh",
        "Funny Giggling",
        "Crowd laugh",
        "Happy child laughing",
        "Big crowd laughing",
        "Kid giggle",
        "Laughing teenagers",
        "Follow Jingle",
        "Chat Pop",
        "Cash Register",
        "Victory Fanfare",
        "Achievement",
        "Donation Alert",
        "Doorbell",
        "Notification Ping",
        "Level Up",
        "Coin",
    };

    private readonly IDeck _deck;
    private readonly Func<Task<string?>> _pickAudioFile;

    /// <summary>
    /// 이 판이 들어 있는 뱅크의 볼륨(0~1). 재생 강도는 판 자신의 슬라이더에
    /// 뱅크의 슬라이더를 곱해 결정한다
    /// </summary>
    public double BankVolume { get; set; } = 1;

    /// <summary>
    /// 판 재생을 막을 조건. false를 돌려주면 재생하지 않고 Blocked를 부른다
    /// </summary>
    public Func<bool>? CanTrigger { get; set; }

    /// <summary>
    /// 판 재생이 막혔을 때 알린다
    /// </summary>
    public Action? Blocked { get; set; }

    public PadViewModel(
        int index,
        string label,
        string color,
        IDeck deck,
        Func<Task<string?>> pickAudioFile)
    {
        Index = index;
        this.label = label;
        this.color = color;
        _deck = deck;
        _pickAudioFile = pickAudioFile;
    }

    public int Index { get; }

    /// <summary>
    /// 표시용 번호. 다섯 개씩 한 줄로 1-1..1-5, 2-1..2-5처럼 매긴다
    /// </summary>
    public string PositionLabel => $"{Index / 5 + 1}-{Index % 5 + 1}";

    /// <summary>
    /// 화면에 보일 이름. 파일이 있고 이름이 비었거나 그 파일의 공식 이름이면
    /// 현재 언어의 공식 이름을 쓴다
    /// </summary>
    public string DisplayLabel
    {
        get
        {
            if (!HasFile)
                return Label;

            // A label the user typed wins over the official name, unless it is exactly the file's
            // official name.
            if (!string.IsNullOrWhiteSpace(Label) && !SoundEffectLabels.IsOfficialLabelFor(FilePath, Label))
                return Label;

            // The official name is looked up on every read, so a language change only needs the
            // notifications in RefreshLabel.
            return SoundEffectLabels.LocalizedName(FilePath) ?? string.Empty;
        }
    }

    public bool HasLabel => !string.IsNullOrWhiteSpace(DisplayLabel);

    public bool HasFile => !string.IsNullOrWhiteSpace(FilePath);

    /// <summary>
    /// 판 아래에 보이는 파일 이름
    /// </summary>
    public string AudioDisplayName
        => HasFile ? Path.GetFileName(FilePath) ?? string.Empty : string.Empty;

    public IBrush ColorBrush
    {
        get
        {
            try
            {
                // A colour string that cannot be parsed falls back to gray instead of breaking the
                // binding.
                return new SolidColorBrush(Avalonia.Media.Color.Parse(Color));
            }
            catch
            {
                return Brushes.Gray;
            }
        }
    }

    public IBrush PadBrush
    {
        get
        {
            // Only the playing pad shows at near full strength; idle pads are dimmed to 30%.
            var opacity = IsActive ? 0.95 : 0.30;
            try
            {
                return new SolidColorBrush(Avalonia.Media.Color.Parse(Color), opacity);
            }
            catch
            {
                return new SolidColorBrush(Colors.Gray, opacity);
            }
        }
    }

    [ObservableProperty]
    private bool isActive;

    [ObservableProperty]
    private string? filePath;

    [ObservableProperty]
    private string label;

    [ObservableProperty]
    private string color;

    [ObservableProperty]
    private double volume = 1;

    public void Assign(string path)
    {
        FilePath = path;
    }

    /// <summary>
    /// 판 볼륨과 뱅크 볼륨을 곱해 덱에 적용한다
    /// </summary>
    public void ApplyVolume()
    {
        // Pad volume 0.8 in a bank at 0.5 gives a deck volume of 0.4; the product is kept within 0
        // to 1.
        _deck.Volume = (float)Math.Clamp(Volume * BankVolume, 0, 1);
    }

    [RelayCommand]
    private async Task ChooseFileAsync()
    {
        var path = await _pickAudioFile();
        if (!string.IsNullOrWhiteSpace(path))
            FilePath = path;
    }

    [RelayCommand]
    private async Task TriggerAsync()
    {
        // A missing CanTrigger lets the pad play; only an explicit false blocks it.
        if (CanTrigger?.Invoke() == false)
        {
            Blocked?.Invoke();
            return;
        }

        // Pressing an empty pad opens the file picker first; cancelling the picker plays nothing.
        if (string.IsNullOrWhiteSpace(FilePath))
        {
            var path = await _pickAudioFile();
            if (string.IsNullOrWhiteSpace(path))
                return;

            FilePath = path;
        }

        try
        {
            // The shared deck is stopped before loading, which cuts off whatever another pad in
            // the bank was playing.
            _deck.Stop();
            _deck.Load(FilePath!);
            ApplyVolume();
            // Resets any fade left on the deck, so a new pad never starts silent after a fade-out.
            _deck.EngineGain = 1;
            _deck.Play();
            IsActive = true;
            // Raised only after Play succeeds, so the bank marks this pad active and clears the
            // rest.
            Triggered?.Invoke(this);
        }
        catch
        {
            // A file that fails to load or play leaves the pad inactive and is otherwise ignored.
            IsActive = false;
        }
    }

    /// <summary>
    /// 판이 재생을 시작하면 알린다
    /// </summary>
    public event Action<PadViewModel>? Triggered;

    /// <summary>
    /// 판의 파일·이름·색·볼륨이 바뀌면 알려 설정 저장을 맡긴다
    /// </summary>
    public event Action? ConfigurationChanged;

    /// <summary>
    /// 덱이 더 재생하지 않으면 활성 표시를 끈다
    /// </summary>
    public void Refresh()
    {
        // Nothing else notices the deck finishing, so the bank's periodic Refresh clears the
        // active state here.
        if (IsActive && _deck.State != DeckPlaybackState.Playing)
            IsActive = false;
    }

    /// <summary>
    /// 언어가 바뀌면 판 이름을 다시 알린다
    /// </summary>
    public void RefreshLabel()
    {
        OnPropertyChanged(nameof(DisplayLabel));
        OnPropertyChanged(nameof(HasLabel));
    }

    partial void OnIsActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(PadBrush));
    }

    /// <summary>
    /// 파일이 들어올 때 이름이 비었거나 예전 예시 문구이면 이름을 지워
    /// 파일의 공식 이름이 보이게 한다.
    /// </summary>
    partial void OnFilePathChanged(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)
            && (string.IsNullOrWhiteSpace(Label) || LegacyPlaceholderLabels.Contains(Label)))
        {
            // The label is cleared before the notifications below, so DisplayLabel already shows
            // the new file's official name.
            Label = string.Empty;
        }

        OnPropertyChanged(nameof(HasFile));
        OnPropertyChanged(nameof(AudioDisplayName));
        OnPropertyChanged(nameof(DisplayLabel));
        OnPropertyChanged(nameof(HasLabel));
        ConfigurationChanged?.Invoke();
    }

    /// <summary>
    /// 판의 이름도 설정 파일에 담겨 돌아온다
    /// </summary>
    partial void OnLabelChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayLabel));
        OnPropertyChanged(nameof(HasLabel));
        ConfigurationChanged?.Invoke();
    }

    partial void OnColorChanged(string value)
    {
        OnPropertyChanged(nameof(ColorBrush));
        OnPropertyChanged(nameof(PadBrush));
        ConfigurationChanged?.Invoke();
    }

    partial void OnVolumeChanged(double value)
    {
        ConfigurationChanged?.Invoke();
    }
}
