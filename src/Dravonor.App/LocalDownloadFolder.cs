#if WINDOWS
using Microsoft.UI.Xaml;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
#endif
using System.IO;

namespace Dravonor.App;

#if WINDOWS
/// <summary>
/// Wraps a folder the user picked, and checks every name it is given before any lookup or create
/// inside it.
/// </summary>
internal sealed class LocalDownloadFolder {
    private readonly StorageFolder folder;
    private LocalDownloadFolder(StorageFolder folder) { this.folder = folder; }
    public string DisplayPath => folder.Path;
    public static async Task<LocalDownloadFolder?> PickAsync(CancellationToken ct) {
        // Checks for cancellation before the dialog opens and again after it closes, because the
        // picker call itself takes no token.
        ct.ThrowIfCancellationRequested();
        var app = Microsoft.Maui.Controls.Application.Current;
        var window = app?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window
            ?? throw new InvalidOperationException("No active Windows window.");
        // The folder picker throws if its type filter is left empty, so the wildcard is added even
        // though only a folder is returned.
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        // WinUI 3 pickers have no owner window of their own, so the native window handle has to be
        // set before showing the dialog.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        var folder = await picker.PickSingleFolderAsync();
        ct.ThrowIfCancellationRequested();
        if (folder == null) return null;
        // Rejects picked folders that have no fully qualified path, because file creation goes
        // through that path string.
        if (string.IsNullOrWhiteSpace(folder.Path) || !Path.IsPathFullyQualified(folder.Path))
            throw new NotSupportedException("Choose a local filesystem folder.");
        return new LocalDownloadFolder(folder);
    }
    public async Task<bool> ExistsAsync(string name, CancellationToken ct) {
        if (!Dravonor.Core.LocalDownloadName.IsValid(name)) throw new ArgumentException("Unsafe destination filename.");
        ct.ThrowIfCancellationRequested();
        var item = await folder.TryGetItemAsync(name).AsTask(); ct.ThrowIfCancellationRequested();
        return item != null;
    }
    public async Task<Stream> CreateNewAsync(string name, CancellationToken ct) {
        if (!Dravonor.Core.LocalDownloadName.IsValid(name)) throw new ArgumentException("Unsafe destination filename.");
        ct.ThrowIfCancellationRequested();
        await Task.CompletedTask;
        // The stream is created from the folder's path string, not through the StorageFolder, so
        // the caller owns and disposes it.
        return Dravonor.Core.LocalDownloadName.CreateNew(folder.Path, name);
    }
}
#else
/// <summary>
/// Off Windows there is no folder picker (WinRT); every member refuses.
/// </summary>
internal sealed class LocalDownloadFolder {
    private LocalDownloadFolder() { }
    public string DisplayPath => throw new PlatformNotSupportedException();
    public static Task<LocalDownloadFolder?> PickAsync(CancellationToken ct) =>
        throw new PlatformNotSupportedException("Choosing a download folder needs Windows.");
    public Task<bool> ExistsAsync(string name, CancellationToken ct) => throw new PlatformNotSupportedException();
    public Task<Stream> CreateNewAsync(string name, CancellationToken ct) => throw new PlatformNotSupportedException();
}
#endif
