/*
 * Turns messages from the web page into a closed set of command records. A missing prefix, an
 * unknown command name or any extra field gives Unknown, which holds the whole message.
 */
using System;

namespace UnpackAll.Core
{
    public abstract record PageCommand
    {
        public const string Prefix = "slmod|unpackall|";

        /// <summary>
        /// The private constructor means only the nested records can derive from this type.
        /// </summary>
        private PageCommand() { }

        public static bool IsOurs(string message) => message != null && message.StartsWith(Prefix, StringComparison.Ordinal);

        public static PageCommand Parse(string message)
        {
            if (!IsOurs(message)) return new Unknown(message);

            // After the prefix is removed, "ready" splits to ["ready"] and parses as Ready, while
            // "ready|x" splits into two parts and becomes Unknown.
            var parts = message[Prefix.Length..].Split('|');
            return parts[0] switch
            {
                "pickup" when parts.Length == 1 => new PickUp(),
                "ready" when parts.Length == 1 => new Ready(),
                "noscript" when parts.Length == 1 => new NoScript(),
                _ => new Unknown(message),
            };
        }

        public sealed record PickUp : PageCommand;
        public sealed record Ready : PageCommand;
        public sealed record NoScript : PageCommand;
        public sealed record Unknown(string Text) : PageCommand;
    }
}
