/*
 * Drives a multichannel ASIO output from six stereo player decks. Each deck's output passes
 * through its own tone stage and is resampled when its rate differs from the driver rate.
 * SlotRoutingMixer then adds each deck onto the output channel pair its route names. The mix feeds
 * a spectrum analyser and master volume before 24-bit conversion for the driver. Routes can be
 * swapped while playing, and the mixer records peak and RMS levels for each buffer it fills.
 */
using System.Linq;
using EventPlayerDesktop.Core.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EventPlayerDesktop.Audio.Windows;
public sealed class AsioMultichannelEngine : IAudioEngine
{
    private readonly WasapiDeck[] _decks;
    private readonly WasapiDeck[] _padDecks;
    private readonly ToneSampleProvider[] _masterTones;
    private readonly SlotRoutingMixer _mixer;
    private readonly SpectrumSampleProvider _spectrum;
    private readonly VolumeSampleProvider _master;
    private readonly AsioOut _asio;
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// OutputBalance keeps this in the range 0 to 200; the constructor pushes this starting value
    /// to the decks through ApplyBalance.
    /// </summary>
    private float _outputBalance = 100f;
    public AsioMultichannelEngine(string driverName, int sampleRate, IReadOnlyList<AudioSlotRoute>? routes, AudioDeckSet deckSet)
    {
        if (string.IsNullOrWhiteSpace(driverName)) throw new ArgumentException("ASIO driver name is empty.", nameof(driverName));
        AsioOut? asio = null;
        try
        {
            // If anything fails from here on, the catch disposes this driver before rethrowing;
            // only after Init succeeds does _asio own it.
            asio = new AsioOut(driverName);
            if (!asio.IsSampleRateSupported(sampleRate)) throw new InvalidOperationException($"ASIO driver '{driverName}' does not support {sampleRate} Hz.");
            var channels = asio.DriverOutputChannelCount;
            if (channels < 2) throw new InvalidOperationException($"ASIO driver '{driverName}' reports {channels} output channel(s); at least one stereo pair is required.");
            // An odd channel count drops its last channel so every slot has a full pair, e.g. 5
            // reported channels become 4.
            channels -= channels % 2;
            DriverName = driverName; OutputChannelCount = channels; SampleRate = sampleRate;
            var decks = deckSet.Decks; var pads = deckSet.PadDecks;
            (string slot, WasapiDeck deck)[] ordered = [("T1", decks[0]), ("T2", decks[1]), ("T3", decks[2]), ("T4", decks[3]), ("Pads", pads[0]), ("Pads", pads[1])];
            // Each deck has its own tone stage. Pad decks use the same processing type as the timeline decks.
            _masterTones = ordered.Select(slot => new ToneSampleProvider(slot.deck.Output)).ToArray();
            _decks = decks; _padDecks = pads;
            // Both pad decks carry the slot name Pads, so BuildChannelMap gives them the same
            // route and they sum on one channel pair.
            var map = BuildChannelMap(ordered.Select(s => s.slot).ToArray(), routes, channels);
            // A resampler is inserted only for slots whose tone rate differs from the driver rate,
            // e.g. 48000 Hz decks on a 44100 Hz driver.
            var providers = _masterTones.Select(tone => tone.WaveFormat.SampleRate == sampleRate ? (ISampleProvider)tone : new WdlResamplingSampleProvider(tone, sampleRate)).ToArray();
            _mixer = new SlotRoutingMixer(WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels), providers, map);
            _spectrum = new SpectrumSampleProvider(_mixer, 32);
            _master = new VolumeSampleProvider(_spectrum) { Volume = 0.8f };
            // The float chain is converted to 24-bit samples for the driver.
            _asio = asio; _asio.Init(new SampleToWaveProvider24(_master));
            BackendName = "NAudio / ASIO"; OutputDeviceName = $"{driverName} · {channels} ch";
            ApplyBalance();
        }
        catch
        {
            asio?.Dispose();
            throw;
        }
    }
    public string DriverName { get; }
    public int OutputChannelCount { get; }
    public int SampleRate { get; }
    public string BackendName { get; }
    public string OutputDeviceName { get; }
    public float MasterVolume { get => _master.Volume; set => _master.Volume = Math.Clamp(value, 0f, 1f); }
    public float OutputBalance { get => _outputBalance; set { _outputBalance = Math.Clamp(value, 0f, 200f); ApplyBalance(); } }
    /// <summary>
    /// Reads only the first tone stage, while the setter writes every stage, so they agree as long
    /// as tone changes come through here.
    /// </summary>
    public float MasterToneHigh { get => _masterTones.Length > 0 ? _masterTones[0].High : 0.5f; set { foreach (var tone in _masterTones) tone.High = value; } }
    public float MasterToneLow { get => _masterTones.Length > 0 ? _masterTones[0].Low : 0.5f; set { foreach (var tone in _masterTones) tone.Low = value; } }
    public float MasterPeakLevel => _mixer.PeakLevel;
    public float MasterLeftPeakLevel => _mixer.LeftPeakLevel;
    public float MasterRightPeakLevel => _mixer.RightPeakLevel;
    public float MasterLeftRmsLevel => _mixer.LeftRmsLevel;
    public float MasterRightRmsLevel => _mixer.RightRmsLevel;
    public float MasterRmsLevel => _mixer.RmsLevel;
    public float[] GetMasterSpectrum(int bandCount = 32) => _spectrum.GetBands();
    public IReadOnlyList<IDeck> Decks => _decks;
    public IReadOnlyList<IDeck> PadDecks => _padDecks;
    public bool IsStarted => _started;
    public void SetRoutes(IReadOnlyList<AudioSlotRoute>? routes)
    {
        // Must match the slot order built in the constructor, since the mixer indexes the map by
        // source position.
        var names = new[] { "T1", "T2", "T3", "T4", "Pads", "Pads" };
        _mixer.SetMap(BuildChannelMap(names, routes, OutputChannelCount));
    }
    /// <summary>
    /// The guards make repeated Start or Stop calls no-ops and block both after Dispose.
    /// </summary>
    public void Start() { if (_disposed || _started) return; _asio.Play(); _started = true; }
    public void Stop() { if (_disposed || !_started) return; _asio.Stop(); _started = false; }
    public void ShowControlPanel() { try { _asio.ShowControlPanel(); } catch { } }
    /// <summary>
    /// Only the ASIO output is released here; the decks belong to AudioDeckSet and are disposed
    /// there.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; try { _asio.Stop(); } catch { } _asio.Dispose(); }
    private void ApplyBalance()
    {
        var left = BalanceMath.LeftFactor(_outputBalance); var right = BalanceMath.RightFactor(_outputBalance);
        // Decks 0 and 2 and the first pad take the left factor, decks 1 and 3 and the second pad
        // the right factor.
        _decks[0].BalanceGain = left; _decks[2].BalanceGain = left; _decks[1].BalanceGain = right; _decks[3].BalanceGain = right;
        _padDecks[0].BalanceGain = left; _padDecks[1].BalanceGain = right;
    }
    private static ChannelMap BuildChannelMap(IReadOnlyList<string> slotNames, IReadOnlyList<AudioSlotRoute>? routes, int channels)
    {
        var left = new int[slotNames.Count];
        var right = new int[slotNames.Count];
        for (var i=0;i<slotNames.Count;i++)
        {
            // Slot names match case-insensitively and the first matching route wins; a slot with
            // no route defaults to channels 1 and 2.
            var route = routes?.FirstOrDefault(r => string.Equals(r.Slot, slotNames[i], StringComparison.OrdinalIgnoreCase));
            left[i] = ClampToChannel(route?.EffectiveLeftChannel ?? 1, channels);
            right[i] = ClampToChannel(route?.EffectiveRightChannel ?? 2, channels);
        }
        return new ChannelMap(left, right);
    }
    /// <summary>
    /// Turns a one-based channel into an index within 0 to channels-1, e.g. 9 on an 8-channel
    /// driver gives 7 and 0 gives 0.
    /// </summary>
    private static int ClampToChannel(int oneBased, int channels) => Math.Clamp(oneBased - 1, 0, Math.Max(0, channels - 1));
}
/// <summary>
/// Zero-based output channel for each source slot, indexed by the slot's position in the mixer's
/// source array.
/// </summary>
internal sealed record ChannelMap(int[] Left, int[] Right);
/// <summary>
/// Mixes stereo sources into an interleaved multichannel buffer by adding each slot's left and
/// right samples to the channels its map names.
/// </summary>
internal sealed class SlotRoutingMixer : ISampleProvider
{
    private readonly ISampleProvider[] _sources;
    private readonly int _channels;
    private ChannelMap _map;
    /// <summary>
    /// Scratch space for one source's stereo samples, grown when a request needs more than it
    /// holds.
    /// </summary>
    private float[] _temp = new float[16384];
    private volatile float _peak, _leftPeak, _rightPeak, _rms, _leftRms, _rightRms;
    public SlotRoutingMixer(WaveFormat format, ISampleProvider[] sources, ChannelMap map) { WaveFormat = format; _sources = sources; _map = map; _channels = format.Channels; }
    public WaveFormat WaveFormat { get; }
    public float PeakLevel => _peak;
    public float LeftPeakLevel => _leftPeak;
    public float RightPeakLevel => _rightPeak;
    public float RmsLevel => _rms;
    public float LeftRmsLevel => _leftRms;
    public float RightRmsLevel => _rightRms;
    public void SetMap(ChannelMap map) => Volatile.Write(ref _map, map);
    public int Read(Span<float> buffer)
    {
        // Only whole multichannel frames are filled; any leftover samples stay silent. Example: 8
        // channels and 4096 samples give 512 frames, so each source is asked for 1024 stereo
        // samples.
        buffer.Clear(); var frames = buffer.Length / _channels; if (frames <= 0) return 0;
        var tempSamples = frames * 2;
        if (_temp.Length < tempSamples) _temp = new float[tempSamples];
        // One snapshot per buffer keeps every slot on the same map if SetMap runs during a Read.
        var map = Volatile.Read(ref _map);
        var last = _channels - 1;
        for (var slot=0; slot<_sources.Length; slot++)
        {
            var read = _sources[slot].Read(_temp.AsSpan(0, tempSamples));
            // A short read leaves the previous slot's samples behind; they must not sound again.
            _temp.AsSpan(read, tempSamples - read).Clear();
            // Entries are clamped again, and a slot past the map's length falls back to channels 0
            // and 1, or 0 alone on a single-channel format.
            var left = slot < map.Left.Length ? Math.Clamp(map.Left[slot], 0, last) : 0;
            var right = slot < map.Right.Length ? Math.Clamp(map.Right[slot], 0, last) : Math.Min(1, last);
            for (var frame=0; frame<frames; frame++)
            {
                var outputOffset = frame * _channels;
                // Example: with 8 channels, frame 3 and left 4, this writes buffer[28].
                buffer[outputOffset + left] += _temp[frame*2];
                buffer[outputOffset + right] += _temp[frame*2+1];
            }
        }
        // Returns the full length even when sources read short, so the output keeps running with
        // silence.
        Measure(buffer, frames); return buffer.Length;
    }
    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    private void Measure(Span<float> buffer, int frames)
    {
        float peak = 0, left = 0, right = 0; double sum=0, leftSum=0, rightSum=0;
        // Even channel indices count as left and odd as right, so on multichannel output these
        // levels cover all pairs together.
        var pairs = Math.Max(1, _channels / 2);
        for (var frame=0; frame<frames; frame++)
        {
            for (var channel=0; channel<_channels; channel++)
            {
                var sampleValue = buffer[frame*_channels+channel];
                var abs = MathF.Abs(sampleValue);
                if (abs > peak) peak = abs;
                if ((channel & 1) == 0)
                {
                    if (abs > left) left = abs;
                    leftSum += sampleValue*sampleValue;
                }
                else
                {
                    if (abs > right) right = abs;
                    rightSum += sampleValue*sampleValue;
                }
                sum += sampleValue*sampleValue;
            }
        }
        _peak = peak; _leftPeak = left; _rightPeak = right;
        var total = Math.Max(1, frames*_channels);
        _rms = (float)Math.Sqrt(sum/total);
        // Left and right RMS are averaged over frames times pairs samples, e.g. 512 frames on 8
        // channels gives 2048.
        var pairCount = Math.Max(1, frames*pairs);
        _leftRms = (float)Math.Sqrt(leftSum/pairCount);
        _rightRms = (float)Math.Sqrt(rightSum/pairCount);
    }
}
