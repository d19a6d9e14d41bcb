// Stand-in for the YScript engine (see README): what a hook or GetDebugCall sees of one frame.
using KeraLua;
using YScript.Hosting;

namespace YScript.Runtime;

internal sealed class DebugInfos(ScriptEngine engine, int realLevel, HookEvents hookEvent) : IDebugInfos
{
	private Lua Lua => engine.Lua;
	/// <summary>Lua's local numbers (from 1) of the named locals; Lua's internal ones are left out.</summary>
	private List<int>? _locals;

	public string? Name { get; private set; }
	public string? Source { get; private set; }
	public int CurrentLine { get; set; } = -1;
	public HookEvents HookEvent { get; } = hookEvent;
	public int Level => engine.ScriptLevels(realLevel).Count;

	public void LoadInfos(DebugInfosKind kind)
	{
		var ar = Frame();
		Lua.GetInfo("nSl", ref ar);
		Name = ar.Name;
		Source = ar.Source;
		CurrentLine = ar.CurrentLine;
		if (kind == DebugInfosKind.CallAndLocales)
			LoadLocals(ar);
	}

	public (ScriptValue Value, string? Name) GetLocal(int index)
	{
		var ar = Frame();
		if (_locals == null)
			LoadLocals(ar);
		if (index < 0 || index >= _locals!.Count)
			return (default, null);
		var name = Lua.GetLocal(ar, _locals[index]);
		var value = engine.Get(-1);
		Lua.Pop(1);
		return (value, name);
	}

	public (ScriptValue Value, string? Name) GetUpValue(int index)
	{
		var ar = Frame();
		Lua.GetInfo("f", ref ar);
		var name = Lua.GetUpValue(-1, index);
		if (name == null)
		{
			Lua.Pop(1);
			return (default, null);
		}
		var value = engine.Get(-1);
		Lua.Pop(2);
		return (value, name);
	}

	private LuaDebug Frame()
	{
		var ar = new LuaDebug();
		Lua.GetStack(realLevel, ref ar);
		return ar;
	}

	private void LoadLocals(LuaDebug ar)
	{
		_locals = new List<int>();
		for (var n = 1; ; n++)
		{
			var name = Lua.GetLocal(ar, n);
			if (name == null)
				break;
			Lua.Pop(1);
			if (!name.StartsWith('('))
				_locals.Add(n);
		}
	}
}
