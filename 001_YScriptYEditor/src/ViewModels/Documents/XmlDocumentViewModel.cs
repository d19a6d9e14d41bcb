using System.IO;
using System.Xml;
using YScript.YEditor.Services;

namespace YScript.YEditor.ViewModels.Documents
{
    /// <summary>
    /// XML — seule la bonne formation est vérifiée, par un <c>XmlReader</c>.
    /// </summary>
    public class XmlDocumentViewModel : SyntaxCheckedDocumentViewModel
    {
        public XmlDocumentViewModel(IFileService fileService, IDialogService dialogService) : base(fileService, dialogService)
        {
        }

        /// <summary>Bien formé : <c>null</c> ; sinon le message et la position de l'erreur — <c>Line</c> et <c>Column</c> en base 1.</summary>
        protected override SyntaxCheckError? Validate(string source, string name)
        {
            try
            {
                // The default settings of XmlReader.Create prohibit DTDs, so a document with a
                // DOCTYPE is reported as an error.
                using var reader = XmlReader.Create(new StringReader(source));
                while (reader.Read())
                {
                    // lue en entier : on ne s'arrête qu'à l'erreur de bonne formation, éventuellement au bout du document
                }
                // An empty source has no root element and throws, so it is never reported as
                // well-formed.
                return null;
            }
            catch (XmlException ex)
            {
                // Both values are 0 when the exception carries no position.
                return new SyntaxCheckError(ex.Message, new YScript.YEditor.EditorScriptBinding.TextPosition(ex.LineNumber, ex.LinePosition));
            }
        }
    }
}
