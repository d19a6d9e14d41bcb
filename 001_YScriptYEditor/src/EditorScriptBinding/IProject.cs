/*
 * A project as scripts see it: its name, root path, startup file, item tree and file list, plus
 * run, terminal and debug actions.
 */
using System.Collections.Generic;

namespace YScript.YEditor.EditorScriptBinding;

public interface IProject
{
    string Name { get; }

    string RootPath { get; }

    string StartupFile { get; }

    IReadOnlyList<IProjectItem> RootItems { get; }

    IEnumerable<string> Files { get; }

    void Run();

    void ExecuteInTerminal();

    void Debug();
}
