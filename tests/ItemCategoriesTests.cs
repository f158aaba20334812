/*
 * Checks the category that ItemCategories.Classify gives to items that differ in type, food value,
 * status effect, name, stack size and use in a recipe. Wood, the Material set up by Game, is
 * checked alongside these items. Several asserts compare pairs that differ in only one or two of
 * these fields.
 */
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace CyvaNia.CraftingChestSorter.Tests;

public class ItemCategoriesTests : Game
{
    [Fact]
    public void ClassifyTakesTheFirstMatchingTestInItsOrder()
    {
        database.AddItemPrefab("ArrowWood", ItemType.Ammo, 100);
        database.AddItemPrefab("AxeBronze", ItemType.OneHandedWeapon, 1);
        database.AddItemPrefab("MeadBaseHealthMinor", ItemType.Consumable, 10);
        database.AddItemPrefab("MeadHealthMinor", ItemType.Consumable, 10);
        database.AddItemPrefab("LoxPieUncooked", ItemType.Consumable, 10);
        database.AddItemPrefab("FeastMeadows_Material", ItemType.Material, 10);
        database.AddItemPrefab("Blueberries", ItemType.Consumable, 50).m_food = 8f;
        database.AddItemPrefab("Fish1", ItemType.Fish, 1);
        database.AddItemPrefab("Pukeberries", ItemType.Consumable, 50).m_consumeStatusEffect = new StatusEffect();
        database.AddItemPrefab("Thistle", ItemType.Material, 50);
        database.AddItemPrefab("BlackSoup", ItemType.Consumable, 10).m_food = 50f;
        database.AddItemPrefab("CookedMeat", ItemType.Consumable, 20);
        database.AddItemPrefab("Fireworks", ItemType.Consumable, 10);
        database.AddItemPrefab("Elixir", ItemType.Consumable, 10).m_consumeStatusEffect = new StatusEffect();
        // Thistle and Wood are both Materials stacking to 50, and they differ only in this recipe,
        // which turns Thistle into BlackSoup. The asserts still expect RawIngredients for Thistle
        // and Materials for Wood.
        database.m_recipes.Add(new Recipe
        {
            m_item = database.GetItemPrefab("BlackSoup").GetComponent<ItemDrop>(),
            m_resources = new[] { new Piece.Requirement { m_resItem = database.GetItemPrefab("Thistle").GetComponent<ItemDrop>() } }
        });

        // Reads the item data held on the prefab itself, which is the template that
        // Inventory.Create clones.
        TransferCategory Classify(string prefab) =>
            ItemCategories.Classify(database.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData);

        Assert.Equal(TransferCategory.Ammunition, Classify("ArrowWood"));
        Assert.Equal(TransferCategory.Equipment, Classify("AxeBronze"));
        // The two meads share type, stack size, food and effect and differ only in name, yet they
        // are expected to fall into different categories.
        Assert.Equal(TransferCategory.RawIngredients, Classify("MeadBaseHealthMinor"));
        Assert.Equal(TransferCategory.DrinksPotions, Classify("MeadHealthMinor"));
        Assert.Equal(TransferCategory.RawIngredients, Classify("LoxPieUncooked"));
        Assert.Equal(TransferCategory.RawIngredients, Classify("FeastMeadows_Material"));
        // Blueberries carry 8 food and are expected as RawIngredients. CookedMeat in this database
        // carries no food and is expected as PreparedFood.
        Assert.Equal(TransferCategory.RawIngredients, Classify("Blueberries"));
        Assert.Equal(TransferCategory.RawIngredients, Classify("Fish1"));
        // Pukeberries and Elixir are both Consumables with a status effect, and they differ in
        // name and stack size (50 against 10).
        Assert.Equal(TransferCategory.OtherConsumables, Classify("Pukeberries"));
        Assert.Equal(TransferCategory.RawIngredients, Classify("Thistle"));
        Assert.Equal(TransferCategory.PreparedFood, Classify("CookedMeat"));
        Assert.Equal(TransferCategory.Materials, Classify("Wood"));
        // Fireworks has the same fields as CookedMeat apart from its name and its stack size of 10
        // against 20, and it lands in OtherConsumables.
        Assert.Equal(TransferCategory.OtherConsumables, Classify("Fireworks"));
        Assert.Equal(TransferCategory.DrinksPotions, Classify("Elixir"));
    }
}
