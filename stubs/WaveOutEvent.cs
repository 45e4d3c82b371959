// Stand-in for NAudio.WinMM's WaveOutEvent (the sound device, which calls winmm.dll) for the tests on Linux: it pulls audio from its source at the pace of real time on its own thread and throws the samples away.
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave;

public class WaveOutEvent : IDisposable
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private IWaveProvider? _source;
    private volatile PlaybackState _state = PlaybackState.Stopped;

    /// <summary>Raised when the source ends or the device is stopped, like the device does.</summary>
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public PlaybackState PlaybackState => _state;

    public void Init(IWaveProvider source) => _source = source;

    public void Play()
    {
        if (_source == null) throw new InvalidOperationException("Must call Init first");
        if (_state == PlaybackState.Stopped)
        {
            _state = PlaybackState.Playing;
            new Thread(PlaybackThread) { IsBackground = true, Name = "WaveOutEvent stand-in" }.Start();
        }
        else _state = PlaybackState.Playing;
    }

    public void Pause()
    {
        if (_state == PlaybackState.Playing) _state = PlaybackState.Paused;
    }

    public void Stop() => _state = PlaybackState.Stopped;

    public void Dispose() => Stop();

    private void PlaybackThread()
    {
        Exception? error = null;
        try
        {
            var format = _source!.WaveFormat;
            // 20 ms a buffer, in whole frames.
            int bytes = Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 50 / format.BlockAlign * format.BlockAlign);
            var buffer = new byte[bytes];
            var clock = Stopwatch.StartNew();
            double played = 0;   // seconds of audio handed to the "device"
            while (_state != PlaybackState.Stopped)
            {
                if (_state == PlaybackState.Paused)
                {
                    Thread.Sleep(10);
                    clock.Restart();
                    played = 0;
                    continue;
                }
                int n = _source.Read(buffer, 0, buffer.Length);
                if (n == 0) break;
                played += n / (double)format.AverageBytesPerSecond;
                double ahead = played - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
        }
        catch (Exception ex) { error = ex; }
        _state = PlaybackState.Stopped;
        var args = new StoppedEventArgs(error);
        if (_context == null) PlaybackStopped?.Invoke(this, args);
        else _context.Post(_ => PlaybackStopped?.Invoke(this, args), null);
    }
}
