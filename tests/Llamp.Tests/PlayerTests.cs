/*
 * Plays generated WAV files through AudioPlayer on the WaveOutEvent from stubs, which reads its
 * source at the pace of real time on its own thread and raises PlaybackStopped when a read returns
 * 0. The tests therefore wait on the wall clock: one plays a short track to its end and expects a
 * single PlaybackEnded, the other churns loads, plays, rate changes and seeks, then stops and
 * expects none.
 */
using Llamp.Audio;

namespace Llamp.Tests;

/// <summary>The player on the stand-in device (stubs/WaveOutEvent.cs), which plays in real time.</summary>
public class PlayerTests
{
    [Fact]
    public void ShortTrack_PlayedToItsEnd_RaisesPlaybackEndedOnce()
    {
        // 13230 frames at 44.1 kHz is 0.3 s of audio.
        string path = TestFiles.WriteWav("short.wav", 44100, 2, 13230, f => TestFiles.Sine(f, 440, 44100, 0.5f));
        using var player = new AudioPlayer();
        int ended = 0;
        // The event can come from the playback thread, so the count is raised with Interlocked and
        // read with Volatile.
        player.PlaybackEnded += () => Interlocked.Increment(ref ended);
        player.Load(path);
        player.SetRatePercent(5);
        player.Play();
        Assert.Equal(PlaybackState.Playing, player.State);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (Volatile.Read(ref ended) == 0 && DateTime.UtcNow < deadline) Thread.Sleep(20);
        // The extra wait gives a second, unwanted PlaybackEnded time to arrive before the count is
        // checked.
        Thread.Sleep(300);
        Assert.Equal(1, ended);
        Assert.Equal(PlaybackState.Stopped, player.State);
    }

    [Fact]
    public void RapidLoadPlaySeekRate_ThenStop_RaisesNoEnd()
    {
        // The --audio-stress loop, shortened: nothing here plays a track to its end.
        string a = TestFiles.WriteWav("a.wav", 44100, 2, 44100 * 3, f => TestFiles.Sine(f, 440, 44100, 0.5f));
        string b = TestFiles.WriteWav("b.wav", 22050, 1, 22050 * 3, f => TestFiles.Sine(f, 220, 22050, 0.5f));
        using var player = new AudioPlayer();
        int ended = 0;
        player.PlaybackEnded += () => Interlocked.Increment(ref ended);
        var rnd = new Random(20260602);
        for (int i = 0; i < 40; i++)
        {
            // The two files differ in rate and channel count, so each Load changes the format.
            player.Load(i % 2 == 0 ? a : b);
            player.Play();
            if (i % 3 == 0) player.SetRatePercent(rnd.Next(-10, 11));
            // Waits of 3 to 34 ms and seeks within the first 2 s keep every 3 s track from
            // reaching its end.
            Thread.Sleep(rnd.Next(3, 35));
            if (i % 4 == 0) player.Seek(TimeSpan.FromSeconds(rnd.NextDouble() * 2));
        }
        player.Stop();
        // The wait before Dispose lets a late end event be counted.
        Thread.Sleep(250);
        player.Dispose();
        Assert.Equal(0, ended);
    }
}
