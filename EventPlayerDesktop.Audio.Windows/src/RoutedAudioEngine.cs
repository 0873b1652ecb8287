/*
 * Mixes a fixed set of decks into one or more output devices according to slot routes, one
 * playback bus per device. OpenBuses groups the routes by device id, wraps each deck in a cached
 * tone stage, resamples it to the configured rate and hands the inputs with their channel offsets
 * to a Bus. The Bus builds a mixer or channel-placing stage, a volume stage and, for stereo, a
 * spectrum tap, then opens an ASIO, MME or WASAPI player. Volume, tone and balance values live on
 * the engine and are pushed into the current buses and tone stages whenever they are set.
 * Reconfigure tears everything down and rebuilds it, then restarts playback.
 */
using EventPlayerDesktop.Core.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.CoreAudioApi;
using NAudio.Wave.Asio;

namespace EventPlayerDesktop.Audio.Windows;

public sealed class RoutedAudioEngine : IAudioEngine
{
    public string BackendName { get; private set; } = string.Empty;
    public string OutputDeviceName { get; private set; } = string.Empty;

    private readonly WasapiDeck[] _decks;
    private readonly WasapiDeck[] _padDecks;
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// One tone stage per deck, kept across Reconfigure so the same stage object is reused when
    /// buses are rebuilt.
    /// </summary>
    private readonly Dictionary<WasapiDeck, ToneSampleProvider> _tones = [];
    private readonly List<Bus> _buses = [];
    /// <summary>
    /// Messages from buses whose device failed to open; cleared together with the buses, so it only
    /// reflects the latest OpenBuses.
    /// </summary>
    private readonly List<string> _busErrors = [];
    private readonly MMDeviceEnumerator _enumerator = new();
    /// <summary>
    /// WASAPI endpoints opened by buses, released in DisposeBuses after the players.
    /// </summary>
    private readonly List<MMDevice> _devices = [];
    private float _masterVolume = .8f;
    /// <summary>
    /// Balance is clamped to 0..200; the default of 100 is the midpoint, and the per-side factors
    /// come from BalanceMath.
    /// </summary>
    private float _outputBalance = 100f;
    private float _toneLow = .5f, _toneHigh = .5f;

    public RoutedAudioEngine(AudioPreferences preferences, AudioDeckSet deckSet)
    {
        _decks = deckSet.Decks;
        _padDecks = deckSet.PadDecks;
        OpenBuses(preferences);
    }

    public void Reconfigure(AudioPreferences preferences)
    {
        // Players are stopped before disposal, and the stored volume, tone and balance values are
        // re-applied because new buses start with their own volume of .8.
        Stop(); DisposeBuses(); OpenBuses(preferences); MasterVolume = _masterVolume; MasterToneLow = _toneLow; MasterToneHigh = _toneHigh; ApplyBalance(); Start();
    }

