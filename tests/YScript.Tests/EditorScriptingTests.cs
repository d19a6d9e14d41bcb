using Microsoft.Extensions.DependencyInjection;
using YScript.Code;
using YScript.YEditor.Services;
using YScript.YEditor.ViewModels;

namespace YScript.Tests;

/// <summary>The editor's own engine: its console, and compiling for syntax checks and the decompiler.</summary>
public class EditorScriptingTests
{
	/// <summary>
	/// Each call builds a new container with fresh singletons. Only the passed user service is
	/// shared between calls, and that sharing is what lets history carry over to a second console.
	/// </summary>
	private static ServiceProvider Services(IUserService userService) => new ServiceCollection()
		.AddSingleton(userService)
		.AddSingleton<IYScriptService, YScriptService>()
		.AddSingleton<ScriptEngineConsoleViewModel>()
		.BuildServiceProvider();

	/// <summary>
	/// Input must be set first, because SendCommand reads it when it runs.
	/// </summary>
	private static void Type(ScriptEngineConsoleViewModel console, string line)
	{
		console.Input = line;
		console.SendCommand.Execute(null);
	}

	[Fact]
	public void ConsoleRunsLinesAndKeepsItsHistoryAcrossRestarts()
	{
		var user = new TestUserService();
		var console = Services(user).GetRequiredService<ScriptEngineConsoleViewModel>();

		Type(console, "x = 20");
		Type(console, "x + 1");
		Type(console, "for i = 1, 2 do");
		// The open for loop leaves the chunk incomplete. The console therefore shows the
		// continuation prompt and waits for the closing end before it runs anything.
		Assert.Equal(">> ", console.Prompt);
		Type(console, "print('line', i) end");
		Type(console, "error('oops')");
		// The restart drops the global x set earlier, so print(x) later prints nil. The output
		// text is kept, which is why the earlier lines are still found below.
		console.RestartCommand.Execute(null);
		Type(console, "print(x)");

		Assert.StartsWith("YScript ", console.Output);
		// Line endings are normalised to \n before matching, so the checks hold with either
		// newline style.
		Assert.Contains("> x + 1\n21\n", console.Output.Replace("\r\n", "\n"));
		Assert.Contains("line\t1\nline\t2\n", console.Output.Replace("\r\n", "\n"));
		Assert.Contains("stdin:1: oops", console.Output);
		Assert.EndsWith("> print(x)\nnil\n", console.Output.Replace("\r\n", "\n"));

		var again = Services(user).GetRequiredService<ScriptEngineConsoleViewModel>();
		// Stepping back twice from the newest entry, print(x), reaches error('oops'). This shows
		// that a line which raised an error is stored, and that lines from before the restart
		// survive.
		again.HistoryPreviousCommand.Execute(null);
		again.HistoryPreviousCommand.Execute(null);
		Assert.Equal("error('oops')", again.Input);
	}

	[Fact]
	public void CompileReportsTheSyntaxErrorPlaceAndDecompileFollowsItsOptions()
	{
		var scripting = Services(new TestUserService()).GetRequiredService<IYScriptService>();

		var error = Assert.Throws<SyntaxError>(() => scripting.Compile("local a = 1\nlocal b = = 2", "bad.yes"));
		var function = scripting.Compile("local function twice(x)\n  return x * 2\nend\nprint(twice(2))", "ok.yes");
		var full = scripting.Decompile(function);
		var bare = scripting.Decompile(function, includeLineNum: false, includeLabels: false, includeRemarks: false,
			includeFunctionHeader: false, useFunctionIndex: true);

		// Column 11 of "local b = = 2" is the second "=", the first token the parser cannot
		// accept.
		Assert.Equal(new SourcePosition(2, 11), error.Position);
		Assert.Contains("bad.yes:2:", error.Message);
		Assert.Contains("function <ok.yes:1,3>", full);
		Assert.Contains("[2]", full);
		Assert.Contains("; _ENV \"print\"", full);
		// The bare listing turns off line numbers, labels, remarks and the header, and uses
		// function indexes. So twice is named F1, and neither the [2] marker nor any "; " remark
		// from the full listing appears.
		Assert.Contains("F1", bare);
		Assert.DoesNotContain("[2]", bare);
		Assert.DoesNotContain("; ", bare);
	}
}
