// STAND-IN, not the real thing: replaces NAudio's ASIO types (AsioOut, AsioDevice,
// AsioDriverCapability, AsioChannelInfo) with the members that EventPlayerDesktop.Audio.Windows
// calls. ASIO drivers are Windows device drivers and none exist on these machines, so this offers
// one stand-in driver. Once playing, it pulls the engine's output on its own thread at real-time
// pace, buffer by buffer, and discards it: no sound, but the mixer, meters and spectrum run.
using System.Diagnostics;
using NAudio.Wave.Asio;

namespace NAudio.Wave
{
    public sealed class AsioOut : IWavePlayer
    {
        private readonly AsioDevice _device;
        private IWaveProvider? _source;
        private Thread? _thread;
        private volatile bool _running;

        public AsioOut(string driverName) => _device = AsioDevice.Open(driverName);

        public static string[] GetDriverNames() => [AsioDevice.StandInDriverName];

        public int DriverOutputChannelCount => _device.Capabilities.NbOutputChannels;
        public float Volume { get; set; } = 1f;
        public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;
        public WaveFormat OutputWaveFormat => _source?.WaveFormat ?? new WaveFormat(48000, 24, 2);
        public event EventHandler<StoppedEventArgs>? PlaybackStopped;

        public bool IsSampleRateSupported(int sampleRate) => _device.IsSampleRateSupported(sampleRate);

        public void Init(IWaveProvider waveProvider)
        {
            if (!IsSampleRateSupported(waveProvider.WaveFormat.SampleRate))
                throw new ArgumentException($"Sample rate {waveProvider.WaveFormat.SampleRate} is not supported.");
            _source = waveProvider;
        }

        public void Play()
        {
            if (_source is null) throw new InvalidOperationException("Init must be called before Play.");
            PlaybackState = PlaybackState.Playing;
            if (_running) return;
            _running = true;
            _thread = new Thread(Pump) { IsBackground = true, Name = "Stand-in ASIO" };
            _thread.Start();
        }

        public void Pause() => PlaybackState = PlaybackState.Paused;

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
            _thread = null;
            PlaybackState = PlaybackState.Stopped;
            PlaybackStopped?.Invoke(this, new StoppedEventArgs());
        }

        /// <summary>The stand-in driver has no settings window of its own.</summary>
        public void ShowControlPanel() => _device.ShowControlPanel();

        public void Dispose()
        {
            Stop();
            _device.Dispose();
        }

        private void Pump()
        {
            var format = _source!.WaveFormat;
            var frames = _device.Capabilities.BufferPreferredSize;
            var buffer = new byte[frames * format.BlockAlign];
            var period = TimeSpan.FromSeconds((double)frames / format.SampleRate);
            var clock = Stopwatch.StartNew();
            var due = TimeSpan.Zero;
            try
            {
                while (_running)
                {
                    if (PlaybackState == PlaybackState.Playing)
                        _source.Read(buffer);
                    due += period;
                    var wait = due - clock.Elapsed;
                    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                    else if (wait < TimeSpan.FromMilliseconds(-200)) due = clock.Elapsed; // fell behind: resync
                }
            }
            catch (Exception ex)
            {
                _running = false;
                PlaybackState = PlaybackState.Stopped;
                PlaybackStopped?.Invoke(this, new StoppedEventArgs(ex));
            }
        }
    }
}

namespace NAudio.Wave.Asio
{
    public struct AsioChannelInfo
    {
        public int channel;
        public string name;
    }

    public sealed class AsioDriverCapability
    {
        public int NbInputChannels;
        public int NbOutputChannels;
        public int InputLatency;
        public int OutputLatency;
        public int BufferMinSize;
        public int BufferMaxSize;
        public int BufferPreferredSize;
        public double SampleRate;
        public AsioChannelInfo[] OutputChannelInfos = [];
    }

    /// <summary>The stand-in driver: eight outputs, no inputs, the common rates up to 96 kHz.</summary>
    public sealed class AsioDevice : IDisposable
    {
        public const string StandInDriverName = "Stand-in ASIO Driver";
        private static readonly int[] SupportedRates = [44100, 48000, 88200, 96000];

        private AsioDevice()
        {
            Capabilities = new AsioDriverCapability
            {
                NbOutputChannels = 8,
                BufferMinSize = 64,
                BufferMaxSize = 2048,
                BufferPreferredSize = 512,
                OutputLatency = 512,
                SampleRate = 48000,
                OutputChannelInfos = Enumerable.Range(0, 8).Select(i => new AsioChannelInfo { channel = i, name = $"Out {i + 1}" }).ToArray(),
            };
        }

        public AsioDriverCapability Capabilities { get; }

        public static AsioDevice Open(string driverName)
            => string.Equals(driverName, StandInDriverName, StringComparison.OrdinalIgnoreCase)
                ? new AsioDevice()
                : throw new InvalidOperationException($"ASIO driver '{driverName}' is not installed.");

        public bool IsSampleRateSupported(int sampleRate) => SupportedRates.Contains(sampleRate);

        public void ShowControlPanel() => Trace.WriteLine($"[{StandInDriverName}] control panel requested; the stand-in has no settings window.");

        public void Dispose() { }
    }
}
