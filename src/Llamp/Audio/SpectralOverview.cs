namespace Llamp.Audio;

/// <summary>
/// Low-res overview: packed 3-band log-spectrum buckets + a scalar
/// metric per bucket. One immutable value per file.
/// </summary>
public sealed class SpectralOverview
{
    /// <summary>Value bands per bucket: bass, mid, treble.</summary>
    public const int Bands = 3;

    public const int DefaultBucketsPerSecond = 50;

    /// <summary>Packed 0..255: Bands value bytes, then one metric byte, per bucket.</summary>
    public byte[] Data { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// Each bucket in Data takes Bands + 1 bytes: three band values, then one metric byte. For
    /// example, 50 buckets take 200 bytes.
    /// </summary>
    public int BucketsPerSecond { get; init; }
    public SpectralMetric Metric { get; init; }
    public int BucketCount { get; init; }
}

/// <summary>Background progress from an analyzer worker: total and filled
/// bucket counts, the raw band values of this update, and whether it is the
/// first update.</summary>
public readonly record struct SpectralProgress(
    int TotalBuckets,
    int FilledBuckets,
    float[] NewBandsRaw,
    bool First);
