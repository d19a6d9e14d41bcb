using System.Diagnostics;
using System.Reflection;
using System.Text;
using YScript.Hosting;
using YScript.Libraries;
using YScript.Runtime;

namespace YScript.ConsoleApp;

internal class Program
{
	private const string ProgName = "yes.exe";

	private static string? progname;
	/// <summary>
	/// Kept in sync with the parsed flags; RunScriptFileOrCommand and DoRepl read it instead of the
	/// parsed arguments.
	/// </summary>
	private static ProgramOption options = ProgramOption.None;

	private static readonly string helpMessage =
		"""
		Les options disponibles sont:
		  -e stat               Exécute la chaîne 'stat'
		  -l name               Requiert la librairie 'name' et la charge dans la variable globale 'name'
		  -i  --interactive     Passe en mode interactif une fois le script exécuté
		  -p  --profile file    Charge 'file' comme fichier de profil au lieu du profil par défaut
		      --no-profile      Désactive le chargement du profil (par défaut ou explicite)
		  -c  --command         Force la résolution de [script] comme commande d'un paquet plutôt que
		                        comme fichier de script
		  -v  --version         Affichage de la version de YScript
		  -d
		  -D  --debug           Affichage d'informations de déboguage

		""";

	private static void PrintHeader()
	{
		var assembly = typeof(ScriptEngine).Assembly;
		var version = assembly.GetName().Version!;
		var company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
		var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
		Console.WriteLine("YScript: {0} - {1}", version.ToString(3), copyright ?? company);
		Console.WriteLine();
	}

	private static void PrintUsage()
	{
		var runner = Path.GetExtension(progname) == ".dll" ? "dotnet " + progname : progname;
		Console.WriteLine($"Usage: {runner} [options] [script [args]]");
		Console.WriteLine();
	}

	private static void PrintHelp()
	{
		Console.WriteLine(helpMessage);
	}

	private static void PrintError(Exception error)
	{
		Console.ForegroundColor = ConsoleColor.Red;
		try
		{
			if (!string.IsNullOrWhiteSpace(progname))
				Console.Error.Write("{0}: ", progname);
			Console.Error.WriteLine(error.GetBaseException().Message);
			Console.Error.WriteLine();
		}
		finally
		{
			Console.ResetColor();
		}
	}

	private static void PrintScriptError(IScript script)
	{
		// When the error on top is a .NET exception, it is replaced by its full text.
		if (script.Top() >= 1)
		{
			// L'erreur reçue via pcall peut être une exception .NET
			if (script.ToUserData(-1) is Exception ex)
			{
				script.Pop(1);
				script.PushString(ex.ToString());
			}
		}

		// Pushes the traceback above the message, so the two values are popped at the end.
		script.TraceBack(script, script.ToString(-1), 1);
		Console.ForegroundColor = ConsoleColor.Red;
		try
		{
			Console.Error.WriteLine(script.ToString(-1));
			Console.Error.WriteLine();
		}
		finally
		{
			Console.ResetColor();
		}

		script.Pop(2);
	}

	internal class ProgramArgs
	{
		public string? ScriptFile { get; set; }

		public List<string> ScriptArgs { get; } = [];

		public ProgramOption Options { get; set; }

		public List<string> ScriptToRun { get; } = [];

		public string? ProfileFile { get; set; }

		public bool NoProfile { get; set; }

		/// <summary>Nom du tube de debug adapter ; la commande prend &lt;script&gt; en cible.</summary>
		public string? DapPipeName { get; set; }
	}

	/// <summary>
	/// Byte-sized bit flags; 4, 32 and 64 are unused.
	/// </summary>
	[Flags]
	internal enum ProgramOption : byte
	{
		None = 0,
		Interactive = 1,
		DisplayHeader = 2,
		HasEval = 8,
		ForceCommand = 16,
		DebugMode = 128
	}

