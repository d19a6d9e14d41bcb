using System;
using System.Xml.Linq;
using YScript.YEditor.Documents;

namespace YScript.YEditor.Models;

/// <summary>
/// Structure permettant de définir un type de document ouvert par YEditor
/// </summary>
public class FileTypeDefinition
{
    /// <summary>
    /// Définition d'un type de document
    /// </summary>
    /// <param name="name">Nom du type de document</param>
    /// <param name="title">Titre du type de document</param>
    /// <param name="extensions">Extensions possibles</param>
    /// <param name="documentType">Composant chargé de l'affichage du document</param>
    public FileTypeDefinition(string name, string title, string extensions, Type documentType)
    {
        // Title falls back to the name when no title is given, so it is never null for a non-null
        // name.
        Name = name;
        Title = title ?? name;
        // Extensions is stored as one string exactly as passed; this class does not split or check
        // it.
        Extensions = extensions;
        // The type of the component that displays this kind of document; nothing here checks that
        // it is a view type.
        DocumentType = documentType;
    }

    /// <summary>
    /// Retourne le nom du type de document
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Retourne le titre du type de document
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// Retourne ou définit la description du type de document
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Retourne ou définit le raccourci clavier permettant d'ouvrir le type de document
    /// </summary>
    public string? Shortcut { get; set; }

    /// <summary>
    /// Retourne la liste des extensions de fichier prise en charge
    /// </summary>
    public string? Extensions { get; }

    /// <summary>
    /// Type représentant le document
    /// </summary>
    public Type DocumentType { get; }
}
