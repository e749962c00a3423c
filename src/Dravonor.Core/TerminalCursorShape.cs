/*
 * Declares three terminal cursor shapes: block, underline, and bar.
 */
namespace Dravonor.Core;

public enum TerminalCursorShape
{
    Block,
    Underline,
    Bar
}
