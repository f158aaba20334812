/*
 * Sorts an item into a TransferCategory by a fixed order of tests, first match wins: ammunition,
 * equipment, raw by name pattern, list or fish type, drinks, one forced name, recipe inputs, food,
 * then non-consumables as Materials and consumables by status effect. Two name lists come from
 * embedded text resources. Recipe inputs and food outputs are derived from the object database and
 * rebuilt only when that database or its recipe count changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace CyvaNia.CraftingChestSorter;

internal static class ItemCategories
{
    private static readonly FieldInfo Recipes = AccessTools.Field(typeof(ObjectDB), "m_recipes");
    private static readonly HashSet<string> Raw = Read("RawIngredients.txt");
    private static readonly HashSet<string> KnownFood = Read("ExcludedFood.txt");
    private static readonly HashSet<string> Drinks = new HashSet<string>(StringComparer.Ordinal)
    {
        "BarleyWine", "Lingondricka", "OatMilk", "ShocklateSmoothie",
        "SparklingShroomshake"
    };
    private static readonly HashSet<string> Ingredients =
        new HashSet<string>(StringComparer.Ordinal);
    private static readonly HashSet<string> Prepared =
        new HashSet<string>(StringComparer.Ordinal);
    private static object _database;
    private static int _recipeCount = -1;

    /// <summary>
    /// One trimmed name per non-blank line; comparisons are ordinal, so case matters.
    /// </summary>
    private static HashSet<string> Read(string name)
    {
        var values = new HashSet<string>(StringComparer.Ordinal);
        using Stream stream = typeof(ItemCategories).Assembly.GetManifestResourceStream(name);
        using var reader = new StreamReader(stream);
        string line;
        while ((line = reader.ReadLine()) != null)
            if (!string.IsNullOrWhiteSpace(line))
                values.Add(line.Trim());
        return values;
    }

    internal static TransferCategory Classify(ItemDrop.ItemData item)
    {
        string prefab = TransferRules.Prefab(item.m_dropPrefab.name);
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        string type = shared.m_itemType.ToString();
        if (type == "Ammo" || type == "AmmoNonEquipable")
            return TransferCategory.Ammunition;
        if (item.IsEquipable())
            return TransferCategory.Equipment;
        // MeadBase is tested before the Mead prefix below, so a MeadBase name is raw and any other
        // Mead name is a drink.
        if (prefab.StartsWith("MeadBase", StringComparison.Ordinal)
            || prefab.EndsWith("Uncooked", StringComparison.Ordinal)
            || prefab.StartsWith("Feast", StringComparison.Ordinal) && prefab.EndsWith("_Material", StringComparison.Ordinal)
            || Raw.Contains(prefab) || type == "Fish")
            return TransferCategory.RawIngredients;
        if (prefab.StartsWith("Mead", StringComparison.Ordinal) || Drinks.Contains(prefab))
            return TransferCategory.DrinksPotions;
        if (prefab == "Pukeberries")
            return TransferCategory.OtherConsumables;
        RefreshRecipes();
        // A prefab used as a recipe input but never produced by a food or consumable recipe counts
        // as raw.
        if (Ingredients.Contains(prefab) && !Prepared.Contains(prefab))
            return TransferCategory.RawIngredients;
        if (KnownFood.Contains(prefab) || shared.m_food > 0f
            || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
            return TransferCategory.PreparedFood;
        // Anything neither food nor consumable falls into Materials.
        if (type != "Consumable")
            return TransferCategory.Materials;
        // Consumables with a status effect count as drinks.
        return shared.m_consumeStatusEffect == null
            ? TransferCategory.OtherConsumables
            : TransferCategory.DrinksPotions;
    }

    private static void RefreshRecipes()
    {
        object database = ObjectDB.instance;
        System.Collections.IList recipes = database == null
            ? null
            : Recipes?.GetValue(database) as System.Collections.IList;
        // The cache key is the database instance plus recipe count; a new database or added
        // recipes rebuild both sets, and with no database both stay empty.
        if (database == _database && (recipes?.Count ?? 0) == _recipeCount)
            return;
        _database = database;
        _recipeCount = recipes?.Count ?? 0;
        Ingredients.Clear();
        Prepared.Clear();
        if (recipes == null) return;
        foreach (object recipe in recipes)
        {
            if (recipe == null) continue;
            // Fields are looked up on each object's runtime type, so a missing field just skips
            // that entry.
            var output = AccessTools.Field(recipe.GetType(), "m_item")?.GetValue(recipe) as ItemDrop;
            if (output == null) continue;
            ItemDrop.ItemData.SharedData data = output.m_itemData.m_shared;
            // Only outputs that are consumables or give food, stamina or eitr are recorded; they
            // become Prepared and each requirement's item an Ingredient.
            if (data.m_itemType != ItemDrop.ItemData.ItemType.Consumable
                && data.m_food <= 0f && data.m_foodStamina <= 0f && data.m_foodEitr <= 0f)
                continue;
            Prepared.Add(TransferRules.Prefab(output.gameObject.name));
            if (!(AccessTools.Field(recipe.GetType(), "m_resources")?.GetValue(recipe)
                    is System.Collections.IEnumerable resources)) continue;
            foreach (object requirement in resources)
            {
                var material = requirement == null
                    ? null
                    : AccessTools.Field(requirement.GetType(), "m_resItem")?.GetValue(requirement) as ItemDrop;
                if (material != null)
                    Ingredients.Add(TransferRules.Prefab(material.gameObject.name));
            }
        }
    }
}
