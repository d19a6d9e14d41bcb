// Stand-in for the YScript engine (see README): a Lua 5.4 state (KeraLua) behind the IScript
// interface. .NET functions and hooks never raise a Lua error themselves: they return a status to
// a small Lua wrapper that raises it, so no longjmp crosses a .NET frame.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using KeraLua;
using YScript.Libraries;
using YScript.Runtime;

namespace YScript.Hosting;

public partial class ScriptEngine : IScript, IDisposable
{
	/// <summary>Chunk name of the stand-in's own Lua code; its frames are hidden from scripts.</summary>
	internal const string PlumbingChunk = "=(yscript)";
	internal const string ObjectMeta = "yscript.object";

	private const string PlumbingCode = """
		local debug = ...
		local sethook, traceback, getinfo = debug.sethook, debug.traceback, debug.getinfo
		local getlocal, setlocal, getupvalue, setupvalue = debug.getlocal, debug.setlocal, debug.getupvalue, debug.setupvalue
		local G = _ENV
		local last
		local function handler(message)
			last = traceback("", 2):gsub("^\n", ""):gsub("\n[^\n]*%(yscript%)[^\n]*", "")
			return message
		end
		local function takelast()
			local trace = last
			last = nil
			return trace
		end
		local function check(ok, ...)
			if ok then return ... end
			error((...), 2)
		end
		local function wrap(f)
			return function(...) return check(f(...)) end
		end
		local function hook(f, mask, count)
			if not f then return sethook() end
			sethook(function(event, line)
				local ok, message = f(event, line)
				if not ok then error(message, 2) end
			end, mask, count)
		end
		-- An environment that reads and writes the locals, then the upvalues, of the frame at
		-- `depth` from the bottom of the stack, then the globals.
		local function scope(depth)
			local function find(level, name)
				local where
				local i = 1
				while true do
					local n = getlocal(level + 1, i)
					if not n then break end
					if n == name then where = i end
					i = i + 1
				end
				if where then return "local", where end
				local f = getinfo(level + 1, "f").func
				i = 1
				while true do
					local n = getupvalue(f, i)
					if not n then break end
					if n == name then return "upvalue", i, f end
					i = i + 1
				end
			end
			local function target()
				local bottom = 2
				while getinfo(bottom + 1, "l") do bottom = bottom + 1 end
				return bottom - depth - 1
			end
			return setmetatable({}, {
				__index = function(_, name)
					local level = target()
					local kind, i, f = find(level, name)
					if kind == "local" then return select(2, getlocal(level, i)) end
					if kind == "upvalue" then return select(2, getupvalue(f, i)) end
					return G[name]
				end,
				__newindex = function(_, name, value)
					local level = target()
					local kind, i, f = find(level, name)
					if kind == "local" then setlocal(level, i, value)
					elseif kind == "upvalue" then setupvalue(f, i, value)
					else G[name] = value end
				end
			})
		end
		return wrap, hook, handler, takelast, scope
		""";

	private static readonly ConcurrentDictionary<IntPtr, ScriptEngine> Engines = new();
	private static readonly LuaFunction TrampolineFunction = Trampoline;
	private static readonly LuaFunction CollectFunction = Collect;

	private readonly Lua _lua;
	private readonly ScriptEngine _main;
	private readonly Dictionary<int, object> _objects = new();
	private int _nextObjectId;
	private readonly int _wrapRef;
	private readonly int _hookRef;
	private readonly int _handlerRef;
	private readonly int _takeLastRef;
	private readonly int _scopeRef;
	private readonly int _dispatchRef;
	private HookFunction? _countHook;
	private HookEvents _countMask;
	private int _count;
	private HookFunction? _debugHook;
	private HookEvents _debugMask;

