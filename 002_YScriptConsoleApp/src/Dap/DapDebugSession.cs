/*
 * Runs a Lua script under a Debug Adapter Protocol client. Dispatch answers requests on the
 * caller's thread, and launch starts a background thread that waits for configurationDone,
 * installs a line hook and runs the program. On each line the hook uses the run mode, the pause
 * flag and the per-source breakpoint sets to decide whether to stop. When it stops, it sends a
 * stopped event and blocks on the resume gate until continue, a step command or disconnect opens
 * it. While the script is stopped, stackTrace, scopes, variables and evaluate read the paused
 * interpreter, and the two threads share mode, breakpoints and the detach flag under _lock.
 */
using System.Text.Json.Nodes;
using YScript.Runtime;

namespace YScript.ConsoleApp.Dap
{
	/// <summary>
	/// Moteur d'un débogage interactif via DAP : le script Lua s'exécute dans un thread dédié et s'interrompt
	/// (via le hook de débogage) en attendant les commandes du client (breakpoints, pas à pas, etc.).
	/// </summary>
	public sealed class DapDebugSession
	{
		/// <summary>
		/// Selects the hook's stop rule: launch sets EntryStep, each resume command sets its own
		/// mode, and OnHook reads a snapshot under _lock.
		/// </summary>
		private enum RunMode
		{
			Running,   // exécution normale, s'arrête uniquement aux breakpoints
			StepOver,  // pas à pas principal
			StepInto,  // pas à pas détaillé
			StepOut,   // pas sortant
			EntryStep  // arrêt à l'entrée
		}

		private readonly IScript _script;
		private readonly DapTransport _transport;
		private readonly string _program;
		private readonly string[] _scriptArgs;
		private readonly object _lock = new object();
		// Breakpoints par fichier source (chemin de script) ; voir NormalizeSourcePath.
		private readonly Dictionary<string, HashSet<int>> _breakpointsBySource = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Opened by configurationDone or Detach; RunScript waits on it so that breakpoints set
		/// during configuration apply from the first line.
		/// </summary>
		private readonly ManualResetEventSlim _configurationDoneGate = new ManualResetEventSlim(false);
		/// <summary>
		/// The hook resets it under _lock when it stops, and Resume or Detach sets it; the script
		/// thread blocks on it while stopped.
		/// </summary>
		private readonly ManualResetEventSlim _resumeGate = new ManualResetEventSlim(false);
		/// <summary>
		/// Continuations run asynchronously, so awaiters do not execute on the script thread that
		/// completes the task.
		/// </summary>
		private readonly TaskCompletionSource<bool> _scriptThreadDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

		/// <summary>
		/// Expandable values handed out as variable references, keyed from CompositeRefBase upward;
		/// every resume clears it, so a reference from an earlier stop finds nothing.
		/// </summary>
		private readonly Dictionary<int, ScriptValue> _compositeValues = new Dictionary<int, ScriptValue>();
		private int _nextCompositeId = 1;

		private const int ScopeLocals = 1;
		private const int ScopeUpvalues = 2;
		/// <summary>
		/// Splits the reference space: codes below it come from EncodeVarRef, and codes at or above
		/// it are composite ids, so the first registered value gets 268435457.
		/// </summary>
		private const int CompositeRefBase = 1 << 28;

		private RunMode _mode = RunMode.Running;
		/// <summary>
		/// Stack level at the last stop; StepOver and StepOut compare the current level with it.
		/// </summary>
		private int _stepStartLevel = 0;
		/// <summary>
		/// Set by Dispatch and consumed by the script thread on its next line event.
		/// </summary>
		private volatile bool _pauseRequested = false;
		private volatile bool _detached = false;
		private Thread? _scriptThread;

		/// <summary>
		/// Set by the script thread as it ends; ExitCode becomes 1 whenever DoFile did not return
		/// OK.
		/// </summary>
		public bool Finished { get; private set; } = false;
		public int ExitCode { get; private set; } = 0;

		/// <summary>
		/// Déclenché (depuis le thread du script Lua) une fois le script terminé, après l'émission
		/// de « terminated » et « exited ».
		/// </summary>
		public event Action? ScriptFinished;

