/*
 * Gives each test its own temporary folder, used both as yes's working directory and for files
 * placed with Write. Start runs yes.dll from the test output through the dotnet host there, with
 * HOME and XDG_CONFIG_HOME pointing inside the folder. Run writes the input, closes standard
 * input, waits up to a minute, and returns the exit code and both outputs. Dispose deletes the
 * folder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace YScript.Tests;

/// <summary>Starts the built <c>yes</c> in a folder of its own, with a home of its own.</summary>
public sealed class YesRunner : IDisposable
{
	public string Folder { get; } = Directory.CreateTempSubdirectory("yes-test-").FullName;

	public string Home => Path.Combine(Folder, "home");

	public string Write(string name, string text)
	{
		var path = Path.Combine(Folder, name);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, text);
		return path;
	}

	public Process Start(params string[] args)
	{
		// DOTNET_HOST_PATH, when set, names the dotnet host to use; otherwise "dotnet" is looked
		// up on the path.
		var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
		{
			WorkingDirectory = Folder,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false
		};
		info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "yes.dll"));
		foreach (var arg in args)
			info.ArgumentList.Add(arg);
		// Pointing HOME and XDG_CONFIG_HOME into the test folder keeps user-level settings and
		// installs inside it.
		info.Environment["HOME"] = Home;
		info.Environment["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
		return Process.Start(info)!;
	}

	/// <summary>Runs to the end with <paramref name="input"/> as standard input.</summary>
	public (int Exit, string Out, string Err) Run(string? input, params string[] args)
	{
		using var process = Start(args);
		// Both streams are read asynchronously before any input is written, so a full output pipe
		// cannot stall the process while the test waits.
		var output = process.StandardOutput.ReadToEndAsync();
		var error = process.StandardError.ReadToEndAsync();
		if (input != null)
			process.StandardInput.Write(input);
		// Closing standard input signals end of input, so a yes reading from it can finish.
		process.StandardInput.Close();
		if (!process.WaitForExit(60_000))
		{
			// Kill(true) ends the whole process tree before the timeout is reported.
			process.Kill(true);
			throw new TimeoutException("yes ne s'est pas terminé.");
		}
		return (process.ExitCode, output.Result, error.Result);
	}

	/// <summary>
	/// kill comes from libc, so Interrupt works only where that library exists.
	/// </summary>
	[DllImport("libc", SetLastError = true)]
	private static extern int kill(int pid, int signal);

	/// <summary>Sends SIGINT, as Ctrl+C does in a terminal.</summary>
	public static void Interrupt(Process process) => kill(process.Id, 2);

	public void Dispose()
	{
		try
		{
			// An IOException while deleting, such as a file still held open, is ignored so cleanup
			// never fails the test.
			Directory.Delete(Folder, true);
		}
		catch (IOException)
		{
		}
	}
}
