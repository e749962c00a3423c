using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dravonor.Core;

/// <summary>
/// Receives the browser's sign-in redirect on 127.0.0.1 only (RFC 8252 loopback redirect). The
/// provider must have http://127.0.0.1:{port}/callback registered as a redirect URI.
/// </summary>
public sealed class LoopbackAuthorization : IAsyncDisposable
{
    readonly TcpListener listener;

    public LoopbackAuthorization(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        // Started at once, so a port held by another program fails before the browser opens.
        listener.Start();
        Callback = new Uri($"http://127.0.0.1:{port}/callback");
    }

    public Uri Callback { get; }

    /// <summary>
    /// Waits for the redirect to Callback and returns its full URI once it passes
    /// OAuthPkceClient.ValidateResponse; a refused one ends the wait with its
    /// OAuthProtocolException. Other requests get 404. Connections are served side by side, since a
    /// browser may open some that never send anything.
    /// </summary>
    public async Task<Uri> ReceiveAsync(PendingAuthorization pending, CancellationToken ct)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var received = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        var connections = new List<Task>();
        try
        {
            while (true)
            {
                var accept = listener.AcceptTcpClientAsync(stop.Token).AsTask();
                if (await Task.WhenAny(accept, received.Task) == received.Task)
                    return await received.Task;
                connections.Add(ServeAsync(await accept, pending, received, stop.Token));
            }
        }
        finally
        {
            stop.Cancel();
            try { await Task.WhenAll(connections); } catch (Exception) { }
        }
    }

    async Task ServeAsync(TcpClient client, PendingAuthorization pending, TaskCompletionSource<Uri> received, CancellationToken ct)
    {
        using var _ = client;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        var stream = client.GetStream();
        // Only the request line is used; the head is read up to its blank line, at most 16 KiB.
        var buffer = new byte[16 * 1024];
        var length = 0;
        while (length < buffer.Length && !Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n\r\n"))
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), timeout.Token);
            if (read == 0) return;
            length += read;
        }
        var line = Encoding.ASCII.GetString(buffer, 0, length).Split("\r\n")[0].Split(' ');
        if (line.Length != 3 || line[0] != "GET" || !line[1].StartsWith('/')
            || !Uri.TryCreate(new Uri(Callback.GetLeftPart(UriPartial.Authority)), line[1], out var uri)
            || uri.AbsolutePath != Callback.AbsolutePath)
        {
            await RespondAsync(stream, "404 Not Found", "Not found.", timeout.Token);
            return;
        }
        try
        {
            OAuthPkceClient.ValidateResponse(pending, uri, true);
        }
        catch (OAuthProtocolException exception)
        {
            await RespondAsync(stream, "400 Bad Request", "Sign-in failed. Return to Dravonor for details.", timeout.Token);
            received.TrySetException(exception);
            return;
        }
        await RespondAsync(stream, "200 OK", "Sign-in complete. You can close this window and return to Dravonor.", timeout.Token);
        received.TrySetResult(uri);
    }

    static Task RespondAsync(NetworkStream stream, string status, string message, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(
            $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Dravonor</title></head><body><p>{message}</p></body></html>");
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\n" +
            "Cache-Control: no-store\r\nConnection: close\r\n\r\n");
        return stream.WriteAsync(head.Concat(body).ToArray(), ct).AsTask();
    }

    public ValueTask DisposeAsync()
    {
        listener.Stop();
        return ValueTask.CompletedTask;
    }
}
