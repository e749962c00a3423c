/*
 * Keeps a bounded, thread-safe log of remote desktop session events and exports it as indented
 * JSON. Record validates each event's kind, generation and optional sizes, stamps the event with
 * the injected clock's UTC time, and appends it to a queue capped at 128 entries. When the queue
 * is full, the oldest entry is evicted and the eviction is counted. Snapshot, Clear, DroppedCount
 * and Export all take the same lock as Record, so each sees the queue and the dropped count
 * together. Export adds the runtime, Windows and architecture details supplied by the caller.
 */
using System.Text.Json;

namespace Dravonor.Rdp;

/// <summary>Remote desktop size reported by the native control, not a target resize request.</summary>
public sealed record RdpRemoteDesktopSize
{
    /// <summary>
    /// Holds the values without range checks; Record enforces the 1 to 32768 bounds when the size
    /// is logged.
    /// </summary>
    public RdpRemoteDesktopSize(int Width, int Height)
    {
        this.Width = Width;
        this.Height = Height;
    }

    public int Width { get; init; }

    public int Height { get; init; }
}

/// <summary>Local size, internal DPI and renegotiation information without IP or host identity.</summary>
public sealed record RdpDiagnosticEvent
{
    public RdpDiagnosticEvent(DateTimeOffset TimestampUtc, RdpDiagnosticEventKind Kind, long Generation, int? Code,
        RdpDisplaySize? Display = null, RdpRemoteDesktopSize? RemoteDisplay = null)
    {
        this.TimestampUtc = TimestampUtc;
        this.Kind = Kind;
        this.Generation = Generation;
        this.Code = Code;
        this.Display = Display;
        this.RemoteDisplay = RemoteDisplay;
    }

    public DateTimeOffset TimestampUtc { get; init; }

    public RdpDiagnosticEventKind Kind { get; init; }

    public long Generation { get; init; }

    public int? Code { get; init; }

    public RdpDisplaySize? Display { get; init; }

    public RdpRemoteDesktopSize? RemoteDisplay { get; init; }
}

/// <summary>Redacted event categories safe to include in local issue reports.</summary>
public enum RdpDiagnosticEventKind
{
    ControlInitialized,
    ControlInitializationFailed,
    PolicyVerified,
    EventSubscriptionFailed,
    ConnectionRequested,
    Connecting,
    Connected,
    LoginComplete,
    DisconnectRequested,
    Disconnected,
    FatalError,
    ResizeRequested,
    ResizeApplied,
    ResizeFailed,
    Closing,
    Disposed,
    CleanupFailed,
    RemoteDesktopSizeChanged,
    FitDesktopSelected,
    DynamicResolutionSelected,
}

/// <summary>
/// Bounded generation-aware diagnostics without IPs, names, credentials, clipboard, file paths or
/// bitmap content. Stored timestamps are UTC for deterministic ordering and export.
/// </summary>
public sealed class RdpSessionDiagnostics
{
    public const int MaximumEntries = 128;
    private readonly TimeProvider time;
    private readonly object gate = new();
    private readonly Queue<RdpDiagnosticEvent> entries = new();
    /// <summary>
    /// Number of entries evicted since construction or the last Clear; it stops at long.MaxValue
    /// rather than wrapping.
    /// </summary>
    private long dropped;

    /// <summary>
    /// Falls back to the system clock when no TimeProvider is given, so tests can pass a
    /// controllable one.
    /// </summary>
    public RdpSessionDiagnostics(TimeProvider? clock = null) => time = clock ?? TimeProvider.System;

    public long DroppedCount
    {
        get
        {
            lock (gate)
            {
                return dropped;
            }
        }
    }

    public void Record(
        RdpDiagnosticEventKind kind,
        long generation,
        int? code = null,
        RdpDisplaySize? display = null,
        RdpRemoteDesktopSize? remoteDisplay = null)
    {
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }
        if (generation < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(generation));
        }
        // Display widths must be even and within 200 to 8192, heights within 200 to 8192, and the
        // scale factor within 100 to 500; for example, a display 1921 wide is rejected because
        // 1921 % 2 is 1.
        if (display is not null &&
            (display.Width is < 200 or > 8192 || display.Width % 2 != 0 || display.Height is < 200 or > 8192 ||
             display.DesktopScaleFactor is < 100 or > 500))
        {
            throw new ArgumentException("Invalid display diagnostic dimensions.", nameof(display));
        }
        if (remoteDisplay is not null &&
            (remoteDisplay.Width is < 1 or > 32768 ||
             remoteDisplay.Height is < 1 or > 32768))
        {
            throw new ArgumentException("Invalid reported remote display dimensions.", nameof(remoteDisplay));
        }

        lock (gate)
        {
            // ToUniversalTime forces a zero offset even if the provider returns another offset,
            // which keeps stored timestamps comparable.
            var entry = new RdpDiagnosticEvent(time.GetUtcNow().ToUniversalTime(), kind, generation, code, display,
                remoteDisplay);
            // When the queue already holds 128 entries, the oldest is removed before enqueueing,
            // so the count never exceeds the cap.
            if (entries.Count == MaximumEntries)
            {
                entries.Dequeue();
                if (dropped < long.MaxValue)
                {
                    dropped++;
                }
            }

            entries.Enqueue(entry);
        }
    }

    public IReadOnlyList<RdpDiagnosticEvent> Snapshot()
    {
        lock (gate)
        {
            // Copies the queue into a new array, so later Record or Clear calls do not change the
            // returned list.
            return Array.AsReadOnly(entries.ToArray());
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            entries.Clear();
            dropped = 0;
        }
    }

    public string Export(Version runtimeVersion, Version windowsVersion, System.Runtime.InteropServices.Architecture architecture)
    {
        ArgumentNullException.ThrowIfNull(runtimeVersion);
        ArgumentNullException.ThrowIfNull(windowsVersion);
        if (!Enum.IsDefined(architecture))
        {
            throw new ArgumentOutOfRangeException(nameof(architecture));
        }

        lock (gate)
        {
            // Projects each entry to an anonymous shape with the kind as its name string. The
            // display is augmented with RdpDisplaySize.DeviceScaleFactor, which is read at export
            // time rather than stored per entry.
            var snapshot = entries.Select(entry => new
            {
                entry.TimestampUtc,
                Kind = entry.Kind.ToString(),
                entry.Generation,
                entry.Code,
                Display = entry.Display is { } display
                    ? new
                    {
                        display.Width,
                        display.Height,
                        display.DesktopScaleFactor,
                        PhysicalScale = RdpDisplaySize.DeviceScaleFactor,
                    }
                    : null,
                RemoteDisplay = entry.RemoteDisplay is { } remote
                    ? new { remote.Width, remote.Height }
                    : null,
            }).ToArray();
            // Serialized inside the lock, so Dropped matches the entries captured above.
            return JsonSerializer.Serialize(new
            {
                Schema = "dravonor-rdp-session-diagnostics-v1",
                GeneratedUtc = time.GetUtcNow().ToUniversalTime(),
                Runtime = runtimeVersion.ToString(),
                Windows = windowsVersion.ToString(),
                Architecture = architecture.ToString(),
                EntriesMax = MaximumEntries,
                Dropped = dropped,
                Entries = snapshot,
            }, new JsonSerializerOptions { WriteIndented = true });
        }
    }
}
