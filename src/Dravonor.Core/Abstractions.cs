namespace Dravonor.Core;

/// <summary>One SSH session tab.</summary>
/// <typeparam name="T">Session type.</typeparam>
/// <param name="Id">Stable tab identifier.</param>
/// <param name="Name">Optional caller-provided tab name.</param>
/// <param name="Session">Owned SSH session.</param>
/// <param name="RequiresExplicitBroadcastSelection">Identifies a host-key replacement until its host is deliberately included in broadcast.</param>
public sealed record SessionTab<T>(
    Guid Id,
    string Name,
    T Session,
    bool RequiresExplicitBroadcastSelection = false);

/// <summary>Keeps independent SSH sessions while retaining one selection.</summary>
public sealed class SessionTabs<T>(Action<T> close)
{
    /// <summary>Maximum SSH sessions and pending connection attempts.</summary>
    public const int MaximumSessions = 32;
    private readonly List<SessionTab<T>> tabs = [];
    private readonly HashSet<Guid> reservations = [];
    /// <summary>
    /// Session tabs with output received since the speaker announced that tab.
    /// SSH output is terminal feedback, not an alert dialog; keeping at most one
    /// marker per tab prevents a chatty SSH host from growing an unbounded queue.
    /// </summary>
    private readonly HashSet<Guid> outputActivity = [];
    /// <summary>Slots currently available to another local connection attempt.</summary>
    public int AvailableSlots => MaximumSessions - tabs.Count - reservations.Count;
    /// <summary>Connection attempts that have a reserved slot but no opened session.</summary>
    public int PendingAttempts => reservations.Count;

    /// <summary>Changes whenever the ordered tab list changes.</summary>
    public long Revision { get; private set; }

    /// <summary>Reserves a slot for one SSH connection attempt.</summary>
    /// <remarks>Call before opening the SSH shell or creating the terminal. This
    /// counts against <see cref="MaximumSessions"/> from the moment of reservation;
    /// dispose the handle to release a single attempt. <see cref="CloseAll"/>
    /// invalidates it for the current workspace generation.</remarks>
    public Reservation Reserve()
    {
        if (AvailableSlots <= 0) throw new InvalidOperationException($"At most {MaximumSessions} SSH tabs or pending connections can be open. Close a tab before connecting again.");
        var attempt = new Reservation(this);
        reservations.Add(attempt.Id);
        // The reservation bumps Revision so that close plans captured before this attempt become
        // invalid.
        ++Revision;
        return attempt;
    }

    /// <summary>Collects the current session identities before showing one close confirmation.</summary>
    /// <param name="include">Selects session-bearing tabs included in the action.</param>
    /// <remarks>For a per-tab action, capture only the selected tab. For workspace shutdown, capture every
    /// tab so a concurrent connection cannot be disposed merely because it was added while the confirmation was open.</remarks>
    public ClosePlan CaptureClosePlan(Func<SessionTab<T>, bool> include) =>
        new(this, tabs.Where(include).Select(tab => tab.Id).ToArray());

    /// <summary>Confirms that the displayed close plan and its visible attempts still describe the current workspace.</summary>
    /// <remarks>Asynchronous host-key replacement changes the owned session object and updates <see cref="Revision"/>.
    /// This catches that race before disposing the displayed session set or closing a connection while the user still
    /// thinks it was pending. A newly opened tab invalidates the shutdown plan rather than being closed implicitly.</remarks>
    public void ValidateClosePlan(ClosePlan plan)
    {
        // A plan from another instance, or one taken before any change to tabs, reservations or
        // names, is rejected. This includes reservations added or released, so pending attempts
        // shown in the confirmation must still match.
        if (!ReferenceEquals(plan.Owner, this) || plan.Revision != Revision) throw new InvalidOperationException("Open sessions or pending connections changed. Review the close action again.");
    }

    /// <summary>Ordered tabs.</summary>
    public IReadOnlyList<SessionTab<T>> Tabs => tabs.AsReadOnly();
    /// <summary>Selected tab.</summary>
    public Guid? SelectedId { get; private set; }
    /// <summary>Changes whenever every tab is closed or the session set is invalidated.</summary>
    public long Generation { get; private set; }