	internal static ProgramArgs ParseArgs(string[] args)
	{
		var progArgs = new ProgramArgs
		{
			Options = options
		};
		if (args == null || args.Length == 0)
		{
			// Aucun argument — enregistre le nom du programme
			progArgs.ScriptArgs.Add(progname!);
			return progArgs;
		}

		// args[0] is the program name Main inserts, so parsing starts at index 1.
		progArgs.ScriptArgs.Add(args[0]);
		var i = 1;
		var argCount = args.Length;
		while (i < argCount)
		{
			var arg = args[i++];
			// Arguments optionnels
			if (!string.IsNullOrEmpty(arg))
			{
				if (arg.StartsWith("--"))
				{
					var opt = arg.Substring(2).ToLower();
					// A bare "--" ends option parsing; the next argument is not taken as the
					// script but goes to the script arguments.
					if (string.IsNullOrWhiteSpace(opt))
						break;

					switch (opt)
					{
						case "debug":
							progArgs.Options |= ProgramOption.DebugMode;
							continue;
						case "interactive":
							progArgs.Options |= ProgramOption.Interactive;
							continue;
						case "version":
							progArgs.Options |= ProgramOption.DisplayHeader;
							continue;
						case "command":
							progArgs.Options |= ProgramOption.ForceCommand;
							continue;
						case "no-profile":
							progArgs.NoProfile = true;
							continue;
						case "profile":
							// "-" is refused as an option value because it names standard input as
							// a script.
							if (i >= argCount || args[i] == "-")
								throw new ArgumentException($"L'option '--{opt}' attend un argument.");
							progArgs.ProfileFile = args[i++];
							continue;
						case "dap":
							if (i >= argCount || args[i] == "-")
								throw new ArgumentException($"L'option '--{opt}' attend un argument.");
							progArgs.DapPipeName = args[i++];
							continue;
					}
					throw new ArgumentException($"L'option '{arg}' est inconnue.");
				}
				
				string? optarg = null;
				if (arg.StartsWith("-"))
				{
					var text = arg.Substring(1);
					if (string.IsNullOrWhiteSpace(text))
					{
						// "-" n'est pas une option : il est repris comme argument de script
						i--;
						break;
					}
					
					var canContinue = true;
					// Short options may be grouped ("-iv"); an option taking a value stops the
					// group, and its value is the rest of the token or the next argument.
					for (int offset = 0, length = text.Length; offset < length && canContinue; offset++)
					{
						optarg = null;
						var opt = text[offset];
						switch (opt)
						{
							// Debug
							case 'D':
							case 'd':
								progArgs.Options |= ProgramOption.DebugMode;
								continue;

							// Mode interactif
							case 'i':
								progArgs.Options |= ProgramOption.Interactive | ProgramOption.DisplayHeader;
								continue;
							case 'v':
								progArgs.Options |= ProgramOption.DisplayHeader;
								continue;

							case 'c':
								progArgs.Options |= ProgramOption.ForceCommand;
								continue;

							// Evaluation
							case 'e':
							case 'l':
							{
								if (opt == 'e')
									progArgs.Options |= ProgramOption.HasEval;
								// '@' marks a library for DoRunArgs; e.g. "-lfoo" and "-l foo"
								// both store "@foo".
								optarg = opt == 'l' ? "@" : string.Empty;
								if (offset == length - 1)
								{
									if (i >= argCount || args[i] == "-")
										throw new ArgumentException($"L'option '-{opt}' attend un argument.");
									optarg += args[i++];
								}
								else
								{
									optarg += text.Substring(offset + 1);
								}

								progArgs.ScriptToRun.Add(optarg);
								canContinue = false;
								continue;
							}

							// Fichier de profil
							case 'p':
							{
								if (offset == length - 1)
								{
									if (i >= argCount || args[i] == "-")
										throw new ArgumentException($"L'option '-{opt}' attend un argument.");
									progArgs.ProfileFile = args[i++];
								}
								else
								{
									progArgs.ProfileFile = text.Substring(offset + 1);
								}

								canContinue = false;
								continue;
							}
						}

						throw new ArgumentException($"L'option '-{opt}' est inconnue.");
					}
				}
				else
				{
					progArgs.ScriptFile = arg;
					break; // Fin des arguments optionnels
				}
			}
		} // while optional arguments

		while (i < argCount)
			progArgs.ScriptArgs.Add(args[i++]);

		// Also copied by RunScript; ParseArgs starts from this static value, so calling it again
		// adds to earlier flags.
		options = progArgs.Options;
		return progArgs;
	}

	/// <summary>
	/// Runs every 1000 instructions; turns a Ctrl+C flag set by CancelKeyPress into a script error
	/// at a safe point.
	/// </summary>
	private static void CancelHook(IScript script, IDebugInfos debug)
	{
		if (!interruptRequested)
			return;
		// Cleared before raising so the same press does not interrupt the error handling too.
		interruptRequested = false;
		script.Error("interrompu par l'utilisateur (Ctrl+C).");
	}

	private static bool DoString(IScript script, string source, string name)
	{
		var status = script.Load(source, name);
		if (status == ScriptStatus.OK)
			status = script.PCall(0, out _).ToScriptStatus();
		if (status != ScriptStatus.OK)
		{
			PrintScriptError(script);
			return false;
		}

		return true;
	}

