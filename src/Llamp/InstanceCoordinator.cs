using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Llamp;

/// <summary>
/// Cross-instance connective tissue.
///
/// Design — slot-per-instance:
///   - Each running instance claims a stable slot (1–4) by abandoning-checked mutex
///     "Llamp.Slot.{n}". Slots are reused if the instance exits, so the user can
///     close instance 2 and the next launch reclaims slot 2.
///   - The slot owner keeps a named-pipe server "Llamp.Handoff.Slot.{n}" alive that
///     accepts newline-separated paths or commands from a client.
///   - The MMF "Llamp.WindowRects" holds a 64-byte layout: four (Int32 x4) blocks
///     per slot — Left, Top, Right, Bottom — written by each instance so peers can
///     read each other's positions for edge-snap math.
///
/// Naming: local names only — never GLOBAL\.
/// </summary>
public sealed class InstanceCoordinator : IDisposable
{
    public const int MaxInstances = 4;

    /// <summary>The one and only path the pipe transmits to signal "close this instance".
    /// The leading \u0001 (SOH) keeps it off any legit file path's namespace so a crafted file
    /// path can never spoof a close request.</summary>
    public const string CloseRequestSentinel = "\u0001LLAMP-CLOSE";

    /// <summary>Enqueue request sentinel.</summary>
    public const string EnqueueSentinel = "LLAMP-ENQUEUE";

    /// <summary>Window scale propagation prefix.</summary>
    public const string ScaleSentinelPrefix = "LLAMP-SCALE:";

    /// <summary>Deck rename propagation prefix.</summary>
    public const string DeckNameSentinelPrefix = "LLAMP-DECKNAME:";

    /// <summary>DJ request prefix.</summary>
    public const string DjRequestSentinelPrefix = "LLAMP-DJREQUEST:";

    /// <summary>Window minimize/restore propagation. Bare sentinel tokens, same shape as
    /// CloseRequestSentinel/EnqueueSentinel above.</summary>
    public const string MinimizeSentinel = "LLAMP-MINIMIZE";
    public const string RestoreSentinel = "LLAMP-RESTORE";
    public const string ReconcileSentinel = "LLAMP-RECONCILE";

    private const string SlotMutexPrefix = "Llamp.Slot.";
    private const string MarkOwnerMutexName = "Llamp.MarkButtonOwner";
    private const string HandoffPipePrefix = "Llamp.Handoff.Slot.";

    private Mutex? _slotMutex;
    private Mutex? _markMutex;
    private bool _ownsMark;
    private CancellationTokenSource? _handoffCts;

    /// <summary>Assigned after <see cref="ClaimSlot"/> returns. Zero before then.</summary>
    public int Slot { get; private set; }

    /// <summary>
    /// Claims the first free slot, trying <paramref name="preferred"/> (1–4, default
    /// 0 = no preference) first. Returns the claimed slot, or 0 if all are taken.
    /// </summary>
    public int ClaimSlot(int preferred = 0)
    {
        foreach (var slot in SlotOrder(preferred))
        {
            // Named mutexes are per-session local names; the first instance to create and hold
            // "Llamp.Slot.n" owns that slot for its lifetime.
            var m = new Mutex(false, SlotMutexPrefix + slot);
            bool owns;
            try
            {
                // A zero timeout makes this a probe, not a wait, so a launch never blocks on a
                // slot held by a running peer.
                owns = m.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is handed to the waiter, so the dead owner's slot is taken
                // over instead of being lost until reboot.
                owns = true; // previous owner died; we got the mutex
            }
            if (owns)
            {
                _slotMutex = m;
                Slot = slot;
                return slot;
            }
            // A mutex we failed to acquire is disposed at once so this process does not keep the
            // name alive.
            m.Dispose();
        }
        // Zero means all four slots are held; Slot also stays 0, which makes the slot-gated
        // publish and server calls no-ops.
        return 0;
    }

