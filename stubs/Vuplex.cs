/*
 * Stand-in for the Vuplex web view that shows the game's screens. Nothing renders here: a script
 * run on the view is recorded, so a run can read what the page was asked, and a page posting a
 * message is the host calling HandleMessageEmitted; the game's own handling of it is not rebuilt.
 */
namespace Vuplex.WebView.Internal
{
    public class BaseWebView
    {
        /* Host's side: every script run on the view, oldest first. */
        public readonly List<string> Scripts = [];

        /* No script engine runs here, so the callback never gets a result. */
        public void ExecuteJavaScript(string javaScript, Action<string>? callback) => Scripts.Add(javaScript);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void HandleMessageEmitted(string serializedMessage)
        {
        }
    }
}

namespace Vuplex.WebView
{
    /* The component in the scene that holds the view. */
    public class CanvasWebViewPrefab : UnityEngine.Object
    {
        public Internal.BaseWebView? WebView { get; set; }
    }
}
