using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;

namespace YScript.YEditor.AvalonEditor;

/// <summary>
/// Heading + code-fence folding for Markdown.
/// </summary>
public partial class MarkdownFoldingStrategy : IFoldingStrategy
{
    [GeneratedRegex(@"^(#{1,6})[ \t]+\S")]
    private static partial Regex HeadingRegex();

    [GeneratedRegex(@"^(`{3,}|~{3,})")]
    private static partial Regex FenceRegex();

    public void UpdateFoldings(FoldingManager manager, TextDocument document)
    {
        var foldings = CreateNewFoldings(document);
        manager.UpdateFoldings(foldings, -1);
    }

    public IEnumerable<NewFolding> CreateNewFoldings(TextDocument document)
    {
        var foldings = new List<NewFolding>();

        // ATX headings: a heading folds everything below it, up to the next
        // heading of the same or a higher level.
        var stack = new Stack<(int Level, int HeaderEnd, int LineNumber)>();

        // Open code fences (``` or ~~~): fenced code never counts as
        // headings, nor as the closing fence of any other fence.
        string? openFence = null;
        var fenceStart = -1;

        foreach (var line in document.Lines)
        {
            var lineText = document.GetText(line.Offset, line.Length);

            var fenceMatch = FenceRegex().Match(lineText);
            if (fenceMatch.Success)
            {
                if (openFence is null)
                {
                    // Only the fence character is stored, so a closing fence may have a different
                    // length than the opener.
                    openFence = fenceMatch.Groups[1].Value[..1];
                    fenceStart = line.Offset;
                }
                else if (lineText.TrimStart().StartsWith(openFence[0] == '`' ? "```" : "~~~"))
                {
                    AddFolding(document, foldings, fenceStart, line.EndOffset);
                    openFence = null;
                    fenceStart = -1;
                }

                continue;
            }

            // Lines inside an open fence are never treated as headings.
            if (openFence is not null) continue;

            var match = HeadingRegex().Match(lineText);
            if (!match.Success) continue;
            var level = match.Groups[1].Value.Length;

            // Pops headings of the same or deeper level; for example, a "##" closes an open "###"
            // and an open "##" but leaves a "#" open.
            while (stack.Count > 0 && stack.Peek().Level >= level)
                ClosePendingHeading(document, foldings, stack.Pop(), line.Offset);

            // The fold starts at the end of the heading line, so the heading text stays visible
            // when collapsed.
            stack.Push((level, line.EndOffset, line.LineNumber));
        }

        // Headings still open at end of file fold to the end.
        while (stack.Count > 0)
            ClosePendingHeading(document, foldings, stack.Pop(), document.TextLength);

        // Nested folds are closed inner-first, so they are sorted by start offset before
        // returning.
        foldings.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));
        return foldings;
    }

    // A pending heading's fold end depends on what closes it, and trailing
    // blank lines must stay visible after a collapsed heading.
    private static void ClosePendingHeading(TextDocument document,
        List<NewFolding> foldings, (int Level, int HeaderEnd, int LineNumber) heading,
        int endOffset)
    {
        var end = endOffset;

        if (end > heading.HeaderEnd)
        {
            // Steps back one character so an end offset at the next line's start resolves to the
            // previous line.
            var line = document.GetLineByOffset(Math.Max(heading.HeaderEnd, end - 1));
            // Walks back over empty lines but never past the heading line itself.
            while (line.LineNumber > heading.LineNumber && line.Length == 0)
                line = document.GetLineByNumber(line.LineNumber - 1);
            end = line.EndOffset;
        }

        AddFolding(document, foldings, heading.HeaderEnd, end);
    }

    // Only spans that would actually hide something: empty and same-line
    // spans are skipped.
    private static void AddFolding(TextDocument document,
        List<NewFolding> foldings, int startOffset, int endOffset)
    {
        // An empty or reversed span is dropped before the line comparison.
        if (endOffset <= startOffset) return;
        if (document.GetLineByOffset(startOffset).LineNumber !=
            document.GetLineByOffset(endOffset).LineNumber)
        {
            foldings.Add(new NewFolding(startOffset, endOffset));
        }
    }
}
