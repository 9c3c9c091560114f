/*
 * Holds one stack of items outside the game's own inventory as plain serializable fields, and
 * converts it to and from the game's ItemDrop.ItemData. FromItemData copies an item's per-instance
 * values and custom data and derives a Rarity label from one custom-data entry; ToItemData finds
 * the prefab in ObjectDB, clones its item data and writes the stored values back. Stacking rules
 * depend on the item type, which is resolved lazily from ObjectDB and cached, and GetRarityColor
 * caches its tint the same way.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimResourceInventoryMod
{
	[System.Serializable]
	public class CustomInventorySlot
	{
		/// <summary>
		/// ObjectDB prefab key; it may be empty, in which case lookups fall back to SharedName, and
		/// GetItemType fills it in once it finds a match.
		/// </summary>
		public string PrefabName;
		/// <summary>
		/// Shared item name; the cooking patches and CanStackWith match slots by this value.
		/// </summary>
		public string SharedName;
		public int Stack = 1;
		public int Quality = 1;
		public float Durability = 100f;
		public int Variant = 0;
		public int WorldLevel = 0;
		public long CrafterID = 0;
		public string CrafterName = "";
		public int MaxStackSize = 1;
		/// <summary>
		/// Copy of the item's custom data; Clone copies it into a new dictionary, so edits to a
		/// clone do not reach the original.
		/// </summary>
		public Dictionary<string, string> CustomData = new Dictionary<string, string>();
		public string Rarity = "";
		
		/// <summary>
		/// Null means not resolved yet.
		/// </summary>
		private ItemDrop.ItemData.ItemType? _cachedItemType = null;
		private Color? _cachedRarityColor = null;
		
		/// <summary>
		/// Types kept one per slot; any type not listed, including None when the type cannot be
		/// resolved, counts as stackable.
		/// </summary>
		private static readonly HashSet<ItemDrop.ItemData.ItemType> UniqueItemTypes = new HashSet<ItemDrop.ItemData.ItemType>
		{
			ItemDrop.ItemData.ItemType.OneHandedWeapon,
			ItemDrop.ItemData.ItemType.Bow,
			ItemDrop.ItemData.ItemType.Shield,
			ItemDrop.ItemData.ItemType.Helmet,
			ItemDrop.ItemData.ItemType.Chest,
			ItemDrop.ItemData.ItemType.Customization,
			ItemDrop.ItemData.ItemType.Legs,
			ItemDrop.ItemData.ItemType.Hands,
			ItemDrop.ItemData.ItemType.TwoHandedWeapon,
			ItemDrop.ItemData.ItemType.Torch,
			ItemDrop.ItemData.ItemType.Tool,
			ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
			ItemDrop.ItemData.ItemType.Trinket,
			ItemDrop.ItemData.ItemType.Shoulder,
			ItemDrop.ItemData.ItemType.Utility,
			ItemDrop.ItemData.ItemType.Attach_Atgeir
		};
		
		public bool IsUnique
		{
			get
			{
				var itemType = GetItemType();
				return UniqueItemTypes.Contains(itemType);
			}
		}
		
		public bool CanDoStackOperations()
		{
			return !IsUnique;
		}
		
		/// <summary>
		/// Two slots stack only when their shared names are equal and neither is unique; quality,
		/// durability and custom data are not compared.
		/// </summary>
		public bool CanStackWith(CustomInventorySlot other)
		{
			if (other == null)
				return false;
				
			if (SharedName != other.SharedName)
				return false;
				
			if (this.IsUnique || other.IsUnique)
				return false;
				
			return true;
		}
		
		/// <summary>
		/// The color is computed on the first call and cached, so changing Rarity later leaves it
		/// unchanged. Labels are matched by substring in the order magic, rare, epic, legendary,
		/// mythic, and the first hit wins; an empty or unknown label gives white. Every tint has
		/// alpha 0.08.
		/// </summary>
		public Color GetRarityColor()
		{
			if (_cachedRarityColor.HasValue)
				return _cachedRarityColor.Value;
				
			if (string.IsNullOrEmpty(Rarity))
			{
				_cachedRarityColor = Color.white;
				return Color.white;
			}
			
			Color color = Color.white;
			string rarityLower = Rarity.ToLower();
			
			if (rarityLower == "magic" || rarityLower.Contains("magic"))
				color = new Color(0.2f, 0.5f, 1f, 0.08f);
			else if (rarityLower == "rare" || rarityLower.Contains("rare"))
				color = new Color(1f, 1f, 0.2f, 0.08f);
			else if (rarityLower == "epic" || rarityLower.Contains("epic"))
				color = new Color(0.7f, 0.2f, 1f, 0.08f);
			else if (rarityLower == "legendary" || rarityLower.Contains("legendary"))
				color = new Color(0f, 0.7f, 0.7f, 0.08f);
			else if (rarityLower == "mythic" || rarityLower.Contains("mythic"))
				color = new Color(1f, 0.5f, 0f, 0.08f);
			
			_cachedRarityColor = color;
			return color;
		}
		
		private ItemDrop.ItemData.ItemType GetItemType()
		{
			if (_cachedItemType.HasValue)
				return _cachedItemType.Value;
				
			// Returns None without caching while ObjectDB is absent, so a later call tries again.
			if (ObjectDB.instance == null)
				return ItemDrop.ItemData.ItemType.None;
				
			if (!string.IsNullOrEmpty(PrefabName))
			{
				GameObject prefab = ObjectDB.instance.GetItemPrefab(PrefabName);
				if (prefab != null)
				{
					ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
					if (itemDrop?.m_itemData?.m_shared != null)
					{
						_cachedItemType = itemDrop.m_itemData.m_shared.m_itemType;
						return _cachedItemType.Value;
					}
				}
			}
			
			// Fallback scan over every ObjectDB item; on a match it also records the prefab name
			// so later lookups go straight to the prefab.
			if (!string.IsNullOrEmpty(SharedName))
			{
				foreach (var prefab in ObjectDB.instance.m_items)
				{
					var itemDrop = prefab.GetComponent<ItemDrop>();
					if (itemDrop?.m_itemData?.m_shared?.m_name == SharedName)
					{
						_cachedItemType = itemDrop.m_itemData.m_shared.m_itemType;
						PrefabName = prefab.name;
						return _cachedItemType.Value;
					}
				}
			}
			
			// An unresolved type is not cached, so each call repeats the lookups.
			return ItemDrop.ItemData.ItemType.None;
		}
		
		/// <summary>
		/// The cached type and color are copied as well, so the clone needs no fresh ObjectDB
		/// lookup.
		/// </summary>
		public CustomInventorySlot Clone()
		{
			return new CustomInventorySlot
			{
				PrefabName = this.PrefabName,
				SharedName = this.SharedName,
				Stack = this.Stack,
				Quality = this.Quality,
				Durability = this.Durability,
				Variant = this.Variant,
				WorldLevel = this.WorldLevel,
				CrafterID = this.CrafterID,
				CrafterName = this.CrafterName,
				MaxStackSize = this.MaxStackSize,
				CustomData = new Dictionary<string, string>(this.CustomData),
				_cachedItemType = this._cachedItemType,
				Rarity = this.Rarity,
				_cachedRarityColor = this._cachedRarityColor
			};
		}
		
		/// <summary>
		/// Returns null for null input; a missing prefab or shared data gives empty names and a
		/// maximum stack of 1.
		/// </summary>
		public static CustomInventorySlot FromItemData(ItemDrop.ItemData item)
		{
			if (item == null)
				return null;
				
			var slot = new CustomInventorySlot
			{
				PrefabName = item.m_dropPrefab?.name ?? "",
				SharedName = item.m_shared?.m_name ?? "",
				Stack = item.m_stack,
				Quality = item.m_quality,
				Durability = item.m_durability,
				Variant = item.m_variant,
				WorldLevel = item.m_worldLevel,
				CrafterID = item.m_crafterID,
				CrafterName = item.m_crafterName,
				MaxStackSize = item.m_shared?.m_maxStackSize ?? 1,
				_cachedItemType = item.m_shared?.m_itemType
			};
			
			if (item.m_customData != null)
			{
				foreach (var kvp in item.m_customData)
				{
					slot.CustomData[kvp.Key] = kvp.Value;
				}
				
				// Rarity is read from the text stored under this key: a Rarity field of 0 to 4
				// maps to Magic, Rare, Epic, Legendary or Mythic, matched with or without a space
				// after the colon; any other content leaves Rarity empty.
				var magicComponentKey = "modmaker.mods.epicloot#EpicLoot.MagicItemComponent";
				if (item.m_customData.TryGetValue(magicComponentKey, out var magicData))
				{
					if (magicData.Contains("\"Rarity\": 0") || magicData.Contains("\"Rarity\":0"))
						slot.Rarity = "Magic";
					else if (magicData.Contains("\"Rarity\": 1") || magicData.Contains("\"Rarity\":1"))
						slot.Rarity = "Rare";
					else if (magicData.Contains("\"Rarity\": 2") || magicData.Contains("\"Rarity\":2"))
						slot.Rarity = "Epic";
					else if (magicData.Contains("\"Rarity\": 3") || magicData.Contains("\"Rarity\":3"))
						slot.Rarity = "Legendary";
					else if (magicData.Contains("\"Rarity\": 4") || magicData.Contains("\"Rarity\":4"))
						slot.Rarity = "Mythic";
				}
			}
			
			return slot;
		}

		/// <summary>
		/// Returns null when ObjectDB is missing or no prefab matches by PrefabName or, failing
		/// that, by SharedName.
		/// </summary>
		public ItemDrop.ItemData ToItemData()
		{
			if (ObjectDB.instance == null)
				return null;

			GameObject prefab = null;

			if (!string.IsNullOrEmpty(PrefabName))
				prefab = ObjectDB.instance.GetItemPrefab(PrefabName);

			if (prefab == null && !string.IsNullOrEmpty(SharedName))
			{
				foreach (var p in ObjectDB.instance.m_items)
				{
					var iDrop = p.GetComponent<ItemDrop>();
					if (iDrop?.m_itemData?.m_shared?.m_name == SharedName)
					{
						prefab = p;
						break;
					}
				}
			}
			
			if (prefab == null)
				return null;

			var baseItemDrop = prefab.GetComponent<ItemDrop>();
			if (baseItemDrop?.m_itemData == null)
				return null;

			// Starts from a clone of the prefab's item data and overwrites only the per-instance
			// fields, then points m_dropPrefab at the matched prefab.
			var item = baseItemDrop.m_itemData.Clone();
			
			item.m_stack = Stack;
			item.m_quality = Quality;
			item.m_durability = Durability;
			item.m_variant = Variant;
			item.m_worldLevel = WorldLevel;
			item.m_crafterID = CrafterID;
			item.m_crafterName = CrafterName;
			
			item.m_dropPrefab = prefab;
			
			// Cleared first, so the result carries exactly the stored custom-data entries.
			item.m_customData.Clear();
			foreach (var kvp in CustomData)
			{
				item.m_customData[kvp.Key] = kvp.Value;
			}
			
			return item;
		}
	}
}
