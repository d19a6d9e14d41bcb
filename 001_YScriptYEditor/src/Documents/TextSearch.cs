using System.Text.RegularExpressions;

namespace YScript.YEditor.Documents;

/// <summary>Recherche de texte commune au panneau Rechercher/Remplacer et aux documents.</summary>
public static class TextSearch
{
    /// <summary>
    /// Every match of <paramref name="search"/> in <paramref name="text"/>, ordered by index: the
    /// search is literal unless <paramref name="useRegex"/>; an empty search, a null text or a bad
    /// regular expression gives no match.
    /// </summary>
    public static List<Match> FindAllMatches(string? text, string? search, bool matchCase, bool wholeWord, bool useRegex)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(search))
        {
            return new List<Match>();
        }

        var pattern = useRegex ? search : Regex.Escape(search);
        if (wholeWord)
        {
            pattern = $@"(?<!\w)(?:{pattern})(?!\w)";
        }

        try
        {
            var options = matchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
            return Regex.Matches(text, pattern, options | RegexOptions.CultureInvariant)
                .Where(match => match.Length > 0)
                .ToList();
        }
        catch (ArgumentException)
        {
            return new List<Match>();
        }
    }
}
