/*
 * Tests the audio pieces one by one: decoding files, the equalizer, varispeed, limiter, volume
 * taper, RMS and peak meter, underrun monitor, peak scanner and the spectrum self-test. Most tests
 * feed a SignalSource or a WAV written by TestFiles, pull the provider's output through ReadAll or
 * a fixed-size buffer, and compare sample counts, RMS levels or exact values. Where a random
 * sequence drives the input, a fixed seed makes it repeat from run to run.
 */
using Llamp.Audio;
using NAudio.Wave.SampleProviders;

namespace Llamp.Tests;

public class AudioEngineTests
{
    /// <summary>
    /// Reads until the source returns 0 or max is reached; max is checked only before each read, so
    /// an endless source with max 44100 yields 44 reads of 1024, that is 45056 samples. With
    /// int.MaxValue it reads to the end.
    /// </summary>
    private static float[] ReadAll(ISampleProvider source, int max)
    {
        var all = new List<float>();
        var buf = new float[1024];
        int n;
        while (all.Count < max && (n = source.Read(buf, 0, buf.Length)) > 0)
            all.AddRange(buf.Take(n));
        return all.ToArray();
    }

    /// <summary>
    /// Squares are averaged as doubles; Average throws on an empty array.
    /// </summary>
    private static double Rms(float[] x) => Math.Sqrt(x.Average(v => (double)v * v));

    [Fact]
    public void DecodeTest_OpensWrittenWavToItsLength_AndMissingFileThrows()
    {
        // 4410 frames at 44100 Hz is 0.1 s, and stereo doubles it to 8820 samples.
        string path = TestFiles.WriteWav("decode.wav", 44100, 2, 4410, f => TestFiles.Sine(f, 440, 44100, 0.5f));
        using (var reader = AudioReaderFactory.Create(path))
        {
            var samples = ReadAll(reader.ToSampleProvider(), int.MaxValue);
            Assert.Equal(4410 * 2, samples.Length);
            Assert.Equal(0.1, reader.TotalTime.TotalSeconds, 3);
        }
        // ThrowsAny also accepts subclasses of IOException, such as FileNotFoundException.
        Assert.ThrowsAny<IOException>(() => AudioReaderFactory.Create(Path.Combine(TestFiles.Root, "missing.wav")));
    }

    [Fact]
    public void EqStressChain_BandSweepOverLoudSignal_StaysFiniteAndWithinFullScale()
    {
        // The production chain as RunEqStress builds it: EQ -> varispeed -> volume -> limiter.
        string path = TestFiles.WriteWav("loud.wav", 44100, 2, 44100 * 3, f => TestFiles.Sine(f, 90 + f % 7000, 44100, 0.98f));
        // The written tone's frequency is 90 + f % 7000 Hz, so it sweeps about 90 to 7089 Hz and
        // repeats, at 0.98 of full scale.
        using var reader = AudioReaderFactory.Create(path);
        var eq = new EqualizerSampleProvider(reader.ToSampleProvider());
        // Rate and Volume are 1.0, so only the equalizer and the limiter change the level.
        var lim = new LimiterSampleProvider(new VolumeSampleProvider(new VarispeedSampleProvider(eq) { Rate = 1.0 }) { Volume = 1.0f });
        var rnd = new Random(42);
        // 8820 samples is 100 ms of stereo at 44.1 kHz.
        var buf = new float[8820];
        long samples = 0;
        int engaged = 0, n;
        for (int i = 0; (n = lim.Read(buf, 0, buf.Length)) > 0; i++)
        {
            // Every other buffer, one of the ten bands gets a random gain from -12 up to +12 dB.
            if (i % 2 == 0) eq.SetBandGain(rnd.Next(10), rnd.NextDouble() * 24 - 12);
            for (int k = 0; k < n; k++)
            {
                Assert.True(float.IsFinite(buf[k]));
                // Even with +12 dB on a 0.98 signal, no output sample may exceed full scale.
                Assert.True(Math.Abs(buf[k]) <= 1.0f);
            }
            // The flag is taken once per buffer; at least one buffer must report that the limiter
            // acted.
            if (lim.TakeEngaged()) engaged++;
            samples += n;
        }
        Assert.Equal(44100L * 3 * 2, samples + 2);   // the varispeed drops its last frame pair
        Assert.True(engaged > 0);
    }

