/*
 * Starts the Avalonia desktop application with platform detection and trace logging, running until
 * the classic desktop lifetime ends.
 */
using Avalonia;
using System;

namespace EventPlayerDesktop.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
        => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
