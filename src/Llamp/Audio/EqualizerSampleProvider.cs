using System.Threading;
using NAudio.Dsp;
using NAudio.Wave;

namespace Llamp.Audio;

/// <summary>
/// Ten-band graphic equalizer: one peaking filter per band and channel. Gains may be set from any
/// thread; the audio thread picks them up at the start of its next read. A band at 0 dB is
/// bypassed, so a flat EQ passes audio through unchanged.
/// </summary>
public sealed class EqualizerSampleProvider : ISampleProvider
{
    public const int BandCount = 10;

    /// <summary>Band centres in Hz, an octave apart.</summary>
    public static readonly float[] Frequencies = { 31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };

    private const float Q = 1.0f;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly int _bands;                 // bands whose centre lies below Nyquist
    private readonly BiQuadFilter?[,] _filters;  // [band, channel], null while the band is flat
    private readonly double[] _gains = new double[BandCount];
    private int _version;                        // bumped by SetBandGain
    private int _appliedVersion;                 // audio thread only

    public EqualizerSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        float nyquist = source.WaveFormat.SampleRate / 2f;
        while (_bands < BandCount && Frequencies[_bands] < nyquist) _bands++;
        _filters = new BiQuadFilter?[BandCount, _channels];
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Sets one band's gain in dB (0 = flat).</summary>
    public void SetBandGain(int band, double db)
    {
        if (band < 0 || band >= BandCount) return;
        Volatile.Write(ref _gains[band], db);
        Interlocked.Increment(ref _version);
    }

    private void ApplyGains()
    {
        int version = Volatile.Read(ref _version);
        if (version == _appliedVersion) return;
        _appliedVersion = version;
        float rate = WaveFormat.SampleRate;
        for (int b = 0; b < _bands; b++)
        {
            float db = (float)Volatile.Read(ref _gains[b]);
            for (int c = 0; c < _channels; c++)
            {
                if (db == 0) _filters[b, c] = null;
                // An existing filter keeps its state, so a gain change does not click.
                else if (_filters[b, c] is { } f) f.SetPeakingEq(rate, Frequencies[b], Q, db);
                else _filters[b, c] = BiQuadFilter.PeakingEQ(rate, Frequencies[b], Q, db);
            }
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int n = _source.Read(buffer, offset, count);
        ApplyGains();
        for (int b = 0; b < _bands; b++)
        {
            for (int c = 0; c < _channels; c++)
            {
                var f = _filters[b, c];
                if (f == null) continue;
                for (int i = offset + c; i < offset + n; i += _channels)
                    buffer[i] = f.Transform(buffer[i]);
            }
        }
        return n;
    }
}
