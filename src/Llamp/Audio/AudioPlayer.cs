using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Llamp.Audio;

/// <summary>
/// The playback engine: one track at a time through the production chain
/// reader → EQ → RMS/peak meter → varispeed → volume → limiter → spectrum tap → underrun monitor →
/// output device. Each Load (and each Seek) builds a fresh chain and device, so the settings that
/// outlive a track (EQ gains, rate, volume) are kept here and handed to every new chain.
/// </summary>
public sealed class AudioPlayer : IDisposable
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly object _gate = new();
    private readonly double[] _bandGains = new double[EqualizerSampleProvider.BandCount];
    private WaveStream? _reader;
    private EqualizerSampleProvider? _eq;
    private VarispeedSampleProvider? _varispeed;
    private VolumeSampleProvider? _volume;
    private WaveOutEvent? _output;   // null until Play, and again after the track ended or stopped
    private int _generation;         // bumped whenever a device is detached
    private int _ratePercent;
    private float _gain = 1f;
    private bool _disposed;

    /// <summary>
    /// Raised once when a loaded track plays to its end, on the thread that created the player;
    /// never because of Load, Seek, Stop, Dispose or a rate change.
    /// </summary>
    public event Action? PlaybackEnded;

    public AudioPlayer() => Spectrum.Start();

    /// <summary>The analyser fed by every chain's tap, for the visualiser.</summary>
    public SpectrumAnalyzer Spectrum { get; } = new();

    /// <summary>Window RMS and peak of the decoded audio (the current chain's meter).</summary>
    internal RmsPeakMeter? Meter { get; private set; }

    internal LimiterSampleProvider? Limiter { get; private set; }

    public UnderrunMonitorSampleProvider? Underruns { get; private set; }

    public string? Path { get; private set; }

    public TimeSpan TotalTime => _reader?.TotalTime ?? TimeSpan.Zero;

    public TimeSpan Position => _reader?.CurrentTime ?? TimeSpan.Zero;

    public PlaybackState State => _output?.PlaybackState ?? PlaybackState.Stopped;

    /// <summary>Opens a track, stopped at its start. Throws when the file cannot be opened.</summary>
    public void Load(string path)
    {
        CloseOutput();
        _reader?.Dispose();
        _reader = null;
        Path = null;
        _reader = AudioReaderFactory.Create(path);
        Path = path;
    }

    public void Play()
    {
        if (_reader == null) return;
        if (_output == null)
        {
            // After the end, play starts again from the top.
            if (_reader.Position >= _reader.Length) _reader.Position = 0;
            BuildChain();
        }
        _output!.Play();
    }

    public void Pause() => _output?.Pause();

    /// <summary>Stops and rewinds to the start.</summary>
    public void Stop()
    {
        CloseOutput();
        if (_reader != null) _reader.Position = 0;
    }

    /// <summary>Moves to a position; playback goes on from there if it was playing.</summary>
    public void Seek(TimeSpan position)
    {
        if (_reader == null) return;
        var state = State;
        CloseOutput();
        _reader.CurrentTime = position < TimeSpan.Zero ? TimeSpan.Zero
            : position > _reader.TotalTime ? _reader.TotalTime : position;
        if (state == PlaybackState.Playing) Play();
        else if (state == PlaybackState.Paused) { Play(); Pause(); }
    }

    /// <summary>Varispeed: -10..+10 % changes speed and pitch together; 0 is normal speed.</summary>
    public void SetRatePercent(int percent)
    {
        _ratePercent = percent;
        if (_varispeed != null) _varispeed.Rate = Rate;
    }

    /// <summary>Volume from the slider's travel (0..1), through the taper.</summary>
    public void SetVolume(double travel)
    {
        _gain = VolumeTaper.GainFromTravel(travel);
        if (_volume != null) _volume.Volume = _gain;
    }

    /// <summary>One EQ band's gain in dB; kept across loads.</summary>
    public void SetBandGain(int band, double db)
    {
        _bandGains[band] = db;
        _eq?.SetBandGain(band, db);
    }

    /// <summary>Source frames per output frame for the varispeed.</summary>
    private double Rate => 1.0 + _ratePercent / 100.0;

    private void BuildChain()
    {
        var source = _reader!.ToSampleProvider();
        var format = source.WaveFormat;
        _eq = new EqualizerSampleProvider(source);
        for (int b = 0; b < _bandGains.Length; b++) _eq.SetBandGain(b, _bandGains[b]);
        // 50 ms windows: the meter timer polls at about that pace.
        Meter = new RmsPeakMeter(_eq, Math.Max(1, format.SampleRate * format.Channels / 20));
        _varispeed = new VarispeedSampleProvider(Meter) { Rate = Rate };
        _volume = new VolumeSampleProvider(_varispeed) { Volume = _gain };
        Limiter = new LimiterSampleProvider(_volume);
        Underruns = new UnderrunMonitorSampleProvider(new SpectrumTapSampleProvider(Limiter, Spectrum));

        var output = new WaveOutEvent();
        output.PlaybackStopped += (_, _) => OnOutputStopped(output);
        output.Init(Underruns.ToWaveProvider());
        lock (_gate) _output = output;
    }

    /// <summary>
    /// Detaches the device before stopping it, so the stop it reports is not taken for the end of
    /// the track.
    /// </summary>
    private void CloseOutput()
    {
        WaveOutEvent? output;
        lock (_gate)
        {
            output = _output;
            _output = null;
            _generation++;
        }
        output?.Dispose();
    }

    private void OnOutputStopped(WaveOutEvent output)
    {
        int generation;
        lock (_gate)
        {
            // Only the device still attached ran to the end of the track by itself.
            if (_disposed || !ReferenceEquals(output, _output)) return;
            _output = null;
            generation = ++_generation;
        }
        output.Dispose();
        if (_context == null) PlaybackEnded?.Invoke();
        // A Load, Seek, Stop or Dispose that came in before the post ran supersedes the end.
        else _context.Post(_ => { if (generation == _generation && !_disposed) PlaybackEnded?.Invoke(); }, null);
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
        CloseOutput();
        _reader?.Dispose();
        _reader = null;
        Spectrum.Dispose();
    }
}
