/*
 * Stores the custom inventory as a JSON string in the local player's m_customData under a fixed
 * key, and restores it after the player spawns. Harmony prefixes on Game.Logout,
 * Game.SavePlayerProfile and Player.Save each take the current slots from ResourceUI.Instance and
 * save them; Logout also rebuilds the UI. On spawn, a coroutine waits for the Jotunn GUI and the
 * ObjectDB items, creates the UI, loads and validates the slots, and copies clones into the UI.
 * Saves with a version below 2 are re-read as a name-to-count dictionary.
 */
using BepInEx;
using Jotunn.Managers;
using HarmonyLib;
using SimpleJson;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimResourceInventoryMod
{
    public static class ResourceInventorySaveManager
    {
        /// <summary>
        /// The key under m_customData. Renaming it would make existing saves invisible to Load.
        /// </summary>
        private const string SaveKey = "PelteTraResourceInventory";
        private static ResourceInventoryData cachedData;

        public static ResourceInventoryData Load()
        {
            // With no local player there is nowhere to read from, so an empty inventory is
            // returned.
            if (Player.m_localPlayer == null)
                return new ResourceInventoryData();

            try
            {
                if (Player.m_localPlayer.m_customData.ContainsKey(SaveKey))
                {
                    var json = Player.m_localPlayer.m_customData[SaveKey];
                    var data = SimpleJson.SimpleJson.DeserializeObject<ResourceInventoryData>(json);
                    if (data != null)
                    {
                        // Проверка версии и конвертация старого формата
                        if (data.Version < 2)
                        {
                            // The raw JSON is parsed again, because old saves are a plain
                            // name-to-count map, not a versioned object.
                            data = ConvertFromOldFormat(json);
                        }

                        // ВАЛИДАЦИЯ: фильтруем предметы, у которых нет префаба
                        int originalCount = data.Slots.Count;
                        // IsSlotValid may also rewrite a slot's PrefabName while filtering, so
                        // renamed items come back with their current prefab.
                        data.Slots = data.Slots.Where(slot => IsSlotValid(slot)).ToList();
                        int removed = originalCount - data.Slots.Count;
                        if (removed > 0)
                        {
                            UnityEngine.Debug.Log($"[ResourceInventory] Removed {removed} invalid slots (missing mods)");
                        }

                        return data;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse or read error is logged and falls through to an empty inventory.
                UnityEngine.Debug.LogError("[ResourceInventory] Load error: " + ex.Message);
            }

            return new ResourceInventoryData();
        }

        /// <summary>
        /// The checks run in order. A null slot or empty SharedName is rejected. If ObjectDB is not
        /// yet loaded, the slot is kept. An exact PrefabName match is accepted. Otherwise every
        /// ObjectDB item is scanned for a matching shared name.
        /// </summary>
        public static bool IsSlotValid(CustomInventorySlot slot)
        {
            if (slot == null) return false;
            if (string.IsNullOrEmpty(slot.SharedName)) return false;
            if (ObjectDB.instance == null) return true; // Пока ObjectDB не загружен — не удаляем

            // 1. Точный поиск по PrefabName
            if (!string.IsNullOrEmpty(slot.PrefabName))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(slot.PrefabName);
                if (prefab != null)
                {
                    return true;
                }
            }

            // 2. Заплатка: предмет переименовали (например, добавился префикс AshlandsBranch_)
            // Ищем по SharedName
            if (!string.IsNullOrEmpty(slot.SharedName))
            {
                if (ObjectDB.instance.m_items != null)
                {
                    foreach (var item in ObjectDB.instance.m_items)
                    {
                        var itemDrop = item.GetComponent<ItemDrop>();
                        // The first item with an equal shared name wins, and its prefab name is
                        // written back to the slot, so the next save stores the corrected name.
                        if (itemDrop?.m_itemData?.m_shared?.m_name == slot.SharedName)
                        {
                            slot.PrefabName = item.name;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        // Конвертация из старого формата (Dictionary<string, int>) в новый
        private static ResourceInventoryData ConvertFromOldFormat(string json)
        {
            // Each old key is used both as SharedName and as the prefab lookup name. Quality is
            // fixed at 1, and Durability comes from the prefab's max durability when the prefab is
            // found. Any exception yields empty data.
            try
            {
                var oldDict = SimpleJson.SimpleJson.DeserializeObject<Dictionary<string, int>>(json);
                var newData = new ResourceInventoryData();

                foreach (var kvp in oldDict)
                {
                    var slot = new CustomInventorySlot
                    {
                        SharedName = kvp.Key,
                        Stack = kvp.Value,
                        Quality = 1
                    };

                    var prefab = ObjectDB.instance?.GetItemPrefab(kvp.Key);
                    if (prefab != null)
                    {
                        slot.PrefabName = prefab.name;
                        var itemDrop = prefab.GetComponent<ItemDrop>();
                        if (itemDrop?.m_itemData != null)
                        {
                            slot.Durability = itemDrop.m_itemData.m_shared.m_maxDurability;
                        }
                    }

                    newData.Slots.Add(slot);
                }

                return newData;
            }
            catch
            {
                return new ResourceInventoryData();
            }
        }

        public static void Save(ResourceInventoryData data)
        {
            // With no player, data is only kept in cachedData and nothing is written to
            // m_customData.
            if (Player.m_localPlayer == null)
            {
                cachedData = data;
                UnityEngine.Debug.LogWarning("[ResourceInventory] Player not ready, data cached");
                return;
            }

            try
            {
                string json = SimpleJson.SimpleJson.SerializeObject(data);
                // Overwrites the previous JSON under the same key.
                Player.m_localPlayer.m_customData[SaveKey] = json;
                cachedData = data;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[ResourceInventory] Save error: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(Game), "Logout")]
        private static class Game_Logout_Patch
        {
            /// <summary>
            /// Saves before the game's own logout runs, then rebuilds the UI so the next character
            /// starts from a fresh instance.
            /// </summary>
            private static void Prefix()
            {
                if (ResourceUI.Instance != null && ResourceUI.Instance.inventorySlots != null)
                {
                    var data = ResourceUI.Instance.GetSaveData();
                    Save(data);
                }

                ResourceInventoryMod.ResetUI();
            }
        }

        [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
        private static class Game_SavePlayerProfile_Patch
        {
            /// <summary>
            /// Runs before the original method, so m_customData already holds the current JSON when
            /// the profile is written.
            /// </summary>
            private static void Prefix(bool setLogoutPoint)
            {
                if (ResourceUI.Instance != null && ResourceUI.Instance.inventorySlots != null)
                {
                    var data = ResourceUI.Instance.GetSaveData();
                    Save(data);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Save")]
        private static class Player_Save_Patch
        {
            private static void Prefix()
            {
                if (ResourceUI.Instance != null && ResourceUI.Instance.inventorySlots != null)
                {
                    var data = ResourceUI.Instance.GetSaveData();
                    Save(data);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_Patch
        {
            /// <summary>
            /// Only the local player's spawn triggers loading. The coroutine runs on ResourceUI, so
            /// it needs that instance to exist.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                    return;

                // Jotunn создаётся с задержкой, ждём и загружаем
                ResourceInventoryMod.ResourceUI.StartCoroutine(WaitForGUIAndLoad());
            }

            private static IEnumerator WaitForGUIAndLoad()
            {
                // Ждём создания Jotunn GUI
                int attempts = 0;
                // Polls up to 100 times at 0.1 s, about 10 s in all, for Jotunn's front GUI
                // canvas.
                while (GUIManager.CustomGUIFront == null && attempts < 100)
                {
                    yield return new WaitForSeconds(0.1f);
                    attempts++;
                }

                if (GUIManager.CustomGUIFront == null)
                {
                    UnityEngine.Debug.LogError("[ResourceInventory] CustomGUIFront never became available!");
                    yield break;
                }

                // Ждём ObjectDB.instance.m_items
                attempts = 0;
                // Polls up to 50 times at 0.2 s, about 10 s. On timeout it continues anyway, and
                // IsSlotValid then keeps every named slot if ObjectDB is still null.
                while ((ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) && attempts < 50)
                {
                    yield return new WaitForSeconds(0.2f);
                    attempts++;
                }

                // Вызываем EnsureCreated напрямую
                ResourceInventoryMod.ResourceUI.EnsureCreated();

                // Загружаем данные с валидацией
                var data = ResourceInventorySaveManager.Load();

                // Грузим данные в уже созданный UI
                if (ResourceUI.Instance != null && ResourceUI.Instance.IsInitialized)
                {
                    // Replaces the UI's slots with clones, so the UI never shares slot objects
                    // with the loaded data.
                    ResourceUI.Instance.inventorySlots.Clear();
                    foreach (var slot in data.Slots)
                    {
                        ResourceUI.Instance.inventorySlots.Add(slot.Clone());
                    }
                    ResourceUI.Instance.OnResourcesChanged(true);
                    UnityEngine.Debug.Log($"[ResourceInventory] Loaded {data.Slots.Count} valid slots into UI");
                }
            }
        }
    }
}
