// Stand-in for the YScript engine (see README): the script interface, a Lua 5.4 state.
using YScript.Hosting;
using YScript.Runtime;

namespace YScript;

public interface IScript
{
	IScriptHost Host { get; }

	int Top();
	void Top(int index);
	void Pop(int count);

	void PushNil();
	void PushBool(bool value);
	void PushInt(long value);
	void PushString(string? value);
	void PushNewTable();
	IScript PushFunction(ExternalFunction function);
	void Push(ScriptValue value);

	ScriptValueType Type(int index);
	bool IsFunction(int index);
	bool IsString(int index);
	string? ToString(int index);
	object? ToUserData(int index);
	ScriptValue Get(int index);

	ScriptValueType GetGlobal(string name);
	void SetGlobal(string name);
	ScriptValueType GetField(int index, string key);
	void SetField(int index, string key);
	ScriptValueType RawGetField(int index, string key);
	ScriptValueType RawGetI(int index, long n);
	void RawSetField(int index, string key);
	void RawSetI(int index, long n);
	bool Next(int index);
	bool GetMetatable(int index);

	ScriptStatus Load(string source, string chunkName);
	/// <summary>
	/// Calls the function below the <paramref name="nargs"/> arguments. Returns null on success,
	/// else an exception whose message is the error, the error value being left on the stack.
	/// </summary>
	Exception? PCall(int nargs, out int nresults, int wanted = -1);
	ScriptStatus DoFile(string fileName);
	/// <summary>Raises a script error; only valid in a .NET function or a hook.</summary>
	void Error(string message);
	void TraceBack(IScript thread, string? message, int level);

	IDebugInfos? GetDebugCall(int level, DebugInfosKind kind = DebugInfosKind.Call);
	void SetDebuggerHook(HookFunction? hook, HookEvents mask);

	void WriteString(string text);
}
