using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Windows;
using Forms = System.Windows.Forms;

namespace MyanReadDictionary;

/// <summary>
/// The start: opens the dictionary, builds the search window and keeps a tray icon for as long as
/// the program runs. Closing the window only hides it, so the program ends by Quit alone.
/// </summary>
internal partial class App : Application
{
    private Forms.NotifyIcon? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DictionaryStore? store = null;
        try
        {
            store = new DictionaryStore(Path.Combine(AppContext.BaseDirectory, "dictionary.db"));
        }
        catch (Exception ex)
        {
            // The window shows its "can't open, see the log" page for a null store.
            Log.Write("start: dictionary can't be opened: " + ex.Message);
        }

        var definitions = new DefinitionFetcher(new HttpClient { BaseAddress = new Uri("https://api.dictionaryapi.dev/") });
        var window = new SearchWindow(store!, new MissReporter(), definitions, new LookupPanel());

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Quit", null, (_, _) =>
        {
            _tray?.Dispose();
            window.CloseForGood();
            Shutdown();
        });
        _tray = new Forms.NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "myanRead Dictionary",
            ContextMenuStrip = menu,
            Visible = true,
        };
        // The right button opens the menu; only the left one toggles the window.
        _tray.MouseClick += (_, args) =>
        {
            if (args.Button == Forms.MouseButtons.Left)
                window.Toggle();
        };

        window.Present();
    }
}