    /// <summary>Adds a new tab.</summary>
    /// <param name="expectedGeneration">Generation observed before connecting.</param>
    /// <param name="reservation">Slot reserved before the SSH session was opened; takes ownership and releases on success.</param>
    public Guid Add(string name, T session, long expectedGeneration, bool requiresExplicitBroadcastSelection = false, Reservation? reservation = null)
    {
        // The generation check rejects a session that connected across CloseAll. The reservation
        // must belong to this instance, belong to the current generation and still be held. A
        // reservation from an earlier generation cannot be used to add a tab, even if its slot was
        // reused.
        if (Generation != expectedGeneration || (reservation is not null && (!ReferenceEquals(reservation.Owner, this) || reservation.Generation != Generation || !reservations.Contains(reservation.Id))))
        {
            // The caller gives up ownership of the session when it calls Add. Every rejected
            // session is closed here so that no connection is orphaned.
            close(session); throw new OperationCanceledException("The workspace was closed while connecting.");
        }
        // The reservation is released before the capacity check. A reserved attempt therefore
        // frees its own slot and does not count twice against the limit.
        reservation?.Dispose();
        // Without a reservation this check can still fail when the limit is reached. The session
        // is then closed rather than left open.
        if (AvailableSlots <= 0) { close(session); throw new InvalidOperationException($"At most {MaximumSessions} SSH tabs or pending connections can be open."); }
        ++Revision;
        var id = Guid.NewGuid();
        tabs.Add(new(id, name, session, requiresExplicitBroadcastSelection));
        SelectedId = id;
        return id;
    }

    /// <summary>Atomically swaps a tab to a new transient session under one tab identity.</summary>
    /// <remarks>The displaced (old) session is closed; the tab is marked so broadcast
    /// excludes it until the speaker explicitly includes it again.</remarks>
    public void Replace(Guid id, T expectedSession, T replacement, long expectedGeneration)
    {
        int index = tabs.FindIndex(tab => tab.Id == id);
        // The reference comparison detects a concurrent replacement or close of the same tab. A
        // replacement that loses this race is closed so that two sessions never share one tab.
        if (Generation != expectedGeneration || index < 0 || !ReferenceEquals(tabs[index].Session, expectedSession)) { close(replacement); throw new OperationCanceledException("The source session changed while reconnecting."); }
        var current = tabs[index];
        // The tab identity stays the same, so selection and order are kept. The broadcast flag
        // forces explicit inclusion of the replaced host.
        tabs[index] = current with { Session = replacement, RequiresExplicitBroadcastSelection = true };
        // Output from the displaced session does not apply to the new one.
        outputActivity.Remove(id);
        // The revision changes before the old session closes, so a close plan captured earlier no
        // longer validates.
        ++Revision;
        // The old session is closed last, after the tab already holds the replacement.
        close(current.Session);
    }

    /// <summary>Tabs that require explicit selection before entering a new broadcast set.</summary>
    /// <param name="isConnected">Predicate deciding whether a tab still owns a live session in the UI.</param>
    /// <remarks>Defined in the core rather than inline in the speaker so the host-key replacement predicate
    /// is exercised directly, without any UI surface.</remarks>
    public IReadOnlyList<Guid> InitialBroadcastExclusions(Func<T, bool> isConnected) =>
        tabs.Where(tab => tab.RequiresExplicitBroadcastSelection || !isConnected(tab.Session)).Select(tab => tab.Id).ToArray();

    /// <summary>Adjacent tab by its current order.</summary>
    /// <param name="previous">True to return the previous tab; otherwise returns the next tab.</param>
    public Guid? AdjacentId(bool previous = false)
    {
        if (tabs.Count == 0) return null;
        int index = tabs.FindIndex(tab => tab.Id == SelectedId);
        // When nothing is selected, or the selection has gone stale, "next" starts from the first
        // tab and "previous" from the last.
        if (index < 0) return previous ? tabs[^1].Id : tabs[0].Id;
        // Adding Count − 1 steps backwards without a negative remainder. For example, with 4 tabs
        // at index 0 this gives index 3.
        return tabs[(index + (previous ? tabs.Count - 1 : 1)) % tabs.Count].Id;
    }

    /// <summary>Whether a tab has output activity that its speaker has not yet announced.</summary>
    public bool HasOutputActivity(Guid id) => outputActivity.Contains(id);

    /// <summary>Marks a background tab for one output-activity announcement.</summary>
    /// <param name="id">Session tab whose host produced terminal output.</param>
    /// <param name="tiledViewVisible">True when the terminal panel can display this tab live. Active tiles are not marked.</param>
    /// <returns>True the first time this tab becomes visibly stale and needs an announcement assigned.</returns>
    /// <remarks>Selected and actively tiled views are already on screen. Closed tabs and repeated output are ignored.</remarks>
    public bool MarkOutputActivity(Guid id, bool tiledViewVisible = false)
    {
        // Visible tabs never collect markers. Unknown ids are ignored so that late output from a
        // closed tab is not announced.
        if (tiledViewVisible || SelectedId == id || !tabs.Any(tab => tab.Id == id)) return false;
        // HashSet.Add returns false for a tab that is already marked, so a tab is announced at
        // most once.
        return outputActivity.Add(id);
    }

