/*
 * Checks sorting when the game is a client and the chest belongs to another peer. A stack does not
 * move on the frame the workbench opens; it moves only after frames pass for a granted reply to
 * come back. The run ends with nothing moved if the inventory closes, the station is left or the
 * chest is opened by hand while the request waits.
 */
using UnityEngine;
using Xunit;

namespace CyvaNia.CraftingChestSorter.Tests;

public class OnlineSortTests : Game
{
    private readonly Container chest;

    /// <summary>A client of a server, with a chest that holds wood and belongs to peer 2.</summary>
    public OnlineSortTests()
    {
        network.m_isServer = false;
        network.m_peers.Add(2);
        chest = Chest(10f, "Wood");
        chest.gameObject.GetComponent<ZNetView>().SetOwner(2);
        Carried.AddItem("Wood", 30, 0, 1);
    }

    [Fact]
    public void AClientsStacksReachAPeersChestOnceItsGrantedReplyArrives()
    {
        OpenWorkbench();
        // Nothing has moved on the opening frame, because the transfer is still waiting for its
        // reply.
        Assert.Equal(30, Count(Carried, "Wood"));

        Frames(5);

        // 30 carried plus the chest's 1 Wood gives 31, and the chest is released once the move is
        // done.
        Assert.Equal((0, 31), (Count(Carried, "Wood"), Count(chest.GetInventory(), "Wood")));
        Assert.False(chest.IsInUse());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ClosingTheInventoryOrLeavingTheStationWhileARequestWaitsEndsTheRun(bool leave)
    {
        OpenWorkbench();
        // The cut comes one frame after opening, while the request is still waiting.
        Frame.Next();

        if (leave)
            player.SetCraftingStation(null);
        else
            InventoryGui.instance.Hide();
        Frames(30);

        Assert.Equal(30, Count(Carried, "Wood"));
    }

    [Fact]
    public void AChestOpenedByHandWhileItsRequestWaitsOpensAndGetsNothing()
    {
        OpenWorkbench();
        Frame.Next();

        chest.Interact(player, false, false);
        Frames(30);

        // The chest opened by hand stays in use and keeps its single Wood, so the waiting request
        // must not fill it.
        Assert.True(chest.IsInUse());
        Assert.Equal((30, 1), (Count(Carried, "Wood"), Count(chest.GetInventory(), "Wood")));
    }
}
