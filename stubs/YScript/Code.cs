// Stand-in for the YScript engine (see README): the compiler surface the editor calls. Parsing
// and compiling are Lua 5.4's own (in a private state, so it is safe on any thread); the
// decompiler is a plain listing of the compiled chunk's functions and instructions.
using System.Text;
using System.Text.RegularExpressions;
using KeraLua;
using YScript.Code;
using YScript.Code.Ast;

namespace YScript.Code
{
	/// <summary>Source text handed to the lexer.</summary>
	public sealed class YScriptTextReader(string source) : IDisposable
	{
		public string Source { get; } = source;

		public void Dispose()
		{
		}
	}

	/// <summary>The code read by a lexer, handed to the compiler with the parsed tree.</summary>
	public sealed class ScriptCode(string source)
	{
		public string Source { get; } = source;
	}

	public sealed class ScriptLexer(YScriptTextReader reader)
	{
		public ScriptCode ScriptCode { get; } = new(reader.Source);
	}

	/// <summary>Line and column, from 1.</summary>
	public readonly record struct SourcePosition(int Line, int Column);

	public class SyntaxError(string message, SourcePosition? position) : Exception(message)
	{
		public SourcePosition? Position { get; } = position;
	}

	public sealed class ScriptParser
	{
		private static readonly Regex ErrorPattern = new(@"^(?:.*?):(\d+): (.*?)(?: near (<eof>|'(.*)'))?$", RegexOptions.Singleline);

		/// <summary>Checks the syntax; a syntax error is thrown as <see cref="SyntaxError"/> at its place.</summary>
		public Chunk Parse(string name, ScriptLexer lexer)
		{
			var source = lexer.ScriptCode.Source;
			using var lua = new Lua(false) { Encoding = Encoding.UTF8 };
			if (lua.LoadString(source, "=" + name) == LuaStatus.OK)
			{
				lua.OpenStringLibrary();
				lua.GetGlobal("string");
				lua.GetField(-1, "dump");
				lua.PushCopy(1);
				lua.Call(1, 1);
				return new Chunk(name, lua.ToBuffer(-1, false));
			}

			var message = lua.ToString(-1, false);
			var match = ErrorPattern.Match(message);
			if (!match.Success)
				throw new SyntaxError(message, null);
			var lines = source.Split('\n');
			var line = int.Parse(match.Groups[1].Value);
			var column = 1;
			if (match.Groups[3].Value == "<eof>")
			{
				line = lines.Length;
				column = lines[^1].TrimEnd('\r').Length + 1;
			}
			else if (match.Groups[4].Success && line <= lines.Length)
			{
				column = ErrorColumn(lua, name, lines, line, match.Groups[4].Value, message);
			}
			throw new SyntaxError(message, new SourcePosition(line, column));
		}

		/// <summary>
		/// The token can stand several times on the line: the error is at the first occurrence where
		/// the source cut just after it gives the same error.
		/// </summary>
		private static int ErrorColumn(Lua lua, string name, string[] lines, int line, string token, string message)
		{
			var before = string.Join("\n", lines.Take(line - 1)) + (line > 1 ? "\n" : "");
			var text = lines[line - 1];
			var first = text.IndexOf(token, StringComparison.Ordinal);
			for (var index = first; index >= 0; index = text.IndexOf(token, index + 1, StringComparison.Ordinal))
			{
				var same = lua.LoadString(before + text[..(index + token.Length)], "=" + name) != LuaStatus.OK
				           && lua.ToString(-1, false) == message;
				lua.Pop(1);
				if (same)
					return index + 1;
			}
			return Math.Max(0, first) + 1;
		}
	}

	public sealed class ScriptCompiler
	{
		public ScriptFunction Compile(Chunk node, ScriptCode code) => new(node.Name, node.Bytecode);
	}

	/// <summary>A compiled chunk: Lua 5.4 bytecode.</summary>
	public sealed class ScriptFunction(string name, byte[] bytecode)
	{
		public string Name { get; } = name;

