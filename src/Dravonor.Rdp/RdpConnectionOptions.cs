namespace Dravonor.Rdp;

/// <summary>
/// The one set of RDP connection settings, shared by the external launcher and the embedded
/// control. It never carries a password.
/// </summary>
/// <param name="Width">Requested desktop width in pixels, 200..8192.</param>
/// <param name="Height">Requested desktop height in pixels, 200..8192.</param>
public sealed record RdpConnectionOptions(string Address, int Port, string Username, uint Width, uint Height)
{
    public bool FullScreen { get; init; }

    public bool RedirectClipboard { get; init; }

    public bool PlayAudioLocally { get; init; }

    public void Validate()
    {
        // Control characters are refused as well, since a line break would add settings to the
        // launcher's .rdp file.
        if (string.IsNullOrWhiteSpace(Address) || Address.Any(char.IsControl))
            throw new ArgumentException("An RDP address is required.", nameof(Address));
        if (Port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(Port));
        if (string.IsNullOrWhiteSpace(Username) || Username.Any(char.IsControl))
            throw new ArgumentException("An RDP user name is required.", nameof(Username));
        // The range the Remote Desktop client accepts for the initial desktop.
        if (Width is < 200 or > 8192 || Height is < 200 or > 8192)
            throw new ArgumentOutOfRangeException(nameof(Width), "The desktop size must be 200..8192 pixels.");
    }
}
