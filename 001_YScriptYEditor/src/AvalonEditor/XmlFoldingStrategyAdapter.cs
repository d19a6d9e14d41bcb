using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;
using XmlFoldingStrategy = ICSharpCode.AvalonEdit.Folding.XmlFoldingStrategy;

namespace YScript.YEditor.AvalonEditor;

/// <summary>
/// Exposes AvalonEdit's XmlFoldingStrategy through the editor's
/// <see cref="IFoldingStrategy"/> interface.
/// </summary>
public class XmlFoldingStrategyAdapter : IFoldingStrategy
{
    /// <summary>
    /// Wraps the library's strategy, so this strategy behaves exactly as AvalonEdit's XML folding
    /// does.
    /// </summary>
    private readonly XmlFoldingStrategy _strategy = new();

    public void UpdateFoldings(FoldingManager manager, TextDocument document)
    {
        _strategy.UpdateFoldings(manager, document);
    }
}