    [Fact]
    public void Limiter_EngagesOnBurst_AndReleasesAfterSilence()
    {
        // AssertLimiterReleases: a 64-frame burst at 4.0, then about 3 s of silence.
        var lim = new LimiterSampleProvider(new SignalSource(44100, 2, f => f < 64 ? 4.0f : 0f));
        var buf = new float[1024];
        // 1024 samples is 512 stereo frames, so the 64-frame burst, 128 samples, falls in this
        // first read.
        lim.Read(buf, 0, buf.Length);
        Assert.True(lim.TakeEngaged());
        // Every burst sample must come out exactly 1.0, so the gain applies from the burst's first
        // sample.
        Assert.All(buf.Take(128), v => Assert.Equal(1.0f, v));
        bool last = true;
        // 258 more reads of 512 frames is 132096 frames, about 2.995 s at 44.1 kHz.
        for (int i = 1; i < 259; i++)
        {
            lim.Read(buf, 0, buf.Length);
            last = lim.TakeEngaged();
        }
        // Only the flag of the last read is checked, and a take with no read in between must also
        // report false.
        Assert.False(last);
        Assert.False(lim.TakeEngaged());
    }

    [Fact]
    public void Equalizer_FlatPassesUnchanged_BoostRaisesBand_HighBandsLeftOutBelowNyquist()
    {
        Func<long, float> tone = f => TestFiles.Sine(f, 1000, 44100, 0.25f);
        var plain = ReadAll(new SignalSource(44100, 2, tone), 44100);
        var flat = new EqualizerSampleProvider(new SignalSource(44100, 2, tone));
        // Raising band 3 and setting it back to 0 dB must leave the output bit for bit equal to
        // the source.
        flat.SetBandGain(3, 6);
        flat.SetBandGain(3, 0);
        Assert.Equal(plain, ReadAll(flat, 44100));

        var boosted = new EqualizerSampleProvider(new SignalSource(44100, 2, tone));
        boosted.SetBandGain(5, 12);   // the 1 kHz band
        // +12 dB is an amplitude factor of about 3.98, so the bound of 3 leaves room for the
        // band's shape.
        Assert.True(Rms(ReadAll(boosted, 44100)) > 3 * Rms(plain));

        // At 8 kHz the 4, 8 and 16 kHz bands lie at or above Nyquist and are left out: boosting them changes nothing.
        Func<long, float> lowTone = f => TestFiles.Sine(f, 3000, 8000, 0.5f);
        var low = new EqualizerSampleProvider(new SignalSource(8000, 1, lowTone));
        for (int b = 7; b < 10; b++) low.SetBandGain(b, 12);
        Assert.Equal(ReadAll(new SignalSource(8000, 1, lowTone), 8000), ReadAll(low, 8000));
    }

    [Fact]
    public void SpectrumTest_SelfTestPasses()
    {
        var result = SpectrumSelfTest.Run();
        // The failure message names each failed check with its detail.
        Assert.True(result.Passed, string.Join("; ", result.Checks.Where(c => !c.Passed).Select(c => c.Label + ": " + c.Detail)));
    }

    [Fact]
    public void Varispeed_EndsAndChangesLengthWithRate()
    {
        int Length(double rate)
        {
            // One second of a constant 0.25 passes through Take, so the varispeed's source has an
            // end.
            var vs = new VarispeedSampleProvider(new SignalSource(44100, 2, _ => 0.25f).Take(TimeSpan.FromSeconds(1))) { Rate = rate };
            int total = ReadAll(vs, int.MaxValue).Length;
            // Once ended, a further read must still return 0.
            Assert.Equal(0, vs.Read(new float[64], 0, 64));
            return total / 2;
        }
        // At rate 1.0 up to two frames may be lost; at 1.1, 44100 / 1.1 is about 40090.9, so 40089
        // to 40091 frames pass; at 0.9 the range is 48998 to 49001.
        Assert.InRange(Length(1.0), 44098, 44100);
        Assert.InRange(Length(1.1), 44100 / 1.1 - 2, 44100 / 1.1 + 1);
        Assert.InRange(Length(0.9), 44100 / 0.9 - 2, 44100 / 0.9 + 1);
    }