		/// <summary>Se termine quand la boucle du script est arrêtée (fin du script ou détachement).</summary>
		public Task WaitForScriptThreadAsync()
		{
			// Without a launch no thread would ever complete the task, so it is completed here to
			// avoid waiting forever.
			if (_scriptThread == null)
			{
				_scriptThreadDone.TrySetResult(true);
			}

			return _scriptThreadDone.Task;
		}

		public DapDebugSession(IScript script, DapTransport transport, string program, string[] scriptArgs)
		{
			this._script = script;
			this._transport = transport;
			this._program = program;
			this._scriptArgs = scriptArgs ?? Array.Empty<string>();
		}

		/// <summary>Traite une requête DAP entrante. Retourne false si le client demande la déconnexion.</summary>
		public bool Dispatch(JsonObject request)
		{
			// A missing field gives a null command or seq 0, and arguments is null when it is
			// absent or not an object.
			string? command = request["command"]?.GetValue<string>();
			int seq = request["seq"]?.GetValue<int>() ?? 0;
			JsonObject? arguments = request["arguments"] as JsonObject;

			switch (command)
			{
				case "initialize":
					// The initialized event follows the response and lets the client send
					// breakpoints and then configurationDone.
					Respond(seq, command, true, new JsonObject { ["supportsConfigurationDoneRequest"] = true });
					SendEvent("initialized");
					return true;

				case "launch":
					// The mode is set before the thread starts, so the hook sees EntryStep on the
					// first line and stops there.
					if (arguments?["stopOnEntry"]?.GetValue<bool>() == true)
					{
						lock (_lock)
						{
							_mode = RunMode.EntryStep;
						}
					}

					// The background thread does not keep the process alive, and it runs nothing
					// until _configurationDoneGate opens.
					_scriptThread = new Thread(RunScript) { IsBackground = true, Name = "yscript-dap-run" };
					_scriptThread.Start();
					Respond(seq, command, true);
					return true;

				case "setBreakpoints":
					// Breakpoints without a source path go to the launched program; the path is
					// normalised like hook sources so that lookups match.
					string path = NormalizeSourcePath(arguments?["source"]?["path"]?.GetValue<string>() ?? _program);
					List<int> lines = new List<int>();
					JsonArray? bps = arguments?["breakpoints"] as JsonArray;

					if (bps != null)
					{
						foreach (JsonNode? bp in bps)
						{
							int? line = bp?["line"]?.GetValue<int>();
							if (line != null)
							{
								lines.Add(line.Value);
							}
						}
					}

					lock (_lock)
					{
						// Replaces the whole set for this source, so an empty list clears it;
						// duplicate lines collapse in the set but are still all reported back.
						_breakpointsBySource[path] = new HashSet<int>(lines);
					}

					JsonArray resultBps = new JsonArray();
					foreach (int line in lines)
					{
						// Every requested line is reported as verified, without checking that it
						// holds code.
						resultBps.Add(new JsonObject { ["verified"] = true, ["line"] = line });
					}

					Respond(seq, command, true, new JsonObject { ["breakpoints"] = resultBps });
					return true;

				case "configurationDone":
					// Responding before opening the gate keeps this response ahead of any stopped
					// event the script thread may send next.
					Respond(seq, command, true);
					_configurationDoneGate.Set();
					return true;

				case "threads":
					// The interpreter is exposed as a single thread, id 1, which matches threadId
					// in stopped events.
					Respond(seq, command, true, new JsonObject
					{
						["threads"] = new JsonArray { new JsonObject { ["id"] = 1, ["name"] = "main" } }
					});
					return true;

				case "stackTrace":
					HandleStackTrace(seq, command);
					return true;

				case "scopes":
					HandleScopes(seq, command, arguments);
					return true;

				case "variables":
					HandleVariables(seq, command, arguments);
					return true;

				case "evaluate":
					HandleEvaluate(seq, command, arguments);
					return true;

				case "continue":
					// As with the step commands, the response goes out before the script thread
					// resumes and can emit its next stopped event.
					Respond(seq, command, true, new JsonObject { ["allThreadsContinued"] = true });
					Resume(RunMode.Running);
					return true;

				case "next":
					Respond(seq, command, true);
					Resume(RunMode.StepOver);
					return true;

				case "stepIn":
					Respond(seq, command, true);
					Resume(RunMode.StepInto);
					return true;

				case "stepOut":
					Respond(seq, command, true);
					Resume(RunMode.StepOut);
					return true;

				case "pause":
					_pauseRequested = true; // sera pris en compte au prochain appel du hook
					Respond(seq, command, true);
					return true;

				case "disconnect":
					Respond(seq, command, true);
					// Returning false tells the caller to stop dispatching.
					Detach();
					return false;

				default:
					// Unknown commands get a response with success false, so the client is not
					// left waiting.
					Respond(seq, command ?? string.Empty, false, null, "Requête inconnue : '" + command + "'.");
					return true;
			}
		}

