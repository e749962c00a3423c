namespace Dravonor.Core;

/// <summary>
/// One host's command outcome; ExitCode is null when the command failed or gave no exit status.
/// </summary>
public sealed record CommandResult(Guid HostId, int? ExitCode, string Output, string Error);
