/*
 * Runs a find-and-replace bar for the AvalonEdit editor assigned to Editor. Every search passes
 * the whole document text and the three toggle options to TextSearch.FindAllMatches. The result is
 * stored in _matches and rebuilt on every query edit, option click and action, which keeps the
 * count label current. FindNext and FindPrevious choose a match relative to the selection or caret
 * and wrap around at either end. Both replace paths search again first, so their offsets fit the
 * current text. Navigation and replacement return early while Editor is null.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;

namespace YScript.YEditor.Documents;

public partial class FindReplacePanel : UserControl
{
    public TextEditor? Editor { get; set; }

    /// <summary>
    /// Holds the matches from the last UpdateMatches call. Their offsets go stale once the document
    /// is edited, which is why each action recomputes the list before using it.
    /// </summary>
    private List<Match> _matches = new();

    private bool MatchCase => matchCaseToggle.IsChecked == true;
    private bool WholeWord => wholeWordToggle.IsChecked == true;
    private bool UseRegex => useRegexToggle.IsChecked == true;

    public FindReplacePanel()
    {
        InitializeComponent();
    }

    public void ShowFind()
    {
        expandToggle.IsChecked = false;
        replaceRow.Visibility = Visibility.Collapsed;
        Show();
    }

    public void ShowReplace()
    {
        expandToggle.IsChecked = true;
        replaceRow.Visibility = Visibility.Visible;
        Show();
    }

    private void Show()
    {
        Visibility = Visibility.Visible;

        // Pre-fills the query with the current selection, so selecting a word and opening the
        // panel searches for that word.
        if (Editor is { SelectionLength: > 0 })
        {
            searchBox.Text = Editor.SelectedText;
        }

        searchBox.Focus();
        searchBox.SelectAll();
        // This explicit call is needed because TextChanged fires only when the text actually
        // changes, and the document may have been edited since the last count.
        UpdateMatches();
    }

    public void JumpToNext()
    {
        JumpTo(FindNext);
    }

    public void JumpToPrevious()
    {
        JumpTo(FindPrevious);
    }

    private void JumpTo(Action findAction)
    {
        // With an empty query, next/previous opens the find bar instead of searching.
        if (string.IsNullOrEmpty(searchBox.Text))
        {
            ShowFind();
            return;
        }

        Visibility = Visibility.Visible;
        findAction();
        Editor?.Focus();
    }

    public void HidePanel()
    {
        Visibility = Visibility.Collapsed;
        Editor?.Focus();
    }

    private void FindReplacePanel_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Forwards Ctrl+Z and Ctrl+Y to the editor's undo stack while focus is inside the panel.
        // Marking the event handled stops the focused text box from running its own undo. Only an
        // exact Ctrl modifier qualifies, so Ctrl+Shift+Z passes through.
        if (Editor is null || Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }

        if (e.Key == Key.Z && Editor.CanUndo)
        {
            Editor.Undo();
            e.Handled = true;
        }
        else if (e.Key == Key.Y && Editor.CanRedo)
        {
            Editor.Redo();
            e.Handled = true;
        }
    }

    private void ExpandToggle_Click(object sender, RoutedEventArgs e)
    {
        replaceRow.Visibility = expandToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Option_Click(object sender, RoutedEventArgs e)
    {
        UpdateMatches();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateMatches();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                FindPrevious();
            }
            else
            {
                FindNext();
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            HidePanel();
            e.Handled = true;
        }
    }

    private void ReplaceBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ReplaceCurrent();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            HidePanel();
            e.Handled = true;
        }
    }

    private void FindNext_Click(object sender, RoutedEventArgs e) => FindNext();

    private void FindPrevious_Click(object sender, RoutedEventArgs e) => FindPrevious();

    private void ReplaceCurrent_Click(object sender, RoutedEventArgs e) => ReplaceCurrent();

    private void ReplaceAll_Click(object sender, RoutedEventArgs e) => ReplaceAll();

    private void Close_Click(object sender, RoutedEventArgs e) => HidePanel();

    private void UpdateMatches()
    {
        _matches = FindAllMatches();
        // The empty-query arm is tested first and clears the label whatever the count is. For
        // example, 3 matches shows "3 résultats".
        matchCountText.Text = _matches.Count switch
        {
            _ when string.IsNullOrEmpty(searchBox.Text) => string.Empty,
            0 => "Aucun résultat",
            1 => "1 résultat",
            var n => $"{n} résultats"
        };
    }

    private List<Match> FindAllMatches()
    {
        return TextSearch.FindAllMatches(Editor?.Document?.Text, searchBox.Text, MatchCase, WholeWord, UseRegex);
    }

    public void FindNext()
    {
        UpdateMatches();
        if (Editor is null || _matches.Count == 0)
        {
            return;
        }

        // The search starts after the selection, so the currently selected match is skipped; with
        // no selection it starts at the caret. Example: a selection at 10 with length 4 gives from
        // = 14. The first match at index 14 or later is chosen, or the first match overall if
        // there is none.
        var from = Editor.SelectionLength > 0 ? Editor.SelectionStart + Editor.SelectionLength : Editor.CaretOffset;
        var match = _matches.FirstOrDefault(m => m.Index >= from) ?? _matches[0];
        Select(match);
    }

    public void FindPrevious()
    {
        UpdateMatches();
        if (Editor is null || _matches.Count == 0)
        {
            return;
        }

        // Takes the last match that starts before the selection start, and wraps to the final
        // match when none does.
        var match = _matches.LastOrDefault(m => m.Index < Editor.SelectionStart) ?? _matches[^1];
        Select(match);
    }

    private void Select(Match match)
    {
        if (Editor is null)
        {
            return;
        }

        Editor.Select(match.Index, match.Length);
        // ScrollTo needs a line and column, so the match offset is converted through the document.
        var location = Editor.Document.GetLocation(match.Index);
        Editor.ScrollTo(location.Line, location.Column);
    }

    public void ReplaceCurrent()
    {
        if (Editor?.Document is null)
        {
            return;
        }

        UpdateMatches();
        // Replaces only when the selection covers a match exactly. Otherwise nothing is replaced,
        // and FindNext merely selects the next match, so the first press usually just selects.
        var current = _matches.FirstOrDefault(m => m.Index == Editor.SelectionStart && m.Length == Editor.SelectionLength);
        if (current is not null)
        {
            // In regex mode Match.Result expands substitutions such as $1 in the replacement text;
            // otherwise the text is inserted literally.
            var replacement = UseRegex ? current.Result(replaceBox.Text) : replaceBox.Text;
            Editor.Document.Replace(current.Index, current.Length, replacement);
            // Placing the caret after the inserted text makes the following FindNext search from
            // there. This keeps replacement text that itself matches from being found again at
            // once.
            Editor.CaretOffset = current.Index + replacement.Length;
        }

        FindNext();
    }

    public void ReplaceAll()
    {
        if (Editor?.Document is null)
        {
            return;
        }

        var matches = FindAllMatches();
        if (matches.Count == 0)
        {
            return;
        }

        // RunUpdate batches the change notifications, and the undo group makes the whole
        // replacement a single undo step.
        using (Editor.Document.RunUpdate())
        {
            Editor.Document.UndoStack.StartUndoGroup();
            try
            {
                // Going backwards keeps the earlier offsets valid, because each replacement shifts
                // only the text after it. Example: with matches at 5 and 20, replacing a
                // 3-character match at 5 with 6 characters first would move the second match to
                // 23.
                for (var i = matches.Count - 1; i >= 0; i--)
                {
                    var match = matches[i];
                    var replacement = UseRegex ? match.Result(replaceBox.Text) : replaceBox.Text;
                    Editor.Document.Replace(match.Index, match.Length, replacement);
                }
            }
            finally
            {
                Editor.Document.UndoStack.EndUndoGroup();
            }
        }

        UpdateMatches();
    }
}