		private void Resume(RunMode mode)
		{
			// The mode is stored before the gate opens, so the woken hook sees it on the next
			// line.
			lock (_lock)
			{
				_mode = mode;
			}

			_compositeValues.Clear(); // références de variables invalidées au prochain arrêt

			_resumeGate.Set();
		}

		private void Detach()
		{
			lock (_lock)
			{
				_detached = true;
			}

			// Opening both gates lets a thread waiting for configuration, or one stopped at a
			// line, proceed to the end.
			_configurationDoneGate.Set();
			_resumeGate.Set();
		}

		private void HandleStackTrace(int requestSeq, string? command)
		{
			JsonArray frames = new JsonArray();
			int total = 0;

			// Walks levels 0, 1, 2 and so on until GetDebugCall returns null; the level also
			// serves as the frame id for scopes and evaluate.
			for (int i = 0; ; i++)
			{
				IDebugInfos? info = this._script.GetDebugCall(i);

				if (info == null)
				{
					break;
				}

				total++;
				// A frame whose source lacks the '@' prefix is shown against the launched program.
				_ = TryGetFrameSourcePath(info, out string? sourcePath);

				// A negative CurrentLine is clamped to 0, so the frame still carries a valid line
				// number.
				frames.Add(new JsonObject
				{
					["id"] = i,
					["name"] = string.IsNullOrEmpty(info.Name) ? "?" : info.Name!,
					["source"] = new JsonObject { ["path"] = sourcePath ?? this._program },
					["line"] = Math.Max(0, info.CurrentLine),
					["column"] = 1
				});
			}

			Respond(requestSeq, command, true, new JsonObject { ["stackFrames"] = frames, ["totalFrames"] = total });
		}

		private static bool TryGetFrameSourcePath(IDebugInfos debug, out string? path)
		{
			string? source = debug.Source;

			// Only '@'-prefixed sources name a file, and the prefix is stripped before
			// normalising.
			if (string.IsNullOrEmpty(source) || source![0] != '@')
			{
				path = null;
				return false;
			}

			path = NormalizeSourcePath(source.Substring(1));
			return true;
		}

		private static string NormalizeSourcePath(string path)
		{
			try
			{
				// Relative paths resolve against the current directory; if GetFullPath throws, the
				// input is returned unchanged so that it can still serve as a key.
				return System.IO.Path.GetFullPath(path);
			}
			catch
			{
				return path;
			}
		}

		private static int EncodeVarRef(int frameId, int kind)
		{
			// The low two bits hold the kind and the rest hold frameId + 1: frame 0 locals give (1
			// << 2) | 1 = 5, and frame 2 upvalues give (3 << 2) | 2 = 14.
			return ((frameId + 1) << 2) | kind;
		}

		private static (int frameId, int kind) DecodeVarRef(int reference)
		{
			// Inverse of EncodeVarRef: 14 gives (14 >> 2) - 1 = 2 and 14 & 3 = 2.
			return ((reference >> 2) - 1, reference & 3);
		}

		private int RegisterComposite(ScriptValue value)
		{
			// The counter keeps growing across resumes even though the map is cleared, so an old
			// id is never reused for another value.
			int id = CompositeRefBase + this._nextCompositeId++;

			this._compositeValues[id] = value;

			return id;
		}