	public ScriptEngine(IScriptHost? host = null)
	{
		_lua = new Lua(false) { Encoding = Encoding.UTF8 };
		_main = this;
		Host = host ?? new DefaultHost();
		Engines[_lua.Handle] = this;

		NewObjectMetatable(ObjectMeta);
		_lua.Pop(1);

		// The debug library is opened for debug.sethook; its global is left to OpenLibs.
		var top = _lua.GetTop();
		_lua.OpenDebugLibrary();
		_lua.SetTop(top);
		_lua.GetGlobal("debug");
		_lua.PushNil();
		_lua.SetGlobal("debug");
		RunPlumbing(PlumbingCode, 1, 5);
		_scopeRef = _lua.Ref(LuaRegistry.Index);
		_takeLastRef = _lua.Ref(LuaRegistry.Index);
		_handlerRef = _lua.Ref(LuaRegistry.Index);
		_hookRef = _lua.Ref(LuaRegistry.Index);
		_wrapRef = _lua.Ref(LuaRegistry.Index);

		PushObject((ExternalFunction)HookDispatch);
		_lua.PushCClosure(TrampolineFunction, 1);
		_dispatchRef = _lua.Ref(LuaRegistry.Index);
	}

	private ScriptEngine(Lua thread, ScriptEngine main)
	{
		_lua = thread;
		_main = main;
		Host = main.Host;
	}

	public IScriptHost Host { get; }

	public string Version => typeof(ScriptEngine).Assembly.GetName().Version!.ToString(3);

	internal Lua Lua => _lua;

	public void Dispose()
	{
		if (_main != this)
			return;
		_lua.Close();
		Engines.TryRemove(_lua.Handle, out _);
		GC.SuppressFinalize(this);
	}

	// ── Stack ──

	public int Top() => _lua.GetTop();

	public void Top(int index) => _lua.SetTop(index);

	public void Pop(int count) => _lua.Pop(count);

	public void PushNil() => _lua.PushNil();

	public void PushBool(bool value) => _lua.PushBoolean(value);

	public void PushInt(long value) => _lua.PushInteger(value);

	public void PushString(string? value)
	{
		if (value == null)
			_lua.PushNil();
		else
			_lua.PushString(value);
	}

	public void PushNewTable() => _lua.NewTable();

	public IScript PushFunction(ExternalFunction function)
	{
		_lua.RawGetInteger(LuaRegistry.Index, _main._wrapRef);
		PushObject(function);
		_lua.PushCClosure(TrampolineFunction, 1);
		_lua.Call(1, 1);
		return this;
	}

	public void Push(ScriptValue value)
	{
		if (value.Reference != 0)
			_lua.RawGetInteger(LuaRegistry.Index, value.Reference);
		else
			switch (value.Scalar)
			{
				case bool b: _lua.PushBoolean(b); break;
				case long l: _lua.PushInteger(l); break;
				case double d: _lua.PushNumber(d); break;
				case string s: _lua.PushString(s); break;
				default: _lua.PushNil(); break;
			}
	}

	public ScriptValueType Type(int index) => Map(_lua.Type(index), index);

	public bool IsFunction(int index) => _lua.IsFunction(index);

	public bool IsString(int index) => _lua.IsString(index);

	/// <summary>Strings and numbers as text, without touching the value on the stack; else null.</summary>
	public string? ToString(int index)
	{
		var type = _lua.Type(index);
		if (type == LuaType.String)
			return _lua.ToString(index, false);
		if (type != LuaType.Number)
			return null;
		_lua.PushCopy(index);
		var text = _lua.ToString(-1, false);
		_lua.Pop(1);
		return text;
	}

	public object? ToUserData(int index)
	{
		if (_lua.Type(index) != LuaType.UserData || _lua.GetMetaField(index, "__yscript") == LuaType.Nil)
			return null;
		_lua.Pop(1);
		var id = Marshal.ReadInt32(_lua.ToUserData(index));
		lock (_main._objects)
			return _main._objects.GetValueOrDefault(id);
	}

