using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MyanReadDictionary;

/// <summary>
/// Numbers kept across starts, such as the window's size and place. The file is read on every
/// call: it is small and asked only when the window opens or hides.
/// </summary>
internal static class Settings
{
    private static string FilePath => Path.Combine(Log.Folder, "settings.json");

    public static int GetInt(string key, int fallback)
        => Read().TryGetValue(key, out int value) ? value : fallback;

    public static void SetInt(string key, int value)
    {
        var values = Read();
        values[key] = value;
        Directory.CreateDirectory(Log.Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
    }

    private static Dictionary<string, int> Read()
        => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(FilePath)) ?? new()
            : new();
}