		internal byte[] Bytecode { get; } = bytecode;
	}

	/// <summary>Lists the functions and instructions of a compiled chunk.</summary>
	public sealed class CodeDecompiler
	{
		/// <summary>Each instruction shows its source line.</summary>
		public bool IncludeLineNumbers { get; set; } = true;
		/// <summary>Jump targets get labels, and jumps name them.</summary>
		public bool IncludeLabels { get; set; } = true;
		/// <summary>Constants, upvalues and functions that an instruction uses are named after it.</summary>
		public bool IncludeRemarks { get; set; } = true;
		/// <summary>Each function starts with a header: where it is defined and its sizes.</summary>
		public bool IncludeFunctionHeader { get; set; } = true;
		/// <summary>Functions are named by their index (F0, F1, …) instead of their place in the source.</summary>
		public bool UseFunctionIndex { get; set; }

		public string Decompile(ScriptFunction function)
		{
			var reader = new BytecodeReader(function.Bytecode);
			var main = reader.ReadChunk();
			var all = new List<Prototype>();
			Collect(main, all);
			var text = new StringBuilder();
			foreach (var proto in all)
				Write(text, proto, all);
			return text.ToString();
		}

		private static void Collect(Prototype proto, List<Prototype> all)
		{
			all.Add(proto);
			foreach (var child in proto.Protos)
				Collect(child, all);
		}

		private string NameOf(Prototype proto, List<Prototype> all) =>
			UseFunctionIndex ? $"F{all.IndexOf(proto)}"
			: proto.LineDefined == 0 ? $"main <{proto.Source}>"
			: $"function <{proto.Source}:{proto.LineDefined},{proto.LastLineDefined}>";

		private void Write(StringBuilder text, Prototype proto, List<Prototype> all)
		{
			text.Append(NameOf(proto, all));
			if (IncludeFunctionHeader)
				text.Append($" ({proto.Code.Length} instructions)").AppendLine()
					.Append($"{proto.NumParams}{(proto.IsVararg ? "+" : "")} params, {proto.MaxStack} slots, ")
					.Append($"{proto.Upvalues.Count} upvalues, {proto.Locals.Count} locals, {proto.Constants.Count} constants, ")
					.Append($"{proto.Protos.Count} functions");
			text.AppendLine();

			var targets = new SortedSet<int>();
			for (var pc = 0; pc < proto.Code.Length; pc++)
				if (Opcodes.JumpTarget(proto.Code[pc], pc) is { } target)
					targets.Add(target);

			for (var pc = 0; pc < proto.Code.Length; pc++)
			{
				var instruction = proto.Code[pc];
				if (IncludeLabels && targets.Contains(pc))
					text.AppendLine($"L{pc + 1}:");
				text.Append($"\t{pc + 1}\t");
				if (IncludeLineNumbers)
					text.Append($"[{proto.Lines[pc]}]\t");
				text.Append(Opcodes.Name(instruction).PadRight(12)).Append(Opcodes.Operands(instruction));
				var target = Opcodes.JumpTarget(instruction, pc);
				if (IncludeLabels && target != null)
					text.Append($"\t; to L{target + 1}");
				if (IncludeRemarks && Remark(proto, instruction, all) is { } remark)
					text.Append("\t; ").Append(remark);
				text.AppendLine();
			}
			text.AppendLine();
		}

		private string? Remark(Prototype proto, uint instruction, List<Prototype> all)
		{
			var (a, b, c, bx) = Opcodes.Fields(instruction);
			string K(int index) => index < proto.Constants.Count ? proto.Constants[index] : "?";
			string Up(int index) => index < proto.Upvalues.Count ? proto.Upvalues[index] : "?";
			return Opcodes.Name(instruction) switch
			{
				"LOADK" => K(bx),
				"GETUPVAL" or "SETUPVAL" => Up(b),
				"GETTABUP" => $"{Up(b)} {K(c)}",
				"SETTABUP" => $"{Up(a)} {K(b)}",
				"GETFIELD" or "SELF" => K(c),
				"SETFIELD" => K(b),
				"EQK" => K(b),
				"CLOSURE" => bx < proto.Protos.Count ? NameOf(proto.Protos[bx], all) : null,
				_ => null
			};
		}
	}

