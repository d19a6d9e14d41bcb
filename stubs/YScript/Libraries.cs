// Stand-in for the YScript engine (see README): the standard libraries, with print, io and os
// going through the host.
using System.Globalization;
using System.Text;
using KeraLua;
using YScript.Dotnet;
using YScript.Hosting;
using YScript.IO;
using YScript.Runtime;

namespace YScript.Libraries
{
	public static class ScriptLibraries
	{
		private const string FileMeta = "yscript.file";

		private const string PrintCode = """
			local write = ...
			local tostring, select, concat = tostring, select, table.concat
			return function(...)
				local n = select("#", ...)
				local parts = { ... }
				for i = 1, n do parts[i] = tostring(parts[i]) end
				write(concat(parts, "\t", 1, n) .. "\n")
			end
			""";

		/// <summary>
		/// In this stub file:setvbuf ignores its arguments and always returns true, whereas Lua 5.4
		/// sets the file's buffering mode; and io.lines with a file name returns only the iterator,
		/// whereas Lua 5.4 also returns two nil placeholders and the opened file, so that a generic
		/// for can close it.
		/// </summary>
		private const string IOCode = """
			local h, FILE = ...
			local select, type, error, tostring, pack, unpack = select, type, error, tostring, table.pack, table.unpack
			local io, methods = {}, {}
			FILE.__name = "FILE*"
			FILE.__index = methods
			local function isfile(f) return getmetatable(f) == FILE end
			local function tofile(f, name)
				if not isfile(f) then
					error("bad argument #1 to '" .. name .. "' (FILE* expected, got " .. type(f) .. ")", 3)
				end
				if h.closed(f) then error("attempt to use a closed file", 3) end
				return f
			end
			FILE.__tostring = function(f)
				return h.closed(f) and "file (closed)" or string.format("file (%p)", f)
			end
			local function readone(f, format)
				if math.type(format) == "integer" then return h.read(f, format) end
				local c = tostring(format):gsub("^%*", ""):sub(1, 1)
				if c == "l" then return h.readline(f, false)
				elseif c == "L" then return h.readline(f, true)
				elseif c == "n" then return h.readnumber(f)
				elseif c == "a" then return h.readall(f)
				end
				error("bad argument #1 to 'read' (invalid format)", 4)
			end
			local function read(f, ...)
				local n = select("#", ...)
				if n == 0 then return h.readline(f, false) end
				local results = {}
				for i = 1, n do
					results[i] = readone(f, (select(i, ...)))
					if results[i] == nil then return unpack(results, 1, i) end
				end
				return unpack(results, 1, n)
			end
			local stdin, stdout, stderr = h.std("stdin"), h.std("stdout"), h.std("stderr")
			io.stdin, io.stdout, io.stderr = stdin, stdout, stderr
			local input, output = stdin, stdout
			function methods:read(...) return read(tofile(self, "read"), ...) end
			function methods:write(...)
				tofile(self, "write")
				for i = 1, select("#", ...) do
					local v = select(i, ...)
					if type(v) ~= "string" and type(v) ~= "number" then
						error("bad argument #" .. i .. " to 'write' (string expected, got " .. type(v) .. ")", 2)
					end
					h.write(self, tostring(v))
				end
				return self
			end
			function methods:lines(...)
				tofile(self, "lines")
				local formats = pack(...)
				return function() return read(self, unpack(formats, 1, formats.n)) end
			end
			function methods:flush() h.flush(tofile(self, "flush")) return self end
			function methods:seek(whence, offset) return h.seek(tofile(self, "seek"), whence or "cur", offset or 0) end
			function methods:setvbuf() return true end
			function methods:close() return io.close(self) end
			FILE.__close = function(f) if not h.closed(f) then io.close(f) end end
			function io.type(f)
				if not isfile(f) then return nil end
				return h.closed(f) and "closed file" or "file"
			end
			function io.close(f)
				f = tofile(f or output, "close")
				if f == stdin or f == stdout or f == stderr then return nil, "cannot close standard file" end
				local code, pipe = h.close(f)
				if not pipe then return true end
				if code == 0 then return true, "exit", 0 end
				return nil, "exit", code
			end
			function io.open(name, mode, encoding)
				mode = mode or "r"
				if not mode:match("^[rwa]%+?b?$") then error("bad argument #2 to 'open' (invalid mode)", 2) end
				return h.open(name, mode, encoding)
			end
			function io.popen(command, mode, encoding) return h.popen(command, mode or "r", encoding) end
			function io.read(...) return read(tofile(input, "read"), ...) end
			function io.write(...) return output:write(...) end
			local function setdefault(f, mode, name)
				if type(f) == "string" then
					local file, message = io.open(f, mode)
					if not file then error(message, 3) end
					return file
				end
				return tofile(f, name)
			end
			function io.input(f)
				if f ~= nil then input = setdefault(f, "r", "input") end
				return input
			end
			function io.output(f)
				if f ~= nil then output = setdefault(f, "w", "output") end
				return output
			end
			function io.lines(name, ...)
				if name == nil then return input:lines(...) end
				local f, message = io.open(name, "r")
				if not f then error(message, 2) end
				local formats = pack(...)
				return function()
					if h.closed(f) then return nil end
					local values = pack(read(f, unpack(formats, 1, formats.n)))
					if values[1] == nil then io.close(f) end
					return unpack(values, 1, values.n)
				end
			end
			return io
			""";