		private static bool IsExpandable(ScriptValueType type)
		{
			return type == ScriptValueType.Table || type == ScriptValueType.UserData;
		}

		private JsonObject BuildVariable(string name, ScriptValue value)
		{
			// Only tables and userdata get a child reference; 0 tells the client that the variable
			// cannot be expanded.
			int childRef = IsExpandable(value.ValueType) ? RegisterComposite(value) : 0;

			return new JsonObject
			{
				["name"] = name,
				["value"] = value.ToString() ?? string.Empty,
				["type"] = value.ValueType.ToString(),
				["variablesReference"] = childRef
			};
		}

		private static string FormatKey(ScriptValue key)
		{
			// String keys are shown bare and any other key in brackets, so a numeric key 1 shows
			// as [1].
			return key.ValueType == ScriptValueType.String ? key.AsString()! : $"[{key.ToString()}]";
		}

		private void HandleScopes(int requestSeq, string? command, JsonObject? args)
		{
			int? frameId = args?["frameId"]?.GetValue<int>();
			// A missing frameId means level 0, the innermost frame.
			int frame = frameId ?? 0;

			// Reads _G, copies it and pops it so the stack is unchanged; the globals scope is
			// registered again on every scopes request.
			this._script.GetGlobal("_G");
			ScriptValue globalsValue = this._script.Get(-1);

			this._script.Pop(1);

			JsonArray scopes = new JsonArray
			{
				new JsonObject { ["name"] = "Locales", ["variablesReference"] = EncodeVarRef(frame, ScopeLocals), ["expensive"] = false },
				new JsonObject { ["name"] = "Upvalues", ["variablesReference"] = EncodeVarRef(frame, ScopeUpvalues), ["expensive"] = false },
				new JsonObject { ["name"] = "Globales", ["variablesReference"] = RegisterComposite(globalsValue), ["expensive"] = true }
			};

			Respond(requestSeq, command, true, new JsonObject { ["scopes"] = scopes });
		}

		private void HandleVariables(int requestSeq, string? command, JsonObject? args)
		{
			int reference = args?["variablesReference"]?.GetValue<int>() ?? 0;
			// References from RegisterComposite are at or above CompositeRefBase, and smaller ones
			// are decoded as a frame and scope kind.
			JsonArray variables = reference >= CompositeRefBase ? BuildTableVariables(reference) : BuildScopeVariables(reference);

			Respond(requestSeq, command, true, new JsonObject { ["variables"] = variables });
		}

		private JsonArray BuildScopeVariables(int reference)
		{
			(int frame, int kind) = DecodeVarRef(reference);
			IDebugInfos? info = this._script.GetDebugCall(frame, DebugInfosKind.CallAndLocales);
			JsonArray variables = new JsonArray();

			if (info != null)
			{
				// Locals are indexed from 0 and upvalues from 1, as in ResolveBaseValue; the loop
				// ends when the getter returns a null name.
				int index = kind == ScopeUpvalues ? 1 : 0;

				while (true)
				{
					(ScriptValue value, string? name) = kind == ScopeUpvalues ? info.GetUpValue(index) : info.GetLocal(index);

					if (name == null)
					{
						break;
					}

					variables.Add(BuildVariable(name, value));
					index++;
				}
			}

			return variables;
		}

		private JsonArray BuildTableVariables(int reference)
		{
			JsonArray variables = new JsonArray();

			if (!this._compositeValues.TryGetValue(reference, out ScriptValue value))
			{
				return variables;
			}

			this._script.Push(value);
			// An absolute index keeps Next addressing the table while keys and values are pushed
			// above it.
			int tableIndex = this._script.Top();

			if (value.ValueType == ScriptValueType.Table)
			{
				// Nil starts the traversal; Next replaces the key with the next key and its value,
				// and popping only the value leaves the key to continue from.
				this._script.PushNil();

				while (this._script.Next(tableIndex))
				{
					ScriptValue val = this._script.Get(-1);
					ScriptValue key = this._script.Get(-2);

					variables.Add(BuildVariable(FormatKey(key), val));
					this._script.Pop(1);
				}
			}

			// Also runs for userdata, so a userdata shows only its metatable; nothing is pushed
			// when there is none.
			if (this._script.GetMetatable(tableIndex))
			{
				ScriptValue meta = this._script.Get(-1);

				this._script.Pop(1);
				variables.Add(BuildVariable("[metatable]", meta));
			}

			// Removes the value pushed at the start, leaving the stack as it was on entry.
			this._script.Pop(1);
			return variables;
		}

