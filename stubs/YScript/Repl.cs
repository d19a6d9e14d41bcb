// Stand-in for the YScript engine (see README): the read-eval-print loop shared by the console
// and the editor.
using YScript.Hosting;
using YScript.Runtime;

namespace YScript.Repl;

/// <summary>
/// Runs lines of input: an expression prints its values, a statement runs, an unfinished chunk
/// waits for the next line. Prompts are shown by <see cref="DisplayPrompt"/>.
/// </summary>
public class ScriptReplEngine(IScript script)
{
	private const string ChunkName = "=stdin";

	private readonly List<string> _history = [];
	private int _historyIndex;
	private string _buffer = string.Empty;
	/// <summary>Set when the session starts inside a running script: the lines run in its scope.</summary>
	private int? _scopeDepth;

	public IScript Script { get; } = script;

	public string FirstLinePrompt { get; set; } = ">";

	public string NextLinePrompt { get; set; } = ">>";

	/// <summary>Errors are shown with their traceback.</summary>
	public bool DebugMode { get; set; }

	/// <summary>The line to run; null means the end of input.</summary>
	public string? CurrentLine { get; set; }

	public bool IsFirstLine => _buffer.Length == 0;

	public string GetPrompt() => IsFirstLine ? FirstLinePrompt : NextLinePrompt;

	protected virtual void DisplayPrompt()
	{
		Script.WriteString(GetPrompt());
	}

	public void StartSession()
	{
		_scopeDepth = ((ScriptEngine)Script).ScriptFrameDepth();
		ResetInput();
		DisplayPrompt();
	}

	/// <summary>Drops the chunk being typed.</summary>
	public void ResetInput()
	{
		_buffer = string.Empty;
		_historyIndex = _history.Count;
	}

	public ReplStatus RunCurrentLine()
	{
		var line = CurrentLine;
		if (line == null)
			return ReplStatus.Exit;
		if (!string.IsNullOrWhiteSpace(line))
			_history.Add(line);

		var first = IsFirstLine;
		_buffer = first ? line : _buffer + "\n" + line;
		var status = ScriptStatus.ErrorSyntax;
		if (first)
		{
			status = Script.Load("return " + _buffer, ChunkName);
			if (status != ScriptStatus.OK)
				Script.Pop(1);
		}
		if (status != ScriptStatus.OK)
			status = Script.Load(_buffer, ChunkName);

		ReplStatus result;
		if (status == ScriptStatus.ErrorSyntax && Script.ToString(-1) is { } message && message.EndsWith("<eof>"))
		{
			Script.Pop(1);
			_historyIndex = _history.Count;
			DisplayPrompt();
			return ReplStatus.Incomplete;
		}

		if (status == ScriptStatus.OK)
		{
			if (_scopeDepth is { } depth)
				((ScriptEngine)Script).SetScope(depth);
			result = Run();
		}
		else
		{
			ShowError();
			result = ReplStatus.Error;
		}

		ResetInput();
		DisplayPrompt();
		return result;
	}

	/// <summary>Previous entry of the history, or null before the first.</summary>
	public string? MovePrevHistory()
	{
		if (_historyIndex == 0)
			return null;
		return _history[--_historyIndex];
	}

	/// <summary>Next entry of the history, or null past the last.</summary>
	public string? MoveNextHistory()
	{
		if (_historyIndex >= _history.Count - 1)
		{
			_historyIndex = _history.Count;
			return null;
		}
		return _history[++_historyIndex];
	}

	private ReplStatus Run()
	{
		var top = Script.Top() - 1;
		if (Script.PCall(0, out var results) != null)
		{
			ShowError();
			return ReplStatus.Error;
		}

		if (results > 0)
		{
			var lua = ((ScriptEngine)Script).Lua;
			Script.GetGlobal("print");
			lua.Insert(-(results + 1));
			if (Script.PCall(results, out _) != null)
				ShowError();
		}
		Script.Top(top);
		return ReplStatus.Ok;
	}

	private void ShowError()
	{
		var message = ((ScriptEngine)Script).ErrorText(-1);
		Script.Pop(1);
		if (DebugMode)
		{
			Script.TraceBack(Script, message, 1);
			message = Script.ToString(-1)!;
			Script.Pop(1);
		}
		Script.Host.WriteLineString(message, HostOutput.Stderr);
	}
}
