/*
 * These tests open the sample dictionary.db copied beside the tests, as the program opens it, and
 * check suggestions, lookups, Normalize, failures on open and the escaping in page HTML.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MyanReadDictionary;

public class DictionaryStoreTests
{
    // The shipped sample, opened as the program opens it, beside the program.
    private readonly DictionaryStore _store = new(Path.Combine(AppContext.BaseDirectory, "dictionary.db"));

    [Fact]
    public void TypingShowsSuggestionsAndTheWordsEntry()
    {
        // Rows come in stripword order, and the limit of 60 leaves all four.
        Assert.Equal(new[] { "apple", "application", "apply", "appoint" },
                     _store.Suggestions("app", 60).Select(s => s.Word));
        // A limit of 2 keeps only the first two rows of that same order.
        Assert.Equal(new[] { "apple", "application" }, _store.Suggestions("app", 2).Select(s => s.Word));

        // Normalize turns "Book" into "book", and the entry's page holds both the Burmese
        // definition and the headword as its title.
        var entries = _store.Lookup(DictionaryStore.Normalize("Book")!);
        Assert.Equal("book", Assert.Single(entries).Word);
        Assert.Contains("စာအုပ်", entries[0].DefinitionHtml);
        Assert.Contains("book", entries[0].DefinitionHtml);
    }

    [Fact]
    public void PunctuationAndPhrasesAreReachedFromTheList()
    {
        // Strip turns "o'c" into "oc", which is a prefix of the stripword "oclock".
        Assert.Equal("o'clock", Assert.Single(_store.Suggestions("o'c", 60)).Word);
        // The space survives Strip, so "ice " only matches stripwords that carry on with a second
        // word.
        Assert.Equal("ice cream", Assert.Single(_store.Suggestions("ice ", 60)).Word);
        Assert.Equal("well-known", Assert.Single(_store.Lookup("well-known")).Word);
    }

    [Fact]
    public void PickedRowShowsEveryEntryOfItsStripword()
    {
        var row = Assert.Single(_store.Suggestions("polish", 60));
        var entries = _store.EntriesForStripword(row.Stripword);
        // SQLite orders capitals before lower case, so "Polish" comes first and is also the
        // headword that MIN(word) gives the row.
        Assert.Equal(new[] { "Polish", "polish" }, entries.Select(e => e.Word));
        // The window selects the row of the first entry's headword.
        Assert.Equal(row.Word, _store.Lookup("polish")[0].Word);
    }

    [Theory]
    [InlineData("ice cream", null)]
    [InlineData("စာအုပ်", null)]
    [InlineData("", null)]
    [InlineData("'", null)]
    [InlineData(" Σ ", "σ")]
    [InlineData("O’Clock", "o'clock")]
    public void NormalizeKeepsOnlyOneDictionaryWord(string typed, string? expected)
        => Assert.Equal(expected, DictionaryStore.Normalize(typed));

    [Fact]
    public void MissingOrBrokenDatabaseFailsWhenOpened()
    {
        // A file that does not exist cannot be opened read-only, so Open throws.
        Assert.Throws<SqliteException>(() => new DictionaryStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")));
        string broken = Path.GetTempFileName();
        // Text that is not a database gets past Open, and then the constructor's first query
        // throws.
        File.WriteAllText(broken, "not a database, but long enough to be read as one's header");
        Assert.Throws<SqliteException>(() => new DictionaryStore(broken));
    }

    [Fact]
    public void MessageEscapesItsTitleAndNotItsNote()
    {
        // The title is escaped, while the note's HTML passes through as given.
        string page = DefinitionStyle.Message("<b>&", "a<br>b");
        Assert.Contains("&lt;b&gt;&amp;", page);
        Assert.Contains("a<br>b", page);
    }
}