		private void HandleEvaluate(int requestSeq, string? command, JsonObject? args)
		{
			string expression = args?["expression"]?.GetValue<string>() ?? string.Empty;
			int frameId = args?["frameId"]?.GetValue<int>() ?? 0;

			// Only dotted and bracketed paths are accepted; anything else is rejected before the
			// interpreter is touched.
			if (!TryParsePath(expression, out string? baseName, out List<PathSegment>? segments))
			{
				Respond(requestSeq, command, false, null, "Expression non prise en charge (seuls les chemins tels que a.b[1][\"c\"] sont évalués).");
				return;
			}

			IDebugInfos? debug = this._script.GetDebugCall(frameId, DebugInfosKind.CallAndLocales);
			ScriptValue current = ResolveBaseValue(debug, baseName!);

			foreach (PathSegment segment in segments!)
			{
				// Indexing stops at the first value that is not a table, userdata included, with a
				// failed response.
				if (current.ValueType != ScriptValueType.Table)
				{
					Respond(requestSeq, command, false, null, $"Impossible d'indexer une valeur de type {current.ValueType}.");
					return;
				}

				this._script.Push(current);
				int tableIndex = this._script.Top();

				if (segment.Field != null)
				{
					// Raw lookups skip __index metamethods, so evaluating does not run script
					// code.
					this._script.RawGetField(tableIndex, segment.Field);
				}
				else
				{
					this._script.RawGetI(tableIndex, segment.IntKey!.Value);
				}

				current = this._script.Get(-1);
				// Pops the looked-up value and the table pushed for this segment.
				this._script.Pop(2);
			}

			Respond(requestSeq, command, true, new JsonObject
			{
				["result"] = current.ToString() ?? string.Empty,
				["type"] = current.ValueType.ToString(),
				["variablesReference"] = IsExpandable(current.ValueType) ? RegisterComposite(current) : 0
			});
		}

		private ScriptValue ResolveBaseValue(IDebugInfos? debug, string name)
		{
			if (debug != null)
			{
				ScriptValue? local = null;

				// Every local is scanned and the highest index with the name wins, which is the
				// most recently declared local among those sharing the name.
				for (int i = 0; ; i++)
				{
					(ScriptValue value, string? localName) = debug.GetLocal(i);

					if (localName == null)
					{
						break;
					}

					if (localName == name)
					{
						local = value;
					}
				}

				if (local != null)
				{
					return local.Value;
				}

				// Upvalues are tried only when no local matches and globals come last; with no
				// frame the name is looked up directly as a global.
				ScriptValue? upvalue = null;

				for (int i = 1; ; i++)
				{
					(ScriptValue value, string? upvalueName) = debug.GetUpValue(i);

					if (upvalueName == null)
					{
						break;
					}

					if (upvalueName == name)
					{
						upvalue = value;
					}
				}

				if (upvalue != null)
				{
					return upvalue.Value;
				}
			}

			this._script.GetGlobal(name);
			ScriptValue globalValue = this._script.Get(-1);

			this._script.Pop(1);

			return globalValue;
		}

		/// <summary>
		/// One path step: Field holds a .name or quoted key, and IntKey holds a bracketed run of
		/// digits.
		/// </summary>
		private readonly struct PathSegment
		{
			public readonly string? Field;
			public readonly long? IntKey;

			public PathSegment(string? field, long? intKey)
			{
				this.Field = field;
				this.IntKey = intKey;
			}
		}

