/*
 * A terminal tab that opens an SSH session, appends remote output to a shared screen buffer from a
 * background read loop, and repaints a label from that buffer on a 50 ms dispatcher timer, but
 * only when a dirty flag says something changed. The read loop, the render tick and resizing all
 * touch the buffer and flag, so each access takes the same lock. Start begins the timer and
 * connection once; Stop cancels the shared token, which ends the read loop so its finally block
 * disposes the session. The entry's Enter key, the soft keys and the action buttons all send
 * through one path that a single-permit semaphore serializes.
 */
using Dravonor.Core;
using Dravonor.Ssh;

namespace Dravonor.App;

public sealed class TerminalView : ContentView
{
    private readonly Host host;
    private readonly Credential credential;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// One permit, so at most one send is in flight and text from buttons and Enter cannot
    /// interleave on the session.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    /// <summary>
    /// Guards both buffer and dirty, which the read loop, Render and Resize all use.
    /// </summary>
    private readonly object bufferGate = new();
    /// <summary>
    /// Begins at 80×24 so the connect request has a geometry before any layout measurement; Resize
    /// replaces it once the scroll view has a real size.
    /// </summary>
    private readonly TerminalBuffer buffer = new(80, 24, TerminalScrollback.DefaultLines);
    private readonly Label output = new()
    {
        TextColor = Color.FromArgb("DBE8F4"), FontSize = 14, LineBreakMode = LineBreakMode.NoWrap,
        FontFamily = DeviceInfo.Platform == DevicePlatform.WinUI ? "Consolas" : DeviceInfo.Platform == DevicePlatform.Android ? "monospace" : "Menlo",
    };
    private readonly Label status = new() { Text = "Connecting…", TextColor = Colors.LightSlateGray };
    private readonly Entry input = new() { Placeholder = "Type text, then Enter to send a line", IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
    private readonly CheckBox follow = new() { IsChecked = true };
    private readonly ScrollView scroll;

    private ITerminalSession? session;
    private IDispatcherTimer? timer;
    /// <summary>
    /// started and stopped make Start and Stop run only once; dirty means the buffer changed since
    /// the last repaint.
    /// </summary>
    private bool started, stopped, dirty;
    private Task? connectionTask;

    public TerminalView(Host host, Credential credential)
    {
        this.host = host;
        this.credential = credential;
        BackgroundColor = Color.FromArgb("0B1423");
        scroll = new ScrollView { Content = output, Orientation = ScrollOrientation.Both, BackgroundColor = Color.FromArgb("081321") };
        scroll.SizeChanged += (_, _) => Resize();
        input.Completed += async (_, _) => await SendInputAsync(appendReturn: true);

        // The soft-keyboard bar holds the keys a keyboardless phone can't
        // type (Ctrl+C interrupt, ^D EOF, arrows, Tab, Esc...).
        var keys = new HorizontalStackLayout { Spacing = 6 };
        foreach (var (label, data) in new[] { ("Ctrl+C", "\x03"), ("Ctrl+D", "\x04"), ("Ctrl+L", "\x0C"), ("Tab", "\t"), ("Esc", "\x1b"), ("↑", "\x1b[A"), ("↓", "\x1b[B"), ("←", "\x1b[D"), ("→", "\x1b[C"), ("Backspace", "\x7f") })
            keys.Add(Button(label, () => SendAsync(data)));

        var actions = new HorizontalStackLayout { Spacing = 8 };
        actions.Add(Button("Send line", () => SendInputAsync(appendReturn: true)));
        actions.Add(Button("Send text", () => SendInputAsync(appendReturn: false)));
        var toggle = new CheckBox();
        toggle.CheckedChanged += (_, e) => input.IsPassword = e.Value;
        actions.Add(toggle);
        actions.Add(new Label { Text = "Hide typing", VerticalOptions = LayoutOptions.Center });
        actions.Add(follow);
        actions.Add(new Label { Text = "Follow output", VerticalOptions = LayoutOptions.Center });

        Content = new Grid
        {
            Padding = 12,
            RowSpacing = 8,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto),
            },
        };
        ((Grid)Content).Add(status, 0, 0);
        ((Grid)Content).Add(scroll, 0, 1);
        ((Grid)Content).Add(input, 0, 2);
        ((Grid)Content).Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = keys }, 0, 3);
        ((Grid)Content).Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = actions }, 0, 4);
    }

    /// <summary>
    /// Wraps an async action in a Clicked handler; the send paths it wraps catch their own failures
    /// and return false.
    /// </summary>
    private static Button Button(string label, Func<Task> action)
    {
        var button = new Button { Text = label };
        button.Clicked += async (_, _) => await action();
        return button;
    }

    public void Start()
    {
        if (started)
        {
            return;
        }
        started = true;
        timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(50);
        timer.Tick += Render;
        timer.Start();
        connectionTask = ConnectAndReadAsync();
    }

    private async Task ConnectAndReadAsync()
    {
        try
        {
            var opened = await SshTerminalSession.ConnectAsync(
                host,
                credential,
                buffer.Columns,
                buffer.Rows,
                lifetime.Token);
            // Stop can run while ConnectAsync is still pending; the session opened here is then
            // disposed directly, because the finally block only disposes what was stored in
            // session.
            if (stopped)
            {
                await opened.DisposeAsync();
                return;
            }
            session = opened;
            status.Text = $"Connected · {host.Address}:{host.Port} · verified host key";
            // Resize runs again now because size changes before connection only updated the local
            // buffer; the session was null then, so the size is sent even if the buffer has it.
            Resize(connected: true);
            // Each chunk marks the buffer dirty instead of repainting, so a burst of output
            // becomes one repaint on the next 50 ms tick.
            await foreach (var chunk in opened.ReadOutputAsync(lifetime.Token))
            {
                lock (bufferGate)
                {
                    buffer.Append(chunk);
                    dirty = true;
                }
            }
            // The loop finishing without cancellation means the remote side closed its output
            // stream.
            if (!stopped)
            {
                status.Text = "Remote session ended. Close this tab and open the host again to reconnect.";
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            if (!stopped)
            {
                status.Text = "Session failed. Check connectivity, credentials and the verified host-key fingerprint.";
            }
        }
        finally
        {
            // Session is cleared before disposal so SendAsync and Resize see null and stop using
            // it.
            var active = session;
            session = null;
            if (active is not null)
            {
                await active.DisposeAsync();
            }
        }
    }

    private async Task SendInputAsync(bool appendReturn)
    {
        string text = input.Text ?? "";
        // Enter adds a carriage return, so "ls" is sent as "ls\r".
        var value = text + (appendReturn ? "\r" : "");
        // Input is cleared only after a successful send, so text that failed to go out stays in
        // the box.
        if (await SendAsync(value))
        {
            input.Text = "";
        }
    }

    private async Task<bool> SendAsync(string text)
    {
        // Cheap check before waiting on the gate; the session is checked again once the gate is
        // held.
        if (stopped || session is null)
        {
            return false;
        }
        bool acquired = false;
        try
        {
            await sendGate.WaitAsync(lifetime.Token);
            acquired = true;
            // Re-read after acquiring the gate because the read loop's finally may have cleared
            // session during the wait.
            var activeSession = session;
            if (activeSession is null)
            {
                return false;
            }
            await activeSession.SendAsync(text, lifetime.Token);
            return true;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Cancellation from Stop is expected and leaves the status text as Stop set it.
            return false;
        }
        catch (Exception)
        {
            status.Text = "Unable to send: session disconnected.";
            return false;
        }
        finally
        {
            // Released only if WaitAsync succeeded; a cancelled wait holds no permit, and
            // releasing anyway would raise the count above one and throw.
            if (acquired)
            {
                sendGate.Release();
            }
        }
    }

    /// <summary>
    /// async void because it is a timer Tick handler and must match the event signature.
    /// </summary>
    private async void Render(object? sender, EventArgs args)
    {
        if (!IsVisible || stopped)
        {
            return;
        }
        string screen;
        lock (bufferGate)
        {
            if (!dirty)
            {
                return;
            }
            dirty = false;
            // The snapshot is taken under the lock and the label is updated outside it, so the
            // read loop waits only for the copy.
            screen = buffer.Snapshot();
        }
        output.Text = screen;
        if (follow.IsChecked && !stopped)
        {
            try
            {
                // Scrolls to the label's full height, which pins the view to the newest output.
                await scroll.ScrollToAsync(0, Math.Max(0, output.Height), false);
            }
            catch (Exception) when (stopped)
            {
            }
        }
    }

    private void Resize(bool connected = false)
    {
        // Before layout the scroll view reports no usable size, and a geometry derived from it
        // would be meaningless.
        if (scroll.Width <= 0 || scroll.Height <= 0)
        {
            return;
        }
        // Monospace geometry estimate for the current DIP measurements.
        int columns = Math.Clamp((int)(scroll.Width / 8.5), 10, 300);
        int rows = Math.Clamp((int)(scroll.Height / 18.0), 2, 100);
        lock (bufferGate)
        {
            // Identical geometry returns early so repeated SizeChanged events don't send redundant
            // remote resizes, except the first one after connecting.
            if (columns == buffer.Columns && rows == buffer.Rows && !connected)
            {
                return;
            }
            buffer.Resize(columns, rows);
            dirty = true;
        }
        try
        {
            // Before connecting, session is null and only the local buffer changes; the call after
            // connect sends the stored size.
            session?.Resize(columns, rows);
        }
        catch (Exception)
        {
            status.Text = "Terminal resize failed; reopen the session if needed.";
        }
    }

    public void Stop()
    {
        if (stopped)
        {
            return;
        }
        // stopped is set before Cancel so the read loop's exception handlers and Render see it and
        // leave the status alone.
        stopped = true;
        lifetime.Cancel();
        if (timer is not null)
        {
            timer.Stop();
            // The handler is detached and the timer dropped so no tick can repaint after the view
            // stops.
            timer.Tick -= Render;
            timer = null;
        }
        status.Text = "Disconnected.";
        input.Text = "";
    }
}
