/*
 * Applies connection settings to a remote desktop control reached through a late-bound dynamic
 * object, and most methods read each written property back. A read-back that differs from the
 * requested value raises InvalidOperationException, so the caller learns that a setting did not
 * take instead of going on without it. ApplyAndVerify forces SmartSizing to false, so ApplyFitMode
 * must run after it for fit mode to stay on. The password is written but never read back.
 */
using System;
namespace Dravonor.Rdp.Windows
{
    internal static class RdpControlPolicy
    {
        internal static void ApplyPassword(dynamic automation, string password)
        {
            // Null, empty and over-16384-character passwords are rejected before anything is
            // written to the control.
            if (string.IsNullOrEmpty(password) || password.Length > 16384) { throw new ArgumentException("A bounded password is required."); }
            automation.AdvancedSettings9.ClearTextPassword = password;
        }
        internal static void ApplyFitMode(dynamic automation, bool fit)
        {
            var settings = automation.AdvancedSettings9;
            settings.SmartSizing = fit;
            // The read-back goes through Convert, so whatever type the control returns for the
            // property compares as a bool; a mismatch means the control ignored the write.
            if (Convert.ToBoolean(settings.SmartSizing, System.Globalization.CultureInfo.InvariantCulture) != fit) { throw new InvalidOperationException("The requested fit mode was not applied."); }
        }
        internal static void ApplyKeyboardMode(dynamic automation, int mode)
        {
            // Only 0 and 1 pass; mode 2, for example, throws here before SecuredSettings2 is
            // touched, so the control keeps its previous mode.
            if (mode is < 0 or > 1) { throw new ArgumentOutOfRangeException(nameof(mode)); }
            var secured = automation.SecuredSettings2;
            secured.KeyboardHookMode = mode;
            if (Convert.ToInt32(secured.KeyboardHookMode, System.Globalization.CultureInfo.InvariantCulture) != mode) { throw new InvalidOperationException("The requested keyboard shortcut policy was not applied."); }
        }
        // Server authentication and CredSSP are required; client-local resource redirection is always disabled.
        internal static void ApplyAndVerify(dynamic automation)
        {
            var settings = automation.AdvancedSettings9;
            settings.AuthenticationLevel = 1U;
            settings.EnableCredSspSupport = true;
            settings.RedirectClipboard = false;
            settings.RedirectDrives = false;
            settings.RedirectPrinters = false;
            settings.RedirectPorts = false;
            settings.RedirectSmartCards = false;
            settings.RedirectDevices = false;
            settings.AudioCaptureRedirectionMode = false;
            settings.AudioRedirectionMode = 2U;
            settings.EnableAutoReconnect = false;
            // Resetting SmartSizing here overrides an earlier ApplyFitMode(true).
            settings.SmartSizing = false;
            // One failed read-back fails the whole policy, even though the earlier writes have
            // already reached the control and are not undone.
            if (Convert.ToUInt32(settings.AuthenticationLevel, System.Globalization.CultureInfo.InvariantCulture) != 1 || !Convert.ToBoolean(settings.EnableCredSspSupport, System.Globalization.CultureInfo.InvariantCulture) ||
                Convert.ToBoolean(settings.RedirectClipboard, System.Globalization.CultureInfo.InvariantCulture) || Convert.ToBoolean(settings.RedirectDrives, System.Globalization.CultureInfo.InvariantCulture) || Convert.ToBoolean(settings.RedirectPrinters, System.Globalization.CultureInfo.InvariantCulture) ||
                Convert.ToBoolean(settings.RedirectPorts, System.Globalization.CultureInfo.InvariantCulture) || Convert.ToBoolean(settings.RedirectSmartCards, System.Globalization.CultureInfo.InvariantCulture) || Convert.ToBoolean(settings.RedirectDevices, System.Globalization.CultureInfo.InvariantCulture) ||
                Convert.ToBoolean(settings.AudioCaptureRedirectionMode, System.Globalization.CultureInfo.InvariantCulture) || Convert.ToUInt32(settings.AudioRedirectionMode, System.Globalization.CultureInfo.InvariantCulture) != 2 ||
                Convert.ToBoolean(settings.EnableAutoReconnect, System.Globalization.CultureInfo.InvariantCulture) || Convert.ToBoolean(settings.SmartSizing, System.Globalization.CultureInfo.InvariantCulture)) { throw new InvalidOperationException("The required security policy was not applied."); }
        }
    }
}
