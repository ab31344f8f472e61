using System.Net;

namespace MyanReadDictionary;

/// <summary>The html that the entry panel is given.</summary>
internal static class DefinitionStyle
{
    public static string Escape(string text) => WebUtility.HtmlEncode(text);

    /// <summary>
    /// A page of a title and a note. The title is escaped, since it is often typed text; the note
    /// is html already, so callers escape their own parts of it.
    /// </summary>
    public static string Message(string title, string note)
        => $"<p><b style=\"font-size:20px\">{Escape(title)}</b></p><p>{note}</p>";
}