	private static bool DoFile(IScript script, string fileName)
	{
		if (script.DoFile(fileName) != ScriptStatus.OK)
		{
			PrintScriptError(script);
			return false;
		}

		return true;
	}

	/// <summary>
	/// Charge une librairie ou un paquet par son nom via <c>require</c> et
	/// stocke le résultat dans la variable globale du même nom.
	/// </summary>
	private static bool DoLibrary(IScript script, string name)
	{
		// Appel de require pour charger la librairie
		script.GetGlobal("require");
		if (!script.IsFunction(-1))
		{
			script.Pop(1);
			Console.Error.WriteLine("Le module 'package' n'est pas chargé.");
			return false;
		}
		
		// Passage du paramètre unique (nom de la librairie)
		script.PushString(name);
		// Here a non-null result means failure, unlike the status comparison in DoString.
		if (script.PCall(1, out var results) != null)
		{
			PrintScriptError(script);
			return false;
		}
		
		// Stocker le résultat sous le nom de la librairie
		if (results > 0)
		{
			// Oublier les autres si présents
			script.Pop(results - 1);
			script.SetGlobal(name);
		}
		return true;
	}

	/// <summary>
	/// Traite les éléments de <c>ScriptToRun</c> (<c>-e</c>/<c>-l</c>) : un élément
	/// préfixé par '@' est une librairie à charger, tout le reste est une chaîne
	/// évaluée comme du code.
	/// </summary>
	private static bool DoRunArgs(IScript script, ProgramArgs args)
	{
		foreach (var expr in args.ScriptToRun)
		{
			if (string.IsNullOrWhiteSpace(expr))
				continue;

			bool ok = expr.StartsWith("@") 
				? DoLibrary(script, expr.Substring(1))
				: DoString(script, expr, "=(command line)");
            
			if (!ok)
				return false;
		}
		return true;
	}

	/// <summary>
	/// Charge le fichier de profil, explicite ou par défaut, sauf s'il est désactivé.
	/// </summary>
	private static bool DoProfile(IScript script, ProgramArgs args)
	{
		if (args.NoProfile)
			return true;

		// The default profile sits under the host user path; an explicit path is used exactly as
		// given.
		var profile = args.ProfileFile
					  ?? Path.Combine(script.Host.UserPath, "lorlarel", "yscript", "profile.yes");

		// Le profil par defaut est facultatif; un profil explicite doit exister
		if (args.ProfileFile == null && !File.Exists(profile))
			return true;

		return DoFile(script, profile);
	}

	/// <summary>
	/// Cree la table <c>args</c> : les arguments indices par rapport au
	/// script lui-meme a 0, le programme a -1, etc.
	/// </summary>
	private static void CreateArgsTable(IScript script, string[] args, string? scriptName)
	{
		// Arguments before the script get negative indices. E.g. args {yes.exe, -i, a.yes, x}:
		// a.yes is 0, x is 1, yes.exe is -2. Without a script, arg0 is 0.
		var index = scriptName != null ? Array.IndexOf(args, scriptName) : -1;
		var arg0 = Math.Max(0, index);

		// Creer la table
		script.PushNewTable();
		var tindex = script.Top();
		
		// Placer chaque argument valeur/indice correspondants
		for (var i = 0; i < args.Length; i++)
		{
			script.PushString(args[i]);
			// Placer la valeur dans [i - arg0] de la table
			script.RawSetI(tindex, i - arg0);
		}

		// Creation de la variable 'args'
		script.SetGlobal("args");
	}

	/// <summary>
	/// Recherche un module avec <c>package.searchpath</c>
	/// dans le chemin donne par le champ (<c>path</c> ou <c>dotnetpath</c>).
	/// </summary>
	private static string? SearchModulePath(IScript script, string name, string pathField)
	{
		// Table package
		script.GetGlobal("package");
		var idx = script.Top();
		
		// S'assurer de disposer de searchpath
		if (script.GetField(idx, "searchpath") != ScriptValueType.Function)
		{
			// Pops package, plus the non-function field or the name and the field, keeping the
			// stack balanced on every exit.
			script.Pop(script.Top() - idx + 1);
			return null;
		}
		
		script.PushString(name);
		if (script.GetField(idx, pathField) != ScriptValueType.String)
		{
			script.Pop(script.Top() - idx + 1);
			return null;
		}
		
		// Calls searchpath(name, path); on failure only the error value is left to pop.
		var error = script.PCall(2, out var results);
		var count = error != null ? 1 : results;
		string? result = null;
		if (error == null && results >= 1 && script.IsString(-results))
			result = script.ToString(-results);
		
		if (count > 0)
		{
			script.Pop(count);
		}
		// Removes the package table itself.
		script.Pop(1);
		
		return result;
	}

