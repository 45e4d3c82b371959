using System.Threading;
using NAudio.Wave;

namespace Llamp.Audio;

/// <summary>
/// Brick-wall peak limiter at 0 dBFS: instant attack, so no output sample exceeds 1.0, and a
/// linear release that brings the gain back to exactly 1 (no reduction) once the peak has passed.
/// All channels share one gain, so the stereo image stays put.
/// </summary>
public sealed class LimiterSampleProvider : ISampleProvider
{
    private const double Ceiling = 1.0;
    private const double ReleaseSeconds = 0.2;   // time to recover from full reduction to none

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly double _releaseStep;        // gain regained per frame
    private double _gain = 1.0;                  // audio thread only
    private int _engaged;

    public LimiterSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = Math.Max(1, source.WaveFormat.Channels);
        _releaseStep = 1.0 / (ReleaseSeconds * source.WaveFormat.SampleRate);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>True when gain reduction was applied in any read since the last call; resets.</summary>
    public bool TakeEngaged() => Interlocked.Exchange(ref _engaged, 0) != 0;

    public int Read(float[] buffer, int offset, int count)
    {
        int n = _source.Read(buffer, offset, count);
        bool engaged = false;
        for (int f = offset; f + _channels <= offset + n; f += _channels)
        {
            double peak = 0;
            for (int c = 0; c < _channels; c++)
                peak = Math.Max(peak, Math.Abs(buffer[f + c]));

            double target = peak > Ceiling ? Ceiling / peak : 1.0;
            _gain = target < _gain ? target : Math.Min(target, _gain + _releaseStep);
            if (_gain >= 1.0) continue;

            engaged = true;
            for (int c = 0; c < _channels; c++)
                buffer[f + c] = (float)Math.Clamp(buffer[f + c] * _gain, -Ceiling, Ceiling);
        }
        if (engaged) Interlocked.Exchange(ref _engaged, 1);
        return n;
    }
}
