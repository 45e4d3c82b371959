using System;
using NAudio.Wave;

namespace Llamp.Audio;

/// <summary>
/// Transparent ISampleProvider tap for the spectrum analyser. Audio passes
/// through unmodified; the tap only copies each read into the analyser's
/// ring (allocation-free on the audio thread).
/// </summary>
internal sealed class SpectrumTapSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly SpectrumAnalyzer _analyzer;
    private readonly int _channels;

    public SpectrumTapSampleProvider(ISampleProvider source, SpectrumAnalyzer analyzer)
    {
        _source = source;
        _analyzer = analyzer;
        // Treats a zero channel count as mono so Write never divides by zero.
        _channels = Math.Max(1, source.WaveFormat.Channels);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        // Only the samples actually read are copied, so a short read never feeds stale buffer
        // contents.
        var read = _source.Read(buffer, offset, count);
        if (read > 0)
            _analyzer.Write(buffer, offset, read, _channels);
        return read;
    }
}