		private const string OSCode = """
			local h, os = ...
			function os.execute(command)
				if command == nil then return h.hasshell() end
				local code = h.execute(command)
				if code == 0 then return true, "exit", 0 end
				return nil, "exit", code
			end
			function os.exit(code)
				if code == nil or code == true then code = 0 elseif code == false then code = 1 end
				h.exit(code)
			end
			if h.hascultures() then
				function os.setlocale(locale) return h.setlocale(locale) end
			end
			""";

		/// <summary>Opens the base, package, coroutine, table, string, utf8, math and debug libraries.</summary>
		public static ScriptEngine OpenLibs(this ScriptEngine script)
		{
			var lua = script.Lua;
			var top = lua.GetTop();
			lua.OpenBasicLibrary();
			lua.OpenPackageLibrary();
			lua.OpenCoroutineLibrary();
			lua.OpenTableLibrary();
			lua.OpenStringLibrary();
			lua.OpenUTF8Library();
			lua.OpenMathLibrary();
			lua.OpenDebugLibrary();
			lua.SetTop(top);

			script.PushFunction(s =>
			{
				s.Host.WriteString(s.ToString(1) ?? string.Empty);
				return 0;
			});
			script.RunPlumbing(PrintCode, 1, 1);
			script.SetGlobal("print");

			// The current folder, then the installed packages of each level.
			string[] packages = ["./" + PackageFolders.Current, PackageFolders.User(script.Host).Replace('\\', '/'),
				PackageFolders.Global.Replace('\\', '/')];
			script.GetGlobal("package");
			script.PushString(string.Join(";", packages.Prepend(".").SelectMany(f => new[] { f + "/?.yes", f + "/?/init.yes" })));
			script.SetField(-2, "path");
			script.PushString(string.Join(";", packages.Select(f => f + "/?/?.dll").Prepend("./?.dll")));
			script.SetField(-2, "dotnetpath");
			script.GetField(-1, "preload");
			script.PushFunction(YPackModule.Open);
			script.SetField(-2, "ypack");
			script.Pop(2);
			return script;
		}

