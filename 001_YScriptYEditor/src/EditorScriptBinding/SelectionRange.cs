/*
 * Immutable pair of a start offset and a length, as in a text selection.
 */
namespace YScript.YEditor.EditorScriptBinding;

public class SelectionRange(int start, int length)
{
    public int Start { get; } = start;
    public int Length { get; } = length;
}
