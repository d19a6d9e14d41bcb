/*
 * Drives DapClientSession, the editor's debugger client, against the built yes program, with
 * breakpoints and watches set in their services before the session starts. The session's state is
 * observed through the property changes it raises.
 */
using System.ComponentModel;
using YScript.YEditor.Debugging;
using YScript.YEditor.Services;

namespace YScript.Tests;

/// <summary>The editor's debugger session against the real <c>yes --dap</c>.</summary>
public class DapClientSessionTests : IDisposable
{
	private readonly YesRunner _files = new();

	public void Dispose() => _files.Dispose();

	/// <summary>
	/// The handler is subscribed before the single direct check, so a change already made is caught
	/// by the check and a later one by the handler. Continuations run off the raising thread, and
	/// the wait fails after 30 seconds.
	/// </summary>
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
		var session = new DapClientSession(TestUserService.WithBuiltYes(), breakpoints, watches);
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
		// n is a number, so this watch fails with an error naming Number and has no value.
		var watch = watches.Add("n.field")!;
		var session = new DapClientSession(TestUserService.WithBuiltYes(), breakpoints, watches);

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
