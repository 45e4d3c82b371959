using System.Diagnostics;
using System.Threading;
using NAudio.Wave;

namespace Llamp.Audio;

/// <summary>
/// Offline whole-track sample-peak scan: decodes on a background thread with a
/// fresh reader (never touching the playing file) and reports the running peak
/// on a ~150ms cadence plus a final result. Lowest thread priority so a scan
/// can never starve the real-time audio engine. Progress fires on the scan
/// thread — subscribers must marshal to their own context themselves.
/// </summary>
public sealed class SongPeakScanner : IDisposable
{
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;

    /// <summary>path, running peak (0..1), done</summary>
    public event Action<string, float, bool>? Progress;

    public void Scan(string path)
    {
        // The previous scan's token is cancelled before the new one is stored, so at most one scan
        // reports progress.
        Cancel();
        var cts = new CancellationTokenSource();
        lock (_gate) _cts = cts;
        var t = new Thread(() => Run(path, cts.Token))
        {
            IsBackground = true,
            Priority = ThreadPriority.Lowest,
            Name = "LlampPeakScan"
        };
        t.Start();
    }

    public void Cancel()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = null;
        }
    }

    private void Run(string path, CancellationToken token)
    {
        float peak = 0f;
        try
        {
            using var reader = AudioReaderFactory.Create(path);
            var source = reader.ToSampleProvider();
            // For example, 2 channels at 44100 Hz gives 22050 interleaved samples, which is a
            // quarter second. Math.Max guards a zero-channel format.
            int chunk = Math.Max(1, source.WaveFormat.Channels) * source.WaveFormat.SampleRate / 4; // ~0.25s
            var buf = new float[Math.Max(1, chunk)];
            DateTime lastReport = DateTime.MinValue;

            while (!token.IsCancellationRequested)
            {
                long t0 = Stopwatch.GetTimestamp();
                int n = source.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                for (int i = 0; i < n; i++)
                {
                    float a = Math.Abs(buf[i]);
                    if (a > peak) peak = a;
                }
                var now = DateTime.UtcNow;
                // Progress is throttled by wall-clock time and not by chunk count, so the report
                // rate stays near 150 ms whatever the decoding speed.
                if ((now - lastReport).TotalMilliseconds >= 150)
                {
                    lastReport = now;
                    Progress?.Invoke(path, peak, false);
                }
                // Duty-cycle yield so we never burn a core on big archives.
                double work = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                // Sleeps twice the time the chunk took, clamped to 3–30 ms, so the scan uses about
                // a third of a core at most.
                Thread.Sleep((int)Math.Clamp(work * 2, 3, 30));
            }

            // A cancelled scan never reports done, so a superseded path cannot overwrite a newer
            // scan's result.
            if (!token.IsCancellationRequested)
                Progress?.Invoke(path, peak, true);
        }
        catch
        {
            // A decode failure is still reported as done, carrying the peak reached so far.
            if (!token.IsCancellationRequested)
                Progress?.Invoke(path, peak, true); // done with whatever we got
        }
    }

    public void Dispose() => Cancel();
}
