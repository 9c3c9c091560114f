// Stand-in for the game's CookingStation and Fireplace (not the real Valheim): stations with a
// ZNetView beside them whose RPCs change their ZDO (cooking slots "slot"+i, fuel); their vanilla
// paths take from the user's bag. Nothing cooks or burns down over time: the host puts a finished
// item into a slot through the ZDO.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public bool m_requireFire = true;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    // Host side: whether a fire burns under the station.
    public bool m_fireLit = true;

    private ZNetView m_nview;
    /// <summary>
    /// These slots are built in Awake from the children's names, whereas the game's prefabs assign
    /// them in the inspector.
    /// </summary>
    private Transform[] m_slots;

    // The slots are the children named "slot..."; three are made when there are none.
    private void Awake()
    {
        m_nview = StationUtil.NView(this);
        var slots = new List<Transform>();
        foreach (Transform child in transform)
            if (child.name.StartsWith("slot")) slots.Add(child);
        for (int i = 0; i < 3 && slots.Count == i; i++)
        {
            var go = new GameObject("slot" + i);
            go.transform.SetParent(transform, false);
            slots.Add(go.transform);
        }
        m_slots = slots.ToArray();
    }

    private ZDO Zdo => m_nview.GetZDO();
    private float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel);
    /// <summary>
    /// This comes from a field set on the host side, whereas the game looks for an actual fire at
    /// the station.
    /// </summary>
    private bool IsFireLit() => m_fireLit;

    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (Zdo.GetString("slot" + i) == "") return i;
        return -1;
    }

    private bool IsItemAllowed(string itemName) => m_conversion.Any(c => StationUtil.Matches(c.m_from, itemName));

    private GameObject GetDonePrefab(string itemName)
    {
        if (m_overCookedItem != null && m_overCookedItem.gameObject.name == itemName) return m_overCookedItem.gameObject;
        foreach (var conversion in m_conversion)
            if (conversion.m_to != null && conversion.m_to.gameObject.name == itemName) return conversion.m_to.gameObject;
        return null;
    }

    private bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (GetDonePrefab(Zdo.GetString("slot" + i)) != null) return true;
        return false;
    }

    private ItemDrop.ItemData FindCookableItem(Inventory inventory) => StationUtil.FindFirst(inventory, m_conversion.Select(c => c.m_from));

    public bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item) => UseStation(user, item);

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && UseStation(user, null);

    public bool OnInteract(Humanoid user) => UseStation(user, null);

    // A finished item is taken first; otherwise the item (or the first cookable one in the bag) goes on.
    private bool UseStation(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveDoneItem())
        {
            m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position, 1);
            return true;
        }
        var input = StationUtil.ConversionInput(user, ref item, m_conversion.Select(c => c.m_from));
        if (input == null) return false;
        if (m_requireFire && !IsFireLit())
        {
            user.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return false;
        }
        if (GetFreeSlot() == -1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
            return false;
        }
        var piece = StationUtil.PieceOf(user.GetInventory(), item);
        if (piece == null) return false;
        user.GetInventory().RemoveItem(piece, 1);
        m_nview.InvokeRPC("RPC_AddItem", input.gameObject.name);
        return true;
    }

    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        return StationUtil.AddFuel(user, item, m_fuelItem, GetFuel(), m_maxFuel, m_nview);
    }

    // The names in the bag the switch can take (no switch means the food switch).
    public bool TryGetItems(Player player, Switch switchRef, List<string> items)
    {
        items.Clear();
        var bag = player.GetInventory();
        if (switchRef == null || switchRef == m_addFoodSwitch)
        {
            foreach (var conversion in m_conversion)
            {
                string name = conversion.m_from != null ? conversion.m_from.m_itemData.m_shared.m_name : null;
                if (name != null && bag.HaveItem(name) && !items.Contains(name)) items.Add(name);
            }
        }
        else if (switchRef == m_addFuelSwitch && m_fuelItem != null && bag.HaveItem(m_fuelItem.m_itemData.m_shared.m_name))
            items.Add(m_fuelItem.m_itemData.m_shared.m_name);
        return items.Count > 0;
    }

    public bool CanUseItems(Player player, Switch switchRef, bool sendErrorMessage)
    {
        string error = null;
        bool result = false;
        if (switchRef == null || switchRef == m_addFoodSwitch)
        {
            if (m_requireFire && !IsFireLit()) error = "$msg_needfire";
            else if (GetFreeSlot() == -1) error = "$msg_nocookroom";
            else result = FindCookableItem(player.GetInventory()) != null;
        }
        else if (switchRef == m_addFuelSwitch)
        {
            if (GetFuel() > m_maxFuel - 1) error = "$msg_itsfull";
            else result = m_fuelItem != null && player.GetInventory().HaveItem(m_fuelItem.m_itemData.m_shared.m_name);
        }
        if (error != null && sendErrorMessage) player.Message(MessageHud.MessageType.Center, error);
        return result;
    }

    // Puts the item (prefab name) into the first free slot, uncooked.
    private void RPC_AddItem(long sender, string itemName)
    {
        // No ownership check is made here, whereas the game's handler returns unless this peer
        // owns the station's ZDO.
        if (!IsItemAllowed(itemName)) return;
        int slot = GetFreeSlot();
        if (slot == -1) return;
        Zdo.Set("slot" + slot, itemName);
        Zdo.Set("slot" + slot, 0f);
        Zdo.Set("slotstatus" + slot, 0);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, itemName);
    }

    // Drops the first finished item (amount of it) at the user's feet and clears its slot.
    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            var prefab = GetDonePrefab(Zdo.GetString("slot" + i));
            if (prefab == null) continue;
            var drop = Instantiate(prefab, userPoint, Quaternion.identity).GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData.m_stack = amount;
            Zdo.Set("slot" + i, "");
            Zdo.Set("slot" + i, 0f);
            Zdo.Set("slotstatus" + i, 0);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
            return;
        }
    }

    // Nothing is drawn here.
    private void RPC_SetSlotVisual(long sender, int slot, string itemName) { }

    private void RPC_AddFuel(long sender) => Zdo.Set(ZDOVars.s_fuel, Mathf.Min(GetFuel() + 1f, m_maxFuel));
}