    private void OpenBuses(AudioPreferences preferences)
    {
        // With no explicit routes, every slot goes to the one device selected for the backend.
        var routes = preferences.Routes is { Count: > 0 } ? preferences.Routes : BuildDefaultRoutes(preferences);
        var backend = preferences.Backend;
        var sampleRate = preferences.SampleRate;
        var bufferMs = preferences.BufferMilliseconds;
        // Slot names match case-insensitively, and routes naming any other slot are skipped. The
        // deck set needs at least four decks and one pad deck, or this indexing throws.
        var bySlot = new Dictionary<string, WasapiDeck>(StringComparer.OrdinalIgnoreCase)
        {
            ["T1"] = _decks[0], ["T2"] = _decks[1], ["T3"] = _decks[2], ["T4"] = _decks[3], ["Pads"] = _padDecks[0]
        };
        // Display names are keyed by (backend, id); duplicate entries keep the first name.
        var choices = AudioDeviceCatalog.GetChoices()
            .GroupBy(c => (c.Backend, c.Id))
            .ToDictionary(g => g.Key, g => g.First().DisplayName);
        var routed = new HashSet<WasapiDeck>();
        // Routes with a null device id share the empty-string group, which becomes null again
        // below and means the backend's default device.
        foreach (var group in routes.GroupBy(r => r.DeviceId ?? string.Empty).ToList())
        {
            var deviceId = string.IsNullOrEmpty(group.Key) ? null : group.Key;
            var inputs = new List<(ISampleProvider provider, int offset)>();
            foreach (var route in group)
                if (bySlot.TryGetValue(route.Slot, out var deck) && routed.Add(deck))
                {
                    // A deck feeds only the first device it is routed to: two buses pulling its one
                    // stream on their own threads would each get every other chunk.
                    ISampleProvider provider = GetTone(deck);
                    // Each bus runs at the configured rate, so a deck at another rate goes through
                    // a resampler.
                    if (provider.WaveFormat.SampleRate != sampleRate)
                        provider = new WdlResamplingSampleProvider(provider, sampleRate);
                    inputs.Add((provider, Math.Max(0, route.ChannelOffset)));
                }
            if (inputs.Count == 0) continue;
            // Each input occupies two channels starting at its offset, so the bus needs the
            // highest offset plus two and never fewer than two. Example: offsets 0 and 2 give 4
            // channels, while a single offset 0 gives stereo.
            var channels = Math.Max(2, inputs.Max(i => i.offset + 2));
            var name = choices.TryGetValue((backend, deviceId), out var c) ? c : backend + " · " + (deviceId ?? "default");
            var bus = new Bus(backend, deviceId, sampleRate, bufferMs, preferences.AsioBufferSamples, channels, inputs, name);
            // A device that fails to open is recorded in BusErrors and skipped; the other buses
            // still play.
            try { bus.Open(_enumerator, _devices, this); _buses.Add(bus); }
            catch (Exception ex) { _busErrors.Add(name + ": " + ex.Message); bus.Dispose(); }
        }
        OutputDeviceName = _buses.Count == 0 ? "No routed output device" : string.Join(" | ", _buses.Select(b => b.DisplayName));
        BackendName = "NAudio / " + backend + " (routed)";
        // Tone and balance are applied here so the constructor path gets them too; volume is not,
        // since each new bus starts at .8, the same as the default master volume.
        MasterToneLow = _toneLow; MasterToneHigh = _toneHigh; ApplyBalance();
    }

    private void DisposeBuses()
    {
        foreach (var bus in _buses) bus.Dispose();
        _buses.Clear(); _busErrors.Clear();
        foreach (var device in _devices) device.Dispose();
        _devices.Clear();
    }

    public IReadOnlyList<string> BusErrors => _busErrors;
    public bool HasOutput => _buses.Count > 0;
    /// <summary>
    /// Clamped to 0..1 and applied to the volume stage of every open bus.
    /// </summary>
    public float MasterVolume { get => _masterVolume; set { _masterVolume = Math.Clamp(value, 0f, 1f); foreach (var bus in _buses) bus.SetVolume(_masterVolume); } }
    public float OutputBalance { get => _outputBalance; set { _outputBalance = Math.Clamp(value, 0f, 200f); ApplyBalance(); } }
    public float MasterToneHigh { get => _toneHigh; set { _toneHigh = Math.Clamp(value, 0f, 1f); foreach (var t in _tones.Values) t.High = _toneHigh; } }
    public float MasterToneLow { get => _toneLow; set { _toneLow = Math.Clamp(value, 0f, 1f); foreach (var t in _tones.Values) t.Low = _toneLow; } }
    public float MasterPeakLevel => MaxDeck(d => d.PeakLevel);
    /// <summary>
    /// Left and right readings return the same combined value; no per-channel measurement is made.
    /// </summary>
    public float MasterLeftPeakLevel => MasterPeakLevel;
    public float MasterRightPeakLevel => MasterPeakLevel;
    public float MasterLeftRmsLevel => MaxDeck(d => d.RmsLevel);
    public float MasterRightRmsLevel => MasterLeftRmsLevel;
    public float MasterRmsLevel => MaxDeck(d => d.RmsLevel);
    /// <summary>
    /// Only the first stereo bus has a spectrum to read. bandCount only sizes the all-zero array
    /// returned when none exists; a bus spectrum returns its own 32 bands.
    /// </summary>
    public float[] GetMasterSpectrum(int bandCount = 32) => _buses.FirstOrDefault(b => b.Spectrum is not null)?.Spectrum?.GetBands() ?? new float[bandCount];
    public IReadOnlyList<IDeck> Decks => _decks;
    public IReadOnlyList<IDeck> PadDecks => _padDecks;
    public bool IsStarted => _started;
    /// <summary>
    /// Start does nothing while already started. Stop clears the flag, which lets Reconfigure's
    /// final Start run.
    /// </summary>
    public void Start() { if (_started) return; foreach (var bus in _buses) bus.Play(); _started = true; }
    public void Stop() { foreach (var bus in _buses) bus.Stop(); _started = false; }
    public void ShowControlPanel() => _buses.FirstOrDefault(b => b.Asio is not null || b.AsioDevice is not null)?.ShowControlPanel();
    /// <summary>
    /// Calls after the first do nothing.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; DisposeBuses(); _enumerator.Dispose(); }

