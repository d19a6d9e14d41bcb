/*
 * Draws the debugger gutter for one file, and toggles breakpoints there when it is clicked. Each
 * visible line gets a gold band where the debug session is stopped and a red dot where a
 * breakpoint is set. The margin repaints when FilePath is set, when the text view's visual lines
 * change, when the breakpoint service reports a change to this file, or when the session's stop
 * state, line or file changes. Nothing is drawn or toggled until both a text view and FilePath
 * exist. File paths are compared ignoring case.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using YScript.YEditor.Debugging;
using YScript.YEditor.Services;

namespace YScript.YEditor.AvalonEditor;

/// <summary>
/// The left-hand gutter: a dot per breakpoint line (click to toggle), and a gold band
/// behind the line execution is stopped on.
/// </summary>
public class BreakpointMargin : AbstractMargin
{
    /// <summary>
    /// The dot has a diameter of 10 and is centred at x = 9, so it fits inside this width.
    /// </summary>
    private const double MarginWidth = 18.0;

    private readonly BreakpointService _breakpoints;
    private readonly DapClientSession _debugSession;
    private string? _filePath;

    public BreakpointMargin(BreakpointService breakpoints, DapClientSession debugSession)
    {
        _breakpoints = breakpoints;
        _debugSession = debugSession;

        _breakpoints.Changed += OnBreakpointsChanged;
        _debugSession.PropertyChanged += OnDebugSessionPropertyChanged;
        Cursor = Cursors.Arrow;
    }

    public string? FilePath
    {
        get => _filePath;
        set
        {
            _filePath = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// A height of 0 lets the editor's layout give the margin its full height.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(MarginWidth, 0.0);

    protected override void OnRender(DrawingContext drawingContext)
    {
        var view = TextView;
        if (view is null || !view.VisualLinesValid || _filePath is null)
            return;

        var width = RenderSize.Width;
        // The transparent fill makes the whole gutter hit-testable, so clicks between dots still
        // reach OnMouseLeftButtonDown.
        drawingContext.DrawRectangle(Brushes.Transparent, null,
            new Rect(0, 0, width, RenderSize.Height));

        foreach (var line in view.VisualLines)
        {
            // A visual line that spans folded or wrapped text is keyed by its first document line,
            // so it gets at most one dot.
            var lineNumber = line.FirstDocumentLine.LineNumber;
            // Positions are measured from the document's top, so the scroll offset is subtracted:
            // a line top of 400 at offset 380 is drawn at y = 20.
            var top = line.GetTextLineVisualYPosition(line.TextLines[0], VisualYPosition.LineTop)
                      - view.VerticalOffset;
            var lineHeight = line.Height;

            if (_debugSession.IsStopped
                && _debugSession.CurrentLine == lineNumber
                && string.Equals(_debugSession.CurrentFile, _filePath, StringComparison.OrdinalIgnoreCase))
            {
                drawingContext.DrawRectangle(Brushes.Gold, null,
                    new Rect(0, top, width, lineHeight));
            }

            if (_breakpoints.HasBreakpoint(_filePath, lineNumber))
            {
                var centerY = top + lineHeight / 2.0;
                drawingContext.DrawEllipse(Brushes.Firebrick, null,
                    new Point(width / 2.0, centerY), 5, 5);
            }
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var view = TextView;
        if (view is null || _filePath is null) return;

        var pos = e.GetPosition(view);
        // This reverses the render mapping, adding the scroll offset back to find the line under
        // the click.
        var line = view.GetVisualLineFromVisualTop(pos.Y + view.VerticalOffset);
        if (line is null) return;

        _breakpoints.Toggle(_filePath, line.FirstDocumentLine.LineNumber);
        e.Handled = true;
    }

    protected override void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
    {
        if (oldTextView is not null)
            oldTextView.VisualLinesChanged -= TextView_VisualLinesChanged;
        // The handler moves from the old view to the new one, so only the current view triggers
        // repaints.
        base.OnTextViewChanged(oldTextView, newTextView);
        if (newTextView is not null)
            newTextView.VisualLinesChanged += TextView_VisualLinesChanged;
        InvalidateVisual();
    }

    private void TextView_VisualLinesChanged(object? sender, EventArgs e) => InvalidateVisual();

    private void OnBreakpointsChanged(string file)
    {
        if (string.Equals(file, _filePath, StringComparison.OrdinalIgnoreCase))
            Dispatcher.BeginInvoke(new Action(InvalidateVisual));
    }

    private void OnDebugSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DapClientSession.IsStopped)
            || e.PropertyName == nameof(DapClientSession.CurrentLine)
            || e.PropertyName == nameof(DapClientSession.CurrentFile))
        {
            InvalidateVisual();
        }
    }
}
