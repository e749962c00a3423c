/*
 * Writes crash reports for unhandled exceptions to a size-capped log under local application data
 * and passes each report to client telemetry. Install hooks the app domain's unhandled-exception
 * event. Record formats a report, writes it with WriteReport, then hands it to telemetry. Reports
 * carry only exception types, HRESULTs and method frames.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
namespace Dravonor.App;
internal static class CrashDiagnostics
{
	internal enum Source { ManagedUnhandled, WindowsUnhandled, WindowCreation }
	internal const int MaximumRecordCharacters = 16 * 1024;
	internal const int MaximumLogBytes = 128 * 1024;
	private static readonly object Gate = new();
	private static int installed;

	internal static void Install()
	{
		// Only the first call sees 0 and subscribes, so repeated calls never add a second handler.
		if (Interlocked.Exchange(ref installed, 1) != 0) return;
		AppDomain.CurrentDomain.UnhandledException += (_, args) =>
		{
			if (args.ExceptionObject is Exception exception) Record(Source.ManagedUnhandled, exception);
		};
	}

	internal static void Record(Source source, Exception exception)
	{
		string report;
		try { report = Format(source, exception); }
		catch { return; }
		try
		{
			var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAVONOR", "logs");
			WriteReport(directory, report);
		}
		catch {}
		ClientTelemetry.RecordCrash(source, report);
		ClientTelemetry.RecordCrashIdentity(source, exception);
	}

	internal static string Format(Source source, Exception exception)
	{
		var text = new StringBuilder();
		text.AppendLine($"UTC: {DateTimeOffset.UtcNow:O}");
		text.AppendLine($"Source: {source}");
		text.AppendLine($"App version: {Assembly.GetEntryAssembly()?.GetName().Version}");
		text.AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription} · {RuntimeInformation.ProcessArchitecture}");
		// Never record messages, exception Data, paths, user names or captured locals.
		text.AppendLine("Messages, exception data, source paths and local values are deliberately omitted.");
		// Walks at most 8 exceptions down the InnerException chain, with up to 64 frames each.
		for (var depth = 0; exception is not null && depth < 8; depth++, exception = exception.InnerException)
		{
			text.AppendLine($"Exception {depth}: {exception.GetType().FullName} · HRESULT 0x{exception.HResult:X8}");
			foreach (var frame in new StackTrace(exception, false).GetFrames().Take(64))
			{
				var method = frame.GetMethod();
				if (method is not null) text.AppendLine($"  at {method.DeclaringType?.FullName}.{method.Name} (IL {frame.GetILOffset()})");
			}
		}
		text.AppendLine();
		// The suffix is 24 characters, so a truncated report is exactly 16384 characters.
		return text.Length <= MaximumRecordCharacters
			? text.ToString()
			: text.ToString(0, MaximumRecordCharacters - 24) + "\n[Diagnostic truncated]\n";
	}

	internal static void WriteReport(string directory, string report)
	{
		report = report[..Math.Min(report.Length, MaximumRecordCharacters)];
		// Gate serializes writers so a rotation and an append cannot interleave within this
		// process.
		lock (Gate)
		{
			Directory.CreateDirectory(directory);
			var log = Path.Combine(directory, "crash.log");
			// Example: a 120 KB log plus a 10 KB report exceeds 128 KB, so the log replaces
			// crash.previous.log and the report starts a fresh crash.log.
			if (File.Exists(log) && new FileInfo(log).Length + Encoding.UTF8.GetByteCount(report) > MaximumLogBytes)
				File.Move(log, Path.Combine(directory, "crash.previous.log"), true);
			File.AppendAllText(log, report, new UTF8Encoding(false));
		}
	}
}
