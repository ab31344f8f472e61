using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace MyanReadDictionary;

/// <summary>
/// The dictionary itself: a small window you can keep open, type in, and hide
/// — like a search box, not a lookup that takes over your screen.
/// </summary>
internal partial class SearchWindow : Window
{
    const string SpeechKey = "search";

    private readonly DictionaryStore _store;
    private readonly MissReporter _reporter;
    private readonly DefinitionFetcher _definitions;
    private readonly LookupPanel _panel;   // only for its shared browser environment
    private readonly Speaker _speaker = new();

    private string? _reportableWord;

    // Set while the results list is being filled by code rather than by the
    // reader, so the SelectionChanged handler can tell the two apart.
    private bool _selectingByCode;

    // Set by CloseForGood, so OnClosing lets the window really close instead
    // of hiding it.
    private bool _quitting;
    private bool _webStarted;
    private bool _pageReady;

    // Coalesces bursts (typing, arrow keys) into one log line.
    private readonly DispatcherTimer _logTimer;
    private string? _pendingLine;

    // Waits out a pause in typing before asking the dictionary online for a
    // word it did not find.
    private readonly DispatcherTimer _defineTimer;
    private string? _defineWord;
    private CancellationTokenSource? _defineCancel;

    // The entry panel lives inside a WebView2. The script below replaces the
    // innerHTML of the page's body div with each entry, turns a double-clicked
    // selection into a lookup of its own, and lets Esc reach the window even
    // while the browser holds the keyboard.
    const string PageHtml = @"<!doctype html>
<html>
<head>
<meta charset=""utf-8"">
<style>
  :root { color-scheme: light dark; }
  html, body { margin: 0; }
  html { height: 100%; }
  /* min-height, not height: html does not scroll itself, so body's
     overflow is handed to the viewport, and a body pinned to one viewport
     tall keeps its bottom padding at the first screen's end — a long entry's
     last lines sat under the panel's fixed button bar even scrolled to the
     bottom. Growing with the content puts the padding after the last line.
     border-box: the padding would otherwise overflow the 100% by its own
     size, and a scrollbar shows for an entry that fits. */
  body {
    min-height: 100%;
    box-sizing: border-box;
    font-family: ""Segoe UI"", ""Myanmar Text"", sans-serif;
    font-size: 15px; line-height: 1.55;
    background: #ffffff; color: #1a1a1a;
    overflow-y: auto;
  }
  @media (prefers-color-scheme: dark) {
    body { background: #202124; color: #e8eaed; }
  }
  p { margin: 0 0 10px 0; }
  .sep { color: #888; }
  a { color: #4a7dff; }
  sup { font-size: 11px; color: #888; }
  :root { color-scheme: light; }
  body { padding: 14px 18px; background: #ffffff; color: #1a1a1a; }
</style>
</head>
<body>
<div id=""body""></div>
<script>
  var bodyEl = document.getElementById('body');
  window.sarphatSetBody = function (html) {
    bodyEl.innerHTML = html;
    window.scrollTo(0, 0);
  };
  function post(msg) { try { window.chrome.webview.postMessage(msg); } catch (e) {} }

  // The double click has already selected the whole word, so the selection
  // it leaves behind IS the word.
  document.addEventListener('dblclick', function () {
    var word = String(window.getSelection()).trim();
    if (word) post('lookup:' + word);
  });
  // Keys pressed in here never reach WPF; Esc should still clear and close.
  document.addEventListener('keydown', function (e) {
    if (e.key === 'Escape') post('escape');
  });
</script>
</body>
</html>";

    public SearchWindow(DictionaryStore store, MissReporter reporter,
                        DefinitionFetcher definitions, LookupPanel panel)
    {
        InitializeComponent();
        _store = store;
        _reporter = reporter;
        _definitions = definitions;
        _panel = panel;

        // 800 ms of quiet before a scheduled line is written; Schedule restarts the timer, so a
        // burst of typing leaves only the last line.
        _logTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        _logTimer.Tick += (_, _) => LogNow();

        _defineTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        _defineTimer.Tick += (_, _) => DefineOnlineAsync();

        _speaker.OnChange = () => Dispatcher.BeginInvoke(UpdateSpeakButton);
        _speaker.OnNotice = notice => Dispatcher.BeginInvoke(() => Say(notice));

        // Preview, so Esc is caught on the way in, before the focused control
        // can handle it.
        PreviewKeyDown += OnWindowKeyDown;
        RestoreGeometry();
        ShowWelcome();
    }

    /// <summary>Bring the window to the front with the cursor in its word box.</summary>
    public void Present()
    {
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        Field.Focus();
        Keyboard.Focus(Field);
        Field.SelectAll();

        _ = EnsureWebAsync();

        // Logs whether activation and keyboard focus took hold.
        var appliedFocus = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        appliedFocus.Tick += (_, _) =>
        {
            appliedFocus.Stop();
            Log.Write($"search: open (active={IsActive}, field={Field.IsKeyboardFocused})");
        };
        appliedFocus.Start();
    }

    /// <summary>
    /// Toggle hides only when the window is both visible and active; a visible window behind others
    /// is brought forward instead.
    /// </summary>
    public void Toggle()
    {
        if (IsVisible && IsActive)
            HideWindow();
        else
            Present();
    }

    /// <summary>
    /// Hide instead of closing — the window and the browser inside it stay
    /// alive, so the next open is instant.
    /// </summary>
    private void HideWindow()
    {
        if (!IsVisible)
            return;
        // The pending log line is flushed before hiding, since the timer might otherwise fire much
        // later or not at all.
        LogNow();
        _speaker.Stop();
        SaveGeometry();
        Hide();
    }

    public void CloseForGood()
    {
        _quitting = true;
        SaveGeometry();
        _speaker.Dispose();
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing from the title bar only hides, keeping the browser alive; CloseForGood sets
        // _quitting first so the real close goes through.
        if (!_quitting)
        {
            e.Cancel = true;
            HideWindow();
            return;
        }
        base.OnClosing(e);
    }

    // ---- Typing and choosing --------------------------------------------

    private void OnFieldChanged(object sender, TextChangedEventArgs e)
    {
        Placeholder.Visibility = Field.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Update();
    }

    private void OnFieldKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                MoveSelection(-1);
                e.Handled = true;
                break;
            case Key.Down:
                MoveSelection(+1);
                e.Handled = true;
                break;
            case Key.Enter:
                // Enter picks the first row only while a missing word is shown, so the reader can
                // fall back to the nearest match; with an entry already found it just flushes the
                // log.
                if (WordList.SelectedIndex < 0 && _suggestions.Count > 0 && _reportableWord != null)
                    Select(0);
                LogNow();
                e.Handled = true;
                break;
        }
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        Escape();
        e.Handled = true;
    }

    /// <summary>
    /// Esc empties the box first, and only closes once it is empty — one key
    /// to take back typing, a second to go.
    /// </summary>
    private void Escape()
    {
        if (Field.Text.Length == 0)
        {
            HideWindow();
            return;
        }
        // Clearing the text fires OnFieldChanged, which resets the list and shows the welcome
        // page.
        Field.Text = "";
        Field.Focus();
    }

    // ---- Search -----------------------------------------------------------

    private void Update()
    {
        string typed = Field.Text;
        if (_store == null)
        {
            ShowBody(DefinitionStyle.Message("myanRead Dictionary",
                $"အဘိဓာန်ကို ဖွင့်လို့ မရပါ — {DefinitionStyle.Escape(Log.FilePath)} ကို ကြည့်ပါ။"));
            return;
        }

        string prefix = PrefixKey(typed);
        // Whatever the previous word's online search is still doing is now
        // stale even if this one is also on its way there.
        CancelDefine();

        if (prefix.Length == 0)
        {
            SetSuggestions(new());
            ShowWelcome();
            return;
        }

        try
        {
            SetSuggestions(_store.Suggestions(prefix, 60));
            string? word = DictionaryStore.Normalize(typed);

            if (word == null)
            {
                SelectNothing();
                ShowNote(typed, _suggestions.Count == 0
                    ? "English စကားလုံး တစ်လုံးချင်း ရိုက်ရှာပါ။"
                    : "ဘယ်ဘက်က စာရင်းထဲက ရွေးပါ။");
                return;
            }

            var found = _store.Lookup(word);
            if (found.Count > 0)
            {
                // Selecting the headword's row goes through SelectRowFor so the SelectionChanged
                // it raises does not render the entries a second time.
                SelectRowFor(found[0].Word);
                ShowEntries(found);
                Schedule($"search: \"{word}\" → {found.Count} entr{(found.Count == 1 ? "y" : "ies")}");
            }
            else
            {
                // Not an error: the list already shows what the dictionary
                // does have that is close, and the entry can still come from
                // the web below.
                SelectNothing();
                ShowMissing(word, searching: true);
                Schedule($"search: \"{word}\" → not found, {_suggestions.Count} suggestions");
                // _defineWord is what the timer's tick reads, so it must be set before Start;
                // restarting the timer on each keystroke means only a pause of 1200 ms reaches the
                // web.
                _defineWord = word;
                _defineTimer.Start();
            }
        }
        catch (Exception ex)
        {
            Log.Write("search: query failed: " + ex.Message);
            ShowNote(typed, "အဘိဓာန် ဖွင့်လို့ မရပါ — log ကို ကြည့်ပါ။");
        }
    }

    private void CancelDefine()
    {
        _defineTimer.Stop();
        _defineWord = null;
        _defineCancel?.Cancel();
        _defineCancel = null;
    }

    /// <summary>
    /// Asks the web for a word the local dictionary did not have and, if it
    /// has it, shows the entry.
    /// </summary>
    private async Task DefineOnlineAsync()
    {
        _defineTimer.Stop();
        string? word = _defineWord;
        if (word == null) return;

        // Typed on since the pause began — this is not what the panel shows
        // any longer, and must not overwrite what will be.
        if (_shownWord != word || _reportableWord != word)
            return;

        var cancel = new CancellationTokenSource();
        _defineCancel = cancel;
        var result = await _definitions.FetchAsync(word, cancel.Token);
        // A cancelled fetch returns without touching _defineCancel, because CancelDefine has
        // already replaced or cleared it for the newer word.
        if (cancel.IsCancellationRequested)
            return;
        // Only clear the field if it still holds this fetch's source; a later fetch may have
        // stored its own there during the await.
        if (ReferenceEquals(_defineCancel, cancel))
            _defineCancel = null;

        // The await does not stop the window being used: typing that changed
        // what the box holds meanwhile means this answer is for words long
        // past, and showing it would be wrong by now.
        if (_shownWord != word || _reportableWord != word)
            return;

        switch (result)
        {
            case DefinitionFetcher.Result.Found found:
                ShowEntries(new() { found.Entry });
                break;
            default:
                ShowMissing(word);
                break;
        }
    }

    /// <summary>
    /// The key the suggestion list is looked up by: compatibility-normalised,
    /// lower case, a curly apostrophe made straight, and leading space dropped.
    /// </summary>
    private static string PrefixKey(string text)
        => text.Normalize(NormalizationForm.FormKC).ToLowerInvariant().Replace('’', '\'').TrimStart();

    /// <summary>Double click in a definition: look that word up.</summary>
    private void Follow(string word)
    {
        // Selections that are not a single dictionary word are ignored, so double-clicking Burmese
        // text does nothing.
        if (DictionaryStore.Normalize(word) == null)
            return;
        Log.Write($"search: double-click \"{word}\"");
        Field.Text = word;
        Field.Focus();
        Field.SelectAll();
    }

    // ---- The result list ------------------------------------------------

    // The rows the list shows, in the same order.
    private List<DictionaryStore.Suggestion> _suggestions = new();

    // Assigned by code, so the SelectionChanged it raises is ignored by the
    // handler below.
    private void SetSuggestions(List<DictionaryStore.Suggestion> rows)
    {
        // The flag must be set before ItemsSource changes, since replacing the items clears the
        // selection and raises SelectionChanged synchronously.
        _selectingByCode = true;
        try
        {
            _suggestions = rows;
            WordList.ItemsSource = rows.Select(r => r.Word).ToList();
        }
        finally
        {
            _selectingByCode = false;
        }
    }

    /// <summary>
    /// A reader's pick — by arrow keys or by click; code putting the
    /// selection back is filtered out through _selectingByCode.
    /// </summary>
    private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_selectingByCode || _store == null) return;
        int row = WordList.SelectedIndex;
        if (row < 0 || row >= _suggestions.Count) return;

        try
        {
            ShowEntries(_store.EntriesForStripword(_suggestions[row].Stripword));
        }
        catch (Exception ex)
        {
            Log.Write("search: row lookup failed: " + ex.Message);
        }
    }

    private void MoveSelection(int step)
    {
        if (_suggestions.Count == 0) return;
        int current = WordList.SelectedIndex;
        int next = current < 0
            ? (step > 0 ? 0 : _suggestions.Count - 1)
            : Math.Clamp(current + step, 0, _suggestions.Count - 1);
        Select(next);
    }

    private void Select(int row)
    {
        // This selection is not flagged, so SelectionChanged renders the chosen row; arrow keys
        // and Enter rely on that.
        WordList.SelectedIndex = row;
        // ScrollIntoView to the item itself rather than by index.
        WordList.ScrollIntoView(WordList.SelectedItem);
    }

    private void SelectRowFor(string headword)
    {
        _selectingByCode = true;
        try
        {
            int row = _suggestions.FindIndex(s =>
                string.Equals(s.Word, headword, StringComparison.OrdinalIgnoreCase));
            WordList.SelectedIndex = row;
            if (row >= 0)
                WordList.ScrollIntoView(WordList.SelectedItem);
        }
        finally
        {
            _selectingByCode = false;
        }
    }

    /// <summary>
    /// Clearing the selection raises SelectionChanged with index -1; the flag keeps that from
    /// counting as a reader's pick.
    /// </summary>
    private void SelectNothing()
    {
        _selectingByCode = true;
        WordList.SelectedIndex = -1;
        _selectingByCode = false;
    }

    // ---- The entry panel -------------------------------------------------

    /// <summary>
    /// Entry panel state — what Speak and Report act on, and what the
    /// asynchronous finishes check they are still about.
    /// </summary>
    string _shownWord = "";
    string _bodyHtml = "";

    /// <summary>Shows the found entries, one after another with a separator.</summary>
    private void ShowEntries(List<DictEntry> entries)
    {
        if (entries.Count == 0)
            return;

        // The first entry's headword becomes what Speak says, even when several entries are joined
        // below it.
        _shownWord = entries[0].Word;
        // Clearing this hides Report and also makes any in-flight online lookup for the old word
        // discard its answer.
        _reportableWord = null;
        ReportButton.Visibility = Visibility.Collapsed;
        SpeakButton.Visibility = Visibility.Visible;
        Say("");

        ShowBody(string.Join("<p class=\"sep\">— — —</p>",
                             entries.Select(e => e.DefinitionHtml)));
    }

    /// <summary>
    /// Not an error — a real gap in the data, with the way to fix it a click
    /// away rather than somewhere else to go.
    /// </summary>
    private void ShowMissing(string word, bool searching = false)
    {
        _shownWord = word;
        _reportableWord = word;
        SpeakButton.Visibility = Visibility.Visible;
        ReportButton.Visibility = Visibility.Visible;
        ReportButton.IsEnabled = true;
        ReportButton.Content = "Report ပို့ရန်";
        Say("");

        string related = _suggestions.Count == 0
            ? ""
            : "<p style=\"color:#888\">ဘယ်ဘက်က စာရင်းထဲမှာ ဆင်တူ စကားလုံးတွေ ရှိပါတယ်။</p>";
        string note = searching
            ? "အဘိဓာန်ထဲ မရှိသေးပါ — အွန်လိုင်းမှ ရှာနေသည်…"
            : "အဘိဓာန်ထဲ မတွေ့ပါ။";
        ShowBody(DefinitionStyle.Message(word, note) + related +
                 "<p style=\"color:#888;font-size:12px\">အဘိဓာန်မှာ ထည့်စေချင်ရင် အောက်က “Report ပို့ရန်” ကို နှိပ်ပါ — စာလုံးပေါင်း မှန်မမှန် အရင် စစ်ပေးပါ။</p>");
    }

    private void ShowNote(string title, string note)
    {
        _shownWord = "";
        _reportableWord = null;
        SpeakButton.Visibility = Visibility.Collapsed;
        ReportButton.Visibility = Visibility.Collapsed;
        Say("");
        ShowBody(DefinitionStyle.Message(title, note));
    }

    private void ShowWelcome() => ShowNote("myanRead Dictionary",
        "English စကားလုံး ရိုက်ပြီး ရှာပါ — σ လို ဂရိအက္ခရာလည်း ရပါတယ်။" +
        "<br><span style=\"color:#888;font-size:12px\">↑ ↓ နဲ့ စာရင်းထဲ ရွှေ့၊ Esc နဲ့ ဖျက်/ပိတ်။</span>");

    // ---- The definition panel (WebView2) ---------------------------------

    private void ShowBody(string html)
    {
        // Any speech is stopped on every body change, so audio never outlives the text it belongs
        // to.
        _speaker.Stop();
        _bodyHtml = html;
        _ = RenderAsync();
    }

    private void Say(string text)
    {
        Status.Text = text;
    }

    /// <summary>
    /// The browser the panel renders into, loaded once with nothing in it —
    /// its setup outlives any one page put there, so every word after the
    /// first appears without rebuilding anything.
    /// </summary>
    private async Task EnsureWebAsync()
    {
        // The flag is set before the first await so a second Present while the browser is still
        // starting does not start it twice; after a failure it stays set and the panel stays
        // blank.
        if (_webStarted) return;
        _webStarted = true;

        try
        {
            var environment = await _panel.WebEnvironmentAsync();
            await Web.EnsureCoreWebView2Async(environment);

            Web.CoreWebView2.WebMessageReceived += OnWebMessage;
            // ShowBody before the page loads only stores _bodyHtml; this render after navigation
            // shows the latest one, so nothing queued before load is lost, only superseded.
            Web.CoreWebView2.NavigationCompleted += async (_, _) =>
            {
                _pageReady = true;
                await RenderAsync();
            };
            // Navigation happens once; every later entry is swapped in by script, so the page and
            // its handlers persist.
            Web.CoreWebView2.NavigateToString(PageHtml);
        }
        catch (Exception ex)
        {
            Log.Write("search: webview failed: " + ex.Message);
        }
    }

    private async Task RenderAsync()
    {
        if (!_pageReady)
            return; // the page itself is not in the frame yet; the
                    // NavigationCompleted above finds this html again
        try
        {
            // JSON string escaping is valid JavaScript string syntax, so the
            // html travels untouched even when it contains quotes and backticks.
            await Web.ExecuteScriptAsync("sarphatSetBody(" + JsonSerializer.Serialize(_bodyHtml) + ")");
        }
        catch (Exception ex)
        {
            Log.Write("search: render failed: " + ex.Message);
        }
    }

    /// <summary>A word double-clicked inside a definition, or Esc pressed there.</summary>
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? message = e.TryGetWebMessageAsString();
        if (message is null)
            return;

        // The "lookup:" prefix is stripped by length, so a selected word that itself contains a
        // colon arrives whole.
        if (message.StartsWith("lookup:", StringComparison.Ordinal))
            Follow(message["lookup:".Length..]);
        else if (message == "escape")
            Escape();
    }

