/*
 * Records for one chunk of command output, flagged when it is error text, and for the collected
 * output and error text.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Dravonor.Core;

public sealed record CommandOutputChunk(string Text,bool IsError=false);
public sealed record CommandOutputSnapshot(string Output,string Error);
