// Stand-in for the game's player, crafting stations, inventory screen, wards and language setting.
// Only what the plugin and the host's part use.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    /// <summary>8 by 4; row 0 is the hotbar.</summary>
    protected readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new();
    public long m_playerID;
    private CraftingStation m_currentStation;

    public long GetPlayerID() => m_playerID;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    /// <summary>Writes the player's custom data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }
}

public class CraftingStation : MonoBehaviour
{
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;
    private Container m_currentContainer;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Shows the player's inventory, and the container beside it when one is given.</summary>
    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        if (container != null)
            container.m_inUse = true;
    }

    public void Hide()
    {
        m_visible = false;
        if (m_currentContainer != null)
            m_currentContainer.m_inUse = false;
        m_currentContainer = null;
    }

    private void Update()
    {
        if (m_visible)
            UpdateInventory(Player.m_localPlayer);
    }

    /// <summary>Redraws the grids in the game; there is nothing to draw here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateInventory(Player player)
    {
    }
}

/// <summary>A ward: inside its radius only the players it permits have access.</summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public bool m_active = true;
    public List<long> m_permitted = new();

    public static bool CheckAccess(Vector3 point, float radius, bool flash) =>
        FindObjectsOfType<PrivateArea>().All(ward => !ward.m_active
            || ward.m_permitted.Contains(Player.m_localPlayer.GetPlayerID())
            || (ward.transform.position - point).sqrMagnitude > (ward.m_radius + radius) * (ward.m_radius + radius));
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>The game keeps the chosen language in PlayerPrefs.</summary>
    public string GetSelectedLanguage() => PlayerPrefs.GetString("language", "English");
}
