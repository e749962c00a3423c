/*
 * Validates and holds web link targets for terminal cells: TryCreate parses an absolute URI and
 * keeps only http or https with a host, within the length cap, exposing the punycode host and
 * absolute URI for display. ToString hides the target. A helper flags control, format and
 * separator characters, and a shared empty read-only map serves id-to-link lookups.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace Dravonor.Core;

/// <summary>Normalized remote target registered by an OSC 8 mark.</summary>
public sealed record TerminalHyperlink
{
    public const int MaximumUriCharacters = 2048;
    public System.Uri Target { get; }
    public string DisplayHost { get; }
    public string DisplayTarget { get; }
    private TerminalHyperlink(System.Uri target)
    { Target = target; DisplayHost = target.IdnHost; DisplayTarget = target.AbsoluteUri; }
    /// <summary>
    /// Accepts only an absolute http or https address with a host, of at most 2,048 characters.
    /// </summary>
    public static bool TryCreate(string uri, out TerminalHyperlink link)
    {
        link = null!;
        // Length is checked before parsing, so empty or oversized input is never parsed.
        if (uri.Length is < 1 or > MaximumUriCharacters ||
            !System.Uri.TryCreate(uri, UriKind.Absolute, out var target) ||
            target.Scheme is not ("http" or "https") || string.IsNullOrEmpty(target.Host))
            return false;
        link = new TerminalHyperlink(target);
        return true;
    }
    public override string ToString() => "TerminalHyperlink { remote target redacted }";
    /// <summary>
    /// True when any rune is a control, format, line separator or paragraph separator character.
    /// </summary>
    internal static bool ContainsUnsafeCharacters(string value)
        => value.EnumerateRunes().Any(rune =>
           {
               var category = Rune.GetUnicodeCategory(rune);
               return category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or
                      UnicodeCategory.Control or UnicodeCategory.Format;
           });
    internal static IReadOnlyDictionary<long, TerminalHyperlink> EmptyMap { get; }
        = new ReadOnlyDictionary<long, TerminalHyperlink>(
            new Dictionary<long, TerminalHyperlink>());
}
