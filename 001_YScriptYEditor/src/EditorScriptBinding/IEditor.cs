/*
 * The editor as scripts see it: open documents by index or name, the current document and project
 * (both nullable), dialogs, plugins, creating and opening files, and quitting.
 */
using System.Collections.Generic;
using YScript.YEditor.Services;

namespace YScript.YEditor.EditorScriptBinding;

public interface IEditor
{
    IList<IDocument> Documents { get; }

    IDocument Document(int idx);

    IDocument Document(string name);

    IDocument? CurrentDocument { get; }

    IProject? CurrentProject { get; }

    IEditorDialogService DialogService { get; }

    IPluginService Plugins { get; }

    void NewFile(string fileType);

    void NewTextFile();

    void OpenFile();

    void OpenFile(string fileName);

    void Quit();
}