    /// <summary>
    /// Returns the cached tone stage for a deck, creating one over deck.Output with the current
    /// Low/High values on first use.
    /// </summary>
    private ToneSampleProvider GetTone(WasapiDeck deck)
    {
        if (_tones.TryGetValue(deck, out var value)) return value;
        value = new ToneSampleProvider(deck.Output) { Low = _toneLow, High = _toneHigh };
        _tones[deck] = value;
        return value;
    }

    private void ApplyBalance()
    {
        var left = BalanceMath.LeftFactor(_outputBalance);
        var right = BalanceMath.RightFactor(_outputBalance);
        // Even-indexed decks (T1, T3) take the left factor and odd ones (T2, T4) the right; pad
        // decks are not touched.
        for (var i = 0; i < _decks.Length; i++) _decks[i].BalanceGain = i % 2 == 0 ? left : right;
    }

    /// <summary>
    /// Meters report the loudest deck, pads included, rather than measuring bus output.
    /// DefaultIfEmpty yields 0 when there are no decks instead of letting Max throw.
    /// </summary>
    private float MaxDeck(Func<WasapiDeck, float> selector) => _decks.Concat(_padDecks).Select(selector).DefaultIfEmpty().Max();

    private static IReadOnlyList<AudioSlotRoute> BuildDefaultRoutes(AudioPreferences preferences)
    {
        var backend = preferences.Backend;
        // The device field read depends on the backend: the ASIO driver name, the MME device
        // number as a string, or otherwise a WASAPI endpoint id.
        var deviceId = backend switch
        {
            "ASIO" => preferences.AsioDriver,
            "MME" => preferences.MmeDevice,
            _ => preferences.WasapiDeviceId
        };
        return
        [
            new AudioSlotRoute("T1", backend, deviceId, 0, 0, 0),
            new AudioSlotRoute("T2", backend, deviceId, 0, 0, 0),
            new AudioSlotRoute("T3", backend, deviceId, 0, 0, 0),
            new AudioSlotRoute("T4", backend, deviceId, 0, 0, 0),
            new AudioSlotRoute("Pads", backend, deviceId, 0, 0, 0)
        ];
    }

    /// <summary>
    /// Drives one output device. The constructor builds the sample chain, and Open creates the
    /// player for the backend and must run before Play.
    /// </summary>
    private sealed class Bus : IDisposable
    {
        private readonly string _backend;
        private readonly string? _deviceId;
        private readonly int _sampleRate;
        private readonly int _bufferMs;
        private readonly int _asioBufferSamples;
        private readonly int _channels;
        private readonly IReadOnlyList<(ISampleProvider provider, int offset)> _inputs;
        private readonly VolumeSampleProvider _volume;
        private IWavePlayer? _player;
        private MMDevice? _device;
        public string DisplayName { get; }
        public AsioOut? Asio { get; private set; }
        public AsioDevice? AsioDevice { get; private set; }
        public SpectrumSampleProvider? Spectrum { get; }
        public void ShowControlPanel() { if (AsioDevice is not null) AsioDevice.ShowControlPanel(); else Asio?.ShowControlPanel(); }

        public Bus(string backend, string? deviceId, int sampleRate, int bufferMs, int asioBufferSamples, int channels, IReadOnlyList<(ISampleProvider provider, int offset)> inputs, string displayName)
        {
            _backend = backend; _deviceId = deviceId; _sampleRate = sampleRate; _bufferMs = bufferMs; _asioBufferSamples = asioBufferSamples; _channels = channels; _inputs = inputs; DisplayName = displayName;
            var format = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
            ISampleProvider provider;
            // Plain stereo with no offsets uses NAudio's mixer; any other layout needs channel
            // placement. ReadFully makes the mixer return full, silence-padded buffers even when
            // no input has data.
            if (channels == 2 && inputs.All(input => input.offset == 0))
            {
                var mixer = new MixingSampleProvider(format) { ReadFully = true };
                foreach (var input in inputs) mixer.AddMixerInput(input.provider);
                provider = mixer;
            }
            else provider = new ChannelBusSampleProvider(format, inputs);
            _volume = new VolumeSampleProvider(provider) { Volume = .8f };
            // The spectrum taps the signal after the volume stage. It is only built for stereo,
            // where it is the end of the playback chain, so it sees what the device plays.
            Spectrum = channels == 2 ? new SpectrumSampleProvider(_volume) : null;
        }

