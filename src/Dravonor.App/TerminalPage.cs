/*
 * Runs an interactive SSH terminal on a page: it connects to a host, shows the remote output, and
 * sends typed lines or control keys. When the page first appears, it starts a 50 ms dispatcher
 * timer and a background loop that connects and then reads. The loop appends each output chunk to
 * a shared TerminalBuffer under bufferGate and sets dirty. The timer's Render copies a snapshot
 * into the label only when dirty is set. Stop is reached from OnDisappearing or from the window
 * stopping; it cancels the shared lifetime token, which ends the read loop, and the loop's finally
 * block disposes the session.
 */
using Dravonor.Core;
using Dravonor.Ssh;

namespace Dravonor.App;

public sealed class TerminalPage : ContentPage
{
    private readonly Host host;
    private readonly Credential credential;
    private readonly SshJumpRoute? jump;
    /// <summary>
    /// One token shared by connecting, reading and sending; Stop cancels it exactly once.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Lets only one send run at a time, so bytes from the key buttons and the Entry never
    /// interleave on the session.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    /// <summary>
    /// Guards buffer and dirty, which the read loop, Render and Resize all touch.
    /// </summary>
    private readonly object bufferGate = new();
    /// <summary>
    /// The buffer starts at 80x24 until Resize measures the scroll view; whatever size it holds is
    /// passed to ConnectAsync.
    /// </summary>
    private readonly TerminalBuffer buffer = new(80, 24, TerminalScrollback.DefaultLines);
    private readonly Label output;
    private readonly Label status;
    private readonly Entry input;
    private readonly CheckBox follow;
    private readonly ScrollView scroll;
    private ITerminalSession? session;
    private IDispatcherTimer? timer;
    private Window? observedWindow;
    /// <summary>
    /// started makes the startup one-shot, and stopped is never reset, so a page cannot reconnect
    /// after Stop; the status text tells the user to reopen it.
    /// </summary>
    private bool started;
    private bool stopped;
    private bool dirty;
    private Task? connectionTask;