    /// <summary>Discards activity for sessions whose stream stopped without an exit announcement.</summary>
    public void ClearOutputActivity() => outputActivity.Clear();

    /// <summary>Selects a tab.</summary>
    public void Select(Guid? id)
    {
        if (id is not null && !tabs.Any(tab => tab.Id == id)) throw new ArgumentException("The session tab is no longer open.");
        SelectedId = id;
        // Selecting a tab puts it on screen, which consumes any pending marker.
        if (id is { } selected) outputActivity.Remove(selected);
    }

    /// <summary>Renames an open tab without changing its session or selection.</summary>
    /// <param name="id">Stable tab identifier.</param>
    /// <param name="name">Display name; trimmed before storage. Must be 1–80 non-control characters.</param>
    /// <remarks>Throws <see cref="ArgumentException"/> for an invalid name or a tab that is no longer open.
    /// Renaming bumps <see cref="Revision"/> only when the name actually changes.</remarks>
    public void Rename(Guid id, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        name = name.Trim();
        // Length is checked after trimming, so a name made only of whitespace fails.
        if (name.Length is < 1 or > 80 || name.Any(char.IsControl)) throw new ArgumentException("Use a session label of 1–80 characters without control characters.");
        int index = tabs.FindIndex(tab => tab.Id == id);
        if (index < 0) throw new ArgumentException("The session tab is no longer open.");
        if (tabs[index].Name == name) return;
        tabs[index] = tabs[index] with { Name = name };
        ++Revision;
    }

    /// <summary>Moves a tab to a zero-based destination in the ordered tab list.</summary>
    /// <remarks>Throws <see cref="ArgumentException"/> for an unknown tab and
    /// <see cref="ArgumentOutOfRangeException"/> for an out-of-range destination. The move
    /// does not change <see cref="SelectedId"/>; a no-op move leaves <see cref="Revision"/> unchanged.</remarks>
    public void Move(Guid id, int destinationIndex)
    {
        int current = tabs.FindIndex(tab => tab.Id == id);
        if (current < 0) throw new ArgumentException("The session tab is no longer open.");
        // The destination is an index into the list as it stands before the move. Count − 1 moves
        // the tab to the end.
        if (destinationIndex < 0 || destinationIndex >= tabs.Count) throw new ArgumentOutOfRangeException(nameof(destinationIndex));
        if (current == destinationIndex) return;
        var moved = tabs[current];
        tabs.RemoveAt(current);
        tabs.Insert(destinationIndex, moved);
        ++Revision;
    }

    /// <summary>Removes a tab and disposes its session.</summary>
    public void Close(Guid id)
    {
        var tab = tabs.FirstOrDefault(tab => tab.Id == id);
        if (tab is null) return;
        tabs.Remove(tab);
        ++Revision;
        outputActivity.Remove(id);
        if (SelectedId == id)
        {
            // Selection falls back to the last remaining tab, or null when none remain. The newly
            // selected tab is on screen, so its marker is cleared.
            SelectedId = tabs.LastOrDefault()?.Id;
            if (SelectedId is { } selected) outputActivity.Remove(selected);
        }
        // The session is closed after the bookkeeping, so state is consistent even if closing
        // throws.
        close(tab.Session);
    }

    /// <summary>Closes all sessions.</summary>
    public void CloseAll()
    {
        // Incrementing the generation invalidates every outstanding reservation and every
        // in-flight Add or Replace, without having to track them.
        ++Generation;
        ++Revision;
        // Tabs are snapshotted and state is cleared before any close runs. A close callback that
        // re-enters therefore sees an empty workspace.
        var current = tabs.ToArray();
        tabs.Clear();
        reservations.Clear();
        outputActivity.Clear();
        SelectedId = null;
        foreach (var tab in current) close(tab.Session);
    }

    /// <summary>One pending local connection attempt, holding a slot in <see cref="MaximumSessions"/>.</summary>
    /// <remarks>Dispose to release the slot once the attempt ends, whether it succeeded and was
    /// added as a tab or failed; after <see cref="CloseAll"/> the bound workspace generation makes
    /// this attempt's further use a safe no-op even if the slot was already reused.</remarks>
    public sealed class Reservation : IDisposable
    {
        internal readonly SessionTabs<T> Owner;
        internal readonly long Generation;
        internal readonly Guid Id = Guid.NewGuid();
        internal Reservation(SessionTabs<T> owner) { Owner = owner; Generation = owner.Generation; }

