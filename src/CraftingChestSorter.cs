/*
 * When the local player opens a crafting station, moves each eligible carried item into nearby
 * usable chests that already hold the same kind, nearest chest first. In a solo hosted game this
 * runs at once on chests the client owns. Online, a coroutine requests each chest over RPC and
 * waits for the reply, which the patched response handler records in the shared Requests table
 * instead of opening the chest. A generation counter and IsCurrent cancel a run once the station
 * changes or the inventory closes. A separate protected row is saved in player custom data and, in
 * solo play, emptied back into the inventory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CyvaNia.CraftingChestSorter;

[BepInPlugin(Id, "Workshop Auto Sort by CyvaNia", "1.2.0")]
public sealed class CraftingChestSorter : BaseUnityPlugin
{
    private const string Id = "cyvania.craftingchestsorter";

    private static ConfigEntry<float> radius;
    private static ConfigEntry<bool> raw, prepared, drinks, equipment, ammunition, consumables;
    /// <summary>
    /// May stay null; CanUse then denies every chest because the result is never true.
    /// </summary>
    private static MethodInfo checkAccess;
    private static ManualLogSource log;
    /// <summary>
    /// Lets the static hooks start and stop this component's coroutine; cleared in OnDestroy so
    /// later station opens do nothing.
    /// </summary>
    private static CraftingChestSorter instance;
    /// <summary>
    /// Set to null when the response hook cannot be installed, which turns the online path off.
    /// </summary>
    private static MethodInfo reloadChest;
    private Coroutine sorting;
    /// <summary>
    /// Bumped on every station change; an online run captures its value and stops once they differ.
    /// </summary>
    private int sortGeneration;
    private Harmony harmony;
    private const string SaveKey = Id + ".protected";
    /// <summary>
    /// One 8-by-1 inventory per player, created lazily from saved data; the weak table does not
    /// keep a Player alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, Inventory> Protected =
        new ConditionalWeakTable<Player, Inventory>();
    private static readonly AccessTools.FieldRef<Player, Dictionary<string, string>> CustomData =
        AccessTools.FieldRefAccess<Player, Dictionary<string, string>>("m_customData");
    private static readonly AccessTools.FieldRef<Container, ZNetView> View =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly string[] ChestPrefabs =
    {
        "piece_chest_wood", "piece_chest", "piece_chest_blackmetal", "piece_chest_private"
    };

    private void Awake()
    {
        var french = UsesFrench();
        radius = Config.Bind(
            "Transfer",
            "Chest radius metres",
            60f,
            new ConfigDescription(
                french
                    ? "Distance maximale entre l’atelier et les coffres, en mètres."
                    : "Maximum distance from the crafting station to a chest, in metres.",
                new AcceptableValueRange<float>(1f, 120f),
                new ConfigurationManagerAttributes
                {
                    Category = french ? "Tri automatique" : "Automatic sorting",
                    DispName = french ? "Rayon du tri (m)" : "Sorting radius (m)"
                }));
        log = Logger;
        checkAccess = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
        raw = Category("Raw ingredients", "Ingrédients crus", true, french);
        prepared = Category("Prepared food", "Repas préparés", false, french);
        drinks = Category("Drinks and potions", "Boissons et potions", false, french);
        equipment = Category("Equipment", "Équipement", false, french);
        ammunition = Category("Ammunition", "Munitions", false, french);
        consumables = Category("Other consumables", "Autres consommables", false, french);
        instance = this;
        harmony = new Harmony(Id);
        reloadChest = AccessTools.Method(typeof(Container), "Load", Type.EmptyTypes);
        MethodInfo response = AccessTools.Method(typeof(Container), "RPC_OpenRespons", new[] { typeof(long), typeof(bool) }) ?? AccessTools.Method(typeof(Container), "RPC_OpenResponse", new[] { typeof(long), typeof(bool) });
        // Both ownership hooks go in only when the response method and Load both exist, since the
        // online sort needs the reply and a reload.
        if (response != null && reloadChest != null)
        {
            harmony.Patch(response, prefix: Hook(nameof(HandleOpenResponse)));
            // Marks a chest the player opens by hand while a request is pending.
            harmony.Patch(AccessTools.Method(typeof(Container), "Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) }), prefix: Hook(nameof(AllowManualOpen)));
        }
        else
        {
            reloadChest = null;
            Logger.LogWarning("Multiplayer chest ownership API unavailable.");
        }
        // After each inventory screen refresh, returns protected items in solo play.
        harmony.Patch(AccessTools.Method(
                typeof(InventoryGui),
                "UpdateInventory",
                new[] { typeof(Player) }),
            postfix: Hook(nameof(RecoverLegacyItems)));
        // Writes the protected row into custom data before the player data is saved.
        harmony.Patch(AccessTools.Method(
                typeof(Player),
                "Save",
                new[] { typeof(ZPackage) }),
            prefix: Hook(nameof(SaveProtectedInventory)));
        harmony.Patch(AccessTools.Method(
                typeof(Player),
                "SetCraftingStation",
                new[] { typeof(CraftingStation) }),
            postfix: Hook(nameof(AfterStationOpened)));
    }

    /// <summary>
    /// Keys each switch by its English name so saved settings do not depend on the language; only
    /// the texts are localized.
    /// </summary>
    private ConfigEntry<bool> Category(
        string english,
        string frenchName,
        bool enabled,
        bool french) => Config.Bind(
            "Categories",
            english,
            enabled,
            new ConfigDescription(
                french
                    ? "Autoriser le transfert de cette catégorie. Les objets équipés et non téléportables restent exclus."
                    : "Allow this category to be transferred. Equipped and non-teleportable items remain excluded.",
                null,
                new ConfigurationManagerAttributes
                {
                    Category = french ? "Catégories à transférer" : "Transfer categories",
                    DispName = french ? frenchName : english
                }));

    /// <summary>
    /// Asks Localization.GetSelectedLanguage by reflection, through its instance property when the
    /// method is not static, and keeps the PlayerPrefs value if that fails or returns null.
    /// </summary>
    private static bool UsesFrench()
    {
        string language = PlayerPrefs.GetString("language", "English");
        Type type = AccessTools.TypeByName("Localization");
        if (type != null)
        {
            try
            {
                var method = AccessTools.Method(type, "GetSelectedLanguage", Type.EmptyTypes);
                object localization = method?.IsStatic == false
                    ? AccessTools.PropertyGetter(type, "instance")?.Invoke(null, null)
                    : null;
                if (method != null && (method.IsStatic || localization != null))
                    language = method.Invoke(localization, null) as string ?? language;
            }
            catch (Exception)
            {
                // Fall back to PlayerPrefs if this Valheim build does not expose the API.
            }
        }

        // Case-insensitive: "fr-CA" counts as French, "France" does not.
        return string.Equals(language, "French", StringComparison.OrdinalIgnoreCase)
            || string.Equals(language, "Français", StringComparison.OrdinalIgnoreCase)
            || string.Equals(language, "fr", StringComparison.OrdinalIgnoreCase)
            || language.StartsWith("fr-", StringComparison.OrdinalIgnoreCase);
    }

    private static HarmonyMethod Hook(string name) =>
        new HarmonyMethod(typeof(CraftingChestSorter), name);

    private void OnDestroy()
    {
        harmony?.UnpatchAll(Id);
        Requests.Clear();
        instance = null;
    }

    /// <summary>
    /// Shared by a waiting SortOnline loop and the two hooks: Granted stays null until the reply
    /// arrives; Manual turns true if the player opens the chest by hand.
    /// </summary>
    private sealed class OpenRequest
    {
        public bool? Granted;
        public bool Manual;
    }

    /// <summary>
    /// Entries are added only by SortOnline and removed only when a reply arrives or the plugin is
    /// destroyed.
    /// </summary>
    private static readonly Dictionary<Container, OpenRequest> Requests =
        new Dictionary<Container, OpenRequest>();

    /// <summary>
    /// Replies to requests this code did not make pass through unchanged. For its own, the grant
    /// flag is stored and the original handler is skipped, so no chest window opens, unless the
    /// player opened the chest by hand.
    /// </summary>
    private static bool HandleOpenResponse(Container __instance, bool __1)
    {
        if (!Requests.TryGetValue(__instance, out OpenRequest request))
            return true;
        Requests.Remove(__instance);
        request.Granted = __1;
        return request.Manual;
    }

    private static void AllowManualOpen(
        Container __instance, Humanoid __0, bool __1)
    {
        if (!__1
            && __0 == Player.m_localPlayer
            && Requests.TryGetValue(__instance, out OpenRequest request))
            request.Manual = true;
    }

    /// <summary>
    /// Solo means this process hosts a non-dedicated server with no peers; with no network object
    /// it is not solo.
    /// </summary>
    private static bool IsSolo()
    {
        ZNet network = ZNet.instance;
        return network != null
            && network.IsServer()
            && !network.IsDedicated()
            && network.GetPeerConnections() == 0;
    }

    private static Inventory LoadProtectedInventory(Player player)
    {
        Inventory protectedItems = new Inventory("Protected transfer", null, 8, 1);
        if (CustomData(player).TryGetValue(SaveKey, out string saved))
            protectedItems.Load(new ZPackage(saved));
        return protectedItems;
    }

    /// <summary>
    /// Does nothing for a player whose row was never loaded. An empty row deletes the key, which
    /// also stops RecoverLegacyItems; a failure is logged and rethrown, so the player save fails
    /// with it.
    /// </summary>
    private static void SaveProtectedInventory(Player __instance)
    {
        if (!Protected.TryGetValue(__instance, out Inventory protectedItems))
            return;
        try
        {
            if (protectedItems.GetAllItems().Count == 0)
                CustomData(__instance).Remove(SaveKey);
            else
            {
                var package = new ZPackage();
                protectedItems.Save(package);
                CustomData(__instance)[SaveKey] = package.GetBase64();
            }
        }
        catch (Exception error)
        {
            log.LogError("Protected row save failed: " + (error.GetBaseException()?.ToString() ?? error.ToString()));
            throw;
        }
    }

    /// <summary>
    /// Moves back each protected item that fits whole; the rest stays and is retried on the next
    /// refresh, then the save drops the key once the row is empty.
    /// </summary>
    private static void RecoverLegacyItems(Player __0)
    {
        if (__0 == null || __0 != Player.m_localPlayer || !IsSolo()
            || !CustomData(__0).ContainsKey(SaveKey))
            return;
        Inventory inventory = __0.GetInventory();
        if (inventory == null)
            return;
        Inventory protectedItems = Protected.GetValue(__0, LoadProtectedInventory);
        foreach (ItemDrop.ItemData item in protectedItems.GetAllItems().ToArray())
        {
            if (inventory.CanAddItem(item, item.m_stack))
                inventory.MoveItemToThis(protectedItems, item);
        }
        SaveProtectedInventory(__0);
    }

    /// <summary>
    /// The counter bump and coroutine stop come before the null station check, so leaving a station
    /// also cancels a running online sort.
    /// </summary>
    private static void AfterStationOpened(Player __instance, CraftingStation __0)
    {
        if (__instance != Player.m_localPlayer || instance == null)
            return;
        instance.sortGeneration++;
        if (instance.sorting != null)
            instance.StopCoroutine(instance.sorting);
        if (__0 == null || ZNet.instance == null)
            return;
        if (!IsSolo())
        {
            if (reloadChest != null)
                instance.sorting = instance.StartCoroutine(
                    instance.SortOnline(__instance, __0, instance.sortGeneration));
            return;
        }
        try { TransferToChests(__instance, __0); }
        catch (Exception error) { log.LogWarning("Automatic transfer stopped: " + (error.GetBaseException()?.ToString() ?? error.ToString())); }
    }

    /// <summary>
    /// Only chests this client already owns take part. With a 60 m radius, a chest 50 m away (2500
    /// against 3600 squared) qualifies and is tried before one at 55 m.
    /// </summary>
    private static void TransferToChests(Player player, CraftingStation station)
    {
        Inventory source = player.GetInventory();
        if (source == null)
            return;

        Vector3 origin = station.transform.position;
        float rangeSquared = radius.Value * radius.Value;
        Container[] destinations = FindObjectsOfType<Container>()
            .Where(chest => (chest.transform.position - origin).sqrMagnitude <= rangeSquared
                && CanUse(chest, player)
                && View(chest).IsOwner())
            .OrderBy(chest => (chest.transform.position - origin).sqrMagnitude)
            .ToArray();

        foreach (var item in source.GetAllItems().ToArray())
        {
            if (!IsEligible(item))
                continue;

            // An item goes only to chests already holding a matching stack with room for the whole
            // stack.
            foreach (Container chest in destinations)
            {
                Inventory destination = chest.GetInventory();
                if (destination == null
                    || !destination.GetAllItems().Any(existing => SameItem(existing, item))
                    || !ChestCapacity.CanReceive(destination, item))
                    continue;

                destination.MoveItemToThis(source, item);
                // Once the item has left the inventory the other chests are skipped for it; while
                // it remains, the next chest is tried.
                if (!source.GetAllItems().Contains(item))
                    break;
            }
        }
    }

    /// <summary>
    /// The options are rebuilt from config on every call, so a changed switch applies at once.
    /// </summary>
    private static bool IsEligible(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null || item.m_dropPrefab == null)
            return false;
        var options = new TransferOptions
        {
            RawIngredients = raw.Value,
            PreparedFood = prepared.Value,
            DrinksPotions = drinks.Value,
            Equipment = equipment.Value,
            Ammunition = ammunition.Value,
            OtherConsumables = consumables.Value
        };
        // The third argument is true only for grid positions with x from 0 to 7 and y from 1 to 3.
        return TransferRules.Eligible(
            item.m_shared.m_teleportable,
            item.m_equipped,
            item.m_gridPos.x >= 0 && item.m_gridPos.x < 8
                && item.m_gridPos.y >= 1 && item.m_gridPos.y <= 3,
            ItemCategories.Classify(item),
            options);
    }

    /// <summary>
    /// Waits one frame, fixes the eligible items and candidate chests, then works through chests
    /// nearest first. Ownership is not a filter here because it is requested per chest.
    /// </summary>
    private IEnumerator SortOnline(Player player, CraftingStation station, int generation)
    {
        yield return null;
        Inventory source = player.GetInventory();
        if (source == null)
            yield break;
        var remaining = source.GetAllItems().Where(IsEligible).ToList();
        Vector3 origin = station.transform.position;
        float rangeSquared = radius.Value * radius.Value;
        var destinations = FindObjectsOfType<Container>()
            .Where(chest => (chest.transform.position - origin).sqrMagnitude <= rangeSquared
                && CanUse(chest, player))
            .OrderBy(chest => (chest.transform.position - origin).sqrMagnitude)
            .ToArray();
        // Handle one chest at a time: refresh it, request ownership if
        // needed, then transfer matching items.
        foreach (Container chest in destinations)
        {
            if (remaining.Count == 0 || !IsCurrent(player, station, generation))
                yield break;
            if (chest == null || !CanUse(chest, player))
                continue;
            // Reloads the chest so the matching check sees its current contents; a failed reload
            // only skips this chest.
            try { reloadChest.Invoke(chest, null); }
            catch (Exception error)
            {
                log.LogWarning("Could not refresh chest: " + (error.GetBaseException()?.ToString() ?? error.ToString()));
                continue;
            }
            Inventory destination = chest.GetInventory();
            if (destination == null
                || !remaining.Any(item => destination.GetAllItems()
                    .Any(existing => SameItem(existing, item))))
                continue;
            ZNetView view = View(chest);
            // A chest whose request from this or an earlier run is still unanswered is skipped.
            if (!Requests.ContainsKey(chest))
            {
                if (!view.IsOwner())
                {
                    var request = new OpenRequest();
                    Requests[chest] = request;
                    view.InvokeRPC("RequestOpen", player.GetPlayerID());
                    float deadline = Time.realtimeSinceStartup + 2f;
                    // Polls each frame for up to two real-time seconds; ends on a manual open, a
                    // denial, a grant with ownership arrived, or a stale run; a grant before
                    // ownership keeps waiting.
                    while (IsCurrent(player, station, generation)
                        && chest != null
                        && !request.Manual
                        && request.Granted != false
                        && !(request.Granted == true && view.IsOwner())
                        && Time.realtimeSinceStartup < deadline)
                        yield return null;
                    if (!IsCurrent(player, station, generation))
                        yield break;
                    if (chest == null || request.Manual
                        || request.Granted != true
                        || !view.IsOwner())
                        continue;
                }
                try
                {
                    // Rechecks access and ownership after the wait and reloads once more; any
                    // exception ends the whole run.
                    if (CanUse(chest, player) && view.IsOwner())
                    {
                        reloadChest.Invoke(chest, null);
                        Deposit(player, source, chest, remaining);
                    }
                }
                catch (Exception error)
                {
                    log.LogWarning("Automatic transfer stopped: " + (error.GetBaseException()?.ToString() ?? error.ToString()));
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Current only while the generation is the latest, the same local player uses the same station
    /// and the inventory screen is open.
    /// </summary>
    private bool IsCurrent(Player player, CraftingStation station, int generation) =>
        generation == sortGeneration
        && player != null
        && player == Player.m_localPlayer
        && station != null
        && player.GetCurrentCraftingStation() == station
        && InventoryGui.IsVisible();

    /// <summary>
    /// Removes from remaining each item that fully left the inventory or is no longer eligible, so
    /// later chests see only what is left.
    /// </summary>
    private static void Deposit(
        Player player,
        Inventory source,
        Container chest,
        List<ItemDrop.ItemData> remaining)
    {
        Inventory destination = chest.GetInventory();
        if (destination == null)
            return;
        foreach (var item in remaining.ToArray())
        {
            if (!source.GetAllItems().Contains(item) || !IsEligible(item))
            {
                remaining.Remove(item);
                continue;
            }
            // Reconfirm remote ownership and locked/private access on each
            // attempted movement; our earlier destination snapshot may be stale.
            if (!View(chest).IsOwner() || !CanUse(chest, player))
                return;
            if (!destination.GetAllItems().Any(existing => SameItem(existing, item))
                || !ChestCapacity.CanReceive(destination, item))
                continue;

            destination.MoveItemToThis(source, item);
            if (!source.GetAllItems().Contains(item))
                remaining.Remove(item);
        }
    }

    private static bool SameItem(ItemDrop.ItemData existing, ItemDrop.ItemData item) =>
        ChestCapacity.Same(existing, item);

    /// <summary>
    /// Needs a listed name, such as "piece_chest_wood(Clone)" reduced to "piece_chest_wood", a
    /// valid network view, nobody using the chest, a true access check, and PrivateArea access at
    /// its position without a flash.
    /// </summary>
    private static bool CanUse(Container chest, Player player)
    {
        string prefab = chest.gameObject.name.Replace("(Clone)", string.Empty).TrimEnd();
        ZNetView view = View(chest);
        if (!ChestPrefabs.Contains(prefab) || view == null || !view.IsValid()
            || chest.IsInUse())
            return false;

        object access = checkAccess?.Invoke(chest, new object[] { player.GetPlayerID() });
        return access is true
            && PrivateArea.CheckAccess(
                chest.transform.position,
                0f,
                flash: false);
    }
}
