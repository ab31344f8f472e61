using System.IO;
using System.Text.RegularExpressions;

namespace MyanReadDictionary;

/// <summary>Words the reader found missing, queued one a line for a later version of the dictionary.</summary>
internal sealed class MissReporter
{
    private static readonly Regex Reportable = new("^[a-z]+$");

    /// <summary>Queues a word of a–z only; anything else is refused with false.</summary>
    public bool Record(string word)
    {
        if (!Reportable.IsMatch(word))
            return false;
        Directory.CreateDirectory(Log.Folder);
        File.AppendAllText(Path.Combine(Log.Folder, "reports.txt"), word + "\n");
        return true;
    }
}
