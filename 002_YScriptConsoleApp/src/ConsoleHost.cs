/*
 * Connects script I/O to the process console and shell. The standard output and error handles wrap
 * Console.Out and Console.Error; each is created on first use and then reused. On Windows, the
 * name "oem" maps to the console's OEM code page, both when an encoding is looked up by name and
 * in the list of available encodings. Commands and pipes both start through StartShellProcess,
 * which runs cmd.exe /c or /bin/sh -c. ExecuteCommand waits for the exit code, while
 * OpenProcessPipe returns the running process wrapped in a pipe handle.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using YScript.Hosting;
using YScript.IO;

namespace YScript.ConsoleApp;

/// <summary>
/// Host console : streams attachés à la console hôte, culture processus, encodages, shell.
/// </summary>
internal class ConsoleHost : DefaultHost
{
	private IFileHandle? _stdout;
	private IFileHandle? _stderr;

	[DllImport("kernel32.dll")]
	private static extern int GetOEMCP();

	private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

	public override IFileHandle StandardOutput =>
		_stdout ??= new TextIOFileHandle("stdout", FileAccessMode.Write, null, Console.Out);

	public override IFileHandle StandardError =>
		_stderr ??= new TextIOFileHandle("stderr", FileAccessMode.Write, null, Console.Error);

	private const string OemEncodingName = "oem";

	public override Encoding? GetEncodingByName(string name)
	{
		// The comparison ignores case, so "OEM" also matches; on other platforms every name goes
		// to the base lookup.
		if (IsWindows && string.Equals(name, OemEncodingName, StringComparison.OrdinalIgnoreCase))
			return Encoding.GetEncoding(GetOEMCP());
		return base.GetEncodingByName(name);
	}

	public override IEnumerable<HostEncodingInfo> AvailableEncodings
	{
		get
		{
			foreach (var info in base.AvailableEncodings)
				yield return info;

			// Encodage OEM : codepage de la console Windows.
			if (IsWindows)
			{
				var oem = GetOEMCP();
				yield return new HostEncodingInfo(oem, OemEncodingName, $"OEM - Codepage {oem}");
			}
		}
	}

	public override bool HasCommandShell => true;

	public override bool HasProcessCultureControl => true;

	public override void SetProcessCulture(CultureInfo culture)
	{
		CultureInfo.CurrentCulture = culture;
		// Setting the default for new threads as well makes threads started later use this culture
		// too.
		CultureInfo.DefaultThreadCurrentCulture = culture;
	}

	public override int ExecuteCommand(string command)
	{
		using var process = StartShellProcess(command, redirectOutput: false, redirectInput: false, encoding: null);
		process.WaitForExit();
		return process.ExitCode;
	}

	public override IFileHandle OpenProcessPipe(string command, FileAccessMode access, Encoding? encoding = null)
	{
		// A pipe redirects one direction only: if Read is in the flags, the output is redirected,
		// otherwise the input is. For example, Read|Write counts as read.
		var readEnd = access.HasFlag(FileAccessMode.Read);
		var process = StartShellProcess(command, redirectOutput: readEnd, redirectInput: !readEnd, encoding);
		return new ProcessPipeFileHandle(process, command, access);
	}

	private static Process StartShellProcess(string command, bool redirectOutput, bool redirectInput, Encoding? encoding)
	{
		var windows = IsWindows;
		var info = new ProcessStartInfo
		{
			FileName = windows ? "cmd.exe" : "/bin/sh",
			UseShellExecute = false,
			RedirectStandardOutput = redirectOutput,
			RedirectStandardInput = redirectInput,
			CreateNoWindow = true
		};

		if (windows)
		{
			// cmd gets the command as one raw string after /c; when no encoding is given, the OEM
			// code page is used.
			info.Arguments = "/c " + command;
			// Les consoles Windows pilotées par cmd.exe parlent l'encodage OEM.
			encoding ??= Encoding.GetEncoding(GetOEMCP());
		}
		else
		{
			// ArgumentList hands the command to sh -c as a single argument, so it is not split on
			// spaces.
			info.ArgumentList.Add("-c");
			info.ArgumentList.Add(command);
		}

		// The encoding is set only on redirected streams; any stream that is not redirected keeps
		// the console.
		if (encoding != null)
		{
			if (redirectOutput)
				info.StandardOutputEncoding = encoding;
			if (redirectInput)
				info.StandardInputEncoding = encoding;
		}

		return Process.Start(info)
		       ?? throw new InvalidOperationException("Impossible de démarrer le processus shell.");
	}
}
