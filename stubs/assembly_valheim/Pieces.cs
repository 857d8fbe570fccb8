// Stand-in for Valheim's building pieces and world interactables (Piece, Container, InventoryGui,
// Smelter, Pickable, Plant, PrivateArea, CircleProjector), written from what the mod and the host do
// with them: chests hold an inventory and are in use while open, a smelter turns each ore fed into
// one output item and drops it when emptied, a ripe crop drops its yield when picked and is gone.
using System;
using System.Linq;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Requirement[] m_resources = new Requirement[0];
    private long m_creator;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public void SetCreator(long uid) { m_creator = uid; }

    /// <summary>Deconstructing gives the build cost back as loose items.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement r in m_resources.Where(r => r.m_resItem && r.m_amount > 0))
            ItemDrop.Spawn(r.m_resItem, r.m_amount, transform.position + Vector3.up);
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_chest";
    public int m_width = 5;
    public int m_height = 2;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_width, m_height);
    }

    public Inventory GetInventory() { return m_inventory; }
    public bool IsInUse() { return m_inUse; }
    public void SetInUse(bool inUse) { m_inUse = inUse; }

    /// <summary>Writes the contents to the chest's ZDO, as prefab:count pairs.</summary>
    private void Save()
    {
        m_nview.GetZDO().Set("items", string.Join(",", m_inventory.GetAllItems()
            .Select(i => (i.m_dropPrefab ? i.m_dropPrefab.name : i.m_shared.m_name) + ":" + i.m_stack)));
    }

    public string GetHoverText() { return m_name; }
    public string GetHoverName() { return m_name; }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_inUse) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private Container m_currentContainer;

    private void Awake() { instance = this; }

    public void Show(Container container)
    {
        Hide();
        m_currentContainer = container;
        container.SetInUse(true);
    }

    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    public bool IsContainerOpen() { return m_currentContainer; }
}

public class Smelter : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_smelter";
    public ItemDrop m_from;
    public ItemDrop m_to;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
    }

    private int Processed { get { return m_nview.GetZDO().GetInt("processed"); } }

    public string GetHoverText() { return m_name + " (" + Processed + " $piece_smelter_ready)"; }
    public string GetHoverName() { return m_name; }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || Processed == 0) return false;
        m_nview.InvokeRPC("RPC_EmptyProcessed");
        return true;
    }

    /// <summary>Takes one ore of its kind from the user; it comes out as one output item.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_from || item.m_shared.m_name != m_from.m_itemData.m_shared.m_name) return false;
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1);
        // Counted at once, with no fuel and no delay; Valheim's smelter queues the ore and turns
        // it out over time while burning fuel.
        m_nview.GetZDO().Set("processed", Processed + 1);
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        return true;
    }

    private void RPC_EmptyProcessed(long sender)
    {
        if (Processed == 0 || !m_to) return;
        ItemDrop.Spawn(m_to, Processed, transform.position + transform.forward + Vector3.up * 0.5f);
        m_nview.GetZDO().Set("processed", 0);
    }
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public bool CanBePicked() { return m_nview.IsValid() && !m_nview.GetZDO().GetBool("picked"); }

    public string GetHoverText() { return GetHoverName(); }
    public string GetHoverName() { return m_itemPrefab ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : name; }

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked()) return false;
        m_nview.GetZDO().Set("picked", true);
        if (m_itemPrefab) ItemDrop.Spawn(m_itemPrefab.GetComponent<ItemDrop>(), m_amount, transform.position + Vector3.up * 0.2f);
        // Always removed once picked in this stub; in Valheim a pickable with a respawn time stays
        // and grows back.
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public class PrivateArea : MonoBehaviour
{
    public GameObject m_enabledEffect;
}

public class CircleProjector : MonoBehaviour { }