    public TerminalPage(Host host, Credential credential, SshJumpRoute? jump = null)
    {
        this.host = host;
        this.credential = credential;
        this.jump = jump;
        Title = $"SSH · {host.Name}";
        BackgroundColor = Color.FromArgb("0B1423");
        output = new Label
        {
            TextColor = Color.FromArgb("DBE8F4"),
            FontSize = 14,
            LineBreakMode = LineBreakMode.NoWrap,
            FontFamily = DeviceInfo.Platform == DevicePlatform.WinUI
                ? "Consolas"
                : DeviceInfo.Platform == DevicePlatform.Android
                    ? "monospace"
                    : "Menlo"
        };
        status = new Label { Text = "Connecting…", TextColor = Colors.LightSlateGray };
        input = new Entry { Placeholder = "Type text, then Enter to send a line", IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
        follow = new CheckBox { IsChecked = true };
        scroll = new ScrollView { Content = output, Orientation = ScrollOrientation.Both, BackgroundColor = Color.FromArgb("081321") };
        scroll.SizeChanged += (_, _) => Resize();
        input.Completed += async (_, _) => await SendInputAsync(true);

        var keys = new HorizontalStackLayout { Spacing = 6 };
        // Each button sends a fixed byte sequence, for example 0x03 for Ctrl+C and the ANSI escape
        // ESC [ A for the up arrow.
        foreach (var (label, text) in new[]
        {
            ("Ctrl+C", "\x03"), ("Ctrl+D", "\x04"), ("Ctrl+L", "\x0C"), ("Tab", "\t"),
            ("Esc", "\x1b"), ("↑", "\x1b[A"), ("↓", "\x1b[B"), ("←", "\x1b[D"),
            ("→", "\x1b[C"), ("Backspace", "\x7f")
        })
            keys.Add(Button(label, () => SendAsync(text)));

        var controls = new HorizontalStackLayout { Spacing = 8 };
        controls.Add(Button("Send line", () => SendInputAsync(true)));
        controls.Add(Button("Send text", () => SendInputAsync(false)));
        // Switches the Entry to password masking while checked.
        var hide = new CheckBox();
        hide.CheckedChanged += (_, e) => input.IsPassword = e.Value;
        controls.Add(hide);
        controls.Add(new Label { Text = "Hide typing", VerticalOptions = LayoutOptions.Center });
        controls.Add(follow);
        controls.Add(new Label { Text = "Follow output", VerticalOptions = LayoutOptions.Center });
        var grid = new Grid
        {
            Padding = 12,
            RowSpacing = 8,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };
        grid.Add(status, 0, 0);
        grid.Add(scroll, 0, 1);
        grid.Add(input, 0, 2);
        grid.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = keys }, 0, 3);
        grid.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = controls }, 0, 4);
        Content = grid;
    }

    private static Button Button(string label, Func<Task> action)
    {
        var button = new Button { Text = label };
        button.Clicked += async (_, _) => await action();
        return button;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The page can appear again after navigation, but it connects and starts the timer only
        // once.
        if (started)
			return;
        started = true;
        // The window is captured here so Stop detaches the handler from the same window it was
        // attached to.
        observedWindow = Window;
        if (observedWindow is not null)
            observedWindow.Stopped += WindowStopped;
        timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(50);
        timer.Tick += Render;
        timer.Start();
        // The task is stored rather than awaited, so OnAppearing returns immediately.
        connectionTask = ConnectAndReadAsync();
    }

    private async Task ConnectAndReadAsync()
    {
        try
        {
            var connected = await SshTerminalSession.ConnectAsync(
                host, credential, buffer.Columns, buffer.Rows, lifetime.Token, jump);
            // Stop may have run while the connection was being made; in that case the new
            // connection is disposed instead of kept.
            if (stopped)
            {
                await connected.DisposeAsync();
                return;
            }
            session = connected;
            status.Text = $"Connected · {host.Address}:{host.Port} · verified host key";
            // Sizes picked up before the session existed were only applied to the buffer; this
            // sends the current size to the remote side too, even when the buffer already has it.
            Resize(connected: true);
            // The loop ends when the remote stream ends or when the lifetime token is cancelled.
            await foreach (var chunk in connected.ReadOutputAsync(lifetime.Token))
            {
                lock (bufferGate)
                {
                    buffer.Append(chunk);
                    dirty = true;
                }
            }
            if (!stopped)
				status.Text = "Remote session ended. Go back and reopen to reconnect.";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Normal during navigation.
        }
        catch (Exception)
        {
            if (!stopped)
                status.Text = "Session failed. Check connectivity, credentials and the verified host-key fingerprint.";
        }
        finally
        {
            // session is cleared before disposal, so a later SendAsync sees null and returns
            // false.
            var disposable = session;
            session = null;
            if (disposable is not null)
				await disposable.DisposeAsync();
        }
    }

    private async Task SendInputAsync(bool appendReturn)
    {
        // A null Entry text becomes empty, so "Send line" on an empty box still sends a bare "\r".
        var text = input.Text ?? "";
        // The Entry is cleared only after a successful send, so text that failed to send stays for
        // a retry.
        if (await SendAsync(text + (appendReturn ? "\r" : "")))
            input.Text = "";
    }

    private async Task<bool> SendAsync(string text)
    {
        // This is a quick check; session is read again under the gate because the read loop's
        // finally may clear it in the meantime.
        if (stopped || session is null)
			return false;
        // WaitAsync can throw on cancellation without taking the slot, so Release runs only if the
        // slot was acquired.
        var acquired = false;
        try
        {
            await sendGate.WaitAsync(lifetime.Token);
            acquired = true;
            var active = session;
            if (active is null)
				return false;
            await active.SendAsync(text, lifetime.Token);
            return true;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception)
        {
            status.Text = "Unable to send: session disconnected.";
            return false;
        }
        finally
        {
            if (acquired)
				sendGate.Release();
        }
    }

	/// <summary>
	/// The timer's Tick handler runs on the dispatcher every 50 ms, so bursts of output are batched
	/// into one label update.
	/// </summary>
	private async void Render(object? sender, EventArgs args)
    {
        string text;
        lock (bufferGate)
        {
            if (!dirty)
				return;
            dirty = false;
            // The snapshot is taken under the lock, and the label is set outside it so the read
            // loop is not blocked during layout.
            text = buffer.Snapshot();
        }
        output.Text = text;
        if (follow.IsChecked && !stopped)
            try
            {
                // Scrolling to the label's full height keeps the newest output in view.
                await scroll.ScrollToAsync(0, Math.Max(0, output.Height), false);
            }
            catch (Exception) when (stopped)
            {
            }
    }

    private void Resize(bool connected = false)
    {
        // Before layout the sizes can be zero or negative, and then there is nothing to measure.
        if (scroll.Width <= 0 || scroll.Height <= 0)
			return;
        // These are conservative monospace approximations.
        var columns = Math.Clamp((int)(scroll.Width / 8.5), 10, 300);
        var rows = Math.Clamp((int)(scroll.Height / 18.0), 2, 100);
        lock (bufferGate)
        {
            // Layout passes fire SizeChanged often; an unchanged grid size sends nothing to the
            // remote side, except just after connecting.
            if (columns == buffer.Columns && rows == buffer.Rows && !connected)
				return;
            buffer.Resize(columns, rows);
            dirty = true;
        }
        try
        {
            // Before connecting, session is null and only the buffer is resized.
            session?.Resize(columns, rows);
        }
        catch (Exception)
        {
            status.Text = "Terminal resize failed; reopen the session if needed.";
        }
    }

    private void WindowStopped(object? sender, EventArgs args)
    {
        Stop();
    }

    protected override void OnDisappearing()
    {
        Stop();
        base.OnDisappearing();
    }

	private void Stop()
    {
        // Both OnDisappearing and the window's Stopped event may call this, so later calls return
        // at once.
        if (stopped)
			return;
        stopped = true;
        // Cancelling ends the read loop, whose finally block disposes the session.
        lifetime.Cancel();
        timer?.Stop();
        if (observedWindow is not null)
            observedWindow.Stopped -= WindowStopped;
        status.Text = "Disconnected. Go back and reopen to reconnect.";
        // Clears the Entry, which may hold hidden password text.
        input.Text = "";
    }
}
