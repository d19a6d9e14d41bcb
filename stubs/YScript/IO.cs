// Stand-in for the YScript engine (see README): the file handles behind the io library.
using System.Diagnostics;

namespace YScript.IO;

[Flags]
public enum FileAccessMode
{
	Read = 1,
	Write = 2
}

public interface IFileHandle
{
	string Name { get; }
	FileAccessMode Access { get; }
	bool IsClosed { get; }
	/// <summary>Next line, with its end of line when <paramref name="keepEol"/>; null at the end.</summary>
	string? ReadLine(bool keepEol);
	/// <summary>Up to <paramref name="count"/> characters; null at the end.</summary>
	string? Read(int count);
	string ReadToEnd();
	/// <summary>Next character without consuming it; -1 at the end.</summary>
	int Peek();
	void Write(string text);
	void Flush();
	long Seek(SeekOrigin origin, long offset);
	/// <summary>Closes the handle and returns the exit code of what it ran (0 for files).</summary>
	int Close();
}

/// <summary>A handle over a reader and/or a writer.</summary>
public class TextIOFileHandle(string name, FileAccessMode access, TextReader? reader, TextWriter? writer) : IFileHandle
{
	public string Name { get; } = name;
	public FileAccessMode Access { get; } = access;
	public bool IsClosed { get; private set; }

	private TextReader Reader => reader ?? throw new IOException($"{Name} n'est pas ouvert en lecture.");
	private TextWriter Writer => writer ?? throw new IOException($"{Name} n'est pas ouvert en écriture.");

	public string? ReadLine(bool keepEol)
	{
		var text = new System.Text.StringBuilder();
		while (true)
		{
			var c = Reader.Read();
			if (c < 0)
				return text.Length == 0 ? null : text.ToString();
			if (c == '\n')
			{
				if (keepEol)
					text.Append('\n');
				return text.ToString();
			}
			if (c == '\r' && Reader.Peek() == '\n')
				continue;
			text.Append((char)c);
		}
	}

	public string? Read(int count)
	{
		var buffer = new char[count];
		var read = Reader.ReadBlock(buffer, 0, count);
		return read == 0 && count > 0 ? null : new string(buffer, 0, read);
	}

	public string ReadToEnd() => Reader.ReadToEnd();

	public int Peek() => Reader.Peek();

	public void Write(string text) => Writer.Write(text);

	public void Flush() => writer?.Flush();

	public long Seek(SeekOrigin origin, long offset)
	{
		var stream = (reader as StreamReader)?.BaseStream ?? (writer as StreamWriter)?.BaseStream;
		if (stream == null || !stream.CanSeek)
			throw new IOException($"{Name} ne peut pas être positionné.");
		writer?.Flush();
		var position = stream.Seek(offset, origin);
		(reader as StreamReader)?.DiscardBufferedData();
		return position;
	}

	public virtual int Close()
	{
		if (!IsClosed)
		{
			IsClosed = true;
			writer?.Flush();
			reader?.Dispose();
			writer?.Dispose();
		}
		return 0;
	}
}

/// <summary>A handle on a child process's standard output (Read) or standard input (Write).</summary>
public class ProcessPipeFileHandle(Process process, string command, FileAccessMode access)
	: TextIOFileHandle(command, access,
		access.HasFlag(FileAccessMode.Read) ? process.StandardOutput : null,
		access.HasFlag(FileAccessMode.Read) ? null : process.StandardInput)
{
	private int _exitCode;

	public override int Close()
	{
		if (!IsClosed)
		{
			base.Close();
			process.WaitForExit();
			_exitCode = process.ExitCode;
			process.Dispose();
		}
		return _exitCode;
	}
}
