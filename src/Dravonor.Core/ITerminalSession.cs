/*
 * Declares an asynchronously disposable terminal session that streams text output, sends text
 * input and resizes by columns and rows.
 */
namespace Dravonor.Core;

public interface ITerminalSession : IAsyncDisposable
{
    IAsyncEnumerable<string> ReadOutputAsync(CancellationToken ct = default);

    ValueTask SendAsync(string input, CancellationToken ct = default);

    void Resize(int columns, int rows);
}
