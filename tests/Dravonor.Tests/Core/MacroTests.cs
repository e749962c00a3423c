/*
 * Checks macro templating and step validation: single commands render `{{name}}` placeholders from
 * a value map, and sequences of command, delay and wait steps must pass count, length and timing
 * limits. MacroSequenceTemplate then renders only the command steps of a parameterized sequence.
 * The resolved result can tell whether it still matches the macro it came from.
 */
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class MacroTests
{
    [Fact]
    public void TemplateListsParametersOnceAndRendersValues()
    {
        // The repeated `{{user}}` is listed once, in order of first appearance. The third closing
        // brace after the last placeholder stays literal, which gives "ops}".
        const string command = "ssh {{user}}@{{host}} && echo {{user}}}";
        Assert.Equal(["user", "host"], MacroTemplate.GetParameters(command));
        Assert.Equal("ssh ops@db.example && echo ops}", MacroTemplate.Render(command, new Dictionary<string, string> { ["user"] = "ops", ["host"] = "db.example" }));
        Assert.Equal("uptime", MacroTemplate.Render("uptime", new Dictionary<string, string>()));
    }

    /// <summary>
    /// Every row must throw: a value with a space, an empty value, `{{X}}` given only the key "x",
    /// a stray closing pair, and a name that starts with a digit.
    /// </summary>
    [Theory]
    [InlineData("echo {{x}}", "a b")]
    [InlineData("echo {{x}}", "")]
    [InlineData("echo {{X}}", "ok")]
    [InlineData("echo x}}", "ok")]
    [InlineData("echo {{1x}}", "ok")]
    public void TemplateRefusesUnsafeValuesMissingValuesAndMalformedPlaceholders(string command, string value) =>
        Assert.Throws<ArgumentException>(() => MacroTemplate.Render(command, new Dictionary<string, string> { ["x"] = value }));

    [Fact]
    public void TemplateLimitsParametersAndRenderedLength()
    {
        // The doubled braces in the interpolated string yield "{{p0}}" through "{{p16}}", which is
        // 17 distinct names, and that is one too many.
        Assert.Throws<ArgumentException>(() => MacroTemplate.GetParameters(string.Concat(Enumerable.Range(0, 17).Select(i => $"{{{{p{i}}}}}"))));
        var big = new Dictionary<string, string> { ["x"] = new('a', 1024) };
        // 65 copies of a 1024-character value would render to 66,560 characters. That is past the
        // output limit, while 64 copies would be exactly 65,536.
        Assert.Throws<ArgumentException>(() => MacroTemplate.Render(string.Concat(Enumerable.Repeat("{{x}}", 65)), big));
    }

    /// <summary>
    /// Command steps carry 0 as their number, delays carry empty text, and waits default to a 1000
    /// ms timeout.
    /// </summary>
    static MacroStep Cmd(string text) => new(MacroStepKind.Command, text, 0);
    static MacroStep Delay(int ms) => new(MacroStepKind.Delay, "", ms);
    static MacroStep Wait(string text, int ms = 1000) => new(MacroStepKind.WaitForOutput, text, ms);

    /// <summary>
    /// Each row breaks one rule. The rows are: no steps, 65 steps, a blank command, a command with
    /// a nonzero number, a wait that does not directly follow a command, wait text with a newline,
    /// a zero timeout, a delay over 30,000 ms, a delay with text, a summed time of 120,001 ms,
    /// 65,536 characters of command text in total, and an undefined kind.
    /// </summary>
    public static TheoryData<MacroStep[]> BadSequences => new()
    {
        Array.Empty<MacroStep>(),
        Enumerable.Repeat(Cmd("ls"), 65).ToArray(),
        new[] { Cmd(" ") },
        new[] { new MacroStep(MacroStepKind.Command, "ls", 5) },
        new[] { Cmd("ls"), Delay(10), Wait("$") },
        new[] { Cmd("ls"), Wait("a\nb") },
        new[] { Cmd("ls"), Wait("$", 0) },
        new[] { Delay(30_001) },
        new[] { new MacroStep(MacroStepKind.Delay, "x", 10) },
        new[] { Delay(30_000), Delay(30_000), Delay(30_000), Delay(30_000), Cmd("ls"), Wait("$", 1) },
        new[] { Cmd(new string('a', 32_768)), Cmd(new string('a', 32_768)) },
        new[] { new MacroStep((MacroStepKind)7, "", 1) },
    };

    [Theory]
    [MemberData(nameof(BadSequences))]
    public void SequenceStepsAreRefusedOutsideTheirRules(MacroStep[] steps) =>
        Assert.Throws<ArgumentException>(() => MacroSequence.ValidateSteps(steps));

    [Fact]
    public void SequenceTemplateResolvesCommandStepsOnlyAndKnowsItsSource()
    {
        var macro = new Macro(Guid.NewGuid(), "deploy", "", true) { Steps = [Cmd("cd {{dir}}"), Wait("{{dir}}$"), Delay(500), Cmd("make {{target}}")] };
        Assert.Equal(["dir", "target"], MacroSequenceTemplate.GetParameters(macro));

        var resolved = MacroSequenceTemplate.Resolve(macro, new Dictionary<string, string> { ["dir"] = "/srv", ["target"] = "all" });
        // Only command steps are rendered, so the wait text keeps `{{dir}}` literally.
        Assert.Equal([Cmd("cd /srv"), Wait("{{dir}}$"), Delay(500), Cmd("make all")], resolved.Steps);
        // A copy whose steps sit in a new list still matches, so steps are compared by value, not
        // by list identity.
        Assert.True(resolved.MatchesSource(macro with { Steps = [.. macro.Steps] }));
        Assert.False(resolved.MatchesSource(macro with { Steps = [Cmd("ls")] }));

        // With Parameterized false, no parameters are reported and placeholders pass through
        // untouched even with an empty map.
        var plain = macro with { Parameterized = false };
        Assert.Empty(MacroSequenceTemplate.GetParameters(plain));
        Assert.Equal("cd {{dir}}", MacroSequenceTemplate.Resolve(plain, new Dictionary<string, string>()).Steps[0].Command);
        Assert.Throws<ArgumentException>(() => MacroSequenceTemplate.Resolve(macro, new Dictionary<string, string> { ["dir"] = "/srv" }));
        Assert.Throws<ArgumentException>(() => MacroSequenceTemplate.Resolve(macro with { Command = "ls" }, new Dictionary<string, string>()));
        var longValue = new Dictionary<string, string> { ["dir"] = new('a', 1024), ["target"] = "all" };
        // Rendering puts 32,760 + 1024 = 33,784 characters into one command, which is more than
        // one step may hold.
        var grows = macro with { Steps = [Cmd(new string('x', 32_760) + "{{dir}}"), Cmd("{{target}}")] };
        Assert.Throws<ArgumentException>(() => MacroSequenceTemplate.Resolve(grows, longValue));
    }
}
