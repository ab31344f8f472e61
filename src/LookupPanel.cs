using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace MyanReadDictionary;

/// <summary>The browser environment that the entry panels share.</summary>
internal sealed class LookupPanel
{
    private Task<CoreWebView2Environment>? _environment;

    /// <summary>
    /// Created once, with its data beside the log rather than beside the program, where it may
    /// not be writable; every caller gets the same one.
    /// </summary>
    public Task<CoreWebView2Environment> WebEnvironmentAsync()
        => _environment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(Log.Folder, "WebView2"));
}
