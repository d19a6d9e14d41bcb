/*
 * Runs the yes console program as a separate process through YesRunner and checks its exit code,
 * standard output and standard error for scripts, options, the REPL, the debug prompt, Ctrl+C and
 * the host-backed os and io functions. A test first writes its scripts with Write, then calls Run,
 * whose first argument is the text fed as standard input (null for none) and whose remaining
 * arguments are the command line. The tmux test and the Ctrl+C tests drive a live process instead,
 * so they poll or wait with bounded delays.
 */
namespace YScript.Tests;

/// <summary>The jobs of <c>yes</c>, the console runner, run as a user runs them.</summary>
public class ConsoleTests : IDisposable
{
	/// <summary>
	/// xUnit creates a new instance for each test, so no runner is shared between tests, and
	/// Dispose releases this one.
	/// </summary>
	private readonly YesRunner _yes = new();

	public void Dispose() => _yes.Dispose();

	[Fact]
	public void ScriptRunsWithItsArguments()
	{
		// args[0] is the script path as given, positive indexes are the extra arguments and
		// args[-1] is the program itself, so this prints "s.yes", "a", "b" and "yes.exe" separated
		// by tabs.
		_yes.Write("s.yes", "print(args[0], args[1], args[2], args[-1])");

		var (exit, output, _) = _yes.Run(null, "s.yes", "a", "b");

		Assert.Equal(0, exit);
		Assert.Equal("s.yes\ta\tb\tyes.exe\n", output);
	}

	[Fact]
	public void MissingFileAndRuntimeErrorFailWithTraceback()
	{
		_yes.Write("bad.yes", "local x = nil\nprint(x.field)");

		var missing = _yes.Run(null, "nofile.yes");
		var runtime = _yes.Run(null, "bad.yes");

		Assert.NotEqual(0, missing.Exit);
		Assert.Contains("cannot open nofile.yes", missing.Err);
		Assert.NotEqual(0, runtime.Exit);
		Assert.Contains("bad.yes:2: attempt to index a nil value", runtime.Err);
		Assert.Contains("stack traceback:\n\tbad.yes:2: in main chunk", runtime.Err);
	}

	[Fact]
	public void EvalAndLibrariesRunInTheGivenOrder()
	{
		_yes.Write("mylib.yes", "return { name = 'mylib' }");

		// Options run left to right; "-lmylib" takes its value attached and "-l mylib" from the
		// next argument. The first -l makes the global mylib available to the second -e, and
		// loading it again prints nothing, hence only "2" then "mylib".
		var (exit, output, _) = _yes.Run(null, "-e", "print(1+1)", "-lmylib", "-e", "print(mylib.name)", "-l", "mylib");

		Assert.Equal(0, exit);
		Assert.Equal("2\nmylib\n", output);
	}

	[Fact]
	public void GroupedOptionTakesTheRestAsItsValue()
	{
		// "-ie" splits into -i and -e, and -e takes the next argument as its value. The eval runs
		// before the REPL reads its input, so "eval" comes before "repl", after the version
		// header.
		var (exit, output, _) = _yes.Run("print('repl')\n", "-ie", "print('eval')");

		Assert.Equal(0, exit);
		Assert.StartsWith("YScript: ", output);
		Assert.True(output.IndexOf("eval\n", StringComparison.Ordinal) < output.IndexOf("repl\n", StringComparison.Ordinal));
	}

	[Fact]
	public void UnknownOptionPrintsErrorUsageAndHelp()
	{
		var (exit, output, error) = _yes.Run(null, "-x");

		Assert.NotEqual(0, exit);
		Assert.Contains("L'option '-x' est inconnue.", error);
		Assert.Contains("Usage: yes.exe [options] [script [args]]", output);
		Assert.Contains("Les options disponibles sont:", output);
	}

	[Fact]
	public void OptionWithoutItsValueIsAnError()
	{
		var (exit, _, error) = _yes.Run(null, "-e");

		Assert.NotEqual(0, exit);
		Assert.Contains("L'option '-e' attend un argument.", error);
	}

