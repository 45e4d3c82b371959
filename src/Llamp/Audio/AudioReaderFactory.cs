using NAudio.Wave;

namespace Llamp.Audio;

/// <summary>
/// Opens an audio file with the NAudio reader for its extension. Errors (a missing file, an
/// unknown or broken format) throw; the callers catch them.
/// </summary>
public static class AudioReaderFactory
{
    /// <summary>The file types offered to Explorer: the three own readers and the common Media Foundation ones.</summary>
    public static readonly string[] Extensions = { ".wav", ".mp3", ".aif", ".aiff", ".wma", ".m4a", ".aac", ".flac" };

    public static WaveStream Create(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".wav" => new WaveFileReader(path),
            ".mp3" => new Mp3FileReader(path),
            ".aif" or ".aiff" => new AiffFileReader(path),
            // Everything else goes to Media Foundation (wma, m4a, aac, flac where a codec exists).
            _ => new MediaFoundationReader(path),
        };
    }
}
