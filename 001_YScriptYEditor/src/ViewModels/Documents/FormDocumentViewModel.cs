using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using YScript.YEditor.EditorScriptBinding;
using YScript.YEditor.Services;

namespace YScript.YEditor.ViewModels.Documents
{
    /// <summary>
    /// Un document édité par un formulaire (au lieu de la seule zone de
    /// texte AvalonEdit). Il conserve l'API de <see cref="DocumentViewModel"/>.
    /// </summary>
    public abstract class FormDocumentViewModel : DocumentViewModel
    {
        /// <summary>
        /// The title is fixed at construction.
        /// </summary>
        protected FormDocumentViewModel(
            IFileService fileService,
            IDialogService dialogService,
            string title) : base(fileService, dialogService)
        {
            Title = title;
        }
    }

    /// <summary>
    /// Un document JSON dont le texte est validé par System.Text.Json ; une
    /// erreur de syntaxe est signalée avec sa position lorsqu'elle est connue.
    /// </summary>
    public class JsonDocumentViewModel(IFileService fileService, IDialogService dialogService) : SyntaxCheckedDocumentViewModel(fileService, dialogService)
    {
        protected override SyntaxCheckError? Validate(string source, string name)
        {
            try
            {
                // Only whether parsing succeeds matters. The parsed document is disposed
                // immediately.
                using var _ = JsonDocument.Parse(source);
                return null;
            }
            catch (JsonException ex)
            {
                // JsonException positions are zero-based and may be null. A failure at the first
                // byte of the third line gives (2, 0), which becomes (3, 1). The column counts
                // UTF-8 bytes, not characters.
                TextPosition? position = ex.LineNumber is { } line
                    && ex.BytePositionInLine is { } column
                    ? new((int)line + 1, (int)column + 1)
                    : null;
                return new SyntaxCheckError(ex.Message, position);
            }
        }
    }
}