    /// <summary>
    /// The preferred slot first when it's valid, then the remaining 1–4 ascending.
    /// </summary>
    private static IEnumerable<int> SlotOrder(int preferred)
    {
        // A preferred value outside 1–4, including the default 0, is skipped, giving plain
        // ascending order.
        if (preferred is >= 1 and <= MaxInstances)
            yield return preferred; // an invalid preferred value just falls through to the loop below
        for (int slot = 1; slot <= MaxInstances; slot++)
            if (slot != preferred)
                yield return slot;
    }

    /// <summary>Non-destructive probe: does slot <paramref name="slot"/> have a live owner?</summary>
    public static bool IsSlotOccupied(int slot)
    {
        if (slot < 1 || slot > MaxInstances) return false;
        try
        {
            // The name exists only while some process has a handle open; ClaimSlot disposes
            // mutexes it fails to acquire, so a probe that succeeds means a handle is held
            // somewhere.
            using var _ = Mutex.OpenExisting(SlotMutexPrefix + slot);
            return true; // openable => a live instance holds it (we never keep it open)
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false; // no owner
        }
        catch
        {
            return false; // if we can't probe, assume free
        }
    }

    /// <summary>
    /// Mark-button host election: the instance that takes the named mutex first owns
    /// the mark button until it releases it or exits.
    /// </summary>
    public bool TryAcquireMarkOwnership()
    {
        if (_ownsMark) return true;
        _markMutex ??= new Mutex(false, MarkOwnerMutexName);
        try
        {
            // Ownership is tied to this thread; ReleaseMarkOwnership must run on the same thread
            // or ReleaseMutex throws, which is swallowed below.
            if (_markMutex.WaitOne(0)) _ownsMark = true;
        }
        catch (AbandonedMutexException)
        {
            _ownsMark = true; // previous owner died
        }
        return _ownsMark;
    }

    public void ReleaseMarkOwnership()
    {
        if (_ownsMark && _markMutex != null)
        {
            try { _markMutex.ReleaseMutex(); } catch { }
        }
        _ownsMark = false;
    }

    /// <summary>Start a background named-pipe accept loop on our claimed slot. Each
    /// connection's payload (UTF-8, newline-separated paths) is forwarded to onFiles.</summary>
    public void StartHandoffServer(Action<IReadOnlyList<string>> onFiles)
    {
        if (Slot < 1) return;
        _handoffCts = new CancellationTokenSource();
        _ = Task.Run(() => HandoffLoop(Slot, onFiles, _handoffCts.Token));
    }

