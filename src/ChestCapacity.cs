/*
 * Decides whether a chest inventory can take a whole carried stack, and whether two items count as
 * the same kind. When a static method named ItemLimit can be found on an optional ChestPatches
 * type, per-stack limits come from it and TransferRules.Fits decides. Otherwise the inventory's
 * own CanAddItem decides.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace CyvaNia.CraftingChestSorter;

internal static class ChestCapacity
{
    private static readonly FieldInfo WorldLevel = typeof(ItemDrop.ItemData).GetField("m_worldLevel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    private static MethodInfo stackLimit;
    /// <summary>
    /// Set on the first call so the type lookup runs only once, even when it finds nothing.
    /// </summary>
    private static bool resolved;

    internal static bool CanReceive(Inventory inventory, ItemDrop.ItemData item)
    {
        if (!resolved)
        {
            resolved = true;
            stackLimit = AccessTools
                .TypeByName("CyvaNia.ChestStacks.ChestPatches")?
                .GetMethod("ItemLimit", BindingFlags.NonPublic | BindingFlags.Static);
        }

        if (stackLimit == null)
            return inventory.CanAddItem(item, item.m_stack);

        var maximumStack = (int)stackLimit.Invoke(null, new object[] { item, inventory });
        // Free room per matching stack, computed in long: a limit of 50 on a stack of 30 gives 20.
        IEnumerable<long> available = inventory
            .GetAllItems()
            .Where(existing => Same(existing, item))
            .Select(existing => (long)(int)stackLimit.Invoke(null, new object[] { existing, inventory }) - existing.m_stack);

        return TransferRules.Fits(
            item.m_stack,
            available,
            inventory.GetEmptySlots(),
            maximumStack);
    }

    /// <summary>
    /// Both items need a drop prefab; world level is compared only when that field exists.
    /// </summary>
    internal static bool Same(ItemDrop.ItemData first, ItemDrop.ItemData second) =>
        first.m_dropPrefab != null
        && second.m_dropPrefab != null
        && TransferRules.Prefab(first.m_dropPrefab.name) ==
            TransferRules.Prefab(second.m_dropPrefab.name)
        && first.m_quality == second.m_quality
        && first.m_variant == second.m_variant
        && (WorldLevel == null
            || Equals(WorldLevel.GetValue(first), WorldLevel.GetValue(second)));
}