	public ScriptValue Get(int index)
	{
		var type = Type(index);
		switch (type)
		{
			case ScriptValueType.None:
			case ScriptValueType.Nil:
				return default;
			case ScriptValueType.False:
			case ScriptValueType.True:
				return new ScriptValue(type, type == ScriptValueType.True ? "true" : "false", type == ScriptValueType.True, 0);
			case ScriptValueType.Number:
				return new ScriptValue(type, ToString(index),
					_lua.IsInteger(index) ? (object)_lua.ToInteger(index) : _lua.ToNumber(index), 0);
			case ScriptValueType.String:
				var text = _lua.ToString(index, false);
				return new ScriptValue(type, text, text, 0);
			default:
				var display = ToUserData(index)?.ToString()
				              ?? $"{_lua.TypeName(index)}: 0x{_lua.ToPointer(index):x}";
				_lua.PushCopy(index);
				return new ScriptValue(type, display, null, _lua.Ref(LuaRegistry.Index));
		}
	}

	// ── Tables ──

	public ScriptValueType GetGlobal(string name) => Map(_lua.GetGlobal(name), -1);

	public void SetGlobal(string name) => _lua.SetGlobal(name);

	public ScriptValueType GetField(int index, string key) => Map(_lua.GetField(index, key), -1);

	public void SetField(int index, string key) => _lua.SetField(index, key);

	public ScriptValueType RawGetField(int index, string key)
	{
		var table = _lua.AbsIndex(index);
		_lua.PushString(key);
		return Map(_lua.RawGet(table), -1);
	}

	public ScriptValueType RawGetI(int index, long n) => Map(_lua.RawGetInteger(index, n), -1);

	public void RawSetField(int index, string key)
	{
		var table = _lua.AbsIndex(index);
		_lua.PushString(key);
		_lua.Insert(-2);
		_lua.RawSet(table);
	}

	public void RawSetI(int index, long n) => _lua.RawSetInteger(index, n);

	public bool Next(int index) => _lua.Next(index);

	public bool GetMetatable(int index) => _lua.GetMetaTable(index);

	// ── Running ──

	public ScriptStatus Load(string source, string chunkName) => (ScriptStatus)_lua.LoadString(source, chunkName);

	/// <remarks>The traceback where an error happens is kept for the next TraceBack.</remarks>
	public Exception? PCall(int nargs, out int nresults, int wanted = -1)
	{
		var function = _lua.GetTop() - nargs;
		TakeLastTraceback();
		_lua.RawGetInteger(LuaRegistry.Index, _main._handlerRef);
		_lua.Insert(function);
		var status = _lua.PCall(nargs, wanted, function);
		_lua.Remove(function);
		if (status == LuaStatus.OK)
		{
			nresults = _lua.GetTop() - function + 1;
			return null;
		}

		nresults = 0;
		return new ScriptException(ErrorText(-1));
	}

	public ScriptStatus DoFile(string fileName)
	{
		var top = _lua.GetTop();
		var status = (ScriptStatus)_lua.LoadFile(fileName);
		if (status == ScriptStatus.OK)
			status = PCall(0, out _).ToScriptStatus();
		if (status == ScriptStatus.OK)
			_lua.SetTop(top);
		return status;
	}

	public void Error(string message) => throw new ScriptException(message);

	/// <summary>Right after a failed PCall, the traceback is the one where the error happened.</summary>
	public void TraceBack(IScript thread, string? message, int level)
	{
		if (TakeLastTraceback() is { } trace)
			_lua.PushString(message == null ? trace : message + "\n" + trace);
		else
			_lua.Traceback(((ScriptEngine)thread)._lua, message, level);
	}

	private string? TakeLastTraceback()
	{
		_lua.RawGetInteger(LuaRegistry.Index, _main._takeLastRef);
		_lua.Call(0, 1);
		var trace = _lua.ToString(-1, false);
		_lua.Pop(1);
		return trace;
	}

	public void WriteString(string text) => Host.WriteString(text);

