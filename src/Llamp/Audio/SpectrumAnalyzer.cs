using System;
using System.Diagnostics;
using System.Threading;
using NAudio.Dsp;

// Spectrum analysis off the audio thread: the audio thread only copies
// samples into a mono ring (allocation-free), and a dedicated below-normal
// priority thread runs the FFT every 16 ms off whatever the ring holds, so
// audio never waits on the analysis.
namespace Llamp.Audio;

/// <summary>
/// Writer and reader never lock: the audio thread owns the ring and _writePos, the analysis thread
/// owns _fft, _back and _lastAnalyzedPos, and the UI only reads _front.
/// </summary>
public sealed class SpectrumAnalyzer : IDisposable
{
    public const int FftSize = 1024;
    private const int FftSizeLog2 = 10;
    public const int BinCount = FftSize / 2;   // 512: DC up to just below Nyquist
    /// <summary>
    /// 4096 frames holds four FFT windows, so the analysis thread can fall behind by up to 3072
    /// frames before the window it reads is overwritten.
    /// </summary>
    private const int RingSize = 4096;         // power of two: masking instead of modulo
    private const int RingMask = RingSize - 1;
    private const int IntervalMs = 16;         // ~60 Hz
    private const int IdleIntervalMs = 100;    // while the signal rests at zero
    private const double SilenceMs = 250;      // audio stopped this long -> flatten to zero
    private readonly float[] _ring = new float[RingSize];
    private readonly float[] _window = new float[FftSize];
    private readonly Complex[] _fft = new Complex[FftSize];  // analysis thread only
    private float[] _front = new float[BinCount];            // finished copy, readable by the UI
    private float[] _back = new float[BinCount];             // analysis thread's own
    /// <summary>
    /// Grows without bound and is masked only when indexing, so a 64-bit count never wraps in
    /// practice.
    /// </summary>
    private long _writePos;                    // total mono frames written
    private long _lastAnalyzedPos = -1;        // analysis thread only
    private volatile float _overall;           // smoothed mean bin magnitude
    /// <summary>
    /// Fires on the analysis thread whenever fresh magnitudes have been
    /// published. The magnitudes are only valid until the next publish.
    /// </summary>
    public event Action? Updated;

    /// <summary>
    /// Broadband level of the last analysed 1024 frames —
    /// attack-instant, slow-release.
    /// </summary>
    public float OverallMagnitude => _overall;

    private volatile bool _running;
    private Thread? _thread;
    /// <summary>
    /// Stamped by Start and by each new frame; the silence timer counts from here.
    /// </summary>
    private long _lastChangeStamp;             // Stopwatch ticks at the last ring advance
    private bool _zeroed;            // analysis thread only

    /// <summary>
    /// The Hann window is computed once.
    /// </summary>
    public SpectrumAnalyzer()
    {
        // HannWindow runs once here, so each frame only multiplies.
        for (var i = 0; i < FftSize; i++)
            _window[i] = (float)FastFourierTransform.HannWindow(i, FftSize);
    }

    public void Start()
    {
        // A second Start while running would otherwise launch a second analysis thread on the same
        // buffers.
        if (_running)
            return;
        _running = true;
        _lastChangeStamp = Stopwatch.GetTimestamp();
        _thread = new Thread(AnalysisLoop)
        {
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
            Name = "LlampSpectrum"
        };
        _thread.Start();
    }

    /// <summary>
    /// Copies the latest published magnitudes (BinCount bins) into dest.
    /// </summary>
    public void CopyMagnitudes(float[] dest)
    {
        Array.Copy(_front, dest, BinCount);
    }