	[Fact]
	public void ReplRunsLinesPrintsValuesAndContinuesChunks()
	{
		// Input traced: "x + 1" is an expression, so the REPL prints 21 after its prompt.
		// "function f(a)" is incomplete, so the following lines get the ">> " prompt until "end".
		// print(f(x)) gives 40, and error('oops') goes to standard error as stdin:1. The REPL then
		// goes on to "still here" and exits 0 at the end of input.
		const string input = "x = 20\nx + 1\nfunction f(a)\n  return a * 2\nend\nprint(f(x))\nerror('oops')\nprint('still here')\n";

		var (exit, output, error) = _yes.Run(input);

		Assert.Equal(0, exit);
		Assert.StartsWith("YScript: ", output);
		Assert.Contains("> 21\n", output);
		Assert.Contains(">> ", output);
		Assert.Contains("40\n", output);
		Assert.Contains("still here", output);
		Assert.Contains("stdin:1: oops", error);
	}

	/// <summary>In a terminal (tmux, 30 columns by 6 rows) the REPL reads and redraws the line key by key.</summary>
	[Fact]
	public void ReplInATerminalRedrawsALineThatWrapsOnTheLastRowThenShrinks()
	{
		// A socket name unique to this run keeps this tmux server apart from any other, and
		// kill-server in the finally block removes it even when an assertion fails.
		var socket = "yes-" + Guid.NewGuid().ToString("N");
		string Tmux(params string[] args)
		{
			var info = new System.Diagnostics.ProcessStartInfo("tmux") { RedirectStandardOutput = true };
			info.ArgumentList.Add("-L");
			info.ArgumentList.Add(socket);
			foreach (var arg in args)
				info.ArgumentList.Add(arg);
			using var tmux = System.Diagnostics.Process.Start(info)!;
			var output = tmux.StandardOutput.ReadToEnd();
			tmux.WaitForExit();
			return output;
		}
		// Polls the pane every 100 ms until ready accepts it or 20 seconds pass, then returns rows
		// 4 and 5, the last two of the 6-row pane. On timeout the stale rows come back and the
		// assertion that follows fails.
		string[] Rows(Func<string[], bool> ready)
		{
			var deadline = DateTime.UtcNow.AddSeconds(20);
			string[] rows;
			do
			{
				Thread.Sleep(100);
				rows = Tmux("capture-pane", "-p").Split('\n');
			} while (!ready(rows) && DateTime.UtcNow < deadline);
			return rows[4..6];
		}

		try
		{
			Tmux("new-session", "-d", "-x", "30", "-y", "6", "-c", _yes.Folder, "env", "HOME=" + _yes.Home,
				"XDG_CONFIG_HOME=" + Path.Combine(_yes.Home, ".config"), Path.Combine(AppContext.BaseDirectory, "yes"));
			Rows(rows => rows[4] == ">");
			Tmux("send-keys", "x=1", "Enter", "x=2", "Enter");
			Assert.Equal(["> x=2", ">"], Rows(rows => rows[5] == ">"));

			// "-l" sends the text literally; "> " plus its 45 characters makes 47. The first row
			// holds 30 of them and the remaining 17, "vwxyz0123456789')", wrap onto the last row.
			Tmux("send-keys", "-l", "print('abcdefghijklmnopqrstuvwxyz0123456789')");
			Assert.Equal(["> print('abcdefghijklmnopqrstu", "vwxyz0123456789')"], Rows(rows => rows[5] == "vwxyz0123456789')"));
			// Twenty backspaces leave 25 characters, 27 with the prompt, so the line fits on one
			// row again and the wrapped row must be redrawn as empty.
			Tmux(["send-keys", .. Enumerable.Repeat("BSpace", 20)]);
			Assert.Equal(["> print('abcdefghijklmnopqr", ""], Rows(rows => rows[4].EndsWith("pqr")));
			Tmux("send-keys", "-l", "')");
			Tmux("send-keys", "Enter");
			Assert.Equal(["abcdefghijklmnopqr", ">"], Rows(rows => rows[5] == ">"));
		}
		finally
		{
			Tmux("kill-server");
		}
	}

