/*
 * Pure checks for reading yard packages: whether a scene node name marks a Home package spot, and
 * which of a design's package items matches a given dye slot.
 */
using System;
using System.Collections.Generic;

namespace UnpackAll.Core
{
    // Rules for reading a yard package, pure so tests read them straight.
    public static class YardRules
    {
        private const string HomeSpotPrefix = "HomePackage";

        // A Home package spot's node name: HomePackage followed by one or more
        // digits.
        public static bool IsHomePackageSpot(string node)
        {
            // Rejects null, the bare prefix with no digits, and other prefixes; for example
            // HomePackage12 passes, while HomePackage and HomePackageA fail.
            if (node is null || node.Length <= HomeSpotPrefix.Length
                || !node.StartsWith(HomeSpotPrefix, StringComparison.Ordinal)) return false;
            for (var i = HomeSpotPrefix.Length; i < node.Length; i++)
                if (node[i] is < '0' or > '9') return false;
            return true;
        }

        // The item of one dye disc, given the design's item ids in Home package
        // exit order and each item's dye slot (0 when it has none). 0 when no
        // item carries the slot.
        public static int ItemFor(IReadOnlyList<int> packageItemIds, Func<int, int> dyeSlotOf, int dyeSlot)
        {
            // The first match in the given order wins, so when several items share a slot, the
            // earliest is returned; a dyeSlot of 0 matches the first item for which dyeSlotOf
            // returns 0.
            foreach (var itemId in packageItemIds)
                if (dyeSlotOf(itemId) == dyeSlot) return itemId;
            return 0;
        }
    }
}
