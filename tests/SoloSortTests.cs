/*
 * Checks sorting when the game is its own server. Opening a workbench moves each eligible carried
 * stack into the nearest chest in range that already holds that kind. A stack stays carried when
 * the chest breaks a rule, a setting turns the move off, or the plugin is gone. Settings are
 * changed by section and key between openings, and one test rebuilds the plugin under the French
 * language to check the texts it binds.
 */
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace CyvaNia.CraftingChestSorter.Tests;

public class SoloSortTests : Game
{
    [Fact]
    public void OpeningAStationMovesEachEligibleStackToTheNearestChestHoldingItsKind()
    {
        Container near = Chest(5f, "Stone");
        Container middle = Chest("piece_chest", 10f, "Wood", "Stone");
        Container far = Chest(20f, "Wood", "Raspberry", "CopperOre");
        Carried.AddItem("Wood", 10, 0, 0);
        Carried.AddItem("Wood", 30, 0, 1);
        Carried.AddItem("Stone", 20, 1, 1);
        Carried.AddItem("Raspberry", 12, 2, 2).m_equipped = true;
        Carried.AddItem("CopperOre", 15, 3, 2);
        Carried.AddItem("Resin", 40, 7, 3);

        OpenWorkbench();

        // Wood 10 in row 0 stays while Wood 30 in row 1 moves; the equipped Raspberry stays;
        // CopperOre stays though the far chest holds some; Resin stays because no chest holds it.
        Assert.Equal(new[] { "Wood 10", "Raspberry 12", "CopperOre 15", "Resin 40" },
            Carried.GetAllItems().ConvertAll(item => $"{item.m_dropPrefab.name} {item.m_stack}"));
        // Stone 20 goes to the chest at 5 m, not to the one at 10 m that also holds Stone.
        Assert.Equal(21, Count(near.GetInventory(), "Stone"));
        Assert.Equal((31, 1), (Count(middle.GetInventory(), "Wood"), Count(middle.GetInventory(), "Stone")));
        // The far chest keeps its single Wood and Raspberry, because the nearer middle chest took
        // the Wood and the Raspberry is equipped.
        Assert.Equal((1, 1), (Count(far.GetInventory(), "Wood"), Count(far.GetInventory(), "Raspberry")));
    }

    [Theory]
    [InlineData("none", 0)]
    [InlineData("beyond the radius", 30)]
    [InlineData("not a listed prefab", 30)]
    [InlineData("in use", 30)]
    [InlineData("another player's private chest", 30)]
    [InlineData("inside a ward", 30)]
    [InlineData("not owned", 30)]
    [InlineData("stack would not fit whole", 30)]
    public void AChestThatBreaksARuleGetsNothing(string rule, int left)
    {
        // Each case builds one chest holding Wood, at 10 m unless the rule needs another distance
        // or prefab; left is how much of the 30 stays carried.
        Container chest = rule switch
        {
            "beyond the radius" => Chest(61f, "Wood"),
            "not a listed prefab" => Chest("Cart", 10f, "Wood"),
            "another player's private chest" => Chest("piece_chest_private", 10f, "Wood"),
            _ => Chest(10f),
        };
        // A 1 by 1 chest whose only cell already holds Wood 40 cannot take the whole 30, and no
        // part of the stack is moved.
        if (rule == "stack would not fit whole")
            chest.m_width = chest.m_height = 1;
        chest.GetInventory().AddItem("Wood", rule == "stack would not fit whole" ? 40 : 1, 0, 0);
        chest.m_inUse = rule == "in use";
        (chest.m_private, chest.m_creator) = (rule == "another player's private chest", 99);
        if (rule == "inside a ward")
            new GameObject("guard_stone(Clone)").AddComponent<PrivateArea>().m_permitted.Add(99);
        if (rule == "not owned")
            chest.gameObject.GetComponent<ZNetView>().SetOwner(2);
        Carried.AddItem("Wood", 30, 0, 1);

        OpenWorkbench();

        Assert.Equal(left, Count(Carried, "Wood"));
    }

    [Fact]
    public void TheRadiusAndCategorySwitchesDecideWhatMoves()
    {
        Container chest = Chest(10f, "Wood", "Raspberry");
        Carried.AddItem("Wood", 30, 0, 1);
        Carried.AddItem("Raspberry", 12, 1, 1);

        // At 5 m the chest at 10 m is out of reach, so both stacks stay.
        Setting<float>("Transfer", "Chest radius metres").Value = 5f;
        OpenWorkbench();
        Assert.Equal((30, 12), (Count(Carried, "Wood"), Count(Carried, "Raspberry")));

        Setting<float>("Transfer", "Chest radius metres").Value = 10f;
        // With Raw ingredients off only the Wood moves, so Raspberry falls under that category.
        Setting<bool>("Categories", "Raw ingredients").Value = false;
        OpenWorkbench();
        Assert.Equal((0, 12), (Count(Carried, "Wood"), Count(Carried, "Raspberry")));

        Setting<bool>("Categories", "Raw ingredients").Value = true;
        OpenWorkbench();
        // Turning the category back on moves the Raspberry: 12 plus the chest's 1 gives 13.
        Assert.Equal(13, Count(chest.GetInventory(), "Raspberry"));
    }

    [Fact]
    public void SettingsTakeFrenchTextsWhenTheGameLanguageIsFrench()
    {
        // The running plugin is removed so that a fresh one binds its settings after the language
        // is set.
        UnityEngine.Object.Destroy(plugin);
        PlayerPrefs.SetString("language", "French");
        try
        {
            ConfigFile config = new GameObject("BepInEx_Manager").AddComponent<CraftingChestSorter>().Config;
            // Bind with the same section and key returns the entry the new plugin already bound,
            // along with its French description.
            ConfigDescription radius = config.Bind("Transfer", "Chest radius metres", 0f, null).Description;
            // The first description tag carries the category and display name shown by the
            // configuration manager.
            var raw = (ConfigurationManagerAttributes)config.Bind("Categories", "Raw ingredients", false, null).Description.Tags[0];

            Assert.StartsWith("Distance maximale", radius.Description);
            Assert.Equal(("Catégories à transférer", "Ingrédients crus"), (raw.Category, raw.DispName));
        }
        finally
        {
            // Restores English so that later tests bind English texts.
            PlayerPrefs.SetString("language", "English");
        }
    }

    [Fact]
    public void AfterThePluginIsDestroyedOpeningAStationMovesNothing()
    {
        Chest(10f, "Wood");
        Carried.AddItem("Wood", 30, 0, 1);

        // Once the plugin is destroyed, opening the station must no longer sort.
        UnityEngine.Object.Destroy(plugin);
        OpenWorkbench();

        Assert.Equal(30, Count(Carried, "Wood"));
    }
}
