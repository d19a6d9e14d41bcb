/*
 * Keeps HtmlOutput as a rendered HTML preview of the Markdown text, regenerating it after edits,
 * after loading and after creating a new document. Each trigger goes through StartGenerateHtml,
 * which cancels the pending wait and starts a new one, so a burst of edits yields one render once
 * typing pauses. GenerateHtml renders off the calling thread and uses the _generating flag and the
 * _generationRequested counter so that two renders never overlap.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Markdig;
using YScript.YEditor.Services;

namespace YScript.YEditor.ViewModels.Documents;

public partial class MarkdownDocumentViewModel : TextDocumentViewModel
{
    private bool _generating;
    /// <summary>
    /// Counts requests refused while a render was running. Any value above zero triggers one rerun:
    /// three refused requests still give a single extra pass, because that pass reads the latest
    /// text.
    /// </summary>
    private int _generationRequested;
    private CancellationTokenSource? _generateCancellationSource;

    [ObservableProperty]
    private string _htmlOutput = string.Empty;

    public MarkdownDocumentViewModel(IFileService fileService, IDialogService dialogService)
        : base(fileService, dialogService)
    {
    }

    protected override void OnDocumentTextChanged()
    {
        // Edits at 0, 200 and 400 ms each cancel the previous wait, so only one render starts, at
        // about 900 ms.
        StartGenerateHtml(TimeSpan.FromMilliseconds(500));
    }

    protected override void Load(string fileName)
    {
        base.Load(fileName);
        StartGenerateHtml(TimeSpan.Zero);
    }

    /// <summary>Crée un document Markdown vierge (nouveau fichier) et génère sa prévisualisation.</summary>
    public override void OpenAsNew(string fileType, string title, string? initialContent = null)
    {
        base.OpenAsNew(fileType, title, initialContent);
        StartGenerateHtml(TimeSpan.Zero);
    }

    private async Task GenerateHtml()
    {
        if (this._generating)
        {
            this._generationRequested++;
            return;
        }

        this._generating = true;
        this._generationRequested = 0;
        try
        {
            // The text is read here, before Task.Run, so the background renderer works on this
            // string rather than on the document.
            string source = this.Document.Text;
            (string? html, Exception? error) = await Task.Run(() =>
            {
                string? result = null;
                Exception? failure = null;
                try
                {
                    result = MarkdownHtmlRenderer.RenderPage(source);
                }
                catch (Exception exception)
                {
                    failure = exception;
                }

                return (result, failure);
            });

            // A failed render replaces the preview with the innermost exception's message.
            this.HtmlOutput = html ?? $"Echec de la génération : {error?.GetBaseException().Message}";
        }
        finally
        {
            this._generating = false;
        }

        if (this._generationRequested > 0)
        {
            await this.GenerateHtml();
        }
    }

    private async Task WaitAndGenerateHtml(TimeSpan delay, CancellationToken cancellation)
    {
        try
        {
            await Task.Delay(delay, cancellation);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (cancellation.IsCancellationRequested)
        {
            return;
        }

        await this.GenerateHtml();
    }

    private async void StartGenerateHtml(TimeSpan delay)
    {
        this._generateCancellationSource?.Cancel();
        this._generateCancellationSource = new CancellationTokenSource();
        await this.WaitAndGenerateHtml(delay, this._generateCancellationSource.Token);
    }
}
