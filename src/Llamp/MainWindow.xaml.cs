/*
 * Drives one AudioPlayer from WPF controls. Playlist rows go through PlayIndex, which loads and
 * starts a track and begins a peak scan; the player's PlaybackEnded event then either plays the
 * next row or, in DJ mode, only selects it. A 50 ms dispatcher timer copies the current chain's
 * meter levels, limiter flag and position into the controls, and a 10 s timer logs underrun
 * statistics. Paths arrive through the constructor and through the coordinator's handoff server,
 * whose first line picks close, enqueue or open. Per-slot settings live in _state and are written
 * back through AppStateStore.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Llamp.Audio;
using Llamp.Controls;
using Llamp.State;
using Llamp.Theming;
using VelnoVik.Wpf.About;

namespace Llamp;

/// <summary>
/// The player window: playlist, transport, EQ, meters and the tools (skin, visualiser, about,
/// panic). One per slot; the slot's coordinator hands it the paths that later launches send.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Used both for the count of lit segments and for the colour bands in SetMeter; the meter's
    /// floor is -3 dB times this value, so with 15 the floor is -45 dB.
    /// </summary>
    private const int MeterSegments = 15;

    private readonly AudioPlayer _player = new();
    private readonly SongPeakScanner _scanner = new();
    private readonly ObservableCollection<PlaylistEntry> _playlist = new();
    private readonly Slider[] _eqSliders = new Slider[EqualizerSampleProvider.BandCount];
    /// <summary>
    /// Matches the 50 ms meter windows the player builds in each chain, and also drives the
    /// position slider and Play/Pause label.
    /// </summary>
    private readonly DispatcherTimer _meterTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// Each tick drains the chain's underrun statistics into one heartbeat log line.
    /// </summary>
    private readonly DispatcherTimer _heartbeatTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly InstanceCoordinator? _coordinator;
    private readonly int _slot;
    /// <summary>
    /// Replaced by the slot's saved state in the slot constructor; the parameterless window keeps
    /// this empty one.
    /// </summary>
    private AppState _state = new();
    /// <summary>
    /// -1 until a track has started; OnPlaybackEnded adds one to find the next row, and Play_Click
    /// compares it with the selection.
    /// </summary>
    private int _playingIndex = -1;
    /// <summary>
    /// True while the mouse is down on the position slider, so UpdateMeters does not drag the thumb
    /// back to the playing position mid-drag.
    /// </summary>
    private bool _seeking;
    private VisualizerWindow? _visualizer;
    /// <summary>
    /// Running totals across every TakeUnderrunStats call, reported only in the autoplay log.
    /// </summary>
    private long _slowFillsTotal;
    private double _worstLoadTotal;
    private string? _reproLog;        // set while RunPlaybackRepro runs
    private Stopwatch? _reproClock;

    /// <summary>A playlist row: the file's name shown, its path kept.</summary>
    private sealed record PlaylistEntry(string Path)
    {
        public override string ToString() => System.IO.Path.GetFileName(Path);
    }

    /// <summary>A window with no slot and no coordinator (the --autoplay reproducer).</summary>
    public MainWindow()
    {
        InitializeComponent();
        Playlist.ItemsSource = _playlist;
        for (int b = 0; b < _eqSliders.Length; b++)
        {
            // A fresh copy per iteration, because a lambda capturing the for variable would see
            // its final value (BandCount) for every slider.
            int band = b;
            var slider = new Slider
            {
                Orientation = Orientation.Vertical, Minimum = -12, Maximum = 12, Height = 80, Margin = new Thickness(3, 0, 3, 0),
                ToolTip = $"{EqualizerSampleProvider.Frequencies[b]} Hz",
            };
            // Each move of a slider sends its value as dB to the player, which keeps it across
            // loads and forwards it to the current chain if there is one.
            slider.ValueChanged += (_, e) => _player.SetBandGain(band, e.NewValue);
            _eqSliders[b] = slider;
            EqPanel.Children.Add(slider);
        }
        // Pushes the slider's starting value so the player's gain matches the slider before the
        // user touches it.
        _player.SetVolume(VolumeSlider.Value);
        _player.PlaybackEnded += OnPlaybackEnded;
        // BeginInvoke puts ShowPeak on the UI thread whichever thread raises Progress, since it
        // writes to PeakText.
        _scanner.Progress += (path, peak, done) => Dispatcher.BeginInvoke(() => ShowPeak(path, peak, done));
        _meterTimer.Tick += (_, _) => UpdateMeters();
        _heartbeatTimer.Tick += (_, _) => Heartbeat();
        _meterTimer.Start();
        _heartbeatTimer.Start();
        UpdatePitchLed();
        Closed += OnClosed;
    }

    /// <summary>The normal launch: a window for <paramref name="slot"/>, opening or enqueueing the launch paths.</summary>
    public MainWindow(InstanceCoordinator coordinator, int slot, IReadOnlyList<string> paths,
        (double X, double Y)? startPos, bool startDj, bool explicitOpen) : this()
    {
        _coordinator = coordinator;
        _slot = slot;
        // Slot is static and shared by every AppStateStore call in the process, so it must be set
        // before Load reads this slot's file.
        AppStateStore.Slot = slot;
        _state = AppStateStore.Load();
        Title = $"LLamp - {InstanceCoordinator.SlotLabel(slot)}";
        if (startPos is { } pos)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = pos.X;
            Top = pos.Y;
        }
        DjToggle.IsChecked = startDj;
        FillSkinChooser();
        // Every activation reports activity to the coordinator.
        Activated += (_, _) => coordinator.TouchActivity();
        // Payloads arrive on a pool thread.
        coordinator.StartHandoffServer(lines => Dispatcher.BeginInvoke(() => OnHandoff(lines)));
        // An explicit open plays the first new path at once; otherwise EnqueuePaths only starts
        // playback when nothing is playing.
        if (explicitOpen) OpenPaths(paths);
        else EnqueuePaths(paths);
    }

    /// <summary>The player's analyser, for the visualiser.</summary>
    public SpectrumAnalyzer Spectrum => _player.Spectrum;

    public void SetPresetWeight(string name, double weight)
    {
        // The parameterless window leaves _slot at 0, so its weights change only in memory and are
        // never written.
        _state.PresetWeights[name] = weight;
        if (_slot > 0) AppStateStore.Save(_state);
    }

    /// <summary>
    /// A copy, so callers cannot change _state's dictionary behind the window's back.
    /// </summary>
    public Dictionary<string, double> GetPresetWeightsCopy() => new(_state.PresetWeights);

    /// <summary>
    /// Plays one file through this window's engine to its end, writes the result to
    /// %TEMP%\llamp-autoplay.log and shuts the application down (0 on success, 1 on failure).
    /// </summary>
    public void RunPlaybackRepro(string path)
    {
        _reproLog = Path.Combine(Path.GetTempPath(), "llamp-autoplay.log");
        _reproClock = Stopwatch.StartNew();
        try
        {
            // rethrow makes a load failure land in the catch below instead of only being shown in
            // PeakText.
            PlayIndex(AddToPlaylist(new[] { path }), rethrow: true);
        }
        catch (Exception ex)
        {
            FinishRepro($"EXCEPTION {ex}", 1);
            return;
        }
        // The window is hidden, so a track that never ends must not keep the process alive.
        var limit = new DispatcherTimer { Interval = _player.TotalTime * 2 + TimeSpan.FromSeconds(10) };
        // The timer stops itself so only one timeout is written; with a 180 s track the limit is 2
        // × 180 + 10 = 370 s.
        limit.Tick += (_, _) => { limit.Stop(); FinishRepro("TIMEOUT the track did not end", 1); };
        limit.Start();
    }

    private void FinishRepro(string result, int exitCode)
    {
        // Null when no repro runs or when it already finished, so the track end and the timeout
        // cannot both write the log and shut down.
        if (_reproLog == null) return;
        // Folds the chain's last statistics into the totals before they are written.
        TakeUnderrunStats();
        File.WriteAllText(_reproLog,
            $"AUTOPLAY {DateTime.Now:HH:mm:ss} {_player.Path}\n" +
            $"played={_reproClock!.Elapsed.TotalSeconds:0.0}s total={_player.TotalTime.TotalSeconds:0.0}s\n" +
            $"slowFills={_slowFillsTotal} worstLoad={_worstLoadTotal:0.00}\n" +
            result + "\n");
        _reproLog = null;
        Application.Current.Shutdown(exitCode);
    }

    // ----- playlist and playback -----

    /// <summary>Appends the paths; returns the index of the first.</summary>
    private int AddToPlaylist(IReadOnlyList<string> paths)
    {
        // The old count is the index the first new entry will get; with no paths it equals the new
        // count, which PlayIndex then ignores as out of range.
        int first = _playlist.Count;
        foreach (var p in paths) _playlist.Add(new PlaylistEntry(p));
        return first;
    }

    private void OpenPaths(IReadOnlyList<string> paths)
    {
        if (paths.Count > 0) PlayIndex(AddToPlaylist(paths));
    }

    private void EnqueuePaths(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return;
        int first = AddToPlaylist(paths);
        // Paused or stopped both count as not playing, so enqueueing while paused loads the first
        // new entry and starts it.
        if (_player.State != PlaybackState.Playing) PlayIndex(first);
    }

    private void OnHandoff(IReadOnlyList<string> lines)
    {
        // The first line selects the action: the close sentinel closes the window, the enqueue
        // sentinel makes the remaining lines paths to enqueue, and anything else makes every line
        // a path to open.
        if (lines[0] == InstanceCoordinator.CloseRequestSentinel) Close();
        else if (lines[0] == InstanceCoordinator.EnqueueSentinel) EnqueuePaths(lines.Skip(1).ToList());
        else OpenPaths(lines);
    }

    private void PlayIndex(int index, bool rethrow = false)
    {
        // Also catches -1 from a list with no selection.
        if (index < 0 || index >= _playlist.Count) return;
        string path = _playlist[index].Path;
        try
        {
            // Load closes and drops the previous track before opening the new one, so after a
            // failure the player holds nothing while _playingIndex still names the old row.
            _player.Load(path);
            _player.Play();
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("PLAY", $"cannot play {path}: {ex.Message}");
            if (rethrow) throw;
            PeakText.Text = $"Cannot play {System.IO.Path.GetFileName(path)}";
            return;
        }
        DiagnosticsLog.Info("PLAY", $"playing {path}");
        _playingIndex = index;
        Playlist.SelectedIndex = index;
        // At least 1 so the slider keeps a positive range for a track whose length reads as zero.
        PositionSlider.Maximum = Math.Max(1, _player.TotalTime.TotalSeconds);
        PeakText.Text = "Peak -";
        PeakText.Foreground = SkinManager.Current.PeakScanningBrush;
        // Progress for this path is shown by ShowPeak, which ignores reports for any other track.
        _scanner.Scan(path);
    }

    private void OnPlaybackEnded()
    {
        // In repro mode the first track end finishes the run instead of advancing the playlist.
        if (_reproLog != null)
        {
            FinishRepro("RESULT=OK", 0);
            return;
        }
        int next = _playingIndex + 1;
        // After the last row playback simply stays stopped.
        if (next >= _playlist.Count) return;
        // DJ mode: the deck stops here and waits with the next entry cued.
        if (DjToggle.IsChecked == true) Playlist.SelectedIndex = next;
        else PlayIndex(next);
    }

    private void Playlist_DoubleClick(object sender, MouseButtonEventArgs e) => PlayIndex(Playlist.SelectedIndex);

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        switch (_player.State)
        {
            case PlaybackState.Playing:
                _player.Pause();
                break;
            case PlaybackState.Paused:
                _player.Play();
                break;
            default:
                // A cued (selected) entry other than the loaded one starts fresh.
                int selected = Playlist.SelectedIndex >= 0 ? Playlist.SelectedIndex : 0;
                // A null Path means nothing is loaded, including after a failed load.
                if (_player.Path == null || selected != _playingIndex) PlayIndex(selected);
                else _player.Play();
                break;
        }
    }

    /// <summary>
    /// The player rewinds but keeps the track, so Play afterwards restarts the same row.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e) => _player.Stop();

    private void Position_MouseDown(object sender, MouseButtonEventArgs e) => _seeking = true;

    private void Position_MouseUp(object sender, MouseButtonEventArgs e)
    {
        _seeking = false;
        // The slider holds seconds, the same unit PlayIndex used for its Maximum.
        _player.Seek(TimeSpan.FromSeconds(PositionSlider.Value));
    }

    private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        => _player.SetVolume(e.NewValue);

    private void Rate_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _player.SetRatePercent((int)e.NewValue);
        // The format gives "+5%" for positive, "-5%" for negative and "0%" for zero.
        RateText.Text = $"Rate {e.NewValue:+0;-0;0}%";
        UpdatePitchLed();
    }

    private void EqDefaults_Click(object sender, RoutedEventArgs e)
    {
        // Setting each slider raises its ValueChanged, so 0 dB reaches the player band by band and
        // the EQ bypasses every band.
        foreach (var slider in _eqSliders) slider.Value = 0;
    }

    // ----- meters, peak and heartbeat -----

    private void UpdateMeters()
    {
        var skin = SkinManager.Current;
        var meter = _player.Meter;
        // Without a chain both levels are 0, which lights no segment.
        SetMeter(RmsMeter, meter?.TakeRms() ?? 0, skin);
        SetMeter(PeakMeter, meter?.TakePeak() ?? 0, skin);
        // TakeEngaged clears the flag, so the LED shows whether the limiter reduced gain since the
        // previous tick.
        LimLed.Fill = _player.Limiter?.TakeEngaged() == true ? skin.LimOnBrush : skin.LimOffBrush;

        var total = _player.TotalTime;
        var position = _player.Position;
        // Clamped to Maximum so a position past the slider's range cannot push the value out of
        // it.
        if (!_seeking) PositionSlider.Value = Math.Min(position.TotalSeconds, PositionSlider.Maximum);
        PositionText.Text = $"{Clock(position)} / {Clock(total)}";
        PlayButton.Content = _player.State == PlaybackState.Playing ? "Pause" : "Play";
    }

    /// <summary>15 segments of 3 dB each: green up to -15 dB, orange to -6 dB, red near full scale.</summary>
    private static void SetMeter(VuMeterPanel panel, float level, Skin skin)
    {
        double db = level > 0 ? 20 * Math.Log10(level) : double.NegativeInfinity;
        // Each segment is 3 dB. A level of 0.5 gives about -6.02 dB, (-6.02 + 45) / 3 = 12.99,
        // ceiling 13 lit; 1.0 gives 15; 0 gives negative infinity and clamps to 0.
        int lit = (int)Math.Clamp(Math.Ceiling((db + 3 * MeterSegments) / 3), 0, MeterSegments);
        for (int i = 0; i < MeterSegments; i++)
        {
            bool on = i < lit;
            // Segments 0 to 9 are green, 10 to 12 orange and 13 to 14 red, each in its on or off
            // brush.
            panel.SetFill(i, i < 10 ? (on ? skin.MeterGreenOnBrush : skin.MeterGreenOffBrush)
                : i < 13 ? (on ? skin.MeterOrangeOnBrush : skin.MeterOrangeOffBrush)
                : (on ? skin.MeterRedOnBrush : skin.MeterRedOffBrush));
        }
        panel.Invalidate();
    }

    private void UpdatePitchLed()
    {
        var skin = SkinManager.Current;
        PitchLed.Fill = RateSlider.Value != 0 ? skin.PitchLedOnBrush : skin.PitchLedOffBrush;
    }

    private void ShowPeak(string path, float peak, bool done)
    {
        // Drops reports from a scan of a track that is no longer loaded.
        if (path != _player.Path) return;
        double db = peak > 0 ? 20 * Math.Log10(peak) : double.NegativeInfinity;
        // A zero peak prints "-inf", and " ..." marks a scan still running.
        PeakText.Text = $"Peak {(peak > 0 ? db.ToString("0.0") : "-inf")} dBFS{(done ? "" : " ...")}";
        PeakText.Foreground = done ? SkinManager.Current.PeakFinalBrush : SkinManager.Current.PeakScanningBrush;
    }

    private (long SlowFills, double WorstFillMs, double WorstAudioMs, double WorstLoad) TakeUnderrunStats()
    {
        // Without a chain the statistics are all zero.
        var stats = _player.Underruns?.TakeStats() ?? default;
        _slowFillsTotal += stats.SlowFills;
        _worstLoadTotal = Math.Max(_worstLoadTotal, stats.WorstLoad);
        return stats;
    }

    private void Heartbeat()
    {
        var s = TakeUnderrunStats();
        DiagnosticsLog.Heartbeat(
            $"slot={_slot} state={_player.State} pos={_player.Position.TotalSeconds:0.0}s/{_player.TotalTime.TotalSeconds:0.0}s " +
            $"track={_player.Path ?? "(none)"} slowFills={s.SlowFills} worstFillMs={s.WorstFillMs:0.0} " +
            $"worstAudioMs={s.WorstAudioMs:0.0} worstLoad={s.WorstLoad:0.00}");
    }

    /// <summary>
    /// Minutes do not wrap into hours, so 75 minutes shows as "75:00".
    /// </summary>
    private static string Clock(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}";

    // ----- skin and tools -----

    private void FillSkinChooser()
    {
        // The built-in Default always comes first, and a folder of that name is skipped so it is
        // not listed twice.
        SkinChooser.Items.Add("Default");
        foreach (var info in SkinIO.ListSkins())
            if (!string.Equals(info.FolderName, "Default", StringComparison.OrdinalIgnoreCase))
                SkinChooser.Items.Add(info.FolderName);
        // A saved name no longer installed falls back to Default; since the handler is attached
        // afterwards, this initial selection neither applies nor saves anything.
        SkinChooser.SelectedItem = SkinChooser.Items.Contains(_state.SkinName ?? "") ? _state.SkinName : "Default";
        SkinChooser.SelectionChanged += (_, _) =>
        {
            // When the skin cannot be applied, the saved state keeps the previous name.
            if (SkinChooser.SelectedItem is not string name || !SkinManager.ApplyByName(name)) return;
            _state.SkinName = name;
            AppStateStore.Save(_state);
            // The pitch LED's brush is chosen from the skin in code, so it is reset after a skin
            // change.
            UpdatePitchLed();
        };
    }

    private void Visualizer_Click(object sender, RoutedEventArgs e)
    {
        // One visualiser per window: a second click brings the open one forward.
        if (_visualizer != null)
        {
            _visualizer.Activate();
            return;
        }
        _visualizer = new VisualizerWindow(this);
        // Cleared on close so the next click builds a new window.
        _visualizer.Closed += (_, _) => _visualizer = null;
        _visualizer.Show();
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        var skin = SkinManager.Current;
        // Major.minor.build of the assembly, or empty when it carries no version.
        string version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "";
        new AboutWindow(version, "llamp", skin.PanelBackground, new SolidColorBrush(skin.Foreground),
            new SolidColorBrush(skin.CaptionForeground), new SolidColorBrush(skin.IconForeground)) { Owner = this }
            .ShowDialog();
    }

    private void Panic_Click(object sender, RoutedEventArgs e)
        => DiagnosticsLog.Panic($"track={_player.Path ?? "(none)"} pos={_player.Position.TotalSeconds:0.0}s state={_player.State}");

    private void OnClosed(object? sender, EventArgs e)
    {
        // Timers stop before the player is disposed, so no tick reads a disposed chain.
        _meterTimer.Stop();
        _heartbeatTimer.Stop();
        _scanner.Dispose();
        _player.Dispose();
        _coordinator?.Dispose();   // frees the slot
        DiagnosticsLog.Shutdown();
    }
}