    // ---- Report -----------------------------------------------------------

    private void OnReport(object sender, RoutedEventArgs e)
    {
        string? word = _reportableWord;
        if (word is null)
            return;

        // Record decides what may be queued; a refusal leaves the button enabled so a corrected
        // spelling can still be reported.
        bool queued = _reporter.Record(word);
        Log.Write($"search: report \"{word}\" → {(queued ? "queued" : "refused")}");

        if (queued)
        {
            ReportButton.Content = "Report ပို့ပြီးပါပြီ";
            ReportButton.IsEnabled = false;
            Say("ကျေးဇူးပါ — နောက် version မှာ ထည့်ပေးပါမယ်။");
        }
        else
        {
            Say("English အက္ခရာ (a–z) ချည်းပဲ report ပို့လို့ ရပါတယ်။");
        }
    }

    // ---- Speak ------------------------------------------------------------

    private void OnSpeak(object sender, RoutedEventArgs e)
    {
        if (_shownWord.Length == 0)
            return;
        // A second press on the same word pauses or resumes rather than starting over; another
        // owner's speech under a different key is replaced.
        if (_speaker.IsActive(SpeechKey))
            _speaker.TogglePause();
        else
            _speaker.Speak(_shownWord, SpeechKey, Speaker.Profile.Word);
    }

