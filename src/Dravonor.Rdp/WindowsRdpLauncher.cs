using System.Diagnostics;

namespace Dravonor.Rdp;

/// <param name="ProcessId">Id of the started Remote Desktop client.</param>
public sealed record RdpLaunchResult(int ProcessId);

/// <summary>
/// Opens a connection in the Windows Remote Desktop client (mstsc.exe) through a temporary .rdp
/// file. The password is never written; the client asks for it and keeps its certificate checks.
/// </summary>
public sealed class WindowsRdpLauncher
{
    static string ClientPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mstsc.exe");

    public bool IsSupported => OperatingSystem.IsWindows() && File.Exists(ClientPath);

    public async Task<RdpLaunchResult> LaunchAsync(RdpConnectionOptions options)
    {
        var text = CreateRdpFile(options);
        if (!IsSupported)
            throw new PlatformNotSupportedException("The Windows Remote Desktop client is not available.");
        var file = Path.Combine(Path.GetTempPath(), $"dravonor-{Guid.NewGuid():N}.rdp");
        await File.WriteAllTextAsync(file, text);
        try
        {
            var process = Process.Start(new ProcessStartInfo(ClientPath) { ArgumentList = { file }, UseShellExecute = false })
                ?? throw new InvalidOperationException("The Remote Desktop client did not start.");
            var result = new RdpLaunchResult(process.Id);
            // The file is read at start-up; it is removed once the client exits.
            _ = process.WaitForExitAsync().ContinueWith(_ => { process.Dispose(); File.Delete(file); }, TaskScheduler.Default);
            return result;
        }
        catch
        {
            File.Delete(file);
            throw;
        }
    }

    /// <summary>
    /// The .rdp settings for <paramref name="options"/>: no password, and server authentication
    /// left at the client's default of warning before an unverified server is used.
    /// </summary>
    internal static string CreateRdpFile(RdpConnectionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        // An IPv6 literal is bracketed so the port stays separable.
        var address = options.Address.Contains(':') && !options.Address.StartsWith('[')
            ? $"[{options.Address}]" : options.Address;
        return string.Join("\r\n",
            $"full address:s:{address}:{options.Port}",
            $"username:s:{options.Username}",
            $"screen mode id:i:{(options.FullScreen ? 2 : 1)}",
            $"desktopwidth:i:{options.Width}",
            $"desktopheight:i:{options.Height}",
            $"redirectclipboard:i:{(options.RedirectClipboard ? 1 : 0)}",
            $"audiomode:i:{(options.PlayAudioLocally ? 0 : 2)}",
            "authentication level:i:2",
            "");
    }
}
