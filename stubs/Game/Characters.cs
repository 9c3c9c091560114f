// Stand-in for the game's characters (not the real Valheim): Character (messages recorded for the
// host), Humanoid (a bag and pickup), Player (the local player, custom data, foods, known items,
// auto pickup, skills) and the MessageHud/Skills enums they use.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { Cooking }
}

public class Character : MonoBehaviour
{
    // Host side: every message this character was told, as given (unlocalized).
    public readonly List<string> Messages = new List<string>();

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => Messages.Add(msg);
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    // Vanilla: the item goes into the bag and the ground object is destroyed; false when no room.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null) return false;
        if (!m_inventory.AddItem(drop.m_itemData))
        {
            Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        if (go.GetComponent<ZNetView>() != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public class Food
    {
        public string m_name;
    }

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public List<Food> m_foods = new List<Food>();
    private float m_autoPickupRange = 2f;
    private float m_maxCarryWeight = 300f;

    // Host side: shared names made known, and the total raised per skill.
    public readonly HashSet<string> KnownItems = new HashSet<string>();
    public readonly Dictionary<Skills.SkillType, float> SkillRaises = new Dictionary<Skills.SkillType, float>();

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // The game's spawn makes the spawned player the local one.
    public void SetLocalPlayer() => m_localPlayer = this;

    private void Update()
    {
        if (m_localPlayer == this) AutoPickup(Time.deltaTime);
    }

    // Picks up active ground items in range that fit in the bag and under the carry weight.
    private void AutoPickup(float dt)
    {
        foreach (ItemDrop item in FindObjectsOfType<ItemDrop>())
        {
            if (item.m_itemData == null) continue;
            var nview = item.GetComponent<ZNetView>();
            if (nview != null && !nview.IsValid()) continue;
            if (Vector3.Distance(item.transform.position, transform.position) > m_autoPickupRange) continue;
            if (!m_inventory.CanAddItem(item.m_itemData, item.m_itemData.m_stack)) continue;
            float weight = item.m_itemData.GetWeight();
            if (m_inventory.GetTotalWeight() + weight > GetMaxCarryWeight()) continue;
            Pickup(item.gameObject);
        }
    }

    public float GetMaxCarryWeight() => m_maxCarryWeight;

    public void AddKnownItem(ItemDrop.ItemData item) => KnownItems.Add(item.m_shared.m_name);

    // The game writes the profile here; nothing is written in this stand-in.
    public void Save() { }

    public void OnSpawned(bool spawnValkyrie) { }

    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        foreach (var food in m_foods)
            if (food.m_name == item.m_shared.m_name) return false;
        return m_foods.Count < 3;
    }

    // Eats one piece of the item from the given inventory (the item itself, or a stack of its name).
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel)) return false;
        var piece = StationUtil.PieceOf(inventory, item);
        if (piece == null) return false;
        m_foods.Add(new Food { m_name = item.m_shared.m_name });
        inventory.RemoveItem(piece, 1);
        return true;
    }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        SkillRaises.TryGetValue(skill, out float total);
        SkillRaises[skill] = total + value;
    }
}
