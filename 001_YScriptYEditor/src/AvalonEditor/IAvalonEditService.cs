/*
 * Contracts for per-file-type AvalonEdit support: syntax highlighting and folding strategies are
 * looked up by file type name, and either may be null.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Highlighting;

namespace YScript.YEditor.AvalonEditor;

public interface IAvalonEditService
{
    void Initialize();

    IHighlightingDefinition? GetHighlighting(string fileType);

    IFoldingStrategy? GetFoldingStrategy(string fileType);
}

public interface IFoldingStrategy
{
    void UpdateFoldings(FoldingManager manager, TextDocument document);
}
