using System.Diagnostics;

namespace EventPlayerDesktop.App.Services;

/// <summary>Deck playhead tracing, written to the console and trace only when EP_PLAYHEAD_DEBUG=1.</summary>
public static class PlayheadDebug
{
    private static readonly bool Enabled = Environment.GetEnvironmentVariable("EP_PLAYHEAD_DEBUG") == "1";

    public static void Log(string message)
    {
        if (!Enabled)
            return;
        var line = $"{DateTime.Now:HH:mm:ss.fff} {message}";
        Console.WriteLine(line);
        Trace.WriteLine(line);
    }
}
