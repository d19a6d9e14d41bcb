using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Folding;
using Microsoft.Extensions.DependencyInjection;
using YScript.YEditor.AvalonEditor;
using YScript.YEditor.Debugging;
using YScript.YEditor.Services;
using YScript.YEditor.ViewModels.Documents;

namespace YScript.YEditor.Documents;

/// <summary>
/// The view of a text document: an AvalonEdit editor on the view model's document, which the view
/// model drives through its callbacks; highlighting and folding follow the file type.
/// </summary>
public partial class TextDocumentView : UserControl
{
    /// <summary>
    /// Folds are recomputed on this tick instead of on every edit. The timer runs only while a
    /// folding manager exists and the view is loaded.
    /// </summary>
    private readonly DispatcherTimer _foldingTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private TextDocumentViewModel? _viewModel;
    private FoldingManager? _foldingManager;
    private IFoldingStrategy? _foldingStrategy;
    private BreakpointMargin? _breakpointMargin;

    public TextDocumentView()
    {
        InitializeComponent();
        // The find and replace panel searches in this view's editor.
        findReplacePanel.Editor = textEditor;
        _foldingTimer.Tick += (_, _) => UpdateFoldings();
        // A DataContext that is not a TextDocumentViewModel detaches the previous one and leaves
        // the editor's current document in place.
        DataContextChanged += (_, e) => Attach(e.NewValue as TextDocumentViewModel);
        Unloaded += (_, _) => _foldingTimer.Stop();
        Loaded += (_, _) =>
        {
            // Restarts the timer that Unloaded stopped, but only when folding is active.
            if (_foldingManager != null)
            {
                _foldingTimer.Start();
            }
        };
    }

    private static IServiceProvider Services => App.Current.Services;

    private void Attach(TextDocumentViewModel? viewModel)
    {
        if (_viewModel != null)
        {
            // Unsubscribed so that changes in the previous view model no longer reach this view.
            _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        _viewModel = viewModel;
        if (viewModel is null)
        {
            return;
        }

        textEditor.Document = viewModel.Document;
        // These assignments replace any callbacks set earlier on the view model, so it drives the
        // view it was attached to most recently.
        viewModel.GetSelectionCallback = () => (textEditor.SelectionStart, textEditor.SelectionLength);
        viewModel.SetSelectionCallback = (start, length) =>
        {
            textEditor.Select(start, length);
            // Selecting does not scroll, so the offset is converted to a line and column and
            // brought into view.
            var location = textEditor.Document.GetLocation(start);
            textEditor.ScrollTo(location.Line, location.Column);
        };
        viewModel.GotoLineCallback = GotoLine;
        viewModel.GetCaretOffsetCallback = () => textEditor.CaretOffset;
        viewModel.EditActionCallback = DoEditAction;
        viewModel.PropertyChanged += ViewModel_PropertyChanged;

        // The syntax bar is shown only for syntax-checked documents.
        syntaxBar.Visibility = viewModel is SyntaxCheckedDocumentViewModel ? Visibility.Visible : Visibility.Collapsed;
        ApplyFileType(viewModel.FileType);
        if (viewModel is ScriptDocumentViewModel)
        {
            // One margin per view, created for the first script and reused. Contains keeps it from
            // being inserted twice when the DataContext changes again, and index 0 places it
            // leftmost.
            _breakpointMargin ??= new BreakpointMargin(Services.GetRequiredService<BreakpointService>(),
                Services.GetRequiredService<DapClientSession>());
            _breakpointMargin.FilePath = viewModel.FileName;
            if (!textEditor.TextArea.LeftMargins.Contains(_breakpointMargin))
            {
                textEditor.TextArea.LeftMargins.Insert(0, _breakpointMargin);
            }
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TextDocumentViewModel.FileType))
        {
            ApplyFileType(_viewModel?.FileType);
        }
        else if (e.PropertyName == nameof(TextDocumentViewModel.FileName) && _breakpointMargin != null)
        {
            // The margin's file path follows the document's FileName.
            _breakpointMargin.FilePath = _viewModel?.FileName;
        }
    }

