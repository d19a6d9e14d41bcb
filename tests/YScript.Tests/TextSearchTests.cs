/*
 * Tests TextSearch.FindAllMatches through a helper that keeps only each match's index. Literal
 * search ignores case by default and takes regex characters as text. Whole-word mode rejects
 * matches inside words, regex mode keeps capture groups, and empty, null or invalid input yields
 * no matches.
 */
using YScript.YEditor.Documents;

namespace YScript.Tests;

/// <summary>The rules of the editor's find and replace.</summary>
public class TextSearchTests
{
	private static List<int> Find(string? text, string? search, bool matchCase = false, bool wholeWord = false, bool useRegex = false) =>
		TextSearch.FindAllMatches(text, search, matchCase, wholeWord, useRegex).Select(m => m.Index).ToList();

	[Fact]
	public void LiteralSearchIgnoresCaseUnlessAsked()
	{
		Assert.Equal([0, 8], Find("Foo bar foo", "foo"));
		Assert.Equal([8], Find("Foo bar foo", "foo", matchCase: true));
	}

	[Fact]
	public void LiteralSearchTakesRegexCharactersAsText()
	{
		Assert.Equal([4], Find("a+b a.b", "a.b"));
		Assert.Equal([0, 4], Find("a.b axb", "a.b", useRegex: true));
	}

	[Fact]
	public void WholeWordSkipsMatchesInsideWords()
	{
		Assert.Equal([0, 14], Find("end endless x end", "end", wholeWord: true));
		// The match at 0 is followed by "c", so only the one at 5 stands as a whole word.
		Assert.Equal([5], Find("a.bc a.b", "a.b", wholeWord: true));
	}

	[Fact]
	public void RegexGroupsStayUsableForReplacement()
	{
		// The three flags turn on matchCase, wholeWord and useRegex. "12" is a whole word with
		// groups "1" and "2", so $2$1 gives "21".
		var match = Assert.Single(TextSearch.FindAllMatches("x = 12", @"(\d)(\d)", true, true, true));

		Assert.Equal("21", match.Result("$2$1"));
	}

	[Fact]
	public void EmptySearchNullTextAndBadRegexGiveNoMatch()
	{
		Assert.Empty(Find("text", ""));
		Assert.Empty(Find(null, "x"));
		Assert.Empty(Find("a(b", "(", useRegex: true));
		// "x*" matches only the empty string in "abc", and such zero-length matches are not
		// returned.
		Assert.Empty(Find("abc", "x*", useRegex: true));
	}
}
