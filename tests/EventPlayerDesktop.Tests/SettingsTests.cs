/*
 * Drives the settings panel through MainWindowViewModel. It covers applying audio settings, which
 * saves them and rolls back on failure, and channel routing written into the saved preferences. It
 * also checks that theme, LED, fade and window options survive a new view model, and that a
 * language switch updates a live binding. The preferences live in shared files under the test app
 * data, so each test puts its values back at the end.
 */
using Avalonia.Headless.XUnit;
using EventPlayerDesktop.App.Controls;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.App.ViewModels;
using EventPlayerDesktop.Core.Audio;

namespace EventPlayerDesktop.Tests;

/// <summary>The settings panel's jobs through MainWindowViewModel.</summary>
public class SettingsTests
{
    /// <summary>
    /// The JSON file that applying audio settings writes and that the assertions read back.
    /// </summary>
    private static string PreferencesPath => Path.Combine(AppTestSetup.AppData, "audio-preferences.json");

    [AvaloniaFact]
    public void ApplyingSavesTheChoiceAndRebuildsTheEngineAndAFailureRestoresTheLastGood()
    {
        using var vm = new MainWindowViewModel();
        vm.SelectedSampleRate = 44100;
        vm.ConfirmAudioSettingsApplyCommand.Execute(null);
        // The status is the Chinese success text because the default language is zh-CN.
        Assert.Equal("音频设置已应用", vm.StatusText);
        Assert.Equal(44100, AudioPreferencesStore.Load(PreferencesPath).SampleRate);

        // The stand-in driver does not run at 192 kHz, so the apply fails and 44.1 kHz comes back.
        vm.SelectedSampleRate = 192000;
        vm.ConfirmAudioSettingsApplyCommand.Execute(null);
        Assert.Equal(LocalizationService.Instance["audio_apply_failed"], vm.StatusText);
        // After the failed apply, the routing status still names the rejected rate, the saved rate
        // stays 44100 and the backend stays ASIO.
        Assert.Contains("192000", vm.AudioRoutingStatus);
        Assert.Equal(44100, AudioPreferencesStore.Load(PreferencesPath).SampleRate);
        Assert.Equal("ASIO", vm.BackendShortLabel);

        // Applying 48000 puts the rate back for later tests.
        vm.SelectedSampleRate = 48000;
        vm.ConfirmAudioSettingsApplyCommand.Execute(null);
    }

    [AvaloniaFact]
    public void ChangingARouteWritesItIntoTheSavedSettings()
    {
        using var vm = new MainWindowViewModel();
        var route = vm.AudioRoutes.First(r => r.Slot == "T2");
        // Channels are picked by Index from the route's own list; the saved route must report 3
        // and 4 as its effective pair.
        route.SelectedLeftChannel = route.Channels.Single(c => c.Index == 3);
        route.SelectedRightChannel = route.Channels.Single(c => c.Index == 4);
        vm.ConfirmAudioSettingsApplyCommand.Execute(null);
        var saved = AudioPreferencesStore.Load(PreferencesPath).Routes!.Single(r => r.Slot == "T2");
        Assert.Equal((3, 4), (saved.EffectiveLeftChannel, saved.EffectiveRightChannel));

        // Channels 1 and 2 are applied again to restore the route.
        route.SelectedLeftChannel = route.Channels.Single(c => c.Index == 1);
        route.SelectedRightChannel = route.Channels.Single(c => c.Index == 2);
        vm.ConfirmAudioSettingsApplyCommand.Execute(null);
    }

    [AvaloniaFact]
    public void PreferencesSurviveARestartOfTheViewModel()
    {
        using (var vm = new MainWindowViewModel())
        {
            vm.SetThemeCommand.Execute("Light");
            // LED style 2 is read back through LedStyleService.Current.
            vm.SelectLedStyleCommand.Execute(2);
            vm.LedSyncMilliseconds = 120;
            vm.FadeSeconds = 3.5;
            vm.BalanceAnimationSeconds = 7;
            vm.HideWindowScrollbars = false;
            vm.RestoreLastSession = false;
        }

        using (var restarted = new MainWindowViewModel())
        {
            Assert.True(restarted.IsLightTheme);
            Assert.Equal(2, LedStyleService.Current.Id);
            Assert.Equal(120, restarted.LedSyncMilliseconds);
            Assert.Equal((3.5, 7d), (restarted.FadeSeconds, restarted.BalanceAnimationSeconds));
            // The auto-play crossfade follows FadeSeconds, so it also reads 3.5 after the restart.
            Assert.Equal(3.5, restarted.AutoPlay.CrossfadeSeconds);
            Assert.False(restarted.HideWindowScrollbars);
            Assert.False(restarted.RestoreLastSession);

            // The defaults are put back before the view model is disposed so later tests start
            // clean.
            restarted.SetThemeCommand.Execute("Dark");
            restarted.SelectLedStyleCommand.Execute(0);
            restarted.LedSyncMilliseconds = 0;
            restarted.FadeSeconds = 2;
            restarted.HideWindowScrollbars = true;
            restarted.RestoreLastSession = true;
        }
    }

    [AvaloniaFact]
    public void SwitchingLanguageChangesTheStringsAndIsRemembered()
    {
        using (var vm = new MainWindowViewModel())
        {
            // A {loc:Tr} binding in an open view follows the switch.
            var label = new Avalonia.Controls.TextBlock();
            // TrExtension is used with no service provider, and its result is bound like a markup
            // binding in a view.
            label.Bind(Avalonia.Controls.TextBlock.TextProperty, (Avalonia.Data.IBinding)new TrExtension("settings_title").ProvideValue(null!));
            Assert.Equal("设置", label.Text);
            vm.SetLanguageCommand.Execute("en");
            Assert.Equal("Settings", label.Text);
            vm.SetLanguageCommand.Execute("zh-TW");
            // The zh-TW switch is checked through the service indexer rather than the label.
            Assert.Equal("設定", LocalizationService.Instance["settings_title"]);
        }

        using var restarted = new MainWindowViewModel();
        // The restarted view model reports Traditional Chinese, so the choice was saved; zh-CN is
        // then restored.
        Assert.True(restarted.IsChineseTraditional);
        restarted.SetLanguageCommand.Execute("zh-CN");
        Assert.Equal("zh-CN", LocalizationService.Instance.Language);
    }
}
