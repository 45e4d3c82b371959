/*
 * Tests the instance coordinator, the diagnostics and crash logs, and the About page's link
 * builders, each through its public calls only. The coordinator tests check that handoff lines
 * reach the server callback trimmed and without blanks, and that slot claims take a preferred free
 * number or return 0 once all four are held. The log tests write through each level, then read the
 * files back from the application-data folder, which TestFiles redirects to a temporary folder
 * before any test runs.
 */
using VelnoVik.Wpf.About;

namespace Llamp.Tests;

/// <summary>The slot coordinator, the logs and the About part's links.</summary>
public class AppPartsTests
{
    [Fact]
    public async Task Handoff_ServerReceivesWhatSendHandoffSends_TrimmedWithoutBlanks()
    {
        using var coordinator = new InstanceCoordinator();
        // Slots are numbered 1 to 4; a claim with no preferred number must land in that range.
        int slot = coordinator.ClaimSlot();
        Assert.InRange(slot, 1, 4);
        var received = new TaskCompletionSource<IReadOnlyList<string>>();
        // The callback can fire on another thread, so its lines go through a TaskCompletionSource;
        // TrySetResult keeps a second delivery from throwing.
        coordinator.StartHandoffServer(lines => received.TrySetResult(lines));

        // The input mixes padding spaces, an empty line and a trailing \r; the expected list below
        // keeps the sentinel first and drops the blank.
        Assert.True(InstanceCoordinator.SendHandoff(slot, new[] { InstanceCoordinator.EnqueueSentinel, "  /music/a.mp3 ", "", "/music/b.wav\r" }));
        // The five-second bound makes a lost message fail the test instead of hanging it.
        Assert.Equal(new[] { "LLAMP-ENQUEUE", "/music/a.mp3", "/music/b.wav" }, await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.True(InstanceCoordinator.IsSlotOccupied(slot));
    }

    [Fact]
    public void ClaimSlot_TakesPreferredFreeSlotFirst_AndZeroWhenOtherThreadsHoldAll()
    {
        // The preferred slot 3 is granted while every slot is free, and the using block releases
        // it so the four holders below can take all four.
        using (var first = new InstanceCoordinator())
            Assert.Equal(3, first.ClaimSlot(3));

        // Each slot held by its own thread, as by another process.
        using var release = new ManualResetEventSlim();
        var holders = new List<Thread>();
        // The main thread waits on this count until every holder has made its claim.
        using var claimed = new CountdownEvent(4);
        for (int i = 0; i < 4; i++)
        {
            var t = new Thread(() =>
            {
                var c = new InstanceCoordinator();
                c.ClaimSlot();
                claimed.Signal();
                release.Wait();
                c.Dispose();
            });
            t.Start();
            holders.Add(t);
        }
        // Fails if any holder had not claimed within five seconds.
        Assert.True(claimed.Wait(5000));
        using (var late = new InstanceCoordinator())
            Assert.Equal(0, late.ClaimSlot(2));
        // Releasing and joining lets every holder dispose its coordinator before the test ends.
        release.Set();
        holders.ForEach(t => t.Join());
    }

    [Fact]
    public void DiagnosticsLog_WritesEachLevelToItsOwnFile_AndPanicWritesSnapshot()
    {
        // Init comes before the writes, and the files are read only after Shutdown.
        DiagnosticsLog.Init();
        DiagnosticsLog.Debug("T", "debug-marker");
        DiagnosticsLog.Info("T", "info-marker");
        DiagnosticsLog.Warn("T", "warn-marker");
        DiagnosticsLog.Error("T", "error-marker");
        DiagnosticsLog.Panic("panic-note");
        DiagnosticsLog.Shutdown();

        string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LLamp", "logs");
        // Debug output goes to a folder of files rather than one file, so every file in it is read
        // and joined.
        string debug = string.Concat(Directory.GetFiles(Path.Combine(logs, "debug")).Select(File.ReadAllText));
        string info = File.ReadAllText(Path.Combine(logs, "llamp-info.log"));
        string warn = File.ReadAllText(Path.Combine(logs, "llamp-warn.log"));
        string error = File.ReadAllText(Path.Combine(logs, "llamp-error.log"));
        Assert.Contains("debug-marker", debug);
        // The DoesNotContain checks show that each level is written only to its own file, not
        // copied into the file of the next level.
        Assert.DoesNotContain("info-marker", debug);
        Assert.Contains("info-marker", info);
        Assert.DoesNotContain("warn-marker", info);
        Assert.Contains("warn-marker", warn);
        Assert.Contains("USER PANIC MARKER -- panic-note", warn);
        Assert.DoesNotContain("error-marker", warn);
        Assert.Contains("error-marker", error);

        // Assert.Single requires exactly one snapshot for the one panic, and it must hold the
        // debug line written before it.
        string snapshot = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(logs, "snapshots"))));
        Assert.Contains("PANIC SNAPSHOT", snapshot);
        Assert.Contains("panic-note", snapshot);
        Assert.Contains("debug-marker", snapshot);
    }

    [Fact]
    public void CrashLog_Appends()
    {
        // The second entry passes a null exception, which Log must accept.
        CrashLog.Log("first", new InvalidOperationException("one"));
        CrashLog.Log("second", null);
        string text = File.ReadAllText(CrashLog.FilePath);
        Assert.True(text.IndexOf("first", StringComparison.Ordinal) < text.IndexOf("second", StringComparison.Ordinal));
        // The exception appears as its type name, a colon and its message.
        Assert.Contains("InvalidOperationException: one", text);
    }

    [Fact]
    public void AboutContent_BuildsTermsAndPrivacyLinksFromSlug()
    {
        // The slug becomes a path segment in front of fixed page names, one for the terms page and
        // one for privacy.
        Assert.Equal("https://apps.example/llamp/tos.html", AboutContent.BuildTosUrl("llamp"));
        Assert.Equal("https://apps.example/llamp/privacy.html", AboutContent.BuildPrivacyUrl("llamp"));
    }
}
