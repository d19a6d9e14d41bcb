/*
 * Maps a file type name to an AvalonEdit highlighting definition and a folding strategy, and
 * registers the YScript highlighting loaded from an embedded .xshd resource. Initialize has to run
 * before GetHighlighting("YScript") can find anything, because that lookup only reads the shared
 * HighlightingManager.
 */
using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace YScript.YEditor.AvalonEditor;

/// <summary>
/// Coloration et pliage par type de fichier : définitions d'AvalonEdit pour XML, Markdown et
/// JSON, et celle de YScript livrée en ressource.
/// </summary>
public class AvalonEditService : IAvalonEditService
{
    private const string YScriptDefinitionName = "YScript";
    private const string YScriptResource = "YScript.YEditor.AvalonEditor.YScript.xshd";

    public void Initialize()
    {
        // This check makes Initialize idempotent: a second call finds the registered definition
        // and does not read the resource again.
        if (HighlightingManager.Instance.GetDefinition(YScriptDefinitionName) != null)
        {
            return;
        }

        using var stream = typeof(AvalonEditService).Assembly.GetManifestResourceStream(YScriptResource)
                           ?? throw new InvalidOperationException($"Ressource '{YScriptResource}' introuvable.");
        using var reader = XmlReader.Create(stream);
        var definition = HighlightingLoader.Load(reader, HighlightingManager.Instance);
        // Registering with these extensions also lets the manager find this definition from a
        // ".yes" or ".ys" file extension.
        HighlightingManager.Instance.RegisterHighlighting(YScriptDefinitionName, new[] { ".yes", ".ys" }, definition);
    }

    public IHighlightingDefinition? GetHighlighting(string fileType) => fileType switch
    {
        "YScript" => HighlightingManager.Instance.GetDefinition(YScriptDefinitionName),
        "Xml" => HighlightingManager.Instance.GetDefinition("XML"),
        "Markdown" => HighlightingManager.Instance.GetDefinition("MarkDown"),
        "Json" => HighlightingManager.Instance.GetDefinition("Json"),
        _ => null
    };

    /// <summary>
    /// Each call builds a new strategy instance, so no two views share one; any other type, such as
    /// "Json", gets no folding.
    /// </summary>
    public IFoldingStrategy? GetFoldingStrategy(string fileType) => fileType switch
    {
        "YScript" => new YScriptFoldingStrategy(),
        "Markdown" => new MarkdownFoldingStrategy(),
        "Xml" => new XmlFoldingStrategyAdapter(),
        _ => null
    };
}
