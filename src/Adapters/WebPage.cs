/*
 * Runs scripts on the game's web view, the page all its screens are drawn on, and puts the mod's
 * own page script (page.js, shipped inside the mod) in when the page says it lacks it.
 */
using System;
using System.IO;
using Vuplex.WebView;

namespace UnpackAll.Adapters;

internal sealed class WebPage(Action<string> log)
{
    /// <summary>Read once, on the first put-in.</summary>
    private static readonly Lazy<string> Script = new(ReadScript);

    private bool _hasReportedFailure;

    public void Run(string script)
    {
        try
        {
            var view = UnityEngine.Object.FindObjectOfType<CanvasWebViewPrefab>()?.WebView
                ?? throw new InvalidOperationException("the game has no web view open");
            view.ExecuteJavaScript(script, null);
        }
        catch (Exception ex)
        {
            // Logged once: with no view, every menu opening would fail the same way.
            if (!_hasReportedFailure)
            {
                _hasReportedFailure = true;
                log("running a script on the page failed (reported once): " + ex.Message);
            }
        }
    }

    public void PutScriptIn() => Run(Script.Value);

    private static string ReadScript()
    {
        using var stream = typeof(WebPage).Assembly.GetManifestResourceStream("UnpackAll.page.js")
            ?? throw new InvalidOperationException("page.js is missing from the mod");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
