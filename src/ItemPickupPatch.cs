/*
 * Intercepts Humanoid.Pickup so that items a player picks up go into the resource store held by
 * ResourceInventoryMod.ResourceUI instead of the normal bag. When the player, ObjectDB and the UI
 * are all ready, the prefix hands the item data to AddItemFromPickup, marks the item as known,
 * destroys the ground object and shows a top-left message. It then skips the vanilla pickup while
 * reporting success. A failed readiness check or an exception in the main body returns true, so
 * the game's own pickup runs instead.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimResourceInventoryMod
{
    /// <summary>
    /// Patches the Humanoid.Pickup method so the local player's pickups
    /// go into the resource inventory.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup), new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
    public static class ItemPickupPatch
    {
        // In a Harmony prefix, returning true lets the original Pickup run. Returning false skips
        // it, and whatever was written to __result becomes Pickup's return value.
        [HarmonyPrefix]
        private static bool PrefixPickup(Humanoid __instance, GameObject go, bool autoequip, bool autoPickupDelay, ref bool __result)
        {
            try
            {
                if (!(__instance is Player))
                    return true;

                if (go == null)
                    return true;

                ItemDrop itemDrop = go.GetComponent<ItemDrop>();
                if (itemDrop?.m_itemData == null)
                    return true;

                if (Player.m_localPlayer == null)
                {
                    Debug.LogWarning("[ItemPickupPatch] Player.m_localPlayer is null, using vanilla pickup");
                    return true;
                }

                if (ObjectDB.instance == null)
                {
                    Debug.LogWarning("[ItemPickupPatch] ObjectDB not ready, using vanilla pickup");
                    return true;
                }

                // The UI object is created lazily on the first qualifying pickup. If EnsureCreated
                // cannot bring it to the initialized state, this pickup falls back to vanilla and
                // the item goes to the normal inventory.
                if (ResourceInventoryMod.ResourceUI == null)
                {
                    ResourceInventoryMod.ResourceUI = new ResourceUI();
                }

                ResourceInventoryMod.ResourceUI.EnsureCreated();

                if (!ResourceInventoryMod.ResourceUI.IsInitialized)
                {
                    Debug.LogWarning("[ItemPickupPatch] UI not ready, using vanilla pickup");
                    return true;
                }

                // The item is added to the store before the ground object is destroyed. If
                // AddItemFromPickup throws, the outer catch returns true and vanilla pickup runs
                // on the object, which still exists.
                ResourceInventoryMod.ResourceUI.AddItemFromPickup(itemDrop.m_itemData);

                try
                {
                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.AddKnownItem(itemDrop.m_itemData);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[ItemPickupPatch] AddKnownItem failed: {ex.Message}");
                }

                // From here on the item exists only in the store. The message block has its own
                // empty catch, so a failure while building or showing the message cannot turn a
                // finished pickup into a vanilla one.
                DestroyGroundItemSafely(go);

                try
                {
                    if (Player.m_localPlayer != null)
                    {
                        string itemName = itemDrop.m_itemData.m_shared.m_name;
                        int quality = itemDrop.m_itemData.m_quality;
                        int stack = itemDrop.m_itemData.m_stack;

                        string pickupMsg = $"Picked up: {itemName}";
                        // For an item named X with quality 3 and stack 20, this gives "Picked up:
                        // X [3★] x20". With quality 1 and stack 1 it gives just "Picked up: X".
                        if (quality > 1)
                            pickupMsg += $" [{quality}★]";
                        if (stack > 1)
                            pickupMsg += $" x{stack}";

                        Player.m_localPlayer.Message(
                            MessageHud.MessageType.TopLeft,
                            pickupMsg,
                            0,
                            null
                        );
                    }
                }
                catch {}

                // Reports the pickup as successful to the caller even though the original method
                // never ran.
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ItemPickupPatch] Error: {ex}");
                return true;
            }
        }

        // A networked drop with a valid ZNetView is first claimed by this client, then destroyed
        // through ZNetScene, so the removal goes through the network scene and not only the local
        // object. If ZNetScene.instance is null, the ?. skips the call and the object stays in the
        // world.
        private static void DestroyGroundItemSafely(GameObject go)
        {
            if (go == null) return;

            try
            {
                ZNetView? nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    nv.ClaimOwnership();
                    ZNetScene.instance?.Destroy(go);
                }
                else
                {
                    // Objects without a valid network view are only local, so a plain Unity
                    // destroy is enough.
                    UnityEngine.Object.Destroy(go);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemPickupPatch] Failed to destroy item: {ex.Message}");
                // If the networked path throws, the object is still destroyed locally as a last
                // resort.
                UnityEngine.Object.Destroy(go);
            }
        }
    }
}