	internal string ErrorText(int index) => ToString(index) ?? $"(objet d'erreur de type {_lua.TypeName(index)})";

	// ── Debugging ──

	public IDebugInfos? GetDebugCall(int level, DebugInfosKind kind = DebugInfosKind.Call)
	{
		var levels = ScriptLevels();
		if (level < 0 || level >= levels.Count)
			return null;
		var info = new DebugInfos(this, levels[level], HookEvents.None);
		info.LoadInfos(kind);
		return info;
	}

	public void SetDebuggerHook(HookFunction? hook, HookEvents mask)
	{
		_main._debugHook = hook;
		_main._debugMask = hook == null ? HookEvents.None : mask;
		_main.ApplyHooks();
	}

	/// <summary>Sets the hook that runs every <paramref name="count"/> instructions (with Count).</summary>
	public ScriptEngine SetHook(HookFunction? hook, HookEvents events, int count)
	{
		_main._countHook = hook;
		_main._countMask = hook == null ? HookEvents.None : events;
		_main._count = count;
		_main.ApplyHooks();
		return this;
	}

	/// <summary>One Lua hook serves both hooks: its mask is the union of theirs.</summary>
	private void ApplyHooks()
	{
		var mask = _countMask | _debugMask;
		var letters = (mask.HasFlag(HookEvents.Call) ? "c" : "") + (mask.HasFlag(HookEvents.Return) ? "r" : "")
		              + (mask.HasFlag(HookEvents.Line) ? "l" : "");
		_lua.RawGetInteger(LuaRegistry.Index, _hookRef);
		if (mask == HookEvents.None)
			_lua.PushNil();
		else
			_lua.RawGetInteger(LuaRegistry.Index, _dispatchRef);
		_lua.PushString(letters);
		_lua.PushInteger(mask.HasFlag(HookEvents.Count) ? _count : 0);
		_lua.Call(3, 0);
	}

	private static int HookDispatch(IScript script)
	{
		var engine = (ScriptEngine)script;
		var lua = engine._lua;
		var hookEvent = lua.ToString(1, false) switch
		{
			"call" or "tail call" => HookEvents.Call,
			"return" => HookEvents.Return,
			"line" => HookEvents.Line,
			_ => HookEvents.Count
		};
		// Frames: 0 this function, 1 the Lua hook, 2 the hooked function.
		const int hookedLevel = 2;
		var ar = new LuaDebug();
		if (lua.GetStack(hookedLevel, ref ar) == 0 || !lua.GetInfo("S", ref ar) || ar.Source == PlumbingChunk)
			return 0;

		var main = engine._main;
		var debug = new DebugInfos(engine, hookedLevel, hookEvent);
		if (hookEvent == HookEvents.Line)
			debug.CurrentLine = (int)lua.ToInteger(2);
		if ((main._countMask & hookEvent) != 0)
			main._countHook?.Invoke(engine, debug);
		if ((main._debugMask & hookEvent) != 0)
			main._debugHook?.Invoke(engine, debug);
		return 0;
	}

	/// <summary>
	/// How far from the bottom of the stack the script's innermost frame is (a place that stays
	/// while the frame lives); null when no script is running.
	/// </summary>
	internal int? ScriptFrameDepth()
	{
		var levels = ScriptLevels();
		if (levels.Count == 0)
			return null;
		var total = levels[^1] + 1;
		for (var ar = new LuaDebug(); _lua.GetStack(total, ref ar) != 0; total++)
		{
		}
		return total - 1 - levels[0];
	}

	/// <summary>Runs the function on top in the scope of the frame at <paramref name="depth"/> (see ScriptFrameDepth).</summary>
	internal void SetScope(int depth)
	{
		_lua.RawGetInteger(LuaRegistry.Index, _main._scopeRef);
		_lua.PushInteger(depth);
		_lua.Call(1, 1);
		_lua.SetUpValue(-2, 1);
	}

