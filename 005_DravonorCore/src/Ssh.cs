using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
namespace Dravonor.Core;
public interface ITerminalSession : IAsyncDisposable
{
    /// <summary>
    /// Output arrives as string chunks until the session ends or ct is cancelled.
    /// </summary>
    IAsyncEnumerable<string> ReadOutputAsync(CancellationToken ct = default);
    ValueTask SendAsync(string input, CancellationToken ct = default);
    /// <summary>
    /// Columns and rows give the terminal size in characters.
    /// </summary>
    void Resize(int columns, int rows);
}
public interface ICommandRunner
{
    Task<CommandResult> RunAsync(Host host, Credential credential, string command, CancellationToken ct);
}