    [Fact]
    public void VolumeTaper_FollowsPowerLawAndClamps()
    {
        // 0.3536 matches 0.5 raised to the power 1.5; travel below 0 and above 1 clamps to gains
        // of 0 and 1.
        Assert.Equal(0.3536f, VolumeTaper.GainFromTravel(0.5), 4);
        Assert.Equal(0f, VolumeTaper.GainFromTravel(-1));
        Assert.Equal(1f, VolumeTaper.GainFromTravel(2));
    }

    [Fact]
    public void RmsPeakMeter_HoldsLoudestWindowAcrossReads_UntilTaken()
    {
        // Windows of 100 samples: the first at 0.5, the second alternating +-0.8; read in 30-sample pieces.
        var meter = new RmsPeakMeter(new SignalSource(44100, 1, f => f < 100 ? 0.5f : (f % 2 == 0 ? 0.8f : -0.8f)), 100);
        var buf = new float[30];
        for (int i = 0; i < 4; i++) meter.Read(buf, 0, 30);   // 120 samples: one full window
        // A window of constant 0.5 has both RMS and peak 0.5.
        Assert.Equal(0.5f, meter.TakeRms(), 4);
        Assert.Equal(0.5f, meter.TakePeak(), 4);
        // A second take returns 0, so taking clears the held value.
        Assert.Equal(0f, meter.TakeRms());
        for (int i = 0; i < 3; i++) meter.Read(buf, 0, 30);   // completes the second window at sample 200
        // The alternating ±0.8 window has RMS and peak 0.8; samples 100 to 119 from the earlier
        // reads count toward it.
        Assert.Equal(0.8f, meter.TakeRms(), 4);
        Assert.Equal(0.8f, meter.TakePeak(), 4);
    }

    private sealed class SlowSource(int sleepMs) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public int Read(float[] buffer, int offset, int count)
        {
            Thread.Sleep(sleepMs);
            return count;
        }
    }

    [Fact]
    public void UnderrunMonitor_CountsFillsSlowerThanTheirAudio_AfterThePrimingFills()
    {
        // Every read sleeps 20 ms, twice the length of the audio it returns.
        var monitor = new UnderrunMonitorSampleProvider(new SlowSource(20));
        var buf = new float[960];   // 10 ms of audio, filled in 20 ms
        monitor.Read(buf, 0, buf.Length);
        monitor.Read(buf, 0, buf.Length);
        // The first two fills are priming and are not counted as slow.
        Assert.Equal(0, monitor.TakeStats().SlowFills);
        for (int i = 0; i < 3; i++) monitor.Read(buf, 0, buf.Length);
        var stats = monitor.TakeStats();
        Assert.Equal(3, stats.SlowFills);
        Assert.Equal(10, stats.WorstAudioMs, 3);
        // A 20 ms fill for 10 ms of audio gives a load near 2.
        Assert.True(stats.WorstLoad > 1);
        // Taking the stats resets them.
        Assert.Equal(0, monitor.TakeStats().SlowFills);
    }

    [Fact]
    public async Task SongPeakScanner_ReportsThePeakThenDone()
    {
        // One second of mono at 22050 Hz: all 0.1 except a single -0.75 at frame 9000, so the peak
        // reported is its magnitude.
        string path = TestFiles.WriteWav("peak.wav", 22050, 1, 22050, f => f == 9000 ? -0.75f : 0.1f);
        using var scanner = new SongPeakScanner();
        var done = new TaskCompletionSource<float>();
        // Only the final report for this path completes the task; earlier progress calls are
        // ignored.
        scanner.Progress += (p, peak, isDone) => { if (isDone && p == path) done.TrySetResult(peak); };
        scanner.Scan(path);
        Assert.Equal(0.75f, await done.Task.WaitAsync(TimeSpan.FromSeconds(10)), 4);
    }
}