	/// <summary>
	/// Resoud le repertoire du paquet <paramref name="name"/> : repertoire du
	/// premier fichier trouve par <c>package.searchpath</c> (<c>path</c>, puis <c>dotnetpath</c>).
	/// </summary>
	private static string? ResolveModuleDirectory(IScript script, string name)
	{
		var path = SearchModulePath(script, name, "path")
				   ?? SearchModulePath(script, name, "dotnetpath");
		if (path == null)
			return null;

		// Forward slash first; a backslash is only tried when the path has no '/'. A file name
		// with no separator gives null.
		var dir = path.LastIndexOf('/');
		if (dir < 0)
			dir = path.LastIndexOf('\\');
		return dir < 0 ? null : path.Substring(0, dir);
	}

	/// <summary>
	/// Lance le fichier script ou, si ce fichier n'existe pas et qu'un
	/// paquet porte le nom donné, sa commande 'command.yes' : la librairie
	/// du paquet est chargee en globale, puis la commande est executee
	/// a la place du script dans la table <c>args</c>.
	/// </summary>
	private static bool RunScriptFileOrCommand(IScript script, string[] args, ProgramArgs pargs)
	{
		var name = pargs.ScriptFile!;
		// An existing file wins unless -c forces package resolution.
		if (!options.HasFlag(ProgramOption.ForceCommand) && script.Host.FileExists(name))
			return DoFile(script, name);

		var dir = ResolveModuleDirectory(script, name);
		if (dir != null)
		{
			var cmd = dir.TrimEnd('/', '\\') + "/command.yes";
			if (!script.Host.FileExists(cmd))
			{
				PrintError(new InvalidOperationException(
					$"le paquet '{name}' n'expose pas de commande."));
				return false;
			}

			// The library is loaded into its global before command.yes runs, so the command can
			// use it.
			if (!DoLibrary(script, name))
				return false;

			// Cloned so the caller's args keep the package name; only the first occurrence is
			// replaced.
			var bootArgs = (string[])args.Clone();
			var index = Array.IndexOf(bootArgs, name);
			if (index >= 0)
				bootArgs[index] = cmd;

			CreateArgsTable(script, bootArgs, cmd);
			return DoFile(script, cmd);
		}

		// Aucun paquet : DoFile signale l'erreur
		return DoFile(script, name);
	}

	private static void DoRepl(IScript script)
	{
		var engine = new ConsoleReplEngine(script)
		{
			DebugMode = options.HasFlag(ProgramOption.DebugMode)
		};
		engine.StartSession();
		while (true)
		{
			// Clears a Ctrl+C that arrived between lines, so it cannot abort the next chunk.
			interruptRequested = false;
			var (result, line) = ConsoleLineReader.ReadLine(engine);
			if (result == ConsoleLineReader.Result.Cancelled)
			{
				// Ctrl+C en lecture de ligne : annule la saisie courante.
				engine.CancelCurrentInput();
				continue;
			}
			if (result == ConsoleLineReader.Result.Eof)
				break;

			engine.CurrentLine = line;
			if (engine.RunCurrentLine() == ReplStatus.Exit)
				break;
		}

		Console.WriteLine();
	}

	/// <summary>
	/// Publie <c>debug.debug</c> : invite interactive dans la portée courante,
	/// quittée par 'cont' ou fin de saisie.
	/// </summary>
	private static void RegisterDebugDebug(IScript script)
	{
		script.GetGlobal("debug");
		script.PushFunction(DebugDebug);
		script.SetField(-2, "debug");
		script.Pop(1);
	}

	private static int DebugDebug(IScript script)
	{
		var engine = new ConsoleReplEngine(script)
		{
			FirstLinePrompt = "debug> ",
			NextLinePrompt = "debug>> "
		};
		engine.StartSession();
		// Saved and restored so a prompt opened while an interrupt is pending does not consume it
		// for the script being debugged.
		var saveInterrupt = interruptRequested;
		interruptRequested = false;
		try
		{
			while (true)
			{
				var (result, line) = ConsoleLineReader.ReadLine(engine);
				if (result == ConsoleLineReader.Result.Cancelled)
				{
					engine.CancelCurrentInput();
					continue;
				}
				if (result == ConsoleLineReader.Result.Eof)
					break;

				// 'cont' en début de saisie reprend l'exécution
				if (engine.IsFirstLine
				    && string.Equals(line!.Trim(), "cont", StringComparison.OrdinalIgnoreCase))
					break;

				engine.CurrentLine = line;
				if (engine.RunCurrentLine() == ReplStatus.Exit)
					break;
				// A Ctrl+C during a debug command stops only that command, not the next.
				interruptRequested = false;
			}
		}
		finally
		{
			interruptRequested = saveInterrupt;
		}

		Console.WriteLine();
		return 0;
	}

