using System.Runtime.CompilerServices;

namespace Llamp.Tests;

/// <summary>Temporary files for the tests, and %AppData% pointed at a temporary folder.</summary>
internal static class TestFiles
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "llamp-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void RedirectAppData()
    {
        // ApplicationData is $XDG_CONFIG_HOME on Linux (empty while the folder is missing); set
        // before any logger reads it.
        string config = Directory.CreateDirectory(Path.Combine(Root, "config")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
    }

    /// <summary>Writes a 32-bit float WAV of <paramref name="frames"/> frames, every channel the same.</summary>
    public static string WriteWav(string name, int rate, int channels, int frames, Func<int, float> sample)
    {
        string path = Path.Combine(Root, name);
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, channels));
        for (int f = 0; f < frames; f++)
            for (int c = 0; c < channels; c++)
                writer.WriteSample(sample(f));
        return path;
    }

    public static float Sine(long frame, double hz, int rate, float amplitude)
        => amplitude * (float)Math.Sin(2 * Math.PI * hz * frame / rate);
}

/// <summary>An endless source: a burst of a constant value, then silence, or a sine wave.</summary>
internal sealed class SignalSource : ISampleProvider
{
    private readonly Func<long, float> _sample;
    private long _frame;

    public SignalSource(int rate, int channels, Func<long, float> sample)
    {
        _sample = sample;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, channels);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        int frames = count / WaveFormat.Channels;
        for (int f = 0; f < frames; f++, _frame++)
            for (int c = 0; c < WaveFormat.Channels; c++)
                buffer[offset + f * WaveFormat.Channels + c] = _sample(_frame);
        return frames * WaveFormat.Channels;
    }
}
