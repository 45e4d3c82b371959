/*
 * Runs the spectrum pipeline checks in-process and returns a Result holding one Check per test.
 * First a stereo sine is read once through a SpectrumTapSampleProvider and once directly, and the
 * two buffers are compared sample for sample. Then the same SpectrumAnalyzer, whose ring the tap
 * has already written into, is started and fed silence, a tone, and silence again in 10 ms bursts.
 * OverallMagnitude and the published bins are sampled after each phase. Each phase catches its own
 * exceptions as a failing Check, and the finally block disposes the analyzer whatever happens.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NAudio.Wave;
using Serilog;

namespace Llamp.Audio;

/// <summary>
/// In-app verification of the spectrum pipeline, without audio hardware:
/// the tap passes audio through UNCHANGED (compared sample for sample), the
/// analyser sees SILENCE as silence, detects a TEST TONE at the exact
/// expected bin, and decays to SILENCE when the tone stops.
/// </summary>
public static class SpectrumSelfTest
{
    public sealed record Check(string Label, bool Passed, string Detail);

    public sealed record Result(bool Passed, IReadOnlyList<Check> Checks);

    /// <summary>Pure sine source — the analyser's known-good input.</summary>
    private sealed class SineProvider : ISampleProvider
    {
        private readonly int _ch;
        private readonly float _freq;
        /// <summary>
        /// Running frame counter: it keeps the sine phase continuous across Read calls, and two
        /// instances built with equal arguments produce identical samples.
        /// </summary>
        private long _n;
        public SineProvider(int sampleRate, int channels, float freq)
        {
            _ch = channels;
            _freq = freq;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        }
        public WaveFormat WaveFormat { get; }
        public int Read(float[] buffer, int offset, int count)
        {
            // Only whole frames are written: a count of 8191 in stereo gives 4095 frames and a
            // return of 8190.
            var frames = count / _ch;
            var o = offset;
            for (var i = 0; i < frames; i++)
            {
                var t = MathF.Tau * _freq * (_n++ / (float)WaveFormat.SampleRate);
                var v = MathF.Sin(t);
                for (var c = 0; c < _ch; c++)
                    buffer[o++] = v;
            }

            return frames * _ch;
        }
    }

    public static Result Run()
    {
        var checks = new List<Check>();
        var analyzer = new SpectrumAnalyzer();
        try
        {
            // ── 1. passthrough: the tap must alter NOTHING but feed the ring ──
            try
            {
                const int rate = 48000;
                const int ch = 2;
                // 48000 / 1024 = 46.875 Hz per bin and 100 × 46.875 = 4687.5, so 1024 frames hold
                // exactly 100 cycles and the energy lands on bin 100 and its Hann-window
                // neighbours.
                const float freq = 4687.5f; // bin 100 at 48k/1024 — FFT-exact
                var tapped = new SineProvider(rate, ch, freq);
                var plain = new SineProvider(rate, ch, freq);
                var tap = new SpectrumTapSampleProvider(tapped, analyzer);

                // 8192 floats are 4096 stereo frames, which the tap writes into the analyzer's
                // ring before Start is called.
                var nTap = new float[8192];
                var nPlain = new float[8192];
                var rTap = tap.Read(nTap, 0, nTap.Length);
                var rPlain = plain.Read(nPlain, 0, nPlain.Length);
                // Exact float equality can hold because both providers run the same computation
                // from a zero counter.
                var identical = rTap == rPlain;
                for (var i = 0; identical && i < rTap; i++)
                    if (nTap[i] != nPlain[i])
                        identical = false;
                checks.Add(new Check(
                    "Audio passes through unchanged",
                    identical,
                    identical ? "" : $"tap altered the buffer (read {rTap} vs {rPlain} samples)"));
            }
            catch (Exception ex)
            {
                checks.Add(new Check("Audio passes through unchanged", false,
                    $"threw {ex.GetType().Name}: {ex.Message}"));
            }

            // ── 2. analyser accuracy: silence, then a test tone at bin 100 ──
            try
            {
                analyzer.Start();
                // feed the analyser directly (bypassing the tap) in 480-frame
                // stereo bursts, 10 ms of audio each
                var burst = new float[960];

                // settle with silence
                for (var i = 0; i < 40; i++)
                {
                    // 40 bursts of 480 frames are 19200 frames, more than the 4096-frame ring, so
                    // the tone left by the passthrough check is overwritten with zeros.
                    Array.Clear(burst, 0, burst.Length);
                    analyzer.Write(burst, 0, burst.Length, 2);
                    Thread.Sleep(10);
                }

                // 100 ms lets the analysis thread catch up but stays under the analyzer's 250 ms
                // silence timeout, so the reading comes from FFTs of zeros rather than from the
                // forced clear.
                Thread.Sleep(100);
                var silent = analyzer.OverallMagnitude;

                // now a test tone at bin 100
                const int rate = 48000;
                // n carries across bursts so the tone has no phase jump at burst edges.
                var n = 0L;
                for (var i = 0; i < 50; i++)
                {
                    var o = 0;
                    for (var f = 0; f < burst.Length / 2; f++)
                    {
                        var v = MathF.Sin(MathF.Tau * 4687.5f * (n++ / (float)rate));
                        for (var c = 0; c < 2; c++)
                            burst[o++] = v;
                    }

                    analyzer.Write(burst, 0, burst.Length, 2);
                    Thread.Sleep(10);
                }

                Thread.Sleep(50);

                var tone = analyzer.OverallMagnitude;
                var mags = new float[SpectrumAnalyzer.BinCount];
                analyzer.CopyMagnitudes(mags);
                var (peakBin, peakMag) = FindPeak(mags);

                for (var i = 0; i < 40; i++)
                {
                    Array.Clear(burst, 0, burst.Length);
                    analyzer.Write(burst, 0, burst.Length, 2);
                    Thread.Sleep(10);
                }

                Thread.Sleep(100);
                var decayed = analyzer.OverallMagnitude;

                var silenceOk = silent < 0.001f;
                var toneOk = peakMag > 0.05f && Math.Abs(peakBin - 100) <= 1;
                // Decay must fall below both a fifth of the tone level and 0.001; the release
                // keeps 0.85 of the previous level per analysis pass, so about 25 passes during
                // 400 ms of bursts leave roughly 0.85^25 ≈ 0.017 of it.
                var decayOk = decayed < tone * 0.2f && decayed < 0.001f;

                checks.Add(new Check(
                    "Silence produces no false signal",
                    silenceOk,
                    silenceOk ? "" : $"overall={silent:0.000000}, expected < 0.001"));
                checks.Add(new Check(
                    "Test tone detected at the correct frequency",
                    toneOk,
                    toneOk
                        ? ""
                        : $"peak bin={peakBin} (expected 100 +/-1), peak magnitude={peakMag:0.0000} (expected > 0.05)"));
                checks.Add(new Check(
                    "Spectrum decays to zero when audio stops",
                    decayOk,
                    decayOk
                        ? ""
                        : $"overall={decayed:0.000000} after silence, expected < 0.001"));
            }
            catch (Exception ex)
            {
                // One label covers all three analyzer checks, so a throw here leaves two Checks in
                // the Result.
                checks.Add(new Check("Spectrum tracks the audio", false,
                    $"threw {ex.GetType().Name}: {ex.Message}"));
            }
        }
        finally
        {
            analyzer.Dispose();
        }

        // TrueForAll is true on an empty list, so the Count test keeps an empty result from
        // passing.
        var overall = checks.Count > 0 && checks.TrueForAll(c => c.Passed);
        return new Result(overall, checks);
    }

    /// <summary>
    /// Strict comparison keeps the lowest bin on ties; an all-zero array returns bin 0 with
    /// magnitude 0.
    /// </summary>
    private static (int bin, float mag) FindPeak(float[] mags)
    {
        var best = 0;
        var bestMag = 0f;
        for (var i = 0; i < mags.Length; i++)
            if (mags[i] > bestMag)
            {
                bestMag = mags[i];
                best = i;
            }

        return (best, bestMag);
    }
}
