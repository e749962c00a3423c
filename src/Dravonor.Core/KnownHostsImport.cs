/*
 * Reads at most 1 MiB of strict UTF-8 known_hosts text, then builds an import plan from it. Each
 * accepted line's aliases become lowercase address/port endpoints, and its key blob is checked and
 * hashed into a SHA-256 fingerprint that is collected under each endpoint. Saved SSH hosts are
 * then looked up by address and port. A host gets a new pin only when exactly one fingerprint
 * matches it and it has no pin yet. Marker lines, too many lines or too many matched hosts abort
 * the whole import, while other faults only skip a line with a review note.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Dravonor.Core;

/// <summary>Bounded local UTF-8 known_hosts reader.</summary>
public static class KnownHostsImport
{
    /// <summary>Maximum bytes accepted from a stdin/file import.</summary>
    public const int MaximumBytes = 1_048_576;
    /// <summary>Maximum physical lines accepted from one import.</summary>
    public const int MaximumLines = 1_000;
    /// <summary>Maximum concrete SSH hosts matched to one imported endpoint. Immutable cap: 512.</summary>
    public const int MaximumMatchedHosts = 512;

    /// <summary>Read at most 1 MiB of strict UTF-8 text. The stream remains caller-owned.</summary>
    /// <exception cref="ArgumentException">Input exceeds the limit or is not valid UTF-8.</exception>
    public static async Task<string> ReadAsync(Stream source, CancellationToken ct = default)
    {
        // The buffer is one byte larger than the limit, so an oversized stream is caught by
        // filling that extra byte instead of being cut off silently.
        var bytes = new byte[MaximumBytes + 1];
        var length = 0;
        while (length < bytes.Length)
        {
            var read = await source.ReadAsync(bytes.AsMemory(length), ct).ConfigureAwait(false);
            if (read == 0) break;
            length += read;
        }
        ct.ThrowIfCancellationRequested();
        if (length > MaximumBytes) throw new ArgumentException("known_hosts import is limited to 1 MiB.");
        // The throwing UTF8Encoding rejects invalid byte sequences rather than replacing them.
        try { return new UTF8Encoding(false, true).GetString(bytes, 0, length); }
        catch (DecoderFallbackException) { throw new ArgumentException("known_hosts must use UTF-8 text."); }
    }

    /// <summary>Create an O(lines + hosts) immutable pin plan against saved SSH hosts.</summary>
    /// <exception cref="ArgumentException">Import exceeds bounds.</exception>
    public static KnownHostsImportPlan CreatePlan(Workspace workspace, string text)
    {
        workspace.Validate(); ArgumentNullException.ThrowIfNull(text);
        // The size is checked again because the text may come from somewhere other than ReadAsync.
        if (Encoding.UTF8.GetByteCount(text) > MaximumBytes) throw new ArgumentException("known_hosts import is limited to 1 MiB.");
        var reviews = new List<KnownHostReview>();
        var endpoints = new Dictionary<Endpoint, HashSet<string>>();
        var lines = text.TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // Split yields one extra empty element after a trailing newline, so 1,001 elements pass
        // only when the last is empty, as with 1,000 lines that each end in "\n".
        if (lines.Length > MaximumLines + 1 || lines.Length == MaximumLines + 1 && lines[^1].Length != 0)
            throw new ArgumentException("known_hosts import is limited to 1,000 lines.");
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim(); if (line.Length == 0 || line.StartsWith('#')) continue;
            var row = $"Line {index + 1}";
            // Markers abort the entire import rather than skipping the line, so a revocation is
            // never silently dropped.
            if (line.StartsWith('@')) throw new ArgumentException($"{row}: marker entries (@revoked/@cert-authority) are unsupported. No keys were imported.");
            if (line.Length > 16_384 || line.Any(c => char.IsControl(c) && c != '\t')) { reviews.Add(new(row, "Skipped: overlong line or unsupported control character.", null)); continue; }
            var fields = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 3) { reviews.Add(new(row, "Skipped: expected hosts, key type and Base64 key.", null)); continue; }
            var aliases = fields[0].Split(',');
            // '|' marks hashed names, '*' and '?' wildcards, and '!' negation.
            if (aliases.Length > 32 || aliases.Any(a => a.IndexOfAny(['|', '*', '?', '!']) >= 0)) { reviews.Add(new(row, "Skipped: hashed, wildcard, negated or oversized alias lists are unsupported.", null)); continue; }
            var parsed = new List<Endpoint>();
            foreach (var alias in aliases)
            {
                // A single invalid alias discards the whole line, so no partial alias list is
                // imported.
                var endpoint = ParseEndpoint(alias); if (endpoint is null) { parsed.Clear(); break; } parsed.Add(endpoint);
            }
            if (parsed.Count == 0) { reviews.Add(new(row, "Skipped: invalid hostname/IP or port.", null)); continue; }
            string fingerprint;
            try
            {
                var blob = Convert.FromBase64String(fields[2]);
                if (!ValidKey(fields[1], blob)) throw new FormatException();
                // The fingerprint is unpadded Base64 of SHA-256 over the raw blob, the same form
                // that HostKeySha256 is compared against.
                fingerprint = "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');
            }
            catch (FormatException) { reviews.Add(new(row, "Skipped: unsupported or malformed public key.", null)); continue; }
            foreach (var endpoint in parsed)
            {
                // The HashSet merges identical keys repeated across lines, so only distinct keys
                // make an endpoint ambiguous.
                if (!endpoints.TryGetValue(endpoint, out var values)) endpoints.Add(endpoint, values = []);
                values.Add(fingerprint);
            }
            reviews.Add(new(row, $"Parsed {parsed.Count} literal endpoint(s).", fingerprint));
        }
        var pins = new Dictionary<Guid, string>();
        var matched = 0;
        foreach (var host in workspace.Hosts.Where(host => host.Protocol == ConnectionProtocol.Ssh))
        {
            // Record equality compares address and port by value, and lowercasing the address
            // matches the normalized keys built by ParseEndpoint.
            if (!endpoints.TryGetValue(new(host.Address.ToLowerInvariant(), host.Port), out var found)) continue;
            // The counter is incremented before the check, so the 513th matching host throws.
            if (++matched > MaximumMatchedHosts) throw new ArgumentException("At most 512 saved SSH hosts may match one import.");
            var label = $"{host.Name} [{host.Id:D}] · {host.Address}:{host.Port}";
            if (found.Count != 1) reviews.Add(new(label, "Skipped: multiple distinct keys match; verify this host individually.", null));
            else
            {
                var value = found.Single();
                // An existing pin is never overwritten; it is only reported as unchanged or
                // differing.
                if (!string.IsNullOrEmpty(host.HostKeySha256)) reviews.Add(new(label, host.HostKeySha256 == value ? "Unchanged: saved pin already matches." : "Skipped: existing pin differs; replacement requires individual host-key review.", value));
                else { pins.Add(host.Id, value); reviews.Add(new(label, "Import: fill previously unset pin.", value)); }
            }
        }
        if (matched == 0) reviews.Add(new("Saved SSH hosts", "No literal address/port matches. No hosts or credentials are created.", null));
        return new(workspace, pins, reviews);
    }

    /// <summary>Accept literal OpenSSH HostName or [HostName]:Port aliases only.</summary>
    private static Endpoint? ParseEndpoint(string alias)
    {
        string host; var port = 22;
        if (alias.StartsWith('['))
        {
            // The bracket form requires a non-empty host, a ':' and port digits. NumberStyles.None
            // rejects signs and spaces, so "[h]:2222" gives port 2222 while "[h]" and "[h]:"
            // return null.
            var close = alias.IndexOf(']'); if (close < 2 || close + 2 >= alias.Length || alias[close + 1] != ':' || !int.TryParse(alias[(close + 2)..], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port is < 1 or > 65_535) return null;
            host = alias[1..close];
        }
        else host = alias;
        // A ':' is allowed only in a string that parses as an IP address, so the unbracketed
        // "host:22" is rejected.
        if (host.Length is < 1 or > 253 || host.Any(static c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_')) || host.Contains(':') && !IPAddress.TryParse(host, out _)) return null;
        return new(host.ToLowerInvariant(), port);
    }

    /// <summary>Check OpenSSH public-key framing. Certificates and legacy DSA are intentionally rejected.</summary>
    private static bool ValidKey(string algorithm, byte[] blob)
    {
        // Read advances this shared offset, so the fields are consumed in order and the final
        // offset shows whether any bytes were left over.
        int offset = 0;
        byte[] Read()
        {
            if (offset + 4 > blob.Length) throw new FormatException();
            var l = BinaryPrimitives.ReadUInt32BigEndian(blob.AsSpan(offset, 4)); offset += 4;
            // Each SSH wire string is a 4-byte big-endian length followed by that many bytes.
            // Lengths over 8192 or beyond the blob end throw, and ValidKey turns that into false.
            if (l > 8192 || l > (uint)(blob.Length - offset)) throw new FormatException();
            var value = blob.AsSpan(offset, (int)l).ToArray(); offset += (int)l; return value;
        }
        // This accepts a positive mpint with no redundant leading zero: 0x00 0x80 passes, but 0x00
        // 0x7F, 0x80 and all-zero values fail.
        bool Positive(byte[] value) => value.Length != 0 && (value[0] & 0x80) == 0 && value.Any(static t => t != 0) && (value[0] != 0 || value.Length > 1 && (value[1] & 0x80) != 0);
        try
        {
            if (!Read().AsSpan().SequenceEqual(Encoding.ASCII.GetBytes(algorithm))) return false;
            // ed25519 needs a 32-byte key. RSA allows an exponent of up to 8 bytes and a modulus
            // of up to 1025 bytes. ECDSA takes the curve name from the algorithm after its
            // 11-character prefix and needs an uncompressed point that starts with 4 and has 65,
            // 97 or 133 bytes. The offset check rejects trailing data.
            return algorithm switch
            {
                "ssh-ed25519" => Read().Length == 32,
                "ssh-rsa" => ((Func<bool>)(() => { var e = Read(); var n = Read(); return e.Length <= 8 && n.Length <= 1025 && Positive(e) && Positive(n); }))(),
                "ecdsa-sha2-nistp256" or "ecdsa-sha2-nistp384" or "ecdsa-sha2-nistp521" => ((Func<bool>)(() => { var curve = algorithm[11..]; var name = Read(); var point = Read(); return name.AsSpan().SequenceEqual(Encoding.ASCII.GetBytes(curve)) && point.Length == (curve == "nistp256" ? 65 : curve == "nistp384" ? 97 : 133) && point[0] == 4; }))(),
                _ => false
            } && offset == blob.Length;
        }
        catch (FormatException) { return false; }
    }
    /// <summary>Normalized immutable endpoint used for exact preserved-port indexing.</summary>
    private sealed record Endpoint(string Address, int Port);
}
