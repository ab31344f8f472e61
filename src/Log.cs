using System;
using System.IO;

namespace MyanReadDictionary;

/// <summary>What the program does, a line at a time, in a file the reader can be pointed to.</summary>
internal static class Log
{
    /// <summary>
    /// The program's own data folder, which the settings, the report queue and the browser's data
    /// share with the log; tests point it at a folder of their own.
    /// </summary>
    public static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MyanReadDictionary");

    public static string FilePath => Path.Combine(Folder, "log.txt");

    public static void Write(string line)
    {
        Directory.CreateDirectory(Folder);
        File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
    }
}