		/// <summary>Opens <c>io</c> over the host's standard streams, files and process pipes.</summary>
		public static ScriptEngine OpenIOLib(this ScriptEngine script)
		{
			var host = script.Host;
			script.PushNewTable();
			AddFunction(script, "std", s =>
			{
				var name = s.ToString(1);
				PushFile(s, name == "stdin" ? host.StandardInput : name == "stderr" ? host.StandardError : host.StandardOutput);
				return 1;
			});
			AddFunction(script, "open", s => OpenFile(s, s.ToString(1)!, s.ToString(2)!, s.ToString(3)));
			AddFunction(script, "popen", s =>
			{
				if (!host.HasCommandShell)
					s.Error("io.popen n'est pas disponible sur cet hôte.");
				var access = s.ToString(2)!.StartsWith('w') ? FileAccessMode.Write : FileAccessMode.Read;
				PushFile(s, host.OpenProcessPipe(s.ToString(1)!, access, GetEncoding(s, s.ToString(3))));
				return 1;
			});
			AddFunction(script, "closed", s =>
			{
				s.PushBool(File(s).IsClosed);
				return 1;
			});
			AddFunction(script, "readline", s =>
			{
				s.PushString(File(s).ReadLine(((ScriptEngine)s).Lua.ToBoolean(2)));
				return 1;
			});
			AddFunction(script, "read", s =>
			{
				s.PushString(File(s).Read((int)((ScriptEngine)s).Lua.ToInteger(2)));
				return 1;
			});
			AddFunction(script, "readall", s =>
			{
				s.PushString(File(s).ReadToEnd());
				return 1;
			});
			AddFunction(script, "readnumber", s =>
			{
				ReadNumber(s, File(s));
				return 1;
			});
			AddFunction(script, "write", s =>
			{
				File(s).Write(s.ToString(2)!);
				return 0;
			});
			AddFunction(script, "flush", s =>
			{
				File(s).Flush();
				return 0;
			});
			AddFunction(script, "seek", s =>
			{
				// Any whence other than "set" or "end", an unknown string included, seeks from the
				// current position in this stub, whereas Lua 5.4's file:seek raises an error for
				// an invalid option.
				var origin = s.ToString(2) switch
				{
					"set" => SeekOrigin.Begin,
					"end" => SeekOrigin.End,
					_ => SeekOrigin.Current
				};
				s.PushInt(File(s).Seek(origin, ((ScriptEngine)s).Lua.ToInteger(3)));
				return 1;
			});
			AddFunction(script, "close", s =>
			{
				var file = File(s);
				s.PushInt(file.Close());
				s.PushBool(file is ProcessPipeFileHandle);
				return 2;
			});
			script.NewObjectMetatable(FileMeta);
			script.RunPlumbing(IOCode, 2, 1);
			SetLibrary(script, "io");
			return script;
		}

		/// <summary>Opens <c>os</c>; execute, exit and setlocale go through the host.</summary>
		public static ScriptEngine OpenOSLib(this ScriptEngine script)
		{
			var host = script.Host;
			var lua = script.Lua;
			var top = lua.GetTop();
			lua.OpenOSLibrary();
			lua.SetTop(top);
			script.PushNewTable();
			AddFunction(script, "hasshell", s =>
			{
				s.PushBool(host.HasCommandShell);
				return 1;
			});
			AddFunction(script, "execute", s =>
			{
				if (!host.HasCommandShell)
					s.Error("os.execute n'est pas disponible sur cet hôte.");
				s.PushInt(host.ExecuteCommand(s.ToString(1)!));
				return 1;
			});
			// The second argument of os.exit is never passed down here, so the state is not closed
			// before the process exits, unlike Lua 5.4, which closes the state first when that
			// argument is true.
			AddFunction(script, "exit", s =>
			{
				host.StandardOutput.Flush();
				host.StandardError.Flush();
				Environment.Exit((int)((ScriptEngine)s).Lua.ToInteger(1));
				return 0;
			});
			AddFunction(script, "hascultures", s =>
			{
				s.PushBool(host.HasProcessCultureControl);
				return 1;
			});
			AddFunction(script, "setlocale", s =>
			{
				var name = s.ToString(1);
				if (name == null)
				{
					var current = CultureInfo.CurrentCulture;
					s.PushString(current.Equals(CultureInfo.InvariantCulture) ? "C" : current.Name);
					return 1;
				}

				var culture = name switch
				{
					"" => CultureInfo.InstalledUICulture,
					"C" or "POSIX" => CultureInfo.InvariantCulture,
					_ => FindCulture(name.Split('.')[0].Replace('_', '-'))
				};
				if (culture == null)
				{
					s.PushNil();
					return 1;
				}

				host.SetProcessCulture(culture);
				// The name comes back exactly as given, so "" returns "" rather than the resolved
				// locale name that Lua 5.4's os.setlocale returns, and the category argument is
				// never read, whereas Lua 5.4 applies the change to that category only.
				s.PushString(name);
				return 1;
			});
			script.GetGlobal("os");
			script.RunPlumbing(OSCode, 2, 0);
			return script;
		}