        public void Open(MMDeviceEnumerator enumerator, List<MMDevice> devices, RoutedAudioEngine owner)
        {
            // Backend names compare case-insensitively; anything other than ASIO or MME, including
            // WASAPI_EXCLUSIVE, takes the WASAPI path.
            switch (_backend.ToUpperInvariant())
            {
                case "ASIO":
                    if (string.IsNullOrWhiteSpace(_deviceId)) throw new InvalidOperationException("ASIO route has no driver.");
                    Asio = new AsioOut(_deviceId);
                    _player = Asio;
                    break;
                case "MME":
                    // A device id that is not a number falls back to -1, the WaveOut default
                    // mapper; the buffer length is clamped to 30..1000 ms and spread over three
                    // buffers.
                    _player = new WaveOut { DeviceNumber = int.TryParse(_deviceId, out var number) ? number : -1, NumberOfBuffers = 3, BufferMilliseconds = Math.Clamp(_bufferMs, 30, 1000) };
                    break;
                default:
                    // No id means the default multimedia render endpoint. The endpoint is also
                    // added to the engine's list so DisposeBuses releases it.
                    _device = string.IsNullOrWhiteSpace(_deviceId) ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia) : enumerator.GetDevice(_deviceId);
                    devices.Add(_device);
                    // Exclusive mode is used only for WASAPI_EXCLUSIVE; playback is event-driven,
                    // with latency clamped to 20..1000 ms.
                    _player = new WasapiOut(_device, _backend.Equals("WASAPI_EXCLUSIVE", StringComparison.OrdinalIgnoreCase) ? AudioClientShareMode.Exclusive : AudioClientShareMode.Shared, true, Math.Clamp(_bufferMs, 20, 1000));
                    break;
            }
            // When the spectrum stage exists, the player must pull through it, or it never sees
            // any samples.
            _player.Init(((ISampleProvider?)Spectrum ?? _volume).ToWaveProvider());
        }

        public void SetVolume(float volume) => _volume.Volume = volume;
        public void Play() => _player?.Play();
        public void Stop() => _player?.Stop();
        public void Dispose() { _player?.Dispose(); _device?.Dispose(); }
    }
}

/// <summary>
/// Sums stereo inputs into a wider interleaved bus, placing each input at its own channel offset.
/// </summary>
internal sealed class ChannelBusSampleProvider : ISampleProvider
{
    private readonly IReadOnlyList<(ISampleProvider provider, int offset)> _inputs;
    /// <summary>
    /// Scratch buffer reused across reads; it grows to two samples per frame when needed and never
    /// shrinks.
    /// </summary>
    private float[] _temp = new float[4096];
    public ChannelBusSampleProvider(WaveFormat format, IReadOnlyList<(ISampleProvider provider, int offset)> inputs) { WaveFormat = format; _inputs = inputs; }
    public WaveFormat WaveFormat { get; }
    public int Read(Span<float> buffer)
    {
        // Cleared first because inputs are added onto it; channels that no input covers stay
        // silent.
        buffer.Clear();
        var channels = WaveFormat.Channels;
        // Trailing samples that do not fill a whole frame stay zero.
        var frames = buffer.Length / channels;
        if (frames <= 0) return 0;
        var required = frames * 2;
        if (_temp.Length < required) _temp = new float[required];
        var temp = _temp;
        foreach (var input in _inputs)
        {
            // Each input is read as interleaved stereo, two samples per bus frame.
            var count = input.provider.Read(temp.AsSpan(0, required));
            // A short read fills only the frames it returned, and the rest of that input
            // contributes nothing.
            var valid = Math.Min(frames, count / 2);
            for (var i = 0; i < valid; i++)
            {
                // Example: with 4 channels and offset 2, frame 3's left sample lands at index 14
                // and its right at 15.
                var target = i * channels + input.offset;
                buffer[target] += temp[i * 2];
                if (input.offset + 1 < channels) buffer[target + 1] += temp[i * 2 + 1];
            }
        }
        // Always reports a full buffer, even if every input ran dry, so the player keeps going on
        // silence.
        return buffer.Length;
    }
    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
}