    /// <summary>
    /// Called on the AUDIO thread with the float PCM about to be consumed.
    /// Mixes it down to mono into the ring — no analysis here: the analysis
    /// thread catches up off whatever the ring currently holds.
    /// </summary>
    public void Write(float[] buffer, int offset, int count, int channels)
    {
        if (count <= 0)
            return;
        var pos = _writePos;
        if (channels <= 1)
        {
            for (var i = 0; i < count; i++)
                _ring[(int)((pos + i) & RingMask)] = buffer[offset + i];
            pos += count;
        }
        else
        {
            // Integer division drops a trailing partial frame; count 7 with 2 channels writes 3
            // frames.
            var frames = count / channels;
            var j = offset;
            var invChannels = 1f / channels;
            for (var i = 0; i < frames; i++)
            {
                var mono = 0f;
                for (var c = 0; c < channels; c++)
                    mono += buffer[j++];
                _ring[(int)(pos & RingMask)] = mono * invChannels;
                pos++;
            }
        }

        // Publishing the position last means a reader that sees it also sees every ring write
        // before it.
        Volatile.Write(ref _writePos, pos);  // release: ring writes visible to the analysis thread
    }

    private void AnalysisLoop()
    {
        while (_running)
        {
            var w = Volatile.Read(in _writePos);
            if (w != _lastAnalyzedPos)
            {
                // Only the position is compared, so a paused stream counts as silence even if the
                // ring still holds music.
                _lastAnalyzedPos = w;
                _lastChangeStamp = Stopwatch.GetTimestamp();
                _zeroed = false;
                ComputeFrame(w);  // publishes before Updated fires
                Updated?.Invoke();
                // Caps analysis at about 60 frames per second however often the audio thread
                // writes.
                Thread.Sleep(IntervalMs);
                continue;
            }
            // No new frames.  After SilenceMs, flatten to zero so the
            // display settles instead of holding the last music bins.
            var silence = (Stopwatch.GetTimestamp() - _lastChangeStamp)
                          * 1000.0 / Stopwatch.Frequency;
            // _zeroed makes the flatten happen once per pause, not every 100 ms poll.
            if (silence >= SilenceMs && !_zeroed)
            {
                Array.Clear(_back, 0, BinCount);
                Publish();
                // Cleared outright rather than released, so the level reads exactly zero at once.
                _overall = 0f;
                _zeroed = true;
                Updated?.Invoke();
            }

            Thread.Sleep(_zeroed ? IdleIntervalMs : IntervalMs);
        }
    }

    /// <summary>
    /// One Hann-windowed FFT over the newest 1024 frames.  Overall level is
    /// the mean magnitude over all 512 bins and slews by
    /// attack-instant/slow-release.
    /// </summary>
    private void ComputeFrame(long w)
    {
        // Before 1024 frames exist, start is negative; masking wraps it onto the still-zero tail
        // of the ring, so the first frames read as silence.
        var start = w - FftSize;
        for (var i = 0; i < FftSize; i++)
        {
            var s = _ring[(int)((start + i) & RingMask)];
            _fft[i].X = s * _window[i];
            _fft[i].Y = 0;
        }

        FastFourierTransform.FFT(true, FftSizeLog2, _fft);
        var sumMag = 0.0;
        for (var i = 0; i < BinCount; i++)
        {
            var re = _fft[i].X;
            var im = _fft[i].Y;
            var m = MathF.Sqrt((re * re) + (im * im));
            _back[i] = m;
            // The level is a mean magnitude, not a mean square.
            sumMag += m;
        }

        Publish();
        var overall = (float)(sumMag / BinCount);
        var prev = _overall;
        // Rising levels are taken at once; falling ones move 15% toward the new value per frame,
        // e.g. 1.0 then 0 gives 0.85, 0.72, 0.61.
        _overall = overall > prev ? overall : (prev * 0.85f) + (overall * 0.15f);
    }

    /// <summary>Swaps the buffers so the UI thread never reads a half-written frame.</summary>
    private void Publish()
    {
        (_front, _back) = (_back, _front);
    }

    public void Dispose()
    {
        _running = false;
        try
        {
            // Waits at most 250 ms; the thread is a background thread, so a late exit does not
            // hold up process shutdown.
            _thread?.Join(250);
        }
        catch
        {
        }

        _thread = null;
    }
}
