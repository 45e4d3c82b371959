using NAudio.Wave;

namespace Llamp.Audio;

/// <summary>
/// Zero-latency analysis tap between any decoder and the time-stretch provider:
/// tracks the window RMS (sqrt of mean of x²) and window peak. Placed after the
/// stretcher it also measures the warped, finally-audible waveform.
/// </summary>
internal sealed class RmsPeakMeter : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _windowSamples;
    private int _count;        // process thread only
    private double _sumSq;
    private float _peak;
    private volatile float _rmsHeld;
    private volatile float _peakHeld;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public RmsPeakMeter(ISampleProvider source, int windowSamples)
    {
        _source = source;
        _windowSamples = windowSamples;
    }

    /// <summary>
    /// Read and reset are two separate steps, so a window published between them can be lost.
    /// </summary>
    public float TakeRms() { var v = _rmsHeld; _rmsHeld = 0; return v; }
    public float TakePeak() { var v = _peakHeld; _peakHeld = 0; return v; }

    public int Read(float[] buffer, int offset, int count)
    {
        int n = _source.Read(buffer, offset, count);
        for (int i = 0; i < n; i++)
        {
            float s = buffer[offset + i];
            float a = s < 0 ? -s : s;
            _sumSq += (double)s * s;
            if (a > _peak) _peak = a;
            // Each window holds exactly _windowSamples samples across Read calls; a window cut
            // short at the end of a read is carried into the next read rather than dropped.
            if (++_count >= _windowSamples)
            {
                float rms = MathF.Sqrt((float)(_sumSq / _windowSamples));
                // The held values keep the highest window seen until Take zeroes them, so a slow
                // poller still sees short bursts. For example, window RMS readings of 0.2 and then
                // 0.5 give 0.5.
                if (rms > _rmsHeld) _rmsHeld = rms;
                if (_peak > _peakHeld) _peakHeld = _peak;
                _sumSq = 0;
                _peak = 0;
                _count = 0;
            }
        }
        return n;
    }
}
