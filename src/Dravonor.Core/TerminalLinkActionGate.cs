namespace Dravonor.Core;

/// <summary>Admits at most one action for a retained OSC-8 link, and none once its input turn is no longer current.</summary>
public sealed class TerminalLinkActionGate
{
    private readonly TerminalHyperlink link;
    private readonly Func<bool> isCurrent;
    private bool consumed;

    public TerminalLinkActionGate(TerminalHyperlink link, Func<bool> isCurrent)
    {
        this.link = link;
        this.isCurrent = isCurrent;
    }

    /// <summary>
    /// Any call consumes the gate, so a rejected or unsupported action still blocks later ones.
    /// </summary>
    public bool TryTake(TerminalLinkAction action, out Uri? destination)
    {
        destination = null;
        if (consumed) return false;
        // It is marked before the action and currency checks so even a refused attempt cannot be
        // retried.
        consumed = true;
        if (action != TerminalLinkAction.Copy && action != TerminalLinkAction.Open) return false;
        if (!isCurrent()) return false;
        destination = link.Target;
        return true;
    }
}
