/*
 * Declares three link choices: cancel, open, or copy.
 */
namespace Dravonor.Core;

public enum TerminalLinkAction
{
    Cancel,
    Open,
    Copy,
}
