using Microsoft.Maui.Controls;
#if WINDOWS
using NativePointerEventHandler = Microsoft.UI.Xaml.Input.PointerEventHandler;
using NativePointerEventArgs = Microsoft.UI.Xaml.Input.PointerRoutedEventArgs;
using NativeUIElement = Microsoft.UI.Xaml.UIElement;
#endif

namespace Dravonor.App;

sealed class TerminalResizeHandle : ContentView
{
#if WINDOWS
    NativeUIElement? native;
    uint? pointerId;
    double startPosition;
#endif
    readonly bool horizontal;
    public event Action? Started;
    public event Action<double>? Dragged;
    public event Action? Finished;

    public TerminalResizeHandle(bool horizontal = false)
    {
        this.horizontal = horizontal;
        if (horizontal)
            WidthRequest = 8;
        else
            HeightRequest = 24;
        BackgroundColor = Color.FromArgb("24364C");
        Content = new Label
        {
            Text = horizontal ? "⋮" : "↕ Drag to resize this row",
            FontSize = 11,
            TextColor = Colors.LightSlateGray,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            InputTransparent = true
        };
        ToolTipProperties.SetText(this, horizontal
            ? "Resize adjacent columns"
            : "Resize this row; saved by row position for this column layout");
        SemanticProperties.SetDescription(this, horizontal
            ? "Drag horizontally to resize adjacent MultiExec columns. Use Reset widths to restore equal widths."
            : "Drag vertically to resize this MultiExec row. Other rows keep their heights. Use Reset heights to restore the preset.");
#if WINDOWS
        HandlerChanging += (_, _) => Detach();
        HandlerChanged += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        Loaded += (_, _) => Attach();
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(IsVisible) && !IsVisible)
                Stop();
        };
#endif
    }

#if WINDOWS
    void Attach()
    {
        if (native is not null || Handler?.PlatformView is not NativeUIElement element) return;
        native = element;
        native.PointerPressed += Pressed;
        native.PointerMoved += Moved;
        native.PointerReleased += Released;
        native.PointerCanceled += Released;
        native.PointerCaptureLost += Released;
    }
    void Detach()
    {
        Stop();
        if (native is null) return;
        native.PointerPressed -= Pressed;
        native.PointerMoved -= Moved;
        native.PointerReleased -= Released;
        native.PointerCanceled -= Released;
        native.PointerCaptureLost -= Released;
        native = null;
    }
    void Pressed(object sender, NativePointerEventArgs args)
    {
        Microsoft.UI.Input.PointerPoint point = args.GetCurrentPoint(null);
        if (!IsVisible || pointerId.HasValue || !point.Properties.IsLeftButtonPressed) return;
        if (native?.CapturePointer(args.Pointer) != true) return;
        pointerId = args.Pointer.PointerId;
        startPosition = horizontal ? point.Position.X : point.Position.Y;
        Started?.Invoke();
        args.Handled = true;
    }
    void Moved(object sender, NativePointerEventArgs args)
    {
        if (pointerId != args.Pointer.PointerId) return;
        global::Windows.Foundation.Point position = args.GetCurrentPoint(null).Position;
        Dragged?.Invoke((horizontal ? position.X : position.Y) - startPosition);
        args.Handled = true;
    }
    void Released(object sender, NativePointerEventArgs args)
    {
        if (pointerId != args.Pointer.PointerId) return;
        Stop();
        args.Handled = true;
    }
    void Stop()
    {
        if (!pointerId.HasValue) return;
        pointerId = null;
        native?.ReleasePointerCaptures();
        Finished?.Invoke();
    }
#endif
}
