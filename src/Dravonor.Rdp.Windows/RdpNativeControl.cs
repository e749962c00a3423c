/*
 * Hosts the RDP ActiveX control in Windows Forms and drives it through late-bound dynamic calls,
 * confining every use to the STA thread that constructed it. The configuration methods first
 * require a disconnected session, then apply RdpControlPolicy and set the destination, size and
 * credentials before connecting. Stage records how far configuration got. Event subscriptions are
 * kept in a list shared with the nested Subscription type, and disposal releases them before the
 * host itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows.Forms;

namespace Dravonor.Rdp.Windows;

[SupportedOSPlatform("windows6.1")]
public sealed class RdpNativeControl : AxHost
{
    /// <summary>
    /// Captured during construction; CheckThread compares against it, so calls from any other
    /// thread throw.
    /// </summary>
    private readonly int ownerThread = Environment.CurrentManagedThreadId;
    private readonly List<Subscription> subscriptions = [];
    private bool retired;

    /// <summary>
    /// Set just before each configuration step, so after an exception it names the step that was
    /// running.
    /// </summary>
    public RdpNativeStage Stage { get; private set; }
    public RdpNativeControl() : base("8B918B82-7985-4C24-89DF-C33AD2BBFBCD")
    {
        CheckThread();
    }

    private void CheckThread()
    {
        // Any one of these conditions throws, so an STA thread that is not the constructing thread
        // is still refused.
        if (!OperatingSystem.IsWindows() || Environment.CurrentManagedThreadId != ownerThread ||
            Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            throw new InvalidOperationException("The native RDP control requires its owning Windows STA thread.");
        }
    }

    private object Automation
    {
        get
        {
            CheckThread();
            // retired is set at the start of Dispose(true), so calls made during cleanup are
            // refused as well.
            ObjectDisposedException.ThrowIf(retired || IsDisposed || Disposing, this);
            return GetOcx() ?? throw new InvalidOperationException("The installed RDP control is not initialized.");
        }
    }

    public void InitializePolicy()
    {
        dynamic automation = Automation;
        EnsureDisconnected(automation);
        Stage = RdpNativeStage.Policy;
        RdpControlPolicy.ApplyAndVerify(automation);
    }

    public void ConfigureAndConnect(RdpConnectionOptions options, int keyboardMode, bool fitDesktop, string? password = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        // Only 0 and 1 pass; for example, 2 throws before the control is touched.
        if (keyboardMode is not (0 or 1)) throw new ArgumentOutOfRangeException(nameof(keyboardMode));
        if (options.FullScreen || options.RedirectClipboard || options.PlayAudioLocally)
        {
            throw new NotSupportedException("This experimental native host supports windowed sessions without redirection only.");
        }
        dynamic automation = Automation;
        EnsureDisconnected(automation);
        Stage = RdpNativeStage.Policy;
        RdpControlPolicy.ApplyAndVerify(automation);
        Stage = RdpNativeStage.Keyboard;
        RdpControlPolicy.ApplyKeyboardMode(automation, keyboardMode);
        Stage = RdpNativeStage.Display;
        RdpControlPolicy.ApplyFitMode(automation, fitDesktop);
        // This is read before Stage moves to Destination, so a failure here is reported as
        // Display.
        dynamic advanced = automation.AdvancedSettings9;
        Stage = RdpNativeStage.Destination;
        // Trim removes every leading and trailing bracket, so "[::1]" becomes "::1".
        automation.Server = options.Address.Trim('[', ']');
        automation.UserName = options.Username;
        advanced.RDPPort = options.Port;
        // The COM properties are LONG; Validate keeps the size within 200..8192.
        automation.DesktopWidth = (int)options.Width;
        automation.DesktopHeight = (int)options.Height;
        automation.ColorDepth = 32;
        Stage = RdpNativeStage.Credential;
        // A null password leaves credentials untouched, but Stage still passes through Credential.
        if (password is not null) RdpControlPolicy.ApplyPassword(automation, password);
        Stage = RdpNativeStage.Connect;
        automation.Connect();
    }

    /// <summary>True while the ActiveX control reports an established session.</summary>
    public bool IsConnected
    {
        get
        {
            dynamic automation = Automation;
            // Any nonzero value counts as connected.
            return Convert.ToInt32(automation.Connected, CultureInfo.InvariantCulture) != 0;
        }
    }

    public void Disconnect()
    {
        dynamic automation = Automation;
        automation.Disconnect();
    }

    public void RequestDisplay(RdpDisplaySize size)
    {
        ArgumentNullException.ThrowIfNull(size);
        // Width must also be even: 1366 passes but 1367 throws. The desktop scale must lie within
        // 100..500.
        if (size.Width is < 200 or > 8192 || size.Width % 2 != 0 || size.Height is < 200 or > 8192 || size.DesktopScaleFactor is < 100 or > 500)
            throw new ArgumentOutOfRangeException(nameof(size));
        dynamic automation = Automation;
        // Only the logical size and desktop scale vary. The physical size, orientation and device
        // scale come from static members of RdpDisplaySize.
        automation.UpdateSessionDisplaySettings(size.Width, size.Height, RdpDisplaySize.PhysicalWidth, RdpDisplaySize.PhysicalHeight, RdpDisplaySize.Orientation, size.DesktopScaleFactor, RdpDisplaySize.DeviceScaleFactor);
    }

    public void VerifyFitMode(bool fit)
    {
        dynamic automation = Automation;
        // Fit mode is changed only while disconnected.
        EnsureDisconnected(automation);
        RdpControlPolicy.ApplyFitMode(automation, fit);
    }

    public IDisposable Subscribe(Action<RdpControlEvent> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        // Automation is read before Attach, so a disposed control throws before any bridge exists.
        var subscription = new Subscription(this, RdpActiveXEvents.Attach(Automation, observer));
        subscriptions.Add(subscription);
        return subscription;
    }

    private static void EnsureDisconnected(dynamic automation)
    {
        if (Convert.ToInt32(automation.Connected, CultureInfo.InvariantCulture) != 0) throw new InvalidOperationException("Disconnect before configuring the native control.");
    }

    protected override void Dispose(bool disposing)
    {
        // The finalizer path skips the thread check and the subscription cleanup.
        if (!disposing)
        {
            base.Dispose(false);
            return;
        }
        CheckThread();
        // A second Dispose(true) returns here without repeating cleanup.
        if (retired) return;
        retired = true;
        Exception? failure = null;
        // This iterates over a copy because each Subscription.Dispose removes itself from the
        // list.
        foreach (var subscription in subscriptions.ToArray())
        {
            // Only the first failure is kept, and cleanup continues so that base disposal still
            // runs.
            try { subscription.Dispose(); }
            catch (Exception caught) { failure ??= caught; }
        }
        try { base.Dispose(true); }
        catch (Exception caught) { failure ??= caught; }
        if (failure is not null) throw new InvalidOperationException("Native RDP control cleanup failed.", failure);
    }

    private sealed class Subscription(RdpNativeControl owner, RdpActiveXEvents bridge) : IDisposable
    {
        private bool disposed;
        public void Dispose()
        {
            owner.CheckThread();
            // The thread check runs first, so a repeat call from the wrong thread still throws.
            if (disposed) return;
            disposed = true;
            owner.subscriptions.Remove(this);
            bridge.Dispose();
        }
    }
}