        /// <summary>Releases this attempt's slot. See the type remarks for the after-<see cref="CloseAll"/> contract.</summary>
        public void Dispose()
        {
            // Remove succeeds only once, so repeated Dispose calls change nothing. After CloseAll
            // the Id is no longer in the reservations set, and disposing also leaves Revision
            // unchanged.
            if (Owner.reservations.Remove(Id)) ++Owner.Revision;
        }
    }

    /// <summary>The exact ordered identities shown in a close confirmation.</summary>
    public sealed class ClosePlan
    {
        internal readonly SessionTabs<T> Owner;
        internal readonly long Revision;

        /// <summary>Ordered session tabs, including their stable identifiers, at planning time.</summary>
        public IReadOnlyList<Guid> Ids { get; }

        internal ClosePlan(SessionTabs<T> owner, Guid[] ids)
        {
            Owner = owner;
            Revision = owner.Revision;
            Ids = Array.AsReadOnly(ids);
        }
    }
}

/// <summary>One bounded direct SSH hop to a destination.</summary>
/// <param name="Host">Bastion host. It must not itself have a nested jump host.</param>
/// <param name="Credential">Credential selected for this bastion.</param>
public sealed record SshJumpRoute(Host Host, Credential Credential)
{
    /// <summary>Checks credential ownership before opening the bastion channel.</summary>
    /// <param name="target">Host reached after this bastion.</param>
    public void Validate(Host target)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(Host);
        ArgumentNullException.ThrowIfNull(Credential);
        // Only a single hop is allowed: the bastion must be SSH, must be the target's own jump
        // host, must differ from the target and must itself have no jump host. An empty bastion id
        // is refused so that it cannot match an unset reference.
        if (target.Protocol != ConnectionProtocol.Ssh || Host.Protocol != ConnectionProtocol.Ssh || target.JumpHostId != Host.Id ||
            target.Id == Host.Id || Host.Id == Guid.Empty || Host.JumpHostId is not null)
            throw new ArgumentException("An SSH route requires a distinct direct SSH jump host; nested jump hosts are not supported.");
        // The credential must be the one the bastion host selects, not just any valid credential.
        if (Host.CredentialId != Credential.Id) throw new ArgumentException("The jump credential does not belong to the jump host.");
        Credential.Validate();
    }
}

/// <summary>Transient password that may be saved only inside its host save operation.</summary>
public static class SshPasswordSignIn
{
    /// <summary>Binds a host to an unsaved password without mutating host and credential stores.</summary>
    public static Host BindTransient(Host host, Credential password)
    {
        // A host whose selected credential changed must be saved before connecting. Rejecting
        // another existing binding prevents an incomplete host selection from acquiring a password,
        // which would connect as the prior credential while the summary displayed this transient one.
        if (host.Protocol != ConnectionProtocol.Ssh || host.CredentialId is not null)
            throw new ArgumentException("An unchanged SSH host without a credential is required.");
        // The supplied secret may have been cleared from the UI after a save attempt failed.
        password.Validate();
        // Validate runs first, so an emptied secret is rejected whatever its kind.
        if (password.Kind != CredentialKind.Password)
            throw new ArgumentException("Enter a password for this connection.");
        return host with { CredentialId = password.Id };
    }

    /// <summary>Atomically replaces both named stores for a successful save-and-connect operation.</summary>
    public static Workspace Save(Workspace workspace, Host expectedHost, Credential password)
    {
        workspace.Validate();
        var assigned = BindTransient(expectedHost, password);
        // The host must still match the caller's copy by value, and the credential id must not
        // exist yet. A stale host or a second save of the same password therefore fails.
        if (!workspace.Hosts.Any(host => host == expectedHost) || workspace.Credentials.Any(item => item.Id == password.Id))
            throw new ArgumentException("The host or credential changed. Open the host again.");
        var updated = workspace with
        {
            Hosts = workspace.Hosts.Select(host => host.Id == expectedHost.Id ? assigned : host).ToArray(),
            Credentials = [.. workspace.Credentials, password]
        };
        // The combined result is validated again before it is returned. If validation fails, the
        // original workspace is left unchanged.
        updated.Validate();
        return updated;
    }
}

