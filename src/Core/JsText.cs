/*
 * Turns any string, null included, into a double-quoted JavaScript string literal for script run
 * on the screen.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnpackAll.Core;

public static class JsText
{
    /* U+2028 and U+2029 are line breaks in JavaScript, which the screen runs: left alone, a
       value containing one would end the JS string mid-expression. */
    private const char LineSeparator = '\u2028';
    private const char ParagraphSeparator = '\u2029';

    public static string Literal(string? text)
    {
        // Null is treated as empty and gives the literal "", and the capacity covers the text plus
        // both quotes.
        var sb = new StringBuilder((text?.Length ?? 0) + 2).Append('"');
        foreach (var c in text ?? "")
        {
            switch (c)
            {
                case '"':
                    sb.Append("\\\"");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                case '<':
                case LineSeparator:
                case ParagraphSeparator:
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    break;
                case >= ' ':
                    sb.Append(c);
                    break;
                default:
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    break;
            }
        }
        return sb.Append('"').ToString();
    }
}
