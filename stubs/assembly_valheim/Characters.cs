// Stand-in for Valheim's Character, Humanoid, Player, Game and PlayerProfile: the game can't be had
// here. The local player carries an inventory, aims at what the host points it to, interacts, picks
// up, uses items and shows centre messages. The methods the mod patches are never inlined.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public bool IsDead() { return false; }

    public virtual GameObject GetHoverObject() { return null; }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0) { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() { return m_inventory; }

    /// <summary>Takes a loose item into the inventory when it fits, and removes it from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop) return false;
        if (!m_inventory.AddItem(drop.m_itemData))
        {
            Message(MessageHud.MessageType.Center, "$inventory_full");
            return false;
        }
        ZNetScene.instance.Destroy(go);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + drop.m_itemData.m_shared.m_name, drop.m_itemData.m_stack);
        return true;
    }

    /// <summary>Uses an item on the aimed object, which decides what it takes; a consumable it refuses is eaten.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        GameObject hover = GetHoverObject();
        Interactable target = hover ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            inventory.RemoveItem(item.m_shared.m_name, 1);
        else
            Message(MessageHud.MessageType.Center, "$msg_cantuseon");
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    /// <summary>What the player aims at; the game's camera ray sets it, here the host does.</summary>
    public GameObject m_hovering;

    public override GameObject GetHoverObject() { return m_hovering; }

    /// <summary>Uses the aimed object's interactable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go ? go.GetComponentInParent<Interactable>() : null;
        if (target != null) target.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount);
    }
}

public class PlayerProfile
{
    private readonly long m_playerID;

    public PlayerProfile(long id) { m_playerID = id; }

    public long GetPlayerID() { return m_playerID; }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile(1);

    private void Awake() { instance = this; }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
}
