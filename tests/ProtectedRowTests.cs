/*
 * Checks the protected row that is kept in the player's custom data as a Base64 inventory package.
 * Showing the inventory brings the row's stacks back only when the game is its own server. The
 * next player save then either drops the key or writes back whatever did not fit.
 */
using Xunit;

namespace CyvaNia.CraftingChestSorter.Tests;

public class ProtectedRowTests : Game
{
    private const string Key = "cyvania.craftingchestsorter.protected";

    /// <summary>
    /// Builds an 8 by 1 inventory with one stack per slot, left to right, and stores its saved
    /// package under the key; this is the same form the later test reads back with Load.
    /// </summary>
    private void SaveRow(params (string prefab, int stack)[] stacks)
    {
        var row = new Inventory("Protected transfer", null, 8, 1);
        for (int slot = 0; slot < stacks.Length; slot++)
            row.AddItem(stacks[slot].prefab, stacks[slot].stack, slot, 0);
        var package = new ZPackage();
        row.Save(package);
        player.m_customData[Key] = package.GetBase64();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ASavedRowComesBackOnlyInSoloAndTheSaveThenDropsTheKey(bool solo)
    {
        // As a client the row stays stored and nothing returns, so the key must survive the save.
        network.m_isServer = solo;
        SaveRow(("Wood", 30), ("Stone", 20));

        InventoryGui.instance.Show(null);
        Frames(1);
        player.Save(new ZPackage());

        Assert.Equal(solo ? (30, 20) : (0, 0), (Count(Carried, "Wood"), Count(Carried, "Stone")));
        Assert.Equal(!solo, player.m_customData.ContainsKey(Key));
    }

    [Fact]
    public void AStackThatDoesNotFitStaysAndTheSaveWritesItBack()
    {
        Carried.AddItem("Wood", 10, 0, 0);
        // Slots 1 to 31 fill the rest of an 8 by 4 grid with Resin, so no cell is free: Wood 30
        // can only join the Wood 10 stack, making 40, and Stone 20 has nowhere to go.
        for (int slot = 1; slot < 32; slot++)
            Carried.AddItem("Resin", 100, slot % 8, slot / 8);
        SaveRow(("Wood", 30), ("Stone", 20));

        InventoryGui.instance.Show(null);
        Frames(1);
        player.m_customData.Remove(Key); // so that only Player.Save can write it back
        player.Save(new ZPackage());

        var row = new Inventory("Protected transfer", null, 8, 1);
        row.Load(new ZPackage(player.m_customData[Key]));
        // The row written back holds only the Stone that stayed.
        Assert.Equal((40, 0), (Count(Carried, "Wood"), Count(Carried, "Stone")));
        Assert.Equal((0, 20), (Count(row, "Wood"), Count(row, "Stone")));
    }
}
