/*
 * Shows the rendered HTML of a MarkdownDocumentViewModel in htmlPreview and keeps it current. When
 * the data context changes, it moves its PropertyChanged subscription from the old view model to
 * the new one and loads the new HTML. It reloads whenever HtmlOutput changes. The document file's
 * folder is passed along with the HTML, and linked markdown files are rendered through
 * ResolveMarkdownLink.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using YScript.YEditor.ViewModels.Documents;

namespace YScript.YEditor.Documents;

public partial class MarkdownDocumentView : UserControl
{
    public MarkdownDocumentView()
    {
        InitializeComponent();

        htmlPreview.MarkdownLinkResolver = ResolveMarkdownLink;

        DataContextChanged += MarkdownDocumentView_DataContextChanged;
    }

    private void MarkdownDocumentView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is MarkdownDocumentViewModel oldViewModel)
        {
            // Unsubscribing stops a replaced view model from still pushing its HTML into this
            // view.
            oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        if (e.NewValue is MarkdownDocumentViewModel viewModel)
        {
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            htmlPreview.LoadString(viewModel.HtmlOutput!, SourceDirectoryOf(viewModel));
        }
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MarkdownDocumentViewModel.HtmlOutput))
        {
            return;
        }

        if (sender is MarkdownDocumentViewModel viewModel)
        {
            htmlPreview.LoadString(viewModel.HtmlOutput!, SourceDirectoryOf(viewModel));
        }
    }

    private static string? SourceDirectoryOf(MarkdownDocumentViewModel vm)
    {
        // Returns null when the view model has no file name.
        return vm.FileName != null ? System.IO.Path.GetDirectoryName(vm.FileName) : null;
    }

    private static string? ResolveMarkdownLink(string filePath)
    {
        // A read or render failure yields null, the same result as a missing file, so no exception
        // leaves the resolver.
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            var markdown = File.ReadAllText(filePath);
            return MarkdownHtmlRenderer.RenderPage(markdown);
        }
        catch
        {
            return null;
        }
    }
}
