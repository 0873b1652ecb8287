namespace EventPlayerDesktop.Tests;

/// <summary>Temp folders and small 16-bit PCM WAV files written by the tests themselves.</summary>
internal static class TestFiles
{
    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "ep-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Polls until the condition holds or the time is up (the decks run on their own thread).</summary>
    public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            if (condition()) return true;
            Thread.Sleep(20);
        }
        return condition();
    }

    /// <summary>A stereo sine (or silence with frequency 0) at the given amplitude.</summary>
    public static string WriteWav(string path, double seconds, double frequency = 440, double amplitude = 0.5, int sampleRate = 48000)
    {
        var frames = (int)(seconds * sampleRate);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8); writer.Write(36 + frames * 4); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)2);
        writer.Write(sampleRate); writer.Write(sampleRate * 4); writer.Write((short)4); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(frames * 4);
        for (var i = 0; i < frames; i++)
        {
            var sample = (short)(Math.Sin(2 * Math.PI * frequency * i / sampleRate) * amplitude * short.MaxValue);
            writer.Write(sample); writer.Write(sample);
        }
        return path;
    }
}
