using Markdig;

namespace YScript.YEditor.ViewModels.Documents;

/// <summary>
/// Transforme du Markdown en HTML de prévisualisation complète (feuille de style intégrée pour suivre
/// le thème clair/sombre du système).
/// </summary>
internal static class MarkdownHtmlRenderer
{
    /// <summary>
    /// Built once and shared by every render; the pipeline is reused across calls. Raw HTML in the
    /// source (a package's documentation comes from its source) is shown as text.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline =
        new MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml().Build();

    /// <summary>
    /// Wraps the Markdown body in a complete page whose embedded style sheet defines colours as CSS
    /// variables, with a dark set chosen through prefers-color-scheme, so the preview follows the
    /// system theme without reloading.
    /// </summary>
    public static string RenderPage(string markdownSource)
    {
        string body = Markdown.ToHtml(markdownSource, Pipeline);
        // The body is inserted after the style block; tables are made block-level with
        // horizontal scrolling and images are capped at the page width so wide content does not
        // widen the page beyond its 46em column.
        return "<!doctype html>\r\n<html lang=\"fr\">\r\n<head>\r\n<meta charset=\"utf-8\">\r\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n<style>\r\n    :root {\r\n        color-scheme: light dark;\r\n        --fg: #1f2328; --bg: #ffffff; --muted: #6e7781;\r\n        --border: #d0d7de; --code-bg: #f6f8fa; --link: #0969da;\r\n    }\r\n    @media (prefers-color-scheme: dark) {\r\n        :root {\r\n            --fg: #e6edf3; --bg: #0d1117; --muted: #8d96a0;\r\n            --border: #30363d; --code-bg: #161b22; --link: #4493f8;\r\n        }\r\n    }\r\n    html, body { background: var(--bg); }\r\n    body {\r\n        color: var(--fg);\r\n        font-family: -apple-system, \"Segoe UI\", Helvetica, Arial, sans-serif;\r\n        font-size: 15px; line-height: 1.6;\r\n        max-width: 46em; margin: 1.5rem auto; padding: 0 1.5rem 3rem;\r\n    }\r\n    h1, h2, h3, h4, h5, h6 { font-weight: 600; line-height: 1.25; margin: 1.4em 0 0.6em; }\r\n    h1 { font-size: 1.9em; border-bottom: 1px solid var(--border); padding-bottom: 0.3em; }\r\n    h2 { font-size: 1.5em; border-bottom: 1px solid var(--border); padding-bottom: 0.25em; }\r\n    h3 { font-size: 1.25em; }\r\n    h4 { font-size: 1.1em; }\r\n    p, ul, ol, blockquote, table, pre { margin: 0.8em 0; }\r\n    ul, ol { padding-left: 1.8em; }\r\n    li + li { margin-top: 0.2em; }\r\n    a { color: var(--link); }\r\n    blockquote {\r\n        margin-left: 0; padding: 0 1em; color: var(--muted);\r\n        border-left: 0.25em solid var(--border);\r\n    }\r\n    code {\r\n        font-family: Consolas, \"Cascadia Code\", \"Courier New\", monospace;\r\n        font-size: 0.88em; background: var(--code-bg);\r\n        padding: 0.15em 0.4em; border-radius: 4px;\r\n    }\r\n    pre {\r\n        background: var(--code-bg); border: 1px solid var(--border);\r\n        border-radius: 6px; padding: 0.9em 1em; overflow-x: auto;\r\n    }\r\n    pre code { background: none; padding: 0; border-radius: 0; }\r\n    table { border-collapse: collapse; width: 100%; display: block; overflow-x: auto; }\r\n    th, td { border: 1px solid var(--border); padding: 0.4em 0.8em; text-align: left; }\r\n    th { background: var(--code-bg); }\r\n    img { max-width: 100%; }\r\n    hr { border: none; border-top: 1px solid var(--border); margin: 1.6em 0; }\r\n</style>\r\n</head>\r\n<body>\r\n" + body + "\r\n</body>\r\n</html>";
    }
}