	internal sealed class Prototype
	{
		public string Source = "?";
		public int LineDefined;
		public int LastLineDefined;
		public int NumParams;
		public bool IsVararg;
		public int MaxStack;
		public uint[] Code = [];
		public int[] Lines = [];
		public List<string> Constants = [];
		public List<string> Upvalues = [];
		public List<Prototype> Protos = [];
		public List<string> Locals = [];
	}

	/// <summary>Reads the output of Lua 5.4's string.dump.</summary>
	internal sealed class BytecodeReader(byte[] data)
	{
		private int _position;

		public Prototype ReadChunk()
		{
			// Signature, version, format, data check, sizes, test integer and test number.
			_position = 4 + 1 + 1 + 6 + 3 + 8 + 8;
			_position++; // upvalue count of the main closure
			return ReadFunction("?");
		}

		private Prototype ReadFunction(string parentSource)
		{
			var proto = new Prototype { Source = ReadString() ?? parentSource };
			proto.Source = proto.Source.TrimStart('=', '@');
			proto.LineDefined = ReadInt();
			proto.LastLineDefined = ReadInt();
			proto.NumParams = data[_position++];
			proto.IsVararg = data[_position++] != 0;
			proto.MaxStack = data[_position++];
			proto.Code = new uint[ReadInt()];
			for (var i = 0; i < proto.Code.Length; i++, _position += 4)
				proto.Code[i] = BitConverter.ToUInt32(data, _position);

			var constants = ReadInt();
			for (var i = 0; i < constants; i++)
				proto.Constants.Add(ReadConstant());
			var upvalues = ReadInt();
			_position += upvalues * 3;
			var protos = ReadInt();
			for (var i = 0; i < protos; i++)
				proto.Protos.Add(ReadFunction(proto.Source));

			var lineInfo = new sbyte[ReadInt()];
			for (var i = 0; i < lineInfo.Length; i++)
				lineInfo[i] = (sbyte)data[_position++];
			var absolute = new Dictionary<int, int>();
			var absoluteCount = ReadInt();
			for (var i = 0; i < absoluteCount; i++)
				absolute[ReadInt()] = ReadInt();
			proto.Lines = new int[proto.Code.Length];
			var line = proto.LineDefined;
			for (var pc = 0; pc < lineInfo.Length && pc < proto.Lines.Length; pc++)
				proto.Lines[pc] = line = lineInfo[pc] == -128 ? absolute.GetValueOrDefault(pc, line) : line + lineInfo[pc];

			var locals = ReadInt();
			for (var i = 0; i < locals; i++)
			{
				proto.Locals.Add(ReadString() ?? "?");
				ReadInt();
				ReadInt();
			}
			var upvalueNames = ReadInt();
			for (var i = 0; i < upvalueNames; i++)
				proto.Upvalues.Add(ReadString() ?? "?");
			for (var i = proto.Upvalues.Count; i < upvalues; i++)
				proto.Upvalues.Add("?");
			return proto;
		}

		private string ReadConstant()
		{
			var type = data[_position++];
			switch (type)
			{
				case 0x01: return "false";
				case 0x11: return "true";
				case 0x03:
					_position += 8;
					return BitConverter.ToInt64(data, _position - 8).ToString();
				case 0x13:
					_position += 8;
					return BitConverter.ToDouble(data, _position - 8).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
				case 0x04:
				case 0x14:
					return "\"" + ReadString() + "\"";
				default:
					return "nil";
			}
		}

		/// <summary>Lua's variable-length size: 7 bits a byte, the last one flagged with 0x80.</summary>
		private int ReadInt()
		{
			long value = 0;
			byte b;
			do
			{
				b = data[_position++];
				value = (value << 7) | (b & 0x7fL);
			} while ((b & 0x80) == 0);
			return (int)value;
		}

