/*
 * An open editor document as scripts see it. It covers file identity and dirty state, saving and
 * closing, undo and redo, selection, search, clipboard edits and whole-text access. ITextDocument
 * adds a Source string on top of this.
 */
namespace YScript.YEditor.EditorScriptBinding;

public interface IDocument
{
    string Title { get; set; }

    /// <summary>
    /// The name of the file type, e.g. Text, YScript or Markdown.
    /// </summary>
    string FileType { get; }

    string FileName { get; }

    bool IsActiveDocument { get; }

    bool IsDirty { get; }

    bool Save();
    bool Save(string fileName);
    void Close();
    void Close(bool dontSave);
    bool Undo();
    bool Redo();

    /// <summary>
    /// GetSelection returns a SelectionRange, while SetSelection takes a start offset and a length.
    /// </summary>
    SelectionRange GetSelection();
    void SetSelection(int start, int length);

    void GotoLine(int line);
    int GetLinePosition(int line);

    /// <summary>
    /// Find and FindBack take the same options, and text defaults to null; each returns its match
    /// as a SelectionRange.
    /// </summary>
    SelectionRange Find(string text = null, bool matchCase = false, bool wholeWord = false, bool useRegex = false);

    SelectionRange FindBack(string text = null, bool matchCase = false, bool wholeWord = false, bool useRegex = false);

    string GetSelectedText();

    void ReplaceSelectedText(string text);

    void InsertText(string text);

    void Cut();
    void Copy();
    void Paste();
    void Delete();
    void SelectAll();

    string GetText();
    void SetText(string text);

    int GetLineCount();
    int GetLength();

    TextPosition GetPosition(int offset);
}

public interface ITextDocument : IDocument
{
    string Source { get; }
}