	/// <summary>Real stack levels of the script's frames, innermost first, without the plumbing.</summary>
	internal List<int> ScriptLevels(int from = 0)
	{
		var frames = new List<(bool C, bool Plumbing)>();
		for (var level = 0; ; level++)
		{
			var ar = new LuaDebug();
			if (_lua.GetStack(level, ref ar) == 0)
				break;
			_lua.GetInfo("S", ref ar);
			frames.Add((ar.What == "C", ar.Source == PlumbingChunk));
		}

		var levels = new List<int>();
		for (var level = from; level < frames.Count; level++)
		{
			var calledByPlumbing = level + 1 < frames.Count && frames[level + 1].Plumbing;
			if (!frames[level].Plumbing && !(frames[level].C && calledByPlumbing))
				levels.Add(level);
		}
		return levels;
	}

	// ── .NET objects and functions ──

	/// <summary>Pushes a full userdata holding <paramref name="value"/>, with the given metatable.</summary>
	internal void PushObject(object value, string metatable = ObjectMeta)
	{
		int id;
		lock (_main._objects)
		{
			id = ++_main._nextObjectId;
			_main._objects[id] = value;
		}
		Marshal.WriteInt32(_lua.NewUserData(sizeof(int)), id);
		_lua.SetMetaTable(metatable);
	}

	/// <summary>Creates and leaves on the stack a metatable for userdata made by PushObject.</summary>
	internal void NewObjectMetatable(string name)
	{
		_lua.NewMetaTable(name);
		_lua.PushBoolean(true);
		_lua.SetField(-2, "__yscript");
		_lua.PushCFunction(CollectFunction);
		_lua.SetField(-2, "__gc");
	}

	/// <summary>Loads stand-in Lua code, calls it with the <paramref name="nargs"/> values on top.</summary>
	internal void RunPlumbing(string code, int nargs, int nresults)
	{
		_lua.LoadString(code, PlumbingChunk);
		_lua.Insert(-(nargs + 1));
		_lua.Call(nargs, nresults);
	}

	internal static ScriptEngine FromState(IntPtr state)
	{
		if (Engines.TryGetValue(state, out var engine))
			return engine;
		var thread = Lua.FromIntPtr(state);
		return new ScriptEngine(thread, Engines[thread.MainThread.Handle]);
	}

	private static int Trampoline(IntPtr state)
	{
		var script = FromState(state);
		var lua = script._lua;
		try
		{
			var function = (ExternalFunction)script.ToUserData(Lua.UpValueIndex(1))!;
			var results = function(script);
			lua.CheckStack(1);
			lua.PushBoolean(true);
			lua.Insert(-(results + 1));
			return results + 1;
		}
		catch (Exception error)
		{
			lua.PushBoolean(false);
			lua.PushString(error is ScriptException ? error.Message : error.GetBaseException().Message);
			return 2;
		}
	}

	private static int Collect(IntPtr state)
	{
		if (!Engines.TryGetValue(Lua.FromIntPtr(state).MainThread.Handle, out var engine))
			return 0;
		var pointer = engine._lua.ToUserData(1);
		if (pointer != IntPtr.Zero)
			lock (engine._objects)
				engine._objects.Remove(Marshal.ReadInt32(pointer));
		return 0;
	}

	private ScriptValueType Map(LuaType type, int index) => type switch
	{
		LuaType.None => ScriptValueType.None,
		LuaType.Nil => ScriptValueType.Nil,
		LuaType.Boolean => _lua.ToBoolean(index) ? ScriptValueType.True : ScriptValueType.False,
		LuaType.LightUserData => ScriptValueType.LightUserData,
		LuaType.Number => ScriptValueType.Number,
		LuaType.String => ScriptValueType.String,
		LuaType.Table => ScriptValueType.Table,
		LuaType.Function => ScriptValueType.Function,
		LuaType.UserData => ScriptValueType.UserData,
		_ => ScriptValueType.Thread
	};
}
