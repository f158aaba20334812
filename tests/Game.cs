// A game set up through the stand-ins as the example sets it up: the plugin added as the loader
// adds it, a hosting network with no peers, items, the inventory screen, the local player and a
// workbench at 0 m. Every game object goes when a test ends.
using System;
using System.Linq;
using BepInEx.Configuration;
using CyvaNia.CraftingChestSorter;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvaNia.CraftingChestSorter.Tests;

public abstract class Game : IDisposable
{
    protected readonly ZNet network = new GameObject("ZNet").AddComponent<ZNet>();
    protected readonly ObjectDB database = new GameObject("ObjectDB").AddComponent<ObjectDB>();
    protected readonly CraftingChestSorter plugin;
    protected readonly Player player;
    protected readonly CraftingStation workbench;

    protected Game()
    {
        database.AddItemPrefab("Wood", ItemType.Material, 50);
        database.AddItemPrefab("Stone", ItemType.Material, 50);
        database.AddItemPrefab("Resin", ItemType.Material, 100);
        database.AddItemPrefab("CopperOre", ItemType.Material, 30).m_teleportable = false;
        database.AddItemPrefab("Raspberry", ItemType.Consumable, 50).m_food = 7f;
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        plugin = new GameObject("BepInEx_Manager").AddComponent<CraftingChestSorter>();
        player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        player.m_playerID = 7;
        workbench = new GameObject("piece_workbench(Clone)").AddComponent<CraftingStation>();
    }

    protected Inventory Carried => player.GetInventory();

    protected Container Chest(float metres, params string[] holds) => Chest("piece_chest_wood", metres, holds);

    protected static Container Chest(string prefab, float metres, params string[] holds)
    {
        Container chest = new GameObject(prefab + "(Clone)").AddComponent<Container>();
        chest.transform.position = new Vector3(metres, 0f, 0f);
        for (int slot = 0; slot < holds.Length; slot++)
            chest.GetInventory().AddItem(holds[slot], 1, slot, 0);
        return chest;
    }

    protected ConfigEntry<T> Setting<T>(string section, string key) => plugin.Config.Bind(section, key, default(T), null);

    /// <summary>As the game does: the inventory is shown, then the station is set.</summary>
    protected void OpenWorkbench()
    {
        InventoryGui.instance.Show(null);
        player.SetCraftingStation(workbench);
    }

    protected static void Frames(int count)
    {
        for (int frame = 0; frame < count; frame++)
            Frame.Next();
    }

    protected static int Count(Inventory inventory, string prefab) =>
        inventory.GetAllItems().Where(item => item.m_dropPrefab.name == prefab).Sum(item => item.m_stack);

    public void Dispose()
    {
        foreach (GameObject gameObject in UnityEngine.Object.FindObjectsOfType<GameObject>())
            UnityEngine.Object.Destroy(gameObject);
    }
}
