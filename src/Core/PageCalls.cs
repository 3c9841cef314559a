/*
 * Builds the JavaScript strings run in the embedded page, each guarded on window.__slunpackall
 * existing.
 */
namespace UnpackAll.Core;

/// <summary>
/// Everything the page is asked, in one place.
/// </summary>
public static class PageCalls
{
    public const string NoScriptReply = "window.vuplex&&window.vuplex.postMessage('slmod|unpackall|noscript')";

    /// <summary>
    /// Returns the injected object, or if it is absent posts the noscript message.
    /// </summary>
    public const string Probe = $"window.__slunpackall||{NoScriptReply}";
    public const string Answered = "window.__slunpackall&&window.__slunpackall.answered()";

    /// <summary>
    /// A null why becomes the bare JS null; the other arguments go through JsText.Literal.
    /// </summary>
    public static string PickMenu(string? why, string label, string tip) =>
        $"window.__slunpackall&&window.__slunpackall.pickMenu({(why is null ? "null" : JsText.Literal(why))}," +
        $"{JsText.Literal(label)},{JsText.Literal(tip)})";
}
