/*
 * Carries a Host together with an optional Credential, which may be null.
 */
using Dravonor.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

namespace Dravonor.App;

internal sealed record HostEditorResult(Host Host, Credential? NewCredential);
