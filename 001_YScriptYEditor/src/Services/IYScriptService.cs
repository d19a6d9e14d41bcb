using YScript.Code;
using YScript.Hosting;

namespace YScript.YEditor.Services;

public interface IYScriptService
{
    ScriptEngine Engine { get; }

    void RestartEngine();
    void RegisterInitEngine(ExternalFunction initFunction);

    ScriptEngine CreateNewEngine(IScriptHost host = null);

    ScriptFunction Compile(string source, string name);

    /// <summary>
    /// Every output option defaults to true except useFunctionIndex, which defaults to false.
    /// </summary>
    string Decompile(ScriptFunction function, bool includeLineNum = true, bool includeLabels = true, bool includeRemarks = true, bool includeFunctionHeader = true, bool useFunctionIndex = false);
}