	[Fact]
	public void DebugModeShowsTheTracebackOfReplErrors()
	{
		var plain = _yes.Run("error('oops')\n");
		// -d changes only how REPL errors are reported: without it no traceback is shown.
		var debug = _yes.Run("error('oops')\n", "-d");

		Assert.DoesNotContain("stack traceback:", plain.Err);
		Assert.Contains("stack traceback:", debug.Err);
	}

	[Fact]
	public void InteractiveAfterScriptKeepsItsGlobals()
	{
		_yes.Write("s.yes", "answer = 42");

		// -i after the script opens the REPL in the same global state, so answer still holds 42.
		var (exit, output, _) = _yes.Run("print(answer)\n", "-i", "s.yes");

		Assert.Equal(0, exit);
		Assert.Contains("42\n", output);
	}

	[Fact]
	public void ProfileRunsFirstUnlessReplacedOrDisabled()
	{
		_yes.Write("home/.config/lorlarel/yscript/profile.yes", "print('default profile')");
		_yes.Write("other.yes", "print('other profile')");

		// The default profile runs before -e, -p swaps it for another file, and --no-profile skips
		// it. A --profile file that does not exist is an error that ends the run.
		var byDefault = _yes.Run(null, "-e", "print('eval')");
		var replaced = _yes.Run(null, "-p", "other.yes", "-e", "print('eval')");
		var disabled = _yes.Run(null, "--no-profile", "-e", "print('eval')");
		var missing = _yes.Run(null, "--profile", "missing.yes", "-e", "print('eval')");

		Assert.Equal("default profile\neval\n", byDefault.Out);
		Assert.Equal("other profile\neval\n", replaced.Out);
		Assert.Equal("eval\n", disabled.Out);
		Assert.NotEqual(0, missing.Exit);
		Assert.Contains("cannot open missing.yes", missing.Err);
	}

	[Fact]
	public void PackageCommandRunsWithItsLibraryLoaded()
	{
		// The first argument names a package under ypack_modules. Its init.yes becomes the global
		// hello, and its command.yes runs as the script with args[0] as its path and args[1] as
		// "world". -c asks for the same thing explicitly, and a package without command.yes fails.
		_yes.Write("ypack_modules/hello/init.yes", "return { greet = function() return 'hello' end }");
		_yes.Write("ypack_modules/hello/command.yes", "print(hello.greet(), args[1], args[0]:match('command.yes$'))");
		_yes.Write("ypack_modules/quiet/init.yes", "return {}");

		var command = _yes.Run(null, "hello", "world");
		var forced = _yes.Run(null, "-c", "hello", "world");
		var noCommand = _yes.Run(null, "quiet");

		Assert.Equal(0, command.Exit);
		Assert.Equal("hello\tworld\tcommand.yes\n", command.Out);
		Assert.Equal(command.Out, forced.Out);
		Assert.NotEqual(0, noCommand.Exit);
		Assert.Contains("le paquet 'quiet' n'expose pas de commande.", noCommand.Err);
	}

	[Fact]
	public void VersionPrintsTheHeader()
	{
		var (_, output, _) = _yes.Run(null, "-v", "-e", "");

		Assert.Matches(@"^YScript: \d+\.\d+\.\d+ - .+\n", output);
	}

	[Fact]
	public void DebugDebugOpensAPromptInTheCurrentScopeUntilCont()
	{
		// At debug.debug() inside f, the prompt sees the global x (1), the parameter a (5) and the
		// local secret (10). Assignments made there change that global and that local, and "cont"
		// resumes f, which then prints 2 and 99.
		_yes.Write("d.yes", "x = 1\nlocal function f(a)\n  local secret = a * 2\n  debug.debug()\n  print('after', x, secret)\nend\nf(5)");

		var (exit, output, _) = _yes.Run("print('inside', x, a, secret)\nx = 2\nsecret = 99\ncont\n", "d.yes");

		Assert.Equal(0, exit);
		Assert.Contains("debug> ", output);
		Assert.Contains("inside\t1\t5\t10\n", output);
		Assert.Contains("after\t2\t99\n", output);
	}

