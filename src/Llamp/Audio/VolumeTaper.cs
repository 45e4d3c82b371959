using System;

namespace Llamp.Audio;

/// <summary>
/// Volume gain law: gain = travel^1.5, where travel is the plain slider
/// position (0..1), clamped to 0..1 — 50% plays at 0.5^1.5 = 0.354 gain.
/// </summary>
public static class VolumeTaper
{
    private const double Exponent = 1.5;

    public static float GainFromTravel(double travel)
    {
        // Values at or beyond the ends are clamped here, so NaN passes to Math.Pow and yields NaN.
        if (travel <= 0) return 0f;
        if (travel >= 1) return 1f;
        return (float)Math.Pow(travel, Exponent);
    }
}
