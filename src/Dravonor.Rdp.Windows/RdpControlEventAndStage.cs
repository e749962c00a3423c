using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;
using System.Linq.Expressions;
using System.Windows.Forms;
using Dravonor.Rdp;
using Microsoft.Win32;

namespace Dravonor.Rdp.Windows { 
	/// <summary>
	/// Kinds of event reported by the embedded viewer; Connecting is pinned to zero so the default
	/// value is Connecting.
	/// </summary>
	public enum RdpControlEventKind
	{
		Connecting = 0,
		Connected,
		LoginComplete,
		Disconnected,
		FatalError,
		RemoteDesktopSizeChanged
	}

	/// <summary>
	/// One event of the embedded viewer: Code is the disconnect reason or fatal error code, Width
	/// and Height the reported remote desktop size.
	/// </summary>
	public sealed record RdpControlEvent(RdpControlEventKind Kind, int? Code = null, int? Width = null, int? Height = null);

	/// <summary>
	/// Setup stages of the native control, numbered in the order they run from activation to
	/// connect.
	/// </summary>
	public enum RdpNativeStage
	{
		Activation = 0,
		Policy = 1,
		Keyboard = 2,
		Display = 3,
		Destination = 4,
		Credential = 5,
		Connect = 6,
	}
}
