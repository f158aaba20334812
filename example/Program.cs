// The host's part, through the stand-ins in stubs/: loads the plugin as BepInEx does, sets up a
// small solo game, opens a workbench as the game does and prints every inventory before and after.
using System;
using CyvaNia.CraftingChestSorter;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

// The network comes first because each chest's Awake adds a ZNetView, whose owner field reads
// ZNet.instance when it is created, so a chest made earlier would fail.
new GameObject("ZNet").AddComponent<ZNet>();
// Inventory.AddItem looks each name up in ObjectDB.instance, so every prefab must be registered
// before any item is added.
ObjectDB database = new GameObject("ObjectDB").AddComponent<ObjectDB>();
database.AddItemPrefab("Wood", ItemType.Material, 50);
database.AddItemPrefab("Stone", ItemType.Material, 50);
database.AddItemPrefab("Raspberry", ItemType.Consumable, 50).m_food = 7f;
database.AddItemPrefab("Resin", ItemType.Material, 100);
database.AddItemPrefab("CookedMeat", ItemType.Consumable, 20).m_food = 30f;
new GameObject("InventoryGui").AddComponent<InventoryGui>();
// AddComponent runs Awake at once, so the network, items and inventory screen already exist when
// the plugin's Awake, if it has one, runs.
new GameObject("BepInEx_Manager").AddComponent<CraftingChestSorter>();

Player player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
player.m_playerID = 1;
Inventory carried = player.GetInventory();
// AddItem places a new stack at the given slot without merging, so the two Wood stacks of 10 and
// 30 stay apart.
carried.AddItem("Wood", 10, 0, 0);
carried.AddItem("Wood", 30, 0, 1);
carried.AddItem("Stone", 20, 1, 1);
carried.AddItem("Raspberry", 12, 2, 2);
carried.AddItem("CookedMeat", 5, 3, 2);
carried.AddItem("Resin", 40, 7, 3);

Container Chest(string prefab, float metres, params string[] holds)
{
    Container chest = new GameObject(prefab + "(Clone)").AddComponent<Container>();
    chest.transform.position = new Vector3(metres, 0f, 0f);
    for (int slot = 0; slot < holds.Length; slot++)
        chest.GetInventory().AddItem(holds[slot], 1, slot, 0);
    return chest;
}

// The chests lie 4, 12, 30 and 90 m along x from the workbench at the origin, so only the last one
// is beyond the 60 m that the first heading names.
Container[] chests =
{
    Chest("piece_chest_wood", 4f, "Stone"),
    Chest("piece_chest", 12f, "Wood", "Stone", "CookedMeat"),
    Chest("piece_chest_wood", 30f, "Raspberry", "Resin"),
    Chest("piece_chest_wood", 90f, "Resin"),
};
CraftingStation workbench = new GameObject("piece_workbench(Clone)").AddComponent<CraftingStation>();

void Print(string moment)
{
    Console.WriteLine($"-- {moment}");
    Console.WriteLine("Player: " + Describe(carried));
    foreach (Container chest in chests)
        Console.WriteLine($"{chest.name} at {chest.transform.position.x} m: {Describe(chest.GetInventory())}");
}

// Each item prints as its prefab, stack and slot, for example Wood x10 (0,0).
string Describe(Inventory inventory) => string.Join(", ", inventory.GetAllItems().ConvertAll(item =>
    $"{item.m_dropPrefab.name} x{item.m_stack} ({item.m_gridPos.x},{item.m_gridPos.y})"));

Print("before opening the workbench at 0 m (chest radius 60 m)");
// No Frame.Next follows these calls, so no Update, coroutine step or remote call runs before the
// second printout.
InventoryGui.instance.Show(null);
player.SetCraftingStation(workbench);
Print("after opening the workbench");
