/*
 * Solves a bounded subset sum by dynamic programming, where each size may be used at most once.
 * The table records the fewest stacks, drawn from a suffix of the sizes, that hit each tally
 * exactly. Pick builds the table and lowers the tally until it is reachable. It then walks the
 * table forward from index 0 to recover which sizes were used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnpackAll.Core
{
    // The fewest stacks that add up to a tally of loose spots, given what one
    // new stack holds, as indexes into the sizes. Pure so tests read it
    // straight. The tally caps at MaxSpots and at what all sizes together hold.
    public static class StackFit
    {
        public const int MaxSpots = 1000;

        /// <summary>
        /// WithStack checks for this value before adding 1, so the count never overflows.
        /// </summary>
        private const int Unreachable = int.MaxValue;

        // Sizes largest first, so the biggest stacks are the ones preferred on
        // a tie.
        public static IReadOnlyList<int> Pick(IReadOnlyList<int> sizes, int spots)
        {
            // Negative spots and sizes count as 0, and sizes are summed as long; for example,
            // spots 5000 with sizes {999, 999} caps at min(1000, 1998) = 1000.
            var capacity = (int)Math.Min(Math.Min(Math.Max(0, spots), MaxSpots), sizes.Sum(size => (long)Math.Max(0, size)));
            var fewest = FewestStacks(sizes, capacity);
            // Step down to the largest tally that some set of stacks covers
            // exactly.
            var units = capacity;
            while (units > 0 && fewest[0, units] == Unreachable) units--;
            // Example: for sizes {5, 3} and spots 7, tallies 7 and 6 are unreachable and 5 takes
            // one stack, so units drops to 5 and Trace returns [0].
            return Trace(sizes, fewest, units);
        }

        // fewest[i, units]: least stacks using sizes[i..] to cover units
        // exactly, capped where nothing covers them.
        private static int[,] FewestStacks(IReadOnlyList<int> sizes, int capacity)
        {
            var fewest = new int[sizes.Count + 1, capacity + 1];
            // With no sizes left, only a tally of 0 is reachable; that column keeps the 0 it got
            // at allocation.
            for (var units = 1; units <= capacity; units++) fewest[sizes.Count, units] = Unreachable;
            for (var i = sizes.Count - 1; i >= 0; i--)
                for (var units = 0; units <= capacity; units++)
                    fewest[i, units] = Math.Min(fewest[i + 1, units], WithStack(fewest, i, sizes[i], units));
            return fewest;
        }

        private static int WithStack(int[,] fewest, int i, int size, int units)
        {
            // Non-positive sizes never count as a stack, so they are skipped.
            if (size <= 0 || size > units || fewest[i + 1, units - size] == Unreachable) return Unreachable;
            return fewest[i + 1, units - size] + 1;
        }

        private static IReadOnlyList<int> Trace(IReadOnlyList<int> sizes, int[,] fewest, int units)
        {
            var chosen = new List<int>();
            // Size i is taken whenever doing so keeps the optimal count, so the earlier, larger
            // size wins ties; units stays reachable at each step, so the loop ends at 0.
            for (var i = 0; i < sizes.Count && units > 0; i++)
                if (WithStack(fewest, i, sizes[i], units) == fewest[i, units])
                {
                    chosen.Add(i);
                    units -= sizes[i];
                }
            return chosen;
        }
    }
}
