/*
 * Two banks of ten pads, with three jobs. The trigger gate and blocked callback are pushed to
 * every pad in both banks. The settings panel tracks which bank it shows through SettingsBank. Pad
 * settings are saved under an optional store path. The constructor subscribes Persist to every
 * pad's and bank's ConfigurationChanged before loading the saved config. Persist sees the _loading
 * flag during the load, so applying stored values does not write them straight back. Without a
 * store path nothing is loaded or saved.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.Core.Audio;
using EventPlayerDesktop.Core.Library;

namespace EventPlayerDesktop.App.ViewModels;

/// <summary>EN: Left tab (keyboard mode): two banks of ten pads with a P1/P2 tab switcher in the settings panel. | CN: 左侧分页（键盘模式）：两组各 10 页码配置页面，设置面板内以 P1/P2 标签切换。</summary>
public partial class PadsViewModel : ObservableObject
{
    /// <summary>
    /// Null disables both LoadConfig and Persist.
    /// </summary>
    private readonly string? _storePath;
    /// <summary>
    /// This is true only inside LoadConfig, so the change events raised by ApplyBank do not trigger
    /// Persist.
    /// </summary>
    private bool _loading;
    private Func<bool>? _canTrigger;
    private Action? _blocked;
    public Func<bool>? CanTrigger
    {
        get => _canTrigger;
        set
        {
            // The stored value is pushed into all 20 pads at once, so pads keep no independent
            // gate.
            _canTrigger = value;
            foreach (var pad in Bank1.Pads.Concat(Bank2.Pads))
                pad.CanTrigger = value;
        }
    }
    public Action? Blocked
    {
        get => _blocked;
        set
        {
            // Like CanTrigger, this overwrites the callback on every pad in both banks.
            _blocked = value;
            foreach (var pad in Bank1.Pads.Concat(Bank2.Pads))
                pad.Blocked = value;
        }
    }
    public PadBankViewModel Bank1 { get; }
    public PadBankViewModel Bank2 { get; }

    /// <summary>EN: Fired when the user clicks settings on a pad; the shell switches to the settings panel and the right bank. | CN: 用户点页码设置时触发；由外壳切到设置面板并选中对应设置表。</summary>
    public Action<int>? OpenSettings { get; set; }

    [ObservableProperty] private PadViewModel? selectedPad;
    [ObservableProperty] private PadBankViewModel? settingsBank;

    public string SettingsHeaderTitle => LocalizationService.Instance["pad_settings_header"];
    public string P1TabTitle => LocalizationService.Instance.Format("pad_tab_title", 1);
    public string P2TabTitle => LocalizationService.Instance.Format("pad_tab_title", 2);

    /// <summary>
    /// A null SettingsBank also counts as P1, so at most one of the two flags is true.
    /// </summary>
    public bool IsP1Settings => SettingsBank?.Index != 1;
    public bool IsP2Settings => SettingsBank?.Index == 1;

    /// <summary>
    /// Both flags derive from SettingsBank, so the generated change hook re-raises them for the tab
    /// bindings.
    /// </summary>
    partial void OnSettingsBankChanged(PadBankViewModel? value)
    {
        OnPropertyChanged(nameof(IsP1Settings));
        OnPropertyChanged(nameof(IsP2Settings));
    }

    public void OpenSettingsFor(int bankIndex)
    {
        // Any index other than 0 selects Bank2, but the raw index is still passed to the shell.
        SettingsBank = bankIndex == 0 ? Bank1 : Bank2;
        OpenSettings?.Invoke(bankIndex);
    }

    [RelayCommand]
    private void SelectPadSettingsBank(string? bankIndex)
    {
        // The command parameter arrives as a string, so only "1" picks Bank2, and null or anything
        // else picks Bank1.
        SettingsBank = bankIndex == "1" ? Bank2 : Bank1;
    }

    public PadsViewModel(
        IDeck pad1,
        IDeck pad2,
        Func<Task<string?>> pickAudioFile,
        string? storePath = null)
    {
        _storePath = storePath;
        // Indices 0 and 1 match the mappings in OpenSettingsFor and IsP2Settings.
        Bank1 = new PadBankViewModel(0, "P1", "#B18CFF", pad1, pickAudioFile, 10);
        Bank2 = new PadBankViewModel(1, "P2", "#E0A040", pad2, pickAudioFile, 10);
        // A bank's settings request goes through OpenSettingsFor, so the panel switches to that
        // bank before the shell is told.
        Bank1.OpenSettings = i => { OpenSettingsFor(i); return; };
        Bank2.OpenSettings = i => { OpenSettingsFor(i); return; };
        SettingsBank = Bank1;
        LocalizationService.Instance.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(SettingsHeaderTitle));
            OnPropertyChanged(nameof(P1TabTitle));
            OnPropertyChanged(nameof(P2TabTitle));
            RefreshLabels();
        };
        // Subscriptions come before LoadConfig, which is why the _loading guard is needed.
        foreach (var pad in Bank1.Pads.Concat(Bank2.Pads))
            pad.ConfigurationChanged += Persist;
        Bank1.ConfigurationChanged += Persist;
        Bank2.ConfigurationChanged += Persist;
        LoadConfig();
        // The first pad of P1 is selected after loading, so it reflects any restored settings.
        SelectedPad = Bank1.Pads[0];
    }

    public void Refresh()
    {
        Bank1.Refresh();
        Bank2.Refresh();
    }

    /// <summary>EN: Re-derives all 20 pad labels after a language change. | CN: 语言切换后刷新全部 20 个页码的标签。</summary>
    public void RefreshLabels()
    {
        foreach (var pad in Bank1.Pads.Concat(Bank2.Pads)) pad.RefreshLabel();
    }

    // Switch to the settings panel with the corresponding set selected.
    [RelayCommand]
    private void OpenPadSettings() => OpenSettings?.Invoke(SettingsBank?.Index ?? 0);

    /// <summary>
    /// A non-zero bankIndex means Bank2, and an out-of-range padIndex does nothing. The path is
    /// assigned before the trigger command runs, so the new file is what plays.
    /// </summary>
    public void AssignAndTrigger(int bankIndex, int padIndex, string path)
    {
        var bank = bankIndex == 0 ? Bank1 : Bank2;
        if (padIndex < 0 || padIndex >= bank.Pads.Count) return;
        bank.Pads[padIndex].Assign(path);
        bank.Pads[padIndex].TriggerCommand.Execute(null);
    }

    private void LoadConfig()
    {
        if (_storePath is null) return;
        // A missing or unreadable store leaves every pad at its constructed defaults.
        var config = PadConfigStore.Load(_storePath);
        if (config is null) return;
        _loading = true;
        // ElementAtOrDefault yields null when fewer banks were saved, and ApplyBank then leaves
        // that bank untouched.
        ApplyBank(Bank1, config.Banks.ElementAtOrDefault(0));
        ApplyBank(Bank2, config.Banks.ElementAtOrDefault(1));
        _loading = false;
    }

    private static void ApplyBank(PadBankViewModel bank, PadBankConfig? config)
    {
        if (config is null) return;
        // Only the shorter count is copied. With 8 saved pads, pads 8 and 9 keep their values, and
        // with 12 saved the last two entries are ignored.
        for (var i = 0; i < bank.Pads.Count && i < config.Pads.Count; i++)
        {
            var src = config.Pads[i];
            var pad = bank.Pads[i];
            pad.Label  = src.Label;
            pad.Color  = src.Color;
            pad.Volume = src.Volume;
            // A blank saved path keeps the pad's current assignment rather than clearing it.
            if (!string.IsNullOrWhiteSpace(src.FilePath))
                pad.Assign(src.FilePath);
        }
        bank.Volume = config.Volume;
    }

    private void Persist()
    {
        if (_loading || _storePath is null) return;
        // Each change rewrites the whole configuration for both banks, not just the edited pad.
        PadConfigStore.Save(_storePath, new PadsConfig([ToConfig(Bank1), ToConfig(Bank2)]));
    }

    /// <summary>
    /// This writes the same fields that ApplyBank reads back (Label, Color, FilePath, Volume, plus
    /// the bank volume), with the bank's Name added.
    /// </summary>
    private static PadBankConfig ToConfig(PadBankViewModel bank) => new(
        bank.Name,
        bank.Pads.Select(p => new PadConfig(p.Label, p.Color, p.FilePath, p.Volume)).ToList(),
        bank.Volume);
}
