using System.ComponentModel;
using YScript.YEditor.Debugging;
using YScript.YEditor.Models;
using YScript.YEditor.Services;

namespace YScript.Tests;

/// <summary>The editor's debugger session against the real <c>yes --dap</c>.</summary>
public class DapClientSessionTests : IDisposable
{
	private readonly YesRunner _files = new();

	public void Dispose() => _files.Dispose();

	/// <summary>Settings that point the editor at the yes built beside the tests.</summary>
	private sealed class BuiltYesUserService : IUserService
	{
		public AppSettings LoadSettings() => new()
		{
			YesExecutablePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "yes.exe" : "yes")
		};

		public IList<string> LoadRecentFiles() => [];
		public void SaveRecentFiles(IList<string> recentFiles) { }
		public IList<string> LoadRecentProjects() => [];
		public void SaveRecentProjects(IList<string> recentProjects) { }
		public IList<string> LoadHistory() => [];
		public void SaveHistory(IList<string> history) { }
		public string GetUserTemplatesFolder() => string.Empty;
		public string GetUserPluginsFolder() => string.Empty;
		public void SaveSettings(AppSettings settings) { }
	}

	private static Task WaitForAsync(INotifyPropertyChanged source, Func<bool> condition)
	{
		var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		source.PropertyChanged += (_, _) =>
		{
			if (condition())
				done.TrySetResult();
		};
		if (condition())
			done.TrySetResult();
		return done.Task.WaitAsync(TimeSpan.FromSeconds(30));
	}

	[Fact]
	public async Task StopsAtABreakpointReadsAWatchAndRunsToTheEnd()
	{
		var file = _files.Write("w.yes", "local t = { x = { 41 } }\nt.x[1] = t.x[1] + 1\nprint('done', t.x[1])");
		var breakpoints = new BreakpointService();
		var watches = new WatchService();
		breakpoints.Toggle(file, 3);
		var watch = watches.Add("t.x[1]")!;
		var session = new DapClientSession(new BuiltYesUserService(), breakpoints, watches);
		(string File, int Line)? navigated = null;
		session.NavigateRequested += (f, l) => navigated = (f, l);

		await session.StartAsync(file);
		await WaitForAsync(session, () => session.IsStopped);

		Assert.Equal(3, session.CurrentLine);
		Assert.Equal((file, 3), navigated);
		Assert.Equal("42", watch.Value);

		await session.ContinueCommand.ExecuteAsync(null);
		await WaitForAsync(session, () => !session.IsRunning);

		Assert.Equal(0, session.ExitCode);
		Assert.Contains("done\t42", session.Output);
	}

	[Fact]
	public async Task StopEndsTheSessionAndAFailedWatchShowsItsError()
	{
		var file = _files.Write("loop.yes", "local n = 0\nwhile true do\n  n = n + 1\nend");
		var breakpoints = new BreakpointService();
		var watches = new WatchService();
		breakpoints.Toggle(file, 3);
		var watch = watches.Add("n.field")!;
		var session = new DapClientSession(new BuiltYesUserService(), breakpoints, watches);

		await session.StartAsync(file);
		await WaitForAsync(session, () => session.IsStopped);
		Assert.Null(watch.Value);
		Assert.Contains("Number", watch.Error);

		session.StopCommand.Execute(null);
		await WaitForAsync(session, () => !session.IsRunning);

		Assert.False(session.IsStopped);
		Assert.Null(session.CurrentFile);
	}
}