		private string? ReadString()
		{
			var size = ReadInt();
			if (size == 0)
				return null;
			var text = Encoding.UTF8.GetString(data, _position, size - 1);
			_position += size - 1;
			return text;
		}
	}

	/// <summary>Lua 5.4's instruction set: names, operand layouts and jumps.</summary>
	internal static class Opcodes
	{
		private static readonly string[] Names =
		[
			"MOVE", "LOADI", "LOADF", "LOADK", "LOADKX", "LOADFALSE", "LFALSESKIP", "LOADTRUE", "LOADNIL",
			"GETUPVAL", "SETUPVAL", "GETTABUP", "GETTABLE", "GETI", "GETFIELD", "SETTABUP", "SETTABLE", "SETI",
			"SETFIELD", "NEWTABLE", "SELF", "ADDI", "ADDK", "SUBK", "MULK", "MODK", "POWK", "DIVK", "IDIVK",
			"BANDK", "BORK", "BXORK", "SHRI", "SHLI", "ADD", "SUB", "MUL", "MOD", "POW", "DIV", "IDIV", "BAND",
			"BOR", "BXOR", "SHL", "SHR", "MMBIN", "MMBINI", "MMBINK", "UNM", "BNOT", "NOT", "LEN", "CONCAT",
			"CLOSE", "TBC", "JMP", "EQ", "LT", "LE", "EQK", "EQI", "LTI", "LEI", "GTI", "GEI", "TEST", "TESTSET",
			"CALL", "TAILCALL", "RETURN", "RETURN0", "RETURN1", "FORLOOP", "FORPREP", "TFORPREP", "TFORCALL",
			"TFORLOOP", "SETLIST", "CLOSURE", "VARARG", "VARARGPREP", "EXTRAARG"
		];

		private const int OffsetSBx = 65535;
		private const int OffsetSJ = 16777215;

		public static string Name(uint instruction)
		{
			var op = (int)(instruction & 0x7f);
			return op < Names.Length ? Names[op] : $"OP{op}";
		}

		public static (int A, int B, int C, int Bx) Fields(uint i) =>
			((int)((i >> 7) & 0xff), (int)((i >> 16) & 0xff), (int)((i >> 24) & 0xff), (int)(i >> 15));

		public static string Operands(uint instruction)
		{
			var (a, b, c, bx) = Fields(instruction);
			return Name(instruction) switch
			{
				"LOADI" or "LOADF" => $"{a} {bx - OffsetSBx}",
				"LOADK" or "LOADKX" or "FORLOOP" or "FORPREP" or "TFORPREP" or "TFORLOOP" or "CLOSURE" => $"{a} {bx}",
				"JMP" => $"{(int)(instruction >> 7) - OffsetSJ}",
				"EXTRAARG" => $"{instruction >> 7}",
				_ => $"{a} {b} {c}" + ((instruction >> 15 & 1) != 0 ? "k" : "")
			};
		}

		/// <summary>The pc that a jump or loop instruction at <paramref name="pc"/> goes to, or null.</summary>
		public static int? JumpTarget(uint instruction, int pc)
		{
			var (_, _, _, bx) = Fields(instruction);
			return Name(instruction) switch
			{
				"JMP" => pc + 1 + (int)(instruction >> 7) - OffsetSJ,
				"FORLOOP" or "TFORLOOP" => pc + 1 - bx,
				"FORPREP" => pc + bx + 2,
				"TFORPREP" => pc + 1 + bx,
				_ => null
			};
		}
	}
}

namespace YScript.Code.Ast
{
	/// <summary>A parsed chunk; the stand-in keeps it compiled.</summary>
	public sealed class Chunk(string name, byte[] bytecode)
	{
		public string Name { get; } = name;

		internal byte[] Bytecode { get; } = bytecode;
	}
}

namespace YScript.Hosting
{
	public partial class ScriptEngine
	{
		public ScriptLexer CreateScriptLexer(YScriptTextReader reader) => new(reader);
	}
}
