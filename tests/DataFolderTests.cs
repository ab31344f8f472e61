/*
 * Log.Folder is moved to a fresh temporary folder before any test runs, so the report queue, the
 * settings file and the log, which all build their paths from it, write there. The tests then read
 * those files back to check what each writer put into them.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace MyanReadDictionary;

public class DataFolderTests
{
    // Before any test runs, so that no test writes into the user's own data folder.
    [ModuleInitializer]
    internal static void UseTemporaryFolder()
        => Log.Folder = Path.Combine(Path.GetTempPath(), "MyanReadDictionary.Tests-" + Guid.NewGuid());

    [Fact]
    public void ReportedWordIsQueuedAndRefusedOneIsNot()
    {
        var reporter = new MissReporter();
        Assert.True(reporter.Record("serendipity"));
        // Reportable accepts only a to z, so the Greek letter, the apostrophe and the empty string
        // each fail the match and nothing is written for them.
        Assert.False(reporter.Record("σ"));
        Assert.False(reporter.Record("o'clock"));
        Assert.False(reporter.Record(""));
        // Only the accepted word reaches the queue, ended by its own newline.
        Assert.Equal("serendipity\n", File.ReadAllText(Path.Combine(Log.Folder, "reports.txt")));
    }

    [Fact]
    public void SettingIsReadBackAndAnUnsetKeyGivesTheFallback()
    {
        Settings.SetInt("search.width", 640);
        // A negative value goes through JSON and comes back unchanged.
        Settings.SetInt("search.left", -20);
        Assert.Equal(640, Settings.GetInt("search.width", 0));
        Assert.Equal(-20, Settings.GetInt("search.left", int.MinValue));
        // A key never set gives back the fallback it was called with.
        Assert.Equal(int.MinValue, Settings.GetInt("search.top", int.MinValue));
    }

    [Fact]
    public void LoggedLineLandsInTheLogFile()
    {
        Log.Write("search: \"book\" → 1 entry");
        Assert.Contains("search: \"book\" → 1 entry", File.ReadAllText(Log.FilePath));
    }
}
