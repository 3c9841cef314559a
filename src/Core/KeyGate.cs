/*
 * Decides whether the unpack key fires; && short-circuits, so isTyping is called only when the key
 * is bound and pressed.
 */
using System;

namespace UnpackAll.Core;

/* Whether the unpack key fires: it must be bound and pressed while the player is not
   typing. */
public static class KeyGate
{
    /* The default key name: no key bound. */
    public const string DefaultKeyName = "None";

    public static bool Fires(bool isBound, bool isPressed, Func<bool> isTyping) =>
        isBound && isPressed && !isTyping();
}
