/*
 * Writes messages to the Unity log with a fixed prefix; a config entry can silence Info messages,
 * while warnings and errors still print.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimResourceInventoryMod
{
  internal static class ModLog
  {
    public static ConfigEntry<bool> DebugEnabled;
    /// <summary>
    /// Info messages print while the entry is unset, so messages logged before config binding still
    /// appear.
    /// </summary>
    public static bool Enabled => DebugEnabled == null || DebugEnabled.Value;
    public static void Info(string message) { if (!Enabled) return; UnityEngine.Debug.Log("[InfinityInventory] " + message); }
    public static void Warn(string message) { UnityEngine.Debug.LogWarning("[InfinityInventory] " + message); }
    public static void Error(string message) { UnityEngine.Debug.LogError("[InfinityInventory] " + message); }
  }
}
