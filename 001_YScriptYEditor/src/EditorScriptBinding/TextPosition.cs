/*
 * Immutable pair of a line and a column, as in a caret location.
 */
namespace YScript.YEditor.EditorScriptBinding;

public class TextPosition(int line, int column)
{
    public int Line { get; } = line;
    public int Column { get; } = column;
}
