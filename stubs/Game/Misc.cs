// Stand-in for smaller game types (not the real Valheim): Game (logout and profile save),
// Localization (a small token table), PrivateArea (wards), Switch, ButtonSfx and EffectList.
using System.Collections.Generic;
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

    // Also fills "$1".."$n" (and "{0}".."{n-1}") with the localized words.
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = words.Length - 1; i >= 0; i--)
        {
            string word = Localize(words[i]);
            result = result.Replace("$" + (i + 1), word).Replace("{" + i + "}", word);
        }
        return result;
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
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
