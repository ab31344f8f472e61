using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace MyanReadDictionary;

/// <summary>
/// The local English–Burmese dictionary, a SQLite file with one table of entries. Each entry is
/// kept under its stripword, the headword without case and punctuation, so entries that differ
/// only in those ("Polish", "polish") share one row of the list.
/// </summary>
internal sealed class DictionaryStore
{
    internal sealed record Suggestion(string Word, string Stripword);

    // One dictionary word: English or Greek letters, with an apostrophe or hyphen inside it.
    private static readonly Regex OneWord = new(@"^[a-zα-ω]+(?:['-][a-zα-ω]+)*$");

    private readonly SqliteConnection _connection;

    public DictionaryStore(string path)
    {
        _connection = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }.ToString());
        _connection.Open();
        // SQLite reads the file only when first asked, so a broken file would otherwise fail at
        // the first keystroke instead of here, where the window is told there is no dictionary.
        Query("SELECT word, definition FROM entries LIMIT 1", reader => reader.GetString(0));
    }

    /// <summary>The rows the list shows for a prefix as the window's PrefixKey makes it.</summary>
    public List<Suggestion> Suggestions(string prefix, int limit)
        => Query("SELECT MIN(word), stripword FROM entries WHERE substr(stripword, 1, length($prefix)) = $prefix " +
                 "GROUP BY stripword ORDER BY stripword LIMIT $limit",
                 reader => new Suggestion(reader.GetString(0), reader.GetString(1)),
                 ("$prefix", Strip(prefix)), ("$limit", limit));

    /// <summary>The entries of a word as Normalize returns it.</summary>
    public List<DictEntry> Lookup(string word) => EntriesForStripword(Strip(word));

    // Ordered by word, as MIN(word) picks a row's headword, so the first entry is the row's own.
    public List<DictEntry> EntriesForStripword(string stripword)
        => Query("SELECT word, definition FROM entries WHERE stripword = $stripword ORDER BY word, id",
                 reader => new DictEntry(reader.GetString(0),
                     DefinitionStyle.Message(reader.GetString(0), DefinitionStyle.Escape(reader.GetString(1)))),
                 ("$stripword", stripword));

    /// <summary>
    /// The lookup form of text that is one dictionary word, made as the window's PrefixKey makes
    /// a prefix; null for anything else, such as two words or Burmese text.
    /// </summary>
    public static string? Normalize(string text)
    {
        string key = text.Normalize(NormalizationForm.FormKC).ToLowerInvariant().Replace('’', '\'').Trim();
        return OneWord.IsMatch(key) ? key : null;
    }

    // Spaces stay, so that a phrase's words stay apart and "ice " reaches "ice cream" alone.
    private static string Strip(string text)
        => new(text.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray());

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object Value)[] parameters)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
            rows.Add(read(reader));
        return rows;
    }
}
