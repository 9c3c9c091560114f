// Stand-in for the game's Smelter and Fermenter (not the real Valheim): stations with a ZNetView
// beside them whose RPCs change their ZDO (fuel, ore queue, fermenter content); their vanilla paths
// take from the user's bag. Nothing is smelted or fermented over time.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_maxOre = 10;
    public float m_addOreAnimationDuration;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Animator[] m_animators = new Animator[0];

    private ZNetView m_nview;
    private float m_addedOreTime = -1000f;

    private void Awake() => m_nview = StationUtil.NView(this);

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    private int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);

    private bool IsItemAllowed(string itemName) => m_conversion.Any(c => StationUtil.Matches(c.m_from, itemName));

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        return StationUtil.AddFuel(user, item, m_fuelItem, GetFuel(), m_maxFuel, m_nview);
    }

    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        var input = StationUtil.ConversionInput(user, ref item, m_conversion.Select(c => c.m_from));
        if (input == null) return false;
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        item = StationUtil.PieceOf(user.GetInventory(), item);
        if (item == null) return false;
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", input.gameObject.name);
        m_addedOreTime = Time.time;
        return true;
    }

    private void RPC_AddFuel(long sender)
    {
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    // Queues the ore by prefab name: "item0".."itemN" and the queue size.
    private void RPC_AddOre(long sender, string name)
    {
        // No ownership check is made here, whereas the game's handler returns unless this peer
        // owns the smelter's ZDO.
        if (!IsItemAllowed(name)) return;
        var zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
    }
}

public class Fermenter : MonoBehaviour
{
    /// <summary>
    /// Only empty and loaded are told apart here, whereas the game's fermenter also has Exposed and
    /// Ready states, and its Interact taps a ready fermenter.
    /// </summary>
    public enum Status { Empty, Fermenting }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    // Host side: whether the world puts a roof over the fermenter, and whether it stands open to the sky.
    public bool m_roofOverhead = true;
    public bool m_openToSky;

    private ZNetView m_nview;
    private bool m_hasRoof = true;
    private bool m_exposed;

    private void Awake() => m_nview = StationUtil.NView(this);

    private Status GetStatus() => m_nview.GetZDO().GetString(ZDOVars.s_content) == "" ? Status.Empty : Status.Fermenting;

    // Cover as the world has it, set from the host side.
    private void UpdateCover(float dt, bool forceUpdate)
    {
        m_hasRoof = m_roofOverhead;
        m_exposed = m_openToSky;
    }

    private bool IsItemAllowed(string itemName) => m_conversion.Any(c => StationUtil.Matches(c.m_from, itemName));

    private ItemDrop.ItemData FindCookableItem(Inventory inventory) => StationUtil.FindFirst(inventory, m_conversion.Select(c => c.m_from));

    private string PrefabNameOf(ItemDrop.ItemData item) => m_conversion.FirstOrDefault(c => StationUtil.Matches(c.m_from, item))?.m_from.gameObject.name;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!PrivateArea.CheckAccess(transform.position)) return false;
        if (GetStatus() != Status.Empty) return false;
        return AddFromBag(user, item);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position)) return true;
        if (GetStatus() != Status.Empty) return false;
        UpdateCover(0f, true);
        if (!m_hasRoof)
        {
            user.Message(MessageHud.MessageType.Center, "$piece_fermenter_needroof");
            return false;
        }
        if (m_exposed)
        {
            user.Message(MessageHud.MessageType.Center, "$piece_fermenter_exposed");
            return false;
        }
        var item = FindCookableItem(user.GetInventory());
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        return AddFromBag(user, item);
    }

    private bool AddFromBag(Humanoid user, ItemDrop.ItemData item)
    {
        string prefabName = PrefabNameOf(item);
        if (prefabName == null) return false;
        var piece = StationUtil.PieceOf(user.GetInventory(), item);
        if (piece == null) return false;
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        user.GetInventory().RemoveItem(piece, 1);
        m_nview.InvokeRPC("RPC_AddItem", prefabName);
        return true;
    }

    // Loads the fermenter with the item's prefab name.
    private void RPC_AddItem(long sender, string name)
    {
        if (GetStatus() != Status.Empty || !IsItemAllowed(name)) return;
        m_nview.GetZDO().Set(ZDOVars.s_content, name);
    }
}
