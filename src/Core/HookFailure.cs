/*
 * Lets log text be recognised as a failed-hook report by its fixed start, compared ordinally so
 * culture never changes the match.
 */
using System;

namespace UnpackAll.Core;

/* The start of the message logged for a hook that could not be applied. */
public static class HookFailure
{
    public const string Prefix = "could not hook";

    /* Whether a message reports a hook that could not be applied. */
    public static bool Is(string message) => message.StartsWith(Prefix, StringComparison.Ordinal);
}