    private void ApplyFileType(string? fileType)
    {
        var avalonEditService = Services.GetRequiredService<IAvalonEditService>();
        // An unknown type gets null highlighting, which shows plain text.
        textEditor.SyntaxHighlighting = fileType is null ? null : avalonEditService.GetHighlighting(fileType);

        // The old folds and timer are removed before a new strategy is chosen, so a type without
        // folding leaves none behind.
        _foldingTimer.Stop();
        if (_foldingManager != null)
        {
            FoldingManager.Uninstall(_foldingManager);
            _foldingManager = null;
        }

        _foldingStrategy = fileType is null ? null : avalonEditService.GetFoldingStrategy(fileType);
        if (_foldingStrategy != null)
        {
            _foldingManager = FoldingManager.Install(textEditor.TextArea);
            // Folds are computed once at once, so they appear without waiting for the first tick.
            UpdateFoldings();
            _foldingTimer.Start();
        }
    }

    private void UpdateFoldings()
    {
        if (_foldingManager != null && _foldingStrategy != null)
        {
            _foldingStrategy.UpdateFoldings(_foldingManager, textEditor.Document);
        }
    }

    /// <summary>Selects the line (from 1) and scrolls to it.</summary>
    private void GotoLine(int line)
    {
        // Out-of-range numbers are ignored; in a 100-line document, 0 and 101 do nothing.
        if (line < 1 || line > textEditor.Document.LineCount)
        {
            return;
        }

        var documentLine = textEditor.Document.GetLineByNumber(line);
        // DocumentLine.Length excludes the line break, so only the line's text is selected.
        textEditor.Select(documentLine.Offset, documentLine.Length);
        textEditor.ScrollToLine(line);
        textEditor.Focus();
    }

    private void DoEditAction(EditAction action)
    {
        switch (action)
        {
            case EditAction.Cut:
                textEditor.Cut();
                break;
            case EditAction.Copy:
                textEditor.Copy();
                break;
            case EditAction.Paste:
                textEditor.Paste();
                break;
            case EditAction.Delete:
                textEditor.Delete();
                break;
            case EditAction.SelectAll:
                textEditor.SelectAll();
                break;
        }
    }

    private async void GoToLine_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var dialogService = Services.GetRequiredService<IDialogService>();
        var answer = await dialogService.AskInputAsync("Atteindre la ligne",
            $"Numéro de ligne (1 - {textEditor.Document.LineCount}) :");
        // An unparsable or empty answer, such as "abc", does nothing; a numeric one goes to the
        // view model.
        if (int.TryParse(answer, out var line))
        {
            _viewModel?.GotoLine(line);
        }
    }

    private void Find_Executed(object sender, ExecutedRoutedEventArgs e) => findReplacePanel.ShowFind();

    private void Replace_Executed(object sender, ExecutedRoutedEventArgs e) => findReplacePanel.ShowReplace();

    private void FindNext_Executed(object sender, ExecutedRoutedEventArgs e) => findReplacePanel.JumpToNext();

    private void FindPrevious_Executed(object sender, ExecutedRoutedEventArgs e) => findReplacePanel.JumpToPrevious();

    /// <summary>
    /// Script-only commands are disabled on every other kind of document.
    /// </summary>
    private void ScriptCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) =>
        e.CanExecute = _viewModel is ScriptDocumentViewModel;

    /// <summary>F9: a breakpoint at the caret line of a saved script.</summary>
    private void ToggleBreakpoint_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // A script without a FileName gets no breakpoint; the caret line counts from 1.
        if (_viewModel is ScriptDocumentViewModel { FileName: { } fileName })
        {
            Services.GetRequiredService<BreakpointService>().Toggle(fileName, textEditor.TextArea.Caret.Line);
        }
    }

    /// <summary>F8: the script in the decompiler panel.</summary>
    private void Decompile_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (_viewModel is ScriptDocumentViewModel script)
        {
            script.DecompileCommand.Execute(null);
        }
    }
}
