using System;
using System.Linq;
using ICSharpCode.AvalonEdit.Document;
using YScript.Dotnet;
using YScript.YEditor.EditorScriptBinding;
using YScript.YEditor.Documents;
using YScript.YEditor.Services;

namespace YScript.YEditor.ViewModels.Documents
{
    /// <summary>
    /// Texte brut — le cas générique. Possède le <see cref="TextDocument"/> et toute la logique textuelle : recherche, lecture / écriture,
    /// sélection, passage à une ligne. Un format plus spécialisé (XML, …) dérive de cette classe et ajoute la sienne.
    /// <para>
    /// <c>SelectionRange</c>, <c>TextPosition</c> et <c>ITextDocument</c> viennent de <c>YScript.YEditor.EditorScriptBinding</c> et non pas de
    /// <c>YEditor.Services</c>, pour qu'une clause <c>using</c> dans un script suffise à les exposer.
    /// </para>
    /// </summary>
    [MetaAsType(typeof(ITextDocument))]
    public class TextDocumentViewModel : DocumentViewModel, ITextDocument
    {
        private SyntaxCheckStatus _syntaxStatus;
        private string? _lastFindText;
        private bool _lastMatchCase;
        private bool _lastWholeWord;
        private bool _lastUseRegex;

        /// <summary>Le dernier état connu de la syntaxe du document.</summary>
        public SyntaxCheckStatus SyntaxStatus { get => _syntaxStatus; protected set => SetProperty(ref _syntaxStatus, value); }

        /// <summary>
        /// Scripts read the document through this member as its full current text.
        /// </summary>
        string ITextDocument.Source => Document.Text;

        /// <summary>Lit la sélection courante, répondant par l'éditeur (il en a la trace à jour) ; null tant qu'aucune vue ne l'a branché</summary>
        public Func<(int Start, int Length)>? GetSelectionCallback { get; set; }
        /// <summary>Pose la sélection courante, répondant par l'éditeur ; null tant qu'aucune vue ne l'a branché</summary>
        public Action<int, int>? SetSelectionCallback { get; set; }

        /// <summary>Fait défiler une ligne à l'écran, répondant par l'éditeur ; null tant qu'aucune vue ne l'a branché</summary>
        public Action<int>? GotoLineCallback { get; set; }

        /// <summary>Position du caret, répondant par l'éditeur ; null tant qu'aucune vue ne l'a branché</summary>
        public Func<int>? GetCaretOffsetCallback { get; set; }

        /// <summary>Transmet à l'éditeur de texte une commande de l'entrée « Édition » de la barre de menus ; null tant qu'aucune vue ne l'a branchée</summary>
        public Action<EditAction>? EditActionCallback { get; set; }

        /// <summary>Le document Avalon.</summary>
        public TextDocument Document { get; } = new TextDocument();

        /// <summary>
        /// Every text change, programmatic ones included, goes through Document_TextChanged and
        /// marks the tab dirty.
        /// </summary>
        public TextDocumentViewModel(IFileService fileService, IDialogService dialogService)
            : base(fileService, dialogService)
            => Document.TextChanged += Document_TextChanged;

        /// <summary>Texte modifié dans l'éditeur : l'onglet prend l'état dirty</summary>
        private void Document_TextChanged(object? sender, EventArgs e)
        {
            IsDirty = true;
            // This runs after IsDirty is set, so an override sees the document already dirty.
            OnDocumentTextChanged();
        }

        /// <summary>Hook d'extension, appelé quand le texte du document change : pour un format qui doit réagir à chaque modification,
        /// surchargé là plutôt qu'en s'abonnant en plus à <see cref="TextDocument.TextChanged"/>.</summary>
        protected virtual void OnDocumentTextChanged()
        {
        }

        /// <summary>Charge le contenu du fichier <c>fileName</c></summary>
        protected override void Load(string fileName)
        {
            Document.Text = FileService.ReadTextFile(fileName);
            Document.UndoStack.ClearAll(); // changer le texte programmé est inscrit dans la pile : le clearer ici épargne de la marquer dans l'état chargé
        }

