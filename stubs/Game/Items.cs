// Stand-in for the game's item types (not the real Valheim): ItemDrop with its item data and shared
// data, the item database ObjectDB, and the Vector2i grid position. Plain data, no world behaviour.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // An instance points its drop prefab at the database prefab of the same name ("Wood(Clone)" -> "Wood").
    private void Awake()
    {
        if (ObjectDB.instance == null) return;
        string prefabName = name;
        int cut = prefabName.IndexOf('(');
        if (cut > 0) prefabName = prefabName.Substring(0, cut).Trim();
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
    }

    public void SetQuality(int quality) => m_itemData.m_quality = quality;

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        internal Vector2i m_gridPos;

        // A copy with its own custom-data dictionary; the shared data stays shared.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        internal float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        // Unlocalized text: the description token plus quality, durability and weight lines.
        public string GetTooltip(int stackOverride = -1)
        {
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder(m_shared.m_description);
            if (m_shared.m_maxQuality > 1)
                sb.Append("\n$item_quality: <color=orange>").Append(m_quality).Append("</color>");
            if (m_shared.m_useDurability)
                sb.Append("\n$item_durability: <color=orange>").Append(m_durability.ToString("0", ci))
                  .Append('/').Append(GetMaxDurability(m_quality).ToString("0", ci)).Append("</color>");
            sb.Append("\n$item_weight: <color=orange>").Append(GetWeight(stackOverride).ToString("0.0", ci)).Append("</color>");
            return sb.ToString().TrimStart('\n');
        }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization,
            Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir,
            Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            internal float m_durabilityPerLevel = 50f;
            public float m_food;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Points each prefab's item data at its prefab (on waking: the host fills m_items before that).
    private void UpdateRegisters()
    {
        foreach (var prefab in m_items)
        {
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null) drop.m_itemData.m_dropPrefab = prefab;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (var prefab in m_items)
            if (prefab != null && prefab.name == name) return prefab;
        return null;
    }
}