    private static async Task HandoffLoop(int slot, Action<IReadOnlyList<string>> onFiles, CancellationToken ct)
    {
        string name = HandoffPipePrefix + slot;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // One server instance per slot name; the loop builds a new one after each client,
                // so clients connect one at a time.
                using var server = new NamedPipeServerStream(
                    name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct);
                using var reader = new StreamReader(server, Encoding.UTF8);
                // The payload ends when the client closes its end, which SendHandoff does when it
                // disposes its stream.
                string raw = await reader.ReadToEndAsync(ct);
                // Blank lines and surrounding whitespace are dropped; an empty payload never
                // reaches onFiles.
                var paths = raw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (paths.Length > 0) onFiles(paths);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Non-cancellation errors are logged and the loop keeps listening, so one bad
                // client does not stop the handoff server.
                DiagnosticsLog.Error("HANDOFF", $"server (slot {slot}): {ex.Message}");
            }
        }
    }

    /// <summary>Send paths (one per line) via the local named pipe to the
    /// owner in slot N, with a 2-second connect timeout so a stalled owner
    /// can't deadlock the launcher.</summary>
    public static bool SendHandoff(int slot, IReadOnlyList<string> paths)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", HandoffPipePrefix + slot, PipeDirection.Out);
            // Connect throws TimeoutException after 2000 ms, which is caught below and reported as
            // false.
            client.Connect(2000);
            // UTF-8 without a byte-order mark, so the first line the server reads does not start
            // with a stray BOM.
            using var writer = new StreamWriter(client, new UTF8Encoding(false));
            writer.Write(string.Join("\n", paths));
            writer.Flush();
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("HANDOFF", $"send to slot {slot}: {ex.Message}");
            return false;
        }
    }

    // ========================================================================
    // Window-rect MMF for snap-to-peer (16 bytes per slot: 4 * Int32 left/top/right/bottom).
    // ========================================================================

    private const string WindowRectMapName = "Llamp.WindowRects";
    private const int RectBytes = 4 * 4;
    private MemoryMappedFile? _rectMap;
    private MemoryMappedViewAccessor? _rectView;

    private void EnsureRectMap()
    {
        if (_rectView != null) return;
        // 64-byte total: 16 bytes per slot ([left, top, right, bottom] as int32 LE).
        _rectMap = MemoryMappedFile.CreateOrOpen(WindowRectMapName, 64);
        _rectView = _rectMap.CreateViewAccessor(0, 64);
    }

    /// <summary>Write this instance's current window rectangle.</summary>
    public void PublishRect(int left, int top, int right, int bottom)
    {
        if (Slot < 1) return;
        try
        {
            EnsureRectMap();
            // Example: slot 3 writes at (3 - 1) * 16 = 32, filling bytes 32 through 47 of the
            // 64-byte map.
            long off = (Slot - 1) * RectBytes;
            _rectView!.Write(off + 0, left);
            _rectView.Write(off + 4, top);
            _rectView.Write(off + 8, right);
            _rectView.Write(off + 12, bottom);
        }
        catch (Exception ex) { DiagnosticsLog.Error("SNAP", "publish: " + ex.Message); }
    }

    /// <summary>Read another slot's last-published rect. Returns false if the slot
    /// has never published.</summary>
    public bool TryGetRect(int slot, out int left, out int top, out int right, out int bottom)
    {
        left = top = right = bottom = 0;
        if (slot < 1 || slot > MaxInstances) return false;
        try
        {
            EnsureRectMap();
            long off = (slot - 1) * RectBytes;
            left = _rectView!.ReadInt32(off + 0);
            top = _rectView.ReadInt32(off + 4);
            right = _rectView.ReadInt32(off + 8);
            bottom = _rectView.ReadInt32(off + 12);
            // Guard against zero-initialised rects from launch races — these are valid
            // coordinates (top-left of primary monitor) but mean "hasn't published yet".
            return right > left && bottom > top;
        }
        catch { return false; }
    }

    // ========================================================================
    // Link-group flag (Int32): all-or-nothing toggle shared by every instance.
    // ========================================================================

    private const string LinkStateMapName = "Llamp.LinkState";
    private MemoryMappedFile? _linkMap;
    private MemoryMappedViewAccessor? _linkView;

    private MemoryMappedViewAccessor LinkView()
    {
        if (_linkView == null)
        {
            // Whichever instance opens the map first creates it zero-filled, so the link flag
            // starts off.
            _linkMap = MemoryMappedFile.CreateOrOpen(LinkStateMapName, 4);
            _linkView = _linkMap.CreateViewAccessor(0, 4);
        }
        return _linkView;
    }

    public bool LinkEnabled
    {
        get { try { return LinkView().ReadInt32(0) != 0; } catch { return false; } }
    }

    public void SetLinkEnabled(bool on)
    {
        try { LinkView().Write(0, on ? 1 : 0); } catch { }
    }

    // ========================================================================
    // Group-drag targets: the dragging instance publishes a target top-left for
    // every slot; each instance reads only its own.
    //
    // Layout: session i32, anchorSlot i32, groupMask i32, then per slot (1-4) left i32,
    // top i32 (44 bytes total). Writers: the dragging instance only.
    // ========================================================================

    private const string GroupMoveMapName = "Llamp.GroupMove";
    /// <summary>
    /// Three header ints plus a left/top pair for each of four slots: 11 ints, 44 bytes.
    /// </summary>
    private const int GroupInts = 3 + 4 * 2;
    private MemoryMappedFile? _groupMap;
    private MemoryMappedViewAccessor? _groupView;

    private MemoryMappedViewAccessor GroupView()
    {
        if (_groupView == null)
        {
            _groupMap = MemoryMappedFile.CreateOrOpen(GroupMoveMapName, GroupInts * 4);
            _groupView = _groupMap.CreateViewAccessor(0, GroupInts * 4);
        }
        return _groupView;
    }

    /// <summary>Publish one session's targets. targetsBySlot[i] = slot i+1's desired
    /// top-left (absolute). session must be fresh per gesture so a stale leftover
    /// from a finished drag can never re-snap.</summary>
    public void WriteGroupTargets(int session, int anchorSlot, int groupMask,
                                  (int left, int top)[] targetsBySlot)
    {
        try
        {
            var v = GroupView();
            v.Write(4, anchorSlot);
            v.Write(8, groupMask);
            // targetsBySlot must have at least four entries; a shorter array throws, and the catch
            // leaves the map partly written.
            for (int i = 0; i < 4; i++)
            {
                v.Write(12 + i * 8, targetsBySlot[i].left);
                v.Write(16 + i * 8, targetsBySlot[i].top);
            }
            // The session goes last, so a reader polling mid-write never sees a new session
            // with the previous gesture's targets.
            v.Write(0, session);
        }
        catch { }
    }

    /// <summary>Clear the session on drop so no reader's leftover target matches
    /// again.</summary>
    public void ClearGroupDrag()
    {
        try { GroupView().Write(0, 0); } catch { }
    }

    /// <summary>Read this instance's own target for its slot. False when nothing is
    /// published — caller then does nothing. groupMask: the publishing gesture's mask.</summary>
    public bool TryGetGroupTarget(int slot, out int session, out int anchorSlot, out int groupMask,
                                  out int left, out int top)
    {
        session = anchorSlot = groupMask = left = top = 0;
        if (slot < 1 || slot > MaxInstances) return false;
        try
        {
            var v = GroupView();
            session = v.ReadInt32(0);
            // Session 0 is reserved for "no drag", so a published session must never be 0.
            if (session == 0) return false;
            anchorSlot = v.ReadInt32(4);
            groupMask = v.ReadInt32(8);
            left = v.ReadInt32(12 + (slot - 1) * 8);
            top = v.ReadInt32(16 + (slot - 1) * 8);
            return true;
        }
        catch { return false; }
    }

    // ========================================================================
    // Activity timestamps (UTC ticks Int64[4], 32 bytes): every instance writes ITS
    // OWN slot's stamp on user interaction, so a fresh open can go to the most
    // recently used instance.
    // ========================================================================

    private const string ActivityMapName = "Llamp.Activity";
    private const int ActivityBytes = 8;
    private MemoryMappedFile? _activityMap;
    private MemoryMappedViewAccessor? _activityView;

    private MemoryMappedViewAccessor ActivityView()
    {
        if (_activityView == null)
        {
            _activityMap = MemoryMappedFile.CreateOrOpen(ActivityMapName, MaxInstances * ActivityBytes);
            _activityView = _activityMap.CreateViewAccessor(0, MaxInstances * ActivityBytes);
        }
        return _activityView;
    }

    /// <summary>Stamp "now" for this instance's slot. Writer: every instance, for itself only.</summary>
    public void TouchActivity()
    {
        if (Slot < 1) return;
        // The cast to long keeps the offset math in 64 bits; slot 2 stamps bytes 8 through 15.
        try { ActivityView().Write((Slot - 1) * (long)ActivityBytes, DateTime.UtcNow.Ticks); }
        catch { }
    }

    /// <summary>Most recently active slot among the occupied ones (0 if none is occupied).</summary>
    public static int GetMostRecentActiveSlot()
    {
        long best = -1;
        int bestSlot = 0;
        try
        {
            // A static call with its own short-lived handles, so it works before any instance
            // state exists; if no instance holds the map open it is created afresh with zero
            // stamps.
            using var map = MemoryMappedFile.CreateOrOpen(ActivityMapName, MaxInstances * ActivityBytes);
            using var view = map.CreateViewAccessor(0, MaxInstances * ActivityBytes);
            for (int s = 1; s <= MaxInstances; s++)
            {
                // Free slots are skipped, so stale stamps left by an exited instance never win.
                if (!IsSlotOccupied(s)) continue;
                long stamp = view.ReadInt64((s - 1) * (long)ActivityBytes);
                // The first occupied slot always wins the initial compare even with a zero stamp;
                // ties keep the lower slot.
                if (bestSlot == 0 || stamp > best) { best = stamp; bestSlot = s; }
            }
        }
        catch { /* no preference */ }
        return bestSlot;
    }

    // ========================================================================
    // Window-HWND MMF (Int64[4], 32 bytes): each instance publishes its own
    // window handle.
    // ========================================================================

    private const string HwndMapName = "Llamp.Hwnds";
    private const int HwndBytes = 8;
    private MemoryMappedFile? _hwndMap;
    private MemoryMappedViewAccessor? _hwndView;

    private MemoryMappedViewAccessor HwndView()
    {
        if (_hwndView == null)
        {
            _hwndMap = MemoryMappedFile.CreateOrOpen(HwndMapName, MaxInstances * HwndBytes);
            _hwndView = _hwndMap.CreateViewAccessor(0, MaxInstances * HwndBytes);
        }
        return _hwndView;
    }

    /// <summary>Publish this instance's own window handle.
    /// Writer: every instance, for itself only.</summary>
    public void PublishHwnd(nint hwnd)
    {
        if (Slot < 1) return;
        try { HwndView().Write((Slot - 1) * (long)HwndBytes, hwnd.ToInt64()); }
        catch (Exception ex) { DiagnosticsLog.Error("GROUP", "publish hwnd: " + ex.Message); }
    }

    /// <summary>Read any slot's last-published HWND (0/false if it never published —
    /// e.g. an early exit before the window existed).</summary>
    public bool TryGetHwnd(int slot, out nint hwnd)
    {
        hwnd = nint.Zero;
        if (slot < 1 || slot > MaxInstances) return false;
        try
        {
            long v = HwndView().ReadInt64((slot - 1) * (long)HwndBytes);
            // Zero reads as "never published", since the map starts zero-filled.
            if (v == 0) return false;
            hwnd = new nint(v);
            return true;
        }
        catch { return false; }
    }

    // ========================================================================
    // Broadcast helper for peer notifications.
    // ========================================================================

    /// <summary>Fire-and-forget broadcast of a one-line command to all other instances.</summary>
    public static void BroadcastToOthers(int mySlot, string message)
    {
        for (int s = 1; s <= MaxInstances; s++)
        {
            if (s == mySlot) continue;
            if (!IsSlotOccupied(s)) continue;
            // Copies the slot into a local per iteration so each task sends to its own slot.
            int slot = s;
            // Each send runs on the thread pool, so a slow peer's 2-second connect timeout does
            // not block the caller or other sends.
            _ = Task.Run(() => SendHandoff(slot, new[] { message }));
        }
    }

    /// <summary>
    /// Labels follow slot number, not screen position; out-of-range slots give an empty string.
    /// </summary>
    public static string SlotLabel(int slot) => slot switch
    {
        1 => "Left",
        2 => "Right",
        3 => "Middle",
        4 => "Fourth",
        _ => string.Empty,
    };

    public void Dispose()
    {
        // Cancelling stops the accept loop at its next await; the pipe server itself is disposed
        // by that loop.
        try { _handoffCts?.Cancel(); } catch { }
        try { _rectView?.Dispose(); } catch { }
        try { _rectMap?.Dispose(); } catch { }
        try { _linkView?.Dispose(); } catch { }
        try { _linkMap?.Dispose(); } catch { }
        try { _groupView?.Dispose(); } catch { }
        try { _groupMap?.Dispose(); } catch { }
        try { _activityView?.Dispose(); } catch { }
        try { _activityMap?.Dispose(); } catch { }
        try { _hwndView?.Dispose(); } catch { }
        try { _hwndMap?.Dispose(); } catch { }
        ReleaseMarkOwnership();
        if (_markMutex != null) { try { _markMutex.Dispose(); } catch { } _markMutex = null; }
        // The slot mutex is released last so that the slot is freed only after this instance's
        // shared-memory views are gone.
        if (_slotMutex != null) { try { _slotMutex.ReleaseMutex(); } catch { } try { _slotMutex.Dispose(); } catch { } _slotMutex = null; }
    }
}