public class Fireplace : MonoBehaviour
{
    [Serializable]
    public class FireworkItem
    {
        public ItemDrop m_fireworkItem;
        public int m_fireworkItemCount = 1;
        public EffectList m_fireworksEffects = new EffectList();
    }

    public ItemDrop m_fuelItem;
    public bool m_infiniteFuel;
    public float m_maxFuel = 10f;
    public bool m_canRefill = true;
    public FireworkItem[] m_fireworkItemList = new FireworkItem[0];
    public float m_fireworksMaxRandomAngle = 5f;
    public EffectList m_fuelAddedEffects = new EffectList();

    private ZNetView m_nview;

    private void Awake() => m_nview = StationUtil.NView(this);

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    private string FuelName => m_fuelItem.m_itemData.m_shared.m_name;

    private bool IsFull() => Mathf.CeilToInt(GetFuel()) >= m_maxFuel;

    /// <summary>
    /// Only fuel counts here, whereas the game's fire also stops burning when it gets wet.
    /// </summary>
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_name == FuelName) return !m_infiniteFuel && AddFuelFromBag(user);
        foreach (var firework in m_fireworkItemList)
        {
            string name = firework.m_fireworkItem.m_itemData.m_shared.m_name;
            if (item.m_shared.m_name != name) continue;
            if (!IsBurning())
            {
                user.Message(MessageHud.MessageType.Center, "$msg_firenotburning");
                return true;
            }
            if (user.GetInventory().CountItems(name) < firework.m_fireworkItemCount)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_toofew " + name);
                return true;
            }
            user.GetInventory().RemoveItem(name, firework.m_fireworkItemCount);
            user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_throwinfire", name));
            firework.m_fireworksEffects.Create(transform.position, Quaternion.identity);
            m_fuelAddedEffects.Create(transform.position, transform.rotation);
            return true;
        }
        return false;
    }

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_canRefill && !m_infiniteFuel && AddFuelFromBag(user);

    private bool AddFuelFromBag(Humanoid user)
    {
        if (IsFull())
        {
            user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_cantaddmore", FuelName));
            return false;
        }
        if (!user.GetInventory().HaveItem(FuelName))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + FuelName);
            return false;
        }
        user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_fireadding", FuelName));
        user.GetInventory().RemoveItem(FuelName, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
        return true;
    }

    // The fuel and firework names in the bag.
    public bool TryGetItems(Player player, List<string> items)
    {
        items.Clear();
        var bag = player.GetInventory();
        if (!m_infiniteFuel && bag.HaveItem(FuelName)) items.Add(FuelName);
        foreach (var firework in m_fireworkItemList)
        {
            string name = firework.m_fireworkItem.m_itemData.m_shared.m_name;
            if (bag.HaveItem(name) && !items.Contains(name)) items.Add(name);
        }
        return items.Count > 0;
    }

    public bool CanUseItems(Player player, bool sendErrorMessage)
    {
        if (m_infiniteFuel || !player.GetInventory().HaveItem(FuelName)) return false;
        if (!IsFull()) return true;
        if (sendErrorMessage)
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_cantaddmore", FuelName));
        return false;
    }

    private void RPC_AddFuel(long sender) => m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(GetFuel() + 1f, m_maxFuel));
}
