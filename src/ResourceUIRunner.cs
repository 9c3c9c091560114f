using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SimpleJson;
using BepInEx.Configuration;
using ValheimResourceInventoryMod;
using Jotunn.Utils;

namespace ValheimResourceInventoryMod
{
    /// <summary>
    /// Declares no members, so adding it to an object adds no behaviour.
    /// </summary>
    public partial class ResourceUIRunner : MonoBehaviour
    {
    }
}
