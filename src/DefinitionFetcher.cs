using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MyanReadDictionary;

/// <summary>
/// Asks the online dictionary (the Free Dictionary API's entries, in English) for a word that
/// the local one lacks. The HttpClient's BaseAddress says where that dictionary is.
/// </summary>
internal sealed class DefinitionFetcher
{
    internal abstract record Result
    {
        internal sealed record Found(DictEntry Entry) : Result;
        internal sealed record NotFound : Result;
        internal sealed record Failed : Result;
    }

    // The parts of the answer's JSON that the entry shows.
    private sealed record ApiEntry(string Word, string? Phonetic, List<ApiMeaning> Meanings);
    private sealed record ApiMeaning(string PartOfSpeech, List<ApiDefinition> Definitions);
    private sealed record ApiDefinition(string Definition);

    private readonly HttpClient _http;

    public DefinitionFetcher(HttpClient http) => _http = http;

    /// <summary>
    /// Never throws: the window awaits this and then checks its own token, so a cancelled or
    /// failed request comes back as a result that is not Found.
    /// </summary>
    public async Task<Result> FetchAsync(string word, CancellationToken token)
    {
        try
        {
            using var response = await _http.GetAsync("api/v2/entries/en/" + Uri.EscapeDataString(word), token);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new Result.NotFound();
            response.EnsureSuccessStatusCode();
            var entries = await response.Content.ReadFromJsonAsync<List<ApiEntry>>(token);
            if (entries == null || entries.Count == 0)
                return new Result.NotFound();
            return new Result.Found(new DictEntry(entries[0].Word, Html(entries)));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return new Result.Failed();
        }
        catch (Exception ex)
        {
            Log.Write($"define: \"{word}\" failed: {ex.Message}");
            return new Result.Failed();
        }
    }

    // The headword, its phonetic where the answer has one, then each meaning's part of speech and
    // definitions, all of it escaped: the answer is another site's text.
    private static string Html(List<ApiEntry> entries)
    {
        string? phonetic = entries.Select(e => e.Phonetic).FirstOrDefault(p => !string.IsNullOrEmpty(p));
        var lines = entries.SelectMany(e => e.Meanings).Select(m =>
            $"<i>{DefinitionStyle.Escape(m.PartOfSpeech)}</i>" +
            string.Concat(m.Definitions.Select(d => "<br>• " + DefinitionStyle.Escape(d.Definition))));
        if (phonetic != null)
            lines = lines.Prepend(DefinitionStyle.Escape(phonetic));
        return DefinitionStyle.Message(entries[0].Word, string.Join("<br>", lines));
    }
}
