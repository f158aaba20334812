/*
 * Holds stateless rules for moving items into chests: a filter for eligible items, name
 * normalization, and a capacity check that counts partial stacks before empty slots.
 */
using System;
using System.Collections.Generic;

namespace CyvaNia.CraftingChestSorter
{
    internal enum TransferCategory
    {
        Materials,
        RawIngredients,
        PreparedFood,
        DrinksPotions,
        Equipment,
        Ammunition,
        OtherConsumables
    }

    internal static class TransferRules
    {
        internal static bool Eligible(bool teleportable, bool equipped, bool regularSlot, TransferCategory category, TransferOptions options)
        {
            return teleportable && !equipped && regularSlot && options.Allows(category);
        }

        internal static string Prefab(string name)
        {
            // A null name yields an empty string, and every "(Clone)" occurrence is removed before
            // trimming.
            return (name ?? "").Replace("(Clone)", "").Trim();
        }

        internal static bool Fits(int requested, IEnumerable<long> freeStackSpaces, int emptySlots, int stackLimit)
        {
            // A zero or negative request or stack limit never fits.
            if (requested <= 0 || stackLimit <= 0) return false;
            long free = 0;
            foreach (long space in freeStackSpaces)
            {
                free += Math.Max(0, space);
                // Returns early once partial stacks suffice; with requested 30 and spaces 20 and
                // 15, it returns true after 15.
                if (free >= requested) return true;
            }
            // Uses long arithmetic, so free 10 plus two empty slots at limit 50 gives 110.
            long room = free + (long)Math.Max(0, emptySlots) * stackLimit;
            return room >= requested;
        }
    }
}
