/*
 * Owns the editor's shared script engine, built on first access to Engine. The build opens the
 * standard, IO, OS and dotnet libraries, routes output to the console view model and runs every
 * registered init function. Init functions only affect engines built after they are registered, so
 * RestartEngine is what applies newly registered ones. Compile relies on the shared engine's
 * lexer, while CreateNewEngine returns separate engines without any of this setup. The engine also
 * turns compiled functions back into listing text with configurable detail.
 */
using Microsoft.Extensions.DependencyInjection;
using YScript.Code;
using YScript.Code.Ast;
using YScript.Hosting;
using YScript.IO;
using YScript.Libraries;
using YScript.Libraries.Auxiliary;
using YScript.Runtime;
using YScript.YEditor.ViewModels;

namespace YScript.YEditor.Services;

class YScriptService : IYScriptService
{
    private readonly IServiceProvider _services;
    private ScriptEngine? _engine;
    /// <summary>
    /// Holds the init functions in registration order, without duplicates.
    /// </summary>
    private readonly List<ExternalFunction> _initFuncs = new ();

    public YScriptService(IServiceProvider services)
    {
        _services = services;
    }

    public ScriptEngine Engine => _engine ?? (_engine = BuildEngine());

    private ScriptEngine BuildEngine()
    {
        var engine = new ScriptEngine(new ServiceHost(_services.GetRequiredService<ScriptEngineConsoleViewModel>()));
        // Writes a version banner followed by an empty line before any library is opened.
        ScriptAuxiliary.WriteLine(engine, $"YScript {engine.Version}");
        ScriptAuxiliary.WriteLine(engine, null);

        engine.OpenLibs()
            .OpenIOLib()
            .OpenOSLib()
            .OpenDotnetLib();

        // Each init function is called with zero arguments. Its out result is discarded and the
        // loop moves on to the next function.
        foreach (var initFunc in _initFuncs)
        {
            engine.PushFunction(initFunc)
                .PCall(0, out _);
        }

        // Clears the stack so that values left behind by the init calls do not remain on it.
        engine.Top(0);
        return engine;
    }

    public void RestartEngine()
    {
        // Disposes the old engine before replacing it.
        _engine?.Dispose();
        _engine = BuildEngine();
    }

    public ScriptEngine CreateNewEngine(IScriptHost? host = null)
    {
        // The returned engine has no console routing, no opened libraries and no init functions.
        return new ScriptEngine(host);
    }

    public void RegisterInitEngine(ExternalFunction initFunction)
    {
        ArgumentNullException.ThrowIfNull(initFunction, nameof(initFunction));

        // A repeated registration of the same function is ignored.
        if (!_initFuncs.Contains(initFunction))
        {
            _initFuncs.Add(initFunction);
        }
    }

    public ScriptFunction Compile(string source, string name)
    {
        using var reader = new YScriptTextReader(source);
        // Uses the shared engine, which triggers its build if it has not been built yet. The
        // compiler receives the lexer's ScriptCode together with the parsed tree named by name.
        var lexer = Engine.CreateScriptLexer(reader);
        var parser = new ScriptParser();
        var node = parser.Parse(name, lexer);
        var compiler = new ScriptCompiler();
        return compiler.Compile(node, lexer.ScriptCode);
    }

    public string Decompile(ScriptFunction function, bool includeLineNum = true,
        bool includeLabels = true, bool includeRemarks = true, bool includeFunctionHeader = true,
        bool useFunctionIndex = false)
    {
        var decompiler = new CodeDecompiler
        {
            IncludeLineNumbers = includeLineNum,
            IncludeLabels = includeLabels,
            IncludeRemarks = includeRemarks,
            IncludeFunctionHeader = includeFunctionHeader,
            UseFunctionIndex = useFunctionIndex
        };

        return decompiler.Decompile(function);
    }

    /// <summary>
    /// Script host that sends all writes to the console view model. The output kind is ignored, so
    /// stdout and stderr text land in the same console.
    /// </summary>
    private sealed class ServiceHost : LocalSystemHost
    {
        private readonly ScriptEngineConsoleViewModel _console;
        private IFileHandle? _stdin;
        private IFileHandle? _stdout;
        private IFileHandle? _stderr;

        public ServiceHost(ScriptEngineConsoleViewModel console)
        {
            _console = console;
        }

        public override void WriteString(string str, HostOutput output = HostOutput.Stdout)
        {
            _console.WriteString(str);
        }

        public override void WriteLineString(string? str = null, HostOutput output = HostOutput.Stdout)
        {
            _console.WriteString((str ?? string.Empty) + Environment.NewLine);
        }

        /// <summary>
        /// The stream handles are created lazily, once per host.
        /// </summary>
        public override IFileHandle StandardOutput =>
            _stdout ??= new TextIOFileHandle("stdout", FileAccessMode.Write, null, new ConsoleTextWriter(_console));

        public override IFileHandle StandardError =>
            _stderr ??= new TextIOFileHandle("stderr", FileAccessMode.Write, null, new ConsoleTextWriter(_console));

        /// <summary>
        /// Stdin is given no reader.
        /// </summary>
        public override IFileHandle StandardInput =>
            _stdin ??= new TextIOFileHandle("stdin", FileAccessMode.Read, null, null);

        /// <summary>
        /// Adapter that forwards Write(string) and Write(char) to the console. Other TextWriter
        /// overloads reach these through the base class.
        /// </summary>
        private sealed class ConsoleTextWriter : System.IO.TextWriter
        {
            private readonly ScriptEngineConsoleViewModel _console;

            public ConsoleTextWriter(ScriptEngineConsoleViewModel console)
            {
                _console = console;
            }

            public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;

            public override void Write(string value)
            {
                _console.WriteString(value);
            }

            public override void Write(char value)
            {
                _console.WriteString(value.ToString());
            }
        }
    }
}
