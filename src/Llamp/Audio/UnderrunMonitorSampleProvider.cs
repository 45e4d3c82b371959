using System.Diagnostics;
using System.Threading;
using NAudio.Wave;

namespace Llamp.Audio;

/// <summary>
/// Transparent ISampleProvider tap that measures the audio thread's work:
/// how long each fill takes against how long its audio lasts. A fill that
/// takes longer than its audio is an underrun in the making — the sound
/// card will drain before the next fill lands. This only MEASURES and
/// reports; it never replaces missing audio with silence.
/// </summary>
public sealed class UnderrunMonitorSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly double _samplesPerSecond;
    /// <summary>
    /// Incremented interlocked, while the worst-case doubles are plain writes; TakeStats may see a
    /// worst value from a fill counted either before or after the exchange.
    /// </summary>
    private long _reads;
    private long _slowFills;
    private double _worstFillMs;
    private double _worstAudioMs;
    private double _worstLoad;

    public UnderrunMonitorSampleProvider(ISampleProvider source)
    {
        _source = source;
        // Counts interleaved samples, so read / this is seconds; 960 samples at 48 kHz stereo = 10
        // ms.
        _samplesPerSecond = source.WaveFormat.SampleRate * (double)source.WaveFormat.Channels;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        var start = Stopwatch.GetTimestamp();
        var read = _source.Read(buffer, offset, count);
        var end = Stopwatch.GetTimestamp();
        if (read > 0)
        {
            var reads = Interlocked.Increment(ref _reads);
            var fillMs = (end - start) * 1000.0 / Stopwatch.Frequency;
            var audioMs = (read / _samplesPerSecond) * 1000.0;
            // The first two fills prime the engine; a slow one there is
            // not a dropout, so they are not counted.
            if (reads > 2)
            {
                if (audioMs > 0)
                {
                    // Load is fill time over audio time; 5 ms to fill 10 ms of audio gives 0.5,
                    // and above 1.0 the fill is slower than playback.
                    var load = fillMs / audioMs;
                    if (load > _worstLoad)
                        _worstLoad = load;
                }

                if (fillMs > audioMs)
                {
                    Interlocked.Increment(ref _slowFills);
                    // Keeps the audio length of the worst fill with it, so its load can be
                    // reported.
                    if (fillMs > _worstFillMs)
                    {
                        _worstFillMs = fillMs;
                        _worstAudioMs = audioMs;
                    }
                }
            }
        }

        return read;
    }

    /// <summary>
    /// Slow fills and worst fill since the last call (count is 0 when none
    /// exceeded real time); resets the counters.
    /// </summary>
    public (long SlowFills, double WorstFillMs, double WorstAudioMs, double WorstLoad) TakeStats()
    {
        var slowFills = Interlocked.Exchange(ref _slowFills, 0);
        var worstFill = _worstFillMs;
        var worstAudio = _worstAudioMs;
        var worstLoad = _worstLoad;
        _worstFillMs = 0;
        _worstAudioMs = 0;
        _worstLoad = 0;
        return (slowFills, worstFill, worstAudio, worstLoad);
    }
}
