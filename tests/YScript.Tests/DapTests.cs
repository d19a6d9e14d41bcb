/*
 * Starts yes in debug-adapter mode on a named pipe and plays the client side of the protocol
 * through DapTransport. Responses are matched to their requests by request_seq. Messages read
 * while waiting for another are kept in _received, so an event that arrives early is still found
 * by a later wait. Each test sends initialize, launch, optionally setBreakpoints, then
 * configurationDone, then steers the script and checks its output and exit code.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;
using YScript.ConsoleApp.Dap;

namespace YScript.Tests;

/// <summary><c>yes --dap NAME script</c>, driven through its pipe as a debugger client does.</summary>
public class DapTests : IDisposable
{
	private const string Script = """
		local function add(a, b)
		  local t = { x = { a + b } }
		  return t.x[1]
		end
		local total = add(1, 1)
		total = total + add(2, 2)
		local start = os.clock()
		while os.clock() - start < 3 do end
		print("total", total)
		""";

	private readonly YesRunner _yes = new();
	private readonly List<JsonObject> _received = new();
	private DapTransport? _transport;

	public void Dispose()
	{
		_transport?.Dispose();
		_yes.Dispose();
	}

	private async Task<System.Diagnostics.Process> StartAsync(string script)
	{
		// A fresh pipe name keeps concurrent runs apart; the client waits up to 30 seconds for the
		// server end to appear.
		var pipeName = "yes-dap-" + Guid.NewGuid().ToString("N");
		var path = _yes.Write("t.yes", script);
		var process = _yes.Start("--dap", pipeName, path);
		var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
		await pipe.ConnectAsync(30_000);
		_transport = new DapTransport(pipe);
		return process;
	}

	/// <summary>Sends a request and returns its response, whether it succeeded or not.</summary>
	private async Task<JsonObject> ResponseAsync(string command, JsonObject? arguments = null)
	{
		var seq = _transport!.NextSeq();
		_transport.SendMessage(DapProtocol.Request(seq, command, arguments));
		return await NextAsync(m => (string?)m["type"] == "response" && (int?)m["request_seq"] == seq);
	}

	private async Task<JsonObject> RequestAsync(string command, JsonObject? arguments = null)
	{
		var response = await ResponseAsync(command, arguments);
		Assert.True((bool)response["success"]!, response.ToJsonString());
		return response;
	}

	private JsonObject BreakpointAt(int line) => new()
	{
		["source"] = new JsonObject { ["path"] = Path.Combine(_yes.Folder, "t.yes") },
		["breakpoints"] = new JsonArray { new JsonObject { ["line"] = line } }
	};

	private async Task InitializeAndLaunchAsync(bool stopOnEntry)
	{
		await RequestAsync("initialize");
		await RequestAsync("launch", new JsonObject { ["stopOnEntry"] = stopOnEntry });
	}

	/// <summary>The next message that matches, keeping the others for later waits.</summary>
	private async Task<JsonObject> NextAsync(Func<JsonObject, bool> match)
	{
		// The 30-second limit covers the whole wait, across every message read. A null read means
		// the stream ended and throws EndOfStreamException.
		using var timeout = new CancellationTokenSource(30_000);
		while (true)
		{
			var found = _received.FirstOrDefault(match);
			if (found != null)
			{
				_received.Remove(found);
				return found;
			}
			_received.Add(await _transport!.ReadMessageAsync(timeout.Token) ?? throw new EndOfStreamException());
		}
	}

	private Task<JsonObject> EventAsync(string name) => NextAsync(m => (string?)m["event"] == name);

	private async Task<int> StoppedLineAsync(string reason)
	{
		var stopped = await EventAsync("stopped");
		Assert.Equal(reason, (string?)stopped["body"]!["reason"]);
		// The line is taken from the top frame of thread 1's stack trace.
		var trace = await RequestAsync("stackTrace", new JsonObject { ["threadId"] = 1 });
		return (int)trace["body"]!["stackFrames"]![0]!["line"]!;
	}

	[Fact]
	public async Task DebugSessionStopsStepsInspectsAndRunsToTheEnd()
	{
		using var process = await StartAsync(Script);
		var output = process.StandardOutput.ReadToEndAsync();

		await RequestAsync("initialize");
		await EventAsync("initialized");
		await RequestAsync("launch", new JsonObject { ["stopOnEntry"] = true });
		var breakpoints = await RequestAsync("setBreakpoints", BreakpointAt(3));
		Assert.True((bool)breakpoints["body"]!["breakpoints"]![0]!["verified"]!);
		await RequestAsync("configurationDone");
		await StoppedLineAsync("entry");

		var threads = await RequestAsync("threads");
		Assert.Equal(1, (int)threads["body"]!["threads"]![0]!["id"]!);

		await RequestAsync("continue");
		Assert.Equal(3, await StoppedLineAsync("breakpoint"));
		var trace = await RequestAsync("stackTrace", new JsonObject { ["threadId"] = 1 });
		var frames = trace["body"]!["stackFrames"]!.AsArray();
		Assert.Equal("add", (string?)frames[0]!["name"]);
		Assert.Equal(5, (int)frames[1]!["line"]!);
		Assert.Equal(Path.Combine(_yes.Folder, "t.yes"), (string?)frames[0]!["source"]!["path"]);

		var scopes = await RequestAsync("scopes", new JsonObject { ["frameId"] = 0 });
		var locals = (int)scopes["body"]!["scopes"]![0]!["variablesReference"]!;
		var variables = await RequestAsync("variables", new JsonObject { ["variablesReference"] = locals });
		var names = variables["body"]!["variables"]!.AsArray().Select(v => (string?)v!["name"]).ToList();
		Assert.Equal(["a", "b", "t"], names);
		var evaluated = await RequestAsync("evaluate", new JsonObject { ["expression"] = "t.x[1]", ["frameId"] = 0 });
		Assert.Equal("2", (string?)evaluated["body"]!["result"]);

		await RequestAsync("next");
		Assert.Equal(6, await StoppedLineAsync("step"));
		await RequestAsync("stepIn");
		Assert.Equal(2, await StoppedLineAsync("step"));
		await RequestAsync("stepOut");
		Assert.Equal(3, await StoppedLineAsync("breakpoint"));
		await RequestAsync("stepOut");
		Assert.Equal(7, await StoppedLineAsync("step"));

		await RequestAsync("continue");
		await Task.Delay(500);
		await RequestAsync("pause");
		Assert.Equal(8, await StoppedLineAsync("pause"));

		await RequestAsync("continue");
		await EventAsync("terminated");
		var exited = await EventAsync("exited");
		Assert.Equal(0, (int)exited["body"]!["exitCode"]!);
		await RequestAsync("disconnect");

		Assert.True(process.WaitForExit(30_000));
		Assert.Equal(0, process.ExitCode);
		Assert.Equal("total\t6\n", await output);
	}

	[Fact]
	public async Task ScriptErrorEndsWithExitCodeOneAndTraceback()
	{
		using var process = await StartAsync("local x = 1\nerror('bad')");
		var error = process.StandardError.ReadToEndAsync();

		await InitializeAndLaunchAsync(stopOnEntry: false);
		await RequestAsync("configurationDone");
		var exited = await EventAsync("exited");
		await RequestAsync("disconnect");

		// An uncaught error gives exit code 1 both in the exited event and for the process, with
		// the traceback on standard error.
		Assert.Equal(1, (int)exited["body"]!["exitCode"]!);
		Assert.True(process.WaitForExit(30_000));
		Assert.Equal(1, process.ExitCode);
		Assert.Contains("t.yes:2: bad", await error);
		Assert.Contains("stack traceback:", await error);
	}

	[Fact]
	public async Task DisconnectWhileStoppedLetsTheScriptFinish()
	{
		using var process = await StartAsync("for i = 1, 3 do\n  print(i)\nend");
		var output = process.StandardOutput.ReadToEndAsync();

		await InitializeAndLaunchAsync(stopOnEntry: true);
		await RequestAsync("setBreakpoints", BreakpointAt(2));
		await RequestAsync("configurationDone");
		await EventAsync("stopped");
		await RequestAsync("disconnect");

		Assert.True(process.WaitForExit(30_000));
		Assert.Equal(0, process.ExitCode);
		Assert.Equal("1\n2\n3\n", await output);
	}

	[Fact]
	public async Task UnknownRequestAndBadExpressionAreRefused()
	{
		using var process = await StartAsync("local t = 5\nprint(t)");

		await InitializeAndLaunchAsync(stopOnEntry: true);
		await RequestAsync("configurationDone");
		await EventAsync("stopped");
		await RequestAsync("next");
		await EventAsync("stopped");

		// These requests are expected to fail, so ResponseAsync is used instead of RequestAsync,
		// which would assert success. Indexing the number t reports a message naming Number.
		var unknown = await ResponseAsync("frobnicate");
		var unsupported = await ResponseAsync("evaluate", new JsonObject { ["expression"] = "t + 1" });
		var notTable = await ResponseAsync("evaluate", new JsonObject { ["expression"] = "t.x" });

		Assert.False((bool)unknown["success"]!);
		Assert.False((bool)unsupported["success"]!);
		Assert.False((bool)notTable["success"]!);
		Assert.Contains("Number", (string?)notTable["message"]);
		await RequestAsync("disconnect");
		Assert.True(process.WaitForExit(30_000));
	}
}