		/// <summary>
		/// Opens the .NET binding: a .NET object handed to a script shows its public properties
		/// (<c>obj.Property</c>) and methods (<c>obj:Method(...)</c>); a class marked
		/// <see cref="MetaAsTypeAttribute"/> shows only the members of the type it names.
		/// </summary>
		public static ScriptEngine OpenDotnetLib(this ScriptEngine script)
		{
			var lua = script.Lua;
			lua.GetMetaTable(ScriptEngine.ObjectMeta);
			script.PushFunction(s =>
			{
				s.PushString(s.ToUserData(1)?.ToString());
				return 1;
			});
			lua.SetField(-2, "__tostring");
			script.PushFunction(DotnetBinding.Index);
			lua.SetField(-2, "__index");
			script.PushFunction(DotnetBinding.NewIndex);
			lua.SetField(-2, "__newindex");
			lua.Pop(1);
			return script;
		}

		public static ScriptStatus ToScriptStatus(this Exception? error) => error == null ? ScriptStatus.OK : ScriptStatus.ErrorRun;

		private static void AddFunction(ScriptEngine script, string name, ExternalFunction function)
		{
			script.PushFunction(function);
			script.SetField(-2, name);
		}

		/// <summary>Sets the table on top as global <paramref name="name"/> and in package.loaded.</summary>
		private static void SetLibrary(ScriptEngine script, string name)
		{
			var lua = script.Lua;
			lua.GetField(LuaRegistry.Index, "_LOADED");
			lua.PushCopy(-2);
			lua.SetField(-2, name);
			lua.Pop(1);
			lua.SetGlobal(name);
		}

		private static IFileHandle File(IScript script) =>
			script.ToUserData(1) as IFileHandle ?? throw new ScriptException("fichier attendu.");

		private static void PushFile(IScript script, IFileHandle file) =>
			((ScriptEngine)script).PushObject(file, FileMeta);

		private static Encoding? GetEncoding(IScript script, string? name)
		{
			if (name == null)
				return null;
			return script.Host.GetEncodingByName(name)
			       ?? throw new ScriptException($"encodage inconnu : '{name}'.");
		}

		private static int OpenFile(IScript script, string path, string mode, string? encodingName)
		{
			var encoding = GetEncoding(script, encodingName) ?? new UTF8Encoding(false);
			var update = mode.Contains('+');
			var (fileMode, access) = mode[0] switch
			{
				'w' => (FileMode.Create, update ? FileAccessMode.Read | FileAccessMode.Write : FileAccessMode.Write),
				'a' => (FileMode.Append, FileAccessMode.Write),
				_ => (FileMode.Open, update ? FileAccessMode.Read | FileAccessMode.Write : FileAccessMode.Read)
			};
			try
			{
				var fileAccess = access == FileAccessMode.Read ? FileAccess.Read
					: access == FileAccessMode.Write ? FileAccess.Write : FileAccess.ReadWrite;
				var stream = new FileStream(path, fileMode, fileAccess, FileShare.ReadWrite | FileShare.Delete);
				var reader = access.HasFlag(FileAccessMode.Read) ? new StreamReader(stream, encoding) : null;
				var writer = access.HasFlag(FileAccessMode.Write) ? new StreamWriter(stream, encoding) : null;
				PushFile(script, new TextIOFileHandle(path, access, reader, writer));
				return 1;
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException)
			{
				script.PushNil();
				script.PushString($"{path}: {error.Message}");
				return 2;
			}
		}

		/// <summary>Reads a number as Lua's "n" format does: pushes it, or nil when none is there.</summary>
		private static void ReadNumber(IScript script, IFileHandle file)
		{
			while (file.Peek() >= 0 && char.IsWhiteSpace((char)file.Peek()))
				file.Read(1);
			var text = new StringBuilder();
			while (file.Peek() >= 0 && "0123456789+-.xXabcdefABCDEFpP".Contains((char)file.Peek()))
				text.Append(file.Read(1));
			var lua = ((ScriptEngine)script).Lua;
			if (text.Length == 0 || !lua.StringToNumber(text.ToString()))
				lua.PushNil();
		}

