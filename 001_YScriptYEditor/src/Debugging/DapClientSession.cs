/*
 * Runs a script under yes in debug mode. It starts the process with a fresh pipe name, connects to
 * it over a named pipe and drives it with DAP requests whose responses are matched by sequence
 * number through _pending. A background read loop completes those requests and turns "stopped",
 * "exited" and "terminated" events into state changes. Like the process output, these changes are
 * posted to the context captured in StartAsync. The startup order is initialize, launch, one
 * setBreakpoints per file, then configurationDone. When the read loop ends, it waits for both
 * output pumps, then EndSession cancels whatever is still pending and resets the state.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using YScript.ConsoleApp.Dap;
using YScript.YEditor.Services;

namespace YScript.YEditor.Debugging;

/// <summary>
/// Session de débogage de l'éditeur : lance <c>yes --dap</c>, lui parle en DAP par un tube nommé
/// et suit l'état du script (arrêté, fichier et ligne courants). Sans type WPF : les changements
/// d'état et les événements passent par le SynchronizationContext où la session a démarré.
/// </summary>
public partial class DapClientSession : ObservableObject
{
    private readonly IUserService _userService;
    private readonly BreakpointService _breakpoints;
    /// <summary>
    /// Requests waiting for their response, keyed by sequence number. ReadLoopAsync removes and
    /// completes an entry when a response with that request_seq arrives, and EndSession cancels the
    /// ones left.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _pending = new();
    /// <summary>
    /// Null when StartAsync ran without a synchronization context; Post then runs actions inline on
    /// the calling thread.
    /// </summary>
    private SynchronizationContext? _context;
    private DapTransport? _transport;
    private Process? _process;
    /// <summary>
    /// Both output pumps as one task. It starts out completed, so awaiting it before any process
    /// exists returns at once.
    /// </summary>
    private Task _outputPumps = Task.CompletedTask;

    /// <summary>
    /// True from the moment the process starts until EndSession.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PauseCommand), nameof(StopCommand))]
    private bool _isRunning;

    /// <summary>
    /// Set to true only once the stop handling has read the frame and the watches. Set back to
    /// false by each resume and by EndSession.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand), nameof(StepOverCommand), nameof(StepInCommand), nameof(StepOutCommand), nameof(PauseCommand))]
    private bool _isStopped;

    [ObservableProperty]
    private string? _currentFile;

    [ObservableProperty]
    private int _currentLine;

    /// <summary>Sorties standard et d'erreur du script débogué.</summary>
    [ObservableProperty]
    private string _output = string.Empty;

    [ObservableProperty]
    private int? _exitCode;

    public DapClientSession(IUserService userService, BreakpointService breakpoints, WatchService watches)
    {
        _userService = userService;
        _breakpoints = breakpoints;
        Watches = watches;
    }

    public WatchService Watches { get; }

    /// <summary>Titre de son panneau.</summary>
    public string DisplayTitle => "Débogage";

    /// <summary>Levé lorsque le panneau de débogage doit devenir actif.</summary>
    public event EventHandler? ActivationRequested;

    /// <summary>Levé à chaque arrêt, avec le fichier et la ligne où le script s'est arrêté.</summary>
    public event Action<string, int>? NavigateRequested;

    /// <summary>
    /// Lance le débogage de <paramref name="fileName"/> : points d'arrêt envoyés, puis le script
    /// s'exécute jusqu'au premier arrêt. Une session déjà en cours est seulement ramenée au premier plan.
    /// </summary>
    public async Task StartAsync(string fileName)
    {
        // The panel is activated even when the call returns early because a session is already
        // running.
        ActivationRequested?.Invoke(this, EventArgs.Empty);
        if (IsRunning)
        {
            return;
        }

        // Captured before the first await, so every later Post targets the caller's context.
        _context = SynchronizationContext.Current;
        Output = string.Empty;
        ExitCode = null;
        var yesPath = ScriptRunnerLocator.FindYesExecutable(_userService);
        if (yesPath is null)
        {
            Output = "[Impossible de localiser yes.exe.]\n";
            return;
        }

        // A new GUID for each start gives each session its own pipe, named "yeditor-dap-" followed
        // by 32 hex digits.
        var pipeName = "yeditor-dap-" + Guid.NewGuid().ToString("N");
        var info = new ProcessStartInfo(yesPath)
        {
            WorkingDirectory = Path.GetDirectoryName(fileName) ?? Environment.CurrentDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        info.ArgumentList.Add("--dap");
        info.ArgumentList.Add(pipeName);
        info.ArgumentList.Add(fileName);

        try
        {
            _process = Process.Start(info)!;
            IsRunning = true;
            // The pumps start right after the process, so its redirected output is drained from
            // the start.
            _outputPumps = Task.WhenAll(PumpAsync(_process.StandardOutput), PumpAsync(_process.StandardError));

            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waits up to 10,000 ms for yes to open the pipe. A timeout throws into the catch
            // below, which kills the process.
            await pipe.ConnectAsync(10_000);
            _transport = new DapTransport(pipe);
            // Not awaited: the loop reports by ending the session. It has to be running before the
            // first request, since only it completes pending responses.
            _ = ReadLoopAsync(_transport);

            await RequestAsync("initialize", new JsonObject { ["clientID"] = "yeditor", ["adapterID"] = "yscript", ["linesStartAt1"] = true });
            await RequestAsync("launch", new JsonObject { ["program"] = fileName });
            // Later changes are sent as they happen, while the script runs.
            _breakpoints.Changed += OnBreakpointsChanged;
            // The file list is copied before the awaits below, so a breakpoint change posted
            // during them cannot alter the sequence being enumerated.
            foreach (var file in _breakpoints.GetFiles().ToList())
            {
                await SendBreakpointsAsync(file);
            }
            await RequestAsync("configurationDone");
        }
        catch (Exception ex)
        {
            // On any failure the message is added to the output, the process tree is killed and
            // the state is reset.
            Output += $"[Échec du débogage : {ex.Message}]\n";
            _process?.Kill(true);
            EndSession();
        }
    }

    /// <summary>Évalue chaque expression surveillée dans le cadre courant (quand le script est arrêté).</summary>
    public async Task EvaluateWatchesAsync()
    {
        // The list is copied so that a watch added or removed during the awaits does not disturb
        // the loop. Each evaluation waits for its response before the next one starts.
        foreach (var watch in Watches.Watches.ToList())
        {
            var response = await RequestAsync("evaluate", new JsonObject
            {
                ["expression"] = watch.Expression,
                ["frameId"] = 0,
                ["context"] = "watch"
            });
            // A false or missing success counts as a failure: Value becomes null and Error takes
            // the message. On success, Error is cleared.
            var success = (bool?)response["success"] == true;
            watch.Value = success ? (string?)response["body"]?["result"] : null;
            watch.Error = success ? null : (string?)response["message"];
        }
    }

    [RelayCommand(CanExecute = nameof(IsStopped))]
    private Task Continue() => ResumeAsync("continue");

    [RelayCommand(CanExecute = nameof(IsStopped))]
    private Task StepOver() => ResumeAsync("next");

    [RelayCommand(CanExecute = nameof(IsStopped))]
    private Task StepIn() => ResumeAsync("stepIn");

    [RelayCommand(CanExecute = nameof(IsStopped))]
    private Task StepOut() => ResumeAsync("stepOut");

    /// <summary>
    /// Pause is offered only while the script is running and not stopped. While it is stopped,
    /// Continue and the step commands apply instead.
    /// </summary>
    private bool CanPause() => IsRunning && !IsStopped;

    [RelayCommand(CanExecute = nameof(CanPause))]
    private Task Pause() => RequestAsync("pause", new JsonObject { ["threadId"] = 1 });

    /// <summary>Arrête le script : le processus yes est terminé, ce qui clôt la session.</summary>
    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void Stop()
    {
        try
        {
            // Kill(true) ends the whole process tree. The session itself closes later, when the
            // read loop sees the pipe end.
            _process?.Kill(true);
        }
        catch (InvalidOperationException)
        {
            // Déjà terminé.
        }
    }

    private async Task ResumeAsync(string command)
    {
        // Cleared before the request is sent, so the step commands are disabled at once and a
        // second click cannot send another resume.
        IsStopped = false;
        await RequestAsync(command, new JsonObject { ["threadId"] = 1 });
    }

    private async Task<JsonObject> RequestAsync(string command, JsonObject? arguments = null)
    {
        var transport = _transport ?? throw new InvalidOperationException("Aucune session de débogage en cours.");
        var seq = transport.NextSeq();
        // RunContinuationsAsynchronously keeps the caller's continuation from running inside
        // TrySetResult on the read loop's thread, which would stall reading.
        var response = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is stored before sending, so even a fast response finds it. EndSession cancels
        // it, so awaiting callers then get OperationCanceledException.
        _pending[seq] = response;
        transport.SendMessage(DapProtocol.Request(seq, command, arguments));
        return await response.Task;
    }

    /// <summary>
    /// Sends the complete current line list of one file; an empty list clears that file's
    /// breakpoints.
    /// </summary>
    private Task SendBreakpointsAsync(string file) => RequestAsync("setBreakpoints", new JsonObject
    {
        ["source"] = new JsonObject { ["path"] = file },
        ["breakpoints"] = new JsonArray(_breakpoints.GetLines(file).Select(line => (JsonNode)new JsonObject { ["line"] = line }).ToArray())
    });

    /// <summary>
    /// The request is posted to the session's context rather than run inside the raiser's call.
    /// </summary>
    private void OnBreakpointsChanged(string file) => Post(() => _ = SendBreakpointsAsync(file));

    private async Task ReadLoopAsync(DapTransport transport)
    {
        try
        {
            // A null message ends the loop normally. ConfigureAwait(false) keeps the loop off the
            // captured context, which is why every state change goes through Post.
            while (await transport.ReadMessageAsync().ConfigureAwait(false) is { } message)
            {
                if ((string?)message["type"] == "response")
                {
                    // A response without request_seq looks up 0. A response with no pending entry
                    // is dropped.
                    if (_pending.TryRemove((int?)message["request_seq"] ?? 0, out var response))
                    {
                        response.TrySetResult(message);
                    }
                    continue;
                }

                switch ((string?)message["event"])
                {
                    case "stopped":
                        // Stop handling sends further requests, so it runs on the context and not
                        // inside this loop, which must stay free to read their responses.
                        Post(() => _ = OnStoppedAsync());
                        break;
                    case "exited":
                        // A missing exit code leaves ExitCode null.
                        var code = (int?)message["body"]?["exitCode"];
                        Post(() => ExitCode = code);
                        break;
                    case "terminated":
                        // yes ends once the client disconnects.
                        Post(() => _ = RequestAsync("disconnect"));
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // Le processus yes s'est terminé.
        }
        finally
        {
            // The script's last output is read before the session ends: it ends with yes.
            await _outputPumps.ConfigureAwait(false);
            // Runs on a normal end and after the caught exceptions alike, so the session is reset
            // only once all output has been posted.
            Post(EndSession);
        }
    }

    private async Task OnStoppedAsync()
    {
        try
        {
            // levels 1 asks only for the top frame. An empty trace leaves CurrentFile null and
            // CurrentLine 0, and no navigation follows.
            var trace = await RequestAsync("stackTrace", new JsonObject { ["threadId"] = 1, ["levels"] = 1 });
            var frame = trace["body"]?["stackFrames"]?[0];
            CurrentFile = (string?)frame?["source"]?["path"];
            CurrentLine = (int?)frame?["line"] ?? 0;
            ActivationRequested?.Invoke(this, EventArgs.Empty);
            if (CurrentFile is not null)
            {
                NavigateRequested?.Invoke(CurrentFile, CurrentLine);
            }
            // Watches are evaluated before IsStopped turns true, so the step commands stay
            // disabled until the values are in.
            await EvaluateWatchesAsync();
            IsStopped = true;
        }
        catch (OperationCanceledException)
        {
            // La session s'est terminée pendant l'arrêt.
        }
    }

    private void EndSession()
    {
        // Unsubscribed first, so no breakpoint change sends a request once the transport is gone.
        _breakpoints.Changed -= OnBreakpointsChanged;
        // Cancelling wakes every RequestAsync still awaiting a response with
        // OperationCanceledException; OnStoppedAsync catches this.
        foreach (var pending in _pending.Values)
        {
            pending.TrySetCanceled();
        }
        _pending.Clear();
        _transport?.Dispose();
        _transport = null;
        _process?.Dispose();
        _process = null;
        IsStopped = false;
        CurrentFile = null;
        CurrentLine = 0;
        IsRunning = false;
    }

    private async Task PumpAsync(StreamReader reader)
    {
        var buffer = new char[4096];
        int read;
        try
        {
            // A read of 0 characters means the process closed that stream, which ends the pump.
            while ((read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                // Each chunk is copied into its own string before posting, because the next read
                // reuses the buffer.
                var text = new string(buffer, 0, read);
                Post(() => Output += text);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // Le processus a été fermé pendant la lecture.
        }
    }

    private void Post(Action action)
    {
        if (_context is null)
        {
            action();
        }
        else
        {
            _context.Post(_ => action(), null);
        }
    }
}