	[Fact]
	public async Task CtrlCInterruptsTheScriptAsAnError()
	{
		_yes.Write("loop.yes", "print('ready')\nprint(pcall(function() while true do end end))\nwhile true do end");
		using var process = _yes.Start("loop.yes");
		// Standard error is drained concurrently so the process cannot block on a full pipe while
		// standard output is being read.
		var error = process.StandardError.ReadToEndAsync();

		Assert.Equal("ready", await process.StandardOutput.ReadLineAsync());
		// The delay gives the script time to enter the pcall loop after printing "ready".
		await Task.Delay(300);
		YesRunner.Interrupt(process);
		var caught = await process.StandardOutput.ReadLineAsync();
		YesRunner.Interrupt(process);
		Assert.True(process.WaitForExit(20_000));

		Assert.Equal("false\tloop.yes:2: interrompu par l'utilisateur (Ctrl+C).", caught);
		Assert.Contains("loop.yes:3: interrompu par l'utilisateur (Ctrl+C).", await error);
		Assert.NotEqual(0, process.ExitCode);
	}

	[Fact]
	public async Task CtrlCInTheReplDropsOnlyTheRunningLine()
	{
		using var process = _yes.Start();
		var error = process.StandardError.ReadToEndAsync();

		Assert.StartsWith("YScript: ", await process.StandardOutput.ReadLineAsync());
		process.StandardInput.WriteLine("while true do end");
		process.StandardInput.Flush();
		// The delay lets the REPL start the endless loop. The interrupt cancels only that line,
		// the next line still prints "alive", and closing standard input ends the REPL with exit
		// code 0.
		await Task.Delay(500);
		YesRunner.Interrupt(process);
		process.StandardInput.WriteLine("print('alive')");
		process.StandardInput.Close();
		var output = await process.StandardOutput.ReadToEndAsync();
		Assert.True(process.WaitForExit(20_000));

		Assert.Contains("interrompu par l'utilisateur (Ctrl+C).", await error);
		Assert.Contains("alive\n", output);
		Assert.Equal(0, process.ExitCode);
	}

	[Fact]
	public void ShellCommandsRunThroughTheHost()
	{
		// os.execute returns true, "exit", 0 for a successful command and nil, "exit", 3 for "exit
		// 3"; echo's own output appears before print's result.
		_yes.Write("sh.yes", """
			print(os.execute("echo hi"))
			local pipe = io.popen("echo from pipe")
			io.write(pipe:read("a"))
			print(pipe:close())
			print(os.execute("exit 3"))
			""");

		var (exit, output, _) = _yes.Run(null, "sh.yes");

		Assert.Equal(0, exit);
		Assert.Equal("hi\ntrue\texit\t0\nfrom pipe\ntrue\texit\t0\nnil\texit\t3\n", output);
	}

	[Fact]
	public void OsExitEndsWithItsCodeAndFlushedOutput()
	{
		// os.exit(3) ends the run with code 3, yet the text "bye" from io.write still reaches
		// standard output.
		var (exit, output, _) = _yes.Run(null, "-e", "io.write('bye') os.exit(3)");

		Assert.Equal(3, exit);
		Assert.Equal("bye", output);
	}

	[Fact]
	public void IoReadsTheHostInputInEachFormat()
	{
		// Input traced: "n" reads 42, "l" reads the rest of that line, " rest", without its
		// newline, and "L" reads "line2" with its newline. Then 3 reads "abc" and "a" reads the
		// remaining "def".
		_yes.Write("r.yes", """print(io.read("n", "l", "L", 3, "a"))""");

		var (_, output, _) = _yes.Run("42 rest\nline2\nabcdef", "r.yes");

		Assert.Equal("42\t rest\tline2\n\tabc\tdef\n", output);
	}

	[Fact]
	public void FilesAreWrittenAndReadBack()
	{
		// The file holds "été1\ntwo\n" because the number is written as text. io.open on a missing
		// file returns nil and a message that starts with the file name.
		_yes.Write("f.yes", """
			local f = assert(io.open("out.txt", "w"))
			f:write("été", 1, "\n", "two\n")
			f:close()
			for line in io.lines("out.txt") do print(line) end
			print(io.open("absent.txt"))
			""");

		var (exit, output, _) = _yes.Run(null, "f.yes");

		Assert.Equal(0, exit);
		Assert.StartsWith("été1\ntwo\nnil\tabsent.txt: ", output);
	}
}
