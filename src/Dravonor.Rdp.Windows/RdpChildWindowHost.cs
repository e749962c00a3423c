using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Dravonor.Rdp.Windows;

/// <summary>
/// Size, visibility and stacking of the host window and its RDP control, in physical pixels.
/// </summary>
public sealed record RdpWindowPresentation(int HostWidth, int HostHeight, bool HostVisible, int ControlWidth,
    int ControlHeight, bool ControlVisible, bool FirstSibling, bool OpaqueLayered);

/// <summary>
/// An opaque layered Win32 child window of <c>parentHwnd</c> that hosts the native RDP control
/// above the WinUI content. Bounds are physical pixels in the parent's client area. Create, use
/// and dispose it on the window's UI STA thread.
/// </summary>
public sealed class RdpChildWindowHost : IDisposable
{
    private const int GwlExStyle = -20, WsExLayered = 0x80000, SwHide = 0, SwShowNa = 8;
    private const uint LwaAlpha = 2, GwChild = 5, SwpNoActivate = 0x10;
    private readonly nint parent;
    private readonly HostWindow window;
    private bool disposed;

    public RdpChildWindowHost(nint parentHwnd)
    {
        if (parentHwnd == 0) throw new ArgumentException("A parent window is required.", nameof(parentHwnd));
        parent = parentHwnd;
        // The control refuses any thread but a Windows STA one before a window is made.
        NativeControl = new RdpNativeControl { Dock = DockStyle.Fill };
        window = new HostWindow(parentHwnd);
        try
        {
            window.Controls.Add(NativeControl);
            window.CreateControl();
            // A layered window is not drawn until it has attributes; full alpha makes it opaque.
            if (!SetLayeredWindowAttributes(window.Handle, 0, 255, LwaAlpha)) throw new Win32Exception();
            NativeControl.InitializePolicy();
        }
        catch
        {
            try { Dispose(); } catch { }
            throw;
        }
    }

    public RdpNativeControl NativeControl { get; }

    /// <summary>The setup stage the control reached, which names the failed step after an error.</summary>
    public RdpNativeStage LastStage => NativeControl.Stage;

    public RdpWindowPresentation ReadPresentation()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        nint host = window.Handle, control = NativeControl.Handle;
        GetClientRect(host, out var hostRect);
        GetClientRect(control, out var controlRect);
        var opaque = (GetWindowLongW(host, GwlExStyle) & WsExLayered) != 0 &&
            GetLayeredWindowAttributes(host, out _, out var alpha, out var flags) && (flags & LwaAlpha) != 0 && alpha == 255;
        return new(hostRect.Right, hostRect.Bottom, IsWindowVisible(host), controlRect.Right, controlRect.Bottom,
            IsWindowVisible(control), GetWindow(parent, GwChild) == host, opaque);
    }

    /// <summary>Moves and sizes the host and puts it first among the parent's children.</summary>
    public void SetBounds(int x, int y, int width, int height)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (width < 0 || height < 0) throw new ArgumentOutOfRangeException(width < 0 ? nameof(width) : nameof(height));
        if (!SetWindowPos(window.Handle, 0, x, y, width, height, SwpNoActivate)) throw new Win32Exception();
    }

    public void SetVisible(bool visible)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ShowWindow(window.Handle, visible ? SwShowNa : SwHide);
    }

    public void Focus()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        NativeControl.Focus();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The control is released first so its event sinks are unadvised while its window exists.
        try { NativeControl.Dispose(); }
        finally { window.Dispose(); }
    }

    /// <summary>A hidden child of the foreign parent, layered from creation.</summary>
    private sealed class HostWindow(nint parentHwnd) : ContainerControl
    {
        private const int WsChild = 0x40000000, WsClipSiblings = 0x04000000, WsClipChildren = 0x02000000;

        protected override CreateParams CreateParams
        {
            get
            {
                var parameters = base.CreateParams;
                parameters.Parent = parentHwnd;
                parameters.Style = WsChild | WsClipSiblings | WsClipChildren;
                parameters.ExStyle |= WsExLayered;
                return parameters;
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetLayeredWindowAttributes(nint hwnd, out uint key, out byte alpha, out uint flags);

    [DllImport("user32.dll")]
    private static extern int GetWindowLongW(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint command);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);
}
