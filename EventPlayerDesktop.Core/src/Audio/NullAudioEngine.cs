/*
 * An IAudioEngine that outputs no sound. Master meters read zero, spectra are zeroed arrays, Start
 * and Stop only flip a flag, and tone, balance and volume values are simply stored. Its four main
 * decks and two pad decks keep track, play, loop and volume state in memory and never read or
 * render audio.
 */
using EventPlayerDesktop.Core.Models;

namespace EventPlayerDesktop.Core.Audio;

public sealed class NullAudioEngine : IAudioEngine
{
    /// <summary>
    /// Main decks use indices 0–3 and pad decks use 10 and 11, so the two groups never share an
    /// index.
    /// </summary>
    private readonly NullDeck[] _decks =
    {
        new(0),
        new(1),
        new(2),
        new(3)
    };
    private readonly NullDeck[] _padDecks =
    {
        new(10),
        new(11)
    };

    public string BackendName => "No audio backend";

    public string OutputDeviceName => "None";

    public float MasterVolume { get; set; } = 0.8f;

    public float OutputBalance { get; set; } = 100f;

    public float MasterToneHigh { get; set; } = 0.5f;

    public float MasterToneLow { get; set; } = 0.5f;

    public float MasterPeakLevel => 0f;

    public float MasterLeftPeakLevel => 0f;

    public float MasterRightPeakLevel => 0f;

    public float MasterLeftRmsLevel => 0f;

    public float MasterRightRmsLevel => 0f;

    public float MasterRmsLevel => 0f;

    /// <summary>
    /// A band count of zero or less still returns a one-element array of silence.
    /// </summary>
    public float[] GetMasterSpectrum(int bandCount = 32) => new float[Math.Max(1, bandCount)];

    public IReadOnlyList<IDeck> Decks => _decks;

    public IReadOnlyList<IDeck> PadDecks => _padDecks;

    public bool IsStarted { get; private set; }

    public void Start() => IsStarted = true;

    public void Stop() => IsStarted = false;

    public void ShowControlPanel()
    {
    }

    /// <summary>
    /// Disposes the main decks and the pad decks through separate loops.
    /// </summary>
    public void Dispose()
    {
        foreach (var deck in _decks)
        {
            deck.Dispose();
        }
        foreach (var deck in _padDecks)
        {
            deck.Dispose();
        }
    }

    /// <summary>
    /// A deck with no playback clock: Position changes only through Load, Stop and Seek, never
    /// through time passing.
    /// </summary>
    private sealed class NullDeck : IDeck
    {
        private TrackInfo? _track;
        private DeckPlaybackState _state = DeckPlaybackState.Empty;
        private TimeSpan _position;

        public NullDeck(int index) => Index = index;

        public int Index { get; }

        public DeckPlaybackState State => _state;

        public TrackInfo? Track => _track;

        public TimeSpan Position => _position;

        public TimeSpan Duration => _track?.Duration ?? TimeSpan.Zero;

        public float Volume { get; set; } = 0.8f;

        public float BalanceGain { get; set; } = 1f;

        public float EngineGain { get; set; } = 1f;

        public float ToneLow { get; set; } = 0.5f;

        public float ToneHigh { get; set; } = 0.5f;

        public TimeSpan LoopStart { get; private set; }

        public TimeSpan LoopEnd { get; private set; }

        public bool IsLooping { get; private set; }

        public float PeakLevel => 0f;

        public float RmsLevel => 0f;

        public float[]? WaveformPeaks => null;

        /// <summary>
        /// Reports no samples copied and frame -1, so callers get no spectrum data.
        /// </summary>
        public int CopySpectrumSamples(Span<float> destination, out long frame)
        {
            frame = -1;
            return 0;
        }

        /// <summary>
        /// The file is not opened; the title comes from the path's file name without extension, and
        /// any earlier pause or play state is replaced by Loaded.
        /// </summary>
        public void Load(string filePath)
        {
            _track = new TrackInfo(filePath, Path.GetFileNameWithoutExtension(filePath));
            _position = TimeSpan.Zero;
            _state = DeckPlaybackState.Loaded;
        }

        /// <summary>
        /// Play does nothing without a track, and Pause only acts while Playing, so Loaded or
        /// Paused decks keep their state.
        /// </summary>
        public void Play()
        {
            if (_track is not null)
            {
                _state = DeckPlaybackState.Playing;
            }
        }

        public void Pause()
        {
            if (_state == DeckPlaybackState.Playing)
            {
                _state = DeckPlaybackState.Paused;
            }
        }

        /// <summary>
        /// With a track the deck returns to Loaded at zero; without one it stays Empty.
        /// </summary>
        public void Stop()
        {
            _position = TimeSpan.Zero;
            _state = _track is null ? DeckPlaybackState.Empty : DeckPlaybackState.Loaded;
        }

        /// <summary>
        /// Negative positions clamp to zero and there is no upper bound against Duration.
        /// </summary>
        public void Seek(TimeSpan position) =>
            _position = position < TimeSpan.Zero ? TimeSpan.Zero : position;

        /// <summary>
        /// The clamped volume takes effect immediately, and the duration argument is not used.
        /// </summary>
        public void FadeTo(float target, TimeSpan duration) =>
            Volume = Math.Clamp(target, 0f, 1f);

        /// <summary>
        /// Empty or reversed ranges leave the current loop unchanged, and a negative start clamps
        /// to zero.
        /// </summary>
        public void SetLoop(TimeSpan start, TimeSpan end)
        {
            if (end <= start)
            {
                return;
            }
            LoopStart = start < TimeSpan.Zero ? TimeSpan.Zero : start;
            LoopEnd = end;
            IsLooping = true;
        }

        public void ClearLoop()
        {
            LoopStart = TimeSpan.Zero;
            LoopEnd = TimeSpan.Zero;
            IsLooping = false;
        }

        public void Dispose()
        {
        }
    }
}
