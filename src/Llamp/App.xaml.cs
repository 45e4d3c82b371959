using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Llamp.Audio;
using Llamp.State;
using Llamp.Theming;
using Serilog;

namespace Llamp;

/// <summary>
/// Application entry point. Handles the multi-instance slot flow and the
/// headless regression modes.
/// </summary>
public partial class App : Application
{
    /// <summary>Stable AppUserModelID — groups every open window in the taskbar.</summary>
    private const string AppUserModelId = "SampleVendor.Llamp";

    [DllImport("shell32.dll", PreserveSig = false)]
    private static extern void SetCurrentProcessExplicitAppUserModelID(
        [MarshalAs(UnmanagedType.LPWStr)] string AppID);

    protected override void OnStartup(StartupEventArgs e)
    {
        // PreserveSig = false turns a failed HRESULT into an exception. The failure is logged and
        // startup goes on.
        try { SetCurrentProcessExplicitAppUserModelID(AppUserModelId); }
        catch (Exception ex) { CrashLog.Log("SetAppUserModelID", ex); }

        // Log UI-thread, non-UI and unobserved task exceptions to the crash log.
        DispatcherUnhandledException += (_, args) => CrashLog.Log("DispatcherUnhandledException", args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) => CrashLog.Log("AppDomain.UnhandledException", args.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) => CrashLog.Log("UnobservedTaskException", args.Exception);

        // The handlers are hooked before base.OnStartup so that failures during the rest of
        // startup are captured.
        base.OnStartup(e);

        // Resolve the skin before any window is created: the built-in Default
        // Skin is the fallback and everything bootstraps off it.
        SkinManager.Apply(Skin.CreateDefault());

        int stressIdx = Array.IndexOf(e.Args, "--audio-stress");
        if (stressIdx >= 0)
        {
            // Only the arguments after the flag that exist as files are kept. None left gives exit
            // code 2 in the stress run.
            string[] mp3s = e.Args.Skip(stressIdx + 1).Where(File.Exists).ToArray();
            // The task is not awaited, so OnStartup returns while the run goes on. The stress run
            // calls Shutdown itself with 0, 1, 2 or 99.
            _ = RunAudioStressAsync(mp3s);
            return;
        }

        // Playback reproducer: a minimized window that runs the given file
        // through the engine.
        int autoIdx = Array.IndexOf(e.Args, "--autoplay");
        if (autoIdx >= 0 && autoIdx + 1 < e.Args.Length && File.Exists(e.Args[autoIdx + 1]))
        {
            // The window is minimized and hidden from the taskbar, but it must still be shown
            // before the repro runs.
            var w = new MainWindow { WindowState = WindowState.Minimized, ShowInTaskbar = false };
            w.Show();                       // ensure the engine pipeline is created
            w.RunPlaybackRepro(e.Args[autoIdx + 1]);
            return;
        }

        // Headless EQ regression: decode one MP3 through the real EQ chain,
        // optionally sweeping band gains (--sweep), and check the output for
        // non-finite or over-full-scale samples.
        int eqIdx = Array.IndexOf(e.Args, "--eq-stress");
        if (eqIdx >= 0 && eqIdx + 1 < e.Args.Length && File.Exists(e.Args[eqIdx + 1]))
        {
            RunEqStress(e.Args[eqIdx + 1], sweep: Array.Exists(e.Args, a => a == "--sweep"));
            Shutdown(0);
            return;
        }

        // Headless decode-only probe: prove which import formats the NAudio
        // readers can actually open before users report failures.
        int decodeIdx = Array.IndexOf(e.Args, "--decode-test");
        if (decodeIdx >= 0)
        {
            RunDecodeTest(e.Args.Skip(decodeIdx + 1).ToArray());
            Shutdown(0);
            return;
        }

        if (e.Args.Contains("--spectrum-test"))
        {
            Shutdown(RunSpectrumTest());
            return;
        }

        // Bundled-Default-Skin exporter: writes the built-in tokens out as an
        // open theme folder so contributors can copy it and ship a new skin.
        // Runs headless, logs to %TEMP%, exits — never starts the UI.
        int exportIdx = Array.IndexOf(e.Args, "--export-default-skin");
        if (exportIdx >= 0)
        {
            DiagnosticsLog.Init();
            // The next argument names the folder unless it is missing or another flag, in which
            // case the name is Default.
            string requested = exportIdx + 1 < e.Args.Length && !e.Args[exportIdx + 1].StartsWith("--")
                ? e.Args[exportIdx + 1]
                : "Default";
            string exportDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LLamp", "skins", requested);
            string path = SkinIO.SaveToFolder(Skin.CreateDefault(), exportDir);
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "llamp-skin-export.log"),
                $"exported -> {path}\n");
            Shutdown(0);
            return;
        }

        // Round-trip proof for the skin manifest: serialize the default Skin's
        // manifest, parse it back with the source-generated context, re-serialize
        // it, and compare. Headless, logs to %TEMP%, exits — no UI.
        if (e.Args.Contains("--verify-skin-roundtrip"))
        {
            Shutdown(RunSkinRoundtrip());
            return;
        }

        // --verify-all-skins: discover every installed skin, load it, and assert
        // each is non-null and (Default excepted) differs from the default in at
        // least one checked token. Headless, logs to %TEMP%\llamp-all-skins.log,
        // exits 1 on any failure.
        if (e.Args.Contains("--verify-all-skins"))
        {
            Shutdown(RunAllSkinsVerify());
            return;
        }

        // Raises an exception on the dispatcher so the crash-capture path can be
        // proven end-to-end.
        if (e.Args.Contains("--crash-test"))
        {
            // BeginInvoke defers the throw until after startup, so it reaches
            // DispatcherUnhandledException rather than escaping OnStartup.
            Dispatcher.BeginInvoke(new Action(() => throw new InvalidOperationException("crash-test")));
            return;
        }

        // Headless shell-verb maintenance: (re)write or remove the Explorer
        // right-click verb for the current user and exit before any
        // single-instance / window logic runs.
        if (e.Args.Contains("--register-shell"))
        {
            DiagnosticsLog.Init();
            ShellIntegration.Register();
            Shutdown(0);
            return;
        }
        if (e.Args.Contains("--unregister-shell"))
        {
            DiagnosticsLog.Init();
            ShellIntegration.Unregister();
            Shutdown(0);
            return;
        }

        // ----- multi-instance coordination -----
        int openSlot = ParseSlotArg(e.Args);
        IReadOnlyList<string> openPaths = ParseOpenArg(e.Args);      // explicit Open...
        IReadOnlyList<string> launchPaths = ParseEnqueueArg(e.Args); // Explorer verb file(s)
        bool explicitOpen = openPaths.Count > 0;
        // When --open is present, --enqueue paths are ignored entirely.
        IReadOnlyList<string> paths = explicitOpen ? openPaths : launchPaths;

        // If at least one other LLamp slot is running, hand the paths to the
        // most-recently-active one and exit — ONE EXE, never a second window.
        // Target --slot when given (a shortcut), otherwise the most-recent slot.
        if (paths.Count > 0)
        {
            // An explicit --slot wins. Otherwise the target is the most-recently-active slot, and
            // a result below 1 means no handoff target.
            int target = openSlot >= 1 ? openSlot : InstanceCoordinator.GetMostRecentActiveSlot();
            if (target >= 1 && InstanceCoordinator.IsSlotOccupied(target))
            {
                // An Explorer launch (no --open) must ENQUEUE into the EXISTING
                // player, not switch/load there — a raw path switches (single-open).
                IReadOnlyList<string> outbound = explicitOpen
                    ? paths
                    : new[] { InstanceCoordinator.EnqueueSentinel }.Concat(paths).ToArray();
                // If the handoff fails, startup falls through and this process claims a slot of
                // its own instead of exiting.
                if (InstanceCoordinator.SendHandoff(target, outbound))
                {
                    Shutdown(0);
                    return;
                }
            }
        }

        // This process is claiming its own slot (a fresh launch with nothing to
        // hand off to, or the chosen slot was truly free).
        var coordinator = new InstanceCoordinator();
        // A return of 0 means all four slots are taken. The coordinator is disposed before exit
        // because it claimed nothing.
        int slot = coordinator.ClaimSlot(openSlot);
        if (slot == 0)
        {
            coordinator.Dispose();
            MessageBox.Show(
                "LLamp is already open in the maximum of 4 windows.\nClose one before opening another.",
                "LLamp", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown(3);
            return;
        }

        // The shell verb is rewritten on every normal launch that holds a slot, not on handoff or
        // headless runs.
        ShellIntegration.Register();

        // A distinct window per process; each loads its state by slot.
        DiagnosticsLog.Init();
        // The skin is applied before the window is built, so the window's resources resolve
        // against it.
        ApplySelectedSkin(e.Args, slot);
        (double X, double Y)? startPos = ParsePosArg(e.Args);
        bool startDj = e.Args.Contains("--dj-on");
        new MainWindow(coordinator, slot, paths, startPos, startDj, explicitOpen).Show();
    }

    /// <summary>
    /// <c>--pos X Y</c>: initial window position (invariant culture); null when
    /// absent or invalid.
    /// </summary>
    private static (double X, double Y)? ParsePosArg(string[] args)
    {
        int i = Array.IndexOf(args, "--pos");
        // Both coordinates must parse; a single bad value drops the whole position. The invariant
        // culture keeps "." as the decimal point.
        if (i >= 0 && i + 2 < args.Length
            && double.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double x)
            && double.TryParse(args[i + 2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double y))
        {
            return (x, y);
        }
        return null;
    }

    /// <summary>Parses <c>--slot n</c> (1..4); 0 when absent/out of range.</summary>
    private static int ParseSlotArg(string[] args)
    {
        int i = Array.IndexOf(args, "--slot");
        // Values outside 1..4 or non-numeric values give 0, the same as an absent flag.
        if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int n) && n >= 1 && n <= 4)
            return n;
        return 0;
    }

    /// <summary>
    /// Applies the skin named by <c>--skin</c>, otherwise the skin saved in this
    /// slot's state; with neither, the Default skin stays in place.
    /// </summary>
    private static void ApplySelectedSkin(string[] args, int slot)
    {
        string? selected = null;
        int skinIdx = Array.IndexOf(args, "--skin");
        if (skinIdx >= 0 && skinIdx + 1 < args.Length && !args[skinIdx + 1].StartsWith("--"))
            selected = args[skinIdx + 1];

        if (string.IsNullOrWhiteSpace(selected))
        {
            // Fall back to the skin saved in this slot's state.
            AppStateStore.Slot = slot;
            selected = AppStateStore.Load().SkinName;
        }
        if (string.IsNullOrWhiteSpace(selected))
            return; // Default was applied before the single-instance gate.

        SkinManager.ApplyByName(selected);
    }

    /// <summary>
    /// <c>--verify-all-skins</c>: discover every installed skin and report whether
    /// each one loads AND actually applies. Headless, run before any window
    /// exists; the same style as <see cref="RunSkinRoundtrip"/>.
    ///
    /// For every skin it loads the skin, then asserts the loaded skin is non-null
    /// and, unless it is the Default skin itself, differs from the built-in
    /// Default in at least one checked token. A skin whose checked tokens all
    /// match Default is treated as a manifest that parses but is effectively a
    /// no-op, so it fails the run.
    ///
    /// Each skin runs in its own try/catch and its result is recorded before the
    /// next, so a single bad skin (e.g. a corrupt manifest) is logged as a FAIL
    /// line and the run continues. The result log is written even if the
    /// discovery step itself throws. The exit code is 0 only if every skin
    /// passed, 1 if any failed.
    /// </summary>
    private static int RunAllSkinsVerify()
    {
        string log = Path.Combine(Path.GetTempPath(), "llamp-all-skins.log");
        var sb = new System.Text.StringBuilder();
        try
        {
            return RunAllSkinsVerifyInner(sb, log);
        }
        catch (Exception ex)
        {
            // Discovery itself died — still leave the artifact and a failing exit.
            File.WriteAllText(log, sb + $"\nFATAL {ex.GetType().Name}: {ex.Message}\nRESULT=FAIL\n");
            return 1;
        }
    }

    /// <summary>
    /// Lines are appended to the shared builder as they are produced, so a throw still leaves a
    /// partial log for the caller to write.
    /// </summary>
    private static int RunAllSkinsVerifyInner(System.Text.StringBuilder sb, string log)
    {
        sb.AppendLine($"ALL-SKINS-VERIFY {DateTime.Now:HH:mm:ss}");
        var def = Skin.CreateDefault();
        var skins = SkinIO.ListSkins();
        sb.AppendLine($"discovered={skins.Count}");

        int passed = 0, failed = 0;
        foreach (var info in skins)
        {
            // Isolate each skin: a throw here is this skin's FAIL, not the run's.
            try
            {
                var loaded = SkinIO.LoadByName(info.FolderName);
                if (loaded is null)
                {
                    sb.AppendLine($"  FAIL {info.FolderName}: LoadByName returned null");
                    failed++;
                    continue;
                }

                // The Default folder passes by name alone. Other skins pass if any one of the four
                // checked tokens differs.
                bool differs = string.Equals(info.FolderName, "Default", StringComparison.OrdinalIgnoreCase)
                    || !BrushesEqual(loaded.WindowBackground, def.WindowBackground)
                    || !BrushesEqual(loaded.ButtonBackground, def.ButtonBackground)
                    || !BrushesEqual(loaded.PanelBackground, def.PanelBackground)
                    || loaded.IconForeground != def.IconForeground;

                if (!differs)
                {
                    sb.AppendLine($"  FAIL {info.FolderName}: all checked properties match default - manifest values not applied");
                    failed++;
                    continue;
                }

                sb.AppendLine($"  PASS {info.FolderName} (\"{loaded.Name}\")");
                passed++;
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  FAIL {info.FolderName}: EXCEPTION {ex.GetType().Name}: {ex.Message}");
                failed++;
            }
        }

        // For example, 2 failed and 5 passed gives "FAILED 2/7". An empty skin list gives ALL-PASS
        // and exit 0.
        sb.AppendLine($"RESULT={(failed == 0 ? "ALL-PASS" : $"FAILED {failed}/{passed + failed}")}");
        File.WriteAllText(log, sb.ToString());
        return failed == 0 ? 0 : 1;
    }

    /// <summary>Brush equality for resource tokens: identical reference, or equal
    /// color for solid brushes (a skin may ship a distinct brush with same color).</summary>
    private static bool BrushesEqual(System.Windows.Media.Brush? a, System.Windows.Media.Brush? b)
        => a is System.Windows.Media.SolidColorBrush ca && b is System.Windows.Media.SolidColorBrush cb
            ? ca.Color == cb.Color
            : ReferenceEquals(a, b);

    /// <summary>
    /// <c>--verify-skin-roundtrip</c>: serialize the built-in Default Skin's
    /// manifest, parse it back with <see cref="Theming.SkinManifestContext"/>,
    /// re-serialize it, and assert the two serializations are identical — proving
    /// the source-generated context loses nothing. Headless: no window. Result is
    /// written to <c>%TEMP%\llamp-skin-roundtrip.log</c>; exit code 0 on PASS,
    /// 1 on FAIL.
    /// </summary>
    private static int RunSkinRoundtrip()
    {
        string log = Path.Combine(Path.GetTempPath(), "llamp-skin-roundtrip.log");
        try
        {
            string json1 = SkinIO.ToManifestJson(Skin.CreateDefault());
            var manifest = System.Text.Json.JsonSerializer.Deserialize(
                json1, Theming.SkinManifestContext.Default.SkinManifest)!;
            string json2 = SkinIO.ToManifestJson(SkinIO.FromManifest(manifest));

            // The source-generated context is shown to lose nothing only when both serializations
            // match exactly.
            bool pass = json1 == json2;
            int colorCount = manifest.Colors.Count;
            int valueCount = manifest.Values.Count;
            int brushCount = manifest.Brushes.Count;

            File.WriteAllText(log,
                $"SKIN-ROUNDTRIP {DateTime.Now:HH:mm:ss}\n" +
                $"name={manifest.Name} colors={colorCount} values={valueCount} brushes={brushCount}\n" +
                $"json1Len={json1.Length} json2Len={json2.Length}\n" +
                $"RESULT={(pass ? "PASS" : "FAIL")}\n");
            return pass ? 0 : 1;
        }
        catch (Exception ex)
        {
            File.WriteAllText(log, $"SKIN-ROUNDTRIP EXCEPTION\n{ex}\nRESULT=FAIL\n");
            return 1;
        }
    }

    /// <summary>Parses the explicit Open... file(s) after <c>--open</c>.</summary>
    private static IReadOnlyList<string> ParseOpenArg(string[] args) => ParsePathsAfter(args, "--open");

    /// <summary>Parses the Explorer verb's <c>--enqueue "file"...</c> group.</summary>
    private static IReadOnlyList<string> ParseEnqueueArg(string[] args) => ParsePathsAfter(args, "--enqueue");

    private static IReadOnlyList<string> ParsePathsAfter(string[] args, string flag)
    {
        int i = Array.IndexOf(args, flag);
        if (i < 0) return Array.Empty<string>();
        var paths = new List<string>();
        // Collection stops at the next argument starting with "--". A flag with nothing after it
        // gives an empty list.
        for (int k = i + 1; k < args.Length && !args[k].StartsWith("--"); k++)
            paths.Add(args[k]);
        return paths;
    }

    /// <summary>
    /// Decode-only format probe. Opens each file through
    /// <see cref="AudioReaderFactory"/>, reads it to EOF, and logs sample rate /
    /// channels / decoded length against TotalTime / sample count / peak level.
    /// Needs no audio device (it never starts playback), so it runs headless.
    /// The result is written to %TEMP%\llamp-decode.log.
    /// </summary>
    private static void RunDecodeTest(string[] files)
    {
        string log = Path.Combine(Path.GetTempPath(), "llamp-decode.log");
        var sb = new System.Text.StringBuilder($"DECODE-TEST {DateTime.Now:HH:mm:ss}\n");
        foreach (string f in files)
        {
            try
            {
                using var wsp = AudioReaderFactory.Create(f);
                var sp = wsp.ToSampleProvider();
                int rate = sp.WaveFormat.SampleRate, ch = sp.WaveFormat.Channels;
                // The buffer is rate * ch floats. At 44.1 kHz stereo that is 88,200 floats per
                // read.
                var buf = new float[rate * ch]; // ~1 s of audio per read call
                long samples = 0; float peak = 0;
                int n;
                while ((n = sp.Read(buf, 0, buf.Length)) > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        float v = Math.Abs(buf[i]);
                        if (v > peak) peak = v;
                    }
                    samples += n;
                }
                // For example, 8,820,000 samples / 2 channels / 44100 Hz = 100.0 s, which is
                // compared against TotalTime.
                double sec = (double)samples / ch / rate;
                sb.AppendLine(
                    $"OK   {Path.GetExtension(f),-5} {rate}Hz {ch}ch {sec:0.0}s (TotalTime={wsp.TotalTime.TotalSeconds:0.0}s) samples={samples} peak={peak:0.000} :: {Path.GetFileName(f)}");
            }
            catch (Exception ex)
            {
                sb.AppendLine(
                    $"FAIL {Path.GetExtension(f),-5} {ex.GetType().Name}: {ex.Message} :: {Path.GetFileName(f)}");
            }
        }
        File.WriteAllText(log, sb.ToString());
    }

    /// <summary>
    /// Headless FFT / bar / slope proof (see <see cref="SpectrumSelfTest"/>).
    /// Writes a plain log to %TEMP% and returns a process exit code:
    /// 0 = every check passed, 1 = at least one FAIL. The same conventions as
    /// --decode-test: no UI, no audio device, deterministic inputs only.
    /// </summary>
    private static int RunSpectrumTest()
    {
        string log = Path.Combine(Path.GetTempPath(), "llamp-spectrum.log");
        var result = SpectrumSelfTest.Run();

        var sb = new System.Text.StringBuilder($"SPECTRUM-TEST {DateTime.Now:HH:mm:ss}\n");
        foreach (var c in result.Checks)
            sb.AppendLine($"{(c.Passed ? "PASS" : "FAIL")} {c.Label}"
                          + (c.Passed ? "" : " - " + c.Detail));
        sb.AppendLine(result.Passed ? "RESULT PASS" : "RESULT FAIL");
        File.WriteAllText(log, sb.ToString());

        return result.Passed ? 0 : 1;
    }

    /// <summary>
    /// EQ regression: runs one MP3 through the REAL production chain
    /// (EqualizerSampleProvider -> Varispeed -> Volume -> Limiter), optionally
    /// sweeping random band gains, and records non-finite samples, peak output
    /// and limiter engagement; then asserts:
    ///   BUG1: a fresh Varispeed provider reaches EOF (terminates).
    ///   BUG2: the limiter's release returns to 0 after a sustained burst.
    /// Writes the result line to %TEMP%\llamp-eqstress.log.
    /// </summary>
    private static void RunEqStress(string mp3, bool sweep)
    {
        string log = Path.Combine(Path.GetTempPath(), "llamp-eqstress.log");
        File.WriteAllText(log, $"START {DateTime.Now:HH:mm:ss} sweep={sweep}\n");
        try
        {
            using var rd = new NAudio.Wave.Mp3FileReader(mp3);
            var eq = new EqualizerSampleProvider(rd.ToSampleProvider());
            var vol = new NAudio.Wave.SampleProviders.VolumeSampleProvider(new VarispeedSampleProvider(eq) { Rate = 1.0 }) { Volume = 1.0f };
            var lim = new LimiterSampleProvider(vol);

            int ch = lim.WaveFormat.Channels, rate = lim.WaveFormat.SampleRate;
            // One read is a tenth of a second of interleaved samples. For 44.1 kHz stereo that is
            // 2 * 44100 / 10 = 8820 floats.
            var buf = new float[ch * rate / 10];
            var rnd = new Random(42);
            long samples = 0, nonFinite = 0, firstBad = -1, engagedChunks = 0;
            float maxAbs = 0;
            int iter = 0;
            bool hitCap = false;
            while (true)
            {
                // This cap keeps a provider that never returns 0 from hanging the run. At 0.1 s
                // per chunk it allows about 2,000 s of audio.
                if (iter >= 20_000) { hitCap = true; break; } // hard safety cap
                // A new random gain in -12..+12 dB on one of ten bands every other chunk. The
                // fixed seed makes a sweep repeatable.
                if (sweep && (iter % 2 == 0))
                {
                    int band = rnd.Next(10);
                    double db = (rnd.NextDouble() * 24.0) - 12.0;
                    eq.SetBandGain(band, db);
                }
                int n = lim.Read(buf, 0, buf.Length);
                if (n == 0) break;
                for (int i = 0; i < n; i++)
                {
                    float y = buf[i];
                    if (!float.IsFinite(y))
                    {
                        nonFinite++;
                        // This is the absolute sample index (samples read before this chunk plus
                        // the offset in it), so the first bad sample can be located.
                        if (firstBad < 0) firstBad = samples + i;
                        continue;
                    }
                    float a = Math.Abs(y);
                    if (a > maxAbs) maxAbs = a;
                }
                if (lim.TakeEngaged()) engagedChunks++;
                samples += n;
                iter++;
            }

            double seconds = (double)samples / ch / rate;
            var (okBug1, detBug1) = AssertVarispeedEnds();
            var (okBug2, detBug2) = AssertLimiterReleases();
            // Bug 1 passes only if the fresh provider reaches EOF and the main loop ended on a
            // zero read rather than at the 20,000-chunk cap.
            bool v1ends = okBug1 && !hitCap;

            // The first matching condition sets the result, so non-finite output hides every later
            // check. 1.0001 leaves a small float tolerance above full scale.
            string result = nonFinite > 0 ? "RESULT=NONFINITE_DETECTED"
                : maxAbs > 1.0001f ? "RESULT=OUTPUT_OVER_FULLSCALE"
                : !v1ends ? "RESULT=BUG1_VARISPEED_NO_END"
                : !okBug2 ? "RESULT=BUG2_LIMITER_RELEASE_STALL"
                : "RESULT=CLEAN";

            File.WriteAllText(log,
                $"sweep={sweep} hitCap={hitCap} samples={samples} seconds={seconds:0.0} chunks={iter}\n" +
                $"nonFinite={nonFinite} firstBadSample={firstBad} maxAbsOut={maxAbs:0.000000}\n" +
                $"limiterEngagedChunks={engagedChunks}/{iter}\n" +
                $"BUG1_varispeed_ends={(v1ends ? "PASS" : "FAIL")} ({detBug1}, hitCap={hitCap})\n" +
                $"BUG2_limiter_releases={(okBug2 ? "PASS" : "FAIL")} ({detBug2})\n" +
                result + "\n");
        }
        catch (Exception ex)
        {
            File.WriteAllText(log, $"EXCEPTION {ex}\n");
        }
    }

    /// <summary>Source that emits N frames of a constant value, then ends (Read returns 0).</summary>
    private sealed class ConstantThenEndSource : NAudio.Wave.ISampleProvider
    {
        private readonly int _channels;
        private readonly float _value;
        private int _remaining;
        public ConstantThenEndSource(int channels, int frames, float value)
        {
            _channels = channels;
            _value = value;
            _remaining = frames;
            WaveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(44100, channels);
        }
        public NAudio.Wave.WaveFormat WaveFormat { get; }
        public int Read(float[] buffer, int offset, int count)
        {
            // Only whole frames are written. A count smaller than one frame returns 0, the same as
            // the end.
            int frames = Math.Min(_remaining, count / _channels);
            int n = frames * _channels;
            for (int i = 0; i < n; i++) buffer[offset + i] = _value;
            _remaining -= frames;
            return n;
        }
    }

    /// <summary>Source that emits a burst of a constant value, then silence forever.</summary>
    private sealed class BurstThenSilenceSource : NAudio.Wave.ISampleProvider
    {
        private readonly int _channels;
        private readonly float _value;
        private int _burst;
        public BurstThenSilenceSource(int channels, int burstFrames, float burstValue)
        {
            _channels = channels;
            _value = burstValue;
            _burst = burstFrames;
            WaveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(44100, channels);
        }
        public NAudio.Wave.WaveFormat WaveFormat { get; }
        public int Read(float[] buffer, int offset, int count)
        {
            // This source never ends: every read fills whole frames, and once the burst is used up
            // they are zero.
            int frames = count / _channels;
            for (int f = 0; f < frames; f++)
            {
                float v = _burst > 0 ? _value : 0f;
                if (_burst > 0) _burst--;
                for (int c = 0; c < _channels; c++) buffer[offset + f * _channels + c] = v;
            }
            return frames * _channels;
        }
    }

    /// <summary>
    /// BUG2 assertion: a loud burst drives the limiter into gain reduction; once
    /// input returns to silence its release must bring gain reduction back to 0
    /// rather than stay engaged. Returns (ok, detail).
    /// </summary>
    private static (bool ok, string detail) AssertLimiterReleases()
    {
        // About 3 s of audio, well past the limiter's release.
        var src = new BurstThenSilenceSource(2, 64, 4.0f);
        var lim = new LimiterSampleProvider(src); // baseline 0 dB
        var buf = new float[1024];
        int rate = lim.WaveFormat.SampleRate;
        // Each read covers buf.Length / 2 stereo frames. At 44100 Hz that is ceil(3 * 44100 / 512)
        // = 259 reads, about 3 s.
        int totalReads = (int)Math.Ceiling(3.0 * rate / (buf.Length / 2)); // about 3 s of audio at 1024 floats/read
        bool engagedOnBurst = false, engagedAfterSilence = true;
        for (int i = 0; i < totalReads; i++)
        {
            lim.Read(buf, 0, buf.Length);
            // TakeEngaged is called after every read, so each result covers only that one read.
            // The first read holds the whole 64-frame burst.
            bool e = lim.TakeEngaged();
            if (i == 0) engagedOnBurst = e;
            // After the loop this holds the engaged flag of the final read only; true means the
            // limiter is still engaged, and the check treats that as a failure.
            engagedAfterSilence = e; // engaged state of the most recent read
        }
        return (engagedOnBurst && !engagedAfterSilence,
                $"engagedOnBurst={engagedOnBurst} engagedAfter3s={engagedAfterSilence}");
    }

    /// <summary>
    /// BUG1 assertion: a fresh Varispeed provider over a bounded source must reach
    /// EOF (Read returns 0) after the source ends.
    /// </summary>
    private static (bool ok, string detail) AssertVarispeedEnds()
    {
        const int channels = 2;
        const int chunkToneFrames = 1000;          // ~23 ms of audio
        const int maxReads = 100000;               // hard cap; never expected to reach it
        var src = new ConstantThenEndSource(channels, chunkToneFrames, 0.25f);
        var vs = new VarispeedSampleProvider(src) { Rate = 1.0 };
        var buf = new float[512];
        for (int i = 1; i <= maxReads; i++)
        {
            int n = vs.Read(buf, 0, buf.Length);
            if (n == 0) return (true, $"ended after {i} reads");
        }
        return (false, $"never ended in {maxReads} reads");
    }
    private async Task RunAudioStressAsync(string[] mp3s)
    {
        string log = Path.Combine(Path.GetTempPath(), "llamp-stress.log");
        int spurious = 0;
        try
        {
            if (mp3s.Length == 0)
            {
                File.WriteAllText(log, "NO_MP3\n");
                Shutdown(2);
                return;
            }

            var player = new AudioPlayer();
            // Every PlaybackEnded during the loop counts as spurious, so any nonzero count means
            // exit 1.
            player.PlaybackEnded += () => Interlocked.Increment(ref spurious);
            var rnd = new Random(20260602);

            // File, rate and seek change quickly across 250 iterations. Delays are 3-34 ms, and
            // seeks go only into the first 2 s of files longer than 2 s.
            for (int i = 0; i < 250; i++)
            {
                player.Load(mp3s[i % mp3s.Length]);
                player.Play();
                if (i % 3 == 0) player.SetRatePercent(rnd.Next(-10, 11));
                await Task.Delay(rnd.Next(3, 35));
                if (i % 4 == 0 && player.TotalTime > TimeSpan.FromSeconds(2))
                    player.Seek(TimeSpan.FromSeconds(rnd.NextDouble() * 2));
            }

            player.Stop();
            // A late end-of-file callback after Stop would still be counted before the result is
            // written.
            await Task.Delay(250); // any eof callback would fire here
            player.Dispose();

            File.WriteAllText(log, $"DONE spurious={spurious}\n");
            Shutdown(spurious != 0 ? 1 : 0);
        }
        catch (Exception ex)
        {
            File.WriteAllText(log, $"EXCEPTION {ex}\n");
            Shutdown(99);
        }
    }
}