		/// <summary>
		/// Example: 'a.b [1]["c"]' gives base a and the segments b, 1 and c; whitespace may
		/// separate tokens, quoted keys have no escapes, and a signed or fractional index fails.
		/// </summary>
		private static bool TryParsePath(string expression, out string? baseName, out List<PathSegment>? segments)
		{
			bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';
			bool IsIdentChar(char c) => char.IsLetterOrDigit(c) || c == '_';

			segments = new List<PathSegment>();
			baseName = null;

			if (string.IsNullOrWhiteSpace(expression))
			{
				return false;
			}

			int i = 0;
			int n = expression.Length;

			void SkipWhitespace()
			{
				while (i < n && char.IsWhiteSpace(expression[i]))
				{
					i++;
				}
			}

			SkipWhitespace();

			int identStart = i;

			if (i >= n || !IsIdentStart(expression[i]))
			{
				return false;
			}

			while (i < n && IsIdentChar(expression[i]))
			{
				i++;
			}

			baseName = expression.Substring(identStart, i - identStart);

			while (true)
			{
				SkipWhitespace();

				if (i >= n)
				{
					return true;
				}

				if (expression[i] == '.')
				{
					i++;
					SkipWhitespace();

					int fieldStart = i;

					if (i >= n || !IsIdentStart(expression[i]))
					{
						return false;
					}

					while (i < n && IsIdentChar(expression[i]))
					{
						i++;
					}

					segments.Add(new PathSegment(expression.Substring(fieldStart, i - fieldStart), null));
					continue;
				}

				if (expression[i] == '[')
				{
					i++;
					SkipWhitespace();

					// Either quote style is accepted; the text up to the matching quote becomes a
					// field name, so ["1"] is the string key and not the integer 1.
					if (i < n && (expression[i] == '"' || expression[i] == '\''))
					{
						char quote = expression[i++];
						int stringStart = i;

						while (i < n && expression[i] != quote)
						{
							i++;
						}

						if (i >= n)
						{
							return false;
						}

						segments.Add(new PathSegment(expression.Substring(stringStart, i - stringStart), null));
						i++; // guillemet de fermeture
					}
					else
					{
						int numberStart = i;

						while (i < n && char.IsDigit(expression[i]))
						{
							i++;
						}

						if (i == numberStart)
						{
							return false;
						}

						segments.Add(new PathSegment(null, long.Parse(expression.Substring(numberStart, i - numberStart))));
					}

					SkipWhitespace();

					if (i >= n || expression[i] != ']')
					{
						return false;
					}

					i++;
					continue;
				}

				// Any other character after a complete segment makes the whole expression
				// unsupported.
				return false;
			}
		}

		private void Respond(int requestSeq, string? command, bool success, JsonObject? body = null, string? message = null)
		{
			// Every outgoing message takes the transport's next seq.
			this._transport.SendMessage(DapProtocol.Response(this._transport.NextSeq(), requestSeq, command, success, body, message));
		}

		private void SendEvent(string name, JsonObject? body = null)
		{
			this._transport.SendMessage(DapProtocol.Event(this._transport.NextSeq(), name, body));
		}

		private void RunScript()
		{
			// Attendre que le client ait fini de configurer (breakpoints) avant de lancer le script
			this._configurationDoneGate.Wait();

			// A disconnect before configurationDone ends the thread without running the script,
			// yet still raises ScriptFinished and completes the wait task.
			if (_detached)
			{
				ExitCode = 0;
				this.Finished = true;
				this.ScriptFinished?.Invoke();
				this._scriptThreadDone.TrySetResult(true);
				return;
			}

			// Le hook est installé APRÈS configurationDone pour ne pas perturber l'échange d'initialisation
			this._script.SetDebuggerHook(OnHook, HookEvents.Call | HookEvents.Return | HookEvents.Line);

			ScriptStatus status;

			try
			{
				status = YScript.Libraries.Auxiliary.ScriptAuxiliary.DoFile(this._script, _program);
			}
			catch (Exception error)
			{
				// Left on the stack as the error that PrintScriptError reports.
				this._script.PushString(error.ToString());
				status = ScriptStatus.ErrorRun;
			}
			finally
			{
				// Removed in finally so that a script that throws does not leave the hook
				// installed.
				this._script.SetDebuggerHook(null, HookEvents.None);
			}

			if (status != ScriptStatus.OK)
			{
				PrintScriptError();
			}

			ExitCode = status == ScriptStatus.OK ? 0 : 1;

			// After a disconnect the client is gone, so terminated and exited are not sent.
			if (!_detached)
			{
				SendEvent("terminated");
				SendEvent("exited", new JsonObject { ["exitCode"] = ExitCode });
			}

			this.Finished = true;
			this.ScriptFinished?.Invoke();
			this._scriptThreadDone.TrySetResult(true);
		}