        /// <inheritdoc />
        public override void OpenAsNew(string fileType, string title, string? initialContent = null)
        {
            base.OpenAsNew(fileType, title, initialContent);
            // Setting Text raises TextChanged and so sets IsDirty, which the reset below undoes.
            Document.Text = initialContent ?? string.Empty;
            // Without this, Undo could take a new document back to empty.
            Document.UndoStack.ClearAll();
            IsDirty = false; // le contenu initial n'est pas une modification de l'utilisateur
        }

        /// <summary>Enregistre le contenu dans le fichier <c>fileName</c> — l'implémentation par défaut, un format plus spécialisé peut la surcharger</summary>
        protected override bool SaveFile(string fileName)
        {
            FileService.WriteFile(Document.Text, fileName);
            return true;
        }

        /// <summary>Annule la dernière saisie dans la pile d'annulation du document</summary>
        public override bool Undo()
        {
            // Returns false instead of calling Undo on an empty stack, so a script can test for
            // it.
            if (!Document.UndoStack.CanUndo) return false;
            Document.UndoStack.Undo();
            return true;
        }

        /// <summary>Répète la dernière saisie annulée dans la pile d'annulation du document</summary>
        public override bool Redo()
        {
            if (!Document.UndoStack.CanRedo) return false;
            Document.UndoStack.Redo();
            return true;
        }

        /// <summary>Lit la sélection courante, répondant par l'éditeur (il en a la trace à jour).</summary>
        public override SelectionRange GetSelection()
        {
            // With no view attached, this gives an empty selection at offset 0.
            var (start, length) = GetSelectionCallback?.Invoke() ?? (0, 0);
            return new SelectionRange(start, length);
        }

        /// <summary>Pose la sélection courante, répondant par l'éditeur.</summary>
        public override void SetSelection(int start, int length) => SetSelectionCallback?.Invoke(start, length);

        /// <summary>Fait défiler l'éditeur pour montrer le début d'une ligne, répondant par la vue</summary>
        public override void GotoLine(int line) => GotoLineCallback?.Invoke(line);

        /// <summary>Traduit un numéro de ligne en position comptée depuis le début du document, -1 hors du document.</summary>
        public override int GetLinePosition(int line)
            => line < 1 || line > Document.LineCount ? -1 : Document.GetLineByNumber(line).Offset;

        /// <summary>Cherche l'occurrence suivante du texte dans le document, la sélectionne et renvoie l'intervalle trouvé — null sans correspondance.
        /// <c>text</c> vide reprend la dernière recherche enregistrée et ses réglages.
        /// </summary>
        public override SelectionRange? Find(string? text = null, bool matchCase = false, bool wholeWord = false, bool useRegex = false)
            => FindCore(text, matchCase, wholeWord, useRegex, forward: true);

        /// <summary>Variante vers l'arrière de <see cref="Find"/>.</summary>
        public override SelectionRange? FindBack(string? text = null, bool matchCase = false, bool wholeWord = false, bool useRegex = false)
            => FindCore(text, matchCase, wholeWord, useRegex, forward: false);

