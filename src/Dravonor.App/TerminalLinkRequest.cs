/*
 * Packs a terminal hyperlink with its frame version, cell position, link id and source epoch into
 * one immutable value.
 */
using Dravonor.Core;
using Dravonor.Rdp;
using Dravonor.Ssh;
using Microsoft.Maui.Controls;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime;
using System.Text.Json;

namespace Dravonor.App;

/// <summary>
/// Record equality compares all six values, so the same link from a different frame version or
/// epoch counts as a different request.
/// </summary>
internal sealed record TerminalLinkRequest(
    TerminalHyperlink Link,
    long FrameVersion,
    int Row,
    int Column,
    long LinkId,
    long SourceEpoch);
