/*
 * Holds one switch per transferable category, filled from config, and answers whether a classified
 * item may move.
 */
namespace CyvaNia.CraftingChestSorter;

internal sealed class TransferOptions
{
    /// <summary>
    /// Raw ingredients default to on, the other switches to off.
    /// </summary>
    internal bool RawIngredients = true;
    internal bool PreparedFood;
    internal bool DrinksPotions;
    internal bool Equipment;
    internal bool Ammunition;
    internal bool OtherConsumables;

    internal bool Allows(TransferCategory category)
    {
        switch (category)
        {
            case TransferCategory.RawIngredients: return RawIngredients;
            case TransferCategory.PreparedFood: return PreparedFood;
            case TransferCategory.DrinksPotions: return DrinksPotions;
            case TransferCategory.Equipment: return Equipment;
            case TransferCategory.Ammunition: return Ammunition;
            case TransferCategory.OtherConsumables: return OtherConsumables;
            // Categories without a switch, Materials among them, are always allowed.
            default: return true;
        }
    }
}
