/*
 * Declares the contract between the app and an audio backend: an engine that can be started and
 * stopped, with master volume, balance, tone and meter readings, a master spectrum, and two
 * read-only deck lists. Each deck carries its own playback state, transport, loop, level meters,
 * gains and tone controls.
 */
using System;
using System.Collections.Generic;
using EventPlayerDesktop.Core.Models;

namespace EventPlayerDesktop.Core.Audio
{
    /// <summary>
    /// These are the lifecycle values a deck reports through IDeck.State; nothing here enforces
    /// which transitions between them are allowed.
    /// </summary>
    public enum DeckPlaybackState
    {
        Empty,
        Loaded,
        Playing,
        Paused,
        Ended,
        Error,
    }

    // Audio engine behind the desktop app.
    public interface IAudioEngine : IDisposable
    {
        string BackendName { get; }
        string OutputDeviceName { get; }
        float MasterVolume { get; set; }
        float OutputBalance { get; set; }
        float MasterToneHigh { get; set; }
        float MasterToneLow { get; set; }
        float MasterPeakLevel { get; }
        float MasterLeftPeakLevel { get; }
        float MasterRightPeakLevel { get; }
        float MasterLeftRmsLevel { get; }
        float MasterRightRmsLevel { get; }
        float MasterRmsLevel { get; }
        /// <summary>
        /// The band count defaults to 32 when the caller passes none.
        /// </summary>
        float[] GetMasterSpectrum(int bandCount = 32);
        IReadOnlyList<IDeck> Decks { get; }
        IReadOnlyList<IDeck> PadDecks { get; }
        bool IsStarted { get; }

        void Start();
        void Stop();
        void ShowControlPanel();
    }

    public interface IDeck
    {
        int Index { get; }
        DeckPlaybackState State { get; }
        TrackInfo Track { get; }
        TimeSpan Position { get; }
        TimeSpan Duration { get; }
        TimeSpan LoopStart { get; }
        TimeSpan LoopEnd { get; }
        bool IsLooping { get; }
        float PeakLevel { get; }
        float RmsLevel { get; }
        float[] WaveformPeaks { get; }
        /// <summary>
        /// This has the same signature as SpectrumRingBuffer.CopyRecent, which returns how many
        /// samples it wrote and passes out its running frame total.
        /// </summary>
        int CopySpectrumSamples(Span<float> destination, out long frame);

        /// <summary>
        /// Volume, BalanceGain and EngineGain are three separate settable gains; the interface does
        /// not define how an implementation combines them.
        /// </summary>
        float Volume { get; set; }
        /// <summary>
        /// Derived L/R balance gain in [0, 1].
        /// </summary>
        float BalanceGain { get; set; }
        /// <summary>
        /// Final audible gain applied in playback.
        /// </summary>
        float EngineGain { get; set; }
        float ToneLow { get; set; }
        float ToneHigh { get; set; }

        void Load(string filePath);
        void Play();
        void Pause();
        void Stop();
        void Seek(TimeSpan position);
        void FadeTo(float target, TimeSpan duration);
        void SetLoop(TimeSpan start, TimeSpan end);
        void ClearLoop();
    }
}
