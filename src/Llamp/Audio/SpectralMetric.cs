/*
 * Byte-backed enum naming two spectral metrics, Rms and Peak.
 */
namespace Llamp.Audio;

public enum SpectralMetric : byte
{
    Rms = 0,
    Peak = 1
}