        /// <summary>
        /// Le code commun des deux points d'entrée de recherche : Find va vers l'avant, FindBack vers l'arrière, en repartant
        /// au début (ou à la fin) du document au-delà de la dernière occurrence. <c>text</c> vide reprend la dernière recherche — et ses réglages — ;
        /// sans aucune enregistrée, il n'y a rien à chercher (null).
        /// </summary>
        private SelectionRange? FindCore(string? text, bool matchCase, bool wholeWord, bool useRegex, bool forward)
        {
            // Null and empty both mean "repeat". The flags passed in are then ignored in favour of
            // the stored ones.
            if (string.IsNullOrEmpty(text))
            {
                if (_lastFindText is null) return null;
                text = _lastFindText;
                matchCase = _lastMatchCase;
                wholeWord = _lastWholeWord;
                useRegex = _lastUseRegex;
            }
            else
            {
                // These are stored before searching, so a search with no match still becomes the
                // one that is repeated.
                _lastFindText = text;
                _lastMatchCase = matchCase;
                _lastWholeWord = wholeWord;
                _lastUseRegex = useRegex;
            }

            // The whole text is searched on every call, and the choice below treats the matches as
            // ordered by Index.
            var matches = TextSearch.FindAllMatches(Document.Text, text, matchCase, wholeWord, useRegex);
            if (matches.Count == 0) return null;

            var (selStart, selLength) = GetSelectionCallback?.Invoke() ?? (0, 0);
            // Forward search starts after the selection end, so repeating it skips the match
            // already selected: a selection at 10 of length 3 looks from 13. With no selection, a
            // match starting exactly at the selection start is taken. Backward search takes the
            // last match before the selection start. When nothing is left in either direction, it
            // wraps to the first or the last match.
            var match = forward
                ? (matches.FirstOrDefault(m => m.Index >= (selLength > 0 ? selStart + selLength : selStart)) ?? matches[0])
                : (matches.LastOrDefault(m => m.Index < selStart) ?? matches[matches.Count - 1]);
            // Without a view nothing is selected but the range is still returned, and the next
            // search starts again from offset 0.
            SetSelection(match.Index, match.Length);
            return new SelectionRange(match.Index, match.Length);
        }

        /// <summary>Texte sélectionné répondant par l'éditeur ; vide s'il n'y a aucune sélection.</summary>
        public override string GetSelectedText()
        {
            var (start, length) = GetSelectionCallback?.Invoke() ?? (0, 0);
            // A length of 0 returns empty without reading the document.
            return length <= 0 ? string.Empty : Document.GetText(start, length);
        }

        /// <summary>Remplace la sélection par le texte et laisse le curseur à la fin du remplacement.</summary>
        public override void ReplaceSelectedText(string text)
        {
            var (start, length) = GetSelectionCallback?.Invoke() ?? (0, 0);
            // With no selection this is an insertion at the selection start, or at offset 0 when
            // there is no view.
            Document.Replace(start, length, text);
            // The caret goes after the new text: start 5 with "abc" puts it at 8.
            SetSelection(start + text.Length, 0);
        }

        /// <summary>Place <c>text</c> au curseur et met le curseur juste après.</summary>
        public override void InsertText(string text)
        {
            // Without a view the text goes to the start of the document.
            var offset = GetCaretOffsetCallback?.Invoke() ?? 0;
            Document.Insert(offset, text);
            SetSelection(offset + text.Length, 0);
        }

        /// <inheritdoc />
        public override void Cut() => EditActionCallback?.Invoke(EditAction.Cut);

        /// <inheritdoc />
        public override void Copy() => EditActionCallback?.Invoke(EditAction.Copy);

        /// <inheritdoc />
        public override void Paste() => EditActionCallback?.Invoke(EditAction.Paste);

        /// <inheritdoc />
        public override void Delete() => EditActionCallback?.Invoke(EditAction.Delete);

        /// <inheritdoc />
        public override void SelectAll() => EditActionCallback?.Invoke(EditAction.SelectAll);

        /// <summary>Tout le texte du document.</summary>
        public override string GetText() => Document.Text;

        /// <summary>Remplace tout le texte du document.</summary>
        public override void SetText(string text) => Document.Text = text;

        /// <summary>Nombre de lignes du document.</summary>
        public override int GetLineCount() => Document.LineCount;

        /// <summary>Longueur en caractères du document.</summary>
        public override int GetLength() => Document.TextLength;

        /// <summary>Position ligne/colonne d'un offset en caractères — null hors du document.</summary>
        public override TextPosition? GetPosition(int offset)
        {
            // An offset equal to TextLength is accepted, as the position after the last character.
            if (offset < 0 || offset > Document.TextLength)
                return null;
            var location = Document.GetLocation(offset);
            return new TextPosition(location.Line, location.Column);
        }
    }
}
