/*
 * Declares one labelled text entry, optionally secret or multiline.
 */
namespace Dravonor.App;

public sealed record InputField(string Label, string Value, bool Secret = false, bool Multiline = false);
