using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Platform;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
#if WINDOWS
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
#endif

namespace Dravonor.App;

/// <summary>
/// A single click connects only when it came from the keyboard or another non-pointer route; a
/// mouse connects only by double click.
/// </summary>
internal sealed class HostConnectButton : Button
{
#if WINDOWS
    HostConnectNativeButton? nativeButton;
#endif
    bool doubleClick;
    public HostConnectButton()
    {
#if WINDOWS
        HandlerChanging += (_, _) =>
        { if (nativeButton is not null) nativeButton.DoubleClick -= ActivateDoubleClick; nativeButton = null; };
        HandlerChanged += (_, _) =>
        {
            nativeButton = Handler?.PlatformView as HostConnectNativeButton;
            if (nativeButton is not null) nativeButton.DoubleClick += ActivateDoubleClick;
        };
#endif
    }
    void ActivateDoubleClick()
    {
        doubleClick = true;
        // The flag is raised only for the duration of the click so AllowsClick lets this one click
        // through.
        try { ((IButtonController)this).SendClicked(); }
        finally { doubleClick = false; }
    }

    /// <summary>
    /// Returns false during a pointer click, which stops a single mouse click from connecting.
    /// </summary>
    public bool AllowsClick => doubleClick ||
#if WINDOWS
        (Handler?.PlatformView is HostConnectNativeButton { PointerActivation: false });
#else
        true;
#endif
}

#if WINDOWS
internal sealed class HostConnectButtonHandler : ButtonHandler
{
    protected override MauiButton CreatePlatformView() => new HostConnectNativeButton();
}

internal sealed class HostConnectNativeButton : MauiButton
{
    bool releasing;
    public HostConnectNativeButton()
    {
        // Registered with handledEventsToo so the double tap is seen even if the button already
        // handled the pointer input.
        AddHandler(DoubleTappedEvent, new DoubleTappedEventHandler((_, args) =>
        {
            if (!IsEnabled) return;
            args.Handled = true; DoubleClick?.Invoke();
        }), true);
    }
    public event Action? DoubleClick;
    public bool PointerActivation { get; private set; }
    protected override void OnPointerPressed(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    { PointerActivation = true; base.OnPointerPressed(e); }
    protected override void OnPointerReleased(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    { releasing = true; try { base.OnPointerReleased(e); } finally { releasing = false; PointerActivation = false; } }
    protected override void OnPointerCaptureLost(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    { try { base.OnPointerCaptureLost(e); } finally { if (!releasing) PointerActivation = false; } }
    protected override void OnPointerCanceled(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    { try { base.OnPointerCanceled(e); } finally { PointerActivation = false; } }
    protected override void OnKeyDown(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    { PointerActivation = false; base.OnKeyDown(e); }
}
#endif
