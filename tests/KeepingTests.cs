/*
 * Drives the mod's persistence through the game's own save, logout and spawn paths. It checks what
 * is written under Key in the player's custom data, and what the store holds once a new player
 * spawns with that data. PickUp feeds items in through a real pickup. Relog and RelogWith hand the
 * loader a chosen dictionary or raw text and wait for the load, so each load test starts from
 * known input. Other tests cover the clear-inventory setting, which must switch itself back off,
 * and the debug switch, which gates info lines but not warnings; settings changed in a test are
 * restored in finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Example;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using ValheimResourceInventoryMod;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 24–26: saving and loading the store, clearing it, debug logging.</summary>
    public class KeepingTests : HostTest
    {
        /// <summary>
        /// Custom-data entry that holds the saved store; every assertion about saved text reads
        /// this entry.
        /// </summary>
        private const string Key = "PelteTraResourceInventory";

        /// <summary>The player picks up an item lying out of auto-pickup range.</summary>
        private void PickUp(string prefab, int stack, int quality = 1, string customKey = null)
        {
            var drop = SpawnGroundItem(prefab, stack, Player.transform.position + Vector3.forward * 5f, quality);
            // The "yes" marker under customKey lets a test check that an item's custom data
            // survives a save and load; the Pickup assertion below fails the test at once if the
            // pickup is refused.
            if (customKey != null) drop.m_itemData.m_customData[customKey] = "yes";
            Assert.True(Player.Pickup(drop.gameObject));
        }

        /// <summary>Logout, then a new local player spawns with the given custom data and the store loads.</summary>
        private Player Relog(Dictionary<string, string> customData)
        {
            // Logout runs before the old player is destroyed, so the outgoing store is written
            // first; the new player then carries only the given dictionary, and
            // RunUntilStoreLoaded must report that the load finished.
            Game.instance.Logout();
            Object.DestroyImmediate(Player.gameObject);
            var player = Host.SpawnPlayer(customData);
            Assert.True(Host.RunUntilStoreLoaded());
            return player;
        }

        /// <summary>
        /// Puts raw text under Key as the only custom data, so a test can hand the loader any
        /// format, including text that is not JSON.
        /// </summary>
        private Player RelogWith(string json) => Relog(new Dictionary<string, string> { { Key, json } });

        [Fact]
        public void SaveHooksWriteTheStoreAndANewSpawnLoadsIt()
        {
            PickUp("Wood", 15);
            PickUp("SwordIron", 1, 3, "crafted");

            // Each save path is checked on its own: the entry is removed after each assertion, so
            // the next Contains proves that this path wrote it again.
            Game.instance.SavePlayerProfile(false);
            Assert.Contains("$item_sword_iron", Player.m_customData[Key]);
            Player.m_customData.Remove(Key);
            Player.Save();
            Assert.Contains("$item_wood", Player.m_customData[Key]);
            Player.m_customData.Remove(Key);

            var oldUI = UI;
            var oldPanel = Panel;
            // Logout must leave the saved entry in place and replace the UI object; the old panel
            // is only gone one frame later, when Unity's overloaded equality reports the destroyed
            // object as null.
            Game.instance.Logout();
            Assert.True(Player.m_customData.ContainsKey(Key));
            Assert.NotSame(oldUI, UI);
            Frames();
            Assert.True(oldPanel == null);

            Object.DestroyImmediate(Player.gameObject);
            // Spawning with the same dictionary completes the round trip: wood 15, a quality-3
            // sword that kept its "crafted" data, and exactly 2 slots, so nothing was duplicated.
            Host.SpawnPlayer(Player.m_customData);
            Assert.True(Host.RunUntilStoreLoaded());
            Assert.True(UI.IsInitialized);
            Assert.Equal(15, Store.Single(s => s.PrefabName == "Wood").Stack);
            var sword = Store.Single(s => s.PrefabName == "SwordIron");
            Assert.Equal(3, sword.Quality);
            Assert.Equal("yes", sword.CustomData["crafted"]);
            Assert.Equal(2, Store.Count);
        }

        [Fact]
        public void SpawningBeforeGuiAndItemDatabaseWaitsForThem()
        {
            PickUp("Wood", 15);
            Game.instance.Logout();
            var saved = new Dictionary<string, string>(Player.m_customData);

            // The player is spawned in the start scene and kept across scene loads, so the store
            // cannot load yet: no UI after 2 s. In the game scene with the item database emptied
            // the store still stays empty, and the 15 wood load only after the items are put back.
            SceneManager.LoadScene("start");
            var player = Host.SpawnPlayer(saved);
            Object.DontDestroyOnLoad(player.gameObject);
            try
            {
                Wait(2f);
                Assert.False(UI.IsInitialized);
                Host.LoadGameScene();
                var items = ObjectDB.instance.m_items.ToList();
                ObjectDB.instance.m_items.Clear();
                Wait(2f);
                Assert.Empty(Store);
                ObjectDB.instance.m_items.AddRange(items);
                Assert.True(Host.RunUntilStoreLoaded());
                Assert.Equal(15, Store.Single().Stack);
            }
            finally
            {
                // DontDestroyOnLoad would keep the player alive past the test, so it is destroyed
                // here even when an assertion fails.
                Object.DestroyImmediate(player.gameObject);
            }
        }

        [Fact]
        public void LoadDropsMissingPrefabsAndFindsRenamedOnesBySharedName()
        {
            // Three saved slots: the first names a prefab that does not exist and is dropped; the
            // second has an unknown prefab name but its shared name resolves it to Stone; Coal
            // loads as saved. Sorting makes the check independent of store order.
            RelogWith("{\"Slots\":[{\"PrefabName\":\"GoneMod_Thing\",\"SharedName\":\"$item_gone\",\"Stack\":3}," +
                      "{\"PrefabName\":\"Old_Stone\",\"SharedName\":\"$item_stone\",\"Stack\":7}," +
                      "{\"PrefabName\":\"Coal\",\"SharedName\":\"$item_coal\",\"Stack\":2}],\"Version\":2}");
            Assert.Equal(new[] { "Coal:2", "Stone:7" }, Store.Select(s => s.PrefabName + ":" + s.Stack).OrderBy(x => x));
            Assert.Contains(Log, l => l.Contains("Removed 1 invalid slots"));
        }

        [Fact]
        public void OldFormatMapIsConvertedAndUnreadableDataGivesAnEmptyStore()
        {
            // The older layout maps shared names to counts: $item_wood 20 becomes a Wood slot of
            // quality 1, and the unknown name is dropped and counted in the log.
            RelogWith("{\"$item_wood\": 20, \"$item_gone\": 4}");
            var wood = Store.Single();
            Assert.Equal(("Wood", "$item_wood", 20, 1), (wood.PrefabName, wood.SharedName, wood.Stack, wood.Quality));
            Assert.Contains(Log, l => l.Contains("Removed 1 invalid slots"));

            // Text that cannot be parsed gives an empty store and an error-level log line; no
            // exception reaches the test.
            RelogWith("not json {");
            Assert.Empty(Store);
            Assert.Contains(Log, l => l.StartsWith("[Error") && l.Contains("[ResourceInventory] Load error"));
        }

        [Fact]
        public void ClearInventorySettingEmptiesSavesTellsAndResets()
        {
            PickUp("Wood", 15);
            // Removing the saved entry first proves that clearing writes it again.
            Player.m_customData.Remove(Key);

            // Setting the value to true is what triggers the clear; the setting then turns itself
            // back to false so it can be used again.
            ResourceInventoryMod.ClearInventoryAction.Value = true;

            Assert.Empty(Store);
            Assert.Contains("\"Slots\":[]", Player.m_customData[Key]);
            Assert.Contains("Custom inventory cleared!", Player.Messages);
            Assert.False(ResourceInventoryMod.ClearInventoryAction.Value);
        }

        [Fact]
        public void DebugLoggingSwitchesInfoLinesButNotWarnings()
        {
            // Reads the debug switch through the plugin's config by section and key; the test
            // expects it off at the start and turns it off again in finally.
            var debug = (ConfigEntry<bool>)Host.Plugin.Config["System", "Debug logging"];
            Assert.False(debug.Value);
            try
            {
                PickUp("Wood", 1);
                // Pickup info lines appear only while debug is on: none for Wood before the
                // switch, one naming $item_stone after it.
                Assert.DoesNotContain(Log, l => l.Contains("[InfinityInventory] AddItemFromPickup"));
                debug.Value = true;
                PickUp("Stone", 1);
                Assert.Contains(Log, l => l.Contains("[InfinityInventory] AddItemFromPickup: $item_stone"));

                // With the GUI gone a pickup stays vanilla and the postponed creation is warned of.
                debug.Value = false;
                // ResetUI plus destroying the custom GUI root leaves the mod nothing to build on.
                // The coal then goes into the vanilla bag (count 1), and a warning is logged even
                // though debug is off.
                ResourceInventoryMod.ResetUI();
                Object.DestroyImmediate(GUIManager.CustomGUIFront);
                PickUp("Coal", 1);
                Assert.Contains(Log, l => l.StartsWith("[Warning") && l.Contains("[InfinityInventory] EnsureCreated"));
                Assert.Equal(1, Player.GetInventory().CountItems("$item_coal"));
                // Loading the game scene recreates the GUI root, and half a second later the UI is
                // initialized again.
                Host.LoadGameScene();
                Wait(0.5f);
                Assert.True(UI.IsInitialized);
            }
            finally
            {
                debug.Value = false;
            }
        }
    }
}