    private void UpdateSpeakButton()
    {
        // Speech started by another window shows here as stopped, so this button only reflects its
        // own SpeechKey.
        bool own = _speaker.ActiveKey == SpeechKey;
        SpeakButton.Content = (own ? _speaker.CurrentPhase : Speaker.Phase.Stopped) switch
        {
            Speaker.Phase.Loading => "⏳",
            Speaker.Phase.Playing => "⏸",
            Speaker.Phase.Paused => "▶",
            _ => "🔊",
        };
    }

    // ---- Log --------------------------------------------------------------

    private void Schedule(string line)
    {
        _pendingLine = line;
        _logTimer.Stop();
        _logTimer.Start();
    }

    private void LogNow()
    {
        _logTimer.Stop();
        if (_pendingLine == null) return;
        Log.Write(_pendingLine);
        _pendingLine = null;
    }

    // ---- Remembering the box's size and place ------------------------------

    // A saved place is only used while at least a corner of the window would
    // still be on the virtual screen spanning all monitors.
    private void RestoreGeometry()
    {
        int width = Settings.GetInt("search.width", 0);
        int height = Settings.GetInt("search.height", 0);
        // Missing sizes default to 0, which fails this check, so a first run keeps the XAML size
        // and position.
        if (width < MinWidth || height < MinHeight)
            return;

        int left = Settings.GetInt("search.left", int.MinValue);
        int top = Settings.GetInt("search.top", int.MinValue);
        // The 100 by 50 margin requires that much of the top-left corner to be on screen; for
        // example left = VirtualScreenLeft + VirtualScreenWidth - 99 is rejected.
        bool onScreen = left >= SystemParameters.VirtualScreenLeft
            && top >= SystemParameters.VirtualScreenTop
            && left + 100 <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
            && top + 50 <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;

        // Size is restored even when the position is off screen; only the place falls back to the
        // default.
        Width = width;
        Height = height;
        if (!onScreen)
            return;

        // Left/Top are only honoured with a manual startup location.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = left;
        Top = top;
    }

    private void SaveGeometry()
    {
        // Saving is skipped while minimized or maximized, because Left/Top/Width/Height would then
        // not describe the normal window.
        if (WindowState != WindowState.Normal)
            return; // what is kept is the box's own place, not a maximised one's
        Settings.SetInt("search.left", (int)Left);
        Settings.SetInt("search.top", (int)Top);
        Settings.SetInt("search.width", (int)Width);
        Settings.SetInt("search.height", (int)Height);
    }

}
