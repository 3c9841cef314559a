/*
 * Decides which freshly crafted furniture packages go to the entryway and builds the matching
 * screen line.
 */
using System;
using System.Collections.Generic;

namespace UnpackAll.Core;

/* Sending furniture packages just crafted at a workbench straight to the entryway: which of
   the crafted packages to send, and what the screen says about them. */
public static class CraftedToDoor
{
    /* What to send to the entryway, in the crafted order. Off sends nothing at all. `room`
       is the entryway's free spots. A package an aid-platform commission still needs stays
       a package: `isWanted` asks whether a ConfigId is one an unfinished commission wants.
       `send` is the caller's own list (cleared first). */
    public static void Pick(bool isOn, IReadOnlyList<CraftedPackage> crafted,
        Func<int, bool> isWanted, int room, List<long> send)
    {
        send.Clear();
        if (!isOn)
        {
            return;
        }
        foreach (CraftedPackage package in crafted)
        {
            // Checked before each package, so send never holds more than room; with room 2 and
            // packages A (wanted), B, C, D, A is skipped, B and C are sent and D stays.
            if (send.Count >= room)
            {
                return;
            }
            // A wanted package takes no room, and the loop goes on past it.
            if (!isWanted(package.ConfigId))
            {
                send.Add(package.ItemId);
            }
        }
    }

    /* The screen line once `sent` packages have been sent to the entryway: nothing when
       none were. */
    public static string? Message(int sent, bool isChinese) =>
        sent switch
        {
            <= 0 => null,
            1 => Texts.SentOneToDoor.Pick(isChinese),
            _ => string.Format(Texts.SentToDoor.Pick(isChinese), sent),
        };
}
