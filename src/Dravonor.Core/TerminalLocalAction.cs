/*
 * Declares local scrolling and zoom actions for a terminal, with None first.
 */
namespace Dravonor.Core;

public enum TerminalLocalAction
{
    None,
    PageUp,
    PageDown,
    Oldest,
    Latest,
    ZoomIn,
    ZoomOut,
    ResetZoom,
}