		private void PrintScriptError()
		{
			// A .NET exception left as userdata is replaced by its string form so that the
			// traceback has text to show.
			if (this._script.Top() >= 1 && this._script.ToUserData(-1) is Exception error)
			{
				this._script.Pop(1);
				this._script.PushString(error.ToString());
			}

			YScript.Libraries.Auxiliary.ScriptAuxiliary.TraceBack(this._script, this._script, this._script.ToString(-1)!);
			Console.Error.WriteLine(this._script.ToString(-1));
			// Pops two values, the error message and the traceback printed from the top of the
			// stack.
			this._script.Pop(2);
		}

		private void OnHook(IScript script, IDebugInfos debug)
		{
			if (debug.HookEvent != HookEvents.Line)
			{
				return; // seuls les événements de ligne sont traités
			}

			if (_detached)
			{
				this._script.SetDebuggerHook(null, HookEvents.None); // plus de pause possible
				return;
			}

			string? stopReason = null;

			RunMode snapshot;

			lock (_lock)
			{
				snapshot = this._mode;
			}

			// Precedence runs as follows: a pause request first, then entry, then breakpoints,
			// then the step rule for the current mode.
			if (_pauseRequested)
			{
				_pauseRequested = false;
				stopReason = "pause";
			}
			else if (snapshot == RunMode.EntryStep)
			{
				stopReason = "entry";
			}
			else
			{
				bool atBreakpoint = false;

				if (snapshot != RunMode.StepInto)
				{
					// Breakpoints are checked in every mode that can run past them; a step into
					// stops on the next line anyway.
					debug.LoadInfos(DebugInfosKind.CallLine);

					if (TryGetFrameSourcePath(debug, out string? sourcePath))
					{
						lock (_lock)
						{
							atBreakpoint = _breakpointsBySource.TryGetValue(sourcePath!, out HashSet<int>? breakpointLines) && breakpointLines.Contains(debug.CurrentLine);
						}
					}
				}

				// StepOver stops once Level is at most the last stop's level, and StepOut only
				// when it is strictly lower; stopped at level 3, a line at 4 is skipped by
				// StepOver and one at 3 stops it, while StepOut needs 2 or less.
				if (atBreakpoint)
				{
					stopReason = "breakpoint";
				}
				else if (snapshot == RunMode.StepInto)
				{
					stopReason = "step";
				}
				else if (snapshot == RunMode.StepOver && debug.Level <= this._stepStartLevel)
				{
					stopReason = "step";
				}
				else if (snapshot == RunMode.StepOut && debug.Level < this._stepStartLevel)
				{
					stopReason = "step";
				}
			}

			// With no reason to stop, the line simply runs.
			if (stopReason == null)
			{
				return;
			}

			// Remembered for the next step command's level comparison.
			this._stepStartLevel = debug.Level;

			bool attached;

			// Checking _detached and resetting the gate under the same lock Detach uses means a
			// disconnect cannot slip between them and leave this thread waiting on a reset gate.
			lock (_lock)
			{
				attached = !_detached;

				if (attached)
				{
					_resumeGate.Reset();
				}
			}

			if (attached)
			{
				SendEvent("stopped", new JsonObject
				{
					["reason"] = stopReason,
					["threadId"] = 1,
					["allThreadsStopped"] = true
				});

				this._resumeGate.Wait(); // bloquant : le script Lua reste figé ici tant que le client ne reprend pas la main
			}

			if (this._detached)
			{
				this._script.SetDebuggerHook(null, HookEvents.None); // le script finira sans s'arrêter
			}
		}
	}
}
