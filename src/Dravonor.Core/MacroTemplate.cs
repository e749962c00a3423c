/*
 * Parses and renders command templates containing {{name}} placeholders. Parse scans the text once
 * from left to right and returns, in order, each placeholder's start, the position just past its
 * closing braces, and its name. It rejects stray closers, unclosed openers, malformed names and
 * more than 16 distinct names. GetParameters reports the distinct names in first-seen order.
 * Render checks every needed value against a narrow ASCII character set, then joins literal slices
 * and values by those positions while capping output at 65,536 characters.
 */
using System.Text;

namespace Dravonor.Core;

public static class MacroTemplate
{
    public const int MaximumTemplateCharacters = 32_768;
    public const int MaximumValueCharacters = 1_024;
    public const int MaximumParameters = 16;
    public const int MaximumRenderedCharacters = 65_536;

    public static IReadOnlyList<string> GetParameters(string command) =>
        Parse(command).Select(x => x.Name).Distinct(StringComparer.Ordinal).ToList().AsReadOnly();

    public static string Render(string command, IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var parameters = Parse(command);
        var supplied = values.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        // Every value is checked before any output is built, so a bad value fails the call even if
        // its placeholder appears late. Supplied names that the template does not use are ignored.
        foreach (var name in parameters.Select(x => x.Name).Distinct(StringComparer.Ordinal))
            if (!supplied.TryGetValue(name, out var value) ||
                string.IsNullOrEmpty(value) ||
                value.Length > MaximumValueCharacters ||
                value.Any(c => !IsValueCharacter(c)))
                throw new ArgumentException($"Parameter {name} needs 1–1,024 ASCII letters, digits or _ . / : @ % + = , - characters. Spaces and shell metacharacters are not supported.");

        var output = new StringBuilder();
        var position = 0;
        foreach (var parameter in parameters)
        {
            // Copies the literal text between the previous placeholder's end and this one's start:
            // for "ping {{h}}" that is start 5, length 5, giving "ping ", after which position
            // moves to 10.
            Append(command.AsSpan(position, parameter.Start - position));
            Append(supplied[parameter.Name].AsSpan());
            position = parameter.End;
        }
        // Copies the text after the last placeholder; with no placeholders this is the whole
        // command.
        Append(command.AsSpan(position));
        return output.ToString();

        void Append(ReadOnlySpan<char> text)
        {
            // The cap is checked before each append, so the builder never grows past 65,536
            // characters.
            if (output.Length + text.Length > MaximumRenderedCharacters)
                throw new ArgumentException("Resolved macro exceeds 65,536 characters.");
            output.Append(text);
        }
    }

    private static List<(int Start, int End, string Name)> Parse(string command)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (command.Length > MaximumTemplateCharacters) throw new ArgumentException("Macro templates are limited to 32,768 characters.");
        var result = new List<(int, int, string)>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        // The loop stops one character early because every test reads a pair of characters.
        for (var index = 0; index < command.Length - 1; index++)
        {
            // A "}}" reached here lies outside any placeholder, because matched placeholders are
            // jumped over by moving index.
            if (command[index] == '}' && command[index + 1] == '}') throw new ArgumentException("Unexpected closing macro placeholder. Use {{name}}.");
            if (command[index] != '{' || command[index + 1] != '{') continue;
            // The search starts after the opener, so "{{}}" yields an empty name, which the length
            // check rejects.
            var end = command.IndexOf("}}", index + 2, StringComparison.Ordinal);
            if (end < 0) throw new ArgumentException("Unclosed macro placeholder. Use {{name}}.");
            var name = command[(index + 2)..end];
            // Names such as "host_1" pass; "1host", "a-b" or a 33-character name throw.
            if (name.Length is < 1 or > 32 || !char.IsAsciiLetter(name[0]) || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_'))
                throw new ArgumentException("Parameter names must start with an ASCII letter and contain at most 32 ASCII letters, digits or underscores.");
            names.Add(name);
            // Repeated uses of one name count once, so a name may appear any number of times.
            if (names.Count > MaximumParameters) throw new ArgumentException("Macro templates support at most 16 parameters.");
            result.Add((index, end + 2, name));
            // Index moves to the first closing brace, and the loop increment then steps past the
            // second.
            index = end + 1;
        }
        return result;
    }

    private static bool IsValueCharacter(char value) => char.IsAsciiLetterOrDigit(value) ||
        value is '@' or ':' or '/' or '.' or '_' or '%' or '+' or '=' or ',' or '-';
}