	/// <summary>
	/// Lance le serveur du protocole debug adapter sur le tube donne,
	/// avec le script et ses arguments.
	/// </summary>
	private static int DoDap(IScript script, ProgramArgs pargs)
	{
		// Blocks synchronously on the server; its result becomes the process exit code.
		return YScript.ConsoleApp.Dap.DapServer.RunAsync(
			script, pargs.DapPipeName!, pargs.ScriptFile, pargs.ScriptArgs.ToArray(), default).GetAwaiter().GetResult();
	}

	private static int RunScript(IScript script, string[] args)
	{
		// Parse des arguments
		ProgramArgs pargs;
		try
		{
			pargs = ParseArgs(args);
			options = pargs.Options;
		}
		catch (Exception error)
		{
			PrintHeader();
			PrintError(error);
			PrintUsage();
			PrintHelp();
			return -1;
		}

		// Le mode interactif se justifie si explicitement demandé
		// ou si aucun script n'a été indiqué et qu'aucune option -e
		var isInteractive = options.HasFlag(ProgramOption.Interactive)
		                    || (string.IsNullOrEmpty(pargs.ScriptFile)
		                        && !options.HasFlag(ProgramOption.HasEval));
		
		// Affichage des informations de la version (option -v).
		// En mode interactif, l'en-tête est toujours affiché
		if (options.HasFlag(ProgramOption.DisplayHeader) | isInteractive)
			PrintHeader();

		// Profil avant tout -e/-l/script
		if (!DoProfile(script, pargs))
			return -1;

		// Préparation des arguments
		CreateArgsTable(script, args, pargs.ScriptFile);

		// -e et -l
		if (!DoRunArgs(script, pargs))
			return -1;

		// Adaptateur DAP : args, profil et -e/-l sont deja en place
		if (!string.IsNullOrEmpty(pargs.DapPipeName))
			return DoDap(script, pargs);

		// Charge le script de premier plan si defini
		if (!string.IsNullOrEmpty(pargs.ScriptFile) && !RunScriptFileOrCommand(script, args, pargs))
			return -1;

		// Fin du programme avec le REPL si necessaire
		if (isInteractive)
			DoRepl(script);

		return 0;
	}

	/// <summary>
	/// Force la sortie standard et l'erreur standard en UTF-8 (sans BOM) lorsqu'elles
	/// sont redirigees (pipe, fichier), ainsi que l'entree standard redirigee.
	/// Sans effet sur une console interactive.
	/// </summary>
	private static void ConfigureRedirectedStreams()
	{
		var utf8 = new UTF8Encoding(false);
		if (Console.IsOutputRedirected)
			Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true });
		if (Console.IsErrorRedirected)
			Console.SetError(new StreamWriter(Console.OpenStandardError(), utf8) { AutoFlush = true });
		if (Console.IsInputRedirected)
			Console.InputEncoding = utf8;
	}

	static int Main(string[] rawArgs)
	{
		var exitCode = 0;
		try
		{
			progname = ProgName;

			// Les sorties hôte (print, écritures fichier) sont en UTF-8 ;
			// le redirecteur de flux doit l'utiliser aussi.
			ConfigureRedirectedStreams();

			// Créer le moteur 
			using var engine = new ScriptEngine(new ConsoleHost());

			// Charger les librairies standards, io, os et dotnet, puis
			// Ctrl+C : le hook rapporte la demande d'interruption au script
			engine.OpenLibs()
				.OpenIOLib().OpenOSLib().OpenDotnetLib()
				.SetHook(CancelHook, HookEvents.Count, 1000);

			// debug.debug : invite REPL dans la portée courante
			RegisterDebugDebug(engine);

			Console.CancelKeyPress += (_, e) =>
			{
				// Keeps the process alive; the hook or the line reader handles the interrupt.
				e.Cancel = true;
				interruptRequested = true;
			};
			
			// A program name is prepended so the arguments match ParseArgs, which skips index 0.
			var args = new string[rawArgs.Length + 1];
			args[0] = progname ?? string.Empty;
			Array.Copy(rawArgs, 0, args, 1, rawArgs.Length);

			// Lance le programme
			exitCode = RunScript(engine, args);
		}
		catch (Exception error)
		{
			PrintError(error);
			exitCode = -1;
		}

		return exitCode;
	}

	/// <summary>
	/// Volatile because CancelKeyPress runs on another thread while the hook polls it.
	/// </summary>
	private static volatile bool interruptRequested;
}
