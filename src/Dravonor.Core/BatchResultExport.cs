/*
 * Validates a completed batch run and turns it into an indented, camelCase JSON report in which
 * host states appear as enum names. Create checks that the hosts and progress snapshots match
 * one-to-one. It then maps each host to its terminal state and its bounded output, serializes the
 * report and enforces a byte ceiling. For a canceled host, any result goes into PreviousResult;
 * for other hosts it goes into CurrentResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dravonor.Core;

/// <summary>Security export policy. Keys and passwords never enter these records.</summary>
public static class BatchResultExport
{
    /// <summary>
    /// MaximumBytes applies to the UTF-8 encoded JSON, not to its character count.
    /// </summary>
    public const int MaximumHosts = 64, MaximumCommandCharacters = 64 * 1024, MaximumBytes = 64 * 1024 * 1024;
    public const string TruncationMarker = "\n[Display truncated to 32,768 characters.]";
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter<BatchHostState>() } };
    /// <summary>Creates a versioned single-session report after terminal state snapshots are taken.</summary>
    public static string Create(Guid vaultId, long revision, string command, IReadOnlyList<Host> hosts, IEnumerable<BatchProgress> progress, DateTimeOffset exportedAt)
    {
        ArgumentNullException.ThrowIfNull(hosts); ArgumentNullException.ThrowIfNull(progress);
        if (vaultId == Guid.Empty || revision < 0) throw new ArgumentException("A vault and nonnegative revision are required.");
        if (string.IsNullOrWhiteSpace(command) || command.Length > MaximumCommandCharacters) throw new ArgumentException("Report commands are limited to 65,536 characters.");
        if (hosts.Count is < 1 or > MaximumHosts) throw new ArgumentException("Export requires 1–64 hosts.");
        // Take(MaximumHosts + 1) stops reading progress early. Because hosts has at most 64
        // entries, a 65th state guarantees a count mismatch and rejection. Each host must be SSH
        // with a port from 1 to 65535, and host IDs and state IDs must both be unique.
        var states = progress.Take(MaximumHosts + 1).ToArray(); if (states.Length != hosts.Count || states.Any(state => state is null) || states.Select(state => state.HostId).Distinct().Count() != states.Length || hosts.Any(host => host is null || host.Id == Guid.Empty || host.Protocol != ConnectionProtocol.Ssh || host.Port is < 1 or > 65535) || hosts.Select(host => host.Id).Distinct().Count() != hosts.Count) throw new ArgumentException("The batch snapshot is incomplete or invalid.");
        // Duplicate HostIds were rejected above, so ToDictionary cannot throw here.
        var byId = states.ToDictionary(state => state.HostId);
        static string Metadata(string value) => string.IsNullOrWhiteSpace(value) || value.Length > 1024 ? throw new ArgumentException("Report host fields require 1–1,024 characters.") : value;
        // Values up to 32,768 characters pass unchanged. A longer value must end with
        // TruncationMarker and be no longer than the limit plus the marker. For example, a
        // 40,000-character string is rejected, and so is a 32,769-character string that does not
        // end with the marker.
        static Text Capture(string value) { const int limit = 32 * 1024; ArgumentNullException.ThrowIfNull(value); var truncated = value.Length > limit; if (truncated && (value.Length > limit + TruncationMarker.Length || !value.EndsWith(TruncationMarker, StringComparison.Ordinal))) throw new ArgumentException("Report output must be the bounded retained display snapshot."); return new(value, truncated); }
        var targets = hosts.Select(host =>
        {
            // Only Succeeded, Failed and Canceled count as finished; any other state, or a missing
            // state, blocks the export.
            if (!byId.TryGetValue(host.Id, out var state) || state.State is not (BatchHostState.Succeeded or BatchHostState.Failed or BatchHostState.Canceled)) throw new ArgumentException("Wait for execution to finish or cancel before exporting.");
            if (state.Result is not null && state.Result.HostId != host.Id) throw new ArgumentException("Result does not match its host.");
            // A Succeeded host needs exit code 0, so a null result fails this check. A Failed host
            // with a null result or a null exit code passes, because null == 0 is false.
            if (state.State == BatchHostState.Succeeded && state.Result?.ExitCode != 0 || state.State == BatchHostState.Failed && state.Result?.ExitCode == 0) throw new ArgumentException("Result does not match its completion state.");
            var result = state.Result is { } output ? new Result(output.ExitCode, Capture(output.Output), Capture(output.Error)) : null;
            // A canceled host gets a null CurrentResult and its result is kept as PreviousResult.
            // Partial output is bounded the same way as the full streams.
            return new Target(host.Id, Metadata(host.Name), Metadata(host.Address), host.Port, Metadata(host.Username), state.State, state.State == BatchHostState.Canceled ? null : result, state.PartialOutput is { } partial ? new(Capture(partial.Output), Capture(partial.Error)) : null, state.State == BatchHostState.Canceled ? result : null);
        }).ToArray();
        var data = JsonSerializer.Serialize(new Report(1, exportedAt.ToUniversalTime(), vaultId, revision, command, 32768, "Retained display output only. CurrentResult is authoritative when it has an exit code. CurrentPartialOutput has no completed exit status. PreviousResult belongs to an earlier attempt retained after cancellation. Cancellation does not prove remote commands stopped. No attempt history or complete transcript is available.", targets), Options);
        // The size check runs on the finished JSON because escaping and multibyte characters make
        // its byte size larger than the raw field lengths.
        if (System.Text.Encoding.UTF8.GetByteCount(data) > MaximumBytes) throw new ArgumentException("Batch report exceeds the 64 MiB limit.");
        return data;
    }
    private sealed record Report(int Version, DateTimeOffset ExportedAtUtc, Guid VaultId, long VaultRevision, string Command, int RetainedStreamLimitCharacters, string Scope, Target[] Hosts);
    private sealed record Target(Guid Id, string Name, string Address, int Port, string Username, BatchHostState State, Result? CurrentResult, Output? CurrentPartialOutput, Result? PreviousResult);
    private sealed record Result(int? ExitCode, Text Stdout, Text Stderr);
    private sealed record Output(Text Stdout, Text Stderr);
    private sealed record Text(string Value, bool DisplayTruncated);
}
