// Stand-in for the game's chest: its inventory, use and access, and its two network calls, which
// the chest's owner answers. Contents are kept in its network view, as the game keeps them.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public int m_width = 5;
    public int m_height = 2;
    public bool m_inUse;
    /// <summary>A private chest opens only to the player who built it.</summary>
    public bool m_private;
    public long m_creator;
    private ZNetView m_nview;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = gameObject.AddComponent<ZNetView>();
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
    }

    public Inventory GetInventory() =>
        m_inventory ??= new Inventory(name, null, m_width, m_height) { m_onChanged = Save };

    public bool IsInUse() => m_inUse;

    public bool CheckAccess(long playerID) => !m_private || playerID == m_creator;

    /// <summary>A press, not a hold, asks the owner to open the chest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
            return false;
        m_nview.InvokeRPC("RequestOpen", ((Player)character).GetPlayerID());
        return true;
    }

    /// <summary>Reloads the contents from the network view.</summary>
    public void Load()
    {
        if (m_nview.m_items != null)
            GetInventory().Load(new ZPackage(m_nview.m_items));
    }

    private void Save()
    {
        var package = new ZPackage();
        m_inventory.Save(package);
        m_nview.m_items = package.GetBase64();
    }

    /// <summary>Runs on the owner: a free chest that the player may open goes to the one asking.</summary>
    private void RPC_RequestOpen(long uid, long playerID)
    {
        bool granted = !IsInUse() && CheckAccess(playerID);
        if (granted)
            m_nview.SetOwner(uid);
        m_nview.InvokeRPC("OpenRespons", granted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (granted)
            InventoryGui.instance.Show(this);
    }
}
