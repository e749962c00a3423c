#if WINDOWS
using Microsoft.UI.Xaml;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
#endif
using System.IO;

namespace Dravonor.App;

#if WINDOWS
internal static class LocalTransferFile {
    public static async Task<(string Path, Stream Stream)?> PickResumeAsync(CancellationToken ct, Action validate) {
        ct.ThrowIfCancellationRequested();
        var app = Microsoft.Maui.Controls.Application.Current;
        var window = app?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window
            ?? throw new InvalidOperationException("No active Windows window.");
        var picker = new FileOpenPicker { FileTypeFilter = { "*" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        var file = await picker.PickSingleFileAsync();
        ct.ThrowIfCancellationRequested();
        // Runs before the null check, so the caller's state is validated even when the dialog was
        // cancelled.
        validate();
        if (file == null) return null;
        var stream = Dravonor.Core.WindowsResumeFile.Open(file.Path);
        // If cancellation or validation fails after the file was opened, the stream is disposed
        // before the exception is rethrown.
        try { ct.ThrowIfCancellationRequested(); validate(); return (file.Path, stream); }
        catch { stream.Dispose(); throw; }
    }

    public static async Task<Stream?> PickDestinationAsync(
        string suggestedName,
        CancellationToken ct,
        Action? validateBeforeWrite = null
    ) {
        ct.ThrowIfCancellationRequested();
        var app = Microsoft.Maui.Controls.Application.Current;
        var window = app?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window
            ?? throw new InvalidOperationException("No active Windows window.");
        var picker = new FileSavePicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        // Backslashes are turned into slashes so GetFileName drops directory parts from both kinds
        // of separator, e.g. "a\b/c.txt" becomes "c.txt".
        var safeName = Path.GetFileName(suggestedName.Replace('\\', '/'));
        safeName = new string(
            safeName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()
        );
        picker.SuggestedFileName = string.IsNullOrWhiteSpace(safeName) ? "download" : safeName;
        var extension = Path.GetExtension(safeName);
        // Only an extension of 1 to 15 ASCII letters or digits after the dot is offered as the
        // file type; ".tar.gz" keeps ".gz", while "" or ".x-y" fall back to ".bin".
        if (extension.Length is < 2 or > 16 || !extension[1..].All(char.IsAsciiLetterOrDigit))
            extension = ".bin";
        picker.FileTypeChoices.Add("File", new List<string> { extension });
        var file = await picker.PickSaveFileAsync();
        ct.ThrowIfCancellationRequested();
        if (file == null) return null;
        validateBeforeWrite?.Invoke();
        var stream = await file.OpenStreamForWriteAsync();
        try {
            ct.ThrowIfCancellationRequested();
            validateBeforeWrite?.Invoke();
            // Cuts the file to zero length so an existing, longer file leaves no old bytes after
            // the new content.
            stream.SetLength(0);
            return stream;
        } catch { stream.Dispose(); throw; }
    }
}
#else
/// <summary>
/// Off Windows there are no file pickers (WinRT); both refuse.
/// </summary>
internal static class LocalTransferFile {
    public static Task<(string Path, Stream Stream)?> PickResumeAsync(CancellationToken ct, Action validate) =>
        throw new PlatformNotSupportedException("Choosing a local file needs Windows.");

    public static Task<Stream?> PickDestinationAsync(
        string suggestedName,
        CancellationToken ct,
        Action? validateBeforeWrite = null
    ) => throw new PlatformNotSupportedException("Choosing a local file needs Windows.");
}
#endif
