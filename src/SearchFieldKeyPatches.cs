/*
 * Two Harmony patches look at the resource UI's search field. The InventoryGui.Update postfix
 * checks that the resource UI is visible, its search field is focused and E was pressed. The
 * TMP_InputField.KeyPressed prefix checks whether the field receiving a key is that search field.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimResourceInventoryMod;

namespace ValheimResourceInventoryMod
{
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class InventoryGui_Update_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            if (ResourceUI.Instance != null && ResourceUI.Instance.IsVisible())
            {
                if (ResourceUI.Instance.IsSearchFieldFocused())
                {
                    if (Input.GetKeyDown(KeyCode.E))
                    {
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(TMP_InputField), "KeyPressed")]
    internal static class TMP_InputField_KeyPressed_Patch
    {
        /// <summary>
        /// Every path returns true, so TMP_InputField's own KeyPressed runs for each key, E in the
        /// search field included, and this prefix never suppresses input.
        /// </summary>
        private static bool Prefix(TMP_InputField __instance, Event evt)
        {
            // Check if it's our search field
            if (ResourceUI.Instance != null && ResourceUI.Instance.IsSearchFieldFocused())
            {
                if (__instance == ResourceUI.Instance.GetSearchInputField())
                {
                    if (evt.keyCode == KeyCode.E)
                    {
                        // Let the original method handle it
                        return true;
                    }
                }
            }

            return true;
        }
    }
}