		private static CultureInfo? FindCulture(string name)
		{
			try
			{
				return CultureInfo.GetCultureInfo(name, predefinedOnly: true);
			}
			catch (CultureNotFoundException)
			{
				return null;
			}
		}
	}

	public static class DotnetExtensions
	{
		/// <summary>
		/// nil → null, booleans, numbers (long or double), strings; a sequence table → a list, any
		/// other table → a dictionary; userdata → its .NET object.
		/// </summary>
		public static object? ToObject(IScript script, int index)
		{
			switch (script.Type(index))
			{
				case ScriptValueType.False:
					return false;
				case ScriptValueType.True:
					return true;
				case ScriptValueType.Number:
					var lua = ((ScriptEngine)script).Lua;
					return lua.IsInteger(index) ? (object)lua.ToInteger(index) : lua.ToNumber(index);
				case ScriptValueType.String:
					return script.ToString(index);
				case ScriptValueType.UserData:
					return script.ToUserData(index);
				case ScriptValueType.Table:
					return TableToObject(script, ((ScriptEngine)script).Lua.AbsIndex(index));
				default:
					return null;
			}
		}

		/// <summary>
		/// Pushes a .NET value: null as nil, booleans, numbers and strings as themselves,
		/// dictionaries and lists as tables, enums by name, any other object as userdata.
		/// </summary>
		public static void PushValue(this IScript script, object? value)
		{
			var lua = ((ScriptEngine)script).Lua;
			switch (value)
			{
				case null:
					script.PushNil();
					break;
				case bool b:
					script.PushBool(b);
					break;
				case string s:
					script.PushString(s);
					break;
				case Enum e:
					script.PushString(e.ToString());
					break;
				case sbyte or byte or short or ushort or int or uint or long:
					script.PushInt(Convert.ToInt64(value));
					break;
				case float or double or decimal or ulong:
					lua.PushNumber(Convert.ToDouble(value));
					break;
				case System.Collections.IDictionary map:
					script.PushNewTable();
					foreach (System.Collections.DictionaryEntry entry in map)
					{
						PushValue(script, entry.Key);
						PushValue(script, entry.Value);
						lua.RawSet(-3);
					}
					break;
				case System.Collections.IList list:
					script.PushNewTable();
					for (var i = 0; i < list.Count; i++)
					{
						PushValue(script, list[i]);
						script.RawSetI(-2, i + 1);
					}
					break;
				default:
					((ScriptEngine)script).PushObject(value);
					break;
			}
		}

		private static object TableToObject(IScript script, int table)
		{
			var entries = new Dictionary<object, object?>();
			script.PushNil();
			while (script.Next(table))
			{
				var key = ToObject(script, -2);
				if (key != null)
					entries[key] = ToObject(script, -1);
				script.Pop(1);
			}

			var isSequence = Enumerable.Range(1, entries.Count).All(i => entries.ContainsKey((long)i));
			return isSequence ? Enumerable.Range(1, entries.Count).Select(i => entries[(long)i]).ToList() : entries;
		}
	}

	/// <summary>The folders that packages are installed in, one per level.</summary>
	internal static class PackageFolders
	{
		/// <summary>The current level's folder, under the working directory.</summary>
		public const string Current = "ypack_modules";

		public static string User(IScriptHost host) => Path.Combine(host.UserPath, "lorlarel", "yscript", "packages");

		public static string Global => Path.Combine(Path.GetDirectoryName(typeof(ScriptEngine).Assembly.Location)!, "packages");
	}
}

namespace YScript.Libraries.Auxiliary
{
	public static class ScriptAuxiliary
	{
		public static ScriptStatus DoFile(IScript script, string file) => script.DoFile(file);

		/// <summary>Pushes <paramref name="message"/> followed by the traceback of <paramref name="thread"/>.</summary>
		public static void TraceBack(IScript script, IScript thread, string? message) => script.TraceBack(thread, message, 1);

		public static void WriteLine(IScript script, string? text) => script.Host.WriteLineString(text);
	}
}
