// Stand-in for the YScript engine (see README): the core types its callers use.
namespace YScript
{
	/// <summary>Type of a value; booleans are split into False and True.</summary>
	public enum ScriptValueType
	{
		None = -1,
		Nil,
		False,
		True,
		Number,
		String,
		Table,
		Function,
		UserData,
		LightUserData,
		Thread
	}

	/// <summary>Script error raised by <see cref="IScript.Error"/> or returned by PCall.</summary>
	public class ScriptException(string message) : Exception(message);
}

namespace YScript.Runtime
{
	public enum ScriptStatus
	{
		OK = 0,
		Yield = 1,
		ErrorRun = 2,
		ErrorSyntax = 3,
		ErrorMemory = 4,
		ErrorHandler = 5,
		ErrorFile = 6
	}

	public enum ReplStatus
	{
		Ok,
		Incomplete,
		Error,
		Exit
	}

	[Flags]
	public enum HookEvents
	{
		None = 0,
		Call = 1,
		Return = 2,
		Line = 4,
		Count = 8
	}

	/// <summary>What <see cref="IScript.GetDebugCall"/> and <see cref="IDebugInfos.LoadInfos"/> fill.</summary>
	public enum DebugInfosKind
	{
		Call,
		CallLine,
		CallAndLocales
	}

	public delegate void HookFunction(IScript script, IDebugInfos debug);

	public interface IDebugInfos
	{
		string? Name { get; }
		string? Source { get; }
		int CurrentLine { get; }
		HookEvents HookEvent { get; }
		/// <summary>Call depth of the frame: 1 for the outermost script frame.</summary>
		int Level { get; }
		void LoadInfos(DebugInfosKind kind);
		/// <summary>Local <paramref name="index"/> counted from 0; a null name past the last one.</summary>
		(ScriptValue Value, string? Name) GetLocal(int index);
		/// <summary>Upvalue <paramref name="index"/> counted from 1; a null name past the last one.</summary>
		(ScriptValue Value, string? Name) GetUpValue(int index);
	}

	/// <summary>
	/// Snapshot of a value. Tables, functions, userdata and threads are kept alive in the engine's
	/// registry so that <see cref="IScript.Push"/> can push them back later.
	/// </summary>
	public readonly struct ScriptValue
	{
		private readonly string? _text;

		internal ScriptValue(ScriptValueType type, string? text, object? scalar, int reference)
		{
			ValueType = type;
			_text = text;
			Scalar = scalar;
			Reference = reference;
		}

		public ScriptValueType ValueType { get; }

		/// <summary>The boolean, number or string itself; null for the other types.</summary>
		internal object? Scalar { get; }

		/// <summary>Registry reference of a table, function, userdata or thread; 0 otherwise.</summary>
		internal int Reference { get; }

		public string? AsString() => Scalar as string;

		public override string ToString() => _text ?? "nil";
	}
}
