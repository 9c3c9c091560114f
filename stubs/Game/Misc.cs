// Stand-in for smaller game types (not the real Valheim): Game (logout and profile save),
// Localization (a small token table), PrivateArea (wards), Switch, ButtonSfx and EffectList. Also
// StationUtil, this stand-in's own helpers for the stations and the player.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (save) SavePlayerProfile(true);
    }

    // The game saves the local player into its profile here.
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        if (Player.m_localPlayer != null) Player.m_localPlayer.Save();
    }
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    // Keys are stored without the leading '$'.
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "item_quality", "Quality" },
        { "item_durability", "Durability" },
        { "item_weight", "Weight" },
        { "msg_cantaddmore", "You can't add more $1" },
        { "msg_fireadding", "Adding $1" },
        { "msg_throwinfire", "Throwing $1 into the fire" },
    };

    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");

    public void AddWord(string key, string value) => m_words[key.TrimStart('$')] = value;

    // Replaces the $tokens found in the table and leaves the others.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return s_token.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
    }

    // Also fills "$1".."$n" with the localized words.
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = words.Length - 1; i >= 0; i--) result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}

public class PrivateArea : MonoBehaviour
{
    private float m_radius = 10f;
    // Host side: the local player is not on this ward's permitted list.
    public bool m_accessDenied;

    // False when an active ward that denies the player covers the point (flash tells the player).
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var area in FindObjectsOfType<PrivateArea>())
        {
            if (!area.m_accessDenied || Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            if (flash && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        return true;
    }
}

public class Switch : MonoBehaviour { }

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
}

public class EffectList
{
    // Host side: how many times effects were created (nothing is spawned).
    public int CreatedCount;

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1, ZDOID parentID = default)
    {
        CreatedCount++;
        return new GameObject[0];
    }
}

// Helpers the stations and the player share (not a game type).
internal static class StationUtil
{
    // The station's view, added when the host didn't (the game's pieces always carry one).
    public static ZNetView NView(MonoBehaviour station)
    {
        var nview = station.GetComponent<ZNetView>();
        return nview != null ? nview : station.gameObject.AddComponent<ZNetView>();
    }

    // Vanilla fuel switch: one fuel from the bag, refused when wrong, full or missing.
    public static bool AddFuel(Humanoid user, ItemDrop.ItemData item, ItemDrop fuelItem, float fuel, float maxFuel, ZNetView nview)
    {
        string fuelName = fuelItem.m_itemData.m_shared.m_name;
        string refusal = item != null && item.m_shared.m_name != fuelName ? "$msg_wrongitem"
            : fuel > maxFuel - 1 ? "$msg_itsfull"
            : !user.GetInventory().HaveItem(fuelName) ? "$msg_donthaveany " + fuelName : null;
        user.Message(MessageHud.MessageType.Center, refusal ?? "$msg_added " + fuelName);
        if (refusal != null) return false;
        user.GetInventory().RemoveItem(fuelName, 1);
        nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    // Whether a conversion's input prefab is the one named so (RPCs carry prefab names).
    public static bool Matches(ItemDrop prefab, string prefabName) => prefab != null && prefab.gameObject.name == prefabName;

    // Whether a conversion's input prefab makes the item (same shared name).
    public static bool Matches(ItemDrop prefab, ItemDrop.ItemData item) => prefab != null && prefab.m_itemData.m_shared.m_name == item.m_shared.m_name;

    // Vanilla preamble of a station's input: the item given, else the bag's first of the inputs; the
    // input prefab that makes it, or null once the user is told why not.
    public static ItemDrop ConversionInput(Humanoid user, ref ItemDrop.ItemData item, IEnumerable<ItemDrop> inputs)
    {
        if (item == null) item = FindFirst(user.GetInventory(), inputs);
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return null;
        }
        var given = item;
        var input = inputs.FirstOrDefault(p => Matches(p, given));
        if (input == null) user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
        return input;
    }

    // The bag's first item that is one of the given prefabs.
    public static ItemDrop.ItemData FindFirst(Inventory inventory, IEnumerable<ItemDrop> prefabs) =>
        prefabs.Where(p => p != null).Select(p => FindItem(inventory, p.m_itemData.m_shared.m_name)).FirstOrDefault(i => i != null);

    public static ItemDrop.ItemData FindItem(Inventory inventory, string sharedName)
    {
        foreach (var item in inventory.GetAllItems())
            if (item.m_shared.m_name == sharedName) return item;
        return null;
    }

    // The item itself if it is in the inventory, else the inventory's first item of its name.
    public static ItemDrop.ItemData PieceOf(Inventory inventory, ItemDrop.ItemData item) =>
        inventory.ContainsItem(item) ? item : FindItem(inventory, item.m_shared.m_name);
}
