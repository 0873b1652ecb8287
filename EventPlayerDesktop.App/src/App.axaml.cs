/*
 * Startup wiring for the desktop lifetime: the saved theme and language preferences are applied
 * before the main view model and window are built. The view model gets its file, folder and image
 * pickers as delegates that call the window's picker methods. Closing the window disposes the view
 * model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Controls.ApplicationLifetimes;
using EventPlayerDesktop.App.Theme;
using EventPlayerDesktop.App.ViewModels;

namespace EventPlayerDesktop.App;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a window; any other lifetime goes straight to the
        // base call.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // 启动时先应用主题：把 Light/Dark/System 偏好落到调色板
            AppTheme.Apply(AppTheme.LoadPreference());

            // 启动时应用语言偏好：Localization 服务挂在全局静态实例上。
            Localization.LocalizationService.Instance.SetLanguage(LoadLanguagePreference());

            var viewModel = new MainWindowViewModel();
            var window = new MainWindow
            {
                DataContext = viewModel,
                Icon = LoadWindowIcon()
            };
            // Each lambda captures the window, so the view model can open dialogs without holding
            // a reference to the view type.
            viewModel.FilePicker = () => window.PickAudioFileAsync();
            viewModel.AudioFilesPicker = () => window.PickAudioFilesAsync();
            viewModel.XmlFilePicker = () => window.PickXmlFileAsync();
            viewModel.LyricsFilePicker = () => window.PickLyricsFileAsync();
            viewModel.FolderPicker = () => window.PickFolderAsync();
            viewModel.ImageFilePicker = () => window.PickImageFileAsync();
            // The view model is disposed once the main window has closed (a cancelled close keeps
            // it), so nothing should use it after that point.
            window.Closed += (_, _) => viewModel.Dispose();
            desktop.MainWindow = window;
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static WindowIcon? LoadWindowIcon()
    {
        try
        {
            // Any failure while loading the icon yields null, and the window opens without the
            // custom icon.
            return new WindowIcon(AssetLoader.Open(new Uri("avares://EventPlayerDesktop.App/Assets/EventPlayer.ico")));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 读取用户上次选择的语言。
    /// </summary>
    private static string LoadLanguagePreference()
    {
        // The preference file is at LocalApplicationData/EventPlayerDesktop/language.txt.
        var path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "EventPlayerDesktop", "language.txt");
        try
        {
            if (System.IO.File.Exists(path))
            {
                var code = System.IO.File.ReadAllText(path).Trim();
                // The code is compared exactly after trimming, so "en " is accepted but "EN" falls
                // through to the default.
                if (code is "zh-CN" or "zh-TW" or "en" or "System")
                    return code;
            }
        }
        catch
        {
            // ignore
        }

        // A missing file, an unreadable file or an unrecognised code all end here.
        return "zh-CN";
    }
}
