/*
 * Turns a stored sequence macro into a resolved copy whose command steps have their {{name}}
 * placeholders filled in. Both public entry points first take a snapshot that copies the step
 * array and validates it, so later edits to the caller's list cannot change the work in progress.
 * Resolve renders only the command steps, and only for parameterized macros. It copies delay and
 * wait steps unchanged, then validates again because substitution can lengthen commands. The
 * result keeps its own copy of the source, so MatchesSource can later confirm that a caller still
 * holds the identical sequence.
 */
namespace Dravonor.Core;

/// <summary>Resolves shared {{name}} placeholders without changing mandatory sequence delays.</summary>
public sealed class ResolvedMacroSequence
{
    private readonly Macro source;

    public Guid MacroId => source.Id;
    public string Name => source.Name;
    public IReadOnlyList<MacroStep> Steps { get; }

    internal ResolvedMacroSequence(Macro source, MacroStep[] resolved)
    {
        // The step list is copied again, so nothing outside this object shares the array that
        // MatchesSource compares against.
        this.source = source with { Steps = [.. source.Steps] };
        // Each step is copied with an empty with-expression and exposed read-only, so callers
        // cannot replace entries.
        Steps = Array.AsReadOnly([.. resolved.Select(step => step with { })]);
    }

    /// <summary>Returns whether this result was resolved from the exact selected sequence.</summary>
    public bool MatchesSource(Macro candidate) =>
        candidate is not null &&
        candidate.Steps is not null &&
        source.Id == candidate.Id &&
        source.Name == candidate.Name &&
        source.Command == candidate.Command &&
        source.Parameterized == candidate.Parameterized &&
        source.Steps.SequenceEqual(candidate.Steps);
}

public static class MacroSequenceTemplate
{
    public static IReadOnlyList<string> GetParameters(Macro macro) => Parameters(Snapshot(macro));

    public static ResolvedMacroSequence Resolve(Macro macro, IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var source = Snapshot(macro);
        // Called only for its check, which throws when more than 16 distinct names appear across
        // all commands, even if each command alone is within the limit.
        Parameters(source);
        // Re-keyed with ordinal comparison, so lookups are case-sensitive whatever comparer the
        // incoming dictionary uses.
        var supplied = values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        var resolved = source.Steps.Select(step => step.Kind != MacroStepKind.Command || !source.Parameterized
            ? step with { }
            : step with { Command = MacroTemplate.Render(step.Command, supplied) }).ToArray();
        // Substitution can push a command past 32,768 characters or the total past 65,536, so the
        // rendered steps are validated again.
        MacroSequence.ValidateSteps(resolved);
        return new ResolvedMacroSequence(source, resolved);
    }

    private static Macro Snapshot(Macro macro)
    {
        ArgumentNullException.ThrowIfNull(macro);
        if (macro.Steps is null) throw new ArgumentException("Macro steps are required.", nameof(macro));
        var snapshot = macro with { Steps = [.. macro.Steps] };
        // Besides IsSequence, the top-level Command must be exactly empty; a null command also
        // fails.
        if (!snapshot.IsSequence || snapshot.Command != "") throw new ArgumentException("A sequence requires steps and no separate command.", nameof(macro));
        MacroSequence.ValidateSteps(snapshot.Steps);
        return snapshot;
    }

    private static IReadOnlyList<string> Parameters(Macro source)
    {
        var parameters = new List<string>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        if (source.Parameterized)
            foreach (var name in source.Steps.Where(step => step.Kind == MacroStepKind.Command).SelectMany(step => MacroTemplate.GetParameters(step.Command)))
                if (names.Add(name))
                {
                    // The count is checked as each new name is added, so the error fires on the
                    // 17th distinct name.
                    if (names.Count > MacroTemplate.MaximumParameters) throw new ArgumentException("A parameterized sequence supports at most 16 distinct parameters.");
                    parameters.Add(name);
                }
        return parameters.AsReadOnly();
    }
}
