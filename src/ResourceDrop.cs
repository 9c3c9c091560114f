/*
 * Handles left clicks on a store slot and drops items from it into the world near the local
 * player. OnPointerClick checks the drop-one and drop-all shortcuts, whose main key must be the
 * left mouse button. DropItem then copies the slot into an ItemData with the chosen count and asks
 * TryDropItemToWorld to place it. Placement first tries a static ItemDrop.DropItem found by
 * reflection, and otherwise instantiates the item's drop prefab. The slot's stack is reduced only
 * after placement succeeds, and an emptied slot is removed from the UI's list before the UI is
 * told that resources changed.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using BepInEx.Configuration;

namespace ValheimResourceInventoryMod
{
  public class ResourceDrop : MonoBehaviour, IPointerClickHandler
  {
    private CustomInventorySlot slot;
    private ResourceUI resourceUI;

    public void Init(string name, int count, ResourceUI ui)
    {
      resourceUI = ui;
    }

    public void SetData(string name, int count)
    {
    }

    public void SetSlot(CustomInventorySlot itemSlot)
    {
      slot = itemSlot;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
      if (eventData.button != PointerEventData.InputButton.Left) return;
      if (resourceUI == null || slot == null) return;

      KeyboardShortcut dropOne = ResourceInventoryMod.HotkeyDropOne.Value;
      KeyboardShortcut dropAll = ResourceInventoryMod.HotkeyDropAll.Value;

      // Drop-one is checked first, so when both shortcuts match, a single item drops.
      if (dropOne.MainKey == KeyCode.Mouse0 && ResourceInventoryMod.IsShortcutPressed(dropOne, KeyCode.Mouse0))
      {
        DropItem(1);
      }
      else if (dropAll.MainKey == KeyCode.Mouse0 && ResourceInventoryMod.IsShortcutPressed(dropAll, KeyCode.Mouse0))
      {
        // Drop-all takes the whole stack, but only when the slot allows stack operations.
        if (slot.CanDoStackOperations())
          DropItem(slot.Stack);
      }
    }

    private void DropItem(int amount)
    {
      // Example: drop-one on a slot of 7 drops 1 and leaves 6, while drop-all drops 7 and the slot
      // is removed.
      int dropCount = Mathf.Min(amount, slot.Stack);
      if (dropCount <= 0) return;

      ItemDrop.ItemData itemData = slot.ToItemData();
      if (itemData == null) return;

      itemData.m_stack = dropCount;

      // Only what lands in the world leaves the store.
      if (!TryDropItemToWorld(itemData, dropCount)) return;

      slot.Stack -= dropCount;
      if (slot.Stack <= 0)
        resourceUI.inventorySlots.Remove(slot);

      resourceUI.OnResourcesChanged(false);
    }

    /// <summary>
    /// True when the item was put into the world.
    /// </summary>
    public bool TryDropItemToWorld(ItemDrop.ItemData itemData, int dropCount)
    {
      if (dropCount <= 0) return false;
      if (Player.m_localPlayer == null) return false;

      Vector3 pos = GetDropPosition(Player.m_localPlayer.transform);
      Vector3 vel = Player.m_localPlayer.transform.forward * 2f + Vector3.up * 1.5f;

      // The static route is tried first; the prefab route below runs only when no matching static
      // method is found or the call throws.
      if (TryCallStaticDropItem(itemData, pos, vel, Player.m_localPlayer.gameObject))
        return true;

      GameObject dropObj = null;
      try
      {
        GameObject prefab = itemData.m_dropPrefab;
        if (prefab == null) return false;

        dropObj = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        ItemDrop drop = dropObj.GetComponent<ItemDrop>();
        if (drop != null)
        {
          drop.m_itemData = itemData;
          drop.SetQuality(itemData.m_quality);

          var dropMethod = drop.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == "DropItem" && m.GetParameters().Length == 2
              && m.GetParameters()[0].ParameterType == typeof(Vector3)
              && m.GetParameters()[1].ParameterType == typeof(Vector3));
          if (dropMethod != null)
          {
            dropMethod.Invoke(drop, new object[] { pos, vel });
          }
        }
      }
      catch (Exception) { }
      // Placement counts as a success once the prefab is instantiated, even if a later step threw.
      return dropObj != null;
    }

    private Vector3 GetDropPosition(Transform playerTransform)
    {
      Vector3 rayOrigin = playerTransform.position + playerTransform.forward * 2.3f + Vector3.up * 1f;
      // Casts a ray down up to 10 units from a point 2.3 ahead of and 1 above the player, and
      // places the item 0.05 above the hit; with no hit, it uses that starting point.
      if (Physics.Raycast(rayOrigin, Vector3.down, out RaycastHit hitInfo, 10f, ~0, QueryTriggerInteraction.Ignore))
      {
        return hitInfo.point + Vector3.up * 0.05f;
      }
      return rayOrigin;
    }

    /// <summary>
    /// Uses the first static DropItem whose first three parameters are ItemData, position and
    /// velocity. Any extra parameters get, by type, the owner, true, 0, the stack count or null.
    /// Errors are logged and reported as false.
    /// </summary>
    private bool TryCallStaticDropItem(ItemDrop.ItemData itemData, Vector3 pos, Vector3 vel, GameObject owner)
    {
      try
      {
        var methods = typeof(ItemDrop).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
          .Where(m => m.Name == "DropItem").ToArray();

        foreach (var m in methods)
        {
          var p = m.GetParameters();
          if (p.Length < 3) continue;
          if (p[0].ParameterType != typeof(ItemDrop.ItemData)) continue;
          if (p[1].ParameterType != typeof(Vector3)) continue;
          if (p[2].ParameterType != typeof(Vector3)) continue;

          var args = new object[p.Length];
          args[0] = itemData;
          args[1] = pos;
          args[2] = vel;

          for (int i = 3; i < p.Length; i++)
          {
            Type pt = p[i].ParameterType;
            if (pt == typeof(GameObject)) args[i] = owner;
            else if (pt == typeof(bool)) args[i] = true;
            else if (pt == typeof(float)) args[i] = 0f;
            else if (pt == typeof(int)) args[i] = itemData.m_stack;
            else args[i] = null;
          }

          m.Invoke(null, args);
          return true;
        }
      }
      catch (Exception ex)
      {
        Debug.LogError($"[ResourceDrop] Error calling ItemDrop.DropItem: {ex}");
      }
      return false;
    }
  }
}
