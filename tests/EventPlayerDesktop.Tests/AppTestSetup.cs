using Avalonia;
using Avalonia.Headless;
using EventPlayerDesktop.Tests;

[assembly: AvaloniaTestApplication(typeof(AppTestSetup))]

namespace EventPlayerDesktop.Tests;

/// <summary>
/// Runs the app's own App (resources, styles, localization) headless for tests that need a UI
/// thread, with the per-user settings folder redirected to a fresh temp folder.
/// </summary>
public static class AppTestSetup
{
    public static readonly string DataHome = TestFiles.NewFolder();

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        // Tests wait on the UI thread while decks play; spare pool threads keep their timers on time.
        ThreadPool.SetMinThreads(16, 16);
        return AppBuilder.Configure<EventPlayerDesktop.App.App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    /// <summary>The app's settings folder, as the view models compute it.</summary>
    public static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EventPlayerDesktop");
}
