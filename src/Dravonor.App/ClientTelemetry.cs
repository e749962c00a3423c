/*
 * Reports client diagnostics by two routes: an OpenTelemetry OTLP log exporter configured from
 * environment variables, and a relay that posts small JSON events to the app server after the
 * server says diagnostics are enabled. ClientTelemetry is the static entry point. Initialize
 * builds the exporter at most once, and DiscoverAsync sets up the relay only on Windows and only
 * while no exporter logger exists. The coordinator keeps one current relay session and cancels the
 * old session's token when it is replaced or reset, which stops that session's pending work. Relay
 * events are fire-and-forget with exceptions swallowed, and an event is dropped rather than queued
 * while another send is running.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Resources;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Linq;
using Dravonor.Core;

namespace Dravonor.App;

/// <summary>
/// Serves one server for one session; SendAsync does nothing until a DiscoverAsync call has
/// returned true, because enabled starts false.
/// </summary>
internal sealed class ClientDiagnosticsRelay
{
    private readonly HttpClient http;
    private readonly Uri server;
    private readonly Func<CancellationToken, Task<string>> getToken;
    /// <summary>
    /// Used as a try-lock with count 1, so at most one event is in flight per relay.
    /// </summary>
    private readonly SemaphoreSlim sending = new(1, 1);
    private bool enabled;

    public ClientDiagnosticsRelay(
        HttpClient http,
        Uri server,
        Func<CancellationToken, Task<string>> getToken)
    {
        this.http = http;
        this.server = server;
        this.getToken = getToken;
    }

    internal async Task<bool> DiscoverAsync(CancellationToken ct)
    {
        // Cleared first, so a failed, rejected or cancelled rediscovery leaves the relay disabled
        // instead of keeping an earlier result.
        enabled = false;
        // Only an https base URI without credentials, query or fragment is contacted; anything
        // else returns false before any request.
        if (server.Scheme != Uri.UriSchemeHttps || server.UserInfo.Length != 0 ||
            server.Query.Length != 0 || server.Fragment.Length != 0)
        {
            return false;
        }

        using var response = await http.GetAsync(new Uri(server, "/api/client-diagnostics/config"), ct);
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        var configuration = await response.Content.ReadFromJsonAsync<Configuration>(ct);
        // A null body and Enabled false both leave the relay disabled; the flag is stored and
        // returned in one step.
        return enabled = configuration?.Enabled == true;
    }

    internal async Task SendAsync(ClientDiagnosticEvent value, CancellationToken ct)
    {
        // A zero timeout returns false at once if another send holds the semaphore, so this event
        // is discarded.
        if (!enabled || !await sending.WaitAsync(0, ct))
        {
            return;
        }

        try
        {
            var token = await getToken(ct);
            // Stops before building the request if the session was cancelled or timed out while
            // the token was fetched.
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(server, "/api/client-diagnostics/events"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = JsonContent.Create(value);
            // The response status is not inspected; the response is only disposed.
            using var response = await http.SendAsync(request, ct);
        }
        finally
        {
            // Reached only after a successful acquire, because the early return above sits outside
            // the try.
            sending.Release();
        }
    }

    private sealed record Configuration(bool Enabled);

}

/// <summary>
/// Serialized as the JSON body of a relay post; fields that don't apply to an event stay null.
/// </summary>
internal sealed record ClientDiagnosticEvent(string EventName, string AppVersion,
    string? CrashSource = null, string? ExceptionType = null, int? Hresult = null,
    string? Operation = null, int? HttpStatus = null, int SchemaVersion = 1,
    string Platform = "windows");

/// <summary>
/// The lock guards only reads and swaps of current; cancelling the replaced session happens outside
/// it.
/// </summary>
internal sealed class ClientDiagnosticsCoordinator
{
    private readonly HttpClient http;
    private readonly object gate = new();
    private Session? current;

    public ClientDiagnosticsCoordinator(HttpClient http) => this.http = http;

    internal void Reset()
    {
        Session? previous;
        lock (gate)
        {
            previous = current;
            current = null;
        }
        // Cancelling the lifetime also cancels every linked timeout token made from it, ending
        // that session's discovery and sends.
        previous?.Lifetime.Cancel();
    }

    internal async Task ConfigureAsync(Uri server, Func<CancellationToken, Task<string>> getToken, string version)
    {
        var next = new Session(new ClientDiagnosticsRelay(http, server, getToken), new CancellationTokenSource());
        Session? previous;
        lock (gate) { previous = current; current = next; }
        previous?.Lifetime.Cancel();
        // Discovery plus the startup event share one 5-second limit, which also ends early if the
        // session is replaced.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(next.Lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        if (!await next.Relay.DiscoverAsync(timeout.Token)) return;
        // Throws if the limit ran out after discovery succeeded; the caller in ClientTelemetry
        // swallows it.
        timeout.Token.ThrowIfCancellationRequested();
        await next.Relay.SendAsync(new("startup", version), timeout.Token);
    }

    internal async Task SendAsync(ClientDiagnosticEvent value)
    {
        // The snapshot is taken under the lock; if Reset runs later, its lifetime is cancelled,
        // which ends this send too.
        Session? active; lock (gate) active = current;
        if (active is null) return;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(active.Lifetime.Token);
        // Each event gets at most 3 seconds.
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        await active.Relay.SendAsync(value, timeout.Token);
    }

    private sealed record Session(ClientDiagnosticsRelay Relay, CancellationTokenSource Lifetime);
}

internal static class ClientTelemetry
{
    /// <summary>
    /// 0 or 1, flipped by Interlocked.Exchange so Initialize's body runs at most once across
    /// threads.
    /// </summary>
    private static int initialized;
    /// <summary>
    /// Redirects are not followed, and a response larger than 4096 bytes makes the request fail
    /// while buffering.
    /// </summary>
    private static readonly HttpClient relayHttp = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(3),
        MaxResponseContentBufferSize = 4096
    };
    private static readonly ClientDiagnosticsCoordinator relay = new(relayHttp);
    private static ServiceProvider? services;
    private static ILogger? logger;
    private static LoggerProvider? provider;
    private static string AppVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0";

    internal static void ResetRelay() => relay.Reset();

    internal static async Task DiscoverAsync(Uri server, Func<CancellationToken, Task<string>> getToken)
    {
        // When Initialize has created the exporter logger, the relay is never configured.
        if (!OperatingSystem.IsWindows() || logger is not null) return;
        // Every failure, cancellation included, is ignored.
        try { await relay.ConfigureAsync(server, getToken, AppVersion); } catch { }
    }

    private static async Task SendRelayAsync(ClientDiagnosticEvent value)
    {
        try { await relay.SendAsync(value); } catch { }
    }

    /// <summary>
    /// The returned task is discarded; SendRelayAsync catches its exceptions.
    /// </summary>
    internal static void RecordCrashIdentity(CrashDiagnostics.Source source, Exception exception)
        => _ = SendRelayAsync(new("crash", AppVersion, source.ToString(), exception.GetType().FullName, exception.HResult));

    internal static bool TryConfiguration(
        string? endpoint,
        string? apiKey,
        out Uri? destination)
    {
        destination = null;
        if (string.IsNullOrWhiteSpace(endpoint) ||
            !Uri.TryCreate(endpoint, UriKind.Absolute, out var parsed) ||
            parsed.Scheme != Uri.UriSchemeHttps ||
            parsed.UserInfo.Length != 0 || parsed.Query.Length != 0 || parsed.Fragment.Length != 0 ||
            !parsed.AbsolutePath.EndsWith("/v1/logs", StringComparison.Ordinal) ||
            apiKey is { Length: > 4096 } || apiKey?.Any(c => c is < '!' or > '~') == true)
        {
            return false;
        }
        destination = parsed;
        return true;
    }

    internal static void Initialize()
    {
        // Exchange returns the old value, so every caller after the first sees 1 and returns.
        if (Interlocked.Exchange(ref initialized, 1) != 0) return;
        // A failure anywhere below leaves logger and provider null, so crash logging is a no-op
        // and the relay stays usable.
        try
        {
            var apiKey = Environment.GetEnvironmentVariable("DRAVONOR_TELEMETRY_API_KEY");
            if (!TryConfiguration(
                    Environment.GetEnvironmentVariable("DRAVONOR_TELEMETRY_ENDPOINT"),
                    apiKey,
                    out var destination)) return;
            services = CreateServices(destination!, apiKey);
            logger = services.GetRequiredService<ILoggerFactory>()
                .CreateLogger("Dravonor.Client.Diagnostics");
            provider = services.GetRequiredService<LoggerProvider>();
            // Once logger is set, DiscoverAsync no longer configures the relay.
            logger.LogInformation(new EventId(1000, "ClientStarting"), "Windows client starting");
        }
        catch { logger = null; provider = null; }
    }

    /// <summary>
    /// handlerFactory replaces the default handler, which does not follow redirects.
    /// </summary>
    internal static ServiceProvider CreateServices(
        Uri destination,
        string? apiKey,
        Func<HttpMessageHandler>? handlerFactory = null)
        => new ServiceCollection().AddLogging(logging => logging
            .SetMinimumLevel(LogLevel.Information)
            .AddOpenTelemetry(options =>
            {
                options.IncludeFormattedMessage = true;
                options.IncludeScopes = false;
                // An empty base, so only the service name and version are attached and no instance
                // id is generated.
                options.SetResourceBuilder(ResourceBuilder.CreateEmpty().AddService(
                    "dravonor-windows-client", null, Assembly.GetEntryAssembly()?.GetName().Version?.ToString(), false));
                options.AddOtlpExporter(exporter =>
                {
                    exporter.Endpoint = destination;
                    exporter.Protocol = OtlpExportProtocol.HttpProtobuf;
                    exporter.TimeoutMilliseconds = 1000;
                    // At most 32 records wait in the queue and are exported 8 at a time every
                    // second; a full queue drops new records.
                    exporter.BatchExportProcessorOptions.MaxQueueSize = 32;
                    exporter.BatchExportProcessorOptions.MaxExportBatchSize = 8;
                    exporter.BatchExportProcessorOptions.ScheduledDelayMilliseconds = 1000;
                    exporter.BatchExportProcessorOptions.ExporterTimeoutMilliseconds = 1000;
                    // Each client made here gets a 1-second timeout and carries the key header
                    // only when a key was given.
                    exporter.HttpClientFactory = () =>
                    {
                        var handler = handlerFactory?.Invoke() ?? new HttpClientHandler { AllowAutoRedirect = false };
                        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(1) };
                        if (!string.IsNullOrEmpty(apiKey))
                            http.DefaultRequestHeaders.Add("X-Seq-ApiKey", apiKey);
                        return http;
                    };
                });
            })).BuildServiceProvider();

    /// <summary>
    /// Does nothing when Initialize did not create the logger; otherwise blocks up to 1500 ms
    /// waiting for queued records to export.
    /// </summary>
    internal static void RecordCrash(CrashDiagnostics.Source source, string sanitizedReport)
    {
        try
        {
            logger?.LogCritical(new EventId(1001, "ClientCrash"),
                "Client crash at {CrashSource}: {CrashReport}", source.ToString(), sanitizedReport);
            provider?.ForceFlush(1500);
        }
        catch { }
    }

    internal enum VaultOperation { StartupReconnect, VaultList }

    internal static void RecordVaultFailure(VaultOperation operation, Exception error)
    {
        WriteVaultFailure(logger, operation, error);
        // An undefined operation value, e.g. cast from an int, is neither relayed nor logged.
        if (Enum.IsDefined(operation))
            _ = SendRelayAsync(new("vault-failure", AppVersion, ExceptionType: error.GetType().FullName,
                Hresult: error.HResult, Operation: operation.ToString(),
                HttpStatus: error is HttpRequestException { StatusCode: { } status } ? (int)status : null));
    }

    /// <summary>
    /// Takes the logger as a parameter, so a null one is allowed and skips logging; HttpStatus is
    /// null unless the error is an HttpRequestException that carries a status code.
    /// </summary>
    internal static void WriteVaultFailure(
        ILogger? destination,
        VaultOperation operation,
        Exception error)
    {
        try
        {
            if (!Enum.IsDefined(operation)) return;
            destination?.LogWarning(new EventId(1002, "VaultConnectionFailed"),
                "Vault connection failed during {VaultOperation}: {ExceptionType}; HTTP {HttpStatus}; {RecoveryAdvice}",
                operation,
                error.GetType().FullName,
                error is HttpRequestException { StatusCode: { } status } ? (int)status : null,
                VaultConnectionErrors.Describe(error));
        }
        catch { }
    }
}
