// Stand-in for the YScript engine (see README): the host that scripts see for output, input,
// encodings, shell and culture.
using System.Globalization;
using System.Text;
using YScript.IO;

namespace YScript.Hosting;

/// <summary>A .NET function callable from scripts: arguments from 1, returns the result count.</summary>
public delegate int ExternalFunction(IScript script);

public enum HostOutput
{
	Stdout,
	Stderr
}

public record HostEncodingInfo(int CodePage, string Name, string DisplayName);

public interface IScriptHost
{
	IFileHandle StandardInput { get; }
	IFileHandle StandardOutput { get; }
	IFileHandle StandardError { get; }
	string UserPath { get; }
	bool HasCommandShell { get; }
	bool HasProcessCultureControl { get; }
	IEnumerable<HostEncodingInfo> AvailableEncodings { get; }

	void WriteString(string str, HostOutput output = HostOutput.Stdout);
	void WriteLineString(string? str = null, HostOutput output = HostOutput.Stdout);
	Encoding? GetEncodingByName(string name);
	void SetProcessCulture(CultureInfo culture);
	int ExecuteCommand(string command);
	IFileHandle OpenProcessPipe(string command, FileAccessMode access, Encoding? encoding = null);
	bool FileExists(string path);
}

/// <summary>Host on the process's console streams, with no shell and no culture control.</summary>
public class DefaultHost : IScriptHost
{
	private IFileHandle? _stdin;
	private IFileHandle? _stdout;
	private IFileHandle? _stderr;

	public virtual IFileHandle StandardInput =>
		_stdin ??= new TextIOFileHandle("stdin", FileAccessMode.Read, Console.In, null);

	public virtual IFileHandle StandardOutput =>
		_stdout ??= new TextIOFileHandle("stdout", FileAccessMode.Write, null, Console.Out);

	public virtual IFileHandle StandardError =>
		_stderr ??= new TextIOFileHandle("stderr", FileAccessMode.Write, null, Console.Error);

	/// <summary>The user's application data folder (~/.config on Linux).</summary>
	public virtual string UserPath => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
		Environment.SpecialFolderOption.DoNotVerify);

	public virtual bool HasCommandShell => false;

	public virtual bool HasProcessCultureControl => false;

	public virtual IEnumerable<HostEncodingInfo> AvailableEncodings =>
		Encoding.GetEncodings().Select(e => new HostEncodingInfo(e.CodePage, e.Name, e.DisplayName));

	public virtual void WriteString(string str, HostOutput output = HostOutput.Stdout)
	{
		var handle = output == HostOutput.Stderr ? StandardError : StandardOutput;
		handle.Write(str);
	}

	public virtual void WriteLineString(string? str = null, HostOutput output = HostOutput.Stdout)
	{
		WriteString((str ?? string.Empty) + Environment.NewLine, output);
	}

	public virtual Encoding? GetEncodingByName(string name)
	{
		try
		{
			return Encoding.GetEncoding(name);
		}
		catch (ArgumentException)
		{
			return null;
		}
	}

	public virtual void SetProcessCulture(CultureInfo culture)
	{
		throw new NotSupportedException("Le changement de culture n'est pas disponible sur cet hôte.");
	}

	public virtual int ExecuteCommand(string command)
	{
		throw new NotSupportedException("Aucun shell n'est disponible sur cet hôte.");
	}

	public virtual IFileHandle OpenProcessPipe(string command, FileAccessMode access, Encoding? encoding = null)
	{
		throw new NotSupportedException("Aucun shell n'est disponible sur cet hôte.");
	}

	public virtual bool FileExists(string path) => File.Exists(path);
}

/// <summary>Host for engines embedded in an application on this machine.</summary>
public class LocalSystemHost : DefaultHost;
