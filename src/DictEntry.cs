namespace MyanReadDictionary;

/// <summary>One dictionary entry: its headword, and the entry as the panel shows it.</summary>
internal sealed record DictEntry(string Word, string DefinitionHtml);