/// <summary>Server-provided fingerprint formatting.</summary>
public static class SshFingerprint
{
    /// <summary>Accepts a stored pin only as "SHA256:" followed by the unpadded Base64 of a 32-byte payload.</summary>
    public static bool IsValidPin(string? pin)
    {
        // "SHA256:" is 7 characters and 43 unpadded Base64 characters follow it, for 50 in total.
        // The length check rejects padded or truncated pins before decoding.
        if (pin is null || !pin.StartsWith("SHA256:", StringComparison.Ordinal) || pin.Length != 50) return false;
        try
        {
            // The 43 Base64 characters after the prefix encode 32 bytes with one padding character
            // dropped. Appending "=" restores valid padding, so an exact 32-byte decode accepts
            // only a 256-bit digest.
            return Convert.FromBase64String(pin[7..] + "=").Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

/// <summary>Accents an ANSI palette without changing indexes or backgrounds.</summary>
public static class TerminalAnsiPalette
{
    /// <summary>Normalizes an unknown Options value to the historical palette.</summary>
    public static string Normalize(string name) => name is "tango" or "solarized" ? name : "classic";

    /// <summary>Resolves an SGR 38/48;5 palette index.</summary>
    public static int Resolve(string name, int index)
    {
        if (index is < 0 or > 255) throw new ArgumentOutOfRangeException(nameof(index));
        // Colors are 24-bit RGB without an alpha channel.
        if (index < 16)
        {
            ReadOnlySpan<int> classic =
            [
                0x000000,0x800000,0x008000,0x808000,0x000080,0x800080,0x008080,0xc0c0c0,
                0x808080,0xff0000,0x00ff00,0xffff00,0x0000ff,0xff00ff,0x00ffff,0xffffff
            ];
            ReadOnlySpan<int> tangoAccents =
            [
                0x2e3436,0xcc0000,0x4e9a06,0xc4a000,0x3465a4,0x75507b,0x06989a,0xd3d7cf,
                0x555753,0xef2929,0x8ae234,0xfce94f,0x729fcf,0xad7fa8,0x34e2e2,0xeeeeec
            ];
            ReadOnlySpan<int> solarizedAccents =
            [
                0x073642,0xdc322f,0x859900,0xb58900,0x268bd2,0xd33682,0x2aa198,0xeee8d5,
                0x002b36,0xcb4b16,0x586e75,0x657b83,0x839496,0x6c71c4,0x93a1a1,0xfdf6e3
            ];
            return (Normalize(name) switch { "tango" => tangoAccents, "solarized" => solarizedAccents, _ => classic })[index];
        }
        if (index >= 232)
        {
            // Indices 232–255 form a 24-step gray ramp starting at 8 and rising by 10. For
            // example, 232 gives 8 (0x080808) and 255 gives 238 (0xeeeeee), so pure black and
            // white never appear here.
            int gray = 8 + (index - 232) * 10; return gray << 16 | gray << 8 | gray;
        }
        int cube = index - 16;
        // The cube levels are 0, 95, 135, 175, 215 and 255. Level 0 stays at zero instead of
        // starting at 55.
        static int Component(int n) => n == 0 ? 0 : 55 + n * 40;
        // Indices 16–231 are a 6×6×6 cube with red as the most significant digit. For example, 196
        // gives cube 180, which is digits 5,0,0, so the result is 0xff0000.
        return Component(cube / 36) << 16 | Component((cube / 6) % 6) << 8 | Component(cube % 6);
    }
}

/// <summary>An already-connected destination and its explicit Unicode input seam.</summary>
/// <remarks>Existing host/name constructions retain the legacy text-only transport. Shortcut input is available
/// through <see cref="ForInput"/>.</remarks>
/// <param name="SendAsync">Unicode text transport.</param>
public sealed record TerminalBroadcastTarget(Guid Id, string Name, Func<string, CancellationToken, Task> SendAsync)
{
    /// <summary>Unicode text transport used by the legacy constructions.</summary>
    public Func<string, CancellationToken, Task> SendAsync { get; init; } = SendAsync;
    /// <summary>Optional menu/Shift+Insert-capable transport. Null for the legacy text constructions.</summary>
    public Func<TerminalInput, CancellationToken, Task>? SendInputAsync { get; private init; }
    /// <summary>Optional wait for terminal output that follows a sent text.</summary>
    public Func<string, TerminalOutputWait>? BeginOutputWait { get; init; }

    /// <summary>Builds a target whose physical-key, paste and menu inputs use one transport.</summary>
    public static TerminalBroadcastTarget ForInput(Guid id, string name, Func<TerminalInput, CancellationToken, Task> send)
    {
        ArgumentNullException.ThrowIfNull(send);
        // Plain text is routed through the same input transport, so both entry points share one
        // channel.
        return new(id, name, (text, ct) => send(new TerminalInput.Text(text), ct)) { SendInputAsync = send };
    }
}
