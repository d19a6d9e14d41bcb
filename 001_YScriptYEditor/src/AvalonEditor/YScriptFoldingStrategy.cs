using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;

namespace YScript.YEditor.AvalonEditor;

/// <summary>
/// Block folding for Lua-style source: each <c>function</c>/<c>do</c>/<c>then</c>/
/// <c>repeat</c> opens a region closed by its matching <c>end</c>/<c>until</c>.
/// String literals and comments are skipped so keywords inside them don't count.
/// </summary>
public class YScriptFoldingStrategy : IFoldingStrategy
{
    public void UpdateFoldings(FoldingManager manager, TextDocument document)
    {
        var foldings = CreateNewFoldings(document, out var firstErrorOffset);
        manager.UpdateFoldings(foldings, firstErrorOffset);
    }

    public IEnumerable<NewFolding> CreateNewFoldings(TextDocument document, out int firstErrorOffset)
    {
        firstErrorOffset = -1;
        var foldings = new List<NewFolding>();
        // Each entry holds the opener keyword and the offset just past it, which becomes the fold
        // start.
        var stack = new Stack<(string Keyword, int Offset)>();

        var text = document.Text;
        var length = text.Length;

        var i = 0;
        while (i < length)
        {
            var ch = text[i];

            if (ch == '-' && i + 1 < length && text[i + 1] == '-')
            {
                i = SkipComment(text, i);
                continue;
            }

            if (ch is '"' or '\'')
            {
                i = SkipShortString(text, i, ch);
                continue;
            }

            // A plain '[' is consumed one character at a time; only "[[" or "[=...[" start a long
            // string.
            if (ch == '[' && TryReadLongBracketLevel(text, i, out var level))
            {
                i = SkipLongBracket(text, i, level);
                continue;
            }

            if (char.IsLetter(ch) || ch == '_')
            {
                var start = i;
                while (i < length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                    i++;

                var word = text.Substring(start, i - start);
                // An elseif's then goes on with the block its if opened: it takes off the marker
                // the elseif pushed instead of opening a block of its own.
                if (word == "then" && stack.Count > 0 && stack.Peek().Keyword == "elseif")
                {
                    stack.Pop();
                }
                else if (word is "function" or "do" or "then" or "repeat" or "elseif")
                {
                    // Nested openers all push, so a "while ... do" or "if ... then" folds from its
                    // do or then keyword.
                    stack.Push((word, i));
                }
                else if (word == "until" && stack.Count > 0 && stack.Peek().Keyword == "repeat")
                {
                    AddFolding(document, foldings, stack.Pop().Offset, i);
                }
                else if (word == "end" && stack.Count > 0 && stack.Peek().Keyword != "repeat")
                {
                    AddFolding(document, foldings, stack.Pop().Offset, i);
                }

                continue;
            }

            // Everything else in code — including a '[' that doesn't open a
            // long bracket — can never participate in a folding.
            i++;
        }

        foldings.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));
        return foldings;
    }

    private static void AddFolding(TextDocument document, List<NewFolding> foldings,
        int startOffset, int endOffset)
    {
        // Blocks opened and closed on the same line produce no fold.
        if (document.GetLineByOffset(startOffset).LineNumber !=
            document.GetLineByOffset(endOffset).LineNumber)
        {
            foldings.Add(new NewFolding(startOffset, endOffset));
        }
    }

    // Expects text[i] == '-' and text[i + 1] == '-'. Returns the index of the
    // newline ending a line comment, or the index just past the closing
    // bracket of a long comment.
    private static int SkipComment(string text, int i)
    {
        var start = i + 2;

        // "--[[" or "--[=[" starts a long comment, which is skipped like a long string.
        if (start < text.Length && text[start] == '[' &&
            TryReadLongBracketLevel(text, start, out var level))
        {
            return SkipLongBracket(text, start, level);
        }

        while (i < text.Length && text[i] != '\n')
            i++;

        return i;
    }

    // Expects text[i] is an opening quote. Returns the index just past the
    // closing quote, or the terminating newline/end of a malformed string.
    private static int SkipShortString(string text, int i, char quote)
    {
        var start = i;
        i++;
        while (i < text.Length)
        {
            var ch = text[i];
            if (ch == '\\' && i + 1 < text.Length)
            {
                // An escape consumes the next character too, so an escaped quote doesn't end the
                // string.
                i += 2;
                continue;
            }
            if (ch == quote) return i + 1;
            if (ch == '\n') break;
            i++;
        }

        // Always advances at least one character past the quote, so the outer loop can't stall.
        return Math.Max(i, start + 1);
    }

    // Expects text[i] == '[' on a candidate opening long bracket: 0 or more
    // '=' followed by '['.
    private static bool TryReadLongBracketLevel(string text, int i, out int level)
    {
        level = 0;
        var j = i + 1;
        while (j < text.Length && text[j] == '=')
        {
            level++;
            j++;
        }

        return j < text.Length && text[j] == '[';
    }

    // Expects text[i] == '[' and that the bracket at i has the given '='
    // count. Returns the index just past the closing bracket, or the end of
    // text if the string is unterminated.
    private static int SkipLongBracket(string text, int i, int level)
    {
        var closer = "]" + new string('=', level) + "]";
        // Starts searching past the opener; for level 1, "[=[" is 3 characters, so the search
        // begins at i + 3.
        var search = i + 2 + level;
        var found = text.IndexOf(closer, Math.Min(search, text.Length), StringComparison.Ordinal);
        return found < 0 ? text.Length : found + closer.Length;
    }
}
